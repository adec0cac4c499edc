/*
 * Draws a basic geometric figure on a PDF page for a shape found in a Word run. TryRenderShape
 * looks first for a VML shape without image data, then for a DrawingML word-processing shape, and
 * passes whichever it finds to the matching renderer. Each renderer resolves fill and stroke
 * colours through MapThemeColor and ColorFromHex. It then picks a figure: VML by the o:spt code of
 * its referenced shapetype, DrawingML by its preset geometry name. The figure is drawn at textLeft
 * and currentY, and currentY is then advanced; because it is passed by reference, the caller's
 * layout continues below the figure.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Drawing;  // For DrawingML shapes
using DocumentFormat.OpenXml.Vml;      // For VML shapes
using System;
using System.Globalization;
using System.Linq;
using System.Drawing; // For ColorTranslator

namespace PDFCoreLibrary
{
    public static class ShapeRenderer
    {
        /// <summary>
        /// Returns true only when a figure was drawn and currentY moved; on false, nothing has been
        /// drawn and currentY is unchanged. Only the first matching shape in the run is used, and a
        /// VML shape takes priority when a run holds both kinds.
        /// </summary>
        public static bool TryRenderShape(DocumentFormat.OpenXml.Wordprocessing.Run run, WordprocessingDocument wordDoc, ref PdfPage page, ref XGraphics gfx, ref double currentY, double textLeft)
        {
            // Check VML: <v:shape>; one that holds <v:imagedata> is a picture, which the converter draws
            var vShape = run.Descendants<DocumentFormat.OpenXml.Vml.Shape>().FirstOrDefault(s => !s.Elements<ImageData>().Any()); // VML Shape
            if (vShape != null)
            {
                RenderVmlShape(vShape, wordDoc, ref gfx, ref currentY, textLeft);
                return true;
            }

            // Check DrawingML: <a:prstGeom> (inside <wps:wsp>)
            var dmlShape = run.Descendants<DocumentFormat.OpenXml.Office2010.Word.DrawingShape.WordprocessingShape>().FirstOrDefault();
            if (dmlShape != null)
            {
                // The DrawingML renderer can still decline when there are no shape properties or
                // no preset geometry, so its result is passed on rather than a plain true.
                return RenderDrawingMlShape(dmlShape, ref gfx, ref currentY, textLeft);
            }

            // Not recognized as a shape
            return false;
        }

        // VML-based shape rendering (<v:shape>, <w:pict>)
        private static void RenderVmlShape(DocumentFormat.OpenXml.Vml.Shape vShape, WordprocessingDocument wordDoc, ref XGraphics gfx, ref double currentY, double textLeft)
        {
            // These defaults stay when the style has no width or height entry, or gives it in a
            // unit other than pt.
            double width = 80, height = 80;

            // Determine dimension from style e.g. "width:114pt;height:51.9pt;"
            var styleVal = vShape.Style?.Value ?? "";
            // Example: "width:114pt;height:51.9pt;" gives width 114 and height 51.9. The empty
            // piece after the final ';' matches neither key and is skipped.
            var parts = styleVal.Split(';');
            foreach (var p in parts)
            {
                // Only the key test is case-insensitive. The number is taken from the original
                // piece after its first colon, and EndsWith("pt") is case-sensitive, so "Width:
                // 20PT" leaves width at 80.
                var trimmed = p.Trim().ToLower();
                if (trimmed.StartsWith("width"))
                {
                    var numberStr = p.Split(':')[1].Trim();
                    if (numberStr.EndsWith("pt"))
                        width = double.Parse(numberStr.Replace("pt", ""), CultureInfo.InvariantCulture);
                }
                else if (trimmed.StartsWith("height"))
                {
                    var numberStr = p.Split(':')[1].Trim();
                    if (numberStr.EndsWith("pt"))
                        height = double.Parse(numberStr.Replace("pt", ""), CultureInfo.InvariantCulture);
                }
            }

            // Fill and stroke: first check the attributes fillcolor / strokecolor; if empty, look at the style
            string fillVal = vShape.FillColor;
            if (string.IsNullOrEmpty(fillVal))
            {
                // GetAttributes yields structs. When no attribute is named fillcolor, the default
                // struct has a null Value, which the IsNullOrEmpty test skips.
                var fillAttr = vShape.GetAttributes().FirstOrDefault(a => a.LocalName == "fillcolor");
                if (!string.IsNullOrEmpty(fillAttr.Value))
                    fillVal = fillAttr.Value;
            }
            if (string.IsNullOrEmpty(fillVal)) // still null => check style
            {
                var partFill = styleVal.Split(';')
                    .FirstOrDefault(p => p.Trim().ToLower().StartsWith("fillcolor"));
                if (partFill != null)
                    fillVal = partFill.Split(':')[1].Trim();
            }
            // Values that are neither hex nor rgb() are tried as theme names; a plain colour name
            // such as "red" passes through MapThemeColor unchanged, for ColorFromHex to resolve.
            if (!string.IsNullOrEmpty(fillVal) && !fillVal.StartsWith("#") && !fillVal.StartsWith("rgb"))
            {
                // If it's a theme name like "accent1", map it.
                fillVal = MapThemeColor(fillVal.ToLower());
            }
            // This is reached only when no source gave any value. A value that is present but
            // cannot be parsed falls back inside ColorFromHex instead.
            if (string.IsNullOrEmpty(fillVal))
                fillVal = "#ADD8E6"; // default fallback

            // Stroke
            string strokeVal = vShape.StrokeColor;
            // The stroke is resolved from the same three sources, with the same theme mapping, as
            // the fill; black is the last resort.
            if (string.IsNullOrEmpty(strokeVal))
            {
                var strokeAttr = vShape.GetAttributes().FirstOrDefault(a => a.LocalName == "strokecolor");
                if (!string.IsNullOrEmpty(strokeAttr.Value))
                    strokeVal = strokeAttr.Value;
            }
            if (string.IsNullOrEmpty(strokeVal))
            {
                var partStroke = styleVal.Split(';')
                    .FirstOrDefault(p => p.Trim().ToLower().StartsWith("strokecolor"));
                if (partStroke != null)
                    strokeVal = partStroke.Split(':')[1].Trim();
            }
            if (!string.IsNullOrEmpty(strokeVal) && !strokeVal.StartsWith("#") && !strokeVal.StartsWith("rgb"))
            {
                strokeVal = MapThemeColor(strokeVal.ToLower());
            }
            if (string.IsNullOrEmpty(strokeVal))
                strokeVal = "#000000"; // default fallback

            // The fallbacks passed here cover values that exist but cannot be parsed, such as an
            // unknown colour name.
            var fillColor = ColorFromHex(fillVal, XColors.LightBlue);
            var strokeColor = ColorFromHex(strokeVal, XColors.Black);

            // Identify the shape type: external reference or inline?
            var shapeTypeSpt = ResolveVmlShapeType(vShape, wordDoc);
            // An empty spt, from a missing or unmatched shapetype, ends in the default rectangle.
            DrawBySptOrFallback(shapeTypeSpt, textLeft, currentY, width, height, gfx, fillColor, strokeColor);

            // Moves the cursor below the figure with a 6 pt gap. With height 51.9 and currentY
            // 100, the next content starts at 157.9.
            currentY += height + 6;
        }

        // Retrieve shape type <v:shapetype> -> attribute o:spt="1", "5", ... from vShape.Type (e.g. "#_x0000_t5")
        private static string ResolveVmlShapeType(DocumentFormat.OpenXml.Vml.Shape vShape, WordprocessingDocument wordDoc)
        {
            var shapeTypeRef = vShape.Type?.Value; // e.g. "#_x0000_t5"
            if (string.IsNullOrEmpty(shapeTypeRef))
                return "";

            // Removing the leading '#' turns the reference into the shapetype's Id, such as
            // "_x0000_t5", so it can be compared with Shapetype.Id.
            string id = shapeTypeRef.TrimStart('#');
            // Only the main document part's root is searched, so a shapetype placed in any other
            // part is not found and "" is returned.
            var shapeTypeNode = wordDoc.MainDocumentPart.RootElement.Descendants<Shapetype>()
                .FirstOrDefault(st => st.Id == id);
            if (shapeTypeNode != null)
            {
                // The attribute must match both the local name and the Office namespace; an spt
                // attribute in any other namespace is ignored.
                var sptAttr = shapeTypeNode.GetAttributes()
                    .FirstOrDefault(a => a.LocalName == "spt" && a.NamespaceUri == "urn:schemas-microsoft-com:office:office");
                if (!string.IsNullOrEmpty(sptAttr.Value))
                    return sptAttr.Value; // e.g. "5"
            }
            return "";
        }

        // DrawingML-based shape rendering (<wps:wsp>, <a:prstGeom>); false when it has no preset
        // geometry to draw
        private static bool RenderDrawingMlShape(DocumentFormat.OpenXml.Office2010.Word.DrawingShape.WordprocessingShape dmlShape, ref XGraphics gfx, ref double currentY, double textLeft)
        {
            // Without shape properties there is nothing to size or colour, so the run is left to
            // the caller.
            var shapeProps = dmlShape.GetFirstChild<DocumentFormat.OpenXml.Office2010.Word.DrawingShape.ShapeProperties>();
            if (shapeProps == null) return false;

            var prstGeom = shapeProps.GetFirstChild<PresetGeometry>();
            var shapePresetType = prstGeom?.Preset?.Value.ToString().ToLowerInvariant();
            // e.g. "ellipse", "hexagon", "rect", ...

            if (string.IsNullOrEmpty(shapePresetType)) return false;

            // Sizes are never read from the DrawingML markup; every such figure is drawn 80 by 80
            // points.
            double width = 80, height = 80;

            // fill color
            var solidFill = shapeProps.GetFirstChild<SolidFill>();
            // Only an sRGB solid fill is read. Scheme colours, gradients or no fill give null, and
            // ColorFromHex then returns light blue.
            var fillHex = solidFill?.RgbColorModelHex?.Val?.Value; // e.g. "FF0000"

            // outline
            var outline = shapeProps.GetFirstChild<DocumentFormat.OpenXml.Drawing.Outline>();
            var solidOutline = outline?.GetFirstChild<SolidFill>();
            var outlineHex = solidOutline?.RgbColorModelHex?.Val?.Value;

            var fillColor = ColorFromHex(fillHex, XColors.LightBlue);
            var strokeColor = ColorFromHex(outlineHex, XColors.Black);

            DrawBasicShape(shapePresetType, textLeft, currentY, width, height, gfx, fillColor, strokeColor);
            currentY += height + 6;
            return true;
        }

        // Draw by spt (VML)
        private static void DrawBySptOrFallback(
            string spt,
            double left,
            double top,
            double wPt,
            double hPt,
            XGraphics gfx,
            XColor fillColor,
            XColor strokeColor)
        {
            // A 1-point pen and a solid brush, used by whichever case below draws.
            var pen = new XPen(strokeColor, 1);
            var brush = new XSolidBrush(fillColor);

            // Unlisted codes and "" take the default branch, which draws the same rectangle as
            // code "1".
            switch (spt)
            {
                case "1":  // Rectangle
                    gfx.DrawRectangle(pen, brush, left, top, wPt, hPt);
                    break;
                case "3":  // Ellipse
                    gfx.DrawEllipse(pen, brush, left, top, wPt, hPt);
                    break;
                case "4":  // Diamond
                    // With four sides, DrawPolygon puts the vertices at the top, right, bottom and
                    // left midpoints of the box, which forms the diamond.
                    DrawPolygon(4, left, top, wPt, hPt, gfx, pen, brush);
                    break;
                case "56": // Pentagon
                    DrawPolygon(5, left, top, wPt, hPt, gfx, pen, brush);
                    break;
                case "55": // Chevron
                    DrawChevron(left, top, wPt, hPt, gfx, pen, brush);
                    break;
                default:
                    gfx.DrawRectangle(pen, brush, left, top, wPt, hPt);
                    break;
            }
        }

        // Draw by preset name (DrawingML)
        private static void DrawBasicShape(
            string type,
            double left,
            double top,
            double wPt,
            double hPt,
            XGraphics gfx,
            XColor fillColor,
            XColor strokeColor)
        {
            var pen = new XPen(strokeColor, 1);
            var brush = new XSolidBrush(fillColor);
            var t = type.ToLower();

            // These tests check substrings in this order, and the first match wins. For example,
            // any name containing "rect", such as "roundrect", draws a plain rectangle.
            if (t.Contains("rect"))
            {
                gfx.DrawRectangle(pen, brush, left, top, wPt, hPt);
            }
            else if (t.Contains("ellipse") || t.Contains("oval") || t.Contains("circle"))
            {
                gfx.DrawEllipse(pen, brush, left, top, wPt, hPt);
            }
            else if (t.Contains("triangle"))
            {
                // For an 80 by 80 box at the origin, the vertices are (40, 0), (74.6, 60) and
                // (5.4, 60). The base therefore sits 20 pt above the bottom of the box.
                DrawPolygon(3, left, top, wPt, hPt, gfx, pen, brush);
            }
            else if (t.Contains("hexagon"))
            {
                DrawPolygon(6, left, top, wPt, hPt, gfx, pen, brush);
            }
            else if (t.Contains("heptagon"))
            {
                DrawPolygon(7, left, top, wPt, hPt, gfx, pen, brush);
            }
            else if (t.Contains("octagon"))
            {
                DrawPolygon(8, left, top, wPt, hPt, gfx, pen, brush);
            }
            else if (t.Contains("star"))
            {
                DrawPolygon(5, left, top, wPt, hPt, gfx, pen, brush);
            }
            else
            {
                // fallback => rectangle
                gfx.DrawRectangle(pen, brush, left, top, wPt, hPt);
            }
        }

        /// <summary>
        /// Places the vertices evenly on the ellipse inscribed in the box. The first vertex is at
        /// top centre, and the rest follow clockwise on the page because the XGraphics y axis grows
        /// downward.
        /// </summary>
        private static void DrawPolygon(
            int sides,
            double left,
            double top,
            double wPt,
            double hPt,
            XGraphics gfx,
            XPen pen,
            XBrush brush)
        {
            double cx = left + wPt / 2.0;
            double cy = top + hPt / 2.0;
            XPoint[] pts = new XPoint[sides];

            for (int i = 0; i < sides; i++)
            {
                // Example: 4 sides in an 80 by 80 box at the origin gives cx = cy = 40 and the
                // points (40, 0), (80, 40), (40, 80) and (0, 40).
                double angle = 2 * Math.PI * i / sides - Math.PI / 2; // start from top
                pts[i] = new XPoint(
                    cx + (wPt / 2.0) * Math.Cos(angle),
                    cy + (hPt / 2.0) * Math.Sin(angle)
                );
            }
            // All polygons built here are convex, so winding fill covers the same area that
            // alternate fill would.
            gfx.DrawPolygon(pen, brush, pts, XFillMode.Winding);
        }

        /// <summary>
        /// Right-pointing block arrow. The shaft covers the middle third of the height and reaches
        /// 70% of the width; the head spans the full height, with its tip at the midpoint of the
        /// right edge. For a 100 by 60 box at the origin, the shaft runs from y 20 to y 40 up to x
        /// 70, and the tip is at (100, 30).
        /// </summary>
        private static void DrawArrow(
            double left,
            double top,
            double wPt,
            double hPt,
            XGraphics gfx,
            XPen pen,
            XBrush brush)
        {
            // minimal arrow polygon
            XPoint[] pts = new XPoint[]
            {
                new XPoint(left,        top+hPt/3),
                new XPoint(left+wPt*0.7,top+hPt/3),
                new XPoint(left+wPt*0.7,top),
                new XPoint(left+wPt,    top+hPt/2),
                new XPoint(left+wPt*0.7,top+hPt),
                new XPoint(left+wPt*0.7,top+hPt*2/3),
                new XPoint(left,        top+hPt*2/3)
            };
            gfx.DrawPolygon(pen, brush, pts, XFillMode.Winding);
        }

        /// <summary>
        /// Six-point outline with flat top and bottom edges running to 70% of the width, a tip at
        /// the midpoint of the right edge, and a notch 30% in from the left. For a 100 by 60 box at
        /// the origin, the tip is at (100, 30) and the notch at (30, 30).
        /// </summary>
        private static void DrawChevron(
            double left,
            double top,
            double wPt,
            double hPt,
            XGraphics gfx,
            XPen pen,
            XBrush brush)
        {
            // minimal chevron shape
            XPoint[] pts = new XPoint[]
            {
                new XPoint(left,            top),
                new XPoint(left+wPt*0.7,    top),
                new XPoint(left+wPt,        top+hPt/2),
                new XPoint(left+wPt*0.7,    top+hPt),
                new XPoint(left,            top+hPt),
                new XPoint(left+wPt*0.3,    top+hPt/2)
            };
            gfx.DrawPolygon(pen, brush, pts, XFillMode.Winding);
        }

        // Theme color map (theme name -> hex)
        private static string MapThemeColor(string themeName)
        {
            // Expects a lower-cased name. Anything not in the list, including a colour name or a
            // theme name with a tint suffix, is returned unchanged for ColorFromHex to resolve.
            switch (themeName)
            {
                case "accent1": return "#FFFF00";
                case "accent2": return "#00B0F0";
                case "accent3": return "#92D050";
                case "accent4": return "#FFC000";
                case "accent5": return "#FF0000";
                case "accent6": return "#7030A0";
                default: return themeName;
            }
        }

        // hex -> XColor
        private static XColor ColorFromHex(string hex, XColor fallback)
        {
            try
            {
                if (string.IsNullOrEmpty(hex))
                    return fallback;

                string cleaned = hex.Trim();

                // The input is already trimmed, so any space found separates a trailing part. For
                // example, "red [10]" becomes "red".
                int space = cleaned.IndexOf(' ');
                if (space > 0)
                    cleaned = cleaned.Substring(0, space);

                if (cleaned.StartsWith("#") ||
                    cleaned.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
                {
                    // When FromHtml throws on text it cannot parse, the outer catch returns the
                    // fallback. Alpha is copied as parsed.
                    var netColor = ColorTranslator.FromHtml(cleaned);
                    return XColor.FromArgb(netColor.A, netColor.R, netColor.G, netColor.B);
                }
                else
                {
                    // FromName never throws; an unknown name gives a colour that is not known
                    // (though still marked as named), so bare hex such as "FF0000" is then retried
                    // with a leading '#'.
                    var systemColor = System.Drawing.Color.FromName(cleaned);
                    if (systemColor.IsKnownColor)
                    {
                        return XColor.FromArgb(systemColor.A, systemColor.R, systemColor.G, systemColor.B);
                    }
                    else
                    {
                        try
                        {
                            var fallbackHtmlColor = ColorTranslator.FromHtml("#" + cleaned);
                            return XColor.FromArgb(fallbackHtmlColor.A, fallbackHtmlColor.R, fallbackHtmlColor.G, fallbackHtmlColor.B);
                        }
                        catch
                        {
                            return fallback;
                        }
                    }
                }
            }
            catch
            {
                return fallback;
            }
        }
    }
}
