/*
 * Prints a member list from ready MemberListData rows below the client head, a centred title and
 * the filter text. NewMemberTable builds a single table whose header names the columns; an area
 * column is added only when the data names area commitment types. As the rows are walked, a group
 * row marks each change of branch, and a closing row gives the member count and the sums.
 */
using Elwig.Models.Dtos;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using iText.Layout.Properties;
using System.Linq;

namespace Elwig.Documents;

/// <summary>
/// Member list: one row per member in the order given, grouped under a row per branch, with the
/// number of members and business shares at the end.
/// </summary>
public class MemberList : Document
{
    /// <summary>
    /// Hides the base Name, so the title and the large heading use this text.
    /// </summary>
    public static new string Name => "Mitgliederliste";

    /// <summary>
    /// Printed below the heading and appended to the document title.
    /// </summary>
    public string Filter;
    public MemberListData Data;

    public MemberList(string filter, MemberListData data) : base($"{Name} {filter}")
    {
        Filter = filter;
        Data = data;
    }

    protected override void RenderBody(iText.Layout.Document doc, PdfDocument pdf)
    {
        base.RenderBody(doc, pdf);
        doc.Add(new KernedParagraph(Name, 24).SetTextAlignment(TextAlignment.CENTER).SetFont(BF).SetMarginsMM(0, 0, 2, 0));
        doc.Add(new KernedParagraph(Filter, 14).SetTextAlignment(TextAlignment.CENTER).SetFont(BF).SetMarginsMM(0, 0, 5, 0));
        doc.Add(NewMemberTable());
    }

    protected Table NewMemberTable()
    {
        var area = Data.AreaCmtTypes.Length > 0;
        // Both sets of widths add up to 165 mm: 12+45+50+33+10+15 with the area column,
        // 12+50+55+38+10 without.
        var t = new Table(ColsMM(area ? [12, 45, 50, 33, 10, 15] : [12, 50, 55, 38, 10]), true)
            .SetWidth(UnitValue.CreatePercentValue(100))
            .SetFixedLayout()
            .SetBorderCollapse(BorderCollapsePropertyValue.COLLAPSE);
        t.AddHeaderCell(NewTh("MgNr.", 8))
            .AddHeaderCell(NewTh("Name", 8, 1, 1, true))
            .AddHeaderCell(NewTh("Adresse", 8, 1, 1, true))
            .AddHeaderCell(NewTh("Stammgemeinde", 8, 1, 1, true))
            .AddHeaderCell(NewTh("GA", 8));
        // The header names all area commitment types of the data, joined by commas.
        if (area) t.AddHeaderCell(NewTh($"Fl. {string.Join(", ", Data.AreaCmtTypes)} [m²]", 8));

        // Materialised once, since the rows are read again for the branch check, the count and the
        // sums.
        var rows = Data.Rows.ToList();
        string? branch = null;
        foreach (var m in rows)
        {
            // A row naming the branch whenever it changes (the rows come ordered by branch).
            if (m.Branch != branch && rows.Any(r => r.Branch != rows[0].Branch))
            {
                // Group rows appear only if at least two different branches occur; for branches A,
                // A, B a row "A" precedes the first member and a row "B" the third.
                branch = m.Branch;
                // Spans all columns (6 with the area column, else 5); a null branch prints as
                // "ohne Zweigstelle".
                t.AddCell(NewTd(branch ?? "ohne Zweigstelle", 10, 1, area ? 6 : 5, false, false, true).SetPaddingTop(6));
            }
            t.AddCell(NewTd($"{m.MgNr}", 9, 1, 1, false, true))
                .AddCell(NewTd($"{m.Name1} {m.Name2}", 9))
                .AddCell(NewTd($"{m.Address}, {m.Plz} {m.Locality}", 8))
                .AddCell(NewTd(m.DefaultKg, 8))
                .AddCell(NewTd($"{m.BusinessShares:N0}", 9, 1, 1, false, true));
            if (area) t.AddCell(NewTd($"{m.AreaCmt:N0}", 9, 1, 1, false, true));
        }
        // The label spans the four columns before GA, so the shares sum sits under GA; both cells
        // are bold with a line above.
        t.AddCell(NewTd($"Gesamt: {rows.Count:N0} Mitglieder", 10, 1, 4, false, false, true, false, true))
            .AddCell(NewTd($"{rows.Sum(m => m.BusinessShares):N0}", 10, 1, 1, false, true, true, false, true));
        // Members without an area count as 0 in the sum, while their own cell stays empty.
        if (area) t.AddCell(NewTd($"{rows.Sum(m => m.AreaCmt ?? 0):N0}", 10, 1, 1, false, true, true, false, true));
        return t;
    }
}
