/*
 * Static extension methods serving an admin view for delivery announcements. They copy an
 * announcement into the view model and build an EF Core query with readable filter labels from the
 * view model's text filter tokens. They also save an edited announcement, export the announcements
 * of the selected schedule, and turn an announcement query into weight breakdown rows that
 * GenerateToolTip lays out in a WPF Grid. GetFilters removes the tokens it recognizes from
 * vm.TextFilter in place and returns that same list, so the caller gets the leftover tokens.
 * UpdateDeliveryAncmt and GenerateDeliveryAncmtList each open their own AppDbContext.
 */
using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.ViewModels;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Elwig.Services;

public static class DeliveryAncmtService {
    public static void InitInputs(this DeliveryAncmtAdminViewModel vm) {
        // With no schedule selected nothing changes. Otherwise the matching item is looked up in
        // DeliveryScheduleSource by its key (Year, DsNr), so DeliverySchedule is set to an object
        // from that source rather than the selected object itself.
        var sched = vm.SelectedDeliverySchedule;
        if (sched is not null)
            vm.DeliverySchedule = (DeliverySchedule?)ControlUtils.GetItemFromSourceWithPk(vm.DeliveryScheduleSource, sched.Year, sched.DsNr);
    }

    public static void ClearInputs(this DeliveryAncmtAdminViewModel vm) {
        // "-" is the same placeholder FillInputs uses when an announcement was never modified.
        vm.StatusAncmtCreated = vm.StatusAncmtModified = "-";
    }

    public static void FillInputs(this DeliveryAncmtAdminViewModel vm, DeliveryAncmt a) {
        vm.MgNr = a.MgNr;
        // The schedule is resolved by (Year, DsNr) against the source list. It can end up null if
        // the source holds no matching item.
        vm.DeliverySchedule = (DeliverySchedule?)ControlUtils.GetItemFromSourceWithPk(vm.DeliveryScheduleSource, a.Year, a.DsNr);
        vm.SortId = a.SortId;
        vm.Weight = a.Weight;

        vm.StatusAncmtCreated = $"{a.CreatedAt:dd.MM.yyyy, HH:mm} ({a.Type})";
        // ModifiedAt equal to CreatedAt means no change since creation, which is shown as "-"
        // rather than a repeated timestamp.
        vm.StatusAncmtModified = $"{(a.ModifiedAt != a.CreatedAt ? $"{a.ModifiedAt:dd.MM.yyyy, HH:mm}" : "-")}";
    }

