/*
 * Example caller: dotnet run --project example -- <source.xml> <output.xml> [convertType]
 * Converts one tool-palette export, prints the result code and outInfo, and exits 0 on success.
 */
using System;
using TPConvertLib;

namespace TPConvertExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A missing path is passed on empty, so Convert's own check answers it.
            string srcPath = args.Length > 0 ? args[0] : "";
            string outPath = args.Length > 1 ? args[1] : "";
            ushort convertType = args.Length > 2 ? ushort.Parse(args[2]) : (ushort)0;

            TPConverter converter = new TPConverter();
            string outInfo;
            int result = converter.Convert(srcPath, outPath, out outInfo, convertType);
            // The palette set pass writes its values without a newline, so start a new line.
            Console.WriteLine();
            Console.WriteLine(result + "\t" + outInfo);
            return result == 1 ? 0 : 1;
        }
    }
}
