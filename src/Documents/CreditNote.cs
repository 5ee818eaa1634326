/*
 * Builds the body of a member's credit note for one payment variant. Initialize loads, in one
 * context, the payment with the member's addresses and the variant's season, the delivery rows of
 * the whole variant and the member's credit; a note built directly may lack the credit, which
 * LoadData then looks up once. RenderBody adds the heading, the table and the client's text below
 * the letter head of the base class. The table ends in a subtotal of the rows, then either net
 * amount, VAT and total from the credit or the payment's amount marked as provisional.
 */
using Elwig.Helpers;
using Elwig.Helpers.Billing;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using iText.Layout.Properties;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Elwig.Documents;

/// <summary>
/// Credit note ("Traubengutschrift") of a payment variant for one member: every delivery part
/// with its weight, price and amount per bucket, the sum, and the credit with VAT. Of a test
/// variant it is only provisional, and so is it as long as the variant holds no credit for the
/// member.
/// </summary>
public class CreditNote : BusinessDocument
{
    /// <summary>
    /// Hides the base class's Name; used in the title and the heading.
    /// </summary>
    public static new string Name => "Traubengutschrift";

    public PaymentMember Payment;
    public BillingData BillingData;
    public CreditNoteDeliveryData Data;
    public Credit? Credit;
    /// <summary>
    /// True once Credit was given or looked up, so LoadData queries the database at most once;
    /// passing a null credit leaves it false.
    /// </summary>
    private bool CreditLoaded;

    /// <summary>Without a credit, the member's credit of the variant is looked up when the document is generated.</summary>
    public CreditNote(PaymentMember p, DateOnly date, BillingData billingData, CreditNoteDeliveryData data, Credit? credit)
        : base($"{Name} {p.Member.AdministrativeName} – {p.Variant.Name}", p.Member)
    {
        Payment = p;
        Date = date;
        BillingData = billingData;
        Data = data;
        Credit = credit;
        CreditLoaded = credit != null;
        // A test variant always renders as preview, which also adds "(vorläufig)" to the heading
        // line.
        IsPreview = p.Variant.TestVariant;
    }

    public static async Task<CreditNote> Initialize(int year, int avnr, int mgnr)
    {
        using var ctx = new AppDbContext();
        // SingleAsync throws unless exactly one payment matches year, variant and member number.
        var p = await ctx.MemberPayments
            .Include(p => p.Member.PostalDest.AtPlz!.Ort)
            .Include(p => p.Member.BillingAddress!.PostalDest.AtPlz!.Ort)
            .Include(p => p.Variant.Season)
            .SingleAsync(p => p.Year == year && p.AvNr == avnr && p.MgNr == mgnr);
        // The rows are fetched for the whole variant; only the member's entry, picked by member
        // number, goes into the note, and the note's date is the variant's date.
        var rows = await CreditNoteDeliveryData.ForPaymentVariant(ctx.CreditNoteDeliveryRows, ctx.PaymentVariants, year, avnr);
        var credit = await ctx.Credits.Where(c => c.Year == year && c.AvNr == avnr && c.MgNr == mgnr).FirstOrDefaultAsync();
        return new(p, p.Variant.Date, BillingData.FromJson(p.Variant.Data), rows[mgnr], credit);
    }

    protected override async Task LoadData(AppDbContext ctx)
    {
        if (CreditLoaded) return;
        Credit = await ctx.Credits.Where(c => c.Year == Payment.Year && c.AvNr == Payment.AvNr && c.MgNr == Payment.MgNr).FirstOrDefaultAsync();
        CreditLoaded = true;
    }

    protected override void RenderBody(iText.Layout.Document doc, PdfDocument pdf)
    {
        base.RenderBody(doc, pdf);
        var v = Payment.Variant;
        // With a credit the heading carries its number, e.g. "Traubengutschrift 2023/17"; without
        // one just the year.
        doc.Add(new KernedParagraph($"{Name} {v.Year}{(Credit != null ? $"/{Credit.TgNr}" : "")}", 18).SetFont(BF).SetMarginsMM(0, 0, 2, 0));
        doc.Add(new KernedParagraph($"{v.Name} – Mitglied {Member.MgNr}: {Member.AdministrativeName}" + (IsPreview || Credit == null ? " (vorläufig)" : ""), 10)
            .SetMarginsMM(0, 0, 4, 0));
        doc.Add(NewCreditTable());
        if (Client.TextCreditNote is { } text)
            doc.Add(new KernedParagraph(text, 10).SetMarginsMM(8, 0, 0, 0));
    }

