using Elwig.Helpers;
using Elwig.Helpers.Printing;
using iText.Kernel.Events;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Elwig.Documents;

/// <summary>
/// A PDF document of the program: Generate renders it into a temporary file, which is then shown,
/// printed, saved or attached to an e-mail. Pages are A4 with the client in the head of the first
/// page and the title and page number in the foot of every page.
/// </summary>
public abstract class Document : IDisposable
{
    public static string Name => "Dokument";

    public string Title { get; }

    /// <summary>
    /// Printed on both sides: the document is padded to an even number of pages, so that in a
    /// merged print job every document starts on a new sheet.
    /// </summary>
    public bool IsDoublePaged { get; set; }

    /// <summary>Only provisional ("vorläufig"): not to be printed or sent.</summary>
    public bool IsPreview { get; protected set; }

    /// <summary>Number of pages (printed sides).</summary>
    public int TotalPages { get; protected set; }

    /// <summary>Number of sheets.</summary>
    public int Pages => IsDoublePaged ? (TotalPages + 1) / 2 : TotalPages;

    protected PdfFont NF => Pdf.Fonts.Normal;
    protected PdfFont BF => Pdf.Fonts.Bold;
    protected PdfFont IF => Pdf.Fonts.Italic;
    protected PdfFont BI => Pdf.Fonts.BoldItalic;

    protected TempFile? PdfFile;

    public Document(string title)
    {
        Title = title;
    }

    /// <summary>
    /// Loads what the document shows (documents that bring all of it in their constructor load
    /// nothing), then renders it. Progress goes from 0 to 100.
    /// </summary>
    public virtual async Task Generate(AppDbContext ctx, CancellationToken? cancelToken = null, IProgress<double>? progress = null)
    {
        progress?.Report(0);
        await LoadData(ctx);
        cancelToken?.ThrowIfCancellationRequested();
        var file = new TempFile(TempDir, "pdf");
        await Task.Run(() => Render(file.FilePath!));
        PdfFile?.Dispose();
        PdfFile = file;
        progress?.Report(100);
    }

    protected virtual Task LoadData(AppDbContext ctx) => Task.CompletedTask;

    /// <summary>Writes the document to a PDF file.</summary>
    protected void Render(string path)
    {
        using var pdf = new PdfDocument(new PdfWriter(path));
        pdf.AddEventHandler(PdfDocumentEvent.END_PAGE, new PageFooter(this));
        var doc = new iText.Layout.Document(pdf, PageSize.A4);
        doc.SetMarginsMM(25, 20, 20, 25);
        RenderBody(doc, pdf);
        if (IsDoublePaged && pdf.GetNumberOfPages() % 2 == 1)
            pdf.AddNewPage();
        TotalPages = pdf.GetNumberOfPages();
        doc.Close();
    }

    /// <summary>The head of the first page: the client's name and address.</summary>
    protected virtual void RenderBody(iText.Layout.Document doc, PdfDocument pdf)
    {
        var c = Client;
        doc.Add(new KernedParagraph(c.NameFull, 12).SetFont(BF)
            .SetFixedPositionMM(25, 10, 165, PageSize.A4));
        doc.Add(new KernedParagraph($"{c.Address}, {c.Plz} {c.Ort}" +
                (c.PhoneNr != null ? $" · Tel. {c.PhoneNr}" : "") + (c.EmailAddress != null ? $" · {c.EmailAddress}" : ""), 8)
            .SetFixedPositionMM(25, 16, 165, PageSize.A4));
    }

    /// <summary>Column widths in points for widths given in millimetres.</summary>
    protected static float[] ColsMM(params double[] widths) =>
        widths.Select(w => (float)(w * 72 / 25.4)).ToArray();

    /// <summary>A header cell: bold, bottom-aligned, with a line beneath.</summary>
    protected Cell NewTh(string? text, float fontSize = 10, int rowspan = 1, int colspan = 1, bool left = false)
    {
        return NewCell(new KernedParagraph(text ?? "", fontSize).SetFont(BF)
                .SetTextAlignment(left ? TextAlignment.LEFT : TextAlignment.CENTER), rowspan, colspan)
            .SetVerticalAlignment(VerticalAlignment.BOTTOM)
            .SetBorderBottom(new SolidBorder(0.5f))
            .SetPaddingBottom(3);
    }

    /// <summary>A table cell; with borderTop a line above it (to set sums apart).</summary>
    protected Cell NewTd(string? text = null, float fontSize = 10, int rowspan = 1, int colspan = 1, bool center = false, bool right = false,
        bool bold = false, bool italic = false, bool borderTop = false)
    {
        var p = new KernedParagraph(text ?? "", fontSize)
            .SetTextAlignment(center ? TextAlignment.CENTER : right ? TextAlignment.RIGHT : TextAlignment.LEFT);
        if (bold || italic) p.SetFont(bold && italic ? BI : bold ? BF : IF);
        var cell = NewCell(p, rowspan, colspan);
        if (borderTop) cell.SetBorderTop(new SolidBorder(0.5f));
        return cell;
    }

