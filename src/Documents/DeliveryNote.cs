/*
 * Builds the body of the delivery note for one delivery. Initialize loads the delivery with
 * member, branch and every part's variety, attribute, cultivation, quality and modifiers; LoadData
 * then fetches the member's season weights per variety only when the client's statistics mode
 * needs them. RenderBody lists the parts ordered by position with a total, adds the client's text,
 * and then, by ModeDeliveryNoteStats, the business shares, the season total and the weight per
 * variety.
 */
using Elwig.Helpers;
using Elwig.Models.Entities;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using iText.Layout.Properties;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Elwig.Documents;

/// <summary>
/// Delivery note ("Lieferschein") handed to the member at the scale: the delivery's parts with
/// variety, quality, gradation and weight, the client's text, and, as the client sets it
/// (ModeDeliveryNoteStats), the member's business shares and season so far.
/// </summary>
public class DeliveryNote : BusinessDocument
{
    public static new string Name => "Lieferschein";

    public Delivery Delivery;

    /// <summary>Weight delivered in the season per variety (for the statistics block).</summary>
    public Dictionary<string, int>? SeasonWeights;

    /// <summary>
    /// Passes no address and useMemberAddress true, so the note goes to the member's own address
    /// even if a billing address exists; the date is the delivery's.
    /// </summary>
    public DeliveryNote(Delivery d) : base($"{Name} {d.LsNr}", d.Member, null, true)
    {
        Delivery = d;
        Date = d.Date;
    }

    /// <summary>Loads the delivery with its parts, member and branch.</summary>
    public static async Task<DeliveryNote> Initialize(int year, int did)
    {
        using var ctx = new AppDbContext();
        // The member's billing address is not included, as the recipient is always the member's
        // own address; SingleAsync throws unless exactly one delivery matches year and number.
        var d = await ctx.Deliveries
            .Include(d => d.Member.PostalDest.AtPlz!.Ort)
            .Include(d => d.Branch)
            .Include(d => d.Parts).ThenInclude(p => p.Variety)
            .Include(d => d.Parts).ThenInclude(p => p.Attribute)
            .Include(d => d.Parts).ThenInclude(p => p.Cultivation)
            .Include(d => d.Parts).ThenInclude(p => p.Quality)
            .Include(d => d.Parts).ThenInclude(p => p.PartModifiers).ThenInclude(m => m.Modifier)
            .SingleAsync(d => d.Year == year && d.DId == did);
        return new(d);
    }

    protected override async Task LoadData(AppDbContext ctx)
    {
        // Modes below 2 show no season figures, so no query is made; weights already set are kept.
        if (Client.ModeDeliveryNoteStats < 2 || SeasonWeights != null) return;
        // Sums all of the member's parts of the delivery year, including this delivery's own
        // parts, grouped by variety id.
        SeasonWeights = await ctx.DeliveryParts
            .Where(p => p.Year == Delivery.Year && p.Delivery.MgNr == Delivery.MgNr)
            .GroupBy(p => p.SortId)
            .ToDictionaryAsync(g => g.Key, g => g.Sum(p => p.Weight));
    }

    protected override void RenderBody(iText.Layout.Document doc, PdfDocument pdf)
    {
        base.RenderBody(doc, pdf);
        var d = Delivery;
        doc.Add(new KernedParagraph($"{Name} Nr. {d.LsNr}", 18).SetFont(BF).SetMarginsMM(0, 0, 2, 0));
        doc.Add(new KernedParagraph($"Mitglied {Member.MgNr}: {Member.AdministrativeName} – {d.Date:dd.MM.yyyy} {d.Time:HH:mm} – {d.Branch.Name}", 10)
            .SetMarginsMM(0, 0, 4, 0));

        // Parts are printed by position number regardless of their order in the loaded collection.
        var parts = d.Parts.OrderBy(p => p.DPNr).ToList();
        var t = new Table(ColsMM(8, 45, 40, 30, 12, 12, 18), true)
            .SetWidth(UnitValue.CreatePercentValue(100))
            .SetFixedLayout()
            .SetBorderCollapse(BorderCollapsePropertyValue.COLLAPSE);
        t.AddHeaderCell(NewTh("Pos.", 8))
            .AddHeaderCell(NewTh("Sorte / Attribut / Bewirt.", 8, 1, 1, true))
            .AddHeaderCell(NewTh("Zu-/Abschläge", 8, 1, 1, true))
            .AddHeaderCell(NewTh("Qualitätsstufe", 8, 1, 1, true))
            .AddHeaderCell(NewTh("[°Oe]", 8))
            .AddHeaderCell(NewTh("[°KMW]", 8))
            .AddHeaderCell(NewTh("Menge [kg]", 8));
        foreach (var p in parts)
        {
            var name = string.Join(" / ", new[] { p.Variety.Name, p.Attribute?.Name, p.Cultivation?.Name }.Where(n => n != null));
            t.AddCell(NewTd($"{p.DPNr}", 10, 1, 1, true))
                .AddCell(NewTd(name, 10))
                .AddCell(NewTd(string.Join(", ", p.PartModifiers.Select(m => m.Modifier.Name)), 8))
                .AddCell(NewTd(p.Quality.Name, 10))
                .AddCell(NewTd($"{p.Oe:N0}", 10, 1, 1, true))
                .AddCell(NewTd($"{p.Kmw:N1}", 10, 1, 1, true))
                .AddCell(NewTd($"{p.Weight:N0}" + (p.IsNetWeight ? " (netto)" : ""), 10, 1, 1, false, true));
        }
        // The label spans the first six of the seven columns, leaving the weight column for the
        // sum.
        t.AddCell(NewTd("Gesamt:", 10, 1, 6, false, false, true, false, true))
            .AddCell(NewTd($"{parts.Sum(p => p.Weight):N0}", 10, 1, 1, false, true, true, false, true));
        doc.Add(t);

        if (Client.TextDeliveryNote is { } text)
            doc.Add(new KernedParagraph(text, 10).SetMarginsMM(6, 0, 0, 0));

        // The modes build on each other: 1 adds the business shares, 2 also the season total, 3
        // also one line per variety; mode 2 thus prints shares and total but no per-variety lines.
        var mode = Client.ModeDeliveryNoteStats;
        if (mode >= 1)
        {
            // Clients with HasRedWhite show red and white shares separately, all others a single
            // count.
            var shares = Client.HasRedWhite ? $"{Member.SharesRed:N0} rot, {Member.SharesWhite:N0} weiß" : $"{Member.Shares:N0}";
            doc.Add(new KernedParagraph($"Geschäftsanteile: {shares}", 10).SetMarginsMM(6, 0, 0, 0));
        }
        // When LoadData has not run, SeasonWeights is null and the season block is left out even
        // in mode 2 or 3.
        if (mode >= 2 && SeasonWeights != null)
        {
            doc.Add(new KernedParagraph($"Lese {d.Year} bisher: {SeasonWeights.Values.Sum():N0} kg", 10).SetFont(BF));
            if (mode >= 3)
            {
                // Variety lines are sorted by variety id.
                foreach (var (sortid, weight) in SeasonWeights.OrderBy(w => w.Key))
                    doc.Add(new KernedParagraph($"{sortid}: {weight:N0} kg", 9));
            }
        }
    }
}
