/*
 * Backs the delivery schedule window. GetFilters turns the view model's season, upcoming flag and
 * text tokens into a schedule query; InitInputs, FillInputs and ClearInputs set the form;
 * UpdateDeliverySchedule saves it. Saving builds a DeliverySchedule and a distinct SortId list
 * from the form. It then runs the entity overload on the thread pool, which writes the schedule
 * and replaces its variety links in one transaction. Afterwards it marks varieties chosen only as
 * other varieties with priority 2 through raw SQL, and FillInputs reads those rows back to split
 * main from other varieties.
 */
using Elwig.Helpers;
using Elwig.Models.Entities;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Services;

/// <summary>
/// Extension methods behind the delivery schedule window: the search filter, form state and
/// saving.
/// </summary>
public static class DeliveryScheduleService {
    /// <summary>
    /// Every recognised token adds its own Where, so tokens combine with AND and two branch tokens
    /// match nothing. Recognised and one-character tokens are removed from vm.TextFilter itself,
    /// since filter is the same list, and what remains is returned for free-text matching.
    /// </summary>
    public static async Task<(List<string> FilterNames, IQueryable<DeliverySchedule> Query, List<string> Filter)>
            GetFilters(this DeliveryScheduleAdminViewModel vm, AppDbContext ctx) {
        var filterNames = new List<string>();
        var year = vm.FilterSeason;
        IQueryable<DeliverySchedule> query = ctx.DeliverySchedules.Where(s => s.Year == year);
        filterNames.Add($"{year}");
        if (vm.FilterOnlyUpcoming) {
            // The zero-padded yyyy-MM-dd form sorts as text in date order, so this string
            // comparison keeps schedules from today onward.
            var today = $"{DateTime.Today:yyyy-MM-dd}";
            query = query.Where(s => s.DateString.CompareTo(today) >= 0);
            filterNames.Add("ab heute");
        }

        var filter = vm.TextFilter;
        if (filter.Count > 0) {
            // Keys are the first word of each name in lower case; two names sharing that word make
            // ToDictionaryAsync throw ArgumentException.
            var branches = await ctx.FetchBranches().ToDictionaryAsync(b => b.Name.ToLower().Split(' ')[0], b => b);
            var attrs = await ctx.FetchWineAttributes().ToDictionaryAsync(a => a.Name.ToLower().Split(' ')[0], a => a);
            var cults = await ctx.FetchWineCultivations().ToDictionaryAsync(c => c.Name.ToLower().Split(' ')[0], c => c);
            var vars = await ctx.FetchWineVarieties().ToDictionaryAsync(v => v.SortId.ToLower(), v => v);
            // Checks run in the order branch, attribute, cultivation, variety, date, so a token
            // matching several kinds is taken by the first; i-- after RemoveAt keeps the loop on
            // the element that moved into slot i.
            for (int i = 0; i < filter.Count; i++) {
                var f = filter[i];
                if (branches.TryGetValue(f, out var b)) {
                    query = query.Where(s => s.ZwstId == b.ZwstId);
                    filter.RemoveAt(i--);
                    filterNames.Add($"Zweigstelle {b.Name}");
                } else if (attrs.TryGetValue(f, out var a)) {
                    query = query.Where(s => s.AttrId == a.AttrId);
                    filter.RemoveAt(i--);
                    filterNames.Add($"Attribut {a.Name}");
                } else if (cults.TryGetValue(f, out var c)) {
                    query = query.Where(s => s.CultId == c.CultId);
                    filter.RemoveAt(i--);
                    filterNames.Add($"Bewirtschaftung {c.Name}");
                } else if (vars.TryGetValue(f, out var v)) {
                    // Matches schedules that list the variety at all, whether as a main or an
                    // other variety.
                    query = query.Where(s => s.Varieties.Any(x => x.SortId == v.SortId));
                    filter.RemoveAt(i--);
                    filterNames.Add(v.Name);
                } else if (DateOnly.TryParseExact(f, "d.M.yyyy", out var date)) {
                    var dd = $"{date:yyyy-MM-dd}";
                    query = query.Where(s => s.DateString == dd);
                    filter.RemoveAt(i--);
                    filterNames.Add($"{date:dd.MM.yyyy}");
                } else if (f.Length > 2 && f.StartsWith('"') && f.EndsWith('"')) {
                    filter[i] = f[1..^1];
                } else if (f.Length < 2) {
                    filter.RemoveAt(i--);
                }
            }
        }
        return (filterNames, query, filter);
    }

    /// <summary>
    /// A new schedule starts today; announcements close two days before.
    /// </summary>
    public static void InitInputs(this DeliveryScheduleAdminViewModel vm) {
        vm.Date = DateOnly.FromDateTime(DateTime.Today);
        vm.AncmtToDate = vm.Date?.AddDays(-2);
        vm.IsCancelled = false;
    }

