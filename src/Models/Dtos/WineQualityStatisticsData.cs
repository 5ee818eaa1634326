/*
 * Turns delivery parts into per-section grade tables of weight and count. FromQuery buckets each
 * part by a grade derived from its Kmw according to mode. It then groups and sorts the parts in
 * the database, and GetSections splits the sorted rows into one section per
 * variety/attribute/cultivation name, each mapping quality id to grade rows. When there is more
 * than one variety section, the rows are re-aggregated per wine type. When that also yields more
 * than one section, they are aggregated again into an overall section, and the summaries are
 * placed before the variety sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;


namespace Elwig.Models.Dtos;

public class WineQualityStatisticsData {
    public QualitySection[] Sections;
    /// <summary>
    /// FromQuery sets this to true only for mode 0, whose grades are the converted whole-number
    /// scale rather than Kmw steps.
    /// </summary>
    public bool UseOe = true;

    public WineQualityStatisticsData(QualitySection[] sections) {
        Sections = sections;
    }

    public record struct QualityRow(string? Variety, string? Attribute, string? Cultivation, string Type,
        string? QualId, double AvgKmw, double Grad, int Num, int Weight);

    /// <summary>
    /// Data maps a quality id to rows of (grade bucket, weight-averaged Kmw held in Deg, part
    /// count, weight sum).
    /// </summary>
    public record struct QualitySection(string Name, string Type, Dictionary<string, (double Grad, double Deg, int Num, int Weight)[]> Data);

    /// <summary>
    /// Rows must arrive sorted by name, then QualId, then Grad. A change of QualId flushes the
    /// collected grades into secrows, and a change of name closes the section, so unsorted input
    /// would split sections or overwrite quality entries.
    /// </summary>
    private static QualitySection[] GetSections(IEnumerable<QualityRow> rows) {
        var result = new List<QualitySection>();
        var map = new Dictionary<double, (double, int, int)>(); // Grad, AvgKmw, Num, Weight
        var secrows = new Dictionary<string, (double, double, int, int)[]>(); // QualId, Grad, AvgKmw, Num, Weight
        string? lastname = null;
        string? lasttype = null;
        string? lastqual = null;
        foreach (var r in rows) {
            // Example: null variety with type W, no attribute and cultivation C gives
            // "Weißweinsorten / C". A type that is neither R nor W falls back to "Gesamt".
            var name = $"{r.Variety ?? (r.Type == "R" ? "Rotweinsorten" : (r.Type == "W" ? "Weißweinsorten" : "Gesamt"))}{(r.Attribute != null ? " / " : "")}{r.Attribute}{(r.Cultivation != null ? " / " : "")}{r.Cultivation}";
            if (lastqual != null && lastqual != r.QualId) {
                secrows[lastqual] = map.Select(kv => (kv.Key, kv.Value.Item1, kv.Value.Item2, kv.Value.Item3)).ToArray();
                map.Clear();
            }
            if (lastname != null && lastname != name) {
                // Skipped when the QualId change above has already stored this quality's rows.
                if (!secrows.ContainsKey(lastqual!)) {
                    secrows[lastqual!] = map.Select(kv => (kv.Key, kv.Value.Item1, kv.Value.Item2, kv.Value.Item3)).ToArray();
                    map.Clear();
                }
                result.Add(new QualitySection(lastname, lasttype!, secrows));
                secrows = new Dictionary<string, (double, double, int, int)[]>();
                map.Clear();
            }
            // Grad is unique within one QualId run because the input is grouped by it.
            map[r.Grad] = (r.AvgKmw, r.Num, r.Weight);
            lastname = name;
            lasttype = r.Type;
            lastqual = r.QualId;
        }
        // Flushes the last quality and section, since the loop closes them only when a following
        // row differs. Empty input yields an empty array.
        if (lastqual != null) {
            secrows[lastqual] = map.Select(kv => (kv.Key, kv.Value.Item1, kv.Value.Item2, kv.Value.Item3)).ToArray();
            map.Clear();
        }
        if (lastname != null) {
            result.Add(new QualitySection(lastname, lasttype!, secrows));
            secrows = new Dictionary<string, (double, double, int, int)[]>();
            map.Clear();
        }
        return result.ToArray();
    }

    /// <summary>
    /// mode picks the bucket: 0 rounds Kmw*(4.54+0.022*Kmw), so Kmw 17 gives 83.538 and bucket 84;
    /// 1 floors (17.3 to 17); 2 floors to halves (17.3 to 17.0); 3 floors to fifths (17.3 to 17.2);
    /// any other value rounds to one decimal.
    /// </summary>
    public static async Task<WineQualityStatisticsData> FromQuery(IQueryable<Entities.DeliveryPart> query, int mode = 0) {
        var rows = (await query
            .GroupBy(p => new {
                p.Variety.Type, Variety = p.Variety.Name, Attribute = p.Attribute.Name, Cultivation = p.Cultivation.Name, p.QualId,
                Grad = mode == 0
                    ? Math.Round(p.Kmw * (4.54 + 0.022 * p.Kmw), 0)
                    : mode == 1
                        ? Math.Floor(p.Kmw)
                        : mode == 2
                            ? Math.Floor(p.Kmw * 2) / 2
                            : mode == 3
                                ? Math.Floor(p.Kmw * 5) / 5
                                : Math.Round(p.Kmw, 1),
            })
            .Select(g => new {
                g.Key,
                Num = g.Count(),
                Weight = g.Sum(p => p.Weight),
                AvgKmw = g.Sum(p => p.Weight * p.Kmw) / g.Sum(p => p.Weight),
            })
            .OrderBy(g => g.Key.Variety).ThenBy(g => g.Key.Attribute).ThenBy(g => g.Key.Cultivation)
            .ThenBy(g => g.Key.QualId).ThenBy(g => g.Key.Grad)
            .ToListAsync())
            .Select(r => new QualityRow(r.Key.Variety, r.Key.Attribute, r.Key.Cultivation, r.Key.Type,
                r.Key.QualId, r.AvgKmw, r.Key.Grad, r.Num, r.Weight))
            .ToList();

        var varsections = GetSections(rows);
        // With zero or one variety section, no summary sections are added.
        if (varsections.Length <= 1) {
            return new WineQualityStatisticsData(varsections) { UseOe = mode == 0 };
        }

        // Dropping variety, attribute and cultivation makes each section name depend on Type
        // alone. Re-weighting AvgKmw by Weight keeps it the weight-average of the underlying
        // parts.
        var sortedRows = rows
            .GroupBy(s => new { s.Type, s.QualId, s.Grad }, (k, g) => new QualityRow(null, null, null, k.Type, k.QualId,
                g.Sum(p => p.Weight * p.AvgKmw) / g.Sum(p => p.Weight), k.Grad, g.Sum(p => p.Num), g.Sum(p => p.Weight)))
            .OrderBy(g => g.Type).ThenBy(g => g.QualId).ThenBy(g => g.Grad)
            .ToList();
        var grsections = GetSections(sortedRows);
        // A single type section is placed before the variety sections, without an overall section.
        if (grsections.Length <= 1) {
            var secs = new QualitySection[grsections.Length + varsections.Length];
            grsections.AsSpan().CopyTo(secs.AsSpan()[..grsections.Length]);
            varsections.AsSpan().CopyTo(secs.AsSpan()[grsections.Length..]);
            return new WineQualityStatisticsData(secs) { UseOe = mode == 0 };
        }

        // With Type null, every row is named "Gesamt", giving one overall section.
        var gruppen = GetSections(
                    rows
                    .GroupBy(s => new {s.QualId, s.Grad}, (k, g) => new QualityRow(null, null, null, null!, k.QualId,
                        g.Sum(p => p.Weight * p.AvgKmw) / g.Sum(p => p.Weight), k.Grad, g.Sum(p => p.Num), g.Sum(p => p.Weight)))
                    .OrderBy(g => g.QualId).ThenBy(g => g.Grad)
                    .ToList()
        );

        // Final order is the overall section, then the per-type sections, then the per-variety
        // sections.
        var sections = new QualitySection[gruppen.Length + grsections.Length + varsections.Length];

        gruppen.AsSpan().CopyTo(sections.AsSpan()[..gruppen.Length]);
        grsections.AsSpan().CopyTo(sections.AsSpan()[gruppen.Length..(gruppen.Length + grsections.Length)]);
        varsections.AsSpan().CopyTo(sections.AsSpan()[(gruppen.Length + grsections.Length)..]);

        return new WineQualityStatisticsData(sections) { UseOe = mode == 0 };
    }
}
