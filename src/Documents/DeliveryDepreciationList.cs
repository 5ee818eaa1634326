/*
 * Renders a PDF table of delivery rows grouped by member. Each member gets a summary row with the
 * number of parts, the aggregated gradation and the total weight, followed by that member's own
 * rows. The constructor copies the rows into a list, RenderBody adds a centred title and the
 * filter text, and NewJournalTable then builds the table. After the rows come per-branch
 * subtotals, written only when more than one branch occurs, and a final grand-total row. Every
 * summary gradation converts the aggregated KMW of its rows to °Oe rather than averaging each
 * row's °Oe.
 */
using Elwig.Helpers;
using Elwig.Models.Dtos;
using iText.IO.Font.Constants;
using iText.IO.Image;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Layout;
using iText.Layout.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elwig.Documents;

public class DeliveryDepreciationList : Document
{
    /// <summary>
    /// Hides the base Name; it is used in the document title passed to the base constructor and as
    /// the heading printed on the page.
    /// </summary>
    public static new string Name => "Abwertungsliste";

    public string Filter;
    public List<DeliveryJournalRow> Deliveries;

    /// <summary>
    /// The rows are materialized once with ToList, so the table and every later grouping work on
    /// the same list; the title joins Name and filter with a space.
    /// </summary>
    public DeliveryDepreciationList(string filter, IEnumerable<DeliveryJournalRow> deliveries) : base($"{Name} {filter}")
    {
        Filter = filter;
        Deliveries = deliveries.ToList();
    }

    public DeliveryDepreciationList(string filter, DeliveryJournalData data) : this(filter, data.Rows)
    {
    }

    protected override void RenderBody(iText.Layout.Document doc, PdfDocument pdf)
    {
        // The base rendering runs first, so the heading and table are added after whatever it puts
        // into the document.
        base.RenderBody(doc, pdf);

        doc.Add(
            new KernedParagraph(Name, 24)
                .SetTextAlignment(TextAlignment.CENTER)
                .SetFont(BF)
                .SetMarginsMM(0, 0, 2, 0));
        doc.Add(
            new KernedParagraph(Filter, 14)
                .SetTextAlignment(TextAlignment.CENTER)
                .SetFont(BF)
                .SetMarginsMM(0, 0, 5, 0));
        doc.Add(NewJournalTable(Deliveries));
    }

