/*
 * Builds the accounting list for one payment variant. ForPaymentVariant reads the variant's name,
 * queries its credit rows, turns each into a CreditNoteRow and passes them to DataTable under a
 * title with year and name. The base class matches each FieldNames entry to a CreditNoteRow member
 * of the same name, so the two must change together.
 */
using Elwig.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Elwig.Models.Dtos;

/// <summary>
/// The accounting list of a committed payment variant: one row per credit note.
/// </summary>
public class CreditNoteData(IEnumerable<CreditNoteRow> rows, int year, string name)
    : DataTable<CreditNoteRow>("Buchungsliste", $"Buchungsliste {year} – {name}", rows, FieldNames)
{
    /// <summary>
    /// Each first item must name a public instance field or property of CreditNoteRow. The base
    /// constructor looks it up by reflection and throws ArgumentException when none matches.
    /// </summary>
    private static readonly (string, string, string?, int)[] FieldNames = [
        ("TgNr", "TgNr.", null, 12),
        ("MgNr", "MgNr.", null, 12),
        ("Name1", "Name", null, 40),
        ("Name2", "Vorname", null, 40),
        ("Address", "Adresse", null, 60),
        ("Plz", "PLZ", null, 10),
        ("Locality", "Ort", null, 60),
        ("AccountingNr", "Buchungsnr.", null, 20),
        ("Iban", "IBAN", null, 45),
        ("NetAmount", "Nettobetrag", "€", 22),
        ("PrevNetAmount", "Bereits ausgezahlt", "€", 22),
        ("Vat", "USt.", "%", 12),
        ("VatAmount", "USt.-Betrag", "€", 22),
        ("GrossAmount", "Bruttobetrag", "€", 22),
        ("Modifiers", "Abzüge", "€", 22),
        ("Amount", "Auszahlungsbetrag", "€", 22),
    ];

    public static async Task<CreditNoteData> ForPaymentVariant(AppDbContext ctx, int year, int avnr)
    {
        // SingleAsync throws when no variant, or more than one, has this year and number.
        var name = await ctx.PaymentVariants.Where(v => v.Year == year && v.AvNr == avnr).Select(v => v.Name).SingleAsync();
        // The interpolated year and avnr become SQL parameters. The inner JOINs drop credits
        // without a matching season or member, while the postal LEFT JOINs keep members without a
        // postal destination. The tgnr order becomes the row order of the table.
        var rows = await ctx.Database.SqlQuery<CreditNoteRowSingle>($"""
            SELECT m.mgnr, m.name AS name_1,
                   COALESCE(m.prefix || ' ', '') || m.given_name ||
                   COALESCE(' ' || m.middle_names, '') || COALESCE(' ' || m.suffix, '') AS name_2,
                   m.address, p.plz, o.name AS ort, m.accounting_nr, m.iban, c.year, s.precision, c.tgnr,
                   NULL AS surcharge, c.net_amount, c.prev_net_amount, c.vat, c.vat_amount, c.gross_amount, c.modifiers,
                   c.prev_modifiers, c.amount, c.shares_penalty, c.ac_penalty, c.auto_shares, c.custom_mod
            FROM credit c
                JOIN season s ON s.year = c.year
                JOIN member m ON m.mgnr = c.mgnr
                LEFT JOIN AT_plz_dest p ON p.id = m.postal_dest
                LEFT JOIN AT_ort o ON o.okz = p.okz
            WHERE c.year = {year} AND c.avnr = {avnr}
            ORDER BY c.tgnr
            """).ToListAsync();
        return new CreditNoteData(rows.Select(r => new CreditNoteRow(r)), year, name);
    }
}

/// <summary>
/// Credit amounts are stored in cents.
/// </summary>
public class CreditNoteRow
{
    public string TgNr;
    public int MgNr;
    public string Name1;
    public string? Name2;
    public string Address;
    public int Plz;
    public string Locality;
    public string? AccountingNr;
    public string? Iban;
    public decimal NetAmount;
    public decimal? PrevNetAmount;
    public double Vat;
    public decimal VatAmount;
    public decimal GrossAmount;
    public decimal? Modifiers;
    public decimal Amount;

    public CreditNoteRow(CreditNoteRowSingle row)
    {
        // Keeps a missing amount null instead of turning it into zero.
        static decimal? Dec(long? v) => v is long l ? Utils.DecFromDb(l, 2) : null;
        TgNr = row.TgNr;
        MgNr = row.MgNr;
        Name1 = row.Name1;
        Name2 = row.Name2;
        Address = row.Address;
        Plz = row.Plz;
        Locality = row.Locality;
        AccountingNr = row.AccountingNr;
        Iban = row.Iban;
        NetAmount = Utils.DecFromDb(row.NetAmount, 2);
        PrevNetAmount = Dec(row.PrevNetAmount);
        // The column unit is percent, so a stored 0.2 becomes 20.
        Vat = row.Vat * 100;
        VatAmount = Utils.DecFromDb(row.VatAmount, 2);
        GrossAmount = Utils.DecFromDb(row.GrossAmount, 2);
        Modifiers = Dec(row.Modifiers);
        Amount = Utils.DecFromDb(row.Amount, 2);
    }
}
