/*
 * Drives TPConverter.Convert end to end through real files. Each run writes an export into its own
 * new temp directory, converts it, reloads any saved output and checks it by XPath. FullExport
 * gives each pass at least one element to rewrite, and the asserts pin exact values, counts and
 * document order. The helpers share no state; one test reuses a converter across two calls to show
 * that the first call's convert type does not carry into the second.
 */
using System;
using System.IO;
using System.Xml;
using TPConvertLib;
using Xunit;

namespace TPConvertLib.Tests
{
    public class ConvertTests
    {
        // One export that every pass has something to change in.
        private const string FullExport = @"<ToolPaletteExport>
  <DependentFilesPath>C:\dep</DependentFilesPath>
  <CAdUiDockControlBar bar=""1""><CAdUiPaletteSet set=""1""><CAdUiPalette id=""p1""><AcRxClassInfo n=""x""><AcRxClassInfo n=""y""/></AcRxClassInfo><AcCmColor c=""7""/></CAdUiPalette><CAcTcUiToolPalette t=""1""><AcRxClassInfo n=""z""/></CAcTcUiToolPalette></CAdUiPaletteSet></CAdUiDockControlBar>
  <Tools>
    <StockToolRef idValue=""{37F33666-234B-4BF2-819C-6FC671028E97}""/>
    <StockToolRef idValue=""{AF0F641B-9CCE-4474-8582-EFE0A38410FC}""/>
    <StockToolRef idValue=""{844CAD0E-E5CA-4F4B-9148-7BA89496E465}""/>
    <StockToolRef idValue=""{844cad0e-e5ca-4f4b-9148-7ba89496e465}""/>
    <ShapePackage idValue=""{4AFD3A7B-127C-468D-9DAD-D6D948BA8615}""/>
    <ShapePackage idValue=""{CF07184C-7C8B-4DD6-8603-CE85F9BA41E6}""/>
    <CurrentShape idValue=""{a7fc31d7-54eb-4cc8-b5d8-539d51522d1a}""/>
    <ActiveShapes><Shape idValue=""{39a7cb52-845f-41bf-8884-a75e9512cd2e}""/></ActiveShapes>
    <Shape idValue=""{39a7cb52-845f-41bf-8884-a75e9512cd2e}""/>
    <ItemName src=""ZwMiLTUiRes.dll"" resource=""5""/>
    <Image src=""ZwMiLTUiRes.dll"" resource=""6""/>
    <ItemName src=""AcTpCatalogRes.dll"" resource=""100""/>
    <Description src=""AcTpCatalogRes.dll"" resource=""858""/>
    <Description src=""AcTpCatalogRes.dll"" resource=""860""/>
    <Description src=""AcTpCatalogRes.dll"" resource=""876""/>
    <Description src=""AcTpCatalogRes.dll"" resource=""878""/>
    <Image src=""%ProgramBtnRes%"" resource=""RCDATA_32_A""/>
    <Image src=""%ProgramBtnRes%"" resource=""RCDATA_16_B""/>
    <Image cx=""16"" src=""D:\old\icon.bmp""/>
  </Tools>
  <PaletteSetUI><EvnoTecPaletteSet a=""0"" b=""1"" c=""0"" d=""Set"" e=""2"" f=""80"" g=""1"" h=""9""/></PaletteSetUI>
</ToolPaletteExport>";

        /// <summary>
        /// The directory name comes from a GUID in "N" format, 32 hex digits with no hyphens, so
        /// repeated or parallel runs never see each other's files.
        /// </summary>
        private static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tpconvert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Writes the export (none when xml is null), converts it and loads the output if it was saved.
        private static int Run(TPConverter converter, string xml, ushort convertType, out string outInfo, out XmlDocument output)
        {
            // The fixed file names sit inside a fresh directory, so an existing out.xml after
            // Convert can only come from this call.
            string dir = NewDir();
            string srcPath = Path.Combine(dir, "in.xml");
            string outPath = Path.Combine(dir, "out.xml");
            // With xml null no source file is written, so Convert is handed a path that does not
            // exist; the null theory case depends on this.
            if (xml != null)
            {
                File.WriteAllText(srcPath, xml);
            }
            int result = converter.Convert(srcPath, outPath, out outInfo, convertType);
            // output stays null unless Convert saved a file, which is how the failure tests prove
            // nothing was written.
            output = null;
            if (File.Exists(outPath))
            {
                output = new XmlDocument();
                output.Load(outPath);
            }
            return result;
        }

