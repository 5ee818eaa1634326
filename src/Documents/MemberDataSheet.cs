/*
 * Renders a member's master data as a sheet of label/value pairs, placed below the head drawn by
 * the base document. All content comes from the Member given to the constructor and its
 * navigations. The local helpers Section and Row append cells to one two-column table, so every
 * Row must add exactly one label and one value to keep the columns aligned. Business shares appear
 * only when the client's sheet mode is 1.
 */
using Elwig.Models.Entities;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using iText.Layout.Properties;
using System.Linq;

namespace Elwig.Documents;

/// <summary>
/// The member's master data as the cooperative keeps them, for the member to check: person,
/// addresses, contacts, bank account, operation and (when the client shows them) business
/// shares.
/// </summary>
public class MemberDataSheet : BusinessDocument
{
    /// <summary>
    /// Hides the base Name, so the title built in the constructor and the heading in the body both
    /// use this text.
    /// </summary>
    public static new string Name => "Stammdatenblatt";

    public MemberDataSheet(Member m) : base($"{Name} {m.AdministrativeName}", m, null, true)
    {
    }

    protected override void RenderBody(iText.Layout.Document doc, PdfDocument pdf)
    {
        // The base head comes first; the heading and table follow it in the page flow.
        base.RenderBody(doc, pdf);
        var m = Member;
        doc.Add(new KernedParagraph(Name, 18).SetFont(BF).SetMarginsMM(0, 0, 4, 0));
        // 50 + 115 mm = 165 mm, the same width as the client line in the page head.
        var t = new Table(ColsMM(50, 115))
            .SetWidth(UnitValue.CreatePercentValue(100))
            .SetFixedLayout()
            .SetBorderCollapse(BorderCollapsePropertyValue.COLLAPSE);

        // A bold 11 pt row spanning both columns, with padding above to set each section off from
        // the one before.
        void Section(string title) => t.AddCell(NewTd(title, 11, 1, 2, false, false, true).SetPaddingTop(8));
        void Row(string label, string? value)
        {
            // The label is italic; a null or empty value prints as "-", so a missing entry still
            // fills the value column.
            t.AddCell(NewTd(label, 10, 1, 1, false, false, false, true)).AddCell(NewTd(string.IsNullOrEmpty(value) ? "-" : value, 10));
        }
        // Yields "Plz Ort" only when the destination and its AtPlz exist, otherwise null.
        string? Place(PostalDest? p) => p?.AtPlz is { } plz ? $"{plz.Plz} {plz.Ort.Name}" : null;

        Section("Mitglied");
        Row("Mitgliedsnummer", $"{m.MgNr}");
        Row("Name", m.FullName);
        if (m.ForTheAttentionOf != null) Row("z. H.", m.ForTheAttentionOf);
        if (!m.IsJuridicalPerson) Row("Geburtsdatum", m.Birthday);
        Row("Adresse", $"{m.Address}, {Place(m.PostalDest)}");
        if (m.BillingAddress is { } b)
            Row("Rechnungsadresse", $"{b.FullName}, {b.Address}, {Place(b.PostalDest)}");
        Row("Zweigstelle", m.Branch?.Name);
        Row("Stammgemeinde", m.DefaultWbKg?.AtKg.Name);
        // A null EntryDate interpolates to an empty string, which Row then prints as "-".
        Row("Eintritt", $"{m.EntryDate:dd.MM.yyyy}");
        if (m.ExitDate != null) Row("Austritt", $"{m.ExitDate:dd.MM.yyyy}");

        Section("Kontakt");
        // Numbers in order of Nr; type "mobile" and "fax" get their own labels and any other type
        // is labelled Telefon.
        foreach (var nr in m.TelephoneNumbers.OrderBy(n => n.Nr))
            Row(nr.Type == "mobile" ? "Mobiltelefon" : nr.Type == "fax" ? "Fax" : "Telefon", nr.Number + (nr.Comment != null ? $" ({nr.Comment})" : ""));
        foreach (var a in m.EmailAddresses.OrderBy(a => a.Nr))
            Row("E-Mail", a.Address);
        // Joins the chosen channels: both flags set give "per Post, per E-Mail", neither gives an
        // empty string and so "-".
        Row("Zusendungen", string.Join(", ", new[] { m.ContactViaPost ? "per Post" : null, m.ContactViaEmail ? "per E-Mail" : null }.Where(s => s != null)));

        Section("Bankverbindung und Betrieb");
        Row("IBAN", m.Iban);
        Row("BIC", m.Bic);
        Row("UID", m.UstIdNr);
        Row("Betriebsnummer (LFBIS)", m.LfbisNr);
        Row("Buchführend", m.IsAccounting ? "Ja" : "Nein");
        Row("Bio", m.IsOrganic ? $"Ja ({m.OrganicOperatorId}, {m.OrganicAuthorityCode})" : "Nein");

        if (Client.ModeMemberDataSheetShares == 1)
        {
            Section("Geschäftsanteile");
            // Clients with red and white show the two share counts, others one total.
            if (Client.HasRedWhite)
            {
                Row("Rot", $"{m.SharesRed:N0}");
                Row("Weiß", $"{m.SharesWhite:N0}");
            }
            else
            {
                Row("Geschäftsanteile", $"{m.Shares:N0}");
            }
            // Dormant shares get a row only when there are any.
            if (m.SharesDormant > 0) Row("Ruhend", $"{m.SharesDormant:N0}");
        }
        doc.Add(t);
        doc.Add(new KernedParagraph("Bitte teilen Sie uns Änderungen Ihrer Daten mit.", 10).SetMarginsMM(6, 0, 0, 0));
    }
}
