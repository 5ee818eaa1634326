/*
 * Loads the bucket-level delivery data for one payment variant through raw SQL and turns it into
 * one delivery table per member, keyed by member number. ForPaymentVariant first loads the variant
 * with its season's modifiers and parses its billing JSON. It then calls FromDbSet, builds a
 * CreditNoteDeliveryRow from each delivery part's bucket rows, and groups those rows per member.
 * Each row converts the stored long amounts through the season's DecFromDb and works out how much
 * of its amount comes from modifiers. CreditNoteDeliveryRowSingle is the keyless shape that the
 * SQL result columns map onto.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using System.Linq;
using Elwig.Models.Entities;
using System.Collections.Generic;
using Elwig.Helpers.Billing;

namespace Elwig.Models.Dtos;

public class CreditNoteDeliveryData : DataTable<CreditNoteDeliveryRow>
{
    /// <summary>
    /// Kept from construction; MgNr is the key that ForPaymentVariant uses for its dictionary.
    /// </summary>
    private readonly int Year;
    private readonly int? TgNr;
    private readonly int? AvNr;
    private readonly int? MgNr;

    /// <summary>
    /// The table title is built from year and tgnr only; ForPaymentVariant never passes avnr, so
    /// AvNr stays null there.
    /// </summary>
    private CreditNoteDeliveryData(IEnumerable<CreditNoteDeliveryRow> rows, int year, int? tgnr, int? avnr = null, int? mgnr = null)
        : base($"Traubengutschrift {year}/{tgnr}", rows, FieldNames)
    {
        Year = year;
        TgNr = tgnr;
        AvNr = avnr;
        MgNr = mgnr;
    }

    public static async Task<IDictionary<int, CreditNoteDeliveryData>> ForPaymentVariant(DbSet<CreditNoteDeliveryRowSingle> table, DbSet<PaymentVar> paymentVariants, int year, int avnr)
    {
        // Season.Modifiers must be included because the row constructor looks up modifier ids in
        // it; SingleAsync throws if zero or several variants match year and avnr.
        var variant = await paymentVariants
            .Include(v => v.Season.Modifiers)
            .Where(v => v.Year == year && v.AvNr == avnr)
            .SingleAsync();

        BillingData? varData = null;
        // Missing or unparsable JSON leaves varData null, and each row then uses a weighing
        // modifier of 0.
        try { varData = variant.Data == null ? null : BillingData.FromJson(variant.Data); } catch { }

        // The first grouping collapses the bucket rows of one delivery part into a single row; the
        // second gathers those rows per member and credit note number into one table.
        var creditNotes = (await FromDbSet(table, year, avnr))
            .GroupBy(r => new { r.Year, r.AvNr, r.MgNr, r.TgNr, r.DId, r.DPNr })
            .Select((g, _) => new CreditNoteDeliveryRow(g, variant, varData))
            .GroupBy(r => new { r.Year, r.AvNr, r.MgNr, r.TgNr })
            .Select((g, _) => new CreditNoteDeliveryData(g, g.Key.Year, g.Key.TgNr, mgnr: g.Key.MgNr));

        // MgNr is always set by the constructor call above, so the null-forgiving access holds;
        // ToDictionary throws if two groups share a member number.
        return creditNotes.ToDictionary(d => d.MgNr!.Value);
    }

    /// <summary>
    /// The interpolated values become SQL parameters, and a null argument turns its filter off
    /// through the IS NULL test. The result has one row per bucket with a positive value per
    /// delivery part, sorted so that a member's parts stay in order.
    /// </summary>
    private static async Task<IEnumerable<CreditNoteDeliveryRowSingle>> FromDbSet(DbSet<CreditNoteDeliveryRowSingle> table, int? year = null, int? avnr = null, int? mgnr = null)
    {
        return await table.FromSql($"""
            SELECT d.year, c.tgnr, v.avnr, d.mgnr, d.did, d.lsnr, d.dpnr, d.weight, d.modifiers,
                   b.bktnr, d.sortid, b.discr, b.value, pb.price, pb.amount, p.net_amount, p.amount AS total_amount,
                   s.name AS variety, s.type AS type, a.name AS attribute, c.name AS cultivation, q.qualid AS qualid, q.name AS quality_level, d.oe, d.kmw, d.net_weight
            FROM v_delivery d
                JOIN wine_variety s ON s.sortid = d.sortid
                LEFT JOIN wine_attribute a ON a.attrid = d.attrid
                LEFT JOIN wine_cultivation c ON c.cultid = d.cultid
                JOIN wine_quality_level q ON q.qualid = d.qualid
                LEFT JOIN delivery_part_bucket b ON (b.year, b.did, b.dpnr) = (d.year, d.did, d.dpnr)
                LEFT JOIN payment_variant v ON v.year = d.year
                LEFT JOIN payment_delivery_part p ON (p.year, p.did, p.dpnr, p.avnr) = (d.year, d.did, d.dpnr, v.avnr)
                LEFT JOIN payment_delivery_part_bucket pb ON (pb.year, pb.did, pb.dpnr, pb.bktnr, pb.avnr) = (b.year, b.did, b.dpnr, b.bktnr, v.avnr)
                LEFT JOIN credit c ON (c.year, c.avnr, c.mgnr) = (d.year, v.avnr, d.mgnr)
            WHERE b.value > 0 AND (d.year = {year} OR {year} IS NULL) AND (v.avnr = {avnr} OR {avnr} IS NULL) AND (d.mgnr = {mgnr} OR {mgnr} IS NULL)
            ORDER BY d.year, v.avnr, d.mgnr, d.lsnr, d.dpnr
            """).ToListAsync();
    }

    /// <summary>
    /// One entry with empty names is handed to the DataTable base as its field list.
    /// </summary>
    private static readonly (string, string, string?)[] FieldNames = [
        ("", "", null),
    ];
}

/// <summary>
/// One delivery part on a credit note, built from all bucket rows of that part.
/// </summary>
public class CreditNoteDeliveryRow
{
    public int Year;
    public int? TgNr;
    public int? AvNr;
    public int MgNr;
    public string LsNr;
    public int DPNr;
    public string Variety;
    public string Type;
    public string? Attribute;
    public string? Cultivation;
    public string[] Modifiers;
    public string QualId;
    public string QualityLevel;

    public (double, double) Gradation;
    /// <summary>
    /// Each bucket is a tuple of label, value, price and amount; price and amount stay null when
    /// the database value or the season is missing.
    /// </summary>
    public (string, int, decimal?, decimal?)[] Buckets;
    /// <summary>
    /// The stored total amount minus the rounded net amount scaled by the weighing factor; it is
    /// null if either amount is null.
    /// </summary>
    public decimal? TotalModifiers;
    public decimal? Amount;

    public double WeighingModifier;

    public CreditNoteDeliveryRow(
        IEnumerable<CreditNoteDeliveryRowSingle> rows,
        PaymentVar paymentVariant,
        BillingData? varData
    )
    {
        // Every row in the group belongs to the same delivery part, so the shared fields come from
        // the first row; First throws on an empty sequence, which the grouping never produces.
        var f = rows.First();
        Year = f.Year;
        TgNr = f.TgNr;
        AvNr = f.AvNr;
        MgNr = f.MgNr;
        var season = paymentVariant.Season;
        LsNr = f.LsNr;
        DPNr = f.DPNr;
        Variety = f.Variety;
        Type = f.Type;
        Attribute = f.Attribute;
        Cultivation = f.Cultivation;
        // A null modifier list becomes "", whose single empty id matches nothing. Ids missing from
        // the season are dropped, and the rest are sorted by Ordering, so "A,B" with orderings 2
        // and 1 yields B's name, then A's.
        var modifiers = (f.Modifiers ?? "")
            .Split(',')
            .Select(m => season?.Modifiers.FirstOrDefault(s => s.ModId == m))
            .Where(m => m != null)
            .OrderBy(m => m!.Ordering)
            .ToList();
        Modifiers = modifiers.Select(m => m!.Name).ToArray();
        QualId = f.QualId;
        QualityLevel = f.QualityLevel;
        Gradation = (f.Oe, f.Kmw);
        // Buckets are listed from the highest BktNr down; the "_" discriminator gets its own
        // label, and any other discriminator is appended to the variety id.
        Buckets = rows
            .Where(b => b.Value > 0)
            .OrderByDescending(b => b.BktNr)
            .Select(b =>
            {
                var label = b.Discr == "_" ? "ungeb." : $"geb. {f.SortId}{b.Discr}";
                var value = b.Value;
                decimal? price = b.Price.HasValue ? season?.DecFromDb(b.Price.Value) : null;
                decimal? amount = b.Amount.HasValue ? season?.DecFromDb(b.Amount.Value) : null;
                return (label, value, price, amount);
            })
            .ToArray();

        // The modifier applies only when the variant's data asks for delivery modifiers; the
        // delivery's NetWeight flag chooses between the net and gross modifier.
        WeighingModifier = varData?.ConsiderDelieryModifiers != true
            ? 0 : (f.NetWeight ? varData!.NetWeightModifier : varData!.GrossWeightModifier);
        // For example, a modifier of 0.02 gives a factor of 1.02, and 0 gives 1.
        decimal gm = (decimal)(1 + WeighingModifier);

        Amount = f.TotalAmount.HasValue ? season?.DecFromDb(f.TotalAmount.Value) : null;
        decimal? netAmount = f.NetAmount.HasValue ? season?.DecFromDb(f.NetAmount.Value) : null;
        decimal? calcAmount = netAmount * gm;
        // Rounds to the season's precision, or to whole units without a season. For example, net
        // 100.00 × 1.02 = 102.00; with a stored total of 105.50, TotalModifiers is 3.50.
        decimal? roundedAmount = calcAmount == null ? null : Math.Round(calcAmount.Value, season?.Precision ?? 0);
        TotalModifiers = Amount - roundedAmount;
    }
}

/// <summary>
/// One result row of the FromSql query; each property maps to the SQL alias named in its Column
/// attribute.
/// </summary>
[Keyless]
public class CreditNoteDeliveryRowSingle {
    [Column("year")]
    public int Year { get; set; }
    [Column("tgnr")]
    public int? TgNr { get; set; }
    [Column("avnr")]
    public int? AvNr { get; set; }
    [Column("mgnr")]
    public int MgNr { get; set; }
    [Column("did")]
    public int DId { get; set; }
    [Column("lsnr")]
    public required string LsNr { get; set; }
    [Column("dpnr")]
    public int DPNr { get; set; }
    [Column("weight")]
    public int Weight { get; set; }
    [Column("modifiers")]
    public string? Modifiers { get; set; }
    [Column("bktnr")]
    public int BktNr { get; set; }
    [Column("sortid")]
    public required string SortId { get; set; }
    [Column("discr")]
    public required string Discr { get; set; }
    [Column("value")]
    public int Value { get; set; }
    [Column("price")]
    public long? Price { get; set; }
    [Column("amount")]
    public long? Amount { get; set; }
    [Column("net_amount")]
    public long? NetAmount { get; set; }
    [Column("total_amount")]
    public long? TotalAmount { get; set; }
    [Column("variety")]
    public required string Variety { get; set; }
    [Column("type")]
    public required string Type { get; set; }
    [Column("attribute")]
    public string? Attribute { get; set; }
    [Column("cultivation")]
    public string? Cultivation { get; set; }
    [Column("qualid")]
    public required string QualId { get; set; }
    [Column("quality_level")]
    public required string QualityLevel { get; set; }
    [Column("oe")]
    public double Oe { get; set; }
    [Column("kmw")]
    public double Kmw { get; set; }
    [Column("net_weight")]
    public bool NetWeight { get; set; }
}
