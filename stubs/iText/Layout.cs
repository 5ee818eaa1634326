// Stand-in for iText (not served here): the layout elements and their properties, written from the
// callers in src/Documents. Elements only collect properties; Render.cs lays them out.
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Layout.Renderer;

namespace iText.Layout
{
    public interface IPropertyContainer
    {
        bool HasProperty(int property);
        T1? GetProperty<T1>(int property);
        void SetProperty(int property, object? value);
    }

    /// <summary>Properties of an element and the element it was added to (for inherited ones).</summary>
    internal interface INode
    {
        Dictionary<int, object?> Properties { get; }
        INode? Parent { get; set; }
    }

    public abstract class ElementPropertyContainer<T> : IPropertyContainer, INode where T : IPropertyContainer
    {
        private readonly Dictionary<int, object?> properties = [];
        Dictionary<int, object?> INode.Properties => properties;
        INode? INode.Parent { get; set; }

        public bool HasProperty(int property) => properties.ContainsKey(property);
        public T1? GetProperty<T1>(int property) => properties.TryGetValue(property, out var v) ? (T1?)v : default;
        public void SetProperty(int property, object? value) => properties[property] = value;

        internal T Set(int property, object? value)
        {
            properties[property] = value;
            return (T)(object)this;
        }

        public T SetFont(PdfFont font) => Set(Property.FONT, font);
        /// <summary>
        /// iText stores the font size as a UnitValue in points. This stub stores the bare float.
        /// </summary>
        public T SetFontSize(float fontSize) => Set(Property.FONT_SIZE, fontSize);
        public T SetFontKerning(FontKerning fontKerning) => Set(Property.FONT_KERNING, fontKerning);
        public T SetTextAlignment(TextAlignment? alignment) => Set(Property.TEXT_ALIGNMENT, alignment);
        public T SetBackgroundColor(Color? backgroundColor) => Set(Property.BACKGROUND, backgroundColor);
        public T SetBorder(Border? border) => Set(Property.BORDER, border);
        public T SetBorderTop(Border? border) => Set(Property.BORDER_TOP, border);
        public T SetBorderRight(Border? border) => Set(Property.BORDER_RIGHT, border);
        public T SetBorderBottom(Border? border) => Set(Property.BORDER_BOTTOM, border);
        public T SetBorderLeft(Border? border) => Set(Property.BORDER_LEFT, border);

        /// <summary>Places the element absolutely: left and bottom edge, width (points).</summary>
        public T SetFixedPosition(float left, float bottom, float width) =>
            Set(Property.POSITION, new float[] { left, bottom, width });
    }

    public abstract class RootElement<T> : ElementPropertyContainer<T>, IDisposable where T : IPropertyContainer
    {
        public abstract void Dispose();
    }

    /// <summary>Lays out block elements on the pages of a PdfDocument, page after page.</summary>
    public class Document : RootElement<Document>
    {
        private readonly PdfDocument pdf;
        private readonly Kernel.Geom.PageSize pageSize;
        private readonly float[] margins = [36, 36, 36, 36];

        public Document(PdfDocument pdfDoc) : this(pdfDoc, Kernel.Geom.PageSize.A4) { }

        public Document(PdfDocument pdfDoc, Kernel.Geom.PageSize pageSize)
        {
            pdf = pdfDoc;
            this.pageSize = pageSize;
            pdf.DefaultPageSize = pageSize;
            pdf.Margins = margins;
        }

        public Document Add(IBlockElement element)
        {
            ((INode)element).Parent = this;
            pdf.Open(pageSize, margins);
            pdf.HasContent = true;
            if (element is AreaBreak)
            {
                pdf.Doc!.NewPage();
            }
            else if (((INode)element).Properties.ContainsKey(Property.POSITION))
            {
                Render.Fixed(pdf.Writer!.DirectContent, element);
            }
            else
            {
                pdf.Doc!.Add(Render.Block(element));
            }
            return this;
        }

        public void SetTopMargin(float topMargin) => SetMargins(topMargin, margins[1], margins[2], margins[3]);
        public void SetRightMargin(float rightMargin) => SetMargins(margins[0], rightMargin, margins[2], margins[3]);
        public void SetBottomMargin(float bottomMargin) => SetMargins(margins[0], margins[1], bottomMargin, margins[3]);
        public void SetLeftMargin(float leftMargin) => SetMargins(margins[0], margins[1], margins[2], leftMargin);

        /// <summary>Takes effect for the pages started after it (and the first page, if not yet begun).</summary>
        public void SetMargins(float topMargin, float rightMargin, float bottomMargin, float leftMargin)
        {
            margins[0] = topMargin; margins[1] = rightMargin; margins[2] = bottomMargin; margins[3] = leftMargin;
            pdf.Doc?.SetMargins(leftMargin, rightMargin, topMargin, bottomMargin);
        }

