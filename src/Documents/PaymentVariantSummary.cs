/*
 * Prints the summary of one payment variant: Initialize loads the variant and its ready summary
 * rows, RenderBody writes a heading with the season year and the variant name, then
 * NewSummaryTable builds the table. A test variant makes the document a preview and adds
 * "(vorläufig)" to the subtitle. Each row names variety, attribute and cultivation, quality level
 * and gradation, followed by three pairs of weight and price range (unbound, bound without
 * attribute, bound) and the amount. The last row sums the weights of each pair and the amounts.
 */
using Elwig.Helpers;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using iText.Layout.Properties;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace Elwig.Documents;

/// <summary>
/// Summary of a payment variant: per variety, attribute, cultivation, quality level and
/// gradation the weight and the range of prices paid, unbound, bound without attribute and bound,
/// and the amount.
/// </summary>
public class PaymentVariantSummary : Document
{
    /// <summary>
    /// Hides the base Name, so title and heading use this text.
    /// </summary>
    public static new string Name => "Auszahlungsvariante";

    public PaymentVar Variant;
    public PaymentVariantSummaryData Data;

    public PaymentVariantSummary(PaymentVar v, PaymentVariantSummaryData data) : base($"{Name} {v.Name}")
    {
        Variant = v;
        Data = data;
        // Test variants are provisional, so the document is marked as a preview.
        IsPreview = v.TestVariant;
    }

    /// <summary>Loads the variant and its rows through the given context, or a new one.</summary>
    public static async Task<PaymentVariantSummary> Initialize(int year, int avnr, AppDbContext? ctx = null)
    {
        // Remembers whether this method created the context, so only its own context is disposed
        // and a caller's stays open.
        var own = ctx == null;
        ctx ??= new AppDbContext();
        try
        {
            // SingleAsync throws when no variant, or more than one, has this year and number.
            var v = await ctx.PaymentVariants.Include(v => v.Season).SingleAsync(v => v.Year == year && v.AvNr == avnr);
            // Awaited inside try, so the rows are read before an own context is disposed in
            // finally.
            return new(v, await PaymentVariantSummaryData.ForPaymentVariant(v, ctx.PaymentVariantSummaryRows));
        }
        finally
        {
            if (own) ctx.Dispose();
        }
    }

    protected override void RenderBody(iText.Layout.Document doc, PdfDocument pdf)
    {
        base.RenderBody(doc, pdf);
        doc.Add(new KernedParagraph($"{Name} Lese {Variant.Year}", 24).SetTextAlignment(TextAlignment.CENTER).SetFont(BF).SetMarginsMM(0, 0, 2, 0));
        doc.Add(new KernedParagraph(Variant.Name + (Variant.TestVariant ? " (vorläufig)" : ""), 14).SetTextAlignment(TextAlignment.CENTER).SetFont(BF).SetMarginsMM(0, 0, 5, 0));
        doc.Add(NewSummaryTable());
    }

    /// <summary>
    /// A null min gives an empty cell; min equal to max gives one value with four decimals, e.g.
    /// 0.5 as 0.5000 (decimal sign per culture); otherwise both values joined by a dash.
    /// </summary>
    private static string Prices(decimal? min, decimal? max) =>
        min == null ? "" : min == max ? $"{min:N4}" : $"{min:N4}–{max:N4}";

    protected Table NewSummaryTable()
    {
        // Ten columns adding up to 165 mm: name, quality level, gradation, three pairs of kg and
        // €/kg, and the amount.
        var t = new Table(ColsMM(38, 21, 8, 13, 15, 13, 15, 13, 15, 14), true)
            .SetWidth(UnitValue.CreatePercentValue(100))
            .SetFixedLayout()
            .SetBorderCollapse(BorderCollapsePropertyValue.COLLAPSE);
        // First header row: the three leading cells span two rows, each delivery kind spans its kg
        // and price columns, and "Gesamt" stands over the € column; 3 + 3 × 2 + 1 = 10 columns.
        t.AddHeaderCell(NewTh("Sorte", 8, 2, 1, true))
            .AddHeaderCell(NewTh("Qualitätsstufe", 8, 2, 1, true))
            .AddHeaderCell(NewTh("[°Oe]", 8, 2))
            .AddHeaderCell(NewTh("ungebunden", 8, 1, 2))
            .AddHeaderCell(NewTh("attributlos geb.", 8, 1, 2))
            .AddHeaderCell(NewTh("gebunden", 8, 1, 2))
            .AddHeaderCell(NewTh("Gesamt", 8));
        // Second header row: a kg and a price cell under each of the three kinds, then the € cell.
        foreach (var _ in Enumerable.Range(0, 3))
            t.AddHeaderCell(NewTh("[kg]", 8)).AddHeaderCell(NewTh("[€/kg]", 8));
        t.AddHeaderCell(NewTh("[€]", 8));

        var rows = Data.Rows.ToList();
        foreach (var r in rows)
        {
            // Only the parts that are not null, joined by " / ".
            var name = string.Join(" / ", new[] { r.Variety, r.Attribute, r.Cultivation }.Where(n => n != null));
            t.AddCell(NewTd(name, 8))
                .AddCell(NewTd(r.QualityLevel, 8))
                .AddCell(NewTd($"{r.Oe:N0}", 8, 1, 1, true));
            // Same order as the header; a weight of 0 prints as an empty cell, and the price range
            // is set at 7 pt.
            foreach (var (kg, min, max) in new[] { r.UnCtrd, r.LowCtrd, r.Ctrd })
                t.AddCell(NewTd(kg == 0 ? "" : $"{kg:N0}", 8, 1, 1, false, true)).AddCell(NewTd(Prices(min, max), 7, 1, 1, false, true));
            t.AddCell(NewTd($"{r.Amount:N2}", 8, 1, 1, false, true));
        }
        // Each weight sum spans its kg and price columns, so prices get no total; Item1 is the
        // weight, and 3 + 2 + 2 + 2 + 1 = 10 columns.
        t.AddCell(NewTd("Gesamt:", 9, 1, 3, false, false, true, false, true))
            .AddCell(NewTd($"{rows.Sum(r => r.UnCtrd.Item1):N0}", 8, 1, 2, false, true, true, false, true))
            .AddCell(NewTd($"{rows.Sum(r => r.LowCtrd.Item1):N0}", 8, 1, 2, false, true, true, false, true))
            .AddCell(NewTd($"{rows.Sum(r => r.Ctrd.Item1):N0}", 8, 1, 2, false, true, true, false, true))
            .AddCell(NewTd($"{rows.Sum(r => r.Amount):N2}", 8, 1, 1, false, true, true, false, true));
        return t;
    }
}
