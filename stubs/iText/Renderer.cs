// Stand-in for iText (not served here): the text renderer that src/Documents/KernedParagraph.cs
// derives from. It turns a Text into glyphs of its font; Render.cs draws them with their advances.
using iText.IO.Font.Otf;
using iText.Kernel.Font;
using iText.Layout.Element;
using iText.Layout.Properties;

namespace iText.Layout.Renderer
{
    public interface IRenderer
    {
        IRenderer GetNextRenderer();
    }

    public abstract class AbstractRenderer : IRenderer
    {
        protected internal IPropertyContainer modelElement = null!;

        /// <summary>The element's font, or the one it inherits (Helvetica if none is set).</summary>
        public PdfFont GetPropertyAsFont(int property) =>
            (PdfFont?)Render.Inherited((INode)modelElement, property) ?? Render.DefaultFont;

        public T1 GetProperty<T1>(int property, T1 defaultValue)
        {
            var value = Render.Inherited((INode)modelElement, property);
            return value == null ? defaultValue : (T1)value;
        }

        public abstract IRenderer GetNextRenderer();
    }

    public class TextRenderer : AbstractRenderer
    {
        protected internal GlyphLine text = new([]);
        protected internal string? strToBeConverted;
        protected internal bool otfFeaturesApplied;
        internal PdfFont? Font;

        public TextRenderer(Text textElement)
        {
            modelElement = textElement;
            strToBeConverted = textElement.GetText();
        }

        public override IRenderer GetNextRenderer() => new TextRenderer((Text)modelElement);

        /// <summary>Converts the pending text to glyphs of the element's font.</summary>
        public virtual void ApplyOtf()
        {
            var font = GetPropertyAsFont(Property.FONT);
            if (strToBeConverted != null)
            {
                SetProcessedGlyphLineAndFont(
                    TextPreprocessingUtil.ReplaceSpecialWhitespaceGlyphs(font.CreateGlyphLine(strToBeConverted), font), font);
            }
            otfFeaturesApplied = true;
        }

        protected internal virtual void SetProcessedGlyphLineAndFont(GlyphLine gl, PdfFont font)
        {
            text = gl;
            Font = font;
            otfFeaturesApplied = false;
            strToBeConverted = null;
        }
    }

    public static class TextPreprocessingUtil
    {
        /// <summary>En space, em space, thin space and tab become spaces.</summary>
        public static GlyphLine ReplaceSpecialWhitespaceGlyphs(GlyphLine line, PdfFont font)
        {
            var space = font.CreateGlyphLine(" ").Get(0);
            for (int i = 0; i < line.Size(); i++)
            {
                if (line.Get(i).GetUnicode() is '\u2002' or '\u2003' or '\u2009' or '\t')
                    line.Set(i, space);
            }
            return line;
        }
    }
}