    protected Table NewJournalTable(List<DeliveryJournalRow> deliveries)
    {
        // Ten fixed column widths in millimetres (165 mm in all) are stretched to the full width;
        // the second constructor argument is iText's largeTable flag.
        Table t = new Table(ColsMM(25, 6, 20, 12, 38, 18, 12, 10, 10, 14), true)
            .SetWidth(UnitValue.CreatePercentValue(100))
            .SetFixedLayout()
            .SetBorderCollapse(BorderCollapsePropertyValue.COLLAPSE);

        t.AddHeaderCell(NewTh("Lieferschein-Nr.", 8, 2, 1, true))
            .AddHeaderCell(NewTh("Pos.", 8, 2).SetPaddingRight(0))
            .AddHeaderCell(NewTh("Datum", 8, 2))
            .AddHeaderCell(NewTh("Zeit", 8, 2))
            .AddHeaderCell(NewTh("Sorte", 8, 2, 1, true))
            .AddHeaderCell(NewTh("Attr./Bewirt.", 8, 2, 2, true))
            .AddHeaderCell(NewTh("Gradation", 8, 1, 2))
            .AddHeaderCell(NewTh("Menge", 8))
            .AddHeaderCell(NewTh("[°Oe]", 8))
            .AddHeaderCell(NewTh("[°KMW]", 8).SetPaddingLeft(0).SetPaddingRight(0))
            .AddHeaderCell(NewTh("[kg]", 8));

        // Holds the previous row's member number and starts at null, so the first row always opens
        // a group.
        int? currMg = null;
        foreach (var p in deliveries)
        {
            // A group header is written whenever the member number differs from the previous
            // row's. Its figures come from all matching rows in the whole list, so rows are
            // expected to arrive ordered by member. If a member's rows are split, for example
            // members 5, 7, 5, a second header with the same full totals appears before the later
            // rows.
            if (currMg != p.MgNr)
            {
                // True for every group except the first; it is passed as the last NewTd argument
                // of that group's header cells.
                var prev = currMg != null;
                var parts = deliveries.Where(d => d.MgNr == p.MgNr).ToList();
                var partsKmw = parts.AggregateDeliveryPartsKmw();
                var partsOe = partsKmw.KmwToOe();
                t = t
                    .AddCell(NewTd($"{p.MgNr}, {p.AdministrativeName}", 10, 1, 5, false, false, false, false, prev).SetFont(BI))
                    .AddCell(NewTd($"Teil-Lfrg.:", 10, 1, 1, false, false, true, false, prev))
                    .AddCell(NewTd($"{parts.Count:N0}", 10, 1, 1, false, true, true, false, prev))
                    .AddCell(NewTd($"{partsOe:N0}", 10, 1, 1, true, false, true, false, prev))
                    .AddCell(NewTd($"{partsKmw:N1}", 10, 1, 1, true, false, true, false, prev));
                // Total weight of all of this member's rows, for example 1200 kg and 800 kg print
                // as 2000 formatted with N0.
                t.AddCell(NewTd($"{parts.Sum(o => o.Weight):N0}", 10, 1, 1, false, true, true, false, prev));
            }
            // The combined attribute column inserts " / " only when both attribute and cultivation
            // are present, so a null side leaves just the other value, or an empty cell when both
            // are null.
            t = t
                .AddCell(NewTd(p.LsNr))
                .AddCell(NewTd($"{p.Pos:N0}", 10, 1, 1, true).SetPaddingLeft(0).SetPaddingRight(0))
                .AddCell(NewTd($"{p.Date:dd.MM.yyyy}", 10, 1, 1, true))
                .AddCell(NewTd($"{p.Time:HH:mm}", 10, 1, 1, true).SetPadding(0))
                .AddCell(NewTd(p.Variety))
                .AddCell(NewTd(p.Attribute + ((p.Attribute != null) && (p.Cultivation != null) ? " / " : "") + p.Cultivation, 10, 1, 2))
                .AddCell(NewTd($"{p.Oe:N0}", 10, 1, 1, true))
                .AddCell(NewTd($"{p.Kmw:N1}", 10, 1, 1, true).SetPaddingLeft(0).SetPaddingRight(0))
                .AddCell(NewTd($"{p.Weight:N0}", 10, 1, 1, false, true))
                ;
            // The next row opens a new group only if its member differs from this one.
            currMg = p.MgNr;
        }

        // Distinct branches in sorted order; subtotals appear only when there are at least two,
        // because a single branch would just repeat the grand total.
        var branches = deliveries.Select(d => d.DeliveryBranch).Distinct().Order().ToArray();
        if (branches.Length > 1)
        {
            foreach (var branch in branches)
            {
                // True only for the first branch, so only its subtotal row sets the last NewTd
                // flag.
                var prev = branches[0] == branch;
                // Each subtotal counts distinct delivery-note numbers against rows, for example
                // two notes with three positions in total print "2 (3)".
                var parts = deliveries.Where(d => d.DeliveryBranch == branch).ToList();
                var partsKmw = parts.AggregateDeliveryPartsKmw();
                var partsOe = partsKmw.KmwToOe();

                t = t
                    .AddCell(NewTd($"{branch}:", 10, 1, 2, false, false, true, false, prev))
                    .AddCell(NewTd($"(Teil-)Lieferungen: {parts.DistinctBy(p => p.LsNr).Count():N0} ({parts.Count:N0})", 10, 1, 5, false, false, true, false, prev))
                    .AddCell(NewTd($"{partsOe:N0}", 10, 1, 1, true, false, true, false, prev))
                    .AddCell(NewTd($"{partsKmw:N1}", 10, 1, 1, true, false, true, false, prev))
                    .AddCell(NewTd($"{parts.Sum(p => p.Weight):N0}", 10, 1, 1, false, true, true, false, prev));
            }
        }

        // The grand total covers every row regardless of member or branch, uses the same note and
        // row counts, and always passes true as the last NewTd flag; Sum over an empty list yields
        // 0.
        var totalKmw = deliveries.AggregateDeliveryPartsKmw();
        var totalOe = totalKmw.KmwToOe();
        t = t
            .AddCell(NewTd($"Gesamt:", 10, 1, 2, false, false, true, false, true))
            .AddCell(NewTd($"(Teil-)Lieferungen: {deliveries.DistinctBy(p => p.LsNr).Count():N0} ({deliveries.Count:N0})", 10, 1, 5, false, false, true, false, true))
            .AddCell(NewTd($"{totalOe:N0}", 10, 1, 1, true, false, true, false, true))
            .AddCell(NewTd($"{totalKmw:N1}", 10, 1, 1, true, false, true, false, true))
            .AddCell(NewTd($"{deliveries.Sum(p => p.Weight):N0}", 10, 1, 1, false, true, true, false, true));
        return t;
    }
}