        /// <summary>
        /// Collects one attribute from each matched node in document order; the cast requires that
        /// the XPath selects only elements.
        /// </summary>
        private static string[] Values(XmlDocument doc, string xpath, string name)
        {
            XmlNodeList nodes = doc.SelectNodes(xpath);
            string[] values = new string[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                values[i] = ((XmlElement)nodes[i]).GetAttribute(name);
            }
            return values;
        }

        [Fact]
        public void DefaultTypeRunsEveryPass()
        {
            string outInfo;
            XmlDocument doc;
            int result = Run(new TPConverter(), FullExport, 0, out outInfo, out doc);

            Assert.Equal(1, result);
            Assert.Equal("Convert TP to ZWCAD format succeed!", outInfo);
            // The fourth StockToolRef repeats the third id in lower case and comes through
            // unchanged, so the id match is case-sensitive.
            Assert.Equal(new[] { "{EC9231ED-5A17-11E7-B72E-BC5FF42AC839}", "{EC923196-5A17-11E7-B72E-BC5FF42AC839}", "{EC922FCE-5A17-11E7-B72E-BC5FF42AC839}", "{844cad0e-e5ca-4f4b-9148-7ba89496e465}" },
                Values(doc, "//StockToolRef", "idValue"));
            Assert.Equal(new[] { "{815C1399-1464-4253-A086-F76ACB94D482}", "{C10C6D1E-C810-484f-9FF9-9A743A8C7E74}" },
                Values(doc, "//ShapePackage", "idValue"));
            Assert.Equal(new[] { "{9DFBD19E-4870-45AC-A0F6-89714BC82181}" }, Values(doc, "//CurrentShape", "idValue"));
            // The Shape inside ActiveShapes comes first in document order and is rewritten, while
            // the top-level Shape with the same id keeps it.
            Assert.Equal(new[] { "{4FD75767-296A-4DB2-BDB0-5FEC00589C0E}", "{39a7cb52-845f-41bf-8884-a75e9512cd2e}" },
                Values(doc, "//Shape", "idValue"));

            // Eight short-named attributes become eight named ones. Name carries the input's
            // "Set", and RolloverOpacity is 100 although no input attribute holds 100.
            XmlElement set = (XmlElement)doc.SelectSingleNode("/ToolPaletteExport/PaletteSetUI/CZdUiPaletteSet");
            Assert.Equal(8, set.Attributes.Count);
            Assert.Equal("Set", set.GetAttribute("Name"));
            Assert.Equal("1", set.GetAttribute("Visible"));
            Assert.Equal("100", set.GetAttribute("RolloverOpacity"));
            Assert.Null(doc.SelectSingleNode("//EvnoTecPaletteSet"));

            // ItemNames from both source libraries end up pointing at the same library.
            Assert.Equal(new[] { "ZrxToolPaletteRes.dll", "ZrxToolPaletteRes.dll" }, Values(doc, "//ItemName", "src"));
            // The union is returned in document order. Description 858 keeps its number, while
            // 860, 876 and 878 become 3210, 3228 and 3226, so the new numbers do not follow the
            // old order.
            Assert.Equal(new[] { "2452", "858", "3210", "3228", "3226" },
                Values(doc, "//ItemName[@resource='2452']|//Description", "resource"));
            Assert.Equal(new[] { "ZrxToolPaletteRes.dll", "ZrxToolPaletteRes.dll", "ZrxToolPaletteRes.dll", "ZrxToolPaletteRes.dll" },
                Values(doc, "//Description", "src"));
            // For example "RCDATA_32_A" becomes "ZWRC_A": the leading part up to the size is
            // replaced and the trailing suffix is kept.
            Assert.Equal(new[] { "ZWRC_A", "ZWRC_B" }, Values(doc, "//Image[@src='%ProgramBtnRes%']", "resource"));
            // The image with cx and D:\old\icon.bmp keeps only its file name, which is placed
            // under DependentFilesPath plus "Images".
            Assert.Equal(new[] { "ZrxToolPaletteRes.dll", @"C:\dep\Images\icon.bmp" }, Values(doc, "//Image[@src!='%ProgramBtnRes%']", "src"));

            // Renamed elements keep their attributes and nesting, so the first ZcRxClassInfo under
            // palette p1 is the outer one with n "x".
            Assert.Equal("x", ((XmlElement)doc.SelectSingleNode("/ToolPaletteExport/CZdUiDockControlBar/CZdUiPaletteSet/CZdUiPalette[@id='p1']/ZcRxClassInfo")).GetAttribute("n"));
            Assert.Equal(new[] { "x", "y", "z" }, Values(doc, "//ZcRxClassInfo", "n"));
            Assert.NotNull(doc.SelectSingleNode("//CZdUiPaletteSet[@set='1']/CZcTcUiToolPalette[@t='1']"));
            Assert.NotNull(doc.SelectSingleNode("//CZdUiPalette/ZcCmColor[@c='7']"));
            // No element under an old name survives anywhere in the output, nested ones included.
            Assert.Null(doc.SelectSingleNode("//CAdUiPalette|//AcRxClassInfo|//AcCmColor|//CAdUiPaletteSet|//CAcTcUiToolPalette|//CAdUiDockControlBar"));
        }

