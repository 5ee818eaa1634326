/*
 * Builds credit-note delivery tables for one payment variant by turning flat SQL rows into grouped
 * objects. A raw query returns one row per bucket of each delivery part, and the rows are grouped
 * twice. The first grouping merges the bucket rows of one part into a CreditNoteDeliveryRow. The
 * second collects those rows into one CreditNoteDeliveryData per year, AvNr, MgNr and TgNr. The
 * variant's season and its parsed billing data are handed to every row, which uses them for
 * modifier names, decimal conversion and rounding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Elwig.Helpers.Billing;
using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Models.Dtos;

public class CreditNoteDeliveryData : DataTable<CreditNoteDeliveryRow>
{
    private static readonly (string, string, string?)[] FieldNames = [("", "", null)];
    private readonly int Year;
    private readonly int? TgNr;
    private readonly int? AvNr;
    private readonly int? MgNr;

    /// <summary>
    /// The title interpolates year and tgnr, so 2023 and 5 give "Traubengutschrift 2023/5"; a null
    /// tgnr leaves nothing after the slash.
    /// </summary>
    private CreditNoteDeliveryData(IEnumerable<CreditNoteDeliveryRow> rows, int year, int? tgnr, int? avnr = null, int? mgnr = null)
        : base($"Traubengutschrift {year}/{tgnr}", rows, FieldNames)
    {
        Year = year;
        TgNr = tgnr;
        AvNr = avnr;
        MgNr = mgnr;
    }

    public static async Task<IDictionary<int, CreditNoteDeliveryData>> ForPaymentVariant(DbSet<CreditNoteDeliveryRowSingle> table,
        DbSet<PaymentVar> paymentVariants, int year, int avnr)
    {
        // SingleAsync throws unless exactly one variant matches. Season.Modifiers is loaded
        // eagerly because the row constructor reads season.Modifiers.
        var variant = await paymentVariants.Include(v => v.Season.Modifiers).Where(v => v.Year == year && v.AvNr == avnr).SingleAsync();
        BillingData? varData = null;
        // Variant data that is null or fails to parse leaves varData null, which makes every row's
        // WeighingModifier zero.
        try
        {
            varData = variant.Data == null ? null : BillingData.FromJson(variant.Data);
        }
        catch { }
        // LINQ GroupBy keeps the order in which keys first appear, so groups follow the query's
        // ORDER BY. The query is limited to one year and avnr, and credit is joined per year, avnr
        // and mgnr, so each MgNr forms exactly one group and becomes one dictionary key.
        return (await FromDbSet(table, year, avnr))
            .GroupBy(r => new { r.Year, r.AvNr, r.MgNr, r.TgNr, r.DId, r.DPNr }, (k, g) =>
            {
                return new CreditNoteDeliveryRow(g, variant, varData);
            })
            .GroupBy(r => new { r.Year, r.AvNr, r.MgNr, r.TgNr }, (k, g) => {
                return new CreditNoteDeliveryData(g, k.Year, k.TgNr, mgnr: k.MgNr);
            }).ToDictionary(d => d.MgNr ?? 0);
    }

    /// <summary>
    /// Each filter argument that is null disables its condition through the "OR … IS NULL" test,
    /// and FromSql sends the interpolated values as parameters. Because payment_variant is joined
    /// on year alone, without an avnr filter each bucket row repeats once for every variant of that
    /// year. The condition b.value &gt; 0 also drops parts without a bucket, because the left join
    /// then yields NULL.
    /// </summary>
    private static async Task<IEnumerable<CreditNoteDeliveryRowSingle>> FromDbSet(DbSet<CreditNoteDeliveryRowSingle> table,
        int? year = null, int? avnr = null, int? mgnr = null)
    {
        return await table.FromSql($"""
            SELECT d.year, c.tgnr, v.avnr, d.mgnr, d.did, d.lsnr, d.dpnr, d.weight, d.modifiers,
                   b.bktnr, d.sortid, b.discr, b.value, pb.price, pb.amount, p.net_amount, p.amount AS total_amount,
                   s.name AS variety, s.type AS type, a.name AS attribute, k.name AS cultivation, q.qualid AS qualid, q.name AS quality_level, d.oe, d.kmw, d.net_weight
            FROM v_delivery d
                JOIN wine_variety s ON s.sortid = d.sortid
                LEFT JOIN wine_attribute a ON a.attrid = d.attrid
                LEFT JOIN wine_cultivation k ON k.cultid = d.cultid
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
}

/// <summary>
/// Holds one delivery part, merged from all of its bucket rows.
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
    public (string, int, decimal?, decimal?)[] Buckets;
    public decimal? TotalModifiers;
    public decimal? Amount;
    /// <summary>
    /// Used as the factor (1 + WeighingModifier), so 0.02 means a 2 % addition.
    /// </summary>
    public double WeighingModifier;

    /// <summary>
    /// rows must not be empty, because First throws otherwise; groups from GroupBy never are.
    /// Fields that are the same for every row of a part are taken from its first row.
    /// </summary>
    public CreditNoteDeliveryRow(IEnumerable<CreditNoteDeliveryRowSingle> rows, PaymentVar paymentVariant, BillingData? varData)
    {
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
        // Each comma-separated id is looked up among the season's modifiers. Ids without a match
        // are dropped, and the remaining modifiers are sorted by Ordering before only their names
        // are kept.
        var modifiers = (f.Modifiers ?? "").Split(',')
            .Select(m => season?.Modifiers.FirstOrDefault(s => s.ModId == m))
            .Where(m => m != null)
            .OrderBy(m => m!.Ordering).ToList();
        Modifiers = modifiers.Select(m => m!.Name).ToArray();
        QualId = f.QualId;
        QualityLevel = f.QualityLevel;
        Gradation = (f.Oe, f.Kmw);
        // Buckets appear in descending BktNr order. The discriminator "_" is labelled "ungeb.";
        // any other gives "geb. " plus SortId plus Discr, so SortId "GV" with Discr "K" gives
        // "geb. GVK". Price and amount stay null when they are null in the row or when there is no
        // season.
        Buckets = rows.Where(b => b.Value > 0).OrderByDescending(b => b.BktNr).Select(b =>
        {
            return (
                b.Discr == "_" ? "ungeb." : $"geb. {f.SortId}{b.Discr}",
                b.Value,
                b.Price == null ? null : season?.DecFromDb(b.Price.Value),
                b.Amount == null ? null : season?.DecFromDb(b.Amount.Value)
            );
        }).ToArray();
        // Zero without billing data or when its flag is off. Otherwise the NetWeight column
        // chooses between the net and the gross modifier.
        WeighingModifier = varData == null || !varData.ConsiderDelieryModifiers ? 0 : f.NetWeight ? varData.NetWeightModifier : varData.GrossWeightModifier;
        Amount = f.TotalAmount == null ? null : season?.DecFromDb(f.TotalAmount.Value);
        var netAmount = f.NetAmount == null ? null : season?.DecFromDb(f.NetAmount.Value);
        // TotalModifiers is Amount minus the net amount scaled by the weighing modifier and
        // rounded to the season precision. For example, net 1000.00 with 0.02 gives 1020.00; an
        // Amount of 1050.00 then gives 30.00. Any missing input makes it null.
        decimal? withMods = netAmount == null ? null : netAmount.Value * (decimal)(1 + WeighingModifier);
        decimal? amountWithMods = withMods == null ? null : Math.Round(withMods.Value, season?.Precision ?? 0);
        TotalModifiers = Amount == null || amountWithMods == null ? null : Amount.Value - amountWithMods.Value;
    }
}

/// <summary>
/// Holds one query row per bucket of a delivery part. Column names must match the SELECT aliases in
/// FromDbSet, such as total_amount.
/// </summary>
[Keyless]
[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
public class CreditNoteDeliveryRowSingle
{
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
