/*
 * Renders WordArt-style text shapes found in a Word run onto a PdfSharp page. It reads either
 * DrawingML (an a:graphic with text bodies) or a legacy VML textpath. TryRenderShape tries the
 * DrawingML path first and falls back to VML. Each path works out a box in points, a font, colours
 * and a rotation, then draws the text centred in that box. The page, graphics object and vertical
 * cursor are shared with the caller by reference: a path may add a page and replace both, and on
 * success it moves currentY below the shape.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Drawing = DocumentFormat.OpenXml.Drawing; // DrawingML

namespace PDFCoreLibrary
{
    /// <summary>
    /// Holds no mutable state; every result flows back through the ref parameters and return
    /// values, so successive calls must pass the same page, gfx and currentY variables.
    /// </summary>
    public static class WordArtRenderer
    {
        // default page margin (kept same as other helpers)
        private const double DefaultMargin = 50.0;

        // Converts EMU to points (1 pt = 12700 EMU)
        private static double EmuToPt(long emu) => emu / 12700.0;

        /// <summary>
        /// Rotation attributes are in 60000ths of a degree, so 5400000 gives 90; a missing or unset
        /// attribute means no rotation.
        /// </summary>
        private static double RotValToDegrees(Int32Value rotVal)
        {
            if (rotVal != null && rotVal.HasValue) return rotVal.Value / 60000.0;
            return 0.0;
        }

        /// <summary>
        /// Same scale for angles such as a shadow direction: 2700000 gives 45 degrees, and a
        /// missing value gives 0, pointing along +x.
        /// </summary>
        private static double AngleValToDegrees(Int32Value ang)
        {
            if (ang != null && ang.HasValue) return ang.Value / 60000.0;
            return 0.0;
        }

        /// <summary>
        /// Returns true when a shape was rendered. Only the first Drawing and the first VML shape
        /// in the run are considered.
        /// </summary>
        public static bool TryRenderShape(DocumentFormat.OpenXml.Wordprocessing.Run run, WordprocessingDocument doc, ref PdfPage page,
                                          ref XGraphics gfx, ref double currentY, double contentLeftX)
        {
            // Try DrawingML first
            var drawing = run.Descendants<DocumentFormat.OpenXml.Wordprocessing.Drawing>().FirstOrDefault();
            if (drawing != null)
            {
                // A drawing that yields no graphic or no text returns false, so a run that also
                // holds a VML shape still gets the VML attempt.
                if (TryRenderWordArtFromDrawing(drawing, ref page, ref gfx, ref currentY, contentLeftX))
                    return true;
            }

            // VML fallback (legacy <v:shape> with textpath)
            var vshape = run.Descendants<DocumentFormat.OpenXml.Vml.Shape>().FirstOrDefault();
            if (vshape != null)
            {
                if (TryRenderWordArtVml(vshape, ref page, ref gfx, ref currentY, contentLeftX))
                    return true;
            }

            // Neither form produced text to draw, so the caller keeps responsibility for the run.
            return false;
        }

        // From DrawingML (handles both inline and floating anchors)
        private static bool TryRenderWordArtFromDrawing(DocumentFormat.OpenXml.Wordprocessing.Drawing drawing, ref PdfPage page,
                                                        ref XGraphics gfx, ref double currentY, double contentLeftX)
        {
            // Any exception from parsing or drawing is caught below and reported as false; by then
            // the page may already have been replaced and some drawing done.
            try
            {
                // Inline drawings start at the content left edge and the current cursor; only
                // anchored drawings replace these with a page-based position.
                double x = contentLeftX;
                double y = currentY;

                // Extract extent/size from either Inline or Anchor
                double cx = 0, cy = 0;
                // Both are looked up, but the inline extent wins when present; the anchor branch
                // runs only when there is no inline extent.
                var inline = drawing.Descendants<Drawing.Wordprocessing.Inline>().FirstOrDefault();
                var anchor = drawing.Descendants<Drawing.Wordprocessing.Anchor>().FirstOrDefault();

                if (inline?.Extent != null)
                {
                    // Extent is in EMU, so 914400 EMU (one inch) becomes 72 pt.
                    cx = EmuToPt(inline.Extent.Cx);
                    cy = EmuToPt(inline.Extent.Cy);
                }
                else if (anchor?.Extent != null)
                {
                    cx = EmuToPt(anchor.Extent.Cx);
                    cy = EmuToPt(anchor.Extent.Cy);

                    // Resolve anchor position to page coordinates (approximation)
                    double marginX = DefaultMargin;
                    double marginY = DefaultMargin;

                    // Horizontal
                    var horiz = anchor.HorizontalPosition;
                    // Without a horizontal position element the shape sits at the default margin,
                    // not at contentLeftX.
                    x = marginX;
                    if (horiz != null)
                    {
                        // Offsets relative to the page start at 0; every other relativeFrom value
                        // is approximated as starting at the 50 pt default margin.
                        double baseX = (horiz.RelativeFrom != null && horiz.RelativeFrom.HasValue && horiz.RelativeFrom.Value == Drawing.Wordprocessing.HorizontalRelativePositionValues.Page) ? 0.0 : marginX;
                        if (horiz.PositionOffset != null && !string.IsNullOrWhiteSpace(horiz.PositionOffset.Text))
                        {
                            // For example, a non-page offset of 1270000 EMU gives 50 + 100 = 150
                            // pt. An offset that does not parse as a whole EMU count falls back to
                            // the base alone.
                            if (long.TryParse(horiz.PositionOffset.Text, out long emuX))
                                x = baseX + EmuToPt(emuX);
                            else
                                x = baseX;
                        }
                        else
                        {
                            x = baseX;
                        }
                    }

                    // Vertical
                    var vert = anchor.VerticalPosition;
                    y = marginY;
                    if (vert != null)
                    {
                        // Vertical uses the same rule: page-relative offsets start at 0, anything
                        // else at the 50 pt margin.
                        double baseY = (vert.RelativeFrom != null && vert.RelativeFrom.HasValue && vert.RelativeFrom.Value == Drawing.Wordprocessing.VerticalRelativePositionValues.Page) ? 0.0 : marginY;
                        if (vert.PositionOffset != null && !string.IsNullOrWhiteSpace(vert.PositionOffset.Text))
                        {
                            if (long.TryParse(vert.PositionOffset.Text, out long emuY))
                                y = baseY + EmuToPt(emuY);
                            else
                                y = baseY;
                        }
                        else
                        {
                            y = baseY;
                        }
                    }

                    // Distances / wrap
                    double distL = 0, distR = 0, distT = 0, distB = 0;
                    // Wrap distances are in EMU; only the left and top ones are added to the
                    // position below.
                    if (anchor.DistanceFromLeft != null && anchor.DistanceFromLeft.HasValue) distL = EmuToPt(anchor.DistanceFromLeft.Value);
                    if (anchor.DistanceFromRight != null && anchor.DistanceFromRight.HasValue) distR = EmuToPt(anchor.DistanceFromRight.Value);
                    if (anchor.DistanceFromTop != null && anchor.DistanceFromTop.HasValue) distT = EmuToPt(anchor.DistanceFromTop.Value);
                    if (anchor.DistanceFromBottom != null && anchor.DistanceFromBottom.HasValue) distB = EmuToPt(anchor.DistanceFromBottom.Value);

                    // Wrap modes are detected by element local name, so any namespace prefix
                    // matches.
                    bool anchorWrapTopAndBottom = anchor.Elements().Any(e => e.LocalName.Equals("wrapTopAndBottom", StringComparison.OrdinalIgnoreCase));
                    bool anchorWrapNone = anchor.Elements().Any(e => e.LocalName.Equals("wrapNone", StringComparison.OrdinalIgnoreCase));
                    // behindDoc marks a shape drawn behind the text; such a shape is neither
                    // clamped below the cursor here nor pushes the cursor down afterwards.
                    bool behindFlag = anchor.BehindDoc != null && anchor.BehindDoc.HasValue && anchor.BehindDoc.Value;

                    // Apply distances (x-left, y-top)
                    x += distL;
                    y += distT;

                    // Unless drawn behind text, keep the shape below the current position
                    if (!behindFlag && (anchorWrapTopAndBottom || !anchorWrapNone))
                    {
                        // An anchor with no wrap element counts as wrapping and is clamped too.
                        // For example, with currentY 300, an anchor resolved to y 120 with distT 6
                        // moves to 306; a wrapNone anchor would stay at 126 until the clamp that
                        // follows lifts it to 300.
                        y = Math.Max(y, currentY + distT);
                    }
                }

                // ensure y is at least currentY
                y = Math.Max(y, currentY);

                // Fallback size if still zero
                if (cx <= 0) cx = Math.Max(10, gfx.PageSize.Width - 100);
                // The default height is two line heights of 24 pt Arial, matching the font used
                // when no run properties are found.
                if (cy <= 0) cy = 2 * gfx.MeasureString("Ag", new XFont("Arial", 24)).Height;

                // Find a graphic with wsp inside the drawing (works for inline or anchored)
                var containerForGraphic = (OpenXmlElement)inline ?? anchor;
                var graphic = containerForGraphic?.Descendants<Drawing.Graphic>().FirstOrDefault();
                // Without an a:graphic there is nothing to render as WordArt, so the caller falls
                // through to VML.
                if (graphic == null) return false;

                // Collect text paragraphs/runs
                var textBodies = graphic.Descendants<Drawing.TextBody>().ToList();
                // DrawingML text bodies are preferred; WordprocessingML w:t nodes inside the
                // drawing are read only when there are none.
                bool hasTextBody = textBodies.Count > 0;

                // Build full text from paragraphs & runs
                string fullText = string.Empty;
                if (hasTextBody)
                {
                    // Paragraphs within a body, and separate bodies, are joined with newlines;
                    // runs within a paragraph are concatenated; outer whitespace is trimmed. Only
                    // text inside a:r elements is collected.
                    fullText = string.Join("\n",
                        textBodies.Select(tb => string.Join("\n",
                            tb.Elements<Drawing.Paragraph>().Select(p => string.Concat(p.Elements<Drawing.Run>().Select(r => r.Text?.Text ?? string.Empty))))))
                            .Trim();
                }
                else
                {
                    // fallback: try wordprocessingml.Text nodes
                    var runTexts = containerForGraphic.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(t => t.Text).ToList();
                    // These w:t texts are concatenated with no separator, so paragraph breaks are
                    // lost in this fallback.
                    if (runTexts.Count > 0) fullText = string.Join("", runTexts).Trim();
                }

                // A graphic with no visible text, such as a plain picture, is not treated as
                // WordArt.
                if (string.IsNullOrWhiteSpace(fullText)) return false;

                // Font & style extraction (use first RunProperties found)
                var rpr = textBodies.SelectMany(tb => tb.Descendants<Drawing.RunProperties>()).FirstOrDefault();

                // Defaults used when there are no run properties or they omit a value: 24 pt
                // Arial, regular.
                string fontName = "Arial";
                double fontSizePt = 24.0;
                bool bold = false;
                bool italic = false;

                if (rpr != null)
                {
                    // Prefer explicit LatinFont if present (case-sensitive XML name)
                    var latin = rpr.GetFirstChild<Drawing.LatinFont>() ?? rpr.Descendants<Drawing.LatinFont>().FirstOrDefault();
                    // A direct a:latin child wins over one nested deeper in the properties; the
                    // typeface name is passed to XFont as written.
                    fontName = latin?.Typeface?.Value ?? fontName;

                    // FontSize (sz) is in hundredths (point*100)
                    fontSizePt = (rpr.FontSize?.Value ?? 2400) / 100.0;

                    // For example, sz 3600 above gives 36 pt and a missing sz gives 24 pt. Missing
                    // b or i attributes mean regular weight and upright.
                    bold = rpr.Bold?.Value ?? false;
                    italic = rpr.Italic?.Value ?? false;
                }
                else
                {
                    // fallback to WordprocessingML Run properties
                    var docRun = containerForGraphic?.Descendants<DocumentFormat.OpenXml.Wordprocessing.Run>().FirstOrDefault();
                    var docRunProps = docRun?.RunProperties;
                    if (docRunProps != null)
                    {
                        // The font name prefers the ASCII slot, then the high-ANSI slot, and
                        // otherwise keeps Arial.
                        fontName = docRunProps.RunFonts?.Ascii?.Value ?? docRunProps.RunFonts?.HighAnsi?.Value ?? fontName;
                        // w:sz is in half-points, so "48" gives 24 pt; a value that does not parse
                        // keeps the 24 pt default.
                        if (docRunProps.FontSize != null && double.TryParse(docRunProps.FontSize.Val, out double fs))
                            fontSizePt = fs / 2.0;
                        // Bold or italic is switched on by the mere presence of the element, or of
                        // its complex-script variant, without reading its val.
                        bold = docRunProps.Bold != null || docRunProps.BoldComplexScript != null;
                        italic = docRunProps.Italic != null || docRunProps.ItalicComplexScript != null;
                    }
                }

                // Both flags together map to BoldItalic; one flag alone maps to Bold or Italic.
                XFontStyleEx style = (bold && italic) ? XFontStyleEx.BoldItalic : (bold ? XFontStyleEx.Bold : (italic ? XFontStyleEx.Italic : XFontStyleEx.Regular));
                var font = new XFont(fontName, fontSizePt, style);

                // Extract transform rotation and offsets (a:xfrm) from the graphic, preferring one with a rotation
                var transform = graphic.Descendants<Drawing.Transform2D>().FirstOrDefault(t => t.Rotation != null && t.Rotation.HasValue)
                                ?? graphic.Descendants<Drawing.Transform2D>().FirstOrDefault();

                // The rotation comes from the xfrm chosen above, which prefers one carrying rot
                // over the first xfrm in the graphic; with none, the angle stays 0.
                double rotationDeg = 0.0;
                if (transform != null && transform.Rotation != null && transform.Rotation.HasValue)
                    rotationDeg = RotValToDegrees(transform.Rotation);
                // sometimes the body properties also have a rotation (vert)
                var bodyProps = textBodies.FirstOrDefault()?.GetFirstChild<Drawing.BodyProperties>();
                if (bodyProps != null)
                {
                    var bpRot = bodyProps.Rotation;
                    // A body rotation is added to the shape rotation, so rot 1800000 on each gives
                    // 30 + 30 = 60 degrees in total.
                    if (bpRot != null && bpRot.HasValue) rotationDeg += RotValToDegrees(bpRot);
                }

                // Final offsets from xfrm if present
                if (transform?.Offset != null && transform.Offset.X != null && transform.Offset.Y != null)
                {
                    // xfrm offsets are added to the position already resolved rather than
                    // replacing it; for example, off x 127000 moves an inline shape 10 pt right of
                    // contentLeftX.
                    x += EmuToPt(transform.Offset.X.Value);
                    y += EmuToPt(transform.Offset.Y.Value);
                }
                if (transform?.Extents != null && transform.Extents.Cx != null && transform.Extents.Cy != null)
                {
                    // xfrm extents replace the drawing extent when both cx and cy are present,
                    // with a 10 pt floor on each side.
                    cx = Math.Max(10, EmuToPt(transform.Extents.Cx.Value));
                    cy = Math.Max(10, EmuToPt(transform.Extents.Cy.Value));
                }

                // Page break if not enough space
                if (y + cy > page.Height.Point - DefaultMargin)
                {
                    // Adding a page replaces the caller's page and graphics through the ref
                    // parameters. It resets both the local y and the shared cursor to the top
                    // margin, dropping any page-based position computed above.
                    page = page.Owner.AddPage();
                    gfx = XGraphics.FromPdfPage(page);
                    y = DefaultMargin;
                    currentY = DefaultMargin;
                }

                // Box in page points used for the fill, glow, outline, shadow and text; any
                // rotation is applied around its centre.
                var rect = new XRect(x, y, cx, cy);

                // Extract shape properties: fill, outline, glow, shadow
                var spPr = graphic.Descendants<Drawing.ShapeProperties>().FirstOrDefault();
                // Text fill (prefer run color, then txBody color, then Word run color, then default);
                // the sp fill is the box behind the text, so it is not a text colour
                XBrush runBrush = BrushFromRunProps(rpr);
                if (runBrush == null) runBrush = BrushFromTextBody(textBodies.FirstOrDefault());
                // The Word run fallback reads w:color as hex text; a value ColorTranslator cannot
                // parse yields null and leaves the text black.
                if (runBrush == null) runBrush = BrushFromWordRun(containerForGraphic); // check Wordprocessing run color
                XBrush textBrush = runBrush ?? XBrushes.Black;

                // Shape fill from body fill and shape style
                XBrush bodyFill = BrushFromBodyFill(bodyProps);
                // From the shape style, only the fill reference's scheme colour is used, with its
                // tint and shade.
                var shapeStyle = graphic.Descendants<Drawing.ShapeStyle>().FirstOrDefault();
                XBrush shapeStyleFill = BrushFromShapeStyle(shapeStyle);
                // Shape properties take priority over the body fill, which takes priority over the
                // style fill reference.
                XBrush shapeFillBrush = BrushFromShapeProps(spPr) ?? bodyFill ?? shapeStyleFill;

                // Outline
                Drawing.Outline outline = spPr?.GetFirstChild<Drawing.Outline>() ?? spPr?.Descendants<Drawing.Outline>().FirstOrDefault();
                XPen outlinePen = null;
                if (outline != null)
                {
                    // The outline's first child element is treated as its fill, and only a solid
                    // brush result yields a pen. Gradient and pattern fills resolve to one solid
                    // colour, so they count; a first child that is not a fill, such as noFill,
                    // draws no outline.
                    var outlineFillBrush = BrushFromFill(outline.Elements().FirstOrDefault());
                    if (outlineFillBrush is XSolidBrush sb)
                    {
                        // Line width is in EMU, with a 1 pt default and a 0.25 pt floor; 12700 EMU
                        // gives 1 pt.
                        double widthPt = (outline.Width != null && outline.Width.HasValue) ? EmuToPt(outline.Width.Value) : 1.0;
                        outlinePen = new XPen(sb.Color, Math.Max(0.25, widthPt));
                    }
                }

                // Shadow / outer shadow
                var shadow = spPr?.Descendants<Drawing.OuterShadow>().FirstOrDefault();
                double shadowOffX = 0, shadowOffY = 0;
                XBrush shadowBrush = null;
                if (shadow != null)
                {
                    // Distance is in EMU (default 1 pt) and direction in 60000ths of a degree,
                    // turning clockwise from +x in this y-down space. So dist 38100 with dir
                    // 2700000 gives an offset of about 2.12 pt right and 2.12 pt down.
                    double distPt = (shadow.Distance != null && shadow.Distance.HasValue) ? EmuToPt(shadow.Distance.Value) : 1;
                    double dirDeg = AngleValToDegrees(shadow.Direction);
                    double dirRad = dirDeg * Math.PI / 180.0;
                    shadowOffX = distPt * Math.Cos(dirRad);
                    shadowOffY = distPt * Math.Sin(dirRad);
                    // The shadow's first child is read as its colour; if that yields no brush, the
                    // shadow is grey.
                    shadowBrush = BrushFromColor(shadow.Elements().FirstOrDefault()) ?? XBrushes.Gray;
                }

                // Glow
                var glow = spPr?.Descendants<Drawing.Glow>().FirstOrDefault();
                XPen glowPen = null;
                if (glow != null)
                {
                    // The glow colour comes from its first child element, the same way as the
                    // shadow.
                    XBrush glowFillBrush = BrushFromColor(glow.Elements().FirstOrDefault());
                    double glowRadius = (glow.Radius != null && glow.Radius.HasValue) ? EmuToPt(glow.Radius.Value) : 1;
                    if (glowFillBrush is XSolidBrush g)
                    {
                        if (glowRadius > 0.25)
                        {
                            // Pen width grows with box size and radius: a 200 x 50 box with a
                            // 63500 EMU (5 pt) glow gives 50 * 0.02 + 5 * 0.15 = 1.75 pt. Radii of
                            // 0.25 pt or less draw no glow.
                            glowPen = new XPen(g.Color, Math.Min(rect.Width, rect.Height) * 0.02 + glowRadius * 0.15);
                        }
                    }
                }

                // Save state and draw with rotation around shape center
                var state = gfx.Save();
                // Rotating about the box centre means moving the origin there, rotating, then
                // moving back, so drawing in unrotated coordinates ends up rotated. Angles within
                // 0.01 degrees of zero skip the transform.
                if (Math.Abs(rotationDeg) > 0.01)
                {
                    double cxPoint = rect.X + rect.Width / 2.0;
                    double cyPoint = rect.Y + rect.Height / 2.0;
                    gfx.TranslateTransform(cxPoint, cyPoint);
                    gfx.RotateTransform(rotationDeg);
                    gfx.TranslateTransform(-cxPoint, -cyPoint);
                }

                // Draw background fill for the shape (if any)
                if (shapeFillBrush != null)
                {
                    // Drawing order sets the layering: background fill, then glow, outline, shadow
                    // text and finally the text on top.
                    gfx.DrawRectangle(shapeFillBrush, rect);
                }

                // Draw glow as an approximate rounded rectangle
                if (glowPen != null)
                {
                    var gSize = Math.Min(rect.Width, rect.Height) * 0.2;
                    gfx.DrawRoundedRectangle(glowPen, rect, new XSize(gSize, gSize));
                }

                // Draw outline if exists
                if (outlinePen != null)
                {
                    gfx.DrawRectangle(outlinePen, rect);
                }

                // Draw shadow: an offset copy of the text in shadow color under the text
                if (shadowBrush != null)
                {
                    var shadowRect = new XRect(rect.X + shadowOffX, rect.Y + shadowOffY, rect.Width, rect.Height);
                    // The shadow is the same string in the shadow brush, shifted by the offsets
                    // and drawn before the main text so the text covers it.
                    gfx.DrawString(fullText, font, shadowBrush, shadowRect, XStringFormats.Center);
                }

                // Finally draw the text with text fill color
                gfx.DrawString(fullText, font, textBrush, rect, XStringFormats.Center);

                // Restoring undoes the rotation so later content on this page is not rotated; it
                // must pair with the Save above.
                gfx.Restore(state);

                // inline drawings and anchored drawings that are not behind text move currentY below drawn content
                bool anchorBehind = anchor != null && anchor.BehindDoc != null && anchor.BehindDoc.HasValue && anchor.BehindDoc.Value;
                // Any drawing not drawn behind text pushes currentY below the shape, whatever its
                // wrap mode, so the next text starts under it.
                if (!anchorBehind)
                {
                    // Adds a 6 pt gap below the unrotated box, and the cursor only moves down. For
                    // example, a box ending at 380 with currentY 300 moves the cursor to 386.
                    currentY = Math.Max(currentY, rect.Bottom + 6);
                }

                return true;
            }
            catch
            {
                // swallow and fallback
            }
            // Reached only after an exception; the caller then tries VML.
            return false;
        }

        //
        // --- Helper color extraction functions ---
        //

        private static XBrush BrushFromRunProps(Drawing.RunProperties rpr)
        {
            // Only solid, gradient and pattern fills count. A direct child of the properties is
            // checked first, so a fill nested deeper is used only when there is none at the top.
            if (rpr == null) return null;
            var fill = rpr.Elements().FirstOrDefault(e => e is Drawing.SolidFill || e is Drawing.GradientFill || e is Drawing.PatternFill);
            if (fill != null) return BrushFromFill(fill);

            // also check children (deeper)
            var deeper = rpr.Descendants<OpenXmlElement>().FirstOrDefault(e => e is Drawing.SolidFill || e is Drawing.GradientFill || e is Drawing.PatternFill);
            // BrushFromFill returns null for a null element, so having no fill at any depth gives
            // null and lets the caller try the next source.
            return BrushFromFill(deeper);
        }

        private static XBrush BrushFromTextBody(Drawing.TextBody tb)
        {
            if (tb == null) return null;
            // Takes the first a:rPr anywhere in the body and reads its fill the same way as for a
            // run.
            var rpr = tb.Descendants<Drawing.RunProperties>().FirstOrDefault();
            return BrushFromRunProps(rpr);
        }

        private static XBrush BrushFromWordRun(OpenXmlElement container)
        {
            if (container == null) return null;
            // Only the first Word run's w:color is consulted.
            var wRun = container.Descendants<DocumentFormat.OpenXml.Wordprocessing.Run>().FirstOrDefault();
            var rPr = wRun?.RunProperties;
            if (rPr?.Color != null && !string.IsNullOrEmpty(rPr.Color.Val))
            {
                try
                {
                    string hex = rPr.Color.Val;
                    if (!hex.StartsWith("#")) hex = "#" + hex;
                    // A val that is not hex, such as auto, makes ColorTranslator throw; the catch
                    // turns that into null.
                    var c = ColorTranslator.FromHtml(hex);
                    return new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B));
                }
                catch { }
            }
            return null;
        }

        private static XBrush BrushFromShapeProps(Drawing.ShapeProperties spPr)
        {
            if (spPr == null) return null;
            // The shape's direct fill is used first, then any fill anywhere under spPr.
            var fill = spPr.Elements().FirstOrDefault(e => e is Drawing.SolidFill || e is Drawing.GradientFill || e is Drawing.PatternFill);
            if (fill != null) return BrushFromFill(fill);

            // deeper search
            var deep = spPr.Descendants<OpenXmlElement>().FirstOrDefault(e => e is Drawing.SolidFill || e is Drawing.GradientFill || e is Drawing.PatternFill);
            return BrushFromFill(deep);
        }

        private static XBrush BrushFromBodyFill(Drawing.BodyProperties bodyPr)
        {
            if (bodyPr == null) return null;
            // Body properties are searched the same way; their result is the second choice for the
            // box fill.
            var fill = bodyPr.Elements().FirstOrDefault(e => e is Drawing.SolidFill || e is Drawing.GradientFill || e is Drawing.PatternFill);
            if (fill != null) return BrushFromFill(fill);

            var deeper = bodyPr.Descendants<OpenXmlElement>().FirstOrDefault(e => e is Drawing.SolidFill || e is Drawing.GradientFill || e is Drawing.PatternFill);
            return BrushFromFill(deeper);
        }

        private static XBrush BrushFromShapeStyle(Drawing.ShapeStyle style)
        {
            if (style == null) return null;
            // Only the fill reference's scheme colour is read; any other colour form inside it
            // gives null.
            var fillRef = style.GetFirstChild<Drawing.FillReference>();
            if (fillRef == null) return null;
            var schemeClr = fillRef.SchemeColor;
            if (schemeClr == null) return null;
            // The value's name is used as the scheme key, and SchemeToBrush lower-cases it before
            // matching.
            var schemeVal = schemeClr.Val?.Value.ToString();
            if (string.IsNullOrEmpty(schemeVal)) return null;

            var tint = schemeClr.GetFirstChild<Drawing.Tint>();
            var shade = schemeClr.GetFirstChild<Drawing.Shade>();
            return SchemeToBrush(schemeVal, tint, shade);
        }

        /// <summary>
        /// Dispatches on the fill type; any other element returns null, which callers treat as no
        /// fill.
        /// </summary>
        private static XBrush BrushFromFill(OpenXmlElement fill)
        {
            if (fill == null) return null;
            if (fill is Drawing.SolidFill solid) return BrushFromSolidFill(solid);
            if (fill is Drawing.GradientFill grad) return BrushFromGradientFill(grad);
            if (fill is Drawing.PatternFill patt) return BrushFromPatternFill(patt);
            return null;
        }

        // A shadow or glow holds a colour element, such as a:srgbClr, rather than a fill; it is
        // read as the colour of a solid fill
        private static XBrush BrushFromColor(OpenXmlElement color)
        {
            if (color == null) return null;
            // Wrapping a deep clone of the colour element lets a shadow or glow colour go through
            // the solid-fill parsing without moving the original element out of the document.
            return BrushFromSolidFill(new Drawing.SolidFill(color.CloneNode(true)));
        }

        private static XBrush BrushFromSolidFill(Drawing.SolidFill solid)
        {
            if (solid == null) return null;
            // An srgbClr val is six hex digits; adding # lets ColorTranslator.FromHtml parse it,
            // so FF0000 gives opaque red.
            string hex = solid.RgbColorModelHex?.Val?.Value;
            if (!string.IsNullOrEmpty(hex))
            {
                if (!hex.StartsWith("#")) hex = "#" + hex;
                try
                {
                    var c = ColorTranslator.FromHtml(hex);
                    return new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B));
                }
                catch { }
            }

            // scheme colors (e.g., accent1, tx1, bg1)
            string scheme = GetSchemeName(solid.SchemeColor);
            // Without RGB, a scheme colour maps to a fixed brush, and then its tint and shade
            // children are applied.
            if (!string.IsNullOrEmpty(scheme))
            {
                return SchemeToBrush(scheme, solid.SchemeColor?.Descendants<Drawing.Tint>().FirstOrDefault(),
                                    solid.SchemeColor?.Descendants<Drawing.Shade>().FirstOrDefault());
            }

            // A solid fill with neither form of colour, or with an RGB value the parser rejects
            // and no scheme, becomes black.
            return XBrushes.Black;
        }

        private static XBrush BrushFromGradientFill(Drawing.GradientFill grad)
        {
            // simplified: take middle gradient stop color
            var stops = grad.Descendants<Drawing.GradientStop>()?.ToList();
            if (stops == null || stops.Count == 0) return null;
            // prefer stop nearest 50%
            var mid = stops.OrderBy(s => Math.Abs((s.Position != null ? s.Position.Value : 50000) - 50000)).FirstOrDefault() ?? stops[stops.Count / 2];
            // Only that one stop's colour is used, so the gradient is drawn as a flat colour.
            string hex = mid.RgbColorModelHex?.Val?.Value;
            if (!string.IsNullOrEmpty(hex))
            {
                if (!hex.StartsWith("#")) hex = "#" + hex;
                try
                {
                    var c = ColorTranslator.FromHtml(hex);
                    return new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B));
                }
                catch { }
            }
            string scheme = GetSchemeName(mid.SchemeColor);
            if (!string.IsNullOrEmpty(scheme))
                return SchemeToBrush(scheme, mid.SchemeColor?.Descendants<Drawing.Tint>().FirstOrDefault(), mid.SchemeColor?.Descendants<Drawing.Shade>().FirstOrDefault());
            // A stop with no readable colour gives black.
            return XBrushes.Black;
        }

        private static XBrush BrushFromPatternFill(Drawing.PatternFill patt)
        {
            // A pattern is flattened to its foreground colour.
            var fg = patt.ForegroundColor;
            string hex = fg?.RgbColorModelHex?.Val?.Value;
            if (!string.IsNullOrWhiteSpace(hex))
            {
                if (!hex.StartsWith("#")) hex = "#" + hex;
                try
                {
                    var c = ColorTranslator.FromHtml(hex);
                    return new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B));
                }
                catch { }
            }
            string scheme = GetSchemeName(fg?.SchemeColor);
            if (!string.IsNullOrEmpty(scheme)) return SchemeToBrush(scheme, fg?.SchemeColor?.Descendants<Drawing.Tint>().FirstOrDefault(), fg?.SchemeColor?.Descendants<Drawing.Shade>().FirstOrDefault());
            // No readable foreground colour gives grey rather than black.
            return XBrushes.Gray;
        }

        private static string GetSchemeName(Drawing.SchemeColor sc)
        {
            if (sc == null) return null;
            var v = sc.Val;
            // Returns null when there is no scheme colour element, which callers treat as no
            // scheme.
            return v?.Value.ToString();
        }

        /// <summary>
        /// Scheme names map to fixed brushes, not to the document theme's colours; unknown names
        /// fall back to black. Each mapped brush is solid, which the overload below relies on when
        /// casting.
        /// </summary>
        private static XBrush SchemeToBrush(string scheme)
        {
            // basic mapping from scheme names to XBrushes
            switch (scheme.ToLowerInvariant())
            {
                case "accent1": return XBrushes.DarkBlue;
                case "accent2": return XBrushes.DarkGreen;
                case "accent3": return XBrushes.DarkRed;
                case "accent4": return XBrushes.DarkOrange;
                case "accent5": return XBrushes.DarkViolet;
                case "accent6": return XBrushes.DarkCyan;
                case "tx1": return XBrushes.Black;
                case "tx2": return XBrushes.Gray;
                case "bg1": return XBrushes.White;
                case "bg2": return XBrushes.LightGray;
                default: return XBrushes.Black;
            }
        }

        private static XBrush SchemeToBrush(string scheme, Drawing.Tint tint, Drawing.Shade shade)
        {
            // The tint is applied first, then the shade, to the base colour; a new brush is
            // returned, so the shared XBrushes instances are not changed.
            var brush = (XSolidBrush)SchemeToBrush(scheme); // basic color
            var color = brush.Color;

            if (tint != null && tint.Val != null)
            {
                // OOXML tint percentages are 0..100000 where 100000 = 100%
                color = ApplyTint(color, tint.Val.Value);
            }
            if (shade != null && shade.Val != null)
            {
                color = ApplyShade(color, shade.Val.Value);
            }
            return new XSolidBrush(color);
        }

        // tint: roughly lighter: result = color + (255 - color) * (1 - tintVal/100000)
        private static XColor ApplyTint(XColor color, int tintValue)
        {
            // A tint of 0..100000 is the share of the colour that is kept; the rest moves each
            // channel toward 255, so a low tint is near white. For example, R=100 with tint 40000
            // gives 100 + 155*0.6 = 193.
            double t = 1 - tintValue / 100000.0;
            // Each channel is truncated to a byte: tint 100000 gives t = 0 and leaves the colour
            // unchanged, while tint 0 gives white.
            byte r = (byte)(color.R + (255 - color.R) * t);
            byte g = (byte)(color.G + (255 - color.G) * t);
            byte b = (byte)(color.B + (255 - color.B) * t);
            // XColor alpha is a 0..1 fraction, so it is scaled to 0..255 for FromArgb.
            return XColor.FromArgb((int)(color.A * 255), r, g, b);
        }

        private static XColor ApplyShade(XColor color, int shadeValue)
        {
            // A shade of 0..100000 is the share of the colour that is kept; the rest moves each
            // channel toward 0, so a high shade is near the colour. For example, R=200 with shade
            // 75000 gives 200*0.75 = 150. When both a tint and a shade are present, the tint is
            // applied first.
            double s = 1 - shadeValue / 100000.0;
            // Shade 100000 gives s = 0 and keeps the colour; shade 0 gives black.
            byte r = (byte)(color.R * (1 - s));
            byte g = (byte)(color.G * (1 - s));
            byte b = (byte)(color.B * (1 - s));
            return XColor.FromArgb((int)(color.A * 255), r, g, b);
        }

        // ---------------- VML fallback ----------------
        private static bool TryRenderWordArtVml(DocumentFormat.OpenXml.Vml.Shape vshape, ref PdfPage page, ref XGraphics gfx, ref double currentY, double contentLeftX)
        {
            // find v:textpath
            var tp = vshape.Descendants<OpenXmlElement>().FirstOrDefault(e => e.LocalName.Equals("textpath", StringComparison.OrdinalIgnoreCase));
            // The textpath is located by local name, so any prefix matches; a shape without one is
            // not WordArt.
            if (tp == null) return false;
            var stringAttr = tp.GetAttributes().FirstOrDefault(a => a.LocalName.Equals("string", StringComparison.OrdinalIgnoreCase));
            // A textpath with no string attribute yields a default attribute whose value is null,
            // which the check below rejects.
            string text = stringAttr.Value;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // v:shape attributes often contain fillcolor, strokecolor, style (with font css), and rotation in style or attribute
            string fillAttr = vshape.GetAttributes().FirstOrDefault(a => a.LocalName.Equals("fillcolor", StringComparison.OrdinalIgnoreCase)).Value;
            // Missing shape attributes likewise give null.
            string strokeAttr = vshape.GetAttributes().FirstOrDefault(a => a.LocalName.Equals("strokecolor", StringComparison.OrdinalIgnoreCase)).Value;
            string styleAttr = vshape.GetAttributes().FirstOrDefault(a => a.LocalName.Equals("style", StringComparison.OrdinalIgnoreCase)).Value;

            // Fill color
            XBrush vmlFill;
            // No fill colour, or one that cannot be parsed, draws the text in black.
            if (string.IsNullOrWhiteSpace(fillAttr))
                vmlFill = XBrushes.Black;
            else
            {
                vmlFill = SafeParseBrush(fillAttr);
                if (vmlFill == null) vmlFill = XBrushes.Black;
            }

            XPen vmlStroke = null;
            if (!string.IsNullOrWhiteSpace(strokeAttr))
            {
                var strokeBrush = SafeParseBrush(strokeAttr) as XSolidBrush;
                // The stroke colour becomes a 1 pt pen around the text box, not a stroke around
                // the letters.
                if (strokeBrush != null) vmlStroke = new XPen(strokeBrush.Color, 1.0);
            }

            // Font from the textpath's style attribute, else the shape's, CSS-like (font-family,
            // font-size, font-weight, font-style)
            string textpathStyle = tp.GetAttributes().FirstOrDefault(a => a.LocalName.Equals("style", StringComparison.OrdinalIgnoreCase)).Value;
            // A textpath style attribute, when present, is used instead of the shape's style even
            // if it holds no font keys.
            ParseVmlFont(textpathStyle ?? styleAttr, out string fontFamily, out double fontSizePt, out bool bold, out bool italic);
            // A parsed size of 0 falls back to 24 pt.
            var vmlFont = new XFont(fontFamily ?? "Arial", fontSizePt > 0 ? fontSizePt : 24, bold && italic ? XFontStyleEx.BoldItalic : (bold ? XFontStyleEx.Bold : (italic ? XFontStyleEx.Italic : XFontStyleEx.Regular)));

            // VML shapes do not use their own size or position: the box spans the page width less
            // 100 pt from contentLeftX and is two font lines tall.
            double width = Math.Max(10, gfx.PageSize.Width - 100);
            double height = 2 * vmlFont.Height;

            // When the box would cross the bottom margin, a new page replaces the caller's page
            // and graphics, and the cursor restarts at the margin.
            if (currentY + height > page.Height.Point - DefaultMargin)
            {
                page = page.Owner.AddPage();
                gfx = XGraphics.FromPdfPage(page);
                currentY = DefaultMargin;
            }

            var rect = new XRect(contentLeftX, currentY, width, height);

            // Rotation given in style as rotation:Xdeg
            double rotationDeg = ParseVmlRotation(styleAttr);

            // Save and rotate
            var state = gfx.Save();
            // Rotation is read from the shape's style only, not the textpath's, and applied about
            // the box centre as in the DrawingML path.
            if (Math.Abs(rotationDeg) > 0.01)
            {
                double cx = rect.X + rect.Width / 2;
                double cy = rect.Y + rect.Height / 2;
                gfx.TranslateTransform(cx, cy);
                gfx.RotateTransform(rotationDeg);
                gfx.TranslateTransform(-cx, -cy);
            }

            // outline
            if (vmlStroke != null) gfx.DrawRectangle(vmlStroke, rect);

            // Text is drawn centred in the box; no shadow or glow is read for VML shapes.
            gfx.DrawString(text, vmlFont, vmlFill, rect, XStringFormats.Center);
            gfx.Restore(state);

            // The cursor always advances by the box height plus a 6 pt gap, whatever the rotation.
            currentY += height + 6;
            return true;
        }

        /// <summary>
        /// Accepts a colour name, a #hex value or rgb(r, g, b); anything else, or any parse
        /// failure, returns null.
        /// </summary>
        private static XBrush SafeParseBrush(string color)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(color)) return null;
                // named colors (e.g. lightblue) are allowed by Color.FromName
                if (!color.StartsWith("#") && color.IndexOf("rgb", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    try
                    {
                        var name = Color.FromName(color);
                        // Color.FromName returns 0 if unknown; handle that
                        if (name.A == 0 && name.R == 0 && name.G == 0 && name.B == 0) return null;
                        return new XSolidBrush(XColor.FromArgb(name.A, name.R, name.G, name.B));
                    }
                    catch
                    {
                        return null;
                    }
                }

                if (color.StartsWith("#"))
                {
                    try
                    {
                        var c = ColorTranslator.FromHtml(color);
                        return new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B));
                    }
                    catch
                    {
                        return null;
                    }
                }

                // Components above 255 make byte.Parse throw, which the outer catch turns into
                // null.
                var m = Regex.Match(color, @"rgb\s*\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    byte r = byte.Parse(m.Groups[1].Value);
                    byte g = byte.Parse(m.Groups[2].Value);
                    byte b = byte.Parse(m.Groups[3].Value);
                    return new XSolidBrush(XColor.FromArgb(255, r, g, b));
                }
            }
            catch { }

            return null;
        }

        private static void ParseVmlFont(string style, out string family, out double sizePt, out bool bold, out bool italic)
        {
            // These defaults hold for any key the style lacks: Arial, 24 pt, regular.
            family = "Arial";
            sizePt = 24;
            bold = false;
            italic = false;
            if (string.IsNullOrWhiteSpace(style)) return;
            var mFam = Regex.Match(style, @"font-family\s*:\s*([^;]+);?", RegexOptions.IgnoreCase);
            // The family is everything up to the next semicolon, with quotes and spaces trimmed,
            // so font-family:'My Font'; gives My Font.
            if (mFam.Success) family = mFam.Groups[1].Value.Trim('\'', '"', ' ');
            var mSize = Regex.Match(style, @"font-size\s*:\s*([\d\.]+)\s*(px|pt)", RegexOptions.IgnoreCase);
            if (mSize.Success)
            {
                double v = double.Parse(mSize.Groups[1].Value, CultureInfo.InvariantCulture);
                string unit = mSize.Groups[2].Value.ToLowerInvariant();
                // Pixels convert at 96 per inch, so 32px gives 24 pt; sizes in other units are not
                // matched and keep the default.
                sizePt = unit == "px" ? v * 72.0 / 96.0 : v;
            }
            var mWeight = Regex.Match(style, @"font-weight\s*:\s*(bold)", RegexOptions.IgnoreCase);
            // Only the keyword bold counts; numeric weights such as 700 are not matched.
            bold = mWeight.Success;
            var mStyle = Regex.Match(style, @"font-style\s*:\s*(italic|oblique)", RegexOptions.IgnoreCase);
            italic = mStyle.Success;
        }

        private static double ParseVmlRotation(string style)
        {
            if (string.IsNullOrWhiteSpace(style)) return 0.0;
            // Matches values like rotation:-15.5deg; a value without the deg suffix is not matched
            // and gives 0.
            var m = Regex.Match(style, @"rotation\s*:\s*([\-]?\d+(\.\d+)?)\s*deg", RegexOptions.IgnoreCase);
            if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return v;
            return 0.0;
        }
    }
}
