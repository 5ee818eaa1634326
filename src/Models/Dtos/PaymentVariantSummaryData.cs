/*
 * Summarises one payment variant for its year. A raw SQL query over payment buckets and delivery
 * data returns one row per variety, attribute, cultivation, quality level and Oechsle value.
 * ForPaymentVariant turns these rows into PaymentRow records and passes them to the DataTable base
 * together with the column layout. Each row splits the delivered weight into three contract
 * categories, each with its weight and its lowest and highest price, and adds the summed amount.
 * Prices and amounts come back as integers and are turned into decimals using the season's
 * precision.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using Elwig.Documents;
using Elwig.Helpers;
using Elwig.Models.Entities;

namespace Elwig.Models.Dtos;

public class PaymentVariantSummaryData : DataTable<PaymentVariantSummaryData.PaymentRow> {
    /// <summary>
    /// Both titles combine the document name with the variant's year, the variant name is the third
    /// base argument, and the rows are passed on unchanged.
    /// </summary>
    public PaymentVariantSummaryData(PaymentVar v, IEnumerable<PaymentRow> rows) :
        base(
            $"{PaymentVariantSummary.Name} {v.Year}",
            $"{PaymentVariantSummary.Name} Lese {v.Year}",
            v.Name,
            rows,
            FieldNames
        ) { }

    /// <summary>
    /// Each entry gives a PaymentRow property, its column header, an optional unit and a number for
    /// DataTable. The three contract columns list one pipe-separated unit per tuple element: weight
    /// in kg, then the minimum and maximum price per kg.
    /// </summary>
    private static readonly (string, string, string?, int?)[] FieldNames = [
        ("Type", "Typ", null, 10),
        ("Variety", "Sorte", null, 40),
        ("Attribute", "Attribut", null, 20),
        ("Cultivation", "Bewirt.", null, 20),
        ("QualityLevel", "Qualitätsstufe", null, 30),
        ("Oe", "Gradation", "°Oe", 20),

        ("UnCtrd", "ungebunden", "kg|€/kg|€/kg", 60),
        ("LowCtrd", "attributlos gebunden", "kg|€/kg|€/kg", 60),
        ("Ctrd", "gebunden", "kg|€/kg|€/kg", 60),
        ("Amount", "Gesamt", "€", 25),
    ];

    public static async Task<PaymentVariantSummaryData> ForPaymentVariant(PaymentVar v,
            DbSet<PaymentVariantSummaryRow> table) {
        var rows = await FromDbSet(table, v.Year, v.AvNr);
        // A price stays null when the group has no bucket of that category; otherwise DecFromDb
        // scales the stored integer by the season's precision.
        return new PaymentVariantSummaryData(v, rows.Select(r => new PaymentRow(
            r.Type,
            r.Variety,
            r.Attribute,
            r.Cultivation,
            r.QualityLevel,
            r.Oe,
            (
                r.WeightUnCtrd,
                r.MinPriceUnCtrd.HasValue ? Utils.DecFromDb(r.MinPriceUnCtrd.Value, v.Season.Precision) : null,
                r.MaxPriceUnCtrd.HasValue ? Utils.DecFromDb(r.MaxPriceUnCtrd.Value, v.Season.Precision) : null
            ),
            (
                r.WeightLowCtrd,
                r.MinPriceLowCtrd.HasValue ? Utils.DecFromDb(r.MinPriceLowCtrd.Value, v.Season.Precision) : null,
                r.MaxPriceLowCtrd.HasValue ? Utils.DecFromDb(r.MaxPriceLowCtrd.Value, v.Season.Precision) : null
            ),
            (
                r.WeightCtrd,
                r.MinPriceCtrd.HasValue ? Utils.DecFromDb(r.MinPriceCtrd.Value, v.Season.Precision) : null,
                r.MaxPriceCtrd.HasValue ? Utils.DecFromDb(r.MaxPriceCtrd.Value, v.Season.Precision) : null
            ),
            Utils.DecFromDb(r.Amount, v.Season.Precision)
        )).ToArray());
    }

    /// <summary>
    /// FromSql turns the interpolated values into query parameters. Oe is derived from kmw: kmw 17
    /// gives 17 × (4.54 + 0.374) = 83.538, which rounds to 84. A discr of '_' is uncontracted. A
    /// discr equal to the part's attribute, or '' when the part has none, is contracted. Anything
    /// else is contracted without that attribute. MIN and MAX use NULL outside a category so other
    /// buckets leave the range alone, while SUM uses 0. Grouping and ordering by q.min_kmw sorts
    /// quality levels by minimum KMW rather than by name.
    /// </summary>
    private static async Task<IEnumerable<PaymentVariantSummaryRow>> FromDbSet(DbSet<PaymentVariantSummaryRow> table,
            int year, int avnr) =>
        await table.FromSql($"""
            SELECT v.type AS type,
                   v.name AS variety,
                   a.name AS attribute,
                   c.name AS cultivation,
                   q.name AS quality_level,
                   ROUND(kmw * (4.54 + 0.022 * kmw)) AS oe,
                   SUM(IIF(w.discr = '_', w.value, 0)) AS weight_unctrd,
                   MIN(IIF(w.discr = '_', b.price, NULL)) AS min_price_unctrd,
                   MAX(IIF(w.discr = '_', b.price, NULL)) AS max_price_unctrd,
                   SUM(IIF(w.discr NOT IN (COALESCE(p.attrid, ''), '_'), w.value, 0)) AS weight_lowctrd,
                   MIN(IIF(w.discr NOT IN (COALESCE(p.attrid, ''), '_'), b.price, NULL)) AS min_price_lowctrd,
                   MAX(IIF(w.discr NOT IN (COALESCE(p.attrid, ''), '_'), b.price, NULL)) AS max_price_lowctrd,
                   SUM(IIF(w.discr = COALESCE(p.attrid, ''), w.value, 0)) AS weight_ctrd,
                   MIN(IIF(w.discr = COALESCE(p.attrid, ''), b.price, NULL)) AS min_price_ctrd,
                   MAX(IIF(w.discr = COALESCE(p.attrid, ''), b.price, NULL)) AS max_price_ctrd,
                   SUM(b.amount) AS amount
            FROM payment_delivery_part_bucket b
                LEFT JOIN delivery_part_bucket w ON (w.year, w.did, w.dpnr, w.bktnr) = (b.year, b.did, b.dpnr, b.bktnr)
                LEFT JOIN delivery_part p ON (p.year, p.did, p.dpnr) = (b.year, b.did, b.dpnr)
                LEFT JOIN wine_variety v ON v.sortid = p.sortid
                LEFT JOIN wine_attribute a ON a.attrid = p.attrid
                LEFT JOIN wine_cultivation c ON c.cultid = p.cultid
                LEFT JOIN wine_quality_level q ON q.qualid = p.qualid
            WHERE p.year = {year} AND b.avnr = {avnr}
            GROUP BY variety, attribute, cultivation, q.min_kmw, oe
            ORDER BY variety, attribute, cultivation, q.min_kmw, oe
            """).ToListAsync();

    /// <summary>
    /// Each contract tuple holds the weight, then the minimum and maximum price.
    /// </summary>
    public record struct PaymentRow(
        string Type,
        string Variety,
        string? Attribute,
        string? Cultivation,
        string QualityLevel,
        double Oe,
        (int, decimal?, decimal?) UnCtrd,
        (int, decimal?, decimal?) LowCtrd,
        (int, decimal?, decimal?) Ctrd,
        decimal Amount
    );
}

/// <summary>
/// Receives the query's columns by their aliases; prices and the amount are still raw integers
/// before DecFromDb.
/// </summary>
[Keyless]
public class PaymentVariantSummaryRow {
    [Column("type")]
    public required string Type { get; set; }
    [Column("variety")]
    public required string Variety { get; set; }
    [Column("attribute")]
    public string? Attribute { get; set; }
    [Column("cultivation")]
    public string? Cultivation { get; set; }
    [Column("quality_level")]
    public required string QualityLevel { get; set; }
    [Column("oe")]
    public double Oe { get; set; }

    [Column("weight_unctrd")]
    public int WeightUnCtrd { get; set; }
    [Column("min_price_unctrd")]
    public long? MinPriceUnCtrd { get; set; }
    [Column("max_price_unctrd")]
    public long? MaxPriceUnCtrd { get; set; }

    [Column("weight_lowctrd")]
    public int WeightLowCtrd { get; set; }
    [Column("min_price_lowctrd")]
    public long? MinPriceLowCtrd { get; set; }
    [Column("max_price_lowctrd")]
    public long? MaxPriceLowCtrd { get; set; }

    [Column("weight_ctrd")]
    public int WeightCtrd { get; set; }
    [Column("min_price_ctrd")]
    public long? MinPriceCtrd { get; set; }
    [Column("max_price_ctrd")]
    public long? MaxPriceCtrd { get; set; }

    [Column("amount")]
    public long Amount { get; set; }
}