    protected Table NewCreditTable()
    {
        // Materialised once so the same rows feed both the cells and the subtotal.
        var rows = Data.Rows.ToList();
        // Eight columns, one per header cell below; the subtotal and total labels span the first
        // seven.
        var t = new Table(ColsMM(22, 7, 40, 24, 10, 22, 16, 24), true)
            .SetWidth(UnitValue.CreatePercentValue(100))
            .SetFixedLayout()
            .SetBorderCollapse(BorderCollapsePropertyValue.COLLAPSE);
        t.AddHeaderCell(NewTh("Lieferschein-Nr.", 8, 1, 1, true))
            .AddHeaderCell(NewTh("Pos.", 8))
            .AddHeaderCell(NewTh("Sorte / Attribut", 8, 1, 1, true))
            .AddHeaderCell(NewTh("Qualitätsstufe", 8, 1, 1, true))
            .AddHeaderCell(NewTh("[°Oe]", 8))
            .AddHeaderCell(NewTh("Flächenbindung [kg]", 8))
            .AddHeaderCell(NewTh("Preis [€/kg]", 8))
            .AddHeaderCell(NewTh("Betrag [€]", 8));
        foreach (var p in rows)
        {
            // Joins the non-null parts: variety "X", no attribute and cultivation "Y" give "X /
            // Y"; the part's modifiers are appended only when the billing data's
            // ConsiderDelieryModifiers is set.
            var name = string.Join(" / ", new[] { p.Variety, p.Attribute, p.Cultivation }.Where(n => n != null)
                .Concat(BillingData.ConsiderDelieryModifiers ? p.Modifiers : []));
            t.AddCell(NewTd(p.LsNr, 8))
                .AddCell(NewTd($"{p.DPNr}", 8, 1, 1, true))
                .AddCell(NewTd(name, 8))
                .AddCell(NewTd(p.QualityLevel, 8))
                .AddCell(NewTd($"{p.Gradation.Item1:N0}", 8, 1, 1, true))
                .AddCell(NewTd(string.Join("\n", p.Buckets.Select(b => $"{b.Item1}: {b.Item2:N0}")), 7, 1, 1, false, true))
                .AddCell(NewTd(string.Join("\n", p.Buckets.Select(b => $"{b.Item3:N4}")), 7, 1, 1, false, true))
                .AddCell(NewTd($"{p.Amount:N2}", 8, 1, 1, false, true));
        }
        // Rows without an amount count as 0 in the subtotal.
        var sum = rows.Sum(p => p.Amount ?? 0);
        t.AddCell(NewTd("Zwischensumme:", 9, 1, 7, false, false, true, false, true))
            .AddCell(NewTd($"{sum:N2}", 9, 1, 1, false, true, true, false, true));
        var season = Payment.Variant.Season;
        if (Credit != null)
        {
            // Members with IsAccounting get the season's normal VAT rate, all others the flat
            // rate; P0 prints a rate of 0.13 as 13 %.
            var vat = Member.IsAccounting ? season.VatNormal : season.VatFlatrate;
            // Net amount, VAT and total are taken from the stored credit, not computed from the
            // subtotal above.
            t.AddCell(NewTd("Nettobetrag:", 9, 1, 7, false, false)).AddCell(NewTd($"{Credit.NetAmountValue.DecFromDb(2):N2}", 9, 1, 1, false, true));
            t.AddCell(NewTd($"USt. ({vat:P0}):", 9, 1, 7, false, false)).AddCell(NewTd($"{Credit.VatAmountValue.DecFromDb(2):N2}", 9, 1, 1, false, true));
            t.AddCell(NewTd("Gesamtbetrag:", 10, 1, 7, false, false, true, false, true))
                .AddCell(NewTd($"{Credit.Amount:N2}", 10, 1, 1, false, true, true, false, true));
        }
        else
        {
            // Without a credit the payment's own amount is shown as provisional.
            t.AddCell(NewTd("Betrag (vorläufig):", 10, 1, 7, false, false, true, false, true))
                .AddCell(NewTd($"{Payment.Amount:N2}", 10, 1, 1, false, true, true, false, true));
        }
        // The IBAN line spans all eight columns.
        if (Member.Iban != null)
            t.AddCell(NewTd($"Überweisung auf IBAN {Member.Iban}", 9, 1, 8).SetPaddingTop(6));
        return t;
    }
}