    public static async Task<(List<string> FilterNames, IQueryable<DeliveryAncmt> Query, List<string> Filter)>
            GetFilters(this DeliveryAncmtAdminViewModel vm, AppDbContext ctx) {
        var filterNames = new List<string>();
        var deliveryAncmtQuery = ctx.DeliveryAnnouncements.AsQueryable();

        var sched = vm.SelectedDeliverySchedule;
        if (sched is not null) {
            deliveryAncmtQuery = deliveryAncmtQuery.Where(a => a.Year == sched.Year && a.DsNr == sched.DsNr);
            filterNames.Add($"{sched.Date:dd.MM.yyyy} – {sched.Branch.Name} – {sched.Description}");
        } else {
            var today = DateTime.Today;
            // DateString is compared as text with today in yyyy-MM-dd form. For that zero-padded
            // format, string order equals calendar order, so ">= 0" keeps today and later dates.
            deliveryAncmtQuery = deliveryAncmtQuery.Where(a => a.Year == vm.FilterSeason && (!vm.FilterOnlyUpcoming
                || a.Schedule.DateString.CompareTo(today.ToString("yyyy-MM-dd")) >= 0));
            filterNames.Add($"{vm.FilterSeason}");
        }

        var filterVar = new List<string>();
        var filterNotVar = new List<string>();
        var filterMgNr = new List<int>();
        var filterZwst = new List<string>();
        var filterAttr = new List<string>();
        var filterNotAttr = new List<string>();
        var filterCult = new List<string>();
        var filterNotCult = new List<string>();
        var filterDate = new List<(string? From, string? To)>();
        int filterWeightGt = 0, filterWeightLt = 0;

        var filter = vm.TextFilter;
        // Recognized tokens are removed with RemoveAt(i--). Decrementing i makes the next
        // iteration look at the token that has just shifted into slot i, so no token is skipped.
        if (filter.Count > 0) {
            var wineVars = await ctx.FetchWineVarieties().ToDictionaryAsync(v => v.SortId, v => v);
            var members = await ctx.FetchMembers(includeAdmAssocMembers: true).ToDictionaryAsync(m => $"{m.MgNr}", m => m);
            // Branches, attributes and cultivations are keyed by the lowercase first word of their
            // name, so a token only has to match that word.
            var branches = await ctx.FetchBranches().ToDictionaryAsync(b => b.Name.ToLower().Split(' ')[0], b => b);
            var wineAttrs = await ctx.FetchWineAttributes().ToDictionaryAsync(a => a.Name.ToLower().Split(' ')[0], a => a);
            var wineCults = await ctx.FetchWineCultivations().ToDictionaryAsync(c => c.Name.ToLower().Split(' ')[0], c => c);

            // Each token is checked against the cases in this order, and the first match wins. For
            // example, "r" always means red varieties and is never looked up as an attribute. A
            // two-letter variety code is taken as a variety before the attribute, cultivation and
            // branch lookups are tried.
            for (int i = 0; i < filter.Count; i++) {
                var f = filter[i];

                if (f.ToLower() is "r" or "rot") {
                    filterVar.AddRange(from v in wineVars.Values where v.IsRed select v.SortId);
                    filter.RemoveAt(i--);
                    filterNames.Add("Rotweinsorten");

                } else if (f.ToLower() is "w" or "weiß" or "weiss") {
                    filterVar.AddRange(from v in wineVars.Values where v.IsWhite select v.SortId);
                    filter.RemoveAt(i--);
                    filterNames.Add("Weißweinsorten");

                } else if (f.Length == 2 && wineVars.ContainsKey(f.ToUpper())) {
                    filterVar.Add(f.ToUpper());
                    filter.RemoveAt(i--);
                    filterNames.Add($"{wineVars[f.ToUpper()].Name}");

                } else if (f.Length == 3 && f[0] == '!' && wineVars.ContainsKey(f[1..].ToUpper())) {
                    filterNotVar.Add(f[1..].ToUpper());
                    filter.RemoveAt(i--);
                    filterNames.Add($"außer {wineVars[f[1..].ToUpper()].Name}");

                } else if (f.All(char.IsAsciiDigit) && members.TryGetValue(f, out var mg)) {
                    filterMgNr.Add(int.Parse(f));
                    filter.RemoveAt(i--);
                    filterNames.Add($"{mg.AdministrativeName}");

                } else if (wineAttrs.ContainsKey(f.ToLower())) {
                    var a = wineAttrs[f.ToLower()];
                    filterAttr.Add(a.AttrId);
                    filter.RemoveAt(i--);
                    filterNames.Add($"Attribut {a.Name}");

                } else if (f[0] == '!' && wineAttrs.ContainsKey(f[1..].ToLower())) {
                    var a = wineAttrs[f[1..].ToLower()];
                    filterNotAttr.Add(a.AttrId);
                    filter.RemoveAt(i--);
                    filterNames.Add($"ohne Attribut {a.Name}");

                } else if (wineCults.ContainsKey(f.ToLower())) {
                    var c = wineCults[f.ToLower()];
                    filterCult.Add(c.CultId);
                    filter.RemoveAt(i--);
                    filterNames.Add($"Bewirtschaftung {c.Name}");

                } else if (f[0] == '!' && wineCults.ContainsKey(f[1..].ToLower())) {
                    var c = wineCults[f[1..].ToLower()];
                    filterNotCult.Add(c.CultId);
                    filter.RemoveAt(i--);
                    filterNames.Add($"ohne Bewirtschaftung {c.Name}");

                } else if (branches.ContainsKey(f.ToLower())) {
                    var k = branches[f.ToLower()];
                    filterZwst.Add(k.ZwstId);
                    filter.RemoveAt(i--);
                    filterNames.Add($"Zweigstelle {k.Name}");

                } else if ((f.StartsWith('>') || f.StartsWith('<')) && f.EndsWith("kg")) {
                    if (int.TryParse(f[1..^2], out var kg)) {
                        switch (f[0]) {
                            case '<': filterWeightLt = kg; break;
                            case '>': filterWeightGt = kg; break;
                        }
                        filter.RemoveAt(i--);
                    }
                    if (f.Length == 3)
                        filter.RemoveAt(i--);
                    continue;

                } else if (DateOnly.TryParse(f, out var date)) {
                    var dd = date.ToString("yyyy-MM-dd");
                    filterDate.Add((dd, dd));
                    filter.RemoveAt(i--);

                    if (filterNames.Contains($"{vm.FilterSeason}") && vm.FilterSeason == date.Year)
                        filterNames.Remove($"{vm.FilterSeason}");
                    filterNames.Add($"{date:dd.MM.yyyy}");

                } else if (Utils.DateFromToRegex.IsMatch(f)) {
                    // The code splits the token on "-" into range ends and each end on "." into
                    // day, month and year.
                    var dates = f.Split("-");

                    if (dates.Length == 1) {
                        var d = dates[0].Split('.');
                        // A token such as "1.2." splits into "1", "2" and an empty year, giving
                        // "-02-01". The date query later compares that six-character form against
                        // only the last six characters of DateString, so it matches that day in
                        // any year.
                        var dd = $"{d[2]}-{d[1].PadLeft(2, '0')}-{d[0].PadLeft(2, '0')}";
                        filterDate.Add((dd, dd));
                        filter.RemoveAt(i--);

                        // Reversing the parts turns "-02-01" back into "01.02.". With no year
                        // given, the label appends FilterSeason.
                        var mdd = string.Join('.', dd.Split('-').Reverse());
                        if (d[2] == "") {
                            filterNames.Remove($"{vm.FilterSeason}");
                            filterNames.Add(mdd + $"{vm.FilterSeason}");
                        } else {
                            if ($"{vm.FilterSeason}" == d[2])
                                filterNames.Remove($"{vm.FilterSeason}");
                            filterNames.Add(mdd);
                        }

                    } else if (dates.Length == 2) {
                        var d1 = dates[0].Split('.');
                        var d2 = dates[1].Split('.');
                        // An end with fewer than two dot-separated parts, such as the empty side
                        // of "1.2.-", becomes null and means an open bound. ElementAtOrDefault(2)
                        // yields null for a missing year, which interpolates as empty and gives
                        // the year-less "-MM-DD" form.
                        string? dd1 = d1.Length < 2 ? null : $"{d1.ElementAtOrDefault(2)}-{d1[1].PadLeft(2, '0')}-{d1[0].PadLeft(2, '0')}";
                        string? dd2 = d2.Length < 2 ? null : $"{d2.ElementAtOrDefault(2)}-{d2[1].PadLeft(2, '0')}-{d2[0].PadLeft(2, '0')}";
                        filterDate.Add((dd1, dd2));
                        filter.RemoveAt(i--);

                        var mdd1 = dd1 is null ? null : string.Join('.', dd1.Split('-').Reverse());
                        var mdd2 = dd2 is null ? null : string.Join('.', dd2.Split('-').Reverse());
                        if (mdd1 is not null && mdd2 is not null)
                            filterNames.Add(mdd1 + "–" + mdd2);
                        else if (mdd1 is not null)
                            filterNames.Add("ab dem " + mdd1);
                        else if (mdd2 is not null)
                            filterNames.Add("bis zum " + mdd2);
                    }

                } else if (f.Length > 2 && f.StartsWith('"') && f.EndsWith('"')) {
                    // A quoted token stays in the list without its quotes, as free text for the
                    // caller. Unrecognized tokens of length two or less are dropped, while longer
                    // ones stay as leftovers.
                    filter[i] = f[1..^1];

                } else if (f.Length <= 2) {
                    filter.RemoveAt(i--);
                }
            }

            // Zero means "no bound", so a ">0kg" token has no effect.
            if (filterWeightGt > 0) deliveryAncmtQuery = deliveryAncmtQuery.Where(a => a.Weight >= filterWeightGt);
            if (filterWeightLt > 0) deliveryAncmtQuery = deliveryAncmtQuery.Where(a => a.Weight <= filterWeightLt);
            if (filterMgNr.Count > 0)
                deliveryAncmtQuery = deliveryAncmtQuery.Where(a => filterMgNr.Contains(a.MgNr));
            if (filterDate.Count > 0) {
                // The date ranges are ORed together. The builder starts from false, so a row must
                // fall into at least one range.
                var dateQuery = PredicateBuilder.New<DeliveryAncmt>(false);
                foreach (var (d1, d2) in filterDate)
                    dateQuery = dateQuery.Or(a =>
                           (d1 == null || d1.CompareTo(a.Schedule.DateString.Substring(10 - d1.Length)) <= 0)
                        && (d2 == null || d2.CompareTo(a.Schedule.DateString.Substring(10 - d2.Length)) >= 0));
                deliveryAncmtQuery = deliveryAncmtQuery.Where(dateQuery);
            }
            if (filterVar.Count > 0)
                deliveryAncmtQuery = deliveryAncmtQuery.Where(a => filterVar.Contains(a.SortId));
            if (filterNotVar.Count > 0)
                deliveryAncmtQuery = deliveryAncmtQuery.Where(a => !filterNotVar.Contains(a.SortId));
            if (filterZwst.Count > 0)
                deliveryAncmtQuery = deliveryAncmtQuery.Where(a => filterZwst.Contains(a.Schedule.ZwstId));
            if (filterAttr.Count > 0)
                deliveryAncmtQuery = deliveryAncmtQuery.Where(a => a.Schedule.AttrId != null && filterAttr.Contains(a.Schedule.AttrId));
            if (filterNotAttr.Count > 0)
                deliveryAncmtQuery = deliveryAncmtQuery.Where(a => a.Schedule.AttrId == null || !filterNotAttr.Contains(a.Schedule.AttrId));
            if (filterCult.Count > 0)
                deliveryAncmtQuery = deliveryAncmtQuery.Where(a => a.Schedule.CultId != null && filterCult.Contains(a.Schedule.CultId));
            if (filterNotCult.Count > 0)
                deliveryAncmtQuery = deliveryAncmtQuery.Where(a => a.Schedule.CultId == null || !filterNotCult.Contains(a.Schedule.CultId));

            // The weight label is added only after all tokens are seen, so both bounds appear
            // together, for example "500–2,000 kg".
            if (filterWeightGt > 0 && filterWeightLt > 0)
                filterNames.Add($"{filterWeightGt:N0}–{filterWeightLt:N0} kg");
            else if (filterWeightGt > 0)
                filterNames.Add($"ab {filterWeightGt:N0} kg");
            else if (filterWeightLt > 0)
                filterNames.Add($"bis {filterWeightLt:N0} kg");
        }

        return (filterNames, deliveryAncmtQuery, filter);
    }

