using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PDFCoreLibrary.Tests
{
    public class ShapeTests
    {
        /// <summary>
        /// 2540000 by 635000 EMU is 200 by 50 pt at 12700 EMU per point.
        /// </summary>
        private static string Drawing(string uri, string graphicXml) =>
            "<w:p><w:r><w:drawing><wp:inline><wp:extent cx=\"2540000\" cy=\"635000\"/><wp:docPr id=\"1\" name=\"Shape\"/><a:graphic>" +
            $"<a:graphicData uri=\"{uri}\">{graphicXml}</a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>";

        private static string Inline(string shapeXml) => Drawing("http://schemas.microsoft.com/office/word/2010/wordprocessingShape",
            "<wps:wsp><wps:cNvSpPr/>" + shapeXml + "<wps:bodyPr/></wps:wsp>");

        /// <summary>WordArt "Hello" as a DrawingML shape in a locked canvas, whose a:spPr WordArtRenderer reads.</summary>
        private static string Canvas(string spPr) => Drawing("http://schemas.openxmlformats.org/drawingml/2006/lockedCanvas",
            "<lc:lockedCanvas xmlns:lc=\"http://schemas.openxmlformats.org/drawingml/2006/lockedCanvas\"><a:nvGrpSpPr><a:cNvPr id=\"0\" name=\"\"/><a:cNvGrpSpPr/></a:nvGrpSpPr>" +
            "<a:grpSpPr/><a:sp><a:nvSpPr><a:cNvPr id=\"2\" name=\"WordArt\"/><a:cNvSpPr/></a:nvSpPr>" + spPr +
            "<a:txSp><a:txBody><a:bodyPr/><a:p><a:r><a:rPr lang=\"en-US\"/><a:t>Hello</a:t></a:r></a:p></a:txBody></a:txSp></a:sp></lc:lockedCanvas>");

        private static string Pict(string shapeXml) => $"<w:p><w:r><w:pict>{shapeXml}</w:pict></w:r></w:p>";

        [Fact]
        public void WordprocessingShapeIsDrawnWithItsHexFill()
        {
            string content = Docx.Content(Inline(
                "<wps:spPr><a:prstGeom prst=\"ellipse\"/><a:solidFill><a:srgbClr val=\"FF8800\"/></a:solidFill>" +
                "<a:ln><a:solidFill><a:srgbClr val=\"000000\"/></a:solidFill></a:ln></wps:spPr>"));

            // FF8800 gives 255/255 = 1, 136/255 = 0.533 and 0 as the fill colour.
            Assert.Contains("1 0.533 0 rg", content);
            // "h B" closes the path, then fills and strokes it; the curves before it come from the
            // ellipse.
            Assert.Contains(" c\nh B", content);
        }

        [Fact]
        public void VmlShapeKeepsNamedColours()
        {
            string content = Docx.Content(Pict("<v:shape style=\"width:60pt;height:30pt\" fillcolor=\"red\" strokecolor=\"black\"/>"));

            Assert.Contains("1 0 0 rg", content);
            // "B" fills and strokes the 60 by 30 pt box taken from the style.
            Assert.Contains(" 60 30 re\nB", content);
            // No stroke colour other than the named black may be used.
            Assert.DoesNotContain("0.678 0.847 0.902 RG", content);
        }

        /// <summary>
        /// The box spans x 50 to 110 and y 758 to 788, so the side middles are at x 80 and y 773.
        /// </summary>
        [Theory]
        [InlineData("3", " c\nh B")] // an ellipse is drawn with curves
        [InlineData("4", "80 788 m\n110 773 l\n80 758 l\n50 773 l\nh B")] // a diamond joins the middles of the box's sides
        public void VmlShapeTypesDrawTheirShapes(string spt, string path)
        {
            string content = Docx.Content(Pict(
                $"<v:shapetype id=\"_x0000_t{spt}\" o:spt=\"{spt}\"/><v:shape type=\"#_x0000_t{spt}\" style=\"width:60pt;height:30pt\"/>"));

            Assert.Contains(path, content);
            // A typed shape replaces the rectangle and is not drawn in addition to it.
            Assert.DoesNotContain(" re\n", content);
        }

        [Fact]
        public void VmlPictureIsDrawnWithoutAShapeBox()
        {
            string docx = Docx.Create(Pict("<v:shape style=\"width:60pt;height:30pt\"><v:imagedata r:id=\"{id}\"/></v:shape>"), extra: Docx.AddPng);
            string content = Docx.Content(Docx.Convert(docx).Pages[0]);

            Assert.Contains("/I0 Do", content);
            // A shape holding only imagedata draws the image without a box around it.
            Assert.DoesNotContain(" re\n", content);
        }

        [Fact]
        public void WordArtTextWithoutAColourIsNotDrawnInItsBoxFill()
        {
            string content = Docx.Content(Canvas("<a:spPr><a:prstGeom prst=\"rect\"/><a:solidFill><a:srgbClr val=\"FF0000\"/></a:solidFill></a:spPr>"));

            // The 200 by 50 pt box has its top at 788, so its lower edge is at 738.
            Assert.Contains("1 0 0 rg\n/GS0 gs\n50 738 200 50 re\nf", content);
            // The fill colour is set back to black before "Hello", so the text is not drawn in the
            // box's red.
            Assert.Matches(@"\n0 0 0 rg\n[^(]*\(Hello\) Tj", content);
        }

        [Fact]
        public void VmlWordArtTakesItsFontFromTheTextpath()
        {
            var page = Docx.Convert(Docx.Create(Pict("<v:shape style=\"width:200pt;height:50pt\">" +
                "<v:textpath style=\"font-family:&quot;Arial&quot;;font-size:36pt;font-weight:bold\" string=\"Sale\"/></v:shape>"))).Pages[0];

            Assert.Contains("/F0 36 Tf\n", Docx.Content(page));
            // The bold weight from the textpath style shows up as ",Bold" at the end of the PDF
            // base font name.
            Assert.EndsWith(",Bold", page.Resources.Elements.GetDictionary("/Font").Elements.GetDictionary("/F0").Elements.GetName("/BaseFont"));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(21)] // the WordArt no longer fits on the first page and starts the second
        public void TextAfterInlineWordArtStartsBelowIt(int linesBefore)
        {
            var pdf = Docx.Convert(Docx.Create(string.Concat(Enumerable.Range(1, linesBefore).Select(i => Docx.Paragraph("Line" + i))) + Inline(
                "<wps:spPr><a:prstGeom prst=\"rect\"/></wps:spPr><wps:txbx><w:txbxContent><w:p><w:r><w:rPr><w:sz w:val=\"48\"/></w:rPr>" +
                "<w:t>Big Sale</w:t></w:r></w:p></w:txbxContent></wps:txbx>") + Docx.Paragraph("Text after")));
            // Only the last page is checked, which holds both the WordArt and the text after it.
            string content = Docx.Content(pdf.Pages[pdf.PageCount - 1]);

            double wordArt = Baseline(content, "Big Sale"), after = Baseline(content, "Text ");
            // w:sz 48 is 24 pt, and PDF y grows upward, so the next baseline must be more than 24
            // pt lower.
            Assert.True(after < wordArt - 24, $"text at {after} overlaps the 24 pt WordArt at {wordArt}");
        }

        private static double Baseline(string content, string text) => double.Parse(
            Regex.Match(content, $@"[\d.]+ ([\d.]+) Td\n\({text}\) Tj").Groups[1].Value, CultureInfo.InvariantCulture);
    }
}
