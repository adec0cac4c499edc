using System.IO;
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
            Assert.Contains("(Second ) Tj", content);
            Assert.Contains("(paragraph) Tj", content);
        }

        [Fact]
        public void MissingInputRaisesFileNotFound()
        {
            Assert.Throws<FileNotFoundException>(() => new WordToPdfConverter().ConvertToPdfBytes("missing.docx"));
        }
    }
}
