/*
 * Renders a list of delivery announcements under a centred title and the filter text. The rows are
 * grouped by delivery schedule (date, branch and description); each group gets a header line with
 * its summed weight, followed by its announcements, and a closing line counts all announcements
 * and sums their weight.
 */
using Elwig.Models.Dtos;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using iText.Layout.Properties;
using System.Linq;

namespace Elwig.Documents;

/// <summary>
/// Delivery announcements in the order given, with a row per delivery schedule and the
/// announced weight per schedule and in total.
/// </summary>
public class DeliveryAncmtList : Document
{
    public static new string Name => "Anmeldeliste";

    public string Filter;
    public DeliveryAncmtListData Data;

    public DeliveryAncmtList(string filter, DeliveryAncmtListData data) : base($"{Name} {filter}")
    {
        Filter = filter;
        Data = data;
    }

    protected override void RenderBody(iText.Layout.Document doc, PdfDocument pdf)
    {
        base.RenderBody(doc, pdf);
        doc.Add(new KernedParagraph(Name, 24).SetTextAlignment(TextAlignment.CENTER).SetFont(BF).SetMarginsMM(0, 0, 2, 0));
        doc.Add(new KernedParagraph(Filter, 14).SetTextAlignment(TextAlignment.CENTER).SetFont(BF).SetMarginsMM(0, 0, 5, 0));
        doc.Add(NewAncmtTable());
    }

    /// <summary>
    /// Four columns: member number, name, variety and weight; schedule lines span the first three.
    /// </summary>
    protected Table NewAncmtTable()
    {
        var t = new Table(ColsMM(15, 85, 25, 40), true)
            .SetWidth(UnitValue.CreatePercentValue(100))
            .SetFixedLayout()
            .SetBorderCollapse(BorderCollapsePropertyValue.COLLAPSE);
        t.AddHeaderCell(NewTh("MgNr.", 8))
            .AddHeaderCell(NewTh("Mitglied", 8, 1, 1, true))
            .AddHeaderCell(NewTh("Sorte", 8))
            .AddHeaderCell(NewTh("Menge [kg]", 8));

        // Materialised once because it is grouped and then counted and summed again for the total.
        var rows = Data.Rows.ToList();
        // GroupBy keeps the order of first appearance, so announcements of one schedule that are
        // not adjacent in the data are still listed together, at the place of the first one.
        foreach (var schedule in rows.GroupBy(a => (a.Date, a.Branch, a.Description)))
        {
            t.AddCell(NewTd($"{schedule.Key.Date:dd.MM.yyyy} – {schedule.Key.Branch} – {schedule.Key.Description}", 10, 1, 3, false, false, true).SetPaddingTop(6))
                .AddCell(NewTd($"{schedule.Sum(a => a.Weight):N0}", 10, 1, 1, false, true, true).SetPaddingTop(6));
            foreach (var a in schedule)
            {
                t.AddCell(NewTd($"{a.MgNr}", 10, 1, 1, false, true))
                    .AddCell(NewTd($"{a.Name1} {a.Name2}", 10))
                    .AddCell(NewTd(a.SortId, 10, 1, 1, true))
                    .AddCell(NewTd($"{a.Weight:N0}", 10, 1, 1, false, true));
            }
        }
        // Each row is one announcement, so 12 rows print "Gesamt: 12 Anmeldungen".
        t.AddCell(NewTd($"Gesamt: {rows.Count:N0} Anmeldungen", 10, 1, 3, false, false, true, false, true))
            .AddCell(NewTd($"{rows.Sum(a => a.Weight):N0}", 10, 1, 1, false, true, true, false, true));
        return t;
    }
}
