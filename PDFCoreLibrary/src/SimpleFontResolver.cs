/*
 * Supplies PDFsharp with TrueType font bytes read from the operating system's fonts folder.
 * ResolveTypeface turns a family name plus bold and italic flags into a face name such as "Arial
 * Bold Italic". PDFsharp then passes that face name to GetFont, which lower-cases it, maps it to a
 * file name and reads the whole file.
 */
using PdfSharp.Fonts;
using System;
using System.IO;

namespace PDFCoreLibrary
{
    public class SimpleFontResolver : IFontResolver
    {
        /// <summary>
        /// Only the listed faces have their own files. Any other name, including "Times New Roman
        /// Bold" or "Courier New Italic", reads arial.ttf. A missing file throws
        /// FileNotFoundException with the full path.
        /// </summary>
        public byte[] GetFont(string faceName)
        {
            var fontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            string fileName;

            switch (faceName.ToLower())
            {
                case "arial":
                    fileName = "arial.ttf"; break;
                case "arial bold":
                    fileName = "arialbd.ttf"; break;
                case "arial italic":
                    fileName = "ariali.ttf"; break;
                case "arial bold italic":
                    fileName = "arialbi.ttf"; break;
                case "times new roman":
                    fileName = "times.ttf"; break;
                case "courier new":
                    fileName = "cour.ttf"; break;
                default:
                    fileName = "arial.ttf"; break;
            }

            var fontPath = Path.Combine(fontsFolder, fileName);
            if (File.Exists(fontPath))
            {
                return File.ReadAllBytes(fontPath);
            }
            else
            {
                throw new FileNotFoundException("Font file not found: " + fontPath);
            }
        }

        /// <summary>
        /// No file is checked here; the key is the only information passed on. A style therefore
        /// appears in the output only if GetFont maps the suffixed name to a styled file.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            string key = familyName;
            if (isBold && isItalic)
                key = familyName + " Bold Italic";
            else if (isBold)
                key = familyName + " Bold";
            else if (isItalic)
                key = familyName + " Italic";

            return new FontResolverInfo(key);
        }
    }
}
