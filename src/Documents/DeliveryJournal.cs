/*
 * Renders a PDF delivery journal with one table row per delivery row, in the given order. Each row
 * shows note number, position, date, time, member number and name, variety, gradation and weight.
 * The constructor copies the rows into a list, and RenderBody adds a centred title and the filter
 * text before the table built by NewJournalTable. Below the rows come per-branch subtotals,
 * written only when more than one branch occurs, and a grand-total row. Their gradation converts
 * the aggregated KMW to °Oe rather than averaging each row's °Oe.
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

public class DeliveryJournal : Document
{
    /// <summary>
    /// Hides the base Name; it forms part of the document title and is printed as the page heading.
    /// </summary>
    public static new string Name => "Lieferjournal";

    public string Filter;
    public List<DeliveryJournalRow> Deliveries;

    /// <summary>
    /// The title passed to the base is Name, a space and the filter; the rows are materialized
    /// once, so every later pass sees the same list.
    /// </summary>
    public DeliveryJournal(string filter, IEnumerable<DeliveryJournalRow> deliveries) : base($"{Name} {filter}")
    {
        Filter = filter;
        Deliveries = deliveries.ToList();
    }

    public DeliveryJournal(string filter, DeliveryJournalData data) : this(filter, data.Rows)
    {
    }

    protected override void RenderBody(iText.Layout.Document doc, PdfDocument pdf)
    {
        // Base rendering comes first, so the heading and table follow whatever it adds.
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
        Table t = new Table(ColsMM(25, 6, 15, 8, 11, 38, 28, 10, 10, 14), true)
            .SetWidth(UnitValue.CreatePercentValue(100))
            .SetFixedLayout()
            .SetBorderCollapse(BorderCollapsePropertyValue.COLLAPSE);

        t.AddHeaderCell(NewTh("Lieferschein-Nr.", 8, 2, 1, true))
            .AddHeaderCell(NewTh("Pos.", 8, 2).SetPaddingRight(0))
            .AddHeaderCell(NewTh("Datum", 8, 2))
            .AddHeaderCell(NewTh("Zeit", 8, 2))
            .AddHeaderCell(NewTh("MgNr.", 8, 2))
            .AddHeaderCell(NewTh("Mitglied", 8, 2, 1, true))
            .AddHeaderCell(NewTh("Sorte", 8, 2, 1, true))
            .AddHeaderCell(NewTh("Gradation", 8, 1, 2))
            .AddHeaderCell(NewTh("Menge", 8))
            .AddHeaderCell(NewTh("[°Oe]", 8))
            .AddHeaderCell(NewTh("[°KMW]", 8).SetPaddingLeft(0).SetPaddingRight(0))
            .AddHeaderCell(NewTh("[kg]", 8));

        // Rows are written as given, without grouping; date, time, member name and variety pass 8
        // instead of 10 as the size argument, like the header cells.
        foreach (var p in deliveries)
        {
            t = t
                .AddCell(NewTd(p.LsNr))
                .AddCell(NewTd($"{p.Pos:N0}", 10, 1, 1, true).SetPaddingLeft(0).SetPaddingRight(0))
                .AddCell(NewTd($"{p.Date:dd.MM.yyyy}", 8, 1, 1, true))
                .AddCell(NewTd($"{p.Time:HH:mm}", 8, 1, 1, true).SetPadding(0))
                .AddCell(NewTd($"{p.MgNr}", 10, 1, 1, false, true))
                .AddCell(NewTd(p.AdministrativeName, 8))
                .AddCell(NewTd(p.Variety, 8))
                .AddCell(NewTd($"{p.Oe:N0}", 10, 1, 1, true))
                .AddCell(NewTd($"{p.Kmw:N1}", 10, 1, 1, true).SetPaddingLeft(0).SetPaddingRight(0))
                .AddCell(NewTd($"{p.Weight:N0}", 10, 1, 1, false, true))
                ;
        }

        // Distinct branches in sorted order; subtotals appear only when there are at least two,
        // because a single branch would repeat the grand total.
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

        // The grand total covers every row, always passes true as the last NewTd flag, and prints
        // a weight of 0 for an empty list since Sum then yields 0.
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
