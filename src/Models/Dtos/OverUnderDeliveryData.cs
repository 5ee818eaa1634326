/*
 * Loads one row per member for a season with a single raw SQL query and shows the same rows as
 * three tables: all shares together, red only and white only. Each row holds the shares, the
 * delivery obligation and right derived from them, and the delivered weight. Computed properties
 * compare the weight with those limits. The three tables differ only in the field list they pass
 * to the DataTable base, so each reads a different group of properties from the shared rows.
 */
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Elwig.Models.Dtos;

public partial class OverUnderDeliveryData : DataTable<OverUnderDeliveryRow> {
    /// <summary>
    /// These are the columns for the combined figures. The red and white lists below keep the same
    /// headers and numbers and swap in the colour-specific properties. The "kg|%" unit sits on the
    /// column whose property is a (kg, percent) tuple.
    /// </summary>
    private static readonly (string, string, string?, int)[] FieldNames = [
        ("MgNr", "MgNr.", null, 12),
        ("Name1", "Name", null, 40),
        ("Name2", "Vorname", null, 40),
        ("Address", "Adresse", null, 60),
        ("Plz", "PLZ", null, 10),
        ("Locality", "Ort", null, 60),
        ("Shares", "GA", null, 10),
        ("DeliveryObligation", "Lieferpflicht", "kg", 22),
        ("DeliveryRight", "Lieferrecht", "kg", 22),
        ("WeightTotal", "Geliefert", "kg", 22),
        ("OverUnderDelivery", "Über-/Unterliefert", "kg|%", 34),
    ];

    private static readonly (string, string, string?, int)[] FieldNamesRed = [
        ("MgNr", "MgNr.", null, 12),
        ("Name1", "Name", null, 40),
        ("Name2", "Vorname", null, 40),
        ("Address", "Adresse", null, 60),
        ("Plz", "PLZ", null, 10),
        ("Locality", "Ort", null, 60),
        ("SharesRed", "GA", null, 10),
        ("DeliveryObligationRed", "Lieferpflicht", "kg", 22),
        ("DeliveryRightRed", "Lieferrecht", "kg", 22),
        ("WeightRed", "Geliefert", "kg", 22),
        ("OverUnderDeliveryRed", "Über-/Unterliefert", "kg|%", 34),
    ];

    private static readonly (string, string, string?, int)[] FieldNamesWhite = [
        ("MgNr", "MgNr.", null, 12),
        ("Name1", "Name", null, 40),
        ("Name2", "Vorname", null, 40),
        ("Address", "Adresse", null, 60),
        ("Plz", "PLZ", null, 10),
        ("Locality", "Ort", null, 60),
        ("SharesWhite", "GA", null, 10),
        ("DeliveryObligationWhite", "Lieferpflicht", "kg", 22),
        ("DeliveryRightWhite", "Lieferrecht", "kg", 22),
        ("WeightWhite", "Geliefert", "kg", 22),
        ("OverUnderDeliveryWhite", "Über-/Unterliefert", "kg|%", 34),
    ];

    /// <summary>
    /// The combined table, with the season year in its title.
    /// </summary>
    public OverUnderDeliveryData(IEnumerable<OverUnderDeliveryRow> rows, int year)
        : base("Über-Unterlieferungen", $"Über- und Unterlieferungen laut gezeichneten Geschäftsanteilen {year}", rows, FieldNames) {
    }

    /// <summary>
    /// The table of one colour: "R" red, "W" white.
    /// </summary>
    public OverUnderDeliveryData(IEnumerable<OverUnderDeliveryRow> rows, int year, string colour)
        : base($"Über-Unterlieferungen {colour}", $"Über- und Unterlieferungen laut gezeichneten Geschäftsanteilen {(colour == "R" ? "Rot" : "Weiß")} {year}", rows, colour == "R" ? FieldNamesRed : FieldNamesWhite) {
    }

    /// <summary>
    /// The query runs once, and its list is shared by all three tables, returned in the order
    /// total, red, white.
    /// </summary>
    public static async Task<(OverUnderDeliveryData, OverUnderDeliveryData, OverUnderDeliveryData)> ForSeason(DbSet<OverUnderDeliveryRow> table, int year)
    {
        // FromSql turns the {0} placeholder into a query parameter instead of pasting year into
        // the SQL text. A null name part makes its || expression null, so COALESCE yields an empty
        // string and adds no space. Obligation and right are shares times the per-share minimum or
        // maximum, and colour limits fall back to the general limit, then 0. Missing deliveries
        // give weight 0. Listed are active members or those with delivered weight, sorted by
        // weight as a percentage of the summed rights, then by member number.
        var rows = await table.FromSql(FormattableStringFactory.Create(
            """
            SELECT m.mgnr, m.name AS name_1,
                   COALESCE(m.prefix || ' ', '') || m.given_name ||
                   COALESCE(' ' || m.middle_names, '') || COALESCE(' ' || m.suffix, '') AS name_2,
                   p.plz, o.name AS ort, m.address, h.shares, h.shares_red, h.shares_white,
                   h.shares * COALESCE(s.min_kg_per_share, 0) AS min_kg,
                   h.shares * COALESCE(s.max_kg_per_share, 0) AS max_kg,
                   h.shares_red * COALESCE(s.min_kg_per_share_red, s.min_kg_per_share, 0) AS min_kg_red,
                   h.shares_red * COALESCE(s.max_kg_per_share_red, s.max_kg_per_share, 0) AS max_kg_red,
                   h.shares_white * COALESCE(s.min_kg_per_share_white, s.min_kg_per_share, 0) AS min_kg_white,
                   h.shares_white * COALESCE(s.max_kg_per_share_white, s.max_kg_per_share, 0) AS max_kg_white,
                   COALESCE(d.weight_total, 0) AS weight_total,
                   COALESCE(d.weight_red, 0) AS weight_red,
                   COALESCE(d.weight_white, 0) AS weight_white
            FROM season s, member m
                LEFT JOIN AT_plz_dest p ON p.id = m.postal_dest
                LEFT JOIN AT_ort o ON o.okz = p.okz
                LEFT JOIN v_member_history h ON (h.year, h.mgnr) = (s.year, m.mgnr)
                LEFT JOIN v_stat_member d ON (d.year, d.mgnr) = (s.year, m.mgnr)
            WHERE s.year = {0} AND (m.active = TRUE OR d.weight_total > 0)
            ORDER BY 100.0 * weight_total / (max_kg + max_kg_red + max_kg_white), m.mgnr
            """, year
        )).ToListAsync();
        return (
            new OverUnderDeliveryData(rows, year),
            new OverUnderDeliveryData(rows, year, "R"),
            new OverUnderDeliveryData(rows, year, "W")
        );
    }
}