    /// <summary>A cell without borders, with small paddings.</summary>
    protected Cell NewCell(Paragraph? p = null, int rowspan = 1, int colspan = 1)
    {
        var cell = new Cell(rowspan, colspan).SetBorder(Border.NO_BORDER).SetPaddings(1, 1, 1, 1);
        if (p != null) cell.Add(p);
        return cell;
    }

    public void SaveTo(string path)
    {
        File.Copy(GeneratedFile, path, true);
    }

    public void Show()
    {
        Pdf.Show(GeneratedFile);
    }

    public async Task Print(int copies = 1)
    {
        await Pdf.Print(GeneratedFile, copies);
    }

    public MimePart AsEmailAttachment(string filename)
    {
        return new MimePart("application", "pdf")
        {
            Content = new MimeContent(new MemoryStream(File.ReadAllBytes(GeneratedFile))),
            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
            ContentTransferEncoding = ContentEncoding.Base64,
            FileName = filename,
        };
    }

    protected string GeneratedFile => PdfFile?.FilePath ?? throw new InvalidOperationException("Dokument wurde noch nicht erzeugt");

    /// <summary>An existing PDF file as a document (e.g. a circular letter to be sent along).</summary>
    public static Document FromPdf(string path) => new PdfFileDocument(path);

    /// <summary>
    /// One document of many: generating it generates every part anew with its own settings (the
    /// parts keep their own output) and puts their pages one after another.
    /// </summary>
    public static Document Merge(IEnumerable<Document> docs) => new MergedDocument(docs.ToList());

    public virtual void Dispose()
    {
        PdfFile?.Dispose();
        PdfFile = null;
    }

    /// <summary>
    /// The client whose name heads the documents and whose texts they print; App.Client unless
    /// set (tests set their own).
    /// </summary>
    public static ClientParameters Client
    {
        get => _client ?? AppClient();
        set => _client = value;
    }
    private static ClientParameters? _client;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static ClientParameters AppClient() => App.Client;

    /// <summary>Folder of the generated PDF files; App.TempPath unless set.</summary>
    public static string TempDir
    {
        get => _tempDir ?? AppTempPath();
        set => _tempDir = value;
    }
    private static string? _tempDir;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string AppTempPath() => App.TempPath;

    /// <summary>Title and page number at the foot of every page.</summary>
    private sealed class PageFooter(Document document) : IEventHandler
    {
        public void HandleEvent(Event @event)
        {
            var e = (PdfDocumentEvent)@event;
            var page = e.GetPage();
            var size = page.GetPageSize();
            using var canvas = new Canvas(new PdfCanvas(page), size);
            canvas.Add(new KernedParagraph($"Seite {e.GetDocument().GetPageNumber(page)}", 8).SetFont(document.NF)
                .SetTextAlignment(TextAlignment.RIGHT).SetFixedPositionMM(25, 8, 165));
            canvas.Add(new KernedParagraph(document.Title, 8).SetFont(document.NF)
                .SetFixedPositionMM(25, 8, 130));
        }
    }

    private sealed class PdfFileDocument : Document
    {
        public readonly string Path;

        public PdfFileDocument(string path) : base(System.IO.Path.GetFileNameWithoutExtension(path))
        {
            Path = path;
        }

        public override async Task Generate(AppDbContext ctx, CancellationToken? cancelToken = null, IProgress<double>? progress = null)
        {
            var file = new TempFile(TempDir, "pdf");
            TotalPages = Pdf.Merge(file.FilePath!, [Path], IsDoublePaged);
            PdfFile?.Dispose();
            PdfFile = file;
            progress?.Report(100);
            await Task.CompletedTask;
        }
    }

    private sealed class MergedDocument : Document
    {
        private readonly List<Document> Parts;

        public MergedDocument(List<Document> parts) : base(string.Join(", ", parts.Select(p => p.Title).Distinct()))
        {
            Parts = parts;
        }

        public override async Task Generate(AppDbContext ctx, CancellationToken? cancelToken = null, IProgress<double>? progress = null)
        {
            var files = new List<TempFile>();
            try
            {
                foreach (var (part, i) in Parts.Select((p, i) => (p, i)))
                {
                    cancelToken?.ThrowIfCancellationRequested();
                    await part.LoadData(ctx);
                    var f = new TempFile(TempDir, "pdf");
                    files.Add(f);
                    if (part is PdfFileDocument pf)
                    {
                        Pdf.Merge(f.FilePath!, [pf.Path], part.IsDoublePaged);
                    }
                    else
                    {
                        await Task.Run(() => part.Render(f.FilePath!));
                    }
                    progress?.Report(100.0 * (i + 1) / Parts.Count);
                }
                var file = new TempFile(TempDir, "pdf");
                TotalPages = Pdf.Merge(file.FilePath!, files.Select(f => f.FilePath!), false);
                PdfFile?.Dispose();
                PdfFile = file;
            }
            finally
            {
                files.ForEach(f => f.Dispose());
            }
        }
    }
}