    public static void FillInputs(this DeliveryScheduleAdminViewModel vm, DeliverySchedule s) {
        using var ctx = new AppDbContext();
        vm.Date = s.Date;
        // The inputs show the items of the sources; the schedule's own objects come from another context.
        vm.Branch = (Branch?)ControlUtils.GetItemFromSourceWithPk(vm.BranchSource, s.ZwstId) ?? ctx.Branches.Find(s.ZwstId);
        vm.Description = s.Description;
        vm.MaxWeight = s.MaxWeight;
        vm.IsCancelled = s.IsCancelled;
        // EF Core maps a scalar SqlQuery through a column named Value, hence the alias; the rows
        // list the SortIds this schedule holds with priority 2.
        var others = ctx.Database.SqlQuery<string>($"SELECT sortid AS Value FROM delivery_schedule_wine_variety WHERE year = {s.Year} AND dsnr = {s.DsNr} AND priority = 2").ToList();
        var varieties = s.Varieties.Select(v => (WineVar?)ControlUtils.GetItemFromSourceWithPk(vm.WineVarietySource, v.SortId) ?? v).ToList();
        vm.MainVarieties = [.. varieties.Where(v => !others.Contains(v.SortId))];
        vm.OtherVarieties = [.. varieties.Where(v => others.Contains(v.SortId))];
        vm.Attribute = ControlUtils.GetItemFromSourceWithPk(vm.AttributeSource, s.AttrId) ?? (s.AttrId is null ? null : ctx.WineAttributes.Find(s.AttrId));
        vm.Cultivation = ControlUtils.GetItemFromSourceWithPk(vm.CultivationSource, s.CultId) ?? (s.CultId is null ? null : ctx.WineCultivations.Find(s.CultId));
        vm.AncmtFromDate = s.AncmtFrom is DateTime f ? DateOnly.FromDateTime(f) : null;
        vm.AncmtFromTime = s.AncmtFrom is DateTime ft ? TimeOnly.FromDateTime(ft) : null;
        vm.AncmtToDate = s.AncmtTo is DateTime t ? DateOnly.FromDateTime(t) : null;
        vm.AncmtToTime = s.AncmtTo is DateTime tt ? TimeOnly.FromDateTime(tt) : null;
    }

    public static void ClearInputs(this DeliveryScheduleAdminViewModel vm) {
        vm.MainVarieties = [];
        vm.OtherVarieties = [];
    }

    /// <summary>
    /// Saves the form as schedule (year, dsnr), or as a new schedule of the date's year when
    /// both are null. An announcement period without time runs from 00:00 or until 23:59.
    /// </summary>
    public static async Task UpdateDeliverySchedule(this DeliveryScheduleAdminViewModel vm, int? year, int? dsnr) {
        var date = vm.Date!.Value;
        var s = new DeliverySchedule {
            Year = year ?? date.Year,
            DsNr = dsnr ?? 0,
            DateString = $"{date:yyyy-MM-dd}",
            ZwstId = vm.Branch!.ZwstId,
            Description = vm.Description!.Trim(),
            MaxWeight = vm.MaxWeight,
            IsCancelled = vm.IsCancelled,
            AttrId = (vm.Attribute as WineAttr)?.AttrId,
            CultId = (vm.Cultivation as WineCult)?.CultId,
            AncmtFrom = vm.AncmtFromDate?.ToDateTime(vm.AncmtFromTime ?? TimeOnly.MinValue),
            AncmtTo = vm.AncmtToDate?.ToDateTime(vm.AncmtToTime ?? new TimeOnly(23, 59)),
        };
        // Distinct stores a variety picked in both lists only once; the Except below keeps such a
        // variety out of the priority 2 update.
        var varieties = vm.MainVarieties.Concat(vm.OtherVarieties).Select(v => v.SortId).Distinct().ToList();
        var (y, n) = await Task.Run(() => UpdateDeliverySchedule(s, varieties, year is null));
        using var ctx = new AppDbContext();
        // Runs after the save transaction has committed and outside it, so a failure here does not
        // roll back the schedule or its variety links.
        foreach (var sortid in vm.OtherVarieties.Select(v => v.SortId).Except(vm.MainVarieties.Select(v => v.SortId)))
            await ctx.Database.ExecuteSqlAsync($"UPDATE delivery_schedule_wine_variety SET priority = 2 WHERE year = {y} AND dsnr = {n} AND sortid = {sortid}");
    }

    /// <summary>
    /// Stores s with the varieties it is meant for, replacing the ones stored before; a new
    /// schedule gets the next free DsNr of its year. Returns the key.
    /// </summary>
    public static async Task<(int Year, int DsNr)> UpdateDeliverySchedule(DeliverySchedule s, IEnumerable<string> sortIds, bool isNew) {
        using var ctx = new AppDbContext();
        using var tx = await ctx.Database.BeginTransactionAsync();
        if (isNew) {
            // The next number is the year's highest plus one, or 1 for an empty year; e.g.
            // existing 1, 2 and 5 give 6.
            s.DsNr = (await ctx.DeliverySchedules.Where(x => x.Year == s.Year).MaxAsync(x => (int?)x.DsNr) ?? 0) + 1;
            ctx.Add(s);
        } else {
            ctx.Update(s);
        }
        await ctx.SaveChangesAsync();
        // Detaching s lets the following query load a separate tracked schedule whose Varieties
        // come only from the database, so the link replacement starts from the stored set.
        ctx.ChangeTracker.Clear();

        var e = await ctx.DeliverySchedules.Include(x => x.Varieties).SingleAsync(x => x.Year == s.Year && x.DsNr == s.DsNr);
        // Clearing and re-adding replaces the stored links with exactly the given SortIds; ids
        // without a WineVar row are left out.
        e.Varieties.Clear();
        foreach (var v in await ctx.WineVarieties.Where(v => sortIds.Contains(v.SortId)).ToListAsync())
            e.Varieties.Add(v);
        await ctx.SaveChangesAsync();
        await tx.CommitAsync();
        return (s.Year, s.DsNr);
    }
}
