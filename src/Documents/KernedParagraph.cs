/*
 * A paragraph whose text is set with pair kerning from the font. Each Text added gets a
 * KerningTextRenderer, which turns the text into glyphs. It then widens or narrows the advance
 * after each glyph by the font's kerning value for the next one. This is done once per renderer.
 */
using System;
using iText.Kernel.Font;
using iText.IO.Font.Otf;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Layout.Renderer;

namespace Elwig.Documents;

public class KernedParagraph : Paragraph
{
	public KernedParagraph(float fontSize)
	{
		SetFontKerning(FontKerning.YES);
		// Line height equals the font size, so lines stack with no extra gap.
		SetFixedLeading(fontSize);
		SetFontSize(fontSize);
	}

	public KernedParagraph(string text, float fontSize) : base(text)
	{
		SetFontKerning(FontKerning.YES);
		SetFixedLeading(fontSize);
		SetFontSize(fontSize);
	}

	public KernedParagraph(Text text, float fontSize) : base(text)
	{
		SetFontKerning(FontKerning.YES);
		SetFixedLeading(fontSize);
		SetFontSize(fontSize);
	}

	public override KernedParagraph Add(ILeafElement element)
	{
		if (element is Text text)
		{
			text.SetFontKerning(FontKerning.YES);
			// Only Text children are kerned; other leaf elements are added unchanged.
			text.SetNextRenderer(new KerningTextRenderer(text));
		}

		base.Add(element);
		return this;
	}

	public override Paragraph Add(IBlockElement element)
	{
		base.Add(element);
		return this;
	}

	public class KerningTextRenderer : TextRenderer
	{
		public KerningTextRenderer(Text textElement) : base(textElement) { }

		/// <summary>
		/// Any further renderer iText creates for this text stays a kerning renderer.
		/// </summary>
		public override IRenderer GetNextRenderer()
		{
			return new KerningTextRenderer((Text) modelElement);
		}

		public override void ApplyOtf()
		{
			PdfFont font;
			try
			{
				font = GetPropertyAsFont(Property.FONT);
			}
			catch (InvalidCastException)
			{
				// If the font property is not a PdfFont, no glyphs or kerning are applied.
				return;
			}

			if (strToBeConverted != null)
			{
				SetProcessedGlyphLineAndFont(
					TextPreprocessingUtil.ReplaceSpecialWhitespaceGlyphs(
						font.CreateGlyphLine(strToBeConverted), font), font);
			}

			// Skips kerning if it was already applied or the glyph range is empty.
			if (otfFeaturesApplied || text.GetStart() >= text.GetEnd()) return;

			if (GetProperty<FontKerning?>(Property.FONT_KERNING, FontKerning.NO) == FontKerning.YES)
			{
				ApplyKerning(font.GetFontProgram(), text);
			}

			otfFeaturesApplied = true;
		}

		private static void ApplyKerning(iText.IO.Font.FontProgram font, GlyphLine text)
		{
			for (int i = 1; i < text.Size(); i++)
			{
				int k = font.GetKerning(text.Get(i - 1), text.Get(i));
				if (k != 0)
				{
					// Replaces the left glyph with a copy whose x advance is k, which moves the
					// next glyph by k.
					text.Set(i - 1, new Glyph(text.Get(i - 1), 0, 0, k, 0, 0));
				}
			}
		}
	}
}
