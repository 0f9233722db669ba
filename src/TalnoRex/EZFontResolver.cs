/*
 * A PDFsharp font resolver that serves the fonts installed on this machine. Each family is matched
 * through the system's font matching, so a family that isn't installed (such as "MICR") gets the
 * closest installed face, and bold or italic is simulated when the matched face lacks it.
 * SystemFontResolver installs it as PDFsharp's global resolver.
 */
using System;
using System.Collections.Concurrent;
using PdfSharp.Fonts;
using SkiaSharp;

namespace TalnoRex
{
    public class EZFontResolver : IFontResolver
    {
        public static EZFontResolver Get { get; } = new EZFontResolver();

        private readonly ConcurrentDictionary<string, byte[]> _fontData = new ConcurrentDictionary<string, byte[]>();

        private EZFontResolver() { }

        /// <summary>
        /// The face name is "family|weight|slant" of the installed face that matched, which
        /// GetFont turns back into that face's bytes.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var requested = new SKFontStyle(isBold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal, isItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            using var typeface = SKTypeface.FromFamilyName(familyName, requested);
            if (typeface == null)
            {
                return null;
            }

            var faceName = $"{typeface.FamilyName}|{typeface.FontWeight}|{(int)typeface.FontSlant}";
            bool simulateBold = isBold && typeface.FontWeight < (int)SKFontStyleWeight.SemiBold;
            bool simulateItalic = isItalic && typeface.FontSlant == SKFontStyleSlant.Upright;
            return new FontResolverInfo(faceName, simulateBold, simulateItalic);
        }

        public byte[]? GetFont(string faceName)
        {
            return _fontData.GetOrAdd(faceName, name =>
            {
                var parts = name.Split('|');
                var style = new SKFontStyle(int.Parse(parts[1]), (int)SKFontStyleWidth.Normal, (SKFontStyleSlant)int.Parse(parts[2]));
                using var typeface = SKTypeface.FromFamilyName(parts[0], style);
                using var stream = typeface.OpenStream(out _);
                using var data = SKData.Create(stream);
                return data.ToArray();
            });
        }
    }

    public static class SystemFontResolver
    {
        public static void CreateFontResolver()
        {
            GlobalFontSettings.FontResolver = EZFontResolver.Get;
        }
    }
}
