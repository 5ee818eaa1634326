/*
 * Builds a per-member table of area commitments for one year. ForSeason runs a raw SQL query
 * through FromDbSet, which yields one MemberAreaCmtTotalsRowSingle per member and bucket. It then
 * groups those rows by MgNr and turns each group into one MemberAreaCmtTotalsRow whose array
 * fields hold that member's buckets side by side.
 */
using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Elwig.Models.Dtos;

internal class MemberAreaCmtTotalsData(IEnumerable<MemberAreaCmtTotalsRow> rows, int year)
    : DataTable<MemberAreaCmtTotalsRow>("Gebundene Fläche", $"Gebundene Fläche pro Mitglied {year}", rows, FieldNames)
{
    public static async Task<MemberAreaCmtTotalsData> ForSeason(DbSet<MemberAreaCmtTotalsRowSingle> table, int year)
    {
        // FromDbSet has already loaded the list, so this GroupBy runs in memory. Groups appear in
        // order of first MgNr, keep the SQL bucket ordering inside, and are never empty.
        var query = (await FromDbSet(table, year)).GroupBy(r => r.MgNr,
        (k, g) => new MemberAreaCmtTotalsRow(g));
        return new MemberAreaCmtTotalsData(query, year);
    }

    /// <summary>
    /// Each first element names a MemberAreaCmtTotalsRow member; the array-valued ones carry one
    /// value per bucket.
    /// </summary>
    private static readonly (string, string, string?, int)[] FieldNames = [
        ("MgNr", "MgNr.", null, 12),
        ("Name1", "Name", null, 40),
        ("Name2", "Vorname", null, 40),
        ("Address", "Adresse", null, 60),
        ("Plz", "PLZ", null, 10),
        ("Locality", "Ort", null, 60),
        ("SortIds", "Sorte", null, 12),
        ("AttrIds", "Attribut", null, 16),
        ("Areas", "Fläche", "m²", 22),
        ("DeliveryObligations", "Lieferpflicht", "kg", 22),
        ("DeliveryRights", "Lieferrecht", "kg", 22)
    ];

    private static async Task<IEnumerable<MemberAreaCmtTotalsRowSingle>> FromDbSet(DbSet<MemberAreaCmtTotalsRowSingle> table, int year)
    {
        // The interpolated year becomes a query parameter. With standard SQL concatenation, a null
        // given_name makes name_2 null, hence the nullable Name2. The optional name parts add a
        // space only when present.
        return await table.FromSql($"""
            SELECT m.mgnr, m.name AS name_1,
                   COALESCE(m.prefix || ' ', '') || m.given_name ||
                   COALESCE(' ' || m.middle_names, '') || COALESCE(' ' || m.suffix, '') AS name_2,
                   p.plz, o.name AS ort, m.address,
                   c.bucket, c.area, c.min_kg, c.max_kg
            FROM v_area_commitment_bucket_strict c
                LEFT JOIN member m ON m.mgnr = c.mgnr
                LEFT JOIN AT_plz_dest p ON p.id = m.postal_dest
                LEFT JOIN AT_ort o ON o.okz = p.okz
            WHERE c.year = {year}
            ORDER BY m.mgnr, c.bucket
            """).ToListAsync();
    }
}

public class MemberAreaCmtTotalsRow
{
    public int MgNr;
    public string Name1;
    public string Name2;
    public string Address;
    public int Plz;
    public string Locality;

    public string[] SortIds;
    public string[] AttrIds;
    public int[] Areas;
    public int[] DeliveryObligations;
    public int[] DeliveryRights;

    /// <summary>
    /// Member fields come from the first row. The arrays keep the group's order, so index i in each
    /// array describes the same bucket.
    /// </summary>
    public MemberAreaCmtTotalsRow(IEnumerable<MemberAreaCmtTotalsRowSingle> rows)
    {
        var first = rows.First();

        MgNr = first.MgNr;
        Name1 = first.Name1;
        Name2 = first.Name2;
        Address = first.Address;
        Plz = first.Plz;
        // Keeps only the text before the first comma, e.g. "A, B" becomes "A".
        Locality = first.Locality.Split(",")[0];
        // Splits each bucket id after its second character, e.g. "ABC" gives sort "AB" and
        // attribute "C".
        SortIds = [.. rows.Select(r => r.VtrgId[..2])];
        AttrIds = [.. rows.Select(r => r.VtrgId[2..])];
        Areas = [.. rows.Select(r => r.Area)];
        DeliveryObligations = [.. rows.Select(r => r.MinKg)];
        DeliveryRights = [.. rows.Select(r => r.MaxKg)];
    }
}

[Keyless]
public class MemberAreaCmtTotalsRowSingle
{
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
    [Column("min_kg")]
    public int MinKg { get; set; }
    [Column("max_kg")]
    public int MaxKg { get; set; }
}
