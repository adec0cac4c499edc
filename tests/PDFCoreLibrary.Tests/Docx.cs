using System;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PDFCoreLibrary;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PDFCoreLibrary.Tests
{
    /// <summary>
    /// Builds .docx files from WordprocessingML snippets and reads back the PDFs made from them.
    /// </summary>
    internal static class Docx
    {
        private const string Namespaces =
            "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
            "xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" " +
            "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
            "xmlns:wps=\"http://schemas.microsoft.com/office/word/2010/wordprocessingShape\" " +
            "xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\"";

        /// <summary>
        /// Writes a .docx whose body holds bodyXml, with optional styles and numbering parts, and
        /// returns its path. extra may add parts and relationships before the body is set.
        /// </summary>
        public static string Create(string bodyXml, string stylesXml = null, string numberingXml = null,
            Func<MainDocumentPart, string> extra = null)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                var main = doc.AddMainDocumentPart();
                if (extra != null) bodyXml = bodyXml.Replace("{id}", extra(main));
                main.Document = new Document($"<w:document {Namespaces}><w:body>{bodyXml}</w:body></w:document>");
                if (stylesXml != null)
                    main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles($"<w:styles {Namespaces}>{stylesXml}</w:styles>");
                if (numberingXml != null)
                    main.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering($"<w:numbering {Namespaces}>{numberingXml}</w:numbering>");
            }
            return path;
        }

        /// <summary>For Create's extra: adds a 4×2 red PNG image part and returns its id.</summary>
        public static string AddPng(MainDocumentPart main)
        {
            var part = main.AddImagePart(ImagePartType.Png);
            part.FeedData(new MemoryStream(System.Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAAEElEQVR4nGP4z8AARwzIHABvqgf5gNwAKAAAAABJRU5ErkJggg==")));
            return main.GetIdOfPart(part);
        }

        public static string Paragraph(string text, string pPr = "", string rPr = "") =>
            $"<w:p><w:pPr>{pPr}</w:pPr><w:r><w:rPr>{rPr}</w:rPr><w:t xml:space=\"preserve\">{text}</w:t></w:r></w:p>";

        /// <summary>Converts through ConvertToPdfBytes and opens the result with PdfReader.</summary>
        public static PdfDocument Convert(string docxPath, WordToPdfConverter converter = null) =>
            PdfReader.Open(new MemoryStream((converter ?? new WordToPdfConverter()).ConvertToPdfBytes(docxPath)), PdfDocumentOpenMode.Import);

        /// <summary>The decoded content streams of a page, as text.</summary>
        public static string Content(PdfPage page) =>
            string.Concat(page.Contents.Elements.Select(e => Encoding.GetEncoding(1252).GetString(
                ((PdfDictionary)(e is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : e)).Stream.UnfilteredValue)));

        public static string Content(string bodyXml, string stylesXml = null, string numberingXml = null) =>
            Content(Convert(Create(bodyXml, stylesXml, numberingXml)).Pages[0]);
    }
}
