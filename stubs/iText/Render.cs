// Stand-in for iText (not served here): lays the collected elements out by turning them into
// iTextSharp.LGPLv2.Core paragraphs and tables, which do the line breaking, table layout, header
// rows on every page and page breaks.
using iText.Kernel.Font;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Layout.Renderer;
using T4 = iTextSharp.text;
using P4 = iTextSharp.text.pdf;

namespace iText.Layout
{
    internal static class Render
    {
        internal static readonly PdfFont DefaultFont = PdfFontFactory.CreateFont(IO.Font.Constants.StandardFonts.HELVETICA);
        private const float DefaultFontSize = 12;

        /// <summary>
        /// Only these four properties fall back to ancestors in this stub; iText inherits more,
        /// among them the font colour, which nothing here reads.
        /// </summary>
        private static readonly HashSet<int> InheritedProperties =
            [Property.FONT, Property.FONT_SIZE, Property.FONT_KERNING, Property.TEXT_ALIGNMENT];

        /// <summary>The element's own value of a property or, for inherited ones, that of the nearest ancestor.</summary>
        internal static object? Inherited(INode? node, int property)
        {
            for (; node != null; node = InheritedProperties.Contains(property) ? node.Parent : null)
            {
                if (node.Properties.TryGetValue(property, out var v) && v != null) return v;
            }
            return null;
        }

        private static float Get(INode node, int property, float defaultValue) =>
            node.Properties.TryGetValue(property, out var v) && v is float f ? f : defaultValue;

        internal static T4.IElement Block(IBlockElement element) => element switch
        {
            Paragraph p => Paragraph(p),
            Table t => Table(t),
            Cell c => Table(new Table(1).AddCell(c)),
            _ => throw new NotSupportedException(element.GetType().Name),
        };

        private static int Alignment(INode node) => (TextAlignment?)Inherited(node, Property.TEXT_ALIGNMENT) switch
        {
            TextAlignment.CENTER => T4.Element.ALIGN_CENTER,
            TextAlignment.RIGHT => T4.Element.ALIGN_RIGHT,
            TextAlignment.JUSTIFIED => T4.Element.ALIGN_JUSTIFIED,
            _ => T4.Element.ALIGN_LEFT,
        };

        private static T4.Paragraph Paragraph(Paragraph p)
        {
            var node = (INode)p;
            var size = (float?)Inherited(node, Property.FONT_SIZE) ?? DefaultFontSize;
            var para = new T4.Paragraph { Alignment = Alignment(node) };
            // Without a set leading, lines here are 1.2 times the font size apart, whereas an
            // iText Paragraph defaults to 1.35 times.
            if (node.Properties.TryGetValue(Property.LEADING, out var l) && l is float leading)
                para.SetLeading(leading, 0);
            else
                para.SetLeading(0, 1.2f);
            // Margins default to 0 in this stub, whereas an iText Paragraph has top and bottom
            // margins of 4 points by default.
            para.SpacingBefore = Get(node, Property.MARGIN_TOP, 0);
            para.SpacingAfter = Get(node, Property.MARGIN_BOTTOM, 0);
            para.IndentationLeft = Get(node, Property.MARGIN_LEFT, 0);
            para.IndentationRight = Get(node, Property.MARGIN_RIGHT, 0);
            foreach (var child in p.Children)
            {
                if (child is Text text)
                {
                    foreach (var chunk in Chunks(text)) para.Add(chunk);
                }
                else if (child is IBlockElement block)
                {
                    para.Add(Block(block));
                }
            }
            if (p.Children.Count == 0)
                para.Add(new T4.Chunk(" ", new T4.Font(DefaultFont.Font, size)));
            return para;
        }

        /// <summary>
        /// The text's glyphs as chunks. A glyph with an x-advance (kerning) is a chunk of its own,
        /// scaled horizontally by that advance, so the next glyph moves by it.
        /// </summary>
        private static IEnumerable<T4.Chunk> Chunks(Text text)
        {
            var renderer = text.NextRenderer as TextRenderer ?? new TextRenderer(text);
            renderer.ApplyOtf();
            var pdfFont = renderer.Font ?? renderer.GetPropertyAsFont(Property.FONT);
            var size = (float?)Inherited((INode)text, Property.FONT_SIZE) ?? DefaultFontSize;
            var font = new T4.Font(pdfFont.Font, size);
            var line = renderer.text;
            var run = new System.Text.StringBuilder();
            for (int i = line.GetStart(); i < line.GetEnd(); i++)
            {
                var g = line.Get(i);
                if (g.GetXAdvance() == 0 || g.GetWidth() == 0)
                {
                    run.Append((char)g.GetUnicode());
                    continue;
                }
                if (run.Length > 0) yield return new T4.Chunk(run.ToString(), font);
                run.Clear();
                // The kerned glyph is stretched horizontally to fill its advance, so its outline
                // widens; iText keeps the glyph's shape and only shifts the next glyph by the
                // advance.
                yield return new T4.Chunk(((char)g.GetUnicode()).ToString(), font)
                    .SetHorizontalScaling((g.GetWidth() + g.GetXAdvance()) / (float)g.GetWidth());
            }
            if (run.Length > 0) yield return new T4.Chunk(run.ToString(), font);
        }