/// <summary>
/// As a keyless type it is filled from queries and not change-tracked. Each Column name must match
/// an alias in the SELECT of ForSeason.
/// </summary>
[Keyless]
public class OverUnderDeliveryRow {
    [Column("mgnr")]
    public int MgNr { get; set; }

    [Column("name_1")]
    public required string Name1 { get; set; }

    [Column("name_2")]
    public string? Name2 { get; set; }

    [Column("address")]
    public required string Address { get; set; }

    [Column("plz")]
    public int Plz { get; set; }

    [Column("ort")]
    public required string LocalityFull { get; set; }

    /// <summary>
    /// Returns the text before the first comma of the place name, or the whole name if it has no
    /// comma.
    /// </summary>
    [NotMapped]
    public string Locality => LocalityFull.Split(",")[0];

    [Column("shares")]
    public int Shares { get; set; }

    [Column("shares_red")]
    public int SharesRed { get; set; }

    [Column("shares_white")]
    public int SharesWhite { get; set; }

    [Column("min_kg")]
    public int DeliveryObligation { get; set; }

    [Column("max_kg")]
    public int DeliveryRight { get; set; }

    /// <summary>
    /// A weight between obligation and right, inclusive, gives (null, null). Above the right it
    /// gives the excess in kg and the percent over the right. Below the obligation it gives the
    /// negative shortfall and the percent under it. Example: with obligation 1000 and right 1500, a
    /// weight of 1800 gives (300, 20.0) and a weight of 800 gives (-200, -20.0).
    /// </summary>
    [NotMapped]
    public (int?, double?) OverUnderDelivery {
        get {
            if (WeightTotal >= DeliveryObligation) {
                if (WeightTotal <= DeliveryRight) {
                    return (null, null);
                }
                return (WeightTotal - DeliveryRight, WeightTotal * 100.0 / DeliveryRight - 100.0);
            }
            return (WeightTotal - DeliveryObligation, WeightTotal * 100.0 / DeliveryObligation - 100.0);
        }
    }

    [Column("min_kg_red")]
    public int DeliveryObligationRed { get; set; }

    [Column("max_kg_red")]
    public int DeliveryRightRed { get; set; }

    /// <summary>
    /// Same rule as OverUnderDelivery, using the red weight and red limits.
    /// </summary>
    [NotMapped]
    public (int?, double?) OverUnderDeliveryRed {
        get {
            if (WeightRed >= DeliveryObligationRed) {
                if (WeightRed <= DeliveryRightRed) {
                    return (null, null);
                }
                return (WeightRed - DeliveryRightRed, WeightRed * 100.0 / DeliveryRightRed - 100.0);
            }
            return (WeightRed - DeliveryObligationRed, WeightRed * 100.0 / DeliveryObligationRed - 100.0);
        }
    }

    [Column("min_kg_white")]
    public int DeliveryObligationWhite { get; set; }

    [Column("max_kg_white")]
    public int DeliveryRightWhite { get; set; }

    /// <summary>
    /// Same rule as OverUnderDelivery, using the white weight and white limits.
    /// </summary>
    [NotMapped]
    public (int?, double?) OverUnderDeliveryWhite {
        get {
            if (WeightWhite >= DeliveryObligationWhite) {
                if (WeightWhite <= DeliveryRightWhite) {
                    return (null, null);
                }
                return (WeightWhite - DeliveryRightWhite, WeightWhite * 100.0 / DeliveryRightWhite - 100.0);
            }
            return (WeightWhite - DeliveryObligationWhite, WeightWhite * 100.0 / DeliveryObligationWhite - 100.0);
        }
    }

    /// <summary>
    /// The SQL COALESCE sets all three weights to 0 when a member has no matching statistics row
    /// for the season.
    /// </summary>
    [Column("weight_total")]
    public int WeightTotal { get; set; }

    [Column("weight_red")]
    public int WeightRed { get; set; }

    [Column("weight_white")]
    public int WeightWhite { get; set; }
}
