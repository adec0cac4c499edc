/*
 * Turns a .docx file into a PDF by walking the body's top-level paragraphs and tables in document
 * order and drawing them with PdfSharp onto pages with a 50 pt margin. ConvertToPdf owns the
 * current page, its XGraphics and the running y position, and passes them by ref to
 * RenderParagraph and ProcessTable. Those methods draw, add pages when content nears the bottom
 * margin, and return the y where the next element starts. Paragraph formatting comes from direct
 * properties first and then from the paragraph or run style chain followed through BasedOn links.
 * Numbering definitions are read once per document into a map keyed by numId and level, and list
 * counters live for the whole conversion. Table rows are measured cell by cell with LayoutCell
 * before they are drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Fonts;
using PdfSharp.Drawing.Layout;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace PDFCoreLibrary
{
    /// <summary>
    /// Converts Word documents to PDF with support for text, formatting, lists, tables, and images.
    /// </summary>
    public class WordToPdfConverter
    {
        /// <summary>
        /// Fonts keyed by "family|size|style", compared case-insensitively, so "arial" and "Arial"
        /// share one XFont. Unlike the style caches, this cache is never cleared and grows across
        /// every conversion made by the same instance.
        /// </summary>
        private readonly Dictionary<string, XFont> _fontCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Style caches are keyed by style id alone and are emptied at the start of each
        /// conversion, so every document reads its own styles.
        /// </summary>
        private readonly Dictionary<string, string?> _styleColorCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Uses the default ordinal comparer, so unlike the colour cache its lookups are
        /// case-sensitive. It stores null results too, so a style with no size is looked up in the
        /// styles part only once.
        /// </summary>
        private readonly Dictionary<string, double?> _styleFontSizeCache = new();

        /// <summary>
        /// Page margin in points on all four sides; also the y each new page starts at and the x of
        /// full-width borders and images.
        /// </summary>
        private const double DefaultMargin = 50.0;
        /// <summary>
        /// Multiplier on a font's height to get the distance between baselines; shared by
        /// paragraphs and table cells.
        /// </summary>
        private const double DefaultLineSpacingFactor = 1.3;
        /// <summary>
        /// Used only when the paragraph has no SpacingBetweenLines Before value.
        /// </summary>
        private const double DefaultParaSpacingBefore = 4.0;
        /// <summary>
        /// Used only when the paragraph has no SpacingBetweenLines After value; list items ignore
        /// it.
        /// </summary>
        private const double DefaultParaSpacingAfter = 6.0;
        /// <summary>
        /// Minimum gap between a list symbol's left edge and the text; a wider symbol pushes the
        /// text further right.
        /// </summary>
        private const double BulletBoxWidth = 18.0;      // space for "•" or "1."
        /// <summary>
        /// Added per list level to the numbering indent, and also kept as a buffer in the
        /// page-break test at the start of each body element.
        /// </summary>
        private const double LevelExtraIndent = 20.0;
        /// <summary>
        /// Applied on each side of a cell, so a cell's content box is 12 pt narrower and 12 pt
        /// shorter than the cell.
        /// </summary>
        private const double CellPadding = 6.0;           // inner cell padding (px/pt)

        /// <summary>
        /// Runs once, before the first instance or static use, and installs a resolver only when
        /// none is set, so a resolver already installed by the host application is kept.
        /// </summary>
        static WordToPdfConverter()
        {
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new SimpleFontResolver();
            }
        }

        /// <summary>
        /// Converts OOXML twips (integer units of 1/20 point) to PDF points.
        /// </summary>
        private int ParseTwipsToPoints(string twipsString)
        {
            // Non-numeric or empty input returns 0. Integer division truncates toward zero: 250
            // twips gives 12 pt rather than 12.5, and -30 gives -1.
            if (int.TryParse(twipsString, out int twips))
            {
                return twips / 20;
            }
            return 0;
        }

        /// <summary>
        /// Converts a Word document to PDF format.
        /// </summary>
        /// <param name="wordFilePath">Path to the input Word document (.docx)</param>
        /// <param name="pdfFilePath">Path where the output PDF will be saved</param>
        /// <exception cref="FileNotFoundException">Thrown when the Word file doesn't exist</exception>
        /// <exception cref="InvalidOperationException">Thrown when document body is not found</exception>
        public void ConvertToPdf(string wordFilePath, string pdfFilePath)
        {
            if (!File.Exists(wordFilePath))
                throw new FileNotFoundException($"Word file not found: {wordFilePath}");

            // The style caches are keyed only by style id, so entries from an earlier document
            // would otherwise answer for this one.
            _styleColorCache.Clear();
            _styleFontSizeCache.Clear();

            var pdfDocument = new PdfDocument();
            pdfDocument.Info.Title = Path.GetFileNameWithoutExtension(wordFilePath);
            // The first page exists before the body is read, so an empty body still produces a
            // one-page PDF.
            var page = pdfDocument.AddPage();
            var gfx = XGraphics.FromPdfPage(page);
            var textFormatter = new XTextFormatter(gfx);

            // Default fonts
            var regularFont = new XFont("Arial", 12, XFontStyleEx.Regular);
            // These fonts serve as defaults: headingFont and regularFont set paragraph line
            // heights and list symbol fonts, and regularFont draws hyperlink text and empty table
            // cells.
            var boldFont = new XFont("Arial", 12, XFontStyleEx.Bold);
            var italicFont = new XFont("Arial", 12, XFontStyleEx.Italic);
            var boldItalicFont = new XFont("Arial", 12, XFontStyleEx.BoldItalic);
            var headingFont = new XFont("Arial", 16, XFontStyleEx.Bold);

            // Y grows downward from the top of the page; every render method takes this value and
            // returns the y below what it drew.
            double yPosition = DefaultMargin;

            using (WordprocessingDocument wordDoc = WordprocessingDocument.Open(wordFilePath, false))
            {
                var body = wordDoc.MainDocumentPart?.Document?.Body;
                if (body == null)
                    throw new InvalidOperationException("Document body not found");

                // Read once per document and shared by every paragraph; the counters map starts
                // empty so numbering restarts for each file.
                var numberingDefinitions = GetNumberingDefinitions(wordDoc);
                var currentListCounters = new Dictionary<int, Dictionary<int, int>>();

                // Only direct children of the body are visited; anything that is neither a
                // Paragraph nor a Table, such as section properties, is skipped.
                foreach (var element in body.Elements())
                {
                    // The threshold is the page height minus 70 pt. On an 842 pt page, an element
                    // whose start y is beyond 772 moves to a fresh page. The old graphics is
                    // disposed first, because each XGraphics draws to a single page.
                    if (yPosition > page.Height.Point - DefaultMargin - LevelExtraIndent) // buffer for indent
                    {
                        gfx.Dispose();
                        page = pdfDocument.AddPage();
                        gfx = XGraphics.FromPdfPage(page);
                        textFormatter = new XTextFormatter(gfx);
                        yPosition = DefaultMargin;
                    }

                    if (element is Paragraph paragraph)
                    {
                        // page, gfx and textFormatter are passed by ref because paragraph
                        // rendering can add pages; after the call they refer to the page where the
                        // paragraph ended.
                        yPosition = RenderParagraph(
                            paragraph, numberingDefinitions, currentListCounters, wordDoc,
                            pdfDocument, ref page, ref gfx, ref textFormatter, yPosition,
                            regularFont, boldFont, italicFont, boldItalicFont, headingFont);
                    }
                    else if (element is DocumentFormat.OpenXml.Wordprocessing.Table table)
                    {
                        // Tables follow the same pattern: the table may add pages and hands back
                        // the final page and graphics.
                        yPosition = ProcessTable(table, pdfDocument, ref page, ref gfx, ref textFormatter, yPosition, regularFont, boldFont, italicFont, boldItalicFont);
                    }
                }
            }

            // The graphics of the last page is released before the document is written out.
            gfx.Dispose();
            pdfDocument.Save(pdfFilePath);
        }

        /// <summary>
        /// Converts a Word document to PDF and returns the result as a byte array.
        /// </summary>
        /// <param name="wordFilePath">Path to the input Word document (.docx)</param>
        /// <returns>PDF file content as byte array</returns>
        /// <exception cref="FileNotFoundException">Thrown when the Word file doesn't exist</exception>
        /// <exception cref="InvalidOperationException">Thrown when document body is not found</exception>
        public byte[] ConvertToPdfBytes(string wordFilePath)
        {
            // GetTempFileName creates an empty file; the PDF is written to a sibling path with
            // ".pdf" appended, and the finally block deletes both whether or not the conversion
            // throws.
            string tempFilePath = Path.GetTempFileName();
            string tempPdfPath = tempFilePath + ".pdf";
            try
            {
                // Exceptions from the conversion, such as a missing file or body, pass through to
                // the caller after cleanup.
                ConvertToPdf(wordFilePath, tempPdfPath);
                return File.ReadAllBytes(tempPdfPath);
            }
            finally
            {
                if (File.Exists(tempPdfPath))
                    File.Delete(tempPdfPath);
                if (File.Exists(tempFilePath))
                    File.Delete(tempFilePath);
            }
        }

        /// <summary>
        /// Converts a Word document to PDF asynchronously.
        /// </summary>
        /// <param name="wordFilePath">Path to the input Word document (.docx)</param>
        /// <param name="pdfFilePath">Path where the output PDF will be saved</param>
        /// <returns>A task representing the asynchronous operation</returns>
        /// <exception cref="FileNotFoundException">Thrown when the Word file doesn't exist</exception>
        /// <exception cref="InvalidOperationException">Thrown when document body is not found</exception>
        public async Task ConvertToPdfAsync(string wordFilePath, string pdfFilePath)
        {
            // Runs the synchronous conversion on a thread-pool thread; it takes no cancellation
            // token, and exceptions surface when the task is awaited.
            await Task.Run(() => ConvertToPdf(wordFilePath, pdfFilePath));
        }

        #region Paragraph rendering

        /// <summary>
        /// Draws one paragraph starting at yPosition and returns the y for the next element,
        /// including spacing after. The order is: spacing before, list symbol, top border, runs and
        /// hyperlinks (which may wrap and add pages), any pending aligned line, then the bottom
        /// border. Run text uses its own fonts resolved per run; the font parameters set only line
        /// height and the default symbol font.
        /// </summary>
        private double RenderParagraph(
            Paragraph paragraph,
            Dictionary<int, Dictionary<int, NumberingLevelInfo>> numberingDefinitions,
            Dictionary<int, Dictionary<int, int>> currentListCounters,
            WordprocessingDocument wordDoc,
            PdfDocument pdfDocument,
            ref PdfPage page,
            ref XGraphics gfx,
            ref XTextFormatter textFormatter,
            double yPosition,
            XFont regularFont,
            XFont boldFont,
            XFont italicFont,
            XFont boldItalicFont,
            XFont headingFont)
        {
            // Headings are detected from the style id alone; a heading changes only the line
            // height and the default symbol font, not the font of the run text.
            bool isHeading = IsHeading(paragraph);
            var pProps = paragraph.ParagraphProperties;

            // Explicit spacing replaces the defaults through ParseTwipsToPoints, so Before="240"
            // becomes 12 pt and a value of 0 removes the spacing entirely.
            double spacingBefore = DefaultParaSpacingBefore;
            double spacingAfter = DefaultParaSpacingAfter;
            var spacing = pProps?.SpacingBetweenLines;
            if (spacing != null)
            {
                if (spacing.Before != null) spacingBefore = ParseTwipsToPoints(spacing.Before.Value!);
                if (spacing.After != null) spacingAfter = ParseTwipsToPoints(spacing.After.Value!);
            }
            // The spacing is added before any drawing, so the top border and the first baseline
            // both sit below it.
            yPosition += spacingBefore;

            string listSymbol = "";
            double bulletIndent = 0;
            NumberingLevelInfo? levelInfo = null;

            // A paragraph counts as a list item only when its numId and level, direct or inherited
            // from a style, both exist in the numbering map.
            if (IsListItem(paragraph, numberingDefinitions, wordDoc))
            {
                // GetListSymbol advances the counters, so it must run exactly once per list
                // paragraph; IsListItem runs again at the end but only reads.
                listSymbol = GetListSymbol(paragraph, numberingDefinitions, currentListCounters, wordDoc);

                // ResolveNumbering runs a second time here to reach the level's indent and symbol
                // properties.
                var (numId, levelId) = ResolveNumbering(paragraph, wordDoc);
                if (numId.HasValue && levelId.HasValue &&
                    numberingDefinitions.TryGetValue(numId.Value, out var levels) &&
                    levels.TryGetValue(levelId.Value, out var level))
                {
                    levelInfo = level;
                    bulletIndent = Math.Max(0, level.Indent);
                    // Level 0 adds one extra step and deeper levels add (level + 1) steps. Level 0
                    // with a 36 pt indent lands at 56 pt, while level 2 with the same indent lands
                    // at 96 pt, all measured from the margin.
                    if (levelId.Value == 0) bulletIndent += LevelExtraIndent;
                    else bulletIndent += (levelId.Value + 1) * LevelExtraIndent;
                }
            }

            // Line height follows only the heading flag, not the run font sizes, so a paragraph of
            // 24 pt text still advances by the 12 pt-based height between wrapped lines.
            var regularLineHeight = isHeading ? headingFont.Height : regularFont.Height;
            var baseLineHeight = regularLineHeight * DefaultLineSpacingFactor;
            // For list items this is where the symbol is drawn; plain paragraphs replace it with
            // the margin plus the resolved left indent further down.
            var leftMarginForParagraph = DefaultMargin + bulletIndent; // global padding + list indent

            double symbolLeft = leftMarginForParagraph;
            // contentLeft captures the text start before indentation is applied. For a plain
            // paragraph it stays at the margin, and it is where x returns to after an image.
            double textLeft = leftMarginForParagraph + (string.IsNullOrEmpty(listSymbol) ? 0 : BulletBoxWidth);
            double contentLeft = textLeft;

            // Apply paragraph indentation
            var (paraLeft, paraRight, firstLine, hanging) = GetEffectiveIndentation(paragraph, wordDoc);

            // Despite its name this is the right-edge x coordinate, not a width. Layout compares x
            // + segment width against it. On a 595 pt page with no right indent it is 545.
            double availableWidth = page.Width.Point - DefaultMargin - paraRight;

            // Apply first line indent or hanging indent if requested (lists keep their own text start)
            if (string.IsNullOrEmpty(listSymbol))
            {
                double firstLineAdjust = 0;
                // A first-line indent wins over a hanging one; hanging is negated so the first
                // line starts left of the rest.
                if (firstLine != null)
                    firstLineAdjust = firstLine.Value;
                else if (hanging != null)
                    firstLineAdjust = -hanging.Value;

                leftMarginForParagraph = DefaultMargin + paraLeft;
                // With a 36 pt left indent and an 18 pt hanging indent, the left margin becomes 86
                // and the first line starts at 68. Continuation lines go back to 86. The first
                // line never starts left of the page margin.
                textLeft = Math.Max(DefaultMargin, leftMarginForParagraph + firstLineAdjust);
            }

            // updatedX and updatedY track the pen position as runs are drawn; updatedY is used as
            // a text baseline.
            double updatedX = textLeft;
            double updatedY = yPosition;

            // Only centred and right-aligned paragraphs take the deferred path; left, both and
            // other values draw each segment immediately at its layout x.
            var justification = GetEffectiveJustification(paragraph, wordDoc);
            bool useSegmentAlignment = justification == JustificationValues.Center || justification == JustificationValues.Right;

            // Draw list symbol
            if (!string.IsNullOrEmpty(listSymbol))
            {
                XBrush symbolBrush = XBrushes.Black;
                // Precedence for the symbol follows: the numbering level's own symbol properties,
                // then the first run, then the paragraph style, then defaults.
                XFont symbolFont = isHeading ? headingFont : regularFont;

                // Only the first run is consulted for the symbol's font and colour, even when
                // later runs differ.
                var firstRun = paragraph.Elements<Run>().FirstOrDefault();
                var runProps = firstRun?.RunProperties;

                // An explicit hex colour on the level wins over a theme colour. A string that
                // ColorTranslator cannot parse leaves the brush black, because the exception is
                // swallowed.
                if (!string.IsNullOrEmpty(levelInfo?.SymbolColorHex))
                {
                    try
                    {
                        string hex = levelInfo.SymbolColorHex;
                        if (!hex.StartsWith("#")) hex = "#" + hex;
                        var c = System.Drawing.ColorTranslator.FromHtml(hex);
                        symbolBrush = new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B));
                    }
                    catch { }
                }
                else if (levelInfo?.SymbolThemeColor != null)
                {
                    // Theme colours map to fixed PdfSharp colours here, not to the document's
                    // theme part; an unlisted theme value keeps the black default.
                    var t = levelInfo.SymbolThemeColor.Value;
                    if (t == ThemeColorValues.Accent1) symbolBrush = XBrushes.DarkBlue;
                    else if (t == ThemeColorValues.Accent2) symbolBrush = XBrushes.DarkGreen;
                    else if (t == ThemeColorValues.Accent3) symbolBrush = XBrushes.DarkRed;
                    else if (t == ThemeColorValues.Accent4) symbolBrush = XBrushes.DarkOrange;
                    else if (t == ThemeColorValues.Accent5) symbolBrush = XBrushes.DarkViolet;
                    else if (t == ThemeColorValues.Accent6) symbolBrush = XBrushes.DarkCyan;
                    else if (t == ThemeColorValues.Text1) symbolBrush = XBrushes.Black;
                    else if (t == ThemeColorValues.Text2) symbolBrush = XBrushes.Gray;
                    else if (t == ThemeColorValues.Background1) symbolBrush = XBrushes.White;
                    else if (t == ThemeColorValues.Background2) symbolBrush = XBrushes.LightGray;
                }
                else if (runProps?.Color != null)
                {
                    var b = BrushFromWordColor(runProps.Color);
                    if (b != null) symbolBrush = b;
                }
                else
                {
                    // Only the paragraph's own style is checked, not the styles it is based on,
                    // unlike the GetParagraphStyle* helpers.
                    var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
                    var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
                    var paraStyle = styleId != null && stylesPart != null
                        ? stylesPart.Styles?.Elements<Style>().FirstOrDefault(s => s.StyleId == styleId)
                        : null;
                    var b = BrushFromWordColor(paraStyle?.StyleRunProperties?.Color);
                    if (b != null) symbolBrush = b;
                }

                // The family comes from the level's symbol fonts, then the first run's ASCII or
                // high-ANSI font, then Arial.
                string symbolFamily = levelInfo?.SymbolFontFamily
                    ?? runProps?.RunFonts?.Ascii?.Value
                    ?? runProps?.RunFonts?.HighAnsi?.Value
                    ?? "Arial";

                // Sizes are resolved in order: the level's symbol size, the first run's size in
                // half-points (for example "28" gives 14 pt), the paragraph style size, and
                // finally 12 pt.
                double symbolSize = levelInfo?.SymbolFontSizePt ?? 12;
                if (levelInfo == null || levelInfo.SymbolFontSizePt == null)
                {
                    if (runProps?.FontSize != null && double.TryParse(runProps.FontSize.Val, out var fs)) symbolSize = fs / 2.0;
                }
                if (levelInfo == null || levelInfo.SymbolFontSizePt == null)
                {
                    if (runProps?.FontSize == null)
                    {
                        // Reached only when neither the level nor the first run gives a size; a
                        // style without one keeps 12.
                        var paraStyleSize = GetParagraphStyleFontSizePt(paragraph, wordDoc);
                        if (paraStyleSize != null) symbolSize = paraStyleSize.Value;
                    }
                }

                // SymbolBold and SymbolItalic are set whenever the level has symbol run
                // properties, so a level that has them but no bold element forces a non-bold
                // symbol even if the first run is bold.
                bool symbolBold = levelInfo?.SymbolBold ?? (runProps?.Bold != null || runProps?.BoldComplexScript != null);
                bool symbolItalic = levelInfo?.SymbolItalic ?? (runProps?.Italic != null || runProps?.ItalicComplexScript != null);

                if (symbolBold && symbolItalic) symbolFont = GetFont(symbolFamily, symbolSize, XFontStyleEx.BoldItalic);
                else if (symbolBold) symbolFont = GetFont(symbolFamily, symbolSize, XFontStyleEx.Bold);
                else if (symbolItalic) symbolFont = GetFont(symbolFamily, symbolSize, XFontStyleEx.Italic);
                else symbolFont = GetFont(symbolFamily, symbolSize, XFontStyleEx.Regular);

                // The symbol is drawn with its baseline at the paragraph's first baseline.
                var symSize = gfx.MeasureString(listSymbol, symbolFont);
                gfx.DrawString(listSymbol, symbolFont, symbolBrush, new XPoint(symbolLeft, updatedY));
                // Text starts at least 18 pt after the symbol, or 4 pt past its measured width if
                // wider. "10. " measuring 22 pt puts the text 26 pt in.
                textLeft = symbolLeft + Math.Max(BulletBoxWidth, symSize.Width + 4);
                contentLeft = textLeft;
                updatedX = textLeft;
            }

            // Draw paragraph-level borders (top/bottom)
            var (pTop, pBottom) = GetEffectiveParagraphBorders(paragraph, wordDoc);

            // A top border is drawn unless it is "none"; PenFromBorder copes with a missing size,
            // hex colour or theme colour.
            if (pTop != null && pTop.Val?.Value != BorderValues.None)
            {
                // A null pen means the colour could not be parsed, and then no border is drawn.
                var pen = PenFromBorder(pTop.Color, pTop.Size, pTop.ThemeColor?.Value);
                if (pen != null)
                {
                    // Draw a horizontal line just above the paragraph text.
                    double startX = DefaultMargin;
                    double endX = page.Width.Point - DefaultMargin;
                    // yPosition already includes spacing before and is the first baseline, so the
                    // border sits roughly one line above it, lifted by half the pen width so its
                    // thickness stays above.
                    double lineY = yPosition - baseLineHeight * 0.8 - pen.Width * 0.5;
                    gfx.DrawLine(pen, startX, lineY, endX, lineY);
                }
            }

            // Runs (text, comments, images and shapes) and hyperlinks, in document order
            var runsToProcess = useSegmentAlignment
                ? paragraph.Descendants<Run>().Cast<OpenXmlElement>()
                : paragraph.Elements().Where(e => e is Run || e is Hyperlink);

            // Centred and right-aligned segments wait until their line is complete, and the whole
            // line is then moved right by the space left before the right edge (half of it when
            // centred). On a 595 pt page a line ending at x = 355 moves (545 - 355) / 2 = 95 pt.
            var pendingLine = new List<Action<double>>();
            double pendingY = 0, pendingEndX = 0;
            void FlushLine()
            {
                // Segments end at pendingEndX, the right end of the last segment queued. For right
                // alignment the whole gap to availableWidth is used; a line that overruns gets a
                // shift of 0 rather than a negative one.
                double shift = Math.Max(0, availableWidth - pendingEndX);
                if (justification == JustificationValues.Center) shift /= 2;
                pendingLine.ForEach(draw => draw(shift));
                pendingLine.Clear();
            }

            // In aligned paragraphs the source is Descendants<Run>, so runs inside hyperlinks are
            // drawn as ordinary text without a link annotation. The other path takes only direct
            // Run and Hyperlink children.
            foreach (var child in runsToProcess)
            {
                if (child is Hyperlink hyperlink)
                {
                    string? url = null;

                    // An external link is looked up by relationship id in the main part; without
                    // an id, an internal bookmark anchor becomes a "#name" target.
                    if (hyperlink.Id != null)
                    {
                        var rel = wordDoc.MainDocumentPart.HyperlinkRelationships.FirstOrDefault(r => r.Id == (string?)hyperlink.Id);
                        if (rel != null)
                        {
                            url = rel.Uri.ToString();
                        }
                    }
                    else if (hyperlink.Anchor != null)
                    {
                        url = "#" + hyperlink.Anchor.Value;
                    }

                    // All text inside the hyperlink is joined and drawn as one piece in
                    // regularFont, ignoring the formatting of the runs it contains.
                    string linkText = string.Concat(hyperlink.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(t => t.Text));

                    // A link with no text or no resolvable target draws nothing and leaves x
                    // unchanged.
                    if (!string.IsNullOrEmpty(linkText) && !string.IsNullOrEmpty(url))
                    {
                        var font = regularFont;
                        XSize size = gfx.MeasureString(linkText, font);

                        // The link is drawn in one piece at the current x without the width check
                        // used for wrapping, so long link text can run past the right edge.
                        gfx.DrawString(linkText, font, XBrushes.Blue, new XPoint(updatedX, updatedY));
                        gfx.DrawLine(XPens.Blue, updatedX, updatedY + 1, updatedX + size.Width, updatedY + 1);

                        // The annotation rectangle is flipped from top-down drawing coordinates to
                        // PDF's bottom-up space. For example, on an 842 pt page, a baseline at y =
                        // 100 becomes 742, and the box spans from just below it (the descent) up
                        // one font height, over the drawn text.
                        double adjustedY = page.Height.Point - updatedY; // PDF coordinates are bottom-up
                        XRect linkRect = new XRect(updatedX, adjustedY - ApproxDescent(font), size.Width, font.Height);

                        PdfRectangle rect = new PdfRectangle(linkRect);
                        PdfLinkAnnotation linkAnnotation = new PdfLinkAnnotation
                        {
                            Rectangle = rect,
                            Color = XColors.Blue
                        };

                        // The border array of three zeros gives the annotation no visible frame;
                        // the blue underline is drawn separately on the page.
                        linkAnnotation.Elements["/Subtype"] = new PdfName("/Link");
                        var borderArray = new PdfArray();
                        borderArray.Elements.Add(new PdfInteger(0));
                        borderArray.Elements.Add(new PdfInteger(0));
                        borderArray.Elements.Add(new PdfInteger(0));
                        linkAnnotation.Elements["/Border"] = borderArray;

                        // The action dictionary is of type URI, so even "#anchor" targets are
                        // emitted as URI actions carrying that string.
                        var action = new PdfDictionary();
                        action.Elements["/S"] = new PdfName("/URI");
                        action.Elements["/URI"] = new PdfString(url);
                        linkAnnotation.Elements["/A"] = action;

                        // The annotation goes on the page current at this point, which matches the
                        // page the link text was drawn on.
                        page.Annotations.Add(linkAnnotation);

                        updatedX += size.Width;
                    }
                    continue;
                }

                // Safe in both branches: the aligned path yields only runs, and hyperlinks on the
                // other path were handled above.
                var run = (Run)child;

                // Handle explicit breaks
                if (run.Elements<Break>().Any())
                {
                    // Continue on the next line.
                    updatedX = textLeft;
                    // A break moves down one line before the run's text is placed, wherever the
                    // break sits inside the run, and it does not check for page overflow.
                    updatedY += baseLineHeight;
                }

                // Basic tab support
                if (run.Elements<TabChar>().Any() && !useSegmentAlignment)
                {
                    // In unaligned paragraphs a run with tabs first jumps 30 pt. The four-space
                    // segments added below for each tab then add more, so a single tab moves text
                    // by 30 pt plus the width of four spaces.
                    updatedX += 30;
                }

                // Only the first Text child is drawn; further Text elements in the same run are
                // ignored.
                var text = run.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Text>()?.Text;
                if (!string.IsNullOrEmpty(text))
                {
                    // Run properties, with fallbacks to the run style and the paragraph style
                    var runProps = run.RunProperties;
                    // Presence of the element is enough: a Bold element with its value set to
                    // false still counts as bold.
                    bool bold = runProps?.Bold != null || runProps?.BoldComplexScript != null;
                    bool italic = runProps?.Italic != null || runProps?.ItalicComplexScript != null;
                    bool underline = runProps?.Underline != null;
                    bool strike = runProps?.Strike != null;

                    // Word stores sizes in half-points, so "21" gives 10.5 pt; with no run size
                    // the paragraph style chain's size is used, else 12.
                    double fontSize = 12; // default
                    if (runProps?.FontSize != null && double.TryParse(runProps.FontSize.Val, out var fs))
                        fontSize = fs / 2.0;
                    else
                    {
                        var paraStyleProps = GetParagraphStyleRunProperties(paragraph, wordDoc);
                        var paraFontSizeStr = paraStyleProps?.FontSize?.Val;
                        if (paraFontSizeStr != null && double.TryParse(paraFontSizeStr, out var paraFs))
                            fontSize = paraFs / 2.0;
                    }

                    // The family is resolved in three steps: the run's own fonts, then its
                    // character style, then the paragraph style, then Arial. Bold and italic from
                    // a style are merged only when that step is reached, so a run with its own
                    // family never picks up style bold.
                    string? fontFamily = runProps?.RunFonts?.Ascii?.Value ?? runProps?.RunFonts?.HighAnsi?.Value;

                    bool runBold = bold;
                    bool runItalic = italic;

                    // Check the run's character style
                    if (string.IsNullOrEmpty(fontFamily))
                    {
                        // GetRunStyleRunProperties returns the first style in the chain with any
                        // run properties; its font, bold and italic are not merged with those of
                        // further base styles.
                        var runOwnProps = GetRunStyleRunProperties(run, wordDoc);
                        fontFamily = runOwnProps?.RunFonts?.Ascii?.Value ?? runOwnProps?.RunFonts?.HighAnsi?.Value ?? fontFamily;
                        runBold |= runOwnProps?.Bold != null || runOwnProps?.BoldComplexScript != null;
                        runItalic |= runOwnProps?.Italic != null || runOwnProps?.ItalicComplexScript != null;
                    }

                    // Check paragraph-level run properties (fonts for heading / list paragraph)
                    if (string.IsNullOrEmpty(fontFamily))
                    {
                        // Paragraph style properties come from the first style in the BasedOn
                        // chain that has any, and Arial is the final default.
                        var paraStyleProps = GetParagraphStyleRunProperties(paragraph, wordDoc);
                        fontFamily = paraStyleProps?.RunFonts?.Ascii?.Value ?? paraStyleProps?.RunFonts?.HighAnsi?.Value ?? "Arial";
                        runBold |= paraStyleProps?.Bold != null || paraStyleProps?.BoldComplexScript != null;
                        runItalic |= paraStyleProps?.Italic != null || paraStyleProps?.ItalicComplexScript != null;
                    }

                    // Choose font using cache
                    var font = GetFont(fontFamily ?? "Arial", fontSize, XFontStyleEx.Regular);
                    // Fonts come from the shared cache, so repeated runs with the same family,
                    // size and style reuse one XFont.
                    if (runBold && runItalic) font = GetFont(fontFamily ?? "Arial", fontSize, XFontStyleEx.BoldItalic);
                    else if (runBold) font = GetFont(fontFamily ?? "Arial", fontSize, XFontStyleEx.Bold);
                    else if (runItalic) font = GetFont(fontFamily ?? "Arial", fontSize, XFontStyleEx.Italic);

                    // Vertical positioning
                    double baselineShift = 0.0;
                    if (runProps?.VerticalTextAlignment != null)
                    {
                        var vt = runProps.VerticalTextAlignment.Val;
                        // Superscript and subscript shrink the text to 70% and always switch to
                        // Arial, dropping the resolved family. For 12 pt, the size becomes 8.4 and
                        // the baseline moves up 2.52 pt for superscript or down 1.68 pt for
                        // subscript.
                        if (vt == VerticalPositionValues.Superscript)
                        {
                            fontSize *= 0.7;
                            font = new XFont("Arial", fontSize, font.Style);
                            baselineShift = -fontSize * 0.3;
                        }
                        else if (vt == VerticalPositionValues.Subscript)
                        {
                            fontSize *= 0.7;
                            font = new XFont("Arial", fontSize, font.Style);
                            baselineShift = fontSize * 0.2;
                        }
                    }

                    // Build text segments to simulate tabs and per-token styling
                    var segments = new List<(string Text, XSize Size, XBrush Brush, XSolidBrush? Highlight)>();
                    // Each tab becomes a transparent four-space segment at the front of the run's
                    // text, no matter where the tab sits in the run.
                    int tabCount = run.Elements<TabChar>().Count();
                    for (int t = 0; t < tabCount; t++)
                    {
                        var tabSize = gfx.MeasureString("    ", font);
                        segments.Add(("    ", tabSize, XBrushes.Transparent, null));
                    }

                    // Split text by spaces so lines can wrap between words
                    var words = text.Split(new[] { ' ' }, StringSplitOptions.None);
                    // Splitting on single spaces keeps empty tokens, so double spaces still
                    // produce a measured space segment and the original spacing survives.
                    for (int wi = 0; wi < words.Length; wi++)
                    {
                        // Every word but the last keeps its trailing space, so segment widths add
                        // up to the run's full width. "a b" yields "a " and "b".
                        string token = words[wi] + (wi < words.Length - 1 ? " " : "");
                        // simple color and highlight parsing
                        XBrush tokenBrush = XBrushes.Black;
                        // Colour is resolved per word, but it depends only on the run and
                        // paragraph, so every word in a run gets the same brush: run colour, then
                        // run style colour, then paragraph style colour, then black.
                        var wordColorBrush = BrushFromWordColor(runProps?.Color);
                        if (wordColorBrush != null) tokenBrush = wordColorBrush;
                        else
                        {
                            var runOwnProps = GetRunStyleRunProperties(run, wordDoc);
                            var runStyleColor = BrushFromWordColor(runOwnProps?.Color);
                            if (runStyleColor != null) tokenBrush = runStyleColor;
                            else
                            {
                                var paraStyleProps = GetParagraphStyleRunProperties(paragraph, wordDoc);
                                var paraStyleColor = BrushFromWordColor(paraStyleProps?.Color);
                                if (paraStyleColor != null) tokenBrush = paraStyleColor;
                            }
                        }

                        XSolidBrush? highlightBrush = null;
                        if (runProps != null)
                        {
                            // A shading fill wins over a highlight colour; a Highlight of "none"
                            // gives no background.
                            var shadingHex = runProps.Shading?.Fill?.Value;
                            if (!string.IsNullOrWhiteSpace(shadingHex))
                                highlightBrush = BrushFromWordHex(shadingHex!);
                            else if (runProps.Highlight != null)
                                highlightBrush = BrushFromHighlight(runProps.Highlight.Val);
                        }

                        var sz = gfx.MeasureString(token, font);
                        segments.Add((token, sz, tokenBrush, highlightBrush));
                    }

                    // Lay out segments into lines constrained by the available width
                    int segIndex = 0;
                    // Each pass builds one visual line. Segments are taken while they end at or
                    // before availableWidth. A segment that does not fit starts a new line unless
                    // it is the first of a line that begins at the text start; in that case it is
                    // placed anyway, so an over-wide word cannot stall the loop.
                    while (segIndex < segments.Count)
                    {
                        double lineWidth = 0;
                        int lineStart = segIndex;
                        // When this run continues a line that an earlier run started, updatedX is
                        // past textLeft. A first word that does not fit then takes zero segments,
                        // and the code below moves to a new line before placing it.
                        while (segIndex < segments.Count &&
                               (updatedX + lineWidth + segments[segIndex].Size.Width <= availableWidth ||
                                (segIndex == lineStart && updatedX <= textLeft)))
                        {
                            lineWidth += segments[segIndex].Size.Width;
                            segIndex++;
                        }

                        // The line starts at updatedX; centred and right-aligned lines are moved
                        // by FlushLine once complete
                        double drawX = updatedX;

                        // Draw segments on this line
                        for (int si = lineStart; si < segIndex; si++)
                        {
                            // Values are copied into locals so the deferred drawing in aligned
                            // paragraphs uses this segment's page graphics and position, even if a
                            // later page break replaces gfx.
                            var (segText, segSize, segBrush, segHighlight) = segments[si];
                            var segGfx = gfx;
                            double segX = drawX, segY = updatedY;
                            // The lambda takes a horizontal shift: 0 when drawing immediately, or
                            // the alignment offset when FlushLine replays it.
                            Action<double> drawSegment = shift =>
                            {
                                double x = segX + shift;
                                // Highlight background if present
                                if (segHighlight != null)
                                {
                                    // The highlight box starts 0.8 of the font height above the
                                    // baseline and is as tall as the measured segment.
                                    segGfx.DrawRectangle(segHighlight, new XRect(x, segY - font.Height * 0.8, segSize.Width, segSize.Height));
                                }

                                segGfx.DrawString(segText, font, segBrush, new XPoint(x, segY + baselineShift));
                                if (underline)
                                {
                                    var underlineY = segY + 1;
                                    segGfx.DrawLine(XPens.Black, x, underlineY, x + segSize.Width, underlineY);
                                }
                                if (strike)
                                {
                                    var strikeY = segY - font.Height * 0.25;
                                    segGfx.DrawLine(XPens.Black, x, strikeY, x + segSize.Width, strikeY);
                                }
                            };

                            // Aligned segments are queued instead of drawn, and the line's end x
                            // is recorded for the shift calculation.
                            if (!useSegmentAlignment) drawSegment(0);
                            else
                            {
                                // A segment on a new baseline (wrap, break, image or page) ends the
                                // pending line.
                                if (pendingLine.Count > 0 && segY != pendingY) FlushLine();
                                // A change of baseline means the previous line is complete, so it
                                // is flushed before this segment joins a new one.
                                pendingLine.Add(drawSegment);
                                pendingY = segY;
                                pendingEndX = segX + segSize.Width;
                            }

                            drawX += segSize.Width;
                        }

                        // Segments remain, so the line wrapped; the y advance and the page check
                        // happen only on a wrap, not after the last line of the run.
                        if (segIndex < segments.Count)
                        {
                            // Continuation lines of a plain paragraph start at its left indent
                            if (string.IsNullOrEmpty(listSymbol))
                            {
                                // After the first wrap, a plain paragraph uses its left indent
                                // rather than its first-line start; list items keep the x after
                                // the symbol.
                                textLeft = leftMarginForParagraph;
                            }

                            // move to next line for rendering
                            updatedX = textLeft;
                            updatedY += baseLineHeight;

                            // handle page breaks as we move down; the finished line is drawn
                            // before the old page's graphics is released
                            if (updatedY + baseLineHeight > page.Height.Point - DefaultMargin)
                            {
                                // The pending aligned line is drawn before the old graphics is
                                // disposed, and the new page starts at the top margin.
                                FlushLine();
                                gfx.Dispose();
                                page = pdfDocument.AddPage();
                                gfx = XGraphics.FromPdfPage(page);
                                textFormatter = new XTextFormatter(gfx);
                                updatedY = DefaultMargin;
                            }
                        }
                        else
                        {
                            // next run continues at the end of the last line
                            updatedX = drawX;
                        }
                    }
                }

                // Comments
                var commentRef = run.GetFirstChild<CommentReference>();
                // A comment reference places a collapsed note icon at the current pen position;
                // its text is all Text descendants of the matching comment joined without
                // separators.
                if (commentRef != null)
                {
                    var commentsPart = wordDoc.MainDocumentPart.WordprocessingCommentsPart;
                    if (commentsPart != null)
                    {
                        // Comments are matched by id. A reference without a matching comment, or a
                        // document without a comments part, adds nothing.
                        var comment = commentsPart.Comments
                            .Elements<Comment>()
                            .FirstOrDefault(c => c.Id == commentRef.Id);

                        if (comment != null)
                        {
                            var commentText = string.Concat(comment.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(t => t.Text));

                            double size = 12;
                            double adjustedY = page.Height.Point - updatedY;
                            // In the flipped PDF space, the 12 pt square has its top edge at the
                            // baseline and extends downward from there.
                            XRect noteRect = new XRect(updatedX, adjustedY - size, size, size);

                            PdfRectangle rect = new PdfRectangle(noteRect);
                            PdfTextAnnotation textAnnotation = new PdfTextAnnotation
                            {
                                Rectangle = rect,
                            };

                            // The note is created closed, with the /Note icon and the fixed title
                            // "Comment".
                            textAnnotation.Elements["/Subtype"] = new PdfName("/Text");
                            textAnnotation.Elements["/T"] = new PdfString("Comment");
                            textAnnotation.Elements["/Contents"] = new PdfString(commentText);
                            textAnnotation.Elements["/Open"] = new PdfBoolean(false);
                            textAnnotation.Elements["/Name"] = new PdfName("/Note");

                            // The three reals are RGB components 1, 1 and 0, which give the note a
                            // yellow colour.
                            var colorArray = new PdfArray();
                            colorArray.Elements.Add(new PdfReal(1.0));
                            colorArray.Elements.Add(new PdfReal(1.0));
                            colorArray.Elements.Add(new PdfReal(0.0));
                            textAnnotation.Elements["/C"] = colorArray;

                            page.Annotations.Add(textAnnotation);
                            // In a centred or right-aligned line the note moves with the text.
                            if (pendingLine.Count > 0)
                                pendingLine.Add(shift => textAnnotation.Rectangle = new PdfRectangle(new XRect(noteRect.X + shift, noteRect.Y, size, size)));

                            // The icon takes 12 pt of horizontal space so following text does not
                            // overlap it.
                            updatedX += size;
                        }
                    }
                }

                // Inline/Anchor images
                var gfxBeforeDrawing = gfx;
                // Only the first blip in the run is drawn, even if the run holds several drawings.
                var blip = run.Descendants<A.Blip>().FirstOrDefault();
                if (blip != null)
                {
                    // ProcessImage can move to a new page without disposing the old graphics; the
                    // check after the shape calls releases it once any pending line is drawn.
                    updatedY = ProcessImage(blip, wordDoc, ref page, ref gfx, ref updatedY);
                    // After an image the text continues at contentLeft on the line below the
                    // image.
                    updatedX = contentLeft;
                }

                // Try non-VML DrawingML shapes
                if (WordArtRenderer.TryRenderShape(run, wordDoc, ref page, ref gfx, ref updatedY, DefaultMargin))
                {
                    // The renderers receive the page, graphics and y by ref and return true when
                    // they drew something; text then resumes at textLeft.
                    updatedX = textLeft;
                }
                else if (ShapeRenderer.TryRenderShape(run, wordDoc, ref page, ref gfx, ref updatedY, DefaultMargin))
                {
                    updatedX = textLeft;
                }

                // An image or WordArt that started a new page ends the pending line, which is drawn
                // before the old page's graphics is released
                if (gfx != gfxBeforeDrawing)
                {
                    // gfxBeforeDrawing is the graphics in use before any image or shape call, so
                    // any renderer that switched pages is covered by this one check.
                    FlushLine();
                    gfxBeforeDrawing.Dispose();
                }

                // VML picture (old style) basic support
                var imgDataVml = run.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().FirstOrDefault();
                // VML images are always drawn at the full width between the margins, 100 pt less
                // than the page width, and keep their pixel aspect ratio.
                if (imgDataVml != null && imgDataVml.RelationshipId != null)
                {
                    // The relationship id must resolve to an ImagePart in the main part; any other
                    // part type is skipped.
                    var imgPart = wordDoc.MainDocumentPart.GetPartById(imgDataVml.RelationshipId) as ImagePart;
                    if (imgPart != null)
                    {
                        using var stream = imgPart.GetStream();
                        using var image = System.Drawing.Image.FromStream(stream);
                        using var imgStream = new MemoryStream();

                        // The image is decoded with System.Drawing and saved again in its original
                        // format, and that copy is what PdfSharp reads.
                        image.Save(imgStream, image.RawFormat);
                        imgStream.Position = 0;

                        using XImage xImage = XImage.FromStream(imgStream);

                        // A 1200 x 800 pixel image gives a ratio of 1.5, so on a 595 pt page it is
                        // drawn 495 pt wide and 330 pt tall.
                        double ratio = (double)xImage.PixelWidth / xImage.PixelHeight;
                        double width = page.Width.Point - 100;
                        var height = width / ratio;

                        // Before moving to the new page, the image height plus its 10 pt gap is
                        // checked against the bottom margin and the pending line is flushed.
                        if (updatedY + height + 10 > page.Height.Point - DefaultMargin)
                        {
                            FlushLine();
                            gfx.Dispose();
                            page = pdfDocument.AddPage();
                            gfx = XGraphics.FromPdfPage(page);
                            updatedY = DefaultMargin;
                        }

                        gfx.DrawImage(xImage,
                            XUnit.FromPoint(DefaultMargin),
                            XUnit.FromPoint(updatedY),
                            XUnit.FromPoint(width),
                            XUnit.FromPoint(height));
                        // The 10 pt added after the image separates it from the following text.
                        updatedY += height + 10;
                        updatedX = contentLeft;
                    }
                }
            }
            // Draws whatever aligned line is still queued. List items then advance one line height
            // and plain paragraphs add 6 pt plus spacing after; with an 18 pt line and spacing
            // after of 6, the next paragraph starts 30 pt below the last baseline.
            FlushLine();

            // After the current paragraph is done, move the updatedY for the next paragraph
            if (IsListItem(paragraph, numberingDefinitions, wordDoc))
                yPosition = updatedY + baseLineHeight;
            else
                yPosition = updatedY + baseLineHeight + 6 + spacingAfter;

            // Draw bottom border if present
            if (pBottom != null && pBottom.Val?.Value != BorderValues.None)
            {
                // The bottom border is drawn on the page where the paragraph ended, using the
                // already-advanced yPosition.
                var pen = PenFromBorder(pBottom.Color, pBottom.Size, pBottom.ThemeColor?.Value);
                if (pen != null)
                {
                    double startX = DefaultMargin;
                    double endX = page.Width.Point - DefaultMargin;
                    // Subtracting one line height puts the line just below the last baseline. For
                    // plain paragraphs that is 6 pt plus spacing after below it, moved down by
                    // half the pen width.
                    double lineY = yPosition - baseLineHeight + pen.Width * 0.5;
                    gfx.DrawLine(pen, startX, lineY, endX, lineY);
                }
            }

            // The returned y already includes the spacing after, so the caller places the next
            // element directly at it.
            return yPosition;
        }

        /// <summary>
        /// Gets the text color defined by the paragraph's Style element, if any.
        /// </summary>
        private string? GetParagraphStyleColor(Paragraph paragraph, WordprocessingDocument wordDoc)
        {
            // Looks only at the paragraph's own style, not the BasedOn chain.
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
            if (styleId == null) return null;

            var stylesPart = wordDoc.MainDocumentPart.StyleDefinitionsPart;
            if (stylesPart == null) return null;

            // Both found colours and misses (null) are cached, so each style id is searched once
            // per conversion.
            if (_styleColorCache.TryGetValue(styleId, out var cachedColor))
                return cachedColor;

            var style = stylesPart.Styles.Elements<Style>().FirstOrDefault(s => s.StyleId == styleId);
            var color = style?.StyleRunProperties?.Color?.Val;
            // The stored value is the Color element's raw Val string, such as a hex value or
            // "auto", not a brush.
            _styleColorCache[styleId] = color?.ToString();
            return color?.ToString();
        }

        /// <summary>
        /// Attempts to convert a Word Color element (explicit hex or theme) into an XSolidBrush.
        /// </summary>
        private XBrush? BrushFromWordColor(DocumentFormat.OpenXml.Wordprocessing.Color? color)
        {
            // Returns null when there is no colour, when an unmapped theme colour is used, or when
            // parsing throws; callers then fall back to the next source.
            try
            {
                if (color == null) return null;
                // A non-empty Val wins over ThemeColor even when both are present; the value gets
                // a "#" prefix before ColorTranslator parses it.
                if (color.Val != null && !string.IsNullOrEmpty(color.Val.Value))
                {
                    string hex = color.Val.Value;
                    if (!hex.StartsWith("#")) hex = "#" + hex;
                    var c = System.Drawing.ColorTranslator.FromHtml(hex);
                    return new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B));
                }
                // Theme colours map to fixed PdfSharp brushes here; the document's theme part is
                // not read.
                if (color.ThemeColor != null)
                {
                    var t = color.ThemeColor.Value;
                    // Simple theme mapping for common colors
                    if (t == ThemeColorValues.Accent1) return XBrushes.DarkBlue;
                    if (t == ThemeColorValues.Accent2) return XBrushes.DarkGreen;
                    if (t == ThemeColorValues.Accent3) return XBrushes.DarkRed;
                    if (t == ThemeColorValues.Accent4) return XBrushes.DarkOrange;
                    if (t == ThemeColorValues.Accent5) return XBrushes.DarkViolet;
                    if (t == ThemeColorValues.Accent6) return XBrushes.DarkCyan;
                    if (t == ThemeColorValues.Text1) return XBrushes.Black;
                    if (t == ThemeColorValues.Text2) return XBrushes.Gray;
                    if (t == ThemeColorValues.Background1) return XBrushes.White;
                    if (t == ThemeColorValues.Background2) return XBrushes.LightGray;
                    // Fallback for themes we don't explicitly map
                    return null;
                }
            }
            catch
            {
                // ignore
            }
            return null;
        }

        /// <summary>
        /// Gets the font size (in points) defined by the paragraph's Style element, if any.
        /// </summary>
        private double? GetParagraphStyleFontSizePt(Paragraph paragraph, WordprocessingDocument wordDoc)
        {
            // Same pattern as the colour lookup: own style only, cached per style id, null when
            // the style has no size.
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
            if (styleId == null) return null;

            var stylesPart = wordDoc.MainDocumentPart.StyleDefinitionsPart;
            if (stylesPart == null) return null;

            // TryGetValue returns cached nulls as well, so a style without a size does not trigger
            // a second search.
            if (_styleFontSizeCache.TryGetValue(styleId, out var cached))
                return cached;

            var style = stylesPart.Styles.Elements<Style>().FirstOrDefault(s => s.StyleId == styleId);
            var fontSizeStr = style?.StyleRunProperties?.FontSize?.Val;
            double? result = null;
            // Word stores half-points, so a style value of "32" gives 16 pt; an unparseable value
            // caches null.
            if (fontSizeStr != null && double.TryParse(fontSizeStr, out var halfPoints))
                result = halfPoints / 2.0;

            _styleFontSizeCache[styleId] = result;
            return result;
        }

        /// <summary>
        /// Gets or creates a cached XFont for the given attributes.
        /// </summary>
        private XFont GetFont(string family, double size, XFontStyleEx style)
        {
            // The size is formatted with at most three decimals, so 10.5 and 10.5000001 share one
            // entry. The style enum's integer value keeps bold and italic variants apart.
            var key = $"{family}|{size:0.###}|{(int)style}";
            // On a miss a new XFont is created and stored; the same instance is returned for every
            // later request with that key.
            if (_fontCache.TryGetValue(key, out var font)) return font;
            font = new XFont(family, size, style);
            _fontCache[key] = font;
            return font;
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// True when the paragraph style id contains "heading" in any letter case, so custom ids
        /// such as "MyHeading2" count too.
        /// </summary>
        private bool IsHeading(Paragraph paragraph)
        {
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
            return styleId != null && styleId.ToString().ToLower().Contains("heading");
        }

        /// <summary>
        /// Resolves paragraph indentation, walking the paragraph's style chain (BasedOn) for inherited values.
        /// Returns (left, right, firstLine, hanging) in points. firstLine is positive for extra indent, hanging is positive for a negative first-line indent.
        /// </summary>
        private (double left, double right, double? firstLine, double? hanging) GetEffectiveIndentation(
            Paragraph paragraph,
            WordprocessingDocument wordDoc)
        {
            // Direct values start the result; a property that is not set stays 0, or null for
            // firstLine and hanging.
            double paraLeft = 0;
            double paraRight = 0;
            double? paraFirstLine = null;
            double? paraHanging = null;

            // Each attribute present on the paragraph is parsed from twips; an empty string counts
            // as absent.
            var directIndent = paragraph.ParagraphProperties?.Indentation;
            if (directIndent != null)
            {
                if (!string.IsNullOrEmpty(directIndent.Left?.Value)) paraLeft = ParseTwipsToPoints(directIndent.Left!.Value!);
                if (!string.IsNullOrEmpty(directIndent.Right?.Value)) paraRight = ParseTwipsToPoints(directIndent.Right!.Value!);
                if (!string.IsNullOrEmpty(directIndent.FirstLine?.Value)) paraFirstLine = ParseTwipsToPoints(directIndent.FirstLine!.Value!);
                if (!string.IsNullOrEmpty(directIndent.Hanging?.Value)) paraHanging = ParseTwipsToPoints(directIndent.Hanging!.Value!);
            }

            // Styles are consulted only when the paragraph has no direct indent value at all; a
            // single direct value, such as a first-line indent alone, blocks every style value.
            if (directIndent == null || (string.IsNullOrEmpty(directIndent.Left?.Value) && string.IsNullOrEmpty(directIndent.Right?.Value) && string.IsNullOrEmpty(directIndent.FirstLine?.Value) && string.IsNullOrEmpty(directIndent.Hanging?.Value)))
            {
                var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
                var currentStyleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                if (stylesPart != null && currentStyleId != null)
                {
                    // The visited set stops cycles in BasedOn links; a style that points back to
                    // one already seen ends the walk.
                    var visitedStyleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    string? currentId = currentStyleId;
                    while (!string.IsNullOrEmpty(currentId))
                    {
                        // Add returns false for a repeat, which is the cycle exit; a style id that
                        // is missing from the part ends the walk through the null BasedOn below.
                        if (!visitedStyleIds.Add(currentId)) break;
                        var style = stylesPart.Styles.Elements<Style>().FirstOrDefault(s => (string?)s.StyleId == currentId);
                        var props = style?.StyleParagraphProperties;
                        var indent = props?.Indentation;
                        if (indent != null)
                        {
                            // The nearest style that sets a field wins, because later styles fill
                            // only fields still unset. Left and right treat 0 as unset, so an
                            // explicit 0 in a nearer style can be overridden by a base style's
                            // value.
                            if (paraLeft == 0.0 && !string.IsNullOrEmpty(indent.Left?.Value)) paraLeft = ParseTwipsToPoints(indent.Left.Value!);
                            if (paraRight == 0.0 && !string.IsNullOrEmpty(indent.Right?.Value)) paraRight = ParseTwipsToPoints(indent.Right.Value!);
                            if (paraFirstLine == null && !string.IsNullOrEmpty(indent.FirstLine?.Value)) paraFirstLine = ParseTwipsToPoints(indent.FirstLine.Value!);
                            if (paraHanging == null && !string.IsNullOrEmpty(indent.Hanging?.Value)) paraHanging = ParseTwipsToPoints(indent.Hanging.Value!);
                        }
                        // Moves to the parent style; a style with no BasedOn ends the loop with
                        // the empty-string check.
                        currentId = (string?)style?.BasedOn?.Val;
                    }
                }
            }

            // All four values are points; hanging is positive, and RenderParagraph negates it when
            // placing the first line.
            return (paraLeft, paraRight, paraFirstLine, paraHanging);
        }

        /// <summary>
        /// Resolves paragraph justification, walking the paragraph's style chain (BasedOn) for inherited values.
        /// </summary>
        private JustificationValues? GetEffectiveJustification(
            Paragraph paragraph,
            WordprocessingDocument wordDoc)
        {
            // A justification set directly on the paragraph wins outright, even when a style says
            // otherwise.
            var direct = paragraph.ParagraphProperties?.Justification?.Val?.Value;
            if (direct != null) return direct;

            var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
            var currentStyleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            if (stylesPart == null || currentStyleId == null) return null;

            // Walks the BasedOn chain with the same cycle guard as the indentation lookup and
            // returns the first justification found.
            var visitedStyleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? currentId = currentStyleId;
            while (!string.IsNullOrEmpty(currentId))
            {
                if (!visitedStyleIds.Add(currentId)) break;
                var style = stylesPart.Styles.Elements<Style>().FirstOrDefault(s => (string?)s.StyleId == currentId);
                var just = style?.StyleParagraphProperties?.Justification?.Val?.Value;
                // The nearest style with a value wins; if no style sets one, the result is null
                // and the paragraph is laid out left-aligned.
                if (just != null) return just;
                currentId = (string?)style?.BasedOn?.Val;
            }
            return null;
        }

        /// <summary>
        /// Resolves paragraph-level top/bottom borders, falling back to the paragraph style for missing ones.
        /// </summary>
        private (TopBorder? top, BottomBorder? bottom) GetEffectiveParagraphBorders(
            Paragraph paragraph,
            WordprocessingDocument wordDoc)
        {
            // Each side resolves on its own: a direct border that is present and not "none" is
            // kept, and a missing one is looked up in the style.
            var top = paragraph.ParagraphProperties?.ParagraphBorders?.TopBorder;
            var bottom = paragraph.ParagraphProperties?.ParagraphBorders?.BottomBorder;

            // Both sides set directly means no style lookup is needed.
            if ((top != null && top.Val != null && top.Val.Value != BorderValues.None) &&
                (bottom != null && bottom.Val != null && bottom.Val.Value != BorderValues.None))
            {
                return (top, bottom);
            }

            var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
            if (stylesPart != null && styleId != null)
            {
                // Only the paragraph's own style is read, not its BasedOn ancestors.
                var paraStyle = stylesPart.Styles.Elements<Style>().FirstOrDefault(s => (s.StyleId == styleId));
                var paraProps = paraStyle?.StyleParagraphProperties;
                var borders = paraProps?.ParagraphBorders;
                // A direct "none" is replaced by the style's border, which may itself be null; a
                // direct border with no Val is also treated as missing.
                if (top == null || top.Val == null || top.Val.Value == BorderValues.None)
                    top = borders?.TopBorder;
                if (bottom == null || bottom.Val == null || bottom.Val.Value == BorderValues.None)
                    bottom = borders?.BottomBorder;
            }
            return (top, bottom);
        }

        /// <summary>
        /// Walks the paragraph's style chain (BasedOn) and returns the first StyleRunProperties found.
        /// </summary>
        private StyleRunProperties? GetParagraphStyleRunProperties(Paragraph paragraph, WordprocessingDocument wordDoc)
        {
            // Returns the whole StyleRunProperties of the first style in the chain that has any,
            // so values such as font and colour are not merged across several styles.
            var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
            if (stylesPart == null) return null;

            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
            if (styleId == null) return null;

            // The visited set uses case-insensitive comparison, while the style match below
            // compares ids exactly.
            var visitedStyleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? currentId = styleId;
            while (!string.IsNullOrEmpty(currentId))
            {
                if (!visitedStyleIds.Add(currentId)) break;
                var style = stylesPart.Styles.Elements<Style>().FirstOrDefault(s => (string?)s.StyleId == currentId);
                // A style with an empty run-properties element still counts as found and ends the
                // walk.
                if (style?.StyleRunProperties != null) return style.StyleRunProperties;
                currentId = (string?)style?.BasedOn?.Val;
            }
            return null;
        }

        /// <summary>
        /// Resolves run-level run style (character style) properties via the run's RunStyle element, walking the style chain.
        /// </summary>
        private StyleRunProperties? GetRunStyleRunProperties(Run run, WordprocessingDocument wordDoc)
        {
            // Same walk as the paragraph version, but it starts from the run's character style
            // (RunStyle) instead of the paragraph style.
            var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
            if (stylesPart == null) return null;

            // Runs without a character style return null immediately, so callers move on to the
            // paragraph style.
            var styleId = run.RunProperties?.RunStyle?.Val;
            if (styleId == null) return null;

            var visitedStyleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? currentId = styleId;
            while (!string.IsNullOrEmpty(currentId))
            {
                if (!visitedStyleIds.Add(currentId)) break;
                var style = stylesPart.Styles.Elements<Style>().FirstOrDefault(s => (string?)s.StyleId == currentId);
                // The first style in the chain with run properties wins; a cycle or a missing
                // style returns null.
                if (style?.StyleRunProperties != null) return style.StyleRunProperties;
                currentId = (string?)style?.BasedOn?.Val;
            }
            return null;
        }

        /// <summary>
        /// Needs both a numbering id and a level, resolved from the paragraph or its style chain,
        /// that exist in the map built by GetNumberingDefinitions.
        /// </summary>
        private bool IsListItem(Paragraph paragraph, Dictionary<int, Dictionary<int, NumberingLevelInfo>> numberingDefinitions, WordprocessingDocument wordDoc)
        {
            var (numberingId, levelIndex) = ResolveNumbering(paragraph, wordDoc);
            // A numId of 0 or an id with no definition is not a list item, so no symbol or list
            // indent applies.
            if (numberingId.HasValue && levelIndex.HasValue)
                return numberingDefinitions.ContainsKey(numberingId.Value) && numberingDefinitions[numberingId.Value].ContainsKey(levelIndex.Value);
            return false;
        }

        /// <summary>
        /// Advances the counter for the paragraph's level and builds the symbol by substituting
        /// each "%n" placeholder with the counter of level n-1. Counters are keyed by numbering
        /// instance, so two instances sharing one abstract definition count separately.
        /// </summary>
        private string GetListSymbol(Paragraph paragraph, Dictionary<int, Dictionary<int, NumberingLevelInfo>> numberingDefinitions, Dictionary<int, Dictionary<int, int>> currentListCounters, WordprocessingDocument wordDoc)
        {
            var (numberingId, levelIndex) = ResolveNumbering(paragraph, wordDoc);

            if (numberingId.HasValue && levelIndex.HasValue)
            {
                int numId = numberingId.Value;
                int levelId = levelIndex.Value;

                if (numberingDefinitions.TryGetValue(numId, out var abstractLevels) &&
                    abstractLevels.TryGetValue(levelId, out var levelInfo))
                {
                    // The first paragraph using a numbering instance creates its counter table; it
                    // then lives for the rest of the conversion.
                    if (!currentListCounters.ContainsKey(numId))
                    {
                        currentListCounters[numId] = new Dictionary<int, int>();
                    }

                    // Initialize levels up to current
                    for (int i = 0; i <= levelId; i++)
                    {
                        // Every level from 0 up to this one is seeded with its start value minus
                        // one, which requires the definition to include each of those levels;
                        // abstractLevels[i] throws if one is missing.
                        if (!currentListCounters[numId].ContainsKey(i))
                        {
                            // Seeding at start minus one makes the increment that follows yield
                            // the start value, so a level starting at 1 produces 1 on first use.
                            currentListCounters[numId][i] = abstractLevels[i].StartNumber - 1;
                        }
                    }

                    // Increment this level
                    currentListCounters[numId][levelId]++;

                    // Reset deeper levels
                    foreach (var k in currentListCounters[numId].Keys.Where(k => k > levelId).ToList())
                    {
                        // Deeper levels reset to their start value minus one, so after a parent
                        // item a sublist that starts at 3 restarts at 3.
                        currentListCounters[numId][k] = abstractLevels[k].StartNumber - 1;
                    }

                    // LevelTextFormat is the level's pattern, such as "%1." or a bullet character;
                    // a bullet pattern has no placeholders and is returned as is.
                    string symbol = levelInfo.LevelTextFormat;
                    for (int i = 0; i <= levelId; i++)
                    {
                        // Each placeholder uses its own level's number format. A pattern of
                        // "%1.%2." at level 1 with counters 2 and 1 gives "2.1. ".
                        if (currentListCounters[numId].TryGetValue(i, out var count))
                        {
                            // Only levels 0 to the current one are substituted; placeholders for
                            // deeper levels remain in the text.
                            string num = FormatNumber(count, abstractLevels[i].NumberFormat);
                            // Replace placeholders like %1, %2 (1-based index usually)
                            symbol = symbol.Replace("%" + (i + 1), num);
                        }
                    }

                    // The trailing space is part of the symbol, so it is measured along with the
                    // number when the text start is set.
                    return symbol + " ";
                }
            }
            return "";
        }

        /// <summary>
        /// Resolves the effective numbering id and level for a paragraph, considering style inheritance (BasedOn) as fallback.
        /// </summary>
        private (int? numId, int? levelId) ResolveNumbering(Paragraph paragraph, WordprocessingDocument wordDoc)
        {
            // Direct numbering needs both numId and ilvl on the paragraph; with only one of them,
            // the style chain is searched instead.
            var numProps = paragraph.ParagraphProperties?.NumberingProperties;
            // Values are cast to int; these same ints key the map built by
            // GetNumberingDefinitions.
            if (numProps?.NumberingId?.Val is not null && numProps.NumberingLevelReference?.Val is not null)
            {
                return ((int)numProps.NumberingId.Val!.Value, (int)numProps.NumberingLevelReference.Val!.Value);
            }

            var stylesPart = wordDoc.MainDocumentPart?.StyleDefinitionsPart;
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            var visitedStyleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The loop ends at a style with no BasedOn, a missing style, a repeated id or when
            // there is no styles part.
            while (!string.IsNullOrEmpty(styleId) && stylesPart != null)
            {
                // The guard is case-insensitive while the lookup below matches ids exactly.
                if (visitedStyleIds.Contains(styleId)) break;
                visitedStyleIds.Add(styleId);
                var style = stylesPart.Styles?.Elements<Style>()
                    .FirstOrDefault(s => s.StyleId != null && s.StyleId.Value == styleId);
                if (style == null) break;
                var pPropsStyle = style.StyleParagraphProperties;
                var numPropsStyle = pPropsStyle?.NumberingProperties;
                if (numPropsStyle?.NumberingId?.Val is not null && numPropsStyle.NumberingLevelReference?.Val is not null)
                {
                    return ((int)numPropsStyle.NumberingId.Val!.Value, (int)numPropsStyle.NumberingLevelReference.Val!.Value);
                }
                // Style numbering likewise needs both numId and ilvl in the same style; one alone
                // lets the walk go on to the parent.
                styleId = style.BasedOn?.Val;
            }

            return (null, null);
        }

        /// <summary>
        /// Decimal, upper and lower Roman and upper and lower letters are supported; any other
        /// format, bullets included, falls back to decimal digits.
        /// </summary>
        private string FormatNumber(int number, DocumentFormat.OpenXml.Wordprocessing.NumberFormatValues format)
        {
            if (format == DocumentFormat.OpenXml.Wordprocessing.NumberFormatValues.Decimal)
                return number.ToString();
            if (format == DocumentFormat.OpenXml.Wordprocessing.NumberFormatValues.UpperRoman)
                return ToRoman(number).ToUpper();
            if (format == DocumentFormat.OpenXml.Wordprocessing.NumberFormatValues.LowerRoman)
                return ToRoman(number).ToLower();
            // Letters wrap every 26: 1 gives "A", 26 gives "Z", 27 gives "A" again and 28 gives
            // "B".
            if (format == DocumentFormat.OpenXml.Wordprocessing.NumberFormatValues.UpperLetter)
                return ((char)(65 + ((number - 1) % 26))).ToString();
            if (format == DocumentFormat.OpenXml.Wordprocessing.NumberFormatValues.LowerLetter)
                return ((char)(97 + ((number - 1) % 26))).ToString();
            // The fallback returns plain digits, which matters only when a non-decimal pattern
            // contains a placeholder.
            return number.ToString();
        }

        /// <summary>
        /// Greedy conversion over the value table from 1000 down; 0 or a negative number yields an
        /// empty string.
        /// </summary>
        private string ToRoman(int number)
        {
            var mappings = new List<(int Value, string Symbol)>
            {
                (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
            };
            string result = "";
            // The subtractive pairs in the table make the greedy loop exact. For 1994 it takes M,
            // CM, XC and IV, giving "MCMXCIV".
            foreach (var mapping in mappings)
            {
                while (number >= mapping.Value)
                {
                    result += mapping.Symbol;
                    number -= mapping.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Draws the image referenced by a blip, sized from its drawing extent (or VML style), and returns the new Y position.
        /// </summary>
        private double ProcessImage(A.Blip blip, WordprocessingDocument wordDoc, ref PdfPage page, ref XGraphics gfx, ref double yPosition)
        {
            // Without an embed id there is nothing to look up and y is returned unchanged.
            if (blip == null || blip.Embed == null) return yPosition;

            try
            {
                // The cast throws if the id names a part that is not an ImagePart; the catch below
                // then turns that into "draw nothing".
                var imagePart = (ImagePart?)wordDoc.MainDocumentPart?.GetPartById(blip.Embed.Value!);
                if (imagePart == null) return yPosition;

                using (var stream = imagePart.GetStream())
                using (var image = System.Drawing.Image.FromStream(stream))
                using (var imgStream = new MemoryStream())
                {
                    image.Save(imgStream, image.RawFormat);
                    imgStream.Position = 0;

                    using XImage xImage = XImage.FromStream(imgStream);

                    // The default size fills the width between margins at the image's pixel aspect
                    // ratio; it is used when no extent or VML size is found.
                    double ratio = (double)xImage.PixelWidth / xImage.PixelHeight;
                    double width = page.Width.Point - 100;
                    double height = width / ratio;

                    // Prefer the size stored in the drawing's extent (EMU)
                    var drawing = blip.Ancestors<DocumentFormat.OpenXml.Wordprocessing.Drawing>().FirstOrDefault();
                    // The extent comes from the inline wrapper if one exists, else from a floating
                    // anchor. Anchored images are still drawn in the flow at the left margin.
                    DW.Extent? extent = null;
                    if (drawing != null)
                    {
                        var inline = drawing.Descendants<DW.Inline>().FirstOrDefault();
                        if (inline != null)
                        {
                            extent = inline.Extent;
                        }
                        else
                        {
                            var anchor = drawing.Descendants<DW.Anchor>().FirstOrDefault();
                            if (anchor != null) extent = anchor.Extent;
                        }
                    }

                    // Sizes are in EMU, 914400 per inch, so multiplying by 72 and dividing by
                    // 914400 gives points. An extent of 1828800 EMU is 144 pt.
                    if (extent != null && extent.Cx != null && extent.Cy != null)
                    {
                        double cx = extent.Cx.Value;
                        double cy = extent.Cy.Value;
                        width = cx * 72.0 / 914400.0;
                        height = cy * 72.0 / 914400.0;

                        double maxWidth = page.Width.Point - 100;
                        double maxHeight = page.Height.Point - 100;
                        // Width is clamped first, then height, both keeping the aspect ratio. A
                        // 600 x 300 pt image on a 595 pt page becomes 495 x 247.5.
                        if (width > maxWidth)
                        {
                            height *= maxWidth / width;
                            width = maxWidth;
                        }
                        if (height > maxHeight)
                        {
                            width *= maxHeight / height;
                            height = maxHeight;
                        }
                    }
                    else
                    {
                        // Used only when there is no DrawingML extent and the blip sits inside VML
                        // image data whose parent is a shape.
                        var imageData = blip.Ancestors<DocumentFormat.OpenXml.Vml.ImageData>().FirstOrDefault();
                        if (imageData?.Parent is DocumentFormat.OpenXml.Vml.Shape shape)
                        {
                            string style = shape.Style?.Value ?? string.Empty;
                            double styleWidth = 0;
                            double styleHeight = 0;
                            // The VML style is a "name:value;..." list; only width and height
                            // ending in pt or px are read, and px is converted at 72/96, so 200px
                            // gives 150 pt.
                            foreach (var part in style.Split(';'))
                            {
                                string key = part.Trim().ToLower();
                                if (key.StartsWith("width"))
                                {
                                    string value = part.Split(':')[1].Trim();
                                    // A value in other units leaves the size at 0, and a malformed
                                    // entry throws into the catch so the image is not drawn.
                                    if (value.EndsWith("pt")) styleWidth = double.Parse(value.Replace("pt", ""));
                                    else if (value.EndsWith("px")) styleWidth = double.Parse(value.Replace("px", "")) * 72.0 / 96.0;
                                }
                                else if (key.StartsWith("height"))
                                {
                                    string value = part.Split(':')[1].Trim();
                                    if (value.EndsWith("pt")) styleHeight = double.Parse(value.Replace("pt", ""));
                                    else if (value.EndsWith("px")) styleHeight = double.Parse(value.Replace("px", "")) * 72.0 / 96.0;
                                }
                            }

                            // Both dimensions must be positive; otherwise the image falls back to
                            // full width at its pixel aspect ratio.
                            if (styleWidth > 0 && styleHeight > 0)
                            {
                                width = styleWidth;
                                height = styleHeight;
                            }
                            else
                            {
                                width = page.Width.Point - 100;
                                height = width / ratio;
                            }
                        }
                    }

                    // An image that would reach the bottom margin, counting its 10 pt gap, moves
                    // to a new page. The old graphics is left for RenderParagraph to dispose after
                    // it compares gfx.
                    if (yPosition + height + 10 > page.Height.Point - DefaultMargin)
                    {
                        // The page is added through page.Owner because this method receives no
                        // PdfDocument.
                        page = page.Owner.AddPage();
                        gfx = XGraphics.FromPdfPage(page);
                        yPosition = DefaultMargin;
                    }

                    // Width and height are truncated to whole points when drawn, while y advances
                    // by the unrounded height.
                    gfx.DrawImage(xImage,
                        XUnit.FromPoint(DefaultMargin),
                        XUnit.FromPoint(yPosition),
                        XUnit.FromPoint((int)width),
                        XUnit.FromPoint((int)height));
                    // Because yPosition is a ref parameter, the caller's variable already holds
                    // this value even before the return.
                    yPosition = yPosition + (height + 10);
                }
            }
            catch
            {
            }

            // On any failure, such as an unreadable image or a bad style number, the y reached so
            // far is returned and the image is skipped.
            return yPosition;
        }

        /// <summary>
        /// Attempts to resolve a Word hex color into an XSolidBrush; returns null if the value cannot be parsed.
        /// </summary>
        private static XSolidBrush? BrushFromWordHex(string hex)
        {
            try
            {
                // Blank input and strings ColorTranslator rejects both yield null; a missing "#"
                // is added first.
                if (string.IsNullOrWhiteSpace(hex)) return null;
                if (!hex.StartsWith("#")) hex = "#" + hex;
                var c = System.Drawing.ColorTranslator.FromHtml(hex);
                return new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps Word's HighlightColorValues to XSolidBrush. Returns null when no value is given.
        /// </summary>
        private static XSolidBrush? BrushFromHighlight(HighlightColorValues? val)
        {
            // Null and "none" return no brush, so no background is drawn.
            if (val == null) return null;
            var v = val.Value;
            // Each named highlight maps to a fixed hex fill, which BrushFromWordHex turns into a
            // brush.
            if (v == HighlightColorValues.None) return null;
            if (v == HighlightColorValues.Yellow) return BrushFromWordHex("#fff59d");
            if (v == HighlightColorValues.Green) return BrushFromWordHex("#c8e6c9");
            if (v == HighlightColorValues.Cyan) return BrushFromWordHex("#b2ebf2");
            if (v == HighlightColorValues.Magenta) return BrushFromWordHex("#f8bbd0");
            if (v == HighlightColorValues.Blue) return BrushFromWordHex("#bbdefb");
            if (v == HighlightColorValues.Red) return BrushFromWordHex("#ffcdd2");
            if (v == HighlightColorValues.DarkBlue) return BrushFromWordHex("#90caf9");
            if (v == HighlightColorValues.DarkRed) return BrushFromWordHex("#ef9a9a");
            if (v == HighlightColorValues.DarkYellow) return BrushFromWordHex("#ffe082");
            if (v == HighlightColorValues.DarkGreen) return BrushFromWordHex("#a5d6a7");
            if (v == HighlightColorValues.DarkCyan) return BrushFromWordHex("#80deea");
            if (v == HighlightColorValues.DarkMagenta) return BrushFromWordHex("#f48fb1");
            if (v == HighlightColorValues.DarkGray) return BrushFromWordHex("#e0e0e0");
            if (v == HighlightColorValues.LightGray) return BrushFromWordHex("#eeeeee");
            // A highlight colour that is not in this list falls back to yellow; "none" means no
            // highlight.
            return BrushFromWordHex("#fff59d");
        }

        /// <summary>
        /// Approximates a pen for a Word border. Sizes are in eighths of a point.
        /// </summary>
        private static XPen? PenFromBorder(string? colorHex, UInt32Value? size, ThemeColorValues? themeColor)
        {
            try
            {
                // Word border sizes are eighths of a point: 4 gives 0.5 pt and 12 gives 1.5 pt.
                // Sizes below 2 are raised to 0.25 pt, and a missing size gives 1 pt.
                double width = (size != null && size.HasValue) ? Math.Max(0.25, size.Value / 8.0) : 1.0;
                XColor c;
                // An explicit hex colour wins unless it is "auto"; "auto" or an empty value falls
                // through to the theme colour, then to black.
                if (!string.IsNullOrWhiteSpace(colorHex) && !colorHex.Equals("auto", StringComparison.OrdinalIgnoreCase))
                {
                    string hex = colorHex;
                    if (!hex.StartsWith("#")) hex = "#" + hex;
                    var col = System.Drawing.ColorTranslator.FromHtml(hex);
                    c = XColor.FromArgb(col.A, col.R, col.G, col.B);
                }
                else if (themeColor != null)
                {
                    // For pens, both background theme colours map to dark values (black and gray),
                    // unlike the brush mapping where Background1 is white.
                    var t = themeColor.Value;
                    if (t == ThemeColorValues.Accent1) c = XColors.DarkBlue;
                    else if (t == ThemeColorValues.Accent2) c = XColors.DarkGreen;
                    else if (t == ThemeColorValues.Accent3) c = XColors.DarkRed;
                    else if (t == ThemeColorValues.Accent4) c = XColors.DarkOrange;
                    else if (t == ThemeColorValues.Accent5) c = XColors.DarkViolet;
                    else if (t == ThemeColorValues.Accent6) c = XColors.DarkCyan;
                    else if (t == ThemeColorValues.Text1) c = XColors.Black;
                    else if (t == ThemeColorValues.Text2) c = XColors.Gray;
                    else if (t == ThemeColorValues.Background1) c = XColors.Black;
                    else if (t == ThemeColorValues.Background2) c = XColors.Gray;
                    else c = XColors.Black;
                }
                else
                {
                    c = XColors.Black;
                }

                // Null is returned only when the hex colour fails to parse.
                return new XPen(c, width);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ascent and descent are fixed fractions of the em size rather than font metrics: a 12 pt
        /// font gets 9.6 and 2.4.
        /// </summary>
        private static double ApproxAscent(XFont font) => font.Size * 0.8;
        private static double ApproxDescent(XFont font) => font.Size * 0.2;

        /// <summary>
        /// Computes a layout for the given cell: wrapped lines and height for the provided available width.
        /// </summary>
        private CellLayout LayoutCell(
            TableCell cell,
            double maxWidth,
            XGraphics gfx,
            XFont regularFont,
            XFont boldFont,
            XFont italicFont,
            XFont boldItalicFont)
        {
            // Lays out the cell paragraph by paragraph into lines no wider than maxWidth and sums
            // their heights, so ProcessTable can size the row before drawing. Fonts are always
            // Arial here; the document's font families and styles are not consulted.
            var layout = new CellLayout();

            // Only direct paragraphs of the cell are laid out; nested tables and other block
            // content are skipped.
            foreach (var paragraph in cell.Elements<Paragraph>())
            {
                // Only the paragraph's direct justification counts, not styles; anything other
                // than center or right is later drawn left-aligned.
                var pAlign = paragraph.ParagraphProperties?.Justification?.Val?.Value ?? JustificationValues.Left;
                var currentLine = new Line { Width = 0, Height = 0, Align = pAlign };

                // Flush current line to layout, resetting width
                void FlushLine()
                {
                    // An empty line is not added, so a blank paragraph adds no height unless the
                    // whole cell is empty.
                    if (currentLine.Segments.Count == 0) return;
                    // Line height is the largest ascent plus the largest descent. With the 0.8/0.2
                    // approximations that equals the largest font size, so a 12 pt line is 12
                    // high.
                    currentLine.Ascent = currentLine.Segments.Max(s => s.Ascent);
                    currentLine.Descent = currentLine.Segments.Max(s => s.Descent);
                    currentLine.Height = currentLine.Ascent + currentLine.Descent;
                    layout.Lines.Add(currentLine);
                    // TotalHeight includes the 1.3 spacing factor, so a 12 pt line adds 15.6;
                    // drawing advances by the same amount, which keeps measurement and drawing in
                    // step.
                    layout.TotalHeight += currentLine.Height * DefaultLineSpacingFactor;
                    currentLine = new Line { Align = pAlign };
                }

                // Only direct runs are read, so text inside hyperlinks in a cell is not laid out.
                foreach (var run in paragraph.Elements<Run>())
                {
                    // A break ends the line, and the run's text goes on on the next one
                    if (run.Elements<Break>().Any())
                    {
                        FlushLine();
                    }

                    // A run that contains a tab adds a four-space segment in the regular font and
                    // then continues to the next run, so that run's own text is not added.
                    if (run.Elements<TabChar>().Any())
                    {
                        // The tab segment keeps the default black brush and has no underline or
                        // highlight.
                        var tabSeg = new TextSeg { Text = "    ", Font = regularFont };
                        var tabSize = gfx.MeasureString(tabSeg.Text, tabSeg.Font);
                        tabSeg.Width = tabSize.Width; tabSeg.Height = tabSize.Height;
                        tabSeg.Ascent = ApproxAscent(tabSeg.Font); tabSeg.Descent = ApproxDescent(tabSeg.Font);
                        // A segment that would overflow starts a new line unless the line is
                        // empty, so a segment wider than the cell sits alone on its line and
                        // overruns.
                        if (currentLine.Width + tabSeg.Width > maxWidth && currentLine.Segments.Count > 0) FlushLine();
                        currentLine.Segments.Add(tabSeg); currentLine.Width += tabSeg.Width;
                        continue;
                    }

                    // As in paragraph rendering, only the first Text child of the run is used.
                    var text = run.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Text>()?.Text;
                    if (string.IsNullOrEmpty(text)) continue;

                    var runProps = run.RunProperties;
                    var bold = runProps?.Bold != null || runProps?.BoldComplexScript != null;
                    var italic = runProps?.Italic != null || runProps?.ItalicComplexScript != null;
                    var underline = runProps?.Underline != null;
                    var strike = runProps?.Strike != null;

                    // Run sizes are half-points; without one the text is 12 pt. Paragraph and run
                    // styles are not consulted in cells.
                    double fontSize = 12;
                    if (runProps?.FontSize != null && double.TryParse(runProps.FontSize.Val, out var fs))
                        fontSize = fs / 2;

                    // A new XFont is created for every run here instead of coming from the shared
                    // font cache.
                    var font = new XFont("Arial", fontSize, XFontStyleEx.Regular);
                    if (bold && italic) font = new XFont("Arial", fontSize, XFontStyleEx.BoldItalic);
                    else if (bold) font = new XFont("Arial", fontSize, XFontStyleEx.Bold);
                    else if (italic) font = new XFont("Arial", fontSize, XFontStyleEx.Italic);

                    // Only an explicit hex colour is read; theme colours and style colours are
                    // ignored and unparseable values leave black.
                    XBrush brush = XBrushes.Black;
                    if (runProps?.Color != null && !string.IsNullOrEmpty(runProps.Color.Val))
                    {
                        try
                        {
                            var colorHex = runProps.Color.Val!.Value!;
                            if (!colorHex.StartsWith("#")) colorHex = "#" + colorHex;
                            var c = System.Drawing.ColorTranslator.FromHtml(colorHex);
                            brush = new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B));
                        }
                        catch { }
                    }

                    // Shading wins over highlight, as in paragraph rendering.
                    XSolidBrush? highlightBrush = null;
                    if (runProps != null)
                    {
                        var shadingHex = runProps.Shading?.Fill?.Value;
                        if (!string.IsNullOrWhiteSpace(shadingHex))
                            highlightBrush = BrushFromWordHex(shadingHex!);
                        else if (runProps.Highlight != null)
                            highlightBrush = BrushFromHighlight(runProps.Highlight.Val);
                    }

                    // Split word-by-word to wrap
                    var words = text.Split(new[] { ' ' }, StringSplitOptions.None);
                    // Words keep their trailing space except the last, matching the paragraph
                    // layout, so measured widths include inter-word spacing.
                    for (int wi = 0; wi < words.Length; wi++)
                    {
                        string token = words[wi] + (wi < words.Length - 1 ? " " : "");
                        var seg = new TextSeg
                        {
                            Text = token, Font = font, Brush = brush,
                            Underline = underline, Strike = strike, Highlight = highlightBrush
                        };
                        var sz = gfx.MeasureString(seg.Text, seg.Font);
                        seg.Width = sz.Width; seg.Height = sz.Height;
                        seg.Ascent = ApproxAscent(seg.Font); seg.Descent = ApproxDescent(seg.Font);

                        // The wrap test is the same as for tabs: overflow ends a non-empty line
                        // before the new segment is added.
                        if (currentLine.Width + seg.Width > maxWidth && currentLine.Segments.Count > 0)
                            FlushLine();

                        currentLine.Segments.Add(seg);
                        currentLine.Width += seg.Width;
                    }
                }
                // Each paragraph ends its last line, so paragraphs in a cell never share a line.
                FlushLine();
            }

            // A cell with no text still gets one line the height of the regular font, so empty
            // rows keep a visible height.
            if (layout.Lines.Count == 0)
            {
                var emptyLine = new Line { Height = regularFont.Height, Width = 0, Align = JustificationValues.Left };
                emptyLine.Ascent = ApproxAscent(regularFont); emptyLine.Descent = ApproxDescent(regularFont);
                layout.Lines.Add(emptyLine);
                layout.TotalHeight = emptyLine.Height * DefaultLineSpacingFactor;
            }

            return layout;
        }

        /// <summary>
        /// Renders a table: lays out cells, computes row heights and wrapped text, handles page breaks, and returns new Y position.
        /// </summary>
        private double ProcessTable(
            DocumentFormat.OpenXml.Wordprocessing.Table table,
            PdfDocument pdfDocument,
            ref PdfPage page,
            ref XGraphics gfx,
            ref XTextFormatter textFormatter,
            double yPosition,
            XFont regularFont,
            XFont boldFont,
            XFont italicFont,
            XFont boldItalicFont)
        {
            // Only direct rows are used; a table without rows draws nothing and adds no spacing
            // after.
            var rows = table.Elements<DocumentFormat.OpenXml.Wordprocessing.TableRow>().ToList();
            if (!rows.Any()) return yPosition;

            // Use a consistent usable table width across the entire table
            double tableWidth = page.Width.Point - (DefaultMargin * 2);

            // Rows are drawn whole: a row that does not fit starts on a new page, and a row taller
            // than a page is drawn anyway and runs past the bottom.
            foreach (var row in rows)
            {
                // Each row divides the table width by its own cell count, so rows with different
                // cell counts have different column widths.
                var cells = row.Elements<DocumentFormat.OpenXml.Wordprocessing.TableCell>().ToList();
                if (!cells.Any()) continue;

                // Equal column widths using the consistent tableWidth
                double colWidth = tableWidth / cells.Count;

                // Layout all cells in the row first to determine row height
                var layouts = new List<CellLayout>(cells.Count);
                // Row height is the tallest cell's content height plus 12 pt of vertical padding.
                // A cell with two 12 pt lines needs 31.2 + 12 = 43.2.
                double rowHeight = 0;

                foreach (var cell in cells)
                {
                    // Content width inside the cell (minus left and right padding)
                    double contentWidth = Math.Max(1, colWidth - (CellPadding * 2));

                    // Layout is measured with the current page's graphics, before any page break
                    // this row may trigger.
                    var layout = LayoutCell(cell, contentWidth, gfx, regularFont, boldFont, italicFont, boldItalicFont);

                    // Add vertical padding to the layout height
                    double layoutWithPadding = layout.TotalHeight + (CellPadding * 2);
                    rowHeight = Math.Max(rowHeight, layoutWithPadding);

                    layouts.Add(layout);
                }

                // Check if the row fits on the page; start a new page if not
                if (yPosition + rowHeight > page.Height.Point - DefaultMargin)
                {
                    // The old graphics is released before the new page's graphics and text
                    // formatter replace it through the ref parameters.
                    gfx.Dispose();
                    page = pdfDocument.AddPage();
                    gfx = XGraphics.FromPdfPage(page);
                    textFormatter = new XTextFormatter(gfx);
                    yPosition = DefaultMargin;
                }

                // Cells are drawn left to right from the margin, each colWidth wide.
                double x = DefaultMargin;

                // Draw each cell
                for (int c = 0; c < cells.Count; c++)
                {
                    var cell = cells[c];
                    var layout = layouts[c];

                    // Shading is drawn first, then the black border on top, then the text, so the
                    // border and text sit above the fill.
                    var props = cell.TableCellProperties;

                    // Cell background shading if defined
                    if (props?.Shading != null && !string.IsNullOrEmpty(props.Shading.Fill))
                    {
                        // An unparseable fill draws no background but keeps the border.
                        var fillBrush = BrushFromWordHex(props.Shading.Fill!);
                        if (fillBrush != null)
                        {
                            gfx.DrawRectangle(fillBrush, new XRect(x, yPosition, colWidth, rowHeight));
                        }
                    }

                    // Cell border
                    gfx.DrawRectangle(XPens.Black, new XRect(x, yPosition, colWidth, rowHeight));

                    // Cell content is drawn within the padding
                    double contentLeft = x + CellPadding;
                    // The content box is inset by CellPadding on each side; the minimum of 1 keeps
                    // it positive when the columns are very narrow.
                    double contentTop = yPosition + CellPadding;
                    double contentWidth = Math.Max(1, colWidth - (CellPadding * 2));
                    double contentHeight = Math.Max(1, rowHeight - (CellPadding * 2));

                    // Vertical alignment
                    var vAlign = props?.TableCellVerticalAlignment?.Val?.Value ?? TableVerticalAlignmentValues.Top;
                    // Text starts at the top of the content box unless the cell asks for center or
                    // bottom alignment.
                    double textTop = contentTop;
                    // With a 40 pt content height and 15.6 pt of text, center alignment adds 12.2
                    // pt and bottom alignment adds 24.4; text taller than the box is never shifted
                    // up.
                    if (vAlign == TableVerticalAlignmentValues.Center)
                        textTop = contentTop + Math.Max(0, (contentHeight - layout.TotalHeight) / 2);
                    else if (vAlign == TableVerticalAlignmentValues.Bottom)
                        textTop = contentTop + Math.Max(0, contentHeight - layout.TotalHeight);

                    double lineY = textTop;

                    foreach (var line in layout.Lines)
                    {
                        // Horizontal alignment within the content box
                        double lineStartX = contentLeft;
                        // Line width includes trailing spaces, so centred and right-aligned cell
                        // text sits slightly left of the exact position.
                        if (line.Align == JustificationValues.Center)
                            lineStartX = contentLeft + Math.Max(0, (contentWidth - line.Width) / 2);
                        else if (line.Align == JustificationValues.Right)
                            lineStartX = contentLeft + Math.Max(0, contentWidth - line.Width);

                        // Keep a baseline for absolute alignment in PDF coordinates
                        double drawX = lineStartX;
                        // lineY is the top of the line; adding its ascent gives the baseline
                        // DrawString uses.
                        double drawBaselineY = lineY + line.Ascent;

                        foreach (var seg in line.Segments)
                        {
                            // The highlight spans from the ascent above the baseline to the
                            // descent below it, covering the line box rather than the measured
                            // text height.
                            if (seg.Highlight != null)
                            {
                                var height = seg.Ascent + seg.Descent;
                                gfx.DrawRectangle(seg.Highlight!, new XRect(drawX, drawBaselineY - seg.Ascent, seg.Width, height));
                            }

                            gfx.DrawString(seg.Text, seg.Font, seg.Brush, new XPoint(drawX, drawBaselineY));

                            if (seg.Underline)
                            {
                                double underlineY = drawBaselineY + 1;
                                gfx.DrawLine(XPens.Black, drawX, underlineY, drawX + seg.Width, underlineY);
                            }

                            if (seg.Strike)
                            {
                                // Strike-through sits 30% of the ascent above the baseline;
                                // underline sits 1 pt below it.
                                double strikeY = drawBaselineY - seg.Ascent * 0.3;
                                gfx.DrawLine(XPens.Black, drawX, strikeY, drawX + seg.Width, strikeY);
                            }

                            drawX += seg.Width;
                        }

                        // Advances by the same 1.3 factor used when TotalHeight was summed.
                        lineY += line.Height * DefaultLineSpacingFactor;
                    }

                    // Advance x to next column
                    x += colWidth;
                }

                // Rows touch with no gap, so the bottom border of one row coincides with the top
                // of the next.
                yPosition += rowHeight;
            }

            // The 10 pt gap after the table is added even if the last row ended exactly at the
            // bottom margin.
            return yPosition + 10; // Space after table
        }

        /// <summary>
        /// Reads the document's numbering definitions, keyed by numbering id and level.
        /// </summary>
        private Dictionary<int, Dictionary<int, NumberingLevelInfo>> GetNumberingDefinitions(WordprocessingDocument wordDoc)
        {
            // Builds a map from numbering instance id to level index to level settings by
            // following each instance to its abstract definition. Documents without a numbering
            // part give an empty map, so no paragraph is treated as a list item.
            var definitions = new Dictionary<int, Dictionary<int, NumberingLevelInfo>>();
            var numberingPart = wordDoc.MainDocumentPart?.NumberingDefinitionsPart;

            if (numberingPart?.Numbering is not null)
            {
                // A repeated instance id replaces the earlier entry, so the last definition with
                // that id wins.
                foreach (var numInstance in numberingPart.Numbering.Elements<NumberingInstance>())
                {
                    // Instances with no id are skipped entirely.
                    if (numInstance.NumberID?.Value is int numId)
                    {
                        definitions[numId] = new Dictionary<int, NumberingLevelInfo>();
                        // Every AbstractNumId under the instance is followed; if several are
                        // found, their levels merge, and later levels with the same index
                        // overwrite earlier ones.
                        foreach (var abstractNumId in numInstance.Descendants<AbstractNumId>())
                        {
                            if (abstractNumId.Val?.Value is int absId)
                            {
                                // The abstract definition is found by id among the direct children
                                // of the numbering root; a dangling reference adds no levels.
                                var abstractNum = numberingPart.Numbering.Elements<AbstractNum>()
                                    .FirstOrDefault(an => an.AbstractNumberId?.Value == absId);

                                if (abstractNum is not null)
                                {
                                    foreach (var level in abstractNum.Elements<Level>())
                                    {
                                        // Levels without an index are skipped, so IsListItem will
                                        // not match a paragraph that refers to them.
                                        if (level.LevelIndex?.Value is int levelId)
                                        {
                                            var pPropLevel = level.GetFirstChild<ParagraphProperties>();
                                            // Only the level's left indent is kept, parsed from
                                            // twips; a missing indent becomes 0.
                                            var indentLevel = pPropLevel?.Indentation?.Left?.Value ?? "0";

                                            // Defaults apply when the level omits a value: "%1"
                                            // for the pattern, decimal format and a start of 1.
                                            var info = new NumberingLevelInfo
                                            {
                                                LevelTextFormat = level.LevelText?.Val ?? "%1",
                                                NumberFormat = level.NumberingFormat?.Val ?? DocumentFormat.OpenXml.Wordprocessing.NumberFormatValues.Decimal,
                                                Indent = ParseTwipsToPoints(indentLevel),
                                                StartNumber = (int)(level.StartNumberingValue?.Val ?? 1)
                                            };

                                            // Symbol run properties fill the nullable symbol
                                            // fields; when absent those stay null and
                                            // RenderParagraph takes them from the first run
                                            // instead.
                                            var nsr = level.NumberingSymbolRunProperties;
                                            if (nsr != null)
                                            {
                                                var fonts = nsr.RunFonts;
                                                if (fonts != null)
                                                {
                                                    // The ASCII font wins over high-ANSI; with neither
                                                    // present the family stays null.
                                                    info.SymbolFontFamily = fonts.Ascii?.Value ?? fonts.HighAnsi?.Value ?? info.SymbolFontFamily;
                                                }

                                                if (nsr.FontSize != null && double.TryParse(nsr.FontSize.Val, out var sizeHalfPt))
                                                {
                                                    // Half-points again: "20" gives a 10 pt symbol.
                                                    info.SymbolFontSizePt = sizeHalfPt / 2.0;
                                                }

                                                if (nsr.Color != null)
                                                {
                                                    // Both a hex colour and a theme colour may be
                                                    // stored; RenderParagraph prefers the hex one.
                                                    if (!string.IsNullOrEmpty(nsr.Color.Val))
                                                        info.SymbolColorHex = nsr.Color.Val!.Value!;
                                                    if (nsr.Color.ThemeColor != null)
                                                        info.SymbolThemeColor = nsr.Color.ThemeColor.Value;
                                                }

                                                // These are set whenever symbol properties exist, so
                                                // a level with any symbol properties has a definite
                                                // bold and italic (possibly false) that overrides
                                                // the first run.
                                                info.SymbolBold = nsr.Bold != null || nsr.BoldComplexScript != null;
                                                info.SymbolItalic = nsr.Italic != null || nsr.ItalicComplexScript != null;
                                            }

                                            // Level settings are stored under the instance id, not
                                            // the abstract id, because paragraphs refer to
                                            // instances.
                                            definitions[numId][levelId] = info;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return definitions;
        }

        /// <summary>
        /// Settings for one list level as read from the numbering part. Nullable symbol properties
        /// mean "not specified" and lead RenderParagraph to fall back to the first run or the
        /// paragraph style.
        /// </summary>
        public class NumberingLevelInfo
        {
            public string LevelTextFormat { get; set; } = "%1";
            /// <summary>
            /// GetNumberingDefinitions always assigns this, defaulting to Decimal when the level
            /// has none, so this initial value applies only to instances built elsewhere.
            /// </summary>
            public DocumentFormat.OpenXml.Wordprocessing.NumberFormatValues NumberFormat { get; set; } = DocumentFormat.OpenXml.Wordprocessing.NumberFormatValues.Bullet;
            /// <summary>
            /// The level's left indent in whole points; RenderParagraph adds the per-level step to
            /// it.
            /// </summary>
            public int Indent { get; set; } = 0;

            // Symbol properties
            public string? SymbolFontFamily { get; set; }
            /// <summary>
            /// Already converted from half-points to points.
            /// </summary>
            public double? SymbolFontSizePt { get; set; }
            public string? SymbolColorHex { get; set; }
            public bool? SymbolBold { get; set; }
            public bool? SymbolItalic { get; set; }
            public ThemeColorValues? SymbolThemeColor { get; set; }
            /// <summary>
            /// The first number shown at this level. Counters are seeded with this minus one and
            /// incremented before use.
            /// </summary>
            public int StartNumber { get; set; } = 1;
        }

        /// <summary>
        /// One measured piece of cell text, usually a word with its trailing space, carrying
        /// everything needed to draw it without measuring again.
        /// </summary>
        public class TextSeg
        {
            public string Text { get; set; } = "";
            public XFont Font { get; set; } = null!;
            public XBrush Brush { get; set; } = XBrushes.Black;
            /// <summary>
            /// Width and Height come from MeasureString on the segment's own font and text.
            /// </summary>
            public double Width { get; set; }
            public double Height { get; set; }
            public bool Underline { get; set; }
            public bool Strike { get; set; }
            public XSolidBrush? Highlight { get; set; }

            /// <summary>
            /// Ascent and descent are the 0.8 and 0.2 em approximations, not font metrics; they set
            /// line height and baseline placement.
            /// </summary>
            public double Ascent { get; set; }
            public double Descent { get; set; }
            public double YOffset { get; set; }
        }

        /// <summary>
        /// One wrapped line in a table cell; its width drives horizontal alignment and its ascent
        /// sets the baseline.
        /// </summary>
        public class Line
        {
            /// <summary>
            /// Segments are in drawing order, left to right.
            /// </summary>
            public List<TextSeg> Segments { get; } = new();
            public double Width { get; set; }
            public double Height { get; set; }
            /// <summary>
            /// Ascent, Descent and Height are set only when the line is finished, from the largest
            /// values among its segments.
            /// </summary>
            public double Ascent { get; set; }
            public double Descent { get; set; }
            public JustificationValues Align { get; set; } = JustificationValues.Left;
        }

        /// <summary>
        /// The laid-out content of one table cell, produced by LayoutCell and consumed by
        /// ProcessTable.
        /// </summary>
        public class CellLayout
        {
            public List<Line> Lines { get; } = new();
            /// <summary>
            /// The sum of line heights times the 1.3 spacing factor, excluding cell padding, which
            /// ProcessTable adds.
            /// </summary>
            public double TotalHeight { get; set; }
        }

        #endregion
    }
}
