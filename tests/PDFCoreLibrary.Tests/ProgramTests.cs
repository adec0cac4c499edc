using System.IO;
using Xunit;

namespace PDFCoreLibrary.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MainConvertsToPdfBesideTheInput()
        {
            string docx = Docx.Create(Docx.Paragraph("Letter"));

            Assert.Equal(0, PDF.Program.Main(new[] { docx }));
            Assert.True(File.Exists(Path.ChangeExtension(docx, ".pdf")));
        }

        [Fact]
        public void MainReturnsOneForAMissingFile()
        {
            Assert.Equal(1, PDF.Program.Main(new[] { "missing.docx" }));
        }
    }
}
