/*
 * Builds tooltip text and table rows that summarise delivery parts by weight and by gradation
 * (Kmw). The single method, GenerateToolTipData, runs one overall aggregate query, then three
 * grouped queries: by attribute and cultivation, by sort and variety type, and by all four
 * together. It shapes the results into two one-line summaries and two row lists for a weight grid
 * and a gradation grid. The sort-level results are regrouped in memory to build headers and
 * subtotals, so their order drives the row order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elwig.Helpers;
using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Services;

public static partial class DeliveryService {
    public static async Task<(string WeightText, string GradationText, ((string?, string?, string?, int, int?, int?, int, string?)[] Weight,
            (string?, string?, string?, double, double, double, string?)[] Gradation) GridData)> GenerateToolTipData(IQueryable<DeliveryPart> deliveryParts)
    {
        // Grouping on a constant folds every part into one group, so the totals come from a single
        // query. With no parts there is no group at all. DefaultIfEmpty then supplies zero weight
        // and null Min/Max so that Single still succeeds. Avg is weight-weighted, for example 1000
        // kg at 16° and 3000 kg at 20° give (16000 + 60000) / 4000 = 19.0°.
        var stat = (await deliveryParts
            .GroupBy(p => 0)
            .Select(g => new {
                Weight = g.Sum(p => p.Weight),
                Min = g.Select(p => (double?)p.Kmw).DefaultIfEmpty().Min(),
                Avg = g.Sum(p => p.Kmw * p.Weight) / g.Sum(p => p.Weight),
                Max = g.Select(p => (double?)p.Kmw).DefaultIfEmpty().Max(),
            })
            .ToListAsync())
            .DefaultIfEmpty(new { Weight = 0, Min = (double?)null, Avg = 0.0, Max = (double?)null })
            .Single();
        var stats = $"{stat.Weight:N0} kg";
        // Weight rows hold (group name, type label, sort id, row weight, type subtotal, group
        // subtotal, overall weight, type); gradation rows hold (group name, type label, sort id,
        // min, avg, max, type).
        var construct = new List<(string?, string?, string?, int, int?, int?, int, string?)>();
        var constructs = new List<(string?, string?, string?, double, double, double, string?)>();
        var kmwstats = "-";

        construct.Add(($"Menge", null, null, stat.Weight, null, null, stat.Weight, null));

        // Min and Max are null only when the input is empty, so the result keeps just the "Menge"
        // row and "-" as gradation text.
        if (stat.Min is not double min || stat.Max is not double max)
            return (stats, kmwstats, ([.. construct], [.. constructs]));

        kmwstats = $"{stat.Min:N1}° / {stat.Avg:N1}° / {stat.Max:N1}°";
        constructs.Add(($"Gradation", null, null, min, stat.Avg, max, null));

        var attrs = await deliveryParts
            .GroupBy(p => new { Attr = p.Attribute.Name, Cult = p.Cultivation.Name })
            .Select(g => new {
                Attr = g.Key.Attr,
                Cult = g.Key.Cult,
                Weight = g.Sum(p => p.Weight),
                Min = g.Min(p => p.Kmw),
                Avg = g.Sum(p => p.Kmw * p.Weight) / g.Sum(p => p.Weight),
                Max = g.Max(p => p.Kmw),
            })
            .OrderByDescending(g => g.Weight)
            .ThenBy(g => g.Attr)
            .ThenBy(g => g.Cult)
            .ToListAsync();
        // These variety totals are read only by the single-group summary at the end.
        var varis = await deliveryParts
            .GroupBy(p => new { SortId = p.SortId, Type = p.Variety.Type })
            .Select(g => new {
                SortId = g.Key.SortId,
                Type = g.Key.Type,
                Weight = g.Sum(p => p.Weight),
                Min = g.Min(p => p.Kmw),
                Avg = g.Sum(p => p.Kmw * p.Weight) / g.Sum(p => p.Weight),
                Max = g.Max(p => p.Kmw),
            })
            .OrderByDescending(g => g.Weight).ThenBy(g => g.SortId)
            .ToListAsync();
        // This finest grouping is queried once and then filtered in memory, once for each group,
        // to build the type headers and sort rows.
        var sorts = await deliveryParts
            .GroupBy(p => new { Attr = p.Attribute.Name, Cult = p.Cultivation.Name, Type = p.Variety.Type, SortId = p.SortId })
            .Select(g => new {
                Attr = g.Key.Attr,
                Cult = g.Key.Cult,
                Type = g.Key.Type,
                SortId = g.Key.SortId,
                Weight = g.Sum(p => p.Weight),
                Min = g.Min(p => p.Kmw),
                Avg = g.Sum(p => p.Kmw * p.Weight) / g.Sum(p => p.Weight),
                Max = g.Max(p => p.Kmw),
            })
            .OrderByDescending(g => g.Weight)
            .ThenBy(g => g.Attr)
            .ThenBy(g => g.Cult)
            .ThenBy(g => g.Type)
            .ThenBy(g => g.SortId)
            .ToListAsync();

        // Weight grid: each attribute/cultivation group gets a header row, ordered by weight
        // descending.
        foreach (var attrG in attrs)
        {
            var name = GetGroupName(attrG.Attr, attrG.Cult);
            var types = sorts
                .Where(p => p.Attr == attrG.Attr && p.Cult == attrG.Cult)
                .GroupBy(p => p.Type)
                .Select(g => new {
                    Type = g.Key,
                    Weight = g.Sum(p => p.Weight)
                })
                .OrderByDescending(g => g.Weight)
                .ThenBy(g => g.Type)
                .ToList();
            // A header row leaves the type-subtotal column null and repeats its own weight as the
            // group subtotal. If only one variety type occurs, that type is stored on the header,
            // and no separate type row follows.
            construct.Add((name, null, null, attrG.Weight, null, attrG.Weight, stat.Weight, types.Count == 1 ? types.First().Type : null));
            if (types.Count == 1)
            {
                var sortIds = sorts
                    .Where(p => p.Attr == attrG.Attr && p.Cult == attrG.Cult)
                    .OrderByDescending(g => g.Weight)
                    .ThenBy(g => g.SortId);
                foreach (var sortId in sortIds)
                    construct.Add((null, null, sortId.SortId, sortId.Weight, null, attrG.Weight, stat.Weight, null));
            }
            else
            {
                foreach (var type in types)
                {
                    // Any type other than "R" is labelled "Weiß". Each type row is followed by its
                    // sorts, which carry both the type and group subtotals.
                    construct.Add((null, type.Type == "R" ? "Rot" : "Weiß", null, type.Weight, type.Weight, attrG.Weight, stat.Weight, type.Type));
                    var sortIds = sorts
                        .Where(p => p.Attr == attrG.Attr && p.Cult == attrG.Cult && p.Type == type.Type)
                        .OrderByDescending(g => g.Weight)
                        .ThenBy(g => g.SortId);
                    foreach (var sortId in sortIds)
                        construct.Add((null, null, sortId.SortId, sortId.Weight, type.Weight, attrG.Weight, stat.Weight, null));
                }
            }
        }

        // Gradation grid with the same header structure, but sorts are ordered by average
        // gradation rather than weight.
        foreach (var attrG in attrs)
        {
            var name = GetGroupName(attrG.Attr, attrG.Cult);
            var types = sorts
                .Where(p => p.Attr == attrG.Attr && p.Cult == attrG.Cult)
                .GroupBy(p => p.Type)
                .Select(g => new {
                    Type = g.Key,
                    Weight = g.Sum(p => p.Weight),
                    Min = g.Min(p => p.Min),
                    Avg = g.Sum(p => p.Avg * p.Weight) / g.Sum(p => p.Weight),
                    Max = g.Max(p => p.Max),
                })
                .OrderByDescending(g => g.Weight)
                .ThenBy(g => g.Type)
                .ToList();
            constructs.Add((name, null, null, attrG.Min, attrG.Avg, attrG.Max, types.Count == 1 ? types.First().Type : null));
            if (types.Count == 1)
            {
                var sortIds = sorts
                    .Where(p => p.Attr == attrG.Attr && p.Cult == attrG.Cult)
                    .OrderByDescending(g => g.Avg)
                    .ThenBy(g => g.SortId);
                foreach (var sortId in sortIds)
                    constructs.Add((null, null, sortId.SortId, sortId.Min, sortId.Avg, sortId.Max, null));
            }
            else
            {
                foreach (var type in types)
                {
                    constructs.Add((null, type.Type == "R" ? "Rot" : "Weiß", null, type.Min, type.Avg, type.Max, type.Type));
                    var sortIds = sorts
                        .Where(p => p.Attr == attrG.Attr && p.Cult == attrG.Cult && p.Type == type.Type)
                        .OrderByDescending(g => g.Avg)
                        .ThenBy(g => g.SortId);
                    foreach (var sortId in sortIds)
                        constructs.Add((null, null, sortId.SortId, sortId.Min, sortId.Avg, sortId.Max, null));
                }
            }
        }

        // At least one group exists here because parts were found. A single group adds its name,
        // if GetGroupName returns one. It also adds a per-variety breakdown, but only for two to
        // four entries.
        if (attrs.Count == 1)
        {
            var attrG = attrs.First();
            var name = GetGroupName(attrG.Attr, attrG.Cult);
            if (name != null)
            {
                stats += $" [{name}]";
                kmwstats += $" [{name}]";
            }
            if (varis.Count > 1 && varis.Count <= 4)
            {
                stats += $" = {string.Join(" + ", varis.Select(g => $"{g.Weight:N0} kg"))}";
                // A variety with no sort id gets no bracketed suffix.
                kmwstats += $" = {string.Join(" + ", varis.Select(g => $"{g.Min:N1}/{g.Avg:N1}/{g.Max:N1}" + (g.SortId == null ? "" : $" [{g.SortId}]")))}";
            }
        }
        else if (attrs.Count <= 4)
        {
            stats += $" = {string.Join(" + ", attrs.Select(g => $"{g.Weight:N0} kg"))}";
            kmwstats += $" = {string.Join(" + ", attrs.Select(g => {
                var s = $"{g.Min:N1}/{g.Avg:N1}/{g.Max:N1}";
                var n = GetGroupName(g.Attr, g.Cult);
                return n == null ? s : $"{s} [{n}]";
            }))}";
        }

        // The lists are copied into arrays through collection expressions, in the order the rows
        // were added.
        return (stats, kmwstats, ([.. construct], [.. constructs]));
    }
}
