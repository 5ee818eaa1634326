/*
 * Turns the delivery list's settings into database queries and produces exports from them.
 * GetFilters narrows delivery parts by member, by day or by season, then parses each free-text
 * term of vm.TextFilter into a variety, member, quality, attribute, cultivation, branch,
 * delivery-note, weight, KMW or date condition, and derives the matching deliveries from the
 * filtered parts. GetExportQuery picks either that filtered query or a fixed one (today, season,
 * season and branch, selected delivery). The journal and statistics generators order that query
 * and pass it to a spreadsheet, an archive, a sync upload or a document, and the filter names
 * gathered along the way become titles and file names.
 */
using Elwig.Documents;
using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.ViewModels;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Elwig.Services
{
    public static partial class DeliveryService
    {
        /// <summary>
        /// Which delivery parts an export covers; GetExportQuery maps each value to a query and to
        /// the names used in titles and file names.
        /// </summary>
        public enum ExportSubject
        {
            FromFilters,
            FromToday,
            FromSeason,
            /// <summary>
            /// The current or chosen season, limited to the branch in App.ZwstId.
            /// </summary>
            FromSeasonAndBranch,
            /// <summary>
            /// Only the delivery in vm.SelectedDelivery; GetExportQuery throws if none is selected.
            /// </summary>
            Selected,
        };

        /// <summary>
        /// Keys of every delivery part that passes the list filters; the query selects an anonymous
        /// type, and the tuples are built in memory after ToListAsync.
        /// </summary>
        public static async Task<(int Year, int DId, int DPNr)[]> GetDeliveryPartKeys(DeliveryAdminViewModel vm)
        {
            using var ctx = new AppDbContext();
            var (_, _, dpq, _, _) = await GetFilters(vm, ctx);
            return (await dpq.Select(p => new { p.Year, p.DId, p.DPNr }).ToListAsync()).Select(p => (p.Year, p.DId, p.DPNr)).ToArray();
        }

        /// <summary>
        /// Applies the list filters of vm (member, today only or season, search terms) to the
        /// deliveries and their parts. Terms that are recognised are removed from the returned
        /// filter and named in the filter names; the rest is free text for the caller's search.
        /// </summary>
        public static async Task<(List<string> FilterNames, IQueryable<Delivery> Deliveries, IQueryable<DeliveryPart> DeliveryParts, List<string> Filter, List<string> NoMainVarietyFilterNames)>
                GetFilters(this DeliveryAdminViewModel vm, AppDbContext ctx)
        {
            // Variety terms are named in varietyNames, all other filters in filterNames, so the
            // last tuple element can give the names without the variety part.
            var filterNames = new List<string>();
            var varietyNames = new List<string>();
            IQueryable<DeliveryPart> pq = ctx.DeliveryParts;

            if (vm.FilterMember is Member m)
            {
                pq = pq.Where(p => p.Delivery.MgNr == m.MgNr);
                filterNames.Add(m.AdministrativeName);
            }
            // Today-only takes precedence, and the season filter applies only when today-only is
            // off and not all seasons are enabled.
            if (vm.FilterTodayOnly)
            {
                // DateString is compared as text against a yyyy-MM-dd string, so only an exact
                // match passes.
                var today = $"{DateTime.Today:yyyy-MM-dd}";
                pq = pq.Where(p => p.Delivery.DateString == today);
                filterNames.Add($"{DateTime.Today:dd.MM.yyyy}");
            }
            else if (!vm.EnableAllSeasons && vm.FilterSeason is int year)
            {
                pq = pq.Where(p => p.Year == year);
                filterNames.Add($"{year}");
            }

            // The list is edited in place: recognised terms are removed, quoted terms lose their
            // quotes, and what remains is returned as free text.
            var filter = vm.TextFilter;
            if (filter.Count > 0)
            {
                // Lookup tables are loaded only when there are terms. Branches, attributes and
                // cultivations are keyed by the first lowercase word of their name, and the term
                // is not lowercased for these lookups, so it must match that word exactly.
                var wineVars = await ctx.FetchWineVarieties().ToDictionaryAsync(v => v.SortId, v => v);
                var members = await ctx.FetchMembers(includeAdmAssocMembers: true).ToDictionaryAsync(mem => $"{mem.MgNr}", mem => mem);
                var branches = await ctx.FetchBranches().ToDictionaryAsync(b => b.Name.ToLower().Split(' ')[0], b => b);
                var wineAttrs = await ctx.FetchWineAttributes().ToDictionaryAsync(a => a.Name.ToLower().Split(' ')[0], a => a);
                var wineCults = await ctx.FetchWineCultivations().ToDictionaryAsync(c => c.Name.ToLower().Split(' ')[0], c => c);
                var wineQuals = await ctx.FetchWineQualityLevels(true).ToDictionaryAsync(q => q.QualId, q => q);

                var filterVar = new List<string>();
                var filterNotVar = new List<string>();
                var filterMgNr = new List<int>();
                var filterZwst = new List<string>();
                var filterAttr = new List<string>();
                var filterNotAttr = new List<string>();
                var filterCult = new List<string>();
                var filterNotCult = new List<string>();
                var filterQual = new List<string>();
                var filterNotQual = new List<string>();
                var filterLsNr = new List<string>();
                var filterDate = new List<(string? From, string? To)>();
                int filterWeightGt = 0, filterWeightLt = 0;
                double filterKmwGt = 0, filterKmwLt = 0;
                // Delivery-note numbers are loaded only if some term mixes ASCII digits and
                // letters; otherwise the set is empty and no term can match the delivery-note
                // branch. The set ignores case.
                var lsnrs = filter.Any(f => f.Any(char.IsAsciiDigit) && f.Any(char.IsAsciiLetter))
                    ? (await ctx.Deliveries.Select(d => d.LsNr).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase) : [];

                // The branches are tried in order and the first match wins, so r or w always
                // select red or white varieties before any other lookup. Each match removes the
                // term and steps i back, so the next term is read at the same index.
                for (int i = 0; i < filter.Count; i++)
                {
                    var f = filter[i];
                    if (f.ToLower() is "r" or "rot")
                    {
                        filterVar.AddRange(wineVars.Values.Where(v => v.IsRed).Select(v => v.SortId));
                        filter.RemoveAt(i--);
                        varietyNames.Add("Rotweinsorten");
                    }
                    else if (f.ToLower() is "w" or "weiß" or "weiss")
                    {
                        filterVar.AddRange(wineVars.Values.Where(v => v.IsWhite).Select(v => v.SortId));
                        filter.RemoveAt(i--);
                        varietyNames.Add("Weißweinsorten");
                    }
                    else if (f.Length == 2 && wineVars.TryGetValue(f.ToUpper(), out var v))
                    {
                        filterVar.Add(v.SortId);
                        filter.RemoveAt(i--);
                        varietyNames.Add(v.Name);
                    }
                    else if (f.Length == 3 && f[0] == '!' && wineVars.TryGetValue(f[1..].ToUpper(), out var nv))
                    {
                        filterNotVar.Add(nv.SortId);
                        filter.RemoveAt(i--);
                        varietyNames.Add($"außer {nv.Name}");
                    }
                    else if (f.All(char.IsAsciiDigit) && members.TryGetValue(f, out var mg))
                    {
                        filterMgNr.Add(mg.MgNr);
                        filter.RemoveAt(i--);
                        filterNames.Add(mg.AdministrativeName);
                    }
                    else if (f is "abgewertet" or "!abgewertet")
                    {
                        (f[0] == '!' ? filterNotQual : filterQual).Add("WEI");
                        filter.RemoveAt(i--);
                        filterNames.Add(f[0] == '!' ? "nicht abgewertet" : "abgewertet");
                    }
                    else if (wineQuals.TryGetValue(f.ToUpper(), out var q))
                    {
                        filterQual.Add(q.QualId);
                        filter.RemoveAt(i--);
                        filterNames.Add(q.Name);
                    }
                    else if (f.Length > 1 && f[0] == '!' && wineQuals.TryGetValue(f[1..].ToUpper(), out var nq))
                    {
                        filterNotQual.Add(nq.QualId);
                        filter.RemoveAt(i--);
                        filterNames.Add($"außer {nq.Name}");
                    }
                    else if (wineAttrs.TryGetValue(f, out var a))
                    {
                        filterAttr.Add(a.AttrId);
                        filter.RemoveAt(i--);
                        filterNames.Add($"Attribut {a.Name}");
                    }
                    else if (f.Length > 1 && f[0] == '!' && wineAttrs.TryGetValue(f[1..], out var na))
                    {
                        filterNotAttr.Add(na.AttrId);
                        filter.RemoveAt(i--);
                        filterNames.Add($"ohne Attribut {na.Name}");
                    }
                    else if (wineCults.TryGetValue(f, out var c))
                    {
                        filterCult.Add(c.CultId);
                        filter.RemoveAt(i--);
                        filterNames.Add($"Bewirtschaftung {c.Name}");
                    }
                    else if (f.Length > 1 && f[0] == '!' && wineCults.TryGetValue(f[1..], out var nc))
                    {
                        filterNotCult.Add(nc.CultId);
                        filter.RemoveAt(i--);
                        filterNames.Add($"ohne Bewirtschaftung {nc.Name}");
                    }
                    else if (branches.TryGetValue(f, out var b))
                    {
                        filterZwst.Add(b.ZwstId);
                        filter.RemoveAt(i--);
                        filterNames.Add($"Zweigstelle {b.Name}");
                    }
                    else if (lsnrs.Contains(f))
                    {
                        filterLsNr.Add(f.ToUpper());
                        filter.RemoveAt(i--);
                        filterNames.Add($"Lieferschein {f.ToUpper()}");
                    }
                    else if ((f[0] is '>' or '<') && f.EndsWith("kg") && int.TryParse(f[1..^2], out var kg))
                    {
                        if (f[0] == '>') filterWeightGt = kg; else filterWeightLt = kg;
                        filter.RemoveAt(i--);
                    }
                    else if ((f[0] is '>' or '<') && f.EndsWith('°') && double.TryParse(f[1..^1], out var kmw))
                    {
                        if (f[0] == '>') filterKmwGt = kmw; else filterKmwLt = kmw;
                        filter.RemoveAt(i--);
                    }
                    else if (DateOnly.TryParseExact(f, "d.M.yyyy", out var date))
                    {
                        var dd = $"{date:yyyy-MM-dd}";
                        filterDate.Add((dd, dd));
                        filter.RemoveAt(i--);
                        filterNames.Remove($"{date.Year}");
                        filterNames.Add($"{date:dd.MM.yyyy}");
                    }
                    else if (Utils.DateFromToRegex.IsMatch(f))
                    {
                        // The term is split at '-' and '.' into yyyy-MM-dd suffixes; without a
                        // year only -MM-dd is left. Example: 1.9.-15.9. gives dd1 = -09-01 and dd2
                        // = -09-15. An empty side, as in 1.9.-, gives null, which leaves that end
                        // open.
                        var dates = f.Split('-');
                        var d1 = dates[0].Split('.');
                        var d2 = dates.Length > 1 ? dates[1].Split('.') : d1;
                        string? dd1 = d1.Length < 2 ? null : $"{d1.ElementAtOrDefault(2)}-{d1[1].PadLeft(2, '0')}-{d1[0].PadLeft(2, '0')}";
                        string? dd2 = d2.Length < 2 ? null : $"{d2.ElementAtOrDefault(2)}-{d2[1].PadLeft(2, '0')}-{d2[0].PadLeft(2, '0')}";
                        filterDate.Add((dd1, dd2));
                        filter.RemoveAt(i--);
                        // The name is the term itself for a single day, ab dem or bis zum for an
                        // open end, and otherwise the term with an en dash.
                        filterNames.Add(dd1 == dd2 ? f : dd2 == null ? $"ab dem {dates[0]}" : dd1 == null ? $"bis zum {dates[1]}" : f.Replace("-", "–"));
                    }
                    else if (f.Length > 2 && f.StartsWith('"') && f.EndsWith('"'))
                    {
                        filter[i] = f[1..^1];
                    }
                    else if (f.Length <= 2)
                    {
                        filter.RemoveAt(i--);
                    }
                }

                // Each non-empty condition list adds one Where. Values within a list are
                // alternatives, and the lists are combined with AND.
                if (filterMgNr.Count > 0) pq = pq.Where(p => filterMgNr.Contains(p.Delivery.MgNr));
                if (filterZwst.Count > 0) pq = pq.Where(p => filterZwst.Contains(p.Delivery.ZwstId));
                if (filterLsNr.Count > 0) pq = pq.Where(p => filterLsNr.Contains(p.Delivery.LsNr));
                if (filterVar.Count > 0) pq = pq.Where(p => filterVar.Contains(p.SortId));
                if (filterNotVar.Count > 0) pq = pq.Where(p => !filterNotVar.Contains(p.SortId));
                if (filterQual.Count > 0) pq = pq.Where(p => filterQual.Contains(p.QualId));
                if (filterNotQual.Count > 0) pq = pq.Where(p => !filterNotQual.Contains(p.QualId));
                // Parts without an attribute never match an attribute filter but always pass an
                // attribute exclusion; the cultivation filters below work the same way.
                if (filterAttr.Count > 0) pq = pq.Where(p => p.AttrId != null && filterAttr.Contains(p.AttrId));
                if (filterNotAttr.Count > 0) pq = pq.Where(p => p.AttrId == null || !filterNotAttr.Contains(p.AttrId));
                if (filterCult.Count > 0) pq = pq.Where(p => p.CultId != null && filterCult.Contains(p.CultId));
                if (filterNotCult.Count > 0) pq = pq.Where(p => p.CultId == null || !filterNotCult.Contains(p.CultId));
                if (filterWeightGt > 0) pq = pq.Where(p => p.Weight >= filterWeightGt);
                if (filterWeightLt > 0) pq = pq.Where(p => p.Weight <= filterWeightLt);
                if (filterKmwGt > 0) pq = pq.Where(p => p.Kmw >= filterKmwGt);
                if (filterKmwLt > 0) pq = pq.Where(p => p.Kmw <= filterKmwLt);
                if (filterDate.Count > 0)
                {
                    // A date without a year matches that day in every year of the selection.
                    var dateQuery = PredicateBuilder.New<DeliveryPart>(false);
                    // The ranges are ORed together, starting from false, so a part must fall in at
                    // least one. Each bound is compared with the tail of DateString of the same
                    // length: for dd1 = -09-01 (six characters) the substring starts at index 4,
                    // so 2023-09-05 gives -09-05, which is >= -09-01.
                    foreach (var (d1, d2) in filterDate)
                        dateQuery = dateQuery.Or(p =>
                               (d1 == null || d1.CompareTo(p.Delivery.DateString.Substring(10 - d1.Length)) <= 0)
                            && (d2 == null || d2.CompareTo(p.Delivery.DateString.Substring(10 - d2.Length)) >= 0));
                    pq = pq.Where(dateQuery);
                }

                // Weight names use group separators and KMW names one decimal; a bound given in
                // only one direction is named with ab or bis.
                if (filterWeightGt > 0 && filterWeightLt > 0) filterNames.Add($"{filterWeightGt:N0}–{filterWeightLt:N0} kg");
                else if (filterWeightGt > 0) filterNames.Add($"ab {filterWeightGt:N0} kg");
                else if (filterWeightLt > 0) filterNames.Add($"bis {filterWeightLt:N0} kg");
                if (filterKmwGt > 0 && filterKmwLt > 0) filterNames.Add($"{filterKmwGt:N1}–{filterKmwLt:N1}° KMW");
                else if (filterKmwGt > 0) filterNames.Add($"ab {filterKmwGt:N1}° KMW");
                else if (filterKmwLt > 0) filterNames.Add($"bis {filterKmwLt:N1}° KMW");
            }

            // A delivery is listed when at least one of its parts passes the filters.
            var dq = ctx.Deliveries.Where(d => pq.Any(p => p.Year == d.Year && p.DId == d.DId));
            // The first list is a new list with the variety names last; the last element is
            // filterNames itself, without variety names.
            return ([.. filterNames, .. varietyNames], dq, pq, filter, filterNames);
        }

        /// <summary>
        /// Shows, saves, prints or e-mails the delivery note of one delivery.
        /// </summary>
        public static async Task GenerateDeliveryNote(int year, int did, ExportMode mode)
        {
            await Utils.RunForeground(async () =>
            {
                using var doc = await DeliveryNote.Initialize(year, did);
                var d = doc.Delivery;
                // The tuple passes the member with a title and a text that both name the
                // delivery-note number LsNr.
                await doc.ExportDocument(mode, null, (d.Member, $"{DeliveryNote.Name} Nr. {d.LsNr}", $"Im Anhang finden Sie den {DeliveryNote.Name} Nr. {d.LsNr}"));
            });
        }

        /// <summary>
        /// The delivery parts of a journal, list or statistics, and the names of the filters
        /// that chose them.
        /// </summary>
        private static async Task<(IQueryable<DeliveryPart>, List<string>)> GetExportQuery(DeliveryAdminViewModel vm, AppDbContext ctx, ExportSubject subject)
        {
            // FromToday and both season subjects ignore the list filters; only FromFilters goes
            // through GetFilters.
            if (subject == ExportSubject.FromToday)
            {
                var today = $"{DateTime.Today:yyyy-MM-dd}";
                return (ctx.DeliveryParts.Where(p => p.Delivery.DateString == today), [$"{DateTime.Today:dd.MM.yyyy}"]);
            }
            else if (subject == ExportSubject.FromFilters)
            {
                var (filterNames, _, parts, _, _) = await vm.GetFilters(ctx);
                return (parts, filterNames);
            }
            else if (subject == ExportSubject.FromSeason)
            {
                // If no season is chosen, Utils.CurrentLastSeason is used.
                var year = vm.FilterSeason ?? Utils.CurrentLastSeason;
                return (ctx.DeliveryParts.Where(p => p.Year == year), [$"{year}"]);
            }
            else if (subject == ExportSubject.FromSeasonAndBranch)
            {
                var year = vm.FilterSeason ?? Utils.CurrentLastSeason;
                var zwstid = App.ZwstId;
                return (ctx.DeliveryParts.Where(p => p.Year == year && p.Delivery.ZwstId == zwstid), [$"{year}", $"Zweigstelle {App.BranchName}"]);
            }
            else if (subject == ExportSubject.Selected && vm.SelectedDelivery is Delivery d)
            {
                return (ctx.DeliveryParts.Where(p => p.Year == d.Year && p.DId == d.DId), [d.LsNr]);
            }
            // Reached for Selected when no delivery is selected, or for a value not handled above.
            throw new ArgumentException("Invalid value for ExportSubject");
        }

        /// <summary>
        /// The delivery journal of the chosen parts: as list (ods), document, export file or
        /// upload to the sync server.
        /// </summary>
        public static async Task GenerateDeliveryJournal(this DeliveryAdminViewModel vm, ExportSubject subject, ExportMode mode)
        {
            using var ctx = new AppDbContext();
            var (query, filterNames) = await GetExportQuery(vm, ctx, subject);
            // Sorted by date, then time, then note number and part number, so the parts of one
            // delivery stay together and in order.
            query = query
                .OrderBy(p => p.Delivery.DateString).ThenBy(p => p.Delivery.TimeString)
                .ThenBy(p => p.Delivery.LsNr).ThenBy(p => p.DPNr);

            if (mode == ExportMode.SaveList)
            {
                // The suggested file name joins the journal name and all filter names with
                // hyphens.
                var filename = InteractionService.SaveFile(DeliveryJournal.Name, $"{DeliveryJournal.Name}-{string.Join('-', filterNames)}", "ods");
                // A cancelled dialog returns null, and nothing is written.
                if (filename == null) return;
                await Utils.RunForeground(async () =>
                {
                    using var ods = new OdsFile(filename);
                    await ods.AddTable(await DeliveryJournalData.FromQuery(query, filterNames));
                });
            }
            else if (mode == ExportMode.Export)
            {
                // A selected delivery is named after its note number; any other subject gets a
                // name from the current time and the branch id.
                var name = subject == ExportSubject.Selected ? $"Lieferung_{vm.SelectedDelivery?.LsNr}" : $"Lieferungen_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{App.ZwstId}";
                var filename = InteractionService.SaveFile(DeliveryJournal.Name, name, "elwig.zip");
                if (filename == null) return;
                // SaveFile turns off AddExtension for extensions that contain a dot, so the double
                // suffix is added here when it is missing.
                if (!filename.EndsWith(".elwig.zip")) filename += ".elwig.zip";
                await Utils.RunForeground(async () =>
                {
                    // Loads each matching delivery once with all of its parts and their modifiers,
                    // not only the parts that passed the filters.
                    var deliveries = await query.Select(p => p.Delivery).Distinct()
                        .Include(d => d.Parts).ThenInclude(p => p.PartModifiers)
                        .ToListAsync();
                    // Collects the Kg of those parts once per KgNr, sorted by KgNr, for the
                    // export.
                    var kgs = deliveries.SelectMany(d => d.Parts).Where(p => p.Kg != null).Select(p => p.Kg!)
                        .DistinctBy(k => k.KgNr).OrderBy(k => k.KgNr).ToList();
                    await ElwigData.Export(filename, deliveries, kgs, filterNames);
                });
            }
            else if (mode == ExportMode.Upload)
            {
                // Without a sync URL the upload is skipped and nothing is shown.
                if (App.Config.SyncUrl == null) return;
                await Utils.RunForeground(async () =>
                {
                    await SyncService.Upload(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword, query, filterNames, App.Config.SyncEncryptionKey);
                });
            }
            else
            {
                // Every other mode renders the journal as a document, with the filter names joined
                // by slashes as its subtitle.
                await Utils.RunForeground(async () =>
                {
                    using var doc = new DeliveryJournal(string.Join(" / ", filterNames), await DeliveryJournalData.FromQuery(query, filterNames));
                    await Utils.ExportDocument(doc, mode);
                });
            }
        }

        /// <summary>
        /// Quality statistics of the chosen parts, graded as vm.StatisticsMode says.
        /// </summary>
        public static async Task GenerateWineQualityStatistics(this DeliveryAdminViewModel vm, ExportSubject subject, ExportMode mode)
        {
            using var ctx = new AppDbContext();
            var (query, filterNames) = await GetExportQuery(vm, ctx, subject);
            // StatisticsMode is read before the foreground task starts, and the query is graded
            // with that value.
            var statMode = vm.StatisticsMode;
            await Utils.RunForeground(async () =>
            {
                using var doc = new WineQualityStatistics(string.Join(" / ", filterNames), await WineQualityStatisticsData.FromQuery(query, statMode));
                await Utils.ExportDocument(doc, mode);
            });
        }
    }
}
