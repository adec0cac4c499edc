/*
 * Checks that a nested numbered list restarts its level-1 counter at its w:start value whenever a
 * level-0 item comes between, by reading the numbering symbols back out of the page content.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PDFCoreLibrary.Tests
{
    public class ListTests
    {
        /// <summary>
        /// Level 0 counts 1, 2 and so on as "%1."; level 1 starts at 3 in lower-case letters, so
        /// its first item reads "c)".
        /// </summary>
        private const string Numbering =
            "<w:abstractNum w:abstractNumId=\"0\">" +
            "<w:lvl w:ilvl=\"0\"><w:start w:val=\"1\"/><w:numFmt w:val=\"decimal\"/><w:lvlText w:val=\"%1.\"/></w:lvl>" +
            "<w:lvl w:ilvl=\"1\"><w:start w:val=\"3\"/><w:numFmt w:val=\"lowerLetter\"/><w:lvlText w:val=\"%2)\"/></w:lvl>" +
            "</w:abstractNum><w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num>";

        private static string Item(string text, int level) =>
            Docx.Paragraph(text, $"<w:numPr><w:ilvl w:val=\"{level}\"/><w:numId w:val=\"1\"/></w:numPr>");

        [Fact]
        public void SubListRestartsAtItsStartValueAfterEachParentItem()
        {
            string content = Docx.Content(
                Item("One", 0) + Item("Sub", 1) + Item("Sub", 1) + Item("Two", 0) + Item("Sub", 1), numberingXml: Numbering);

            // Each symbol is drawn as its own string followed by a space, and the unbalanced ")"
            // is escaped inside the PDF string, as in "(c\) ) Tj".
            var symbols = Regex.Matches(content, @"\((\d\.|[a-z]\\\)) \) Tj");
            Assert.Equal(new[] { "1.", "c\\)", "d\\)", "2.", "c\\)" }, symbols.Cast<Match>().Select(m => m.Groups[1].Value));
        }
    }
}
