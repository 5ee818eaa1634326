using iText.IO.Font.Constants;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Kernel.Utils;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Elwig.Helpers.Printing;

/// <summary>
/// Fonts of the documents, and what is done with a finished PDF file: show, print, merge.
/// </summary>
public static class Pdf
{
    public record FontSet(PdfFont Normal, PdfFont Bold, PdfFont Italic, PdfFont BoldItalic);

    private static FontSet? _fonts;
    public static FontSet Fonts => _fonts ??= new(
        PdfFontFactory.CreateFont(StandardFonts.HELVETICA),
        PdfFontFactory.CreateFont(StandardFonts.HELVETICA_BOLD),
        PdfFontFactory.CreateFont(StandardFonts.HELVETICA_OBLIQUE),
        PdfFontFactory.CreateFont(StandardFonts.HELVETICA_BOLDOBLIQUE));

    /// <summary>Loads the fonts ahead, so that the first document does not wait for them.</summary>
    public static void Init()
    {
        _ = Fonts;
    }

    /// <summary>Ends the viewers started for generated files (so that their files can be deleted).</summary>
    public static void Cleanup()
    {
        foreach (var p in Viewers)
        {
            try { if (!p.HasExited) p.CloseMainWindow(); } catch { }
            p.Dispose();
        }
        Viewers.Clear();
    }

    private static readonly List<Process> Viewers = [];

    /// <summary>Opens the file in the system's PDF viewer.</summary>
    public static void Show(string path)
    {
        var p = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        if (p != null) lock (Viewers) Viewers.Add(p);
    }

    /// <summary>
    /// Prints the file through the system's PDF program, once per copy. Double-sided printing
    /// is the printer's setting (documents to be printed so are padded to even pages).
    /// </summary>
    public static async Task Print(string path, int copies)
    {
        for (int i = 0; i < copies; i++)
        {
            using var p = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print", CreateNoWindow = true });
            if (p != null) await p.WaitForExitAsync();
        }
    }

    /// <summary>
    /// Writes the pages of the given files one after another into a new file; with padToEven
    /// each file with an odd number of pages is followed by a blank page. Returns the number of pages.
    /// </summary>
    public static int Merge(string path, IEnumerable<string> files, bool padToEven)
    {
        using var pdf = new PdfDocument(new PdfWriter(path));
        var merger = new PdfMerger(pdf);
        int pages = 0;
        foreach (var file in files)
        {
            using var src = new PdfDocument(new PdfReader(file));
            int n = src.GetNumberOfPages();
            merger.Merge(src, 1, n);
            pages += n;
            if (padToEven && n % 2 == 1)
            {
                pdf.AddNewPage();
                pages++;
            }
        }
        merger.Close();
        return pages;
    }
}