    public static async Task<(int Year, int DsNr, int MgNr, string SortId)> UpdateDeliveryAncmt(this DeliveryAncmtAdminViewModel vm,
            int? oldYear, int? oldDsNr, int? oldMgNr, string? oldSortId, string? oldType) {
        int year = vm.DeliverySchedule!.Year;
        int dsnr = vm.DeliverySchedule.DsNr;
        int newMgNr = vm.MgNr!.Value;
        string newSortId = vm.SortId;

        return await Task.Run(async () => {
            using var ctx = new AppDbContext();

            // The entity carries the old key, so Update hits the existing row. Type stays as
            // stored, and a new row gets "manual".
            var ancmt = new DeliveryAncmt {
                Year = oldYear ?? year,
                DsNr = oldDsNr ?? dsnr,
                MgNr = oldMgNr ?? newMgNr,
                SortId = oldSortId ?? newSortId,
                Weight = vm.Weight!.Value,
                Type = oldType ?? "manual",
            };

            // Only oldDsNr decides between update and insert, so the other old values are expected
            // to be null or non-null together with it.
            if (oldDsNr != null)
                ctx.Update(ancmt);
            else
                ctx.Add(ancmt);
            await ctx.SaveChangesAsync();

            // A changed schedule, member or variety is written with raw SQL after saving, moving
            // the row from the old key in ancmt to the new one. ExecuteSqlAsync turns the
            // interpolated values into parameters.
            if (oldDsNr != null && (oldYear != year || oldDsNr != dsnr || oldMgNr != newMgNr || oldSortId != newSortId)) {
                await ctx.Database.ExecuteSqlAsync($"UPDATE delivery_announcement SET year = {year}, dsnr = {dsnr}, mgnr = {newMgNr}, sortid = {newSortId} WHERE (year, dsnr, mgnr, sortid) = ({ancmt.Year}, {ancmt.DsNr}, {ancmt.MgNr}, {ancmt.SortId})");
            }

            return (year, dsnr, newMgNr, newSortId);
        });
    }

