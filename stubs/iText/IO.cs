// Stand-in for iText (not served here): font program, glyphs and font names, written from the
// callers in src/Documents. Fonts are the standard PDF fonts of iTextSharp.LGPLv2.Core.
using iText.Kernel.Font;

namespace iText.IO.Font.Constants
{
    /// <summary>Names of the standard PDF fonts (no font file needed).</summary>
    public static class StandardFonts
    {
        public const string HELVETICA = "Helvetica";
        public const string HELVETICA_BOLD = "Helvetica-Bold";
        public const string HELVETICA_OBLIQUE = "Helvetica-Oblique";
        public const string HELVETICA_BOLDOBLIQUE = "Helvetica-BoldOblique";
    }
}

namespace iText.IO.Image
{
    /// <summary>Present because the documents import the namespace; no member is called.</summary>
    public static class ImageDataFactory
    {
    }
}

namespace iText.IO.Font
{
    using iText.IO.Font.Otf;

    public abstract class FontProgram
    {
        /// <summary>Kerning of a glyph pair in 1/1000 em, 0 when the font has none.</summary>
        public abstract int GetKerning(Glyph first, Glyph second);
    }

    internal sealed class StandardFontProgram(iTextSharp.text.pdf.BaseFont font) : FontProgram
    {
        public override int GetKerning(Glyph first, Glyph second) =>
            font.GetKerning(first.GetUnicode(), second.GetUnicode());
    }
}

namespace iText.IO.Font.Otf
{
    public class Glyph
    {
        internal readonly int unicode;
        internal readonly int width;
        internal readonly int xAdvance;

        internal Glyph(int unicode, int width)
        {
            this.unicode = unicode;
            this.width = width;
        }

        /// <summary>Copy of a glyph with the given offsets in place of its own.</summary>
        public Glyph(Glyph glyph, int xPlacement, int yPlacement, int xAdvance, int yAdvance, int anchorDelta)
        {
            unicode = glyph.unicode;
            width = glyph.width;
            this.xAdvance = xAdvance;
        }

        public int GetUnicode() => unicode;
        public int GetWidth() => width;
        public int GetXAdvance() => xAdvance;
    }

    public class GlyphLine
    {
        private readonly List<Glyph> glyphs;

        internal GlyphLine(List<Glyph> glyphs)
        {
            this.glyphs = glyphs;
        }

        public int Size() => glyphs.Count;
        public Glyph Get(int index) => glyphs[index];
        public int GetStart() => 0;
        public int GetEnd() => glyphs.Count;

        public Glyph Set(int index, Glyph glyph)
        {
            var old = glyphs[index];
            glyphs[index] = glyph;
            return old;
        }
    }
}