        public float GetTopMargin() => margins[0];
        public float GetRightMargin() => margins[1];
        public float GetBottomMargin() => margins[2];
        public float GetLeftMargin() => margins[3];

        public void Close()
        {
            pdf.Open(pageSize, margins);
            pdf.Close();
        }

        public override void Dispose() => Close();
    }

    /// <summary>Lays out block elements on one area of a page canvas, from its top downwards.</summary>
    public class Canvas : RootElement<Canvas>
    {
        private readonly iTextSharp.text.pdf.PdfContentByte content;
        private readonly Kernel.Geom.Rectangle area;
        private float y;

        public Canvas(Kernel.Pdf.Canvas.PdfCanvas pdfCanvas, Kernel.Geom.Rectangle rootArea)
        {
            content = pdfCanvas.Content;
            area = rootArea;
            y = rootArea.GetTop();
        }

        public Canvas Add(IBlockElement element)
        {
            ((INode)element).Parent = this;
            if (((INode)element).Properties.ContainsKey(Property.POSITION))
            {
                Render.Fixed(content, element);
            }
            else
            {
                y = Render.Flow(content, element, area.GetLeft(), area.GetRight(), y, area.GetBottom());
            }
            return this;
        }

        /// <summary>
        /// Does nothing in this stub. In iText, closing a Canvas closes its root renderer, which
        /// lays out and flushes what is still pending. Here each Add has already drawn its element.
        /// </summary>
        public void Close() { }

        public override void Dispose() => Close();
    }
}

namespace iText.Layout.Element
{
    public interface IElement : IPropertyContainer { }
    public interface ILeafElement : IElement { }
    public interface IBlockElement : IElement { }

    public abstract class AbstractElement<T> : ElementPropertyContainer<T>, IElement where T : IElement
    {
        internal IRenderer? NextRenderer;

        public void SetNextRenderer(IRenderer renderer) => NextRenderer = renderer;
    }

    public abstract class BlockElement<T> : AbstractElement<T>, IBlockElement where T : IElement
    {
        public T SetWidth(UnitValue width) => Set(Property.WIDTH, width);
        /// <summary>
        /// iText stores the height as a UnitValue in points. This stub stores the bare float, so
        /// reading HEIGHT as a UnitValue gives null here.
        /// </summary>
        public T SetHeight(float height) => Set(Property.HEIGHT, height);
        public T SetVerticalAlignment(VerticalAlignment? verticalAlignment) => Set(Property.VERTICAL_ALIGNMENT, verticalAlignment);
        public T SetKeepTogether(bool keepTogether) => Set(Property.KEEP_TOGETHER, keepTogether);

        public T SetPadding(float padding) => SetPaddings(padding, padding, padding, padding);
        /// <summary>
        /// iText stores paddings and the margins below as UnitValue point values. This stub stores
        /// bare floats under the same property keys.
        /// </summary>
        public T SetPaddingTop(float value) => Set(Property.PADDING_TOP, value);
        public T SetPaddingRight(float value) => Set(Property.PADDING_RIGHT, value);
        public T SetPaddingBottom(float value) => Set(Property.PADDING_BOTTOM, value);
        public T SetPaddingLeft(float value) => Set(Property.PADDING_LEFT, value);
        public T SetPaddings(float paddingTop, float paddingRight, float paddingBottom, float paddingLeft)
        {
            SetPaddingTop(paddingTop); SetPaddingRight(paddingRight); SetPaddingBottom(paddingBottom);
            return SetPaddingLeft(paddingLeft);
        }

        public T SetMarginTop(float value) => Set(Property.MARGIN_TOP, value);
        public T SetMarginRight(float value) => Set(Property.MARGIN_RIGHT, value);
        public T SetMarginBottom(float value) => Set(Property.MARGIN_BOTTOM, value);
        public T SetMarginLeft(float value) => Set(Property.MARGIN_LEFT, value);
        public T SetMargins(float marginTop, float marginRight, float marginBottom, float marginLeft)
        {
            SetMarginTop(marginTop); SetMarginRight(marginRight); SetMarginBottom(marginBottom);
            return SetMarginLeft(marginLeft);
        }
    }

    public class Text : AbstractElement<Text>, ILeafElement
    {
        private readonly string text;

        public Text(string text)
        {
            this.text = text;
        }

        public string GetText() => text;
    }

    public class Paragraph : BlockElement<Paragraph>
    {
        internal readonly List<IElement> Children = [];

        public Paragraph() { }

        public Paragraph(string text) : this(new Text(text)) { }

        /// <summary>The text is taken as it is (not through Add).</summary>
        public Paragraph(Text text)
        {
            Append(text);
        }

        private void Append(IElement element)
        {
            ((INode)element).Parent = this;
            Children.Add(element);
        }