    public enum ExportSubject { FromSelectedSchedule }

    /// <summary>
    /// Returns without output when no schedule is selected, and throws for any other subject.
    /// SaveList asks for an .ods file name and does nothing if the dialog yields none. Every other
    /// mode builds the printable document and passes the mode on to Utils.ExportDocument.
    /// </summary>
    public static async Task GenerateDeliveryAncmtList(this DeliveryAncmtAdminViewModel vm, ExportSubject subject, ExportMode mode) {
        using var ctx = new AppDbContext();
        var filterNames = new List<string>();
        IQueryable<DeliveryAncmt> query;

        if (subject == ExportSubject.FromSelectedSchedule) {
            var s = vm.SelectedDeliverySchedule;
            if (s is null) return;
            query = ctx.DeliveryAnnouncements.Where(a => a.Year == s.Year && a.DsNr == s.DsNr);
            filterNames.Add($"{s.Date:dd.MM.yyyy} – {s.Branch.Name} – {s.Description}");
        } else {
            throw new ArgumentException("Invalid value for ExportSubject");
        }

        // Sorting by DateString, then branch, schedule description and member name, with MgNr
        // last, gives a stable order even for equal names.
        query = query.OrderBy(a => a.Schedule.DateString).ThenBy(a => a.Schedule.Branch.Name)
            .ThenBy(a => a.Schedule.Description).ThenBy(a => a.Member.Name)
            .ThenBy(a => a.Member.GivenName).ThenBy(a => a.Member.MgNr);

        if (mode == ExportMode.SaveList) {
            var filename = InteractionService.SaveFile(Documents.DeliveryAncmtList.Name,
                Documents.DeliveryAncmtList.Name, "ods");
            if (filename is not null) {
                await Utils.RunForeground(async () => {
                    var data = await DeliveryAncmtListData.FromQuery(query, filterNames);
                    using var ods = new OdsFile(filename);
                    await ods.AddTable(data);
                });
                return;
            }
        } else {
            await Utils.RunForeground(async () => {
                var data = await DeliveryAncmtListData.FromQuery(query, filterNames);
                using var doc = new Documents.DeliveryAncmtList(string.Join(" / ", filterNames), data);
                await Utils.ExportDocument(doc, mode);
            });
            return;
        }
    }

