/*
 * Runs end-to-end conversions of small generated .docx files and checks the results. Most tests
 * build the input with Docx.Create or Docx.Content, convert it through WordToPdfConverter and open
 * the bytes with PdfReader. They then search the decoded page content streams for PDF text, colour
 * and drawing operators, or read the page annotations. The remaining tests cover the error cases,
 * the hello-world service and the font resolver.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Pdf.IO;
using Xunit;

namespace PDFCoreLibrary.Tests
{
    public class ConverterTests
    {
        [Fact]
        public void ConvertsRunsAndParagraphsToPdfText()
        {
            string content = Docx.Content(Docx.Paragraph("Bold", rPr: "<w:b/>") + Docx.Paragraph("Second paragraph"));

            Assert.Contains("(Bold) Tj", content);
            // Each word is drawn by its own Tj, with the space that follows it kept inside the
            // string, so "Second paragraph" appears as "(Second ) Tj" and "(paragraph) Tj".
            Assert.Contains("(Second ) Tj", content);
            Assert.Contains("(paragraph) Tj", content);
        }

        [Fact]
        public void MissingInputRaisesFileNotFound()
        {
            // The relative path "missing.docx" is resolved against the working directory and must
            // not exist there for this test to pass.
            Assert.Throws<FileNotFoundException>(() => new WordToPdfConverter().ConvertToPdfBytes("missing.docx"));
        }

        [Fact]
        public void DocumentWithoutBodyRaisesInvalidOperation()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            // The package gets a main part whose Document has no Body child, and the using block
            // closes the file so the converter can open it.
            using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                doc.AddMainDocumentPart().Document = new Document();

            // Only the exception type and its exact message are checked, so changing the message
            // text breaks this test.
            var error = Assert.Throws<InvalidOperationException>(() => new WordToPdfConverter().ConvertToPdf(path, path + ".pdf"));
            Assert.Equal("Document body not found", error.Message);
        }

        [Fact]
        public void ConvertToPdfAsyncWritesThePdf()
        {
            string docx = Docx.Create(Docx.Paragraph("Async")), pdf = docx + ".pdf";

            // Wait blocks until the task finishes and wraps any failure in an AggregateException;
            // the PDF is then read back from disk rather than through ConvertToPdfBytes.
            new WordToPdfConverter().ConvertToPdfAsync(docx, pdf).Wait();

            Assert.Contains("(Async) Tj", Docx.Content(PdfReader.Open(pdf, PdfDocumentOpenMode.Import).Pages[0]));
        }

        [Fact]
        public void LongDocumentBreaksOntoNewPages()
        {
            // Forty one-line paragraphs overflow the first page, and the assertions pin exactly
            // two pages with the last line only on the second.
            string body = string.Concat(Enumerable.Range(1, 40).Select(i => Docx.Paragraph("Line" + i)));

            var pdf = Docx.Convert(Docx.Create(body));

            Assert.Equal(2, pdf.PageCount);
            Assert.Contains("(Line40) Tj", Docx.Content(pdf.Pages[1]));
            Assert.DoesNotContain("(Line40) Tj", Docx.Content(pdf.Pages[0]));
        }

        [Fact]
        public void CommentBecomesANoteAnnotation()
        {
            // The commentReference with id 0 ties the run to the Comment with the same Id in the
            // added comments part; extra returns an empty string because the body has no {id}
            // placeholder to fill.
            string docx = Docx.Create("<w:p><w:r><w:t>Reviewed</w:t></w:r><w:r><w:commentReference w:id=\"0\"/></w:r></w:p>", extra: main =>
            {
                main.AddNewPart<WordprocessingCommentsPart>().Comments = new Comments(
                    new Comment(new Paragraph(new Run(new Text("Check this")))) { Id = "0", Author = "A" });
                return "";
            });

            var note = Docx.Convert(docx).Pages[0].Annotations[0];

            // The comment must become a /Text annotation whose /Contents is the comment's plain
            // text.
            Assert.Equal("/Text", note.Elements.GetName("/Subtype"));
            Assert.Equal("Check this", note.Elements.GetString("/Contents"));
        }

        [Fact]
        public void TableCellsAreDrawnWithTheirTextAndShading()
        {
            string content = Docx.Content("<w:tbl><w:tr><w:tc><w:tcPr><w:shd w:val=\"clear\" w:fill=\"FFFF00\"/></w:tcPr>" +
                Docx.Paragraph("Left") + "</w:tc><w:tc><w:p><w:r><w:t>Right</w:t></w:r><w:r><w:br/><w:t>Below</w:t></w:r></w:p></w:tc></w:tr></w:tbl>");

            // The FFFF00 fill becomes the fill-colour operator with each byte scaled to 0..1: FF →
            // 1, FF → 1, 00 → 0, which gives "1 1 0 rg".
            Assert.Contains("1 1 0 rg", content);
            Assert.Contains("(Left) Tj", content);
            Assert.Contains("(Right) Tj", content);
            Assert.Contains("(Below) Tj", content); // the text after a break in the same run
            // With 50 pt margins on a 595 pt wide page the text area is 495 pt, so two equal
            // columns of 247.5 pt put the second one at 50 + 247.5 = 297.5.
            Assert.Contains("297.5 ", content); // the second of two equal columns starts mid-page
        }

        [Fact]
        public void InlineImageIsDrawnAtItsExtent()
        {
            // The extent is in EMU, at 914400 per inch, so 1828800 × 914400 is 2 × 1 inch, or 144
            // × 72 pt; Docx.AddPng adds the image part, and its relationship id replaces {id} in
            // the blip's r:embed.
            string content = Docx.Content(Docx.Convert(Docx.Create(
                "<w:p><w:r><w:drawing><wp:inline><wp:extent cx=\"1828800\" cy=\"914400\"/><wp:docPr id=\"1\" name=\"Picture\"/>" +
                "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
                "<pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:blipFill><a:blip r:embed=\"{id}\"/></pic:blipFill></pic:pic>" +
                "</a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>", extra: Docx.AddPng)).Pages[0]);

            // After a q save, the matrix scales the unit square to 144 × 72 pt and places it at x
            // = 50, the left margin, and Do then paints the image resource named /I0.
            Assert.Contains("q 144 0 0 72 50 ", content);
            Assert.Contains("/I0 Do", content);
        }

        [Fact]
        public void HelloWorldServiceGreets()
        {
            Assert.Equal("Hello World from DLL!", new HelloWorldService().GetHelloWorld());
        }

        [Fact]
        public void FontResolverLoadsTheStyledFaceFromTheFontFolder()
        {
            var resolver = new SimpleFontResolver();
            // Asking for Arial with bold and italic both set must yield the face name "Arial Bold
            // Italic", which GetFont then maps to a font file.
            string face = resolver.ResolveTypeface("Arial", true, true).FaceName;
            // The expected bytes come straight from the system font folder, so this test needs
            // arial.ttf and arialbi.ttf installed there.
            string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

            Assert.Equal("Arial Bold Italic", face);
            Assert.Equal(File.ReadAllBytes(Path.Combine(fonts, "arialbi.ttf")), resolver.GetFont(face));
            // A face name that the resolver does not map to a file of its own falls back to the
            // regular Arial bytes.
            Assert.Equal(File.ReadAllBytes(Path.Combine(fonts, "arial.ttf")), resolver.GetFont("Times New Roman Bold"));
        }
    }
}
