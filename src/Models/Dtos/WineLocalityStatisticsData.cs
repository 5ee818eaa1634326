/*
 * Builds a per-locality delivery statistics table from a query of delivery parts. FromQuery groups
 * the parts in the database by branch name, KgNr and Kg name, and for each group counts distinct
 * members, distinct deliveries and parts, sums the weight and averages KMW. The groups are sorted
 * by weight, heaviest first, then by KgNr, and mapped to StatisticsRow. The rows then go to the
 * DataTable base with the columns listed in FieldNames.
 */
using Elwig.Helpers;
using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Elwig.Models.Dtos;

internal class WineLocalityStatisticsData : DataTable<WineLocalityStatisticsData.StatisticsRow> {

    /// <summary>
    /// The filter names are joined with " / " and passed as the table's third text argument.
    /// </summary>
    public WineLocalityStatisticsData(IEnumerable<StatisticsRow> rows, List<string> filterNames) : base(
        "Lieferstatistik pro Ort",
        "Lieferstatistik pro Ort",
        string.Join(" / ", filterNames),
        rows,
        FieldNames
    ) { }

    public static async Task<WineLocalityStatisticsData> FromQuery(IQueryable<DeliveryPart> query, List<string> filterNames)
    {
        return new(
            (await query
                .GroupBy(p => new { Branch = p.Delivery.Branch.Name, p.Kg.KgNr, Kg = p.Kg.AtKg.Name }, (k, g) => new {
                    k.Branch,
                    KgNr = (int?)k.KgNr,
                    k.Kg,
                    Members = g.Select(p => p.Delivery.Member).Distinct().Count(),
                    Deliveries = g.Select(p => p.Delivery).Distinct().Count(),
                    Parts = g.Count(),
                    Weight = g.Sum(p => p.Weight),
                    Kmw = g.Sum(p => p.Kmw * p.Weight) / (double)g.Sum(p => p.Weight),
                })
                .OrderByDescending(g => g.Weight)
                .ThenBy(g => g.KgNr)
                .ToListAsync()
            ).Select(g => new StatisticsRow(
                g.Branch,
                g.KgNr,
                g.Kg,
                g.Members,
                g.Deliveries,
                g.Parts,
                g.Weight,
                (Utils.KmwToOe(g.Kmw), Math.Round(g.Kmw, 1))
            )),
            filterNames
        );
    }

    /// <summary>
    /// Each entry gives a StatisticsRow property name, a column header, an optional unit and a
    /// number. Gradation's two units are split by "|", matching its two values.
    /// </summary>
    private static readonly (string, string, string?, int?)[] FieldNames = [
        (nameof(StatisticsRow.Branch), "Zwst.", null, 30),
        (nameof(StatisticsRow.KgNr), "KgNr.", null, 15),
        (nameof(StatisticsRow.Name), "Katastralgemeinde", null, 50),
        (nameof(StatisticsRow.Members), "Mitgl.", "#", 15),
        (nameof(StatisticsRow.Deliveries), "Lfrg.", "#", 15),
        (nameof(StatisticsRow.Parts), "Teill.", "#", 15),
        (nameof(StatisticsRow.Weight), "Menge", "kg", 20),
        (nameof(StatisticsRow.Gradation), "Gradation", "°Oe|°KMW", 30),
    ];

    public record struct StatisticsRow(
        string Branch,
        int? KgNr,
        string Name,
        int Members,
        int Deliveries,
        int Parts,
        int Weight,
        (double Oe, double Kmw) Gradation
    );
}