        public virtual Paragraph Add(ILeafElement element)
        {
            Append(element);
            return this;
        }

        public virtual Paragraph Add(IBlockElement element)
        {
            Append(element);
            return this;
        }

        /// <summary>Distance from one baseline to the next, in points.</summary>
        public Paragraph SetFixedLeading(float leading) => Set(Property.LEADING, leading);
    }

    public class Cell : BlockElement<Cell>
    {
        internal readonly List<IBlockElement> Children = [];
        internal readonly int Rowspan, Colspan;

        public Cell() : this(1, 1) { }

        public Cell(int rowspan, int colspan)
        {
            Rowspan = rowspan;
            Colspan = colspan;
        }

        public Cell Add(IBlockElement element)
        {
            ((INode)element).Parent = this;
            Children.Add(element);
            return this;
        }
    }

    public class Table : BlockElement<Table>
    {
        internal readonly float[] Widths;
        internal readonly bool PointWidths;
        internal readonly List<Cell> HeaderCells = [], Cells = [];

        /// <summary>Columns of the given widths in points.</summary>
        public Table(float[] pointColumnWidths) : this(pointColumnWidths, false) { }

        /// <summary>The large-table flag is a hint only: the table is laid out when it is added.</summary>
        public Table(float[] pointColumnWidths, bool largeTable)
        {
            Widths = pointColumnWidths;
            PointWidths = true;
        }

        /// <summary>Columns of equal width.</summary>
        public Table(int numColumns)
        {
            Widths = Enumerable.Repeat(1f, numColumns).ToArray();
        }

        /// <summary>
        /// Returns the table unchanged in this stub. In iText it sets the table layout property to
        /// fixed, which lays columns out by the given widths rather than by content.
        /// </summary>
        public Table SetFixedLayout() => this;
        public Table SetBorderCollapse(BorderCollapsePropertyValue collapsePropertyValue) => Set(Property.BORDER_COLLAPSE, collapsePropertyValue);

        /// <summary>Header cells are repeated at the top of every page the table runs on.</summary>
        public Table AddHeaderCell(Cell headerCell)
        {
            ((INode)headerCell).Parent = this;
            HeaderCells.Add(headerCell);
            return this;
        }

        public Table AddCell(Cell cell)
        {
            ((INode)cell).Parent = this;
            Cells.Add(cell);
            return this;
        }
    }

    /// <summary>Ends the page: what is added after it starts on a new one.</summary>
    public class AreaBreak : AbstractElement<AreaBreak>, IBlockElement
    {
    }
}

namespace iText.Layout.Borders
{
    public abstract class Border
    {
        public static readonly Border? NO_BORDER = null;

        internal readonly float Width;

        protected Border(float width)
        {
            Width = width;
        }
    }

    public class SolidBorder(float width) : Border(width)
    {
    }
}

namespace iText.Layout.Properties
{
    public enum TextAlignment { LEFT, RIGHT, CENTER, JUSTIFIED }
    public enum VerticalAlignment { TOP, MIDDLE, BOTTOM }
    public enum BorderCollapsePropertyValue { COLLAPSE, SEPARATE }
    public enum FontKerning { YES, NO }

    public class UnitValue
    {
        internal readonly bool Percent;
        internal readonly float Value;

        private UnitValue(bool percent, float value)
        {
            Percent = percent;
            Value = value;
        }

        public static UnitValue CreatePercentValue(float value) => new(true, value);
        public static UnitValue CreatePointValue(float value) => new(false, value);
    }

    public static class Property
    {
        public const int FONT = 20;
        public const int FONT_KERNING = 22;
        public const int FONT_SIZE = 24;
        public const int TEXT_ALIGNMENT = 70;
        public const int BACKGROUND = 6;
        public const int BORDER = 9;
        public const int BORDER_BOTTOM = 10;
        public const int BORDER_LEFT = 11;
        public const int BORDER_RIGHT = 12;
        public const int BORDER_TOP = 13;
        public const int BORDER_COLLAPSE = 114;
        public const int HEIGHT = 27;
        public const int KEEP_TOGETHER = 32;
        public const int LEADING = 33;
        public const int MARGIN_BOTTOM = 43;
        public const int MARGIN_LEFT = 44;
        public const int MARGIN_RIGHT = 45;
        public const int MARGIN_TOP = 46;
        public const int PADDING_BOTTOM = 47;
        public const int PADDING_LEFT = 48;
        public const int PADDING_RIGHT = 49;
        public const int PADDING_TOP = 50;
        public const int POSITION = 52;
        public const int VERTICAL_ALIGNMENT = 75;
        public const int WIDTH = 77;
    }
}

namespace iText.Layout.Layout
{
    /// <summary>Present because the documents import the namespace; no member is called.</summary>
    public class LayoutResult
    {
    }
}
