// Stand-in for iText (not served here): PDF document, pages, canvas, fonts, geometry and colours,
// written from the callers in src/Documents; the work is handed on to iTextSharp.LGPLv2.Core.
using iText.IO.Font;
using iText.IO.Font.Otf;
using T4 = iTextSharp.text;
using P4 = iTextSharp.text.pdf;

namespace iText.Kernel.Geom
{
    public class Rectangle(float x, float y, float width, float height)
    {
        public float GetX() => x;
        public float GetY() => y;
        public float GetWidth() => width;
        public float GetHeight() => height;
        public float GetLeft() => x;
        public float GetBottom() => y;
        public float GetRight() => x + width;
        public float GetTop() => y + height;
    }

    public class PageSize(float width, float height) : Rectangle(0, 0, width, height)
    {
        public static readonly PageSize A4 = new(595f, 842f);
    }
}

namespace iText.Kernel.Colors
{
    public abstract class Color
    {
        internal abstract T4.BaseColor ToBase();
    }

    public class DeviceRgb(int r, int g, int b) : Color
    {
        internal override T4.BaseColor ToBase() => new(r, g, b);
    }
}

namespace iText.Kernel.Font
{
    public class PdfFont
    {
        internal readonly P4.BaseFont Font;

        internal PdfFont(P4.BaseFont font)
        {
            Font = font;
        }

        /// <summary>One glyph per character, with the font's width of it in 1/1000 em.</summary>
        public GlyphLine CreateGlyphLine(string content) =>
            new(content.Select(c => new Glyph(c, Font.GetWidth(c))).ToList());

        public FontProgram GetFontProgram() => new StandardFontProgram(Font);
    }

    public static class PdfFontFactory
    {
        /// <summary>One of the standard PDF fonts (StandardFonts), in WinAnsi encoding.</summary>
        public static PdfFont CreateFont(string fontProgram) =>
            new(P4.BaseFont.CreateFont(fontProgram, P4.BaseFont.CP1252, P4.BaseFont.NOT_EMBEDDED));
    }
}

namespace iText.Kernel.Pdf
{
    using iText.Kernel.Events;
    using iText.Kernel.Geom;

    public class PdfWriter(string filename)
    {
        internal readonly string Filename = filename;
    }

    public class PdfReader(string filename)
    {
        internal readonly string Filename = filename;
    }

    public class PdfStream
    {
        internal readonly P4.PdfContentByte Content;
        internal PdfStream(P4.PdfContentByte content) { Content = content; }
    }

    public class PdfResources
    {
    }

    public class PdfPage
    {
        internal readonly PdfDocument Document;
        internal readonly int Number;

        internal PdfPage(PdfDocument document, int number)
        {
            Document = document;
            Number = number;
        }

        public Rectangle GetPageSize() => Document.GetPageSizeOf(Number);

        /// <summary>A content stream drawn beneath what is (or will be) on the page.</summary>
        public PdfStream NewContentStreamBefore() => new(Document.Writer!.DirectContentUnder);

        public PdfResources GetResources() => new();
    }

    /// <summary>
    /// A PDF being written (through a layout Document or a PdfMerger) or read (page count and sizes).
    /// </summary>
    public class PdfDocument : IDisposable
    {
        private readonly string? writePath;
        private readonly P4.PdfReader? reader;
        private readonly List<(string Type, IEventHandler Handler)> handlers = [];
        internal T4.Document? Doc;
        internal P4.PdfWriter? Writer;
        internal P4.PdfCopy? Copy;
        internal PageSize DefaultPageSize = PageSize.A4;
        internal bool HasContent;
        internal float[] Margins = [36, 36, 36, 36];
        private bool closed;

        public PdfDocument(PdfWriter writer)
        {
            writePath = writer.Filename;
        }

        public PdfDocument(PdfReader reader)
        {
            this.reader = new P4.PdfReader(reader.Filename);
        }

        internal P4.PdfReader? Reader => reader;

        public void AddEventHandler(string type, IEventHandler handler) => handlers.Add((type, handler));

