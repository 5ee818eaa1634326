/*
 * Lists every area commitment row in force in a given season, with the member's name and address
 * and a delivery minimum and maximum derived from its area. The raw SQL in FromDbSet maps straight
 * onto MemberAreaComsRow, ForSeason wraps the rows unchanged in a MemberAreaComsData, and
 * FieldNames gives the DataTable its columns. Rows come sorted by member, variety, attribute,
 * cultivation and parcel numbers.
 */
using System.ComponentModel.DataAnnotations.Schema;

using Microsoft.EntityFrameworkCore;

namespace Elwig.Models.Dtos;

class MemberAreaComsData : DataTable<MemberAreaComsRow>
{
    public MemberAreaComsData(IEnumerable<MemberAreaComsRow> rows, int year)
        : base("Flächenbindungen", $"Flächenbindungen pro Mitglied {year}", rows, FieldNames) {}

    /// <summary>
    /// Unlike the under-delivery report, no grouping is needed here: one query row becomes one
    /// report row.
    /// </summary>
    public static async Task<MemberAreaComsData> ForSeason(DbSet<MemberAreaComsRow> table, int year)
    {
        var rows = await FromDbSet(table, year);
        return new(rows, year);
    }

    /// <summary>
    /// A row is included when year_from and year_to enclose the season year, with a NULL bound
    /// counting as open. Area is in m², so dividing by 10000 turns the per-hectare rates into kg:
    /// 5000 m² at 6000 kg/ha gives min_kg 3000. A missing min_kg_per_ha counts as 0. For max_kg the
    /// attribute's limit is used when present, and the two-argument MIN caps it at the season's
    /// limit.
    /// </summary>
    private static async Task<IEnumerable<MemberAreaComsRow>> FromDbSet(DbSet<MemberAreaComsRow> table, int year)
        => await table.FromSql($"""
            SELECT m.mgnr, m.name AS name_1,
                   COALESCE(m.prefix || ' ', '') || m.given_name ||
                   COALESCE(' ' || m.middle_names, '') || COALESCE(' ' || m.suffix, '') AS name_2,
                   p.plz, o.name AS ort, m.address,
                   t.sortid, t.attrid, c.cultid,
                   c.gstnr, c.area,
                   CAST(ROUND(area * COALESCE(t.min_kg_per_ha, 0) / 10000.0, 0) AS INTEGER) AS min_kg,
                   CAST(ROUND(area * MIN(COALESCE(a.max_kg_per_ha, s.max_kg_per_ha), s.max_kg_per_ha) / 10000.0, 0) AS INTEGER) AS max_kg
            FROM v_virtual_season s, area_commitment c
                JOIN area_commitment_type t ON t.vtrgid = c.vtrgid
                LEFT JOIN wine_attribute a ON a.attrid = t.attrid
                LEFT JOIN member m ON m.mgnr = c.mgnr
                LEFT JOIN AT_plz_dest p ON p.id = m.postal_dest
                LEFT JOIN AT_ort o ON o.okz = p.okz
            WHERE s.year = {year} AND
                  (year_from IS NULL OR year_from <= s.year) AND
                  (year_to IS NULL OR year_to >= s.year)
            ORDER BY c.mgnr, t.sortid, t.attrid, c.cultid, c.gstnr;
            """).ToListAsync();

    private static readonly (string, string, string?, int)[] FieldNames =
    [
        (nameof(MemberAreaComsRow.MgNr), "MgNr.", null, 12),
        (nameof(MemberAreaComsRow.Name1), "Name", null, 40),
        (nameof(MemberAreaComsRow.Name2), "Vorname", null, 40),
        (nameof(MemberAreaComsRow.Address), "Adresse", null, 60),
        (nameof(MemberAreaComsRow.Plz), "PLZ", null, 10),
        (nameof(MemberAreaComsRow.Locality), "Ort", null, 60),
        (nameof(MemberAreaComsRow.SortId), "Sorte", null, 12),
        (nameof(MemberAreaComsRow.AttrId), "Attribut", null, 16),
        (nameof(MemberAreaComsRow.CultId), "Bewirt.", null, 16),
        (nameof(MemberAreaComsRow.GstNr), "Parzelle(n)", null, 25),
        (nameof(MemberAreaComsRow.Area), "Fläche", "m²", 22),
        (nameof(MemberAreaComsRow.MinKg), "Lieferpflicht", "kg", 22),
        (nameof(MemberAreaComsRow.MaxKg), "Lieferrecht", "kg", 22),
    ];
}

/// <summary>
/// Keyless entity bound to the query's column aliases; it serves as both query result and report
/// row.
/// </summary>
[Keyless]
public class MemberAreaComsRow
{
    [Column("mgnr")] public int MgNr { get; set; }
    [Column("name_1")] public required string Name1 { get; set; }
    [Column("name_2")] public string? Name2 { get; set; }
    [Column("address")] public required string Address { get; set; }
    [Column("plz")] public int Plz { get; set; }
    [Column("ort")] public required string Locality { get; set; }
    [Column("sortid")] public required string SortId { get; set; }
    [Column("attrid")] public string? AttrId { get; set; }
    [Column("cultid")] public string? CultId { get; set; }
    [Column("gstnr")] public required string GstNr { get; set; }
    [Column("area")] public int Area { get; set; }
    [Column("min_kg")] public int MinKg { get; set; }
    [Column("max_kg")] public int MaxKg { get; set; }
}
