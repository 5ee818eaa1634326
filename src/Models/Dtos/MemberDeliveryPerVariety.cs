/*
 * Builds two member delivery reports as tables of rows with parallel per-member arrays. The
 * filtered report sums delivery part weights in the database per member, variety, attribute and
 * cultivation, then regroups the results in memory into one row per member. The season report
 * reads one row per member and bucket from a raw SQL query that pairs committed area with
 * delivered weight, then folds them into one row per member. That row works out its yield per
 * hectare whenever it is read.
 */
using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Threading.Tasks;

namespace Elwig.Models.Dtos;

public class MemberDeliveryPerVarietyData : DataTable<MemberDeliveryPerVarietyRow> {
    /// <summary>
    /// Each entry pairs a row member name with a column title, an optional unit and a width, and is
    /// passed to the base table along with the rows.
    /// </summary>
    private static readonly (string Name, string Title, string? Unit, int? Width)[] FieldNames = [
        (nameof(MemberDeliveryPerVarietyRow.MgNr), "MgNr.", null, 12),
        (nameof(MemberDeliveryPerVarietyRow.Name1), "Name", null, 40),
        (nameof(MemberDeliveryPerVarietyRow.Name2), "Vorname", null, 40),
        (nameof(MemberDeliveryPerVarietyRow.Address), "Adresse", null, 60),
        (nameof(MemberDeliveryPerVarietyRow.Plz), "PLZ", null, 10),
        (nameof(MemberDeliveryPerVarietyRow.Locality), "Ort", null, 60),
        (nameof(MemberDeliveryPerVarietyRow.SortIds), "Sorte", null, 12),
        (nameof(MemberDeliveryPerVarietyRow.AttrIds), "Attribut", null, 16),
        (nameof(MemberDeliveryPerVarietyRow.CultIds), "Bewirt.", null, 16),
        (nameof(MemberDeliveryPerVarietyRow.Weights), "Geliefert", "kg", 22),
    ];

    /// <summary>
    /// Filter names are joined into the subtitle, so ["A", "B"] gives "A / B" and an empty list
    /// gives an empty string.
    /// </summary>
    public MemberDeliveryPerVarietyData(IEnumerable<MemberDeliveryPerVarietyRow> rows, List<string> filterNames)
        : base("Liefermengen pro Sorte", "Liefermengen pro Mitglied, Sorte, Attribut und Bewirtschaftungsart",
               string.Join(" / ", filterNames), rows, FieldNames) {
    }

    public static async Task<MemberDeliveryPerVarietyData> FromQuery(IQueryable<DeliveryPart> query, List<string> filterNames) {
        // The first grouping and the Sum run in the database. After ToListAsync, the second
        // grouping runs in memory on the member fields alone, using value equality of the
        // anonymous key. For example, 500 kg and 300 kg of two varietal combinations for one
        // member give one row whose arrays each have two entries.
        return new MemberDeliveryPerVarietyData((await query
            .GroupBy(p => new {
                p.Delivery.MgNr, p.Delivery.Member.Name, p.Delivery.Member.GivenName,
                p.Delivery.Member.Address, p.Delivery.Member.PostalDest.AtPlz!.Plz,
                Ort = p.Delivery.Member.PostalDest.AtPlz.Ort!.Name,
                p.SortId, p.AttrId, p.CultId,
            }).Select(g => new {
                g.Key, Weight = g.Sum(p => p.Weight),
            }).ToListAsync()).GroupBy(g => new {
                g.Key.MgNr, g.Key.Name, g.Key.GivenName, g.Key.Address, g.Key.Plz, g.Key.Ort,
            }).Select(g => new MemberDeliveryPerVarietyRow {
                MgNr = g.Key.MgNr,
                Name1 = g.Key.Name,
                Name2 = g.Key.GivenName,
                Address = g.Key.Address,
                Plz = g.Key.Plz,
                Locality = g.Key.Ort,
                SortIds = g.Select(d => d.Key.SortId).ToArray(),
                AttrIds = g.Select(d => d.Key.AttrId).ToArray(),
                CultIds = g.Select(d => d.Key.CultId).ToArray(),
                Weights = g.Select(d => d.Weight).ToArray(),
            }), filterNames);
    }
}

/// <summary>
/// Index i of SortIds, AttrIds, CultIds and Weights describes one combination, so the four arrays
/// always have the same length.
/// </summary>
public class MemberDeliveryPerVarietyRow {
    public required int    MgNr;
    public required string Name1;
    public required string Name2;
    public required string Address;
    public required int    Plz;
    public required string Locality;
    public required string[] SortIds;
    public required string[] AttrIds;
    public required string[] CultIds;
    public required int[]    Weights;
}


public class MemberDeliveryYieldsPerVarietyData : DataTable<MemberDeliveryYieldsPerVarietyRow> {
    private static readonly (string Name, string Title, string? Unit, int Width)[] FieldNames = [
        (nameof(MemberDeliveryPerVarietyRow.MgNr), "MgNr.", null, 12),
        (nameof(MemberDeliveryPerVarietyRow.Name1), "Name", null, 40),
        (nameof(MemberDeliveryPerVarietyRow.Name2), "Vorname", null, 40),
        (nameof(MemberDeliveryPerVarietyRow.Address), "Adresse", null, 60),
        (nameof(MemberDeliveryPerVarietyRow.Plz), "PLZ", null, 10),
        (nameof(MemberDeliveryPerVarietyRow.Locality), "Ort", null, 60),
        (nameof(MemberDeliveryPerVarietyRow.SortIds), "Sorte", null, 12),
        (nameof(MemberDeliveryPerVarietyRow.AttrIds), "Attribut", null, 16),
        (nameof(MemberDeliveryPerVarietyRow.Weights), "Geliefert", "kg", 22),
        (nameof(MemberDeliveryYieldsPerVarietyRow.Areas), "Fläche", "m²", 22),
        (nameof(MemberDeliveryYieldsPerVarietyRow.Yields), "Ertrag", "kg/ha", 22),
    ];

