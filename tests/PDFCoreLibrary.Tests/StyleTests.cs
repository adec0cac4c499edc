/*
 * Checks that one WordToPdfConverter reused across documents takes font sizes from each document's
 * own styles part instead of keeping the first document's.
 */
using Xunit;

namespace PDFCoreLibrary.Tests
{
    public class StyleTests
    {
        private const string Bullets =
            "<w:abstractNum w:abstractNumId=\"0\"><w:lvl w:ilvl=\"0\"><w:numFmt w:val=\"bullet\"/><w:lvlText w:val=\"•\"/></w:lvl></w:abstractNum>" +
            "<w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num>";

        /// <summary>
        /// w:sz is in half-points, so 40 sets the ListParagraph style to 20 pt and 20 sets it to 10
        /// pt; the bullet numbering backs the paragraph's numPr.
        /// </summary>
        private static string ListDocument(int halfPoints) => Docx.Create(
            Docx.Paragraph("Item", "<w:pStyle w:val=\"ListParagraph\"/><w:numPr><w:ilvl w:val=\"0\"/><w:numId w:val=\"1\"/></w:numPr>"),
            $"<w:style w:type=\"paragraph\" w:styleId=\"ListParagraph\"><w:rPr><w:sz w:val=\"{halfPoints}\"/></w:rPr></w:style>",
            Bullets);

        [Fact]
        public void ReusedConverterReadsEachDocumentsOwnStyles()
        {
            var converter = new WordToPdfConverter();
            Docx.Convert(ListDocument(40), converter);
            string second = Docx.Content(Docx.Convert(ListDocument(20), converter).Pages[0]);

            // The second list must be set at 10 pt ("10 Tf") and show no trace of the first
            // document's 20 pt.
            Assert.Contains(" 10 Tf", second);
            Assert.DoesNotContain(" 20 Tf", second);
        }
    }
}
