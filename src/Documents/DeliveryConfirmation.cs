/*
 * Builds the body of a member's delivery confirmation for one season. Data is either passed in or
 * loaded by LoadData from the member's delivery parts of the year, and RenderBody needs it set.
 * Below the letter head come the heading, a table of every delivery part with gradation and weight
 * per bucket, a table of weight per variety (only when there are rows) and the client's text.
 */
using Elwig.Helpers;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using iText.Layout.Properties;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Elwig.Documents;

/// <summary>
/// Confirmation of a member's deliveries of one season: every delivery part with its weight
/// under area commitment ("Flächenbindung"), the weight per variety and in total, and the
/// client's text for it.
/// </summary>
public class DeliveryConfirmation : BusinessDocument
{
    public static new string Name => "Anlieferungsbestätigung";

    public int Year;
    /// <summary>
    /// Null until LoadData runs unless passed to the constructor; RenderBody dereferences it, so
    /// LoadData must come first when no data was given.
    /// </summary>
    public DeliveryConfirmationDeliveryData? Data;

    /// <summary>Without data, the member's deliveries of the year are loaded when the document is generated.</summary>
    public DeliveryConfirmation(int year, Member m, DateOnly? date = null, DeliveryConfirmationDeliveryData? data = null)
        : base($"{Name} {m.AdministrativeName} {year}", m)
    {
        Year = year;
        Data = data;
        // Without a date the base class's default of today stays.
        if (date != null) Date = date.Value;
    }

    protected override async Task LoadData(AppDbContext ctx)
    {
        // Keeps data passed to the constructor and queries only when none was given.
        Data ??= await DeliveryConfirmationDeliveryData.ForMember(ctx.DeliveryParts, Year, Member);
    }

    protected override void RenderBody(iText.Layout.Document doc, PdfDocument pdf)
    {
        base.RenderBody(doc, pdf);
        doc.Add(new KernedParagraph($"{Name} {Year}", 18).SetFont(BF).SetMarginsMM(0, 0, 2, 0));
        doc.Add(new KernedParagraph($"Mitglied {Member.MgNr}: {Member.AdministrativeName}", 10).SetMarginsMM(0, 0, 4, 0));
        // Materialised once and handed to both tables.
        var rows = Data!.Rows.ToList();
        doc.Add(NewDeliveryTable(rows));
        // With no deliveries only the empty delivery table and its total are printed.
        if (rows.Count > 0) doc.Add(NewVarietyTable(rows).SetMarginsMM(6, 0, 0, 0));
        if (Client.TextDeliveryConfirmation is { } text)
            doc.Add(new KernedParagraph(text, 10).SetMarginsMM(8, 0, 0, 0));
    }

    protected Table NewDeliveryTable(System.Collections.Generic.List<DeliveryConfirmationDeliveryRow> rows)
    {
        // Nine columns: the gradation header spans the °Oe and °KMW columns, and the second header
        // row holds those two units and [kg] under Menge.
        var t = new Table(ColsMM(22, 7, 30, 23, 24, 9, 10, 24, 16), true)
            .SetWidth(UnitValue.CreatePercentValue(100))
            .SetFixedLayout()
            .SetBorderCollapse(BorderCollapsePropertyValue.COLLAPSE);
        t.AddHeaderCell(NewTh("Lieferschein-Nr.", 8, 2, 1, true))
            .AddHeaderCell(NewTh("Pos.", 8, 2))
            .AddHeaderCell(NewTh("Sorte", 8, 2, 1, true))
            .AddHeaderCell(NewTh("Attribut / Zu-/Abschläge", 8, 2, 1, true))
            .AddHeaderCell(NewTh("Qualitätsstufe", 8, 2, 1, true))
            .AddHeaderCell(NewTh("Gradation", 8, 1, 2))
            .AddHeaderCell(NewTh("Flächenbindung", 8, 2))
            .AddHeaderCell(NewTh("Menge", 8))
            .AddHeaderCell(NewTh("[°Oe]", 8))
            .AddHeaderCell(NewTh("[°KMW]", 8))
            .AddHeaderCell(NewTh("[kg]", 8));
        foreach (var p in rows)
        {
            // The attribute column joins attribute and cultivation where present with all
            // modifiers, e.g. "A / M1" for attribute A, no cultivation and modifier M1.
            var attr = string.Join(" / ", new[] { p.Attribute, p.Cultivation }.Where(a => a != null).Concat(p.Modifiers));
            t.AddCell(NewTd(p.LsNr, 8))
                .AddCell(NewTd($"{p.DPNr}", 8, 1, 1, true))
                .AddCell(NewTd(p.Variety, 8))
                .AddCell(NewTd(attr, 7))
                .AddCell(NewTd(p.QualityLevel, 8, 1, 1, false, false, false, p.IsDepreciated))
                .AddCell(NewTd($"{p.Gradation.Oe:N0}", 8, 1, 1, true))
                .AddCell(NewTd($"{p.Gradation.Kmw:N1}", 8, 1, 1, true))
                .AddCell(NewTd(string.Join("\n", p.Buckets.Select(b => $"{b.BucketId}: {b.Weight:N0}")), 7, 1, 1, false, true))
                .AddCell(NewTd($"{p.Weight:N0}", 8, 1, 1, false, true));
        }
        // Deliveries are counted by distinct delivery note number and parts by row: three parts
        // from two notes print "Gesamt: 2 Lieferungen (3)".
        t.AddCell(NewTd($"Gesamt: {rows.Select(p => p.LsNr).Distinct().Count():N0} Lieferungen ({rows.Count:N0})", 9, 1, 8, false, false, true, false, true))
            .AddCell(NewTd($"{rows.Sum(p => p.Weight):N0}", 9, 1, 1, false, true, true, false, true));
        return t;
    }

    /// <summary>Weight per variety, split into what is under area commitment and what is not.</summary>
    protected Table NewVarietyTable(System.Collections.Generic.List<DeliveryConfirmationDeliveryRow> rows)
    {
        // No header-repeat flag is passed here, unlike the delivery table above.
        var t = new Table(ColsMM(50, 25, 25, 25))
            .SetFixedLayout()
            .SetBorderCollapse(BorderCollapsePropertyValue.COLLAPSE);
        t.AddHeaderCell(NewTh("Sorte", 8, 1, 1, true))
            .AddHeaderCell(NewTh("ungebunden [kg]", 8))
            .AddHeaderCell(NewTh("gebunden [kg]", 8))
            .AddHeaderCell(NewTh("Gesamt [kg]", 8));
        // One line per variety, in the order the variety first appears in the rows.
        foreach (var v in rows.GroupBy(p => p.Variety))
        {
            // Only the bucket "ungeb." counts as unbound; every other bucket counts as bound.
            // Parts with buckets ungeb.: 200 and B: 800 give 200 unbound and 800 bound.
            var unbound = v.Sum(p => p.Buckets.Where(b => b.BucketId == "ungeb.").Sum(b => b.Weight));
            var bound = v.Sum(p => p.Buckets.Where(b => b.BucketId != "ungeb.").Sum(b => b.Weight));
            t.AddCell(NewTd(v.Key, 9))
                .AddCell(NewTd($"{unbound:N0}", 9, 1, 1, false, true))
                .AddCell(NewTd($"{bound:N0}", 9, 1, 1, false, true))
                .AddCell(NewTd($"{v.Sum(p => p.Weight):N0}", 9, 1, 1, false, true));
        }
        return t;
    }
}
