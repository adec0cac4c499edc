/*
 * Checks paragraph layout in the generated PDF: borders, indents, alignment, highlight and
 * hyperlinks. Positions are read from the first page's text operators, with Td offsets summed
 * where the converter moves between text pieces relatively. They are then compared against 50 pt
 * margins on a 595 pt wide page, so text spans x = 50 to 545.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Xunit;

namespace PDFCoreLibrary.Tests
{
    public class ParagraphTests
    {
        /// <summary>
        /// w:sz is in eighths of a point, so 12 gives a 1.5 pt line, and the colour 0000FF is pure
        /// blue.
        /// </summary>
        private static string Border(string side, string val) =>
            $"<w:{side} w:val=\"{val}\" w:sz=\"12\" w:space=\"1\" w:color=\"0000FF\"/>";

        [Fact]
        public void TopAndBottomBordersAreDrawnAcrossTheMargins()
        {
            string content = Docx.Content(Docx.Paragraph("Boxed", $"<w:pBdr>{Border("top", "single")}{Border("bottom", "single")}</w:pBdr>"));

            Assert.Contains("1.5 w", content);
            Assert.Contains("0 0 1 RG", content);
            // Each border is one stroked segment from the left margin at x = 50 to the right
            // margin at x = 545, one for the top and one for the bottom.
            Assert.Equal(2, Regex.Matches(content, @"50 [\d.]+ m\n545 [\d.]+ l\nS").Count);
        }

        [Fact]
        public void NoneBordersDrawNothing()
        {
            string content = Docx.Content(Docx.Paragraph("Plain", $"<w:pBdr>{Border("top", "none")}{Border("bottom", "none")}</w:pBdr>"));

            // No " l\n" line-to operator means that no border segment was drawn at all.
            Assert.DoesNotContain(" l\n", content);
        }

        [Theory]
        [InlineData("<w:ind w:left=\"720\" w:firstLine=\"360\"/>", 104)] // 50 pt margin + 36 pt left + 18 pt first line
        [InlineData("<w:ind w:left=\"720\" w:hanging=\"1440\"/>", 50)] // a hanging indent stops at the margin
        public void IndentsMoveTheFirstLine(string indent, double x)
        {
            // Thirty words overflow one line, so the paragraph wraps and a second line start
            // appears; indents are in twips, so 720 → 36 pt, 360 → 18 pt and 1440 → 72 pt, and the
            // hanging case would give 50 + 36 − 72 = 14, which is held at 50.
            string content = Docx.Content(Docx.Paragraph(string.Join(" ", Enumerable.Range(1, 30).Select(i => "word" + i)), indent));
            // Text drawn together moves by relative Td steps from the first start.
            double lineX = 0, lineY = 0;
            // Select is lazy and its lambda adds into lineX and lineY, so ToList runs it once, in
            // match order, to turn each relative step into an absolute start; enumerating it again
            // would add the steps twice.
            var starts = Regex.Matches(content, @"(-?[\d.]+) (-?[\d.]+) Td").Cast<Match>().Select(m =>
                (X: lineX += double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), Y: lineY += double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))).ToList();

            Assert.Equal((x, 788), starts[0]);
            // The last argument of this Assert.Equal overload is a precision in decimal places,
            // not a tolerance.
            Assert.Equal(86, starts.First(s => s.Y != 788).X, 1); // the wrapped line starts at the left indent
        }

        [Fact]
        public void RightAlignedTextEndsAtTheRightMargin()
        {
            var page = Docx.Convert(Docx.Create(Docx.Paragraph("Right", "<w:jc w:val=\"right\"/>"))).Pages[0];
            // Only the first line's start, on baseline 788, is read; 545 minus that x is the drawn
            // width of the word.
            double x = double.Parse(Regex.Match(Docx.Content(page), @"([\d.]+) 788 Td").Groups[1].Value, CultureInfo.InvariantCulture);

            Assert.InRange(545 - x, 25, 35); // "Right" in 12 pt Arial is about 29 pt wide
        }

        [Fact]
        public void CentredRunsFollowEachOtherAndAreCentredAsOneLine()
        {
            string content = Docx.Content("<w:p><w:pPr><w:jc w:val=\"center\"/></w:pPr><w:r><w:t xml:space=\"preserve\">Total due: </w:t></w:r>" +
                "<w:r><w:rPr><w:b/></w:rPr><w:t>42 EUR</w:t></w:r></w:p>");
            // Text drawn together moves by relative Td steps from the first start.
            double x = 0;
            // Each Tj string maps to its running x; the keys are "Total " and "42 " because words
            // are drawn separately, and ToDictionary would throw if a word were repeated.
            var starts = Regex.Matches(content, @"([\d.]+) [\d.]+ Td\n\((.*?)\) Tj").Cast<Match>()
                .ToDictionary(m => m.Groups[2].Value, m => x += double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            // The same fonts are measured through a PdfSharp measuring context, so the expected
            // positions follow the converter's own widths rather than fixed numbers.
            var gfx = XGraphics.CreateMeasureContext(new XSize(595, 842), XGraphicsUnit.Point, XPageDirection.Downwards);
            double first = gfx.MeasureString("Total due: ", new XFont("Arial", 12)).Width;
            double second = gfx.MeasureString("42 EUR", new XFont("Arial", 12, XFontStyleEx.Bold)).Width;

            // The bold run must start exactly where the regular run ends, which shows the two runs
            // are placed as one measured line and not centred separately.
            Assert.Equal(starts["Total "] + first, starts["42 "], 1);
            Assert.Equal(297.5, starts["Total "] + (first + second) / 2, 1); // the middle of the 50 to 545 pt text area
        }

        [Fact]
        public void HighlightNoneDrawsNoBackground()
        {
            string content = Docx.Content(Docx.Paragraph("No colour", rPr: "<w:highlight w:val=\"none\"/>"));

            // A filled rectangle ("re" then "f") is how a highlight background would appear, and
            // with the value none there must be no such rectangle.
            Assert.DoesNotContain(" re\nf", content);
        }

        [Fact]
        public void HyperlinkIsDrawnInPlaceWithItsLinkOverTheText()
        {
            // extra adds an external hyperlink relationship, and its id replaces {id} in the r:id
            // of w:hyperlink.
            string docx = Docx.Create(
                "<w:p><w:r><w:t xml:space=\"preserve\">Visit </w:t></w:r><w:hyperlink r:id=\"{id}\"><w:r><w:t>our site</w:t></w:r></w:hyperlink>" +
                "<w:r><w:t xml:space=\"preserve\"> for details.</w:t></w:r></w:p>",
                extra: main => main.AddHyperlinkRelationship(new Uri("https://example.org/report"), true).Id);
            var page = Docx.Convert(docx).Pages[0];
            string content = Docx.Content(page);

            // The text after the link is expected as "(for ) Tj", without the leading space of its
            // run.
            int visit = content.IndexOf("(Visit ) Tj"), link = content.IndexOf("(our site) Tj"), after = content.IndexOf("(for ) Tj");
            Assert.True(visit >= 0 && visit < link && link < after, content);

            var annotation = page.Annotations[0];
            Assert.Equal("https://example.org/report", annotation.Elements.GetDictionary("/A").Elements.GetString("/URI"));
            // The first Td at x = 50 starts the line, and its y is the baseline that the link
            // rectangle must straddle.
            double baseline = double.Parse(Regex.Match(content, @"50 ([\d.]+) Td").Groups[1].Value, CultureInfo.InvariantCulture);
            var rect = annotation.Rectangle;
            Assert.True(rect.X1 > 50, "the link starts after \"Visit \"");
            // The rectangle must reach below the baseline and more than 9 pt above it, so that it
            // covers the glyphs of the link text.
            Assert.True(rect.Y1 < baseline && rect.Y2 > baseline + 9, $"{rect} misses the text on baseline {baseline}");
        }
    }
}