    public static async Task<(string Title, (string? Key1, string? Key2, int Weight, int? Total1, int Total2)[] Data)>
            GenerateToolTipData(IQueryable<DeliveryAncmt> deliveryAncmts) {
        var data = new List<(string? Key1, string? Key2, int Weight, int? Total1, int Total2)>();
        var title = "-";

        var weight = await deliveryAncmts.SumAsync(p => p.Weight);
        title = $"{weight:N0} kg";
        data.Add(("Menge", null, weight, null, weight));

        // For an empty query the sum is 0, so the title stays "0 kg" with only the total row, and
        // the grouping queries are skipped.
        if (await deliveryAncmts.AnyAsync()) {
            var attrWeights = await deliveryAncmts.GroupBy(a => new {
                Attr = (string?)a.Schedule.Attribute!.Name, Cult = (string?)a.Schedule.Cultivation!.Name
            }).Select(g => new { g.Key.Attr, g.Key.Cult, Weight = g.Sum(a => a.Weight) })
                .OrderByDescending(g => g.Weight).ThenBy(g => g.Attr).ThenBy(g => g.Cult)
                .ToListAsync();

            var sortWeights = await deliveryAncmts.GroupBy(a => a.SortId)
                 .Select(g => new { SortId = g.Key, Weight = g.Sum(a => a.Weight) })
                 .OrderByDescending(g => g.Weight).ThenBy(g => g.SortId)
                 .ToListAsync();

            var weights = await deliveryAncmts.GroupBy(a => new { Attr = (string?)a.Schedule.Attribute!.Name, Cult = (string?)a.Schedule.Cultivation!.Name, a.SortId })
                .Select(g => new { g.Key.Attr, g.Key.Cult, g.Key.SortId, Weight = g.Sum(a => a.Weight) })
                .OrderByDescending(g => g.Weight).ThenBy(g => g.Attr).ThenBy(g => g.Cult).ThenBy(g => g.SortId)
                .ToListAsync();

            foreach (var attrG in attrWeights) {
                // A group with neither attribute nor cultivation gets a null header. Otherwise the
                // header is "Attr", "Cult" or "Attr / Cult".
                var header = attrG.Attr is null && attrG.Cult is null ? null
                    : $"{attrG.Attr}{(attrG.Attr is not null && attrG.Cult is not null ? " / " : "")}{attrG.Cult}";
                data.Add((header, null, attrG.Weight, attrG.Weight, weight));
                // Variety rows are picked from the in-memory results. The == comparison also
                // matches groups whose attribute or cultivation is null.
                foreach (var sortG in weights.Where(g => g.Attr == attrG.Attr && g.Cult == attrG.Cult).OrderByDescending(g => g.Weight).ThenBy(g => g.SortId))
                    data.Add((null, sortG.SortId, sortG.Weight, attrG.Weight, weight));
            }

            // With one group, the title gains that group's header. With two to four varieties it
            // also lists each variety's share. For example, 600 kg of a 1,000 kg total shows as
            // "600 kg (60%) [variety]".
            if (attrWeights.Count == 1) {
                var attrG = attrWeights.First();
                var header = attrG.Attr is null && attrG.Cult is null ? null
                    : $"{attrG.Attr}{(attrG.Attr is not null && attrG.Cult is not null ? " / " : "")}{attrG.Cult}";
                if (header is not null)
                    title += $" [{header}]";
                if (sortWeights.Count > 1 && sortWeights.Count <= 4)
                    title += " = " + string.Join(" + ", sortWeights.Select(g => $"{g.Weight:N0} kg ({(double)g.Weight / weight:0%})"
                        + (g.SortId is null ? "" : $" [{g.SortId}]")));
            } else if (attrWeights.Count <= 4) {
                title += " = " + string.Join(" + ", attrWeights.Select(g => $"{g.Weight:N0} kg ({(double)g.Weight / weight:0%})"
                        + (g.Attr is null && g.Cult is null ? "" : $" [{g.Attr}{(g.Attr is not null && g.Cult is not null ? " / " : "")}{g.Cult}]")));
            }
        }

        return (title, data.ToArray());
    }