        [Fact]
        public void CustomizedZrxTypeUsesItsLibraryAndIds()
        {
            string outInfo;
            XmlDocument doc;
            int result = Run(new TPConverter(), FullExport, 1, out outInfo, out doc);

            Assert.Equal(1, result);
            // Type 1 gives the first StockToolRef a different id and ItemName a different library
            // than type 0 does.
            Assert.Equal("{EC9231ED-5A21-11E7-B72E-BC5FF42AC839}", Values(doc, "//StockToolRef", "idValue")[0]);
            Assert.Equal(new[] { "ZwToolPaletteRes.dll", "ZwToolPaletteRes.dll" }, Values(doc, "//ItemName", "src"));
        }

        /// <summary>
        /// A type-1 conversion runs first on the same converter, so this checks that type 2 gets
        /// the type-0 values and is not affected by the earlier call.
        /// </summary>
        [Fact]
        public void OtherTypeTakesTheDefaultSet()
        {
            TPConverter converter = new TPConverter();
            string outInfo;
            XmlDocument doc;
            Run(converter, FullExport, 1, out outInfo, out doc);
            int result = Run(converter, FullExport, 2, out outInfo, out doc);

            Assert.Equal(1, result);
            Assert.Equal("{EC923196-5A17-11E7-B72E-BC5FF42AC839}", Values(doc, "//StockToolRef", "idValue")[1]);
            Assert.Equal("ZrxToolPaletteRes.dll", Values(doc, "//Description", "src")[0]);
        }

        [Fact]
        public void EmptyPathIsRejectedAndNothingWritten()
        {
            string dir = NewDir();
            string srcPath = Path.Combine(dir, "in.xml");
            File.WriteAllText(srcPath, FullExport);
            TPConverter converter = new TPConverter();
            string outInfo;

            // A path of a single space counts as empty, and Convert returns -1 before touching any
            // file.
            Assert.Equal(-1, converter.Convert(srcPath, " ", out outInfo));
            Assert.Equal("the input parameter is empty!", outInfo);
            Assert.Equal(-1, converter.Convert("", Path.Combine(dir, "out.xml"), out outInfo));
            // GetFiles returns full paths, so the only file left in the directory is the source
            // written above; neither rejected call created an output.
            Assert.Equal(new[] { srcPath }, Directory.GetFiles(dir));
        }

        /// <summary>
        /// Three failing inputs: no source file at all, a palette set with six attributes instead
        /// of eight, and a Description whose resource is not a number. Each must make Convert
        /// return -2.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData(@"<ToolPaletteExport><PaletteSetUI><EvnoTecPaletteSet a=""0"" b=""1"" c=""0"" d=""Set"" e=""2"" f=""80""/></PaletteSetUI></ToolPaletteExport>")]
        [InlineData(@"<ToolPaletteExport><Description src=""AcTpCatalogRes.dll"" resource=""abc""/></ToolPaletteExport>")]
        public void FailingPassReturnsMinusTwoAndWritesNothing(string xml)
        {
            string outInfo;
            XmlDocument doc;
            int result = Run(new TPConverter(), xml, 0, out outInfo, out doc);

            Assert.Equal(-2, result);
            Assert.StartsWith("Convert failed!", outInfo);
            // A failure saves no output file, not even a partial one.
            Assert.Null(doc);
        }

        /// <summary>
        /// The rewrite also needs a cx attribute: e\f.png has a backslash in the middle but no cx,
        /// so it is left as it was.
        /// </summary>
        [Fact]
        public void ImagePathRules()
        {
            // A src with no backslash, or with only a leading one, is kept.
            string xml = @"<ToolPaletteExport><DependentFilesPath>C:\dep</DependentFilesPath><Image cx=""1"" src=""a\b.png""/><Image cx=""1"" src=""c.png""/><Image cx=""1"" src=""\d.png""/><Image src=""e\f.png""/></ToolPaletteExport>";
            string outInfo;
            XmlDocument doc;
            Run(new TPConverter(), xml, 0, out outInfo, out doc);

            Assert.Equal(new[] { @"C:\dep\Images\b.png", "c.png", @"\d.png", @"e\f.png" }, Values(doc, "//Image", "src"));
        }
    }
}