    public MemberDeliveryYieldsPerVarietyData(IEnumerable<MemberDeliveryYieldsPerVarietyRow> rows, int year)
        : base("Liefermengen", $"Liefermengen pro Mitglied, Sorte und Attribut {year}", rows, FieldNames) {

    }

    /// <summary>
    /// The SQL orders rows by member and bucket. In-memory GroupBy keeps that order, so each
    /// member's arrays follow bucket order.
    /// </summary>
    public static async Task<MemberDeliveryYieldsPerVarietyData> ForSeason(DbSet<MemberDeliveryPerVarietyRowSingle> table, int year) {
        return new MemberDeliveryYieldsPerVarietyData((await FromDbSet(table, year))
            .GroupBy(r => r.MgNr, (k, g) => new MemberDeliveryYieldsPerVarietyRow(g)), year);
    }

    private static async Task<IEnumerable<MemberDeliveryPerVarietyRowSingle>> FromDbSet(DbSet<MemberDeliveryPerVarietyRowSingle> table, int year) {
        // FromSql turns the interpolated year into a query parameter. The two halves of the UNION
        // are left joins in opposite directions, so buckets with area but no deliveries appear,
        // and so do deliveries without area. COALESCE fills the missing side with 0. When a bucket
        // has both, the two halves give the same row, and UNION keeps only one. In SQLite, NULL ||
        // ' ' is NULL, so name_2 leaves out a prefix, middle names or suffix that is missing.
        return await table.FromSql($"""
            SELECT m.mgnr, m.name AS name_1,
                   COALESCE(m.prefix || ' ', '') || m.given_name ||
                   COALESCE(' ' || m.middle_names, '') || COALESCE(' ' || m.suffix, '') AS name_2,
                   p.plz, o.name AS ort, m.address,
                   v.bucket, v.weight, v.area
            FROM (
                    SELECT c.year AS year,
                           c.mgnr AS mgnr,
                           c.bucket AS bucket,
                           COALESCE(d.weight, 0) AS weight,
                           COALESCE(c.area, 0) AS area
                    FROM v_area_commitment_bucket_strict c
                        LEFT JOIN v_delivery_bucket_strict d ON (d.year, d.mgnr, d.bucket) = (c.year, c.mgnr, c.bucket)
                    WHERE c.year = {year}
                    UNION
                    SELECT d.year,
                           d.mgnr,
                           d.bucket,
                           COALESCE(d.weight, 0),
                           COALESCE(c.area, 0)
                    FROM v_delivery_bucket_strict d
                        LEFT JOIN v_area_commitment_bucket_strict c ON (c.year, c.mgnr, c.bucket) = (d.year, d.mgnr, d.bucket)
                    WHERE d.year = {year}
                ) v
                LEFT JOIN member m ON m.mgnr = v.mgnr
                LEFT JOIN AT_plz_dest p ON p.id = m.postal_dest
                LEFT JOIN AT_ort o ON o.okz = p.okz
            ORDER BY m.mgnr, v.bucket
            """).ToListAsync();
    }
}

/// <summary>
/// Areas, Weights, SortIds and AttrIds are parallel arrays with one entry per bucket.
/// </summary>
public class MemberDeliveryYieldsPerVarietyRow {
    public int    MgNr;
    public string Name1;
    public string Name2;
    public string Address;
    public int    Plz;
    public string Locality;
    public string[] SortIds;
    public string[] AttrIds;
    public int[]    Areas;
    public int[]    Weights;
    /// <summary>
    /// Weight is in kg and area in m², and 1 ha is 10 000 m². For example, 6000 kg on 5000 m² gives
    /// 6000 * 10 000 / 5000 = 12 000 kg/ha. Integer division truncates, and a bucket whose area is
    /// zero or negative yields null.
    /// </summary>
    public int?[]   Yields => [..Weights.Zip(Areas).Select(i => i.Item2 <= 0 ? null : (int?)(i.Item1 * 10_000 / i.Item2))];

    /// <summary>
    /// The rows must not be empty, because First throws otherwise. GroupBy never produces an empty
    /// group. The member fields come from the first row because every row in the group shares the
    /// same MgNr.
    /// </summary>
    public MemberDeliveryYieldsPerVarietyRow(IEnumerable<MemberDeliveryPerVarietyRowSingle> rows) {
        var r = rows.First();
        MgNr = r.MgNr;
        Name1 = r.Name1;
        Name2 = r.Name2;
        Address = r.Address;
        Plz = r.Plz;
        // Only the text before the first comma is kept, so "X, Y" becomes "X".
        Locality = r.Locality.Split(",")[0];

        // The first two characters of the bucket are the variety, and the remainder is the
        // attribute. For example, "GVK" gives "GV" and "K", and a two-character bucket gives an
        // empty attribute.
        SortIds = [..rows.Select(r => r.VtrgId[..2])];
        AttrIds = [..rows.Select(r => r.VtrgId[2..])];
        Areas = [..rows.Select(r => r.Area)];
        Weights = [..rows.Select(r => r.Weight)];
    }
}

/// <summary>
/// The rows come from raw SQL without a key. The Column names match the aliases in the SELECT, and
/// the bucket column maps to VtrgId.
/// </summary>
[Keyless]
public class MemberDeliveryPerVarietyRowSingle {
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
    public required string Locality { get; set; }
    [Column("bucket")]
    public required string VtrgId { get; set; }
    [Column("area")]
    public int Area { get; set; }
    [Column("weight")]
    public int Weight { get; set; }
}