    private static void AddToolTipRow(Grid grid, int row, string? h1, string? h2, int weight, int? total1, int total2) {
        // A row without a variety is a header: its key starts in column 0 and spans two columns.
        // Variety keys sit in column 1, indented by the narrow first column. Column 3 holds the
        // share within the group, and column 4 the share of the overall total.
        var collapse = h2 == null;
        if (h1 != null) grid.AddToolTipCell($"{h1}:", row, 0, collapse ? 2 : 1, collapse);
        if (h2 != null) grid.AddToolTipCell($"{h2}:", row, 1, 1, collapse);
        grid.AddToolTipCell($"{weight:N0} kg", row, 2, 1, collapse, true);
        // Shares are skipped for a null or zero total, so there is no division by zero. For weight
        // 300 and a group total of 600, column 3 shows 50.0 %.
        if (total1 is not null and not 0)
            grid.AddToolTipCell($"{weight * 100d / total1:N1} %", row, 3, 1, collapse, true);
        if (total2 != 0)
            grid.AddToolTipCell($"{weight * 100d / total2:N1} %", row, 4, 1, collapse, true);
    }

    /// <summary>
    /// Five fixed-width columns: indent, key, weight, group share and overall share.
    /// </summary>
    public static Grid GenerateToolTip((string? Key1, string? Key2, int Weight, int? Total1, int Total2)[] data) {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });

        var row = 0;
        foreach (var row2 in data) {
            // An empty row is left before every header row except the first. The total row, a
            // group header and two variety rows therefore land on rows 0, 2, 3 and 4.
            if (row != 0 && row2.Key2 == null) row++;
            AddToolTipRow(grid, row++, row2.Key1, row2.Key2, row2.Weight, row2.Total1, row2.Total2);
        }

        return grid;
    }
}
