/*
 * Command-line entry point that converts one Word file to PDF, printing the output path and
 * returning 0 on success, or printing usage or the error message and returning 1.
 */
using System;
using System.IO;
using PDFCoreLibrary;

namespace PDF
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine($"{App.AppName} {GlobalSettings.currentAppVersion}");
            if (args.Length == 0)
            {
                Console.WriteLine($"Usage: {App.AppName} <input.docx> [output.pdf]");
                return 1;
            }

            // Without a second argument, the output goes beside the input with its extension
            // swapped, so report.docx becomes report.pdf.
            string pdfFilePath = args.Length > 1 ? args[1] : Path.ChangeExtension(args[0], ".pdf");
            try
            {
                new WordToPdfConverter().ConvertToPdf(args[0], pdfFilePath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            Console.WriteLine(pdfFilePath);
            return 0;
        }
    }
}
