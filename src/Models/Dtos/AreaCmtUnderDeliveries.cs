/*
 * Builds the report of members who delivered less than their area commitments require in one
 * season. FromDbSet's raw SQL yields one flat row per member and bucket for that year, and
 * ForSeason groups these by member number into one AreaCmtUnderDeliveryRow each. Each grouped row
 * holds parallel per-bucket arrays and is handed with the FieldNames layout to DataTable.
 * Shortfalls are computed from those arrays when read, not stored.
 */
using System.ComponentModel.DataAnnotations.Schema;

using Microsoft.EntityFrameworkCore;

namespace Elwig.Models.Dtos;

public class AreaCmtUnderDeliveryData : DataTable<AreaCmtUnderDeliveryRow>
{
    public AreaCmtUnderDeliveryData(IEnumerable<AreaCmtUnderDeliveryRow> rows, int year)
        : base("Unterlieferungen FB", $"Unterlieferungen laut Flächenbindungen {year}", rows, FieldNames) {}

    public static async Task<AreaCmtUnderDeliveryData> ForSeason(DbSet<AreaCmtUnderDeliveryRowSingle> table, int year)
    {
        // GroupBy keeps the query's ORDER BY m.mgnr, c.bucket, so members stay in number order and
        // index i in every array of a row describes the same bucket.
        var rows = (await FromDbSet(table, year))
            .GroupBy(r => r.MgNr, (k, g) => new AreaCmtUnderDeliveryRow(g));
        return new(rows, year);
    }

    private static async Task<IEnumerable<AreaCmtUnderDeliveryRowSingle>> FromDbSet(DbSet<AreaCmtUnderDeliveryRowSingle> table, int year)
        => await table.FromSql($"""
            SELECT m.mgnr, m.name AS name_1,
                   COALESCE(m.prefix || ' ', '') || m.given_name ||
                   COALESCE(' ' || m.middle_names, '') || COALESCE(' ' || m.suffix, '') AS name_2,
                   p.plz, o.name AS ort, m.address,
                   c.bucket, c.area, u.min_kg, u.weight
            FROM v_area_commitment_bucket_strict c
                LEFT JOIN member m ON m.mgnr = c.mgnr
                LEFT JOIN AT_plz_dest p ON p.id = m.postal_dest
                LEFT JOIN AT_ort o ON o.okz = p.okz
                JOIN v_under_delivery u ON (u.mgnr, u.bucket, u.year) = (m.mgnr, c.bucket, c.year)
            WHERE c.year = {year}
            ORDER BY m.mgnr, c.bucket
            """).ToListAsync();

    /// <summary>
    /// Each entry names a row member, its heading, its unit or null, and a number; Unterliefert has
    /// two units because UnderDeliveries yields a kg and a percent value per bucket.
    /// </summary>
    private static readonly (string, string, string?, int)[] FieldNames =
    [
        (nameof(AreaCmtUnderDeliveryRow.MgNr), "MgNr.", null, 12),
        (nameof(AreaCmtUnderDeliveryRow.Name1), "Name", null, 40),
        (nameof(AreaCmtUnderDeliveryRow.Name2), "Vorname", null, 40),
        (nameof(AreaCmtUnderDeliveryRow.Address), "Adresse", null, 60),
        (nameof(AreaCmtUnderDeliveryRow.Plz), "PLZ", null, 10),
        (nameof(AreaCmtUnderDeliveryRow.Locality), "Ort", null, 60),
        (nameof(AreaCmtUnderDeliveryRow.VtrgIds), "Vertrag", null, 14),
        (nameof(AreaCmtUnderDeliveryRow.Areas), "Fläche", "m²", 16),
        (nameof(AreaCmtUnderDeliveryRow.DeliveryObligations), "Lieferpflicht", "kg", 22),
        (nameof(AreaCmtUnderDeliveryRow.Weights), "Geliefert", "kg", 22),
        (nameof(AreaCmtUnderDeliveryRow.UnderDeliveries), "Unterliefert", "kg|%", 34),
    ];
}

public class AreaCmtUnderDeliveryRow
{
    public int MgNr;
    public string Name1;
    public string? Name2;
    public string Address;
    public int Plz;
    public string Locality;
    public string[] VtrgIds;
    public int[] Areas;
    public int[] DeliveryObligations;
    public int[] Weights;

    /// <summary>
    /// Pairs each delivered weight with the obligation at the same index. A met or exceeded
    /// obligation gives (null, null), otherwise the negative shortfall in kg and percent: weight
    /// 800 against obligation 1000 gives (-200, -20.0).
    /// </summary>
    public (int?, double?)[] UnderDeliveries =>
        this.Weights.Zip(this.DeliveryObligations)
            .Select(v => v.First >= v.Second ? (null, null) : ((int?)(v.First - v.Second), (double?)(v.First * 100.0 / v.Second - 100.0)))
            .ToArray();

    /// <summary>
    /// Member data comes from the first row, so rows must not be empty, because First throws on an
    /// empty sequence; groups from GroupBy never are.
    /// </summary>
    public AreaCmtUnderDeliveryRow(IEnumerable<AreaCmtUnderDeliveryRowSingle> rows)
    {
        var r = rows.First();
        this.MgNr = r.MgNr;
        this.Name1 = r.Name1;
        this.Name2 = r.Name2;
        this.Address = r.Address;
        this.Plz = r.Plz;
        // Keeps only the place name's text before the first comma; a name without a comma is kept
        // whole.
        this.Locality = r.Locality.Split(",")[0];
        this.VtrgIds = rows.Select(r => r.VtrgId).ToArray();
        this.Areas = rows.Select(r => r.Area).ToArray();
        this.DeliveryObligations = rows.Select(r => r.DeliveryObligation).ToArray();
        this.Weights = rows.Select(r => r.Weight).ToArray();
    }
}

/// <summary>
/// One flat query row per member and bucket, bound by the SQL's column aliases; VtrgId holds the
/// bucket column.
/// </summary>
[Keyless]
public class AreaCmtUnderDeliveryRowSingle
{
    [Column("mgnr")] public int MgNr { get; set; }
    [Column("name_1")] public required string Name1 { get; set; }
    [Column("name_2")] public string? Name2 { get; set; }
    [Column("address")] public required string Address { get; set; }
    [Column("plz")] public int Plz { get; set; }
    [Column("ort")] public required string Locality { get; set; }
    [Column("bucket")] public required string VtrgId { get; set; }
    [Column("area")] public int Area { get; set; }
    [Column("min_kg")] public int DeliveryObligation { get; set; }
    [Column("weight")] public int Weight { get; set; }
}
