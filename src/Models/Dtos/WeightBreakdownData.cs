/*
 * Totals a season's delivered weight by type, variety, attribute, cultivation, quality level and
 * contract status, for one branch or for all branches. ForSeason runs the query and wraps the rows
 * in a DataTable whose name is the branch name, or "Gesamt" when no branch is given.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using Elwig.Helpers.Export;
using Elwig.Models.Entities;

namespace Elwig.Models.Dtos;

public class WeightBreakdownData : DataTable<WeightBreakdownRow> {
    public WeightBreakdownData(IEnumerable<WeightBreakdownRow> rows, int year, string name) :
        base(
            name,
            $"Sorten-/Qualitätsaufschlüsselung {year}",
            name,
            rows,
            FieldNames
        ) { }

    /// <summary>
    /// Each entry gives the row property, its header, an optional unit (only Weight has kg) and a
    /// number for DataTable.
    /// </summary>
    private static readonly (string, string, string?, int?)[] FieldNames = [
        ("Type", "R/W", null, 10),
        ("SortId", "Sorte", null, 10),
        ("AttrId", "Attr.", null, 10),
        ("CultId", "Bewirt.", null, 15),
        ("QualId", "Qual.", null, 15),
        ("Contracted", "gebunden", null, 20),
        ("Weight", "Menge", "kg", 20),
    ];

    public static async Task<WeightBreakdownData> ForSeason(DbSet<WeightBreakdownRow> table, int year,
            Branch? branch = null) {
        var data = await FromDbSet(table, year, branch?.ZwstId);
        return new WeightBreakdownData(data, year, branch?.Name ?? "Gesamt");
    }

    /// <summary>
    /// A null zwstid makes the branch condition true for every row, so all branches are summed. The
    /// wine_quality_level join is used only for ordering: type descending, and quality levels by
    /// their minimum KMW.
    /// </summary>
    private static async Task<IEnumerable<WeightBreakdownRow>> FromDbSet(DbSet<WeightBreakdownRow> table, int year,
            string? zwstid) {
        return await table.FromSql($"""
            SELECT type, sortid, attrid, cultid, v.qualid, contracted, SUM(weight) AS weight
            FROM v_stat_total v
                LEFT JOIN wine_quality_level q ON q.qualid = v.qualid
            WHERE year = {year} AND ({zwstid} IS NULL OR zwstid = {zwstid})
            GROUP BY type, sortid, attrid, cultid, v.qualid, contracted
            ORDER BY type DESC, sortid, attrid, cultid, q.min_kmw, contracted
            """).ToListAsync();
    }
}

[Keyless]
public class WeightBreakdownRow {
    [Column("type")]
    public required string Type { get; set; }
    [Column("sortid")]
    public required string SortId { get; set; }
    [Column("attrid")]
    public string? AttrId { get; set; }
    [Column("cultid")]
    public string? CultId { get; set; }
    [Column("qualid")]
    public required string QualId { get; set; }
    [Column("contracted")]
    public required string Contracted { get; set; }
    [Column("weight")]
    public int Weight { get; set; }
}