        /// <summary>Starts writing with the given page size and margins (top, right, bottom, left).</summary>
        internal void Open(PageSize size, float[] margins)
        {
            if (Doc != null) return;
            DefaultPageSize = size;
            Doc = new T4.Document(new T4.Rectangle(size.GetWidth(), size.GetHeight()),
                margins[3], margins[1], margins[0], margins[2]);
            Writer = P4.PdfWriter.GetInstance(Doc, new FileStream(writePath!, FileMode.Create));
            Writer.PageEvent = new PageEvents(this);
            Doc.Open();
        }

        internal void OpenCopy()
        {
            if (Doc != null) return;
            Doc = new T4.Document();
            Copy = new P4.PdfCopy(Doc, new FileStream(writePath!, FileMode.Create));
            Doc.Open();
        }

        /// <summary>
        /// Starts a new page (the first one when nothing is on the document yet) and marks it used,
        /// so that it is written even if it stays empty.
        /// </summary>
        public PdfPage AddNewPage()
        {
            if (Copy != null)
            {
                Copy.AddPage(new T4.Rectangle(DefaultPageSize.GetWidth(), DefaultPageSize.GetHeight()), 0);
                return new PdfPage(this, Copy.PageNumber);
            }
            Open(DefaultPageSize, Margins);
            // NewPage ends a page only if something is on it; otherwise the empty page is taken.
            Doc!.NewPage();
            Writer!.PageEmpty = false;
            HasContent = true;
            return new PdfPage(this, Writer.PageNumber);
        }

        public int GetNumberOfPages() => reader?.NumberOfPages ?? Writer?.PageNumber ?? 0;

        public PdfPage GetPage(int pageNum) => new(this, pageNum);

        public int GetPageNumber(PdfPage page) => page.Number;

        internal Rectangle GetPageSizeOf(int number)
        {
            if (reader == null) return DefaultPageSize;
            var r = reader.GetPageSizeWithRotation(number);
            return new Rectangle(r.Left, r.Bottom, r.Width, r.Height);
        }

        public void Close()
        {
            if (closed) return;
            closed = true;
            if (Doc != null)
            {
                // A PDF needs a page: an empty document gets a blank one.
                if (Writer != null && !HasContent) Writer.PageEmpty = false;
                Doc.Close();
            }
            reader?.Close();
        }

        public void Dispose() => Close();

        private sealed class PageEvents(PdfDocument pdf) : P4.PdfPageEventHelper
        {
            public override void OnEndPage(P4.PdfWriter writer, T4.Document document)
            {
                foreach (var (type, handler) in pdf.handlers.Where(h => h.Type == PdfDocumentEvent.END_PAGE))
                    handler.HandleEvent(new PdfDocumentEvent(type, pdf, new PdfPage(pdf, writer.PageNumber)));
            }
        }
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    public class PdfCanvas
    {
        internal readonly P4.PdfContentByte Content;

        public PdfCanvas(PdfStream contentStream, PdfResources resources, PdfDocument document)
        {
            Content = contentStream.Content;
        }

        /// <summary>A canvas over the page's content.</summary>
        public PdfCanvas(PdfPage page)
        {
            Content = page.Document.Writer!.DirectContent;
        }
    }
}

namespace iText.Kernel.Events
{
    using iText.Kernel.Pdf;

    public abstract class Event(string type)
    {
        public string GetEventType() => type;
    }

    public class PdfDocumentEvent : Event
    {
        public const string END_PAGE = "EndPdfPage";

        private readonly PdfDocument document;
        private readonly PdfPage page;

        internal PdfDocumentEvent(string type, PdfDocument document, PdfPage page) : base(type)
        {
            this.document = document;
            this.page = page;
        }

        public PdfDocument GetDocument() => document;
        public PdfPage GetPage() => page;
    }

    public interface IEventHandler
    {
        void HandleEvent(Event @event);
    }
}

namespace iText.Kernel.Utils
{
    using iText.Kernel.Pdf;

    /// <summary>Copies pages of other PDFs into a new one.</summary>
    public class PdfMerger(PdfDocument destination)
    {
        public PdfMerger Merge(PdfDocument from, int fromPage, int toPage)
        {
            destination.OpenCopy();
            for (int i = fromPage; i <= toPage; i++)
                destination.Copy!.AddPage(destination.Copy.GetImportedPage(from.Reader!, i));
            destination.Copy!.FreeReader(from.Reader!);
            return this;
        }

        public void Close() => destination.Close();
    }
}