        private static P4.PdfPTable Table(Table t)
        {
            var node = (INode)t;
            var table = new P4.PdfPTable(t.Widths.Length) { HorizontalAlignment = T4.Element.ALIGN_LEFT };
            if (node.Properties.TryGetValue(Property.WIDTH, out var w) && w is UnitValue { Percent: true } width)
            {
                table.WidthPercentage = width.Value;
                table.SetWidths(t.Widths);
            }
            else if (t.PointWidths)
            {
                table.SetTotalWidth(t.Widths);
                table.LockedWidth = true;
            }
            else
            {
                table.WidthPercentage = 100;
            }
            table.KeepTogether = node.Properties.TryGetValue(Property.KEEP_TOGETHER, out var k) && k is true;
            table.SpacingBefore = Get(node, Property.MARGIN_TOP, 0);
            table.SpacingAfter = Get(node, Property.MARGIN_BOTTOM, 0);
            foreach (var c in t.HeaderCells) table.AddCell(Cell(c));
            table.HeaderRows = t.HeaderCells.Count > 0 ? table.Size : 0;
            foreach (var c in t.Cells) table.AddCell(Cell(c));
            if (node.Properties.TryGetValue(Property.BORDER, out var b) && b is Border border)
                table.TableEvent = new OuterBorder(border.Width);
            return table;
        }

        private static Border? Side(INode node, int side)
        {
            if (node.Properties.TryGetValue(side, out var s)) return (Border?)s;
            if (node.Properties.TryGetValue(Property.BORDER, out var b)) return (Border?)b;
            return new SolidBorder(0.5f);
        }

        private static P4.PdfPCell Cell(Cell c)
        {
            var node = (INode)c;
            var cell = new P4.PdfPCell
            {
                Rowspan = c.Rowspan,
                Colspan = c.Colspan,
                UseAscender = true,
                UseDescender = true,
                UseVariableBorders = true,
                PaddingTop = Get(node, Property.PADDING_TOP, 2),
                PaddingRight = Get(node, Property.PADDING_RIGHT, 2),
                PaddingBottom = Get(node, Property.PADDING_BOTTOM, 2),
                PaddingLeft = Get(node, Property.PADDING_LEFT, 2),
                BorderWidthTop = Side(node, Property.BORDER_TOP)?.Width ?? 0,
                BorderWidthRight = Side(node, Property.BORDER_RIGHT)?.Width ?? 0,
                BorderWidthBottom = Side(node, Property.BORDER_BOTTOM)?.Width ?? 0,
                BorderWidthLeft = Side(node, Property.BORDER_LEFT)?.Width ?? 0,
                VerticalAlignment = (VerticalAlignment?)Inherited(node, Property.VERTICAL_ALIGNMENT) switch
                {
                    VerticalAlignment.MIDDLE => T4.Element.ALIGN_MIDDLE,
                    VerticalAlignment.BOTTOM => T4.Element.ALIGN_BOTTOM,
                    _ => T4.Element.ALIGN_TOP,
                },
            };
            if (node.Properties.TryGetValue(Property.HEIGHT, out var h) && h is float height)
                cell.MinimumHeight = height;
            if (node.Properties.TryGetValue(Property.BACKGROUND, out var bg) && bg is Kernel.Colors.Color color)
                cell.BackgroundColor = color.ToBase();
            foreach (var child in c.Children) cell.AddElement(Block(child));
            return cell;
        }

        /// <summary>Lays an element out between left and right, from y down to bottom; returns the y below it.</summary>
        internal static float Flow(P4.PdfContentByte content, IBlockElement element, float left, float right, float y, float bottom)
        {
            var ct = new P4.ColumnText(content) { UseAscender = true };
            ct.SetSimpleColumn(left, bottom, right, y);
            ct.AddElement(Block(element));
            ct.Go();
            return ct.YLine;
        }

        /// <summary>
        /// Draws an element at its fixed position. With a height, it fills the box from the given
        /// bottom upwards (aligned in it as set); without one, its bottom edge is at the given
        /// bottom, or, aligned to the bottom, it grows downward from there.
        /// </summary>
        internal static void Fixed(P4.PdfContentByte content, IBlockElement element)
        {
            var node = (INode)element;
            var pos = (float[])node.Properties[Property.POSITION]!;
            float left = pos[0], bottom = pos[1], right = pos[0] + pos[2];
            var valign = (VerticalAlignment?)Inherited(node, Property.VERTICAL_ALIGNMENT);
            var measure = new P4.ColumnText(content) { UseAscender = true };
            measure.SetSimpleColumn(left, -100000, right, 0);
            measure.AddElement(Block(element));
            measure.Go(true);
            var contentHeight = -measure.YLine;
            float top;
            if (node.Properties.TryGetValue(Property.HEIGHT, out var h) && h is float height)
            {
                top = valign switch
                {
                    VerticalAlignment.BOTTOM => bottom + contentHeight,
                    VerticalAlignment.MIDDLE => bottom + (height + contentHeight) / 2,
                    _ => bottom + height,
                };
            }
            else
            {
                top = valign == VerticalAlignment.BOTTOM ? bottom : bottom + contentHeight;
            }
            Flow(content, element, left, right, top, top - contentHeight - 1);
        }

        private sealed class OuterBorder(float width) : P4.IPdfPTableEvent
        {
            public void TableLayout(P4.PdfPTable table, float[][] widths, float[] heights, int headerRows, int rowStart, P4.PdfContentByte[] canvases)
            {
                var cb = canvases[P4.PdfPTable.LINECANVAS];
                var w = widths[0];
                cb.SetLineWidth(width);
                cb.Rectangle(w[0], heights[^1], w[^1] - w[0], heights[0] - heights[^1]);
                cb.Stroke();
            }
        }
    }
}
