/*
 * Rewrites a tool-palette XML export inside one loaded XmlDocument and saves the result under a
 * new path. Convert picks the target resource library name and three stock tool IDs from
 * convertType, loads the file, and then runs a fixed chain of private passes over the shared xDoc.
 * The passes read the dependent files path, remap stock tool and shape IDs, rebuild the palette
 * set element, rename resource libraries and numbers, rewrite image paths and finally rename
 * element types. They share state only through xDoc and the DependencyPath, ZrxToolPaletteResName
 * and GUID properties, so the image pass relies on the path being read first. Any exception in the
 * chain becomes a -2 result carrying its text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace TPConvertLib
{
    public class TPConverter
    {
        /// <summary>
        /// One document is kept for the instance's whole lifetime, and each Convert call loads over
        /// it. An instance therefore handles one conversion at a time, and every pass below reads
        /// and writes this shared tree.
        /// </summary>
        private XmlDocument xDoc = new XmlDocument();

        /// <summary>
        /// Holds the text of /ToolPaletteExport/DependentFilesPath, or null when the export has
        /// none; ChangeImagePath builds new image paths from it.
        /// </summary>
        private string DependencyPath { get; set; }

        /// <summary>
        /// Library name written into src attributes in place of the source library names. Only
        /// Convert assigns it, on every call.
        /// </summary>
        private string ZrxToolPaletteResName { get; set; }

        /// <summary>
        /// Target IDs for the three stock tool kinds. ChangeStockToolRefNode writes them, and
        /// Convert resets them for each convertType.
        /// </summary>
        private string BlockGUID { get; set; }

        private string HatchGUID { get; set; }

        private string CommandGUID { get; set; }

        public TPConverter()
        {
            // These defaults equal the convertType 0 values and hold until Convert assigns others.
            BlockGUID = "{EC9231ED-5A17-11E7-B72E-BC5FF42AC839}";
            HatchGUID = "{EC923196-5A17-11E7-B72E-BC5FF42AC839}";
            CommandGUID = "{EC922FCE-5A17-11E7-B72E-BC5FF42AC839}";
        }

        private void GetDependencyPath()
        {
            DependencyPath = null;
            // Only this absolute location is read; a DependentFilesPath element anywhere else is
            // ignored.
            XmlNode el = xDoc.SelectSingleNode(@"/ToolPaletteExport/DependentFilesPath");
            if (el != null)
            {
                DependencyPath = el.InnerText;
            }
        }

        private void ChangeStockToolRefNode()
        {
            // Matching is exact and case-sensitive. Each pair of source IDs collapses to one
            // target, and any other idValue is left unchanged.
            var xmlNodes = xDoc.SelectNodes("//StockToolRef");
            foreach (var item in xmlNodes)
            {
                XmlElement el = item as XmlElement;
                string idValue = el.GetAttribute("idValue");
                if (idValue == "{37F33666-234B-4BF2-819C-6FC671028E97}" || idValue == "{C9AB9290-FC5A-458B-AEB4-BDF9BE6A5E55}") //Insert block
                {
                    el.SetAttribute("idValue", BlockGUID);
                }
                else if (idValue == "{9912387A-6FE1-4B44-BBBC-9933E7B8EB8A}" || idValue == "{AF0F641B-9CCE-4474-8582-EFE0A38410FC}") //Tool hatch
                {
                    el.SetAttribute("idValue", HatchGUID);
                }
                else if (idValue == "{844CAD0E-E5CA-4F4B-9148-7BA89496E465}" || idValue == "{2AE7120B-CEE4-47A5-9B50-EF9F3ADE24AC}") //Command
                {
                    el.SetAttribute("idValue", CommandGUID);
                }
            }
        }

        private void ReplaceEvnoTecPaletteSetNode()
        {
            if (xDoc == null) return;

            // Only the first such element anywhere in the document is handled.
            XmlNode el = xDoc.SelectSingleNode(@"//EvnoTecPaletteSet");
            if (el != null)
            {
                XmlAttributeCollection attrs = el.Attributes;
                List<string> valueList = new List<string>();
                // Attribute values are collected in document order, and their names are discarded.
                for (int i = 0; i < attrs.Count; i++)
                {
                    XmlNode node = attrs.Item(i);
                    valueList.Add(node.Value);
                    Console.Write(node.Value);
                }
                // Names pair with the collected values by position, so the first attribute's value
                // becomes ActivePaletteIndex, the second TitleBarLocation, and so on. The source
                // element must have at least seven attributes in this order: with fewer,
                // valueList[i] throws and Convert reports -2. Attributes past the seventh are
                // dropped.
                List<string> nodeNameList = new List<string>(new string[] {"ActivePaletteIndex", "TitleBarLocation","AutoRollup","Name","Style","Opacity","Visible"});
                XmlElement newEl = xDoc.CreateElement("CZdUiPaletteSet");
                for (int i = 0; i < nodeNameList.Count; i++)
                {
                    newEl.SetAttribute(nodeNameList[i], valueList[i]);
                }
                // RolloverOpacity has no source value and is always set to 100.
                newEl.SetAttribute("RolloverOpacity","100");
                // The old element must be a direct child of the first PaletteSetUI. Its child
                // nodes are not copied into the new element.
                XmlNode parentEl = xDoc.SelectSingleNode("//PaletteSetUI");
                parentEl.ReplaceChild(newEl,el);
            }
        }

        private void ChangeShapeNode()
        {
            // Unlike the passes that use ShapeToolIDMapList, this match is exact and
            // case-sensitive, and the target IDs are written as they appear here.
            var xmlNodes = xDoc.SelectNodes("//ShapePackage");
            foreach (var item in xmlNodes)
            {
                XmlElement el = item as XmlElement;
                if (el != null)
                {
                    string idValue = el.GetAttribute("idValue");
                    if (idValue == "{EAE3FEEF-CF89-4116-B601-9B92F1276209}" || idValue == "{4AFD3A7B-127C-468D-9DAD-D6D948BA8615}")
                    {
                        el.SetAttribute("idValue", "{815C1399-1464-4253-A086-F76ACB94D482}");
                    }
                    else if (idValue == "{CF07184C-7C8B-4DD6-8603-CE85F9BA41E6}" || idValue == "{1C0B9364-5C7A-4DAC-B6B1-E9CEF007A433}")
                    {
                        el.SetAttribute("idValue", "{C10C6D1E-C810-484f-9FF9-9A743A8C7E74}");
                    }
                }
            }
        }

        /// <summary>
        /// Looks up each CurrentShape, and each Shape under ActiveShapes, in ShapeToolIDMapList,
        /// whose rows each hold two source IDs and one target. Matching ignores case, and the
        /// target is written upper-cased. For example, an idValue equal to row 0's second entry in
        /// lower case is replaced by row 0's third entry in upper case.
        /// </summary>
        private void ChangeCurrentShapeNode()
        {
            var xmlNodes = xDoc.SelectNodes("//CurrentShape");
            foreach (var item in xmlNodes)
            {
                XmlElement el = item as XmlElement;
                if (el != null)
                {
                    string idValue = el.GetAttribute("idValue");

                    // The loop does not stop on a match, but idValue keeps the original value, so
                    // later rows are still compared against the old ID. Because the rows hold
                    // distinct IDs, at most one row fires.
                    for (int i = 0; i < ShapeToolIDMapList.GetLength(0); i++)
                    {
                        if (string.Compare(idValue,ShapeToolIDMapList[i,0],true) == 0 || string.Compare(idValue, ShapeToolIDMapList[i, 1], true) == 0)
                        {
                            el.SetAttribute("idValue", ShapeToolIDMapList[i, 2].ToUpper());
                        }   
                    }
                   
                }
            }

            var xmlNodes2 = xDoc.SelectNodes("//Shape");
            foreach (var item in xmlNodes2)
            {
                XmlElement el = item as XmlElement;
                string idValue = el.GetAttribute("idValue");
                for (int i = 0; i < ShapeToolIDMapList.GetLength(0); i++)
                {
                    // Only Shape elements whose parent is ActiveShapes are changed; Shape elements
                    // elsewhere keep their IDs.
                    if (String.Compare(el.ParentNode.Name, "ActiveShapes") == 0)
                    {
                        if (String.Compare(idValue, ShapeToolIDMapList[i, 0], true) == 0 || String.Compare(idValue, ShapeToolIDMapList[i, 1], true) == 0)
                        {
                            el.SetAttribute("idValue", ShapeToolIDMapList[i, 2].ToUpper());
                        }
                    }

                }               
            }
        }

        private void ChangeResDllName()
        {
            // The attribute values in these XPath predicates are compared exactly, so a library
            // name with different casing is not matched.
            var xmlNodes = xDoc.SelectNodes("//ItemName[@src='ZwMiLTUiRes.dll']");
            foreach (var item in xmlNodes)
            {
                XmlElement el = item as XmlElement;
                if (el != null)
                {
                    el.SetAttribute("src", ZrxToolPaletteResName);
                }
            }

            var xmlNodes2 = xDoc.SelectNodes("//Image[@src='ZwMiLTUiRes.dll']");
            foreach (var item in xmlNodes2)
            {
                XmlElement el = item as XmlElement;
                if (el != null)
                {
                    el.SetAttribute("src", ZrxToolPaletteResName);
                }
            }

            // ItemName and Description entries from this library get the new library name and also
            // a shifted resource number.
            var xmlNodes3 = xDoc.SelectNodes("//ItemName[@src='AcTpCatalogRes.dll']|//Description[@src='AcTpCatalogRes.dll']");
            foreach (var item in xmlNodes3)
            {
                XmlElement el = item as XmlElement;
                if (el != null)
                {
                    el.SetAttribute("src", ZrxToolPaletteResName);
                    // A missing or non-numeric resource attribute makes uint.Parse throw, and
                    // Convert reports that as -2.
                    uint oldResourceValue = uint.Parse(el.GetAttribute("resource"));
                    uint newResourceValue = 0;
                    // The base shift adds 2352 below 860 and 2350 otherwise, so 100 becomes 2452
                    // and 860 becomes 3210.
                    if (oldResourceValue < 860)
                    {
                        newResourceValue = oldResourceValue + 2352;
                    }
                    else
                    {
                        newResourceValue = oldResourceValue + 2350;
                    }

                    // 858 and 859 keep their number, although their src was already changed above.
                    // 876 and 877 get +2352 instead of +2350, so 876 becomes 3228. 878 and 879 get
                    // +2348, so 878 becomes 3226.
                    if (oldResourceValue != 858 && oldResourceValue != 859)
                    {
                        if (oldResourceValue == 876 || oldResourceValue == 877)
                        {
                            newResourceValue = oldResourceValue + 2352;
                            el.SetAttribute("resource", newResourceValue.ToString());
                        }
                        else if (oldResourceValue == 878 || oldResourceValue == 879)
                        {
                            newResourceValue = oldResourceValue + 2348;
                            el.SetAttribute("resource", newResourceValue.ToString());
                        }
                        else
                        {
                            el.SetAttribute("resource", newResourceValue.ToString());
                        }
                    }
                }
            }

            //Image=>resource=>'%ProgramBtnRes%'
            var xmlNodes4 = xDoc.SelectNodes("//Image[@src='%ProgramBtnRes%']");
            foreach (var item in xmlNodes4)
            {
                XmlElement el = item as XmlElement;
                if (el != null)
                {
                    // Both replacements run in turn, so a value containing both RCDATA_32 and
                    // RCDATA_16 has both renamed; for example, RCDATA_16_X becomes ZWRC_X. The
                    // attribute is rewritten only when something changed.
                    string resourceValue = el.GetAttribute("resource");
                    if (string.IsNullOrWhiteSpace(resourceValue)) { continue; }
                    string newResourceValue = resourceValue.Replace("RCDATA_32", "ZWRC");
                    newResourceValue = newResourceValue.Replace("RCDATA_16", "ZWRC");
                    if (!resourceValue.Equals(newResourceValue))
                    {
                        el.SetAttribute("resource", newResourceValue);
                    }
                }
            }
        }

        private void ChangeImagePath()
        {
            // Only Image elements that have a cx attribute are visited, whatever their src.
            var xmlNodes = xDoc.SelectNodes("//Image[@cx]");
            foreach (var item in xmlNodes)
            {
                XmlElement el = item as XmlElement;
                if (el != null)
                {
                    string imageName = el.GetAttribute("src");
                    // A bare library name has no backslash, so the path rewrite below leaves this
                    // new src in place.
                    if (imageName.Equals("AcTpCatalogRes.dll"))
                    {
                        el.SetAttribute("src", ZrxToolPaletteResName);
                    }
                    // The file name after the last backslash is kept and rebased onto
                    // DependencyPath\Images. For example, with DependencyPath C:\dep, a src of
                    // D:\old\icon.bmp becomes C:\dep\Images\icon.bmp. When DependencyPath is null,
                    // the src is kept.
                    int i = imageName.LastIndexOf("\\");
                    string fileName = imageName.Substring(i + 1);
                    // i > 0 means a backslash appears after the first character. A src with no
                    // backslash, or with only a leading one, is kept.
                    if (i > 0 && DependencyPath != null)
                    {
                        el.SetAttribute("src", DependencyPath + "\\Images\\" + fileName);
                    }
                    // This applies the same RCDATA renaming as ChangeResDllName. Images with src
                    // '%ProgramBtnRes%' that also carry cx pass through both, and the second pass
                    // changes nothing, since the first leaves no RCDATA_32 or RCDATA_16.
                    string resourceValue = el.GetAttribute("resource");
                    if (string.IsNullOrWhiteSpace(resourceValue)) { continue; }
                    string newResourceValue = resourceValue.Replace("RCDATA_32", "ZWRC");
                    newResourceValue = newResourceValue.Replace("RCDATA_16", "ZWRC");
                    if (!resourceValue.Equals(newResourceValue))
                    {
                        el.SetAttribute("resource", newResourceValue);
                    }
                }
            }
        }

        /// <summary>
        /// Replace one node
        /// </summary>
        /// <param name="root"></param>
        /// <param name="newNode"></param>
        /// <param name="oldNode"></param>
        private void ReplaceOneNode(XmlElement root, XmlElement newNode, XmlElement oldNode)
        {
            // root is null when the old element's parent is the document itself, so the root
            // element is never renamed and stays as it was.
            if (root == null || newNode == null || oldNode == null)
            {
                return;
            }
            // The children are copied as serialized XML and reparsed into the new element, then
            // every attribute is copied by name. The new element therefore differs from the old
            // one only in its name.
            newNode.InnerXml = oldNode.InnerXml;
            XmlAttributeCollection attrs = oldNode.Attributes;
            for (int i = 0; i < attrs.Count; i++)
            {
                XmlAttribute attr = attrs[i];
                newNode.SetAttribute(attr.Name,attr.Value);
            }
            // Swapping in place keeps the element at its position among its siblings.
            root.ReplaceChild(newNode,oldNode);
        }

        /// <summary>
        /// Replace all node
        /// </summary>
        /// <param name="oldNodeName"></param>
        /// <param name="newNodeName"></param>
        private void ReplaceAllNode(String oldNodeName, String newNodeName)
        {
            // The name is placed straight into an XPath, so it must be a plain element name. Every
            // element with that name, at any depth, is matched. The matches are taken in reverse
            // document order, so a nested match is renamed before the element holding it is copied.
            var xmlNodes = xDoc.SelectNodes("//" + oldNodeName).Cast<XmlNode>().Reverse().ToList();
            foreach (var item in xmlNodes)
            {
                XmlElement el = item as XmlElement;
                if (el != null)
                {
                    XmlElement root = el.ParentNode as XmlElement;
                    XmlElement newNode = xDoc.CreateElement(newNodeName);
                    ReplaceOneNode(root,newNode,el);
                }
            }
        }

        /// <summary>
        /// change 'A...' XML node to 'Z...' XML node
        /// </summary>
        private void ChangeANode2ZNode()
        {
            // None of the earlier passes select these element names. The copies keep every earlier
            // edit, because InnerXml reflects the current tree.
            ReplaceAllNode("CAdUiPalette", "CZdUiPalette");
            ReplaceAllNode("AcRxClassInfo", "ZcRxClassInfo");
            ReplaceAllNode("AcCmColor", "ZcCmColor");
            ReplaceAllNode("CAdUiPaletteSet", "CZdUiPaletteSet");
            ReplaceAllNode("CAcTcUiToolPalette", "CZcTcUiToolPalette");
            ReplaceAllNode("CAdUiDockControlBar", "CZdUiDockControlBar");
            ReplaceAllNode("CAdUiPaletteSet", "CZdUiPaletteSet");
        }

        /// <summary>
        /// entrance of convert interface
        /// </summary>
        /// <param name="strSrcPath">the full path of the Microstation tool palette xml file</param>
        /// <param name="strOutPath">the full path of the output Microstation tool palette xml file</param>
        /// <param name="outInfo">prompt information</param>
        /// <param name="convertType">1, the customized ZRX; 2, the customized ZWCAD; 0, the original ZRX (default) </param>
        /// <returns>it returns the convert result code. 1, convert successfully; minus number, convert failed</returns>
        public int Convert(string strSrcPath, string strOutPath, out string outInfo, ushort convertType = 0)
        {
            // convertType 1 chooses its own resource library name and ID set. Any other value,
            // 2 included, takes the default set of convertType 0.
            if (convertType == 1)
            {
                ZrxToolPaletteResName = "ZwToolPaletteRes.dll";

                BlockGUID = "{EC9231ED-5A21-11E7-B72E-BC5FF42AC839}";
                HatchGUID = "{EC923196-5A21-11E7-B72E-BC5FF42AC839}";
                CommandGUID = "{EC922FCE-5A21-11E7-B72E-BC5FF42AC839}";
            }
            else
            {
                ZrxToolPaletteResName = "ZrxToolPaletteRes.dll";

                BlockGUID = "{EC9231ED-5A17-11E7-B72E-BC5FF42AC839}";
                HatchGUID = "{EC923196-5A17-11E7-B72E-BC5FF42AC839}";
                CommandGUID = "{EC922FCE-5A17-11E7-B72E-BC5FF42AC839}";
            }

            // The paths are checked only after the type-specific values are assigned, so even a
            // rejected call changes those values.
            if (string.IsNullOrWhiteSpace(strSrcPath) || string.IsNullOrWhiteSpace(strOutPath))
            {
                outInfo = "the input parameter is empty!";
                return -1;
            }
            try
            {
                // With no resolver, Load does not fetch external DTDs or entities that the file
                // refers to.
                xDoc.XmlResolver = null;
                // Load replaces whatever the previous call left in xDoc. The passes then run in a
                // fixed order, and GetDependencyPath must come before ChangeImagePath, which builds
                // paths from DependencyPath.
                xDoc.Load(strSrcPath);
                // get the  dependency path
                GetDependencyPath();
                //change StockToolRef Node
                ChangeStockToolRefNode();
                //change EvnoTecPaletteSet Node
                ReplaceEvnoTecPaletteSetNode();
                // change  ShapeTool Node
                ChangeShapeNode();
                //Update currentShape Node
                ChangeCurrentShapeNode();
                // Change resource dll name
                ChangeResDllName();
                // Change image path
                ChangeImagePath();
                //change 'A...' XML node to 'Z...' XML node
                ChangeANode2ZNode();

                // The output is written only after every pass succeeds; an exception in any pass
                // skips the save and returns -2.
                xDoc.Save(strOutPath);
                outInfo = "Convert TP to ZWCAD format succeed!";
                return 1;
            }
            catch(Exception ex)
            {
                // The message carries the full exception text, including its stack trace.
                outInfo = "Convert failed!\t Failed info:" + ex.ToString();
                return -2;
            }
        }

        //Maping ShapeTool ID Relationship between Microstation tool palette and ZWCAD tool palette Management tool 
        //{MS  tool ID,1,MS tool ID,2, ZWCAD tool ID}

        private static string [,] ShapeToolIDMapList = new string[,]
           {
              {"{EFDA2EE2-C186-424D-9904-A1FAACF1CB9F}",
               "{A7FC31D7-54EB-4cc8-B5D8-539D51522D1A}",
               "{9DFBD19E-4870-45ac-A0F6-89714BC82181}"},

              {"{CBBA129D-6101-4D15-80A3-7441F1F56E50}",
               "{BDC1E32E-909C-491b-8E43-A20A62962BC5}",
               "{B42A4FA4-3562-49d3-827E-8542B2283E16}"},

              {"{5F2591FF-9D7A-4512-A7BD-8607DE81B95D}",
               "{B06D26A3-14EE-48f9-B9E2-905C069E77C1}",
               "{D41ABCA0-A568-4801-A854-35FB60DF614C}"},

              {"{0CA10FA3-E19C-444C-BE47-3D01B5E7B3A3}",
               "{3AE94F5D-C36B-4c33-9728-002825F81AC9}",
               "{032AE02C-DE5A-4ef3-8007-AC5B5FCF330B}"},

              {"{22C77AD0-85A7-4522-8829-395BAC861B03}",
               "{63B4EA09-B9B3-45bc-B864-E7A22A7EFAF2}",
               "{6DA60617-81AC-4f18-AE84-AA2992E1E93F}"},

              {"{BEEC6C13-F7A4-41EC-A807-E7C18C396344}",
               "{3ED28FE5-8DCA-4a13-8F8D-60D6D6BCB5C8}",
               "{E47DDEB8-7807-4a34-8EB8-624BF72BBD61}"},

              {"{9F804952-998F-4952-A275-3278EC6874EF}",
               "{9E94EFA7-423D-4ced-AC1C-889A7BE3906B}",
               "{CAF5254D-92C0-4c79-B693-7A0839106F50}"},

              {"{9C17ECE6-B091-4489-8804-78592208B419}",
               "{25BB7D34-0E8F-4a36-B852-AEA08205923E}",
               "{1C19A41A-BAF5-4507-B437-E5855AAA1A6A}"},

              {"{CDD70EAB-6666-4719-B40E-26090F84C809}",
               "{0B69DF78-4829-4bb7-9961-F0F2482BC832}",
               "{A0AF2A4B-1E27-4776-9A30-D5F04A19C138}"},

              {"{7C50B5F8-1427-419C-9094-ED82E065B6AD}",
               "{9CBF0BA0-1B71-4244-9FAB-CF3714CF3940}",
               "{FF21C0DF-D3D0-4290-81C8-64A4D6F787BC}"},

              {"{E207E0B6-9EB7-4480-AB9C-3F205394481D}",
               "{9EFA1928-DA5D-4490-8EDD-3A0A73672F73}",
               "{CAF30AF3-BF20-426f-B52C-5769B77FBDE0}"},

              {"{F6684DAF-C687-49DF-BA0E-33C7BB563EA3}",
               "{2EB7F51E-4C10-4d01-B1F9-9E01ABE737E3}",
               "{8717D529-4A08-4692-9A11-27E0DD95F7E5}"},

              {"{BB2D66A3-EE3B-466A-9EFE-1C9F5D634E5E}",
               "{B765EEFB-C91B-47cc-A4DC-6CA08F9AF648}",
               "{BFD42C6C-45E2-4279-ACD5-4FE3D1161226}"},

              {"{C0F1A8ED-E21E-41EF-9BA5-5FEB94EDB5D4}",
               "{F7D3C3AB-9825-4bcc-9C95-430BA171A7DF}",
               "{47476EF4-CEC1-45e4-964F-1F91DFD2D9B5}"},

              {"{38BACDCC-CDAC-4DFA-B303-1A74FD179484}",
               "{D32047E2-1969-457d-AB73-F3E4AC5B7E74}",
               "{29D57B38-0C6C-4fbf-ADB7-92671BF5AFD5}"},

              {"{BD3BCADB-D124-493A-B2F0-7C542AC1BE84}",
               "{BDF8FEF2-C41F-48f5-8EAC-44422BFDA630}",
               "{446C9B0D-57A0-47d1-82FD-37F1A7196AE4}"},

              {"{5800C80D-3491-4180-A4ED-7B932E9A1A65}",
               "{B71925C6-E6A9-40ba-A9D1-B838CE975932}",
               "{E4378250-AE8F-4e59-AE18-EFA5511CC7A9}"},

              {"{9B0DA24B-C18D-42DC-A66D-560B38C8B272}",
               "{AE9F1AFB-379C-43b0-8C38-4C8C3B40DCE0}",
               "{EBF47983-6BBE-48d7-9DEB-3C1CA09B5F50}"},

              {"{39A7CB52-845F-41BF-8884-A75E9512CD2E}",
               "{83F5694B-7C9A-4e9c-8C9D-66012EB7E7E5}",
               "{4FD75767-296A-4db2-BDB0-5FEC00589C0E}"},
           };
    }
}
