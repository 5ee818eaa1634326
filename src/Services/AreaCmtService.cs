using Elwig.Helpers;
using Elwig.Models.Entities;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;
using System.Windows.Controls;

namespace Elwig.Services;

/// <summary>
/// Extension methods behind the area commitment window: form state, the search filter, the area
/// tooltip, and saving or deleting commitments. A contract (FbNr) holds place and comment; each of
/// its revisions (RevNr) holds member, type, area and the years it runs.
/// </summary>
public static class AreaCmtService {
    public static async Task<(List<string> FilterNames, IQueryable<AreaCmtContract> Contracts, IQueryable<AreaCmt> AreaCmts, List<string> Filter)>
            GetFilters(this AreaCmtAdminViewModel vm, AppDbContext ctx) {
        var filterNames = new List<string>();
        var mgnr = vm.FilterMember.MgNr;
        IQueryable<AreaCmt> query = ctx.AreaCommitments.Where(a => a.MgNr == mgnr);
        if (vm.FilterOnlyActive && vm.FilterSeason is int year) {
            query = query.Where(Utils.ActiveAreaCommitments(year));
            filterNames.Add($"{year}");
        }

        var filter = vm.TextFilter;
        if (filter.Count > 0) {
            var types = await ctx.AreaCommitmentTypes.ToDictionaryAsync(t => t.VtrgId.ToLower(), t => t);
            var kgs = await ctx.WbKgs.ToDictionaryAsync(k => k.AtKg.Name.ToLower().Split(' ')[0], k => k.AtKg);
            var cults = await ctx.FetchWineCultivations().ToDictionaryAsync(c => c.Name.ToLower().Split(' ')[0], c => c);
            var filterType = new List<string>();
            var filterNotType = new List<string>();
            var filterKg = new List<int>();
            var filterCult = new List<string>();
            var filterNotCult = new List<string>();

            for (int i = 0; i < filter.Count; i++) {
                var f = filter[i];
                if (types.TryGetValue(f, out var t)) {
                    filterType.Add(t.VtrgId);
                    filter.RemoveAt(i--);
                    filterNames.Add($"Vertragsart {t.VtrgId}");
                } else if (f.Length > 1 && f[0] == '!' && types.TryGetValue(f[1..], out var nt)) {
                    filterNotType.Add(nt.VtrgId);
                    filter.RemoveAt(i--);
                    filterNames.Add($"ohne Vertragsart {nt.VtrgId}");
                } else if (kgs.TryGetValue(f, out var k)) {
                    filterKg.Add(k.KgNr);
                    filter.RemoveAt(i--);
                    filterNames.Add($"KG {k.Name}");
                } else if (cults.TryGetValue(f, out var c)) {
                    filterCult.Add(c.CultId);
                    filter.RemoveAt(i--);
                    filterNames.Add($"Bewirtschaftung {c.Name}");
                } else if (f.Length > 1 && f[0] == '!' && cults.TryGetValue(f[1..], out var nc)) {
                    filterNotCult.Add(nc.CultId);
                    filter.RemoveAt(i--);
                    filterNames.Add($"ohne Bewirtschaftung {nc.Name}");
                } else if (f.Length > 2 && f.StartsWith('"') && f.EndsWith('"')) {
                    filter[i] = f[1..^1];
                } else if (f.Length < 2) {
                    filter.RemoveAt(i--);
                }
            }

            if (filterType.Count > 0) query = query.Where(a => filterType.Contains(a.VtrgId));
            if (filterNotType.Count > 0) query = query.Where(a => !filterNotType.Contains(a.VtrgId));
            if (filterKg.Count > 0) query = query.Where(a => filterKg.Contains(a.Contract.KgNr));
            if (filterCult.Count > 0) query = query.Where(a => a.CultId != null && filterCult.Contains(a.CultId));
            if (filterNotCult.Count > 0) query = query.Where(a => a.CultId == null || !filterNotCult.Contains(a.CultId));
        }

        var contracts = ctx.AreaCommitmentContracts.Where(c => query.Any(a => a.FbNr == c.FbNr));
        return (filterNames, contracts, query, filter);
    }

    /// <summary>
    /// Area per commitment type with the delivery obligation (minimum kg per ha of the type) and
    /// the delivery right (maximum kg per ha of the season); e.g. 5,000 m² at 10,000 kg/ha give a
    /// right of 5,000 kg.
    /// </summary>
    public static async Task<(string Text, (string Type, int Area, int? Obligation, int Right)[] GridData)>
            GenerateToolTipData(IQueryable<AreaCmt> areaCmts, int maxKgPerHa) {
        var rows = (await areaCmts
            .GroupBy(a => new { a.VtrgId, a.AreaCmtType.MinKgPerHa })
            .Select(g => new { g.Key.VtrgId, g.Key.MinKgPerHa, Area = g.Sum(a => a.Area) })
            .ToListAsync())
            .OrderByDescending(g => g.Area).ThenBy(g => g.VtrgId)
            .Select(g => (g.VtrgId, g.Area, g.MinKgPerHa * g.Area / 10_000, maxKgPerHa * g.Area / 10_000))
            .ToList();
        var area = rows.Sum(r => r.Area);
        var data = new List<(string, int, int?, int)> { ("Gesamt", area, rows.Sum(r => r.Item3 ?? 0), maxKgPerHa * area / 10_000) };
        data.AddRange(rows);
        return ($"{area:N0} m²", [.. data]);
    }

    public static Grid GenerateToolTip((string Type, int Area, int? Obligation, int Right)[] data) {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(60) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(80) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(80) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(80) });
        grid.AddToolTipCell("Fläche", 0, 1, 1, false, false, true);
        grid.AddToolTipCell("Lieferpflicht", 0, 2, 1, false, false, true);
        grid.AddToolTipCell("Lieferrecht", 0, 3, 1, false, false, true);
        var row = 1;
        foreach (var (type, area, obligation, right) in data) {
            var bold = row == 1;
            grid.AddToolTipCell($"{type}:", row, 0, 1, bold);
            grid.AddToolTipCell($"{area:N0} m²", row, 1, 1, bold, true);
            grid.AddToolTipCell(obligation is null ? "-" : $"{obligation:N0} kg", row, 2, 1, bold, true);
            grid.AddToolTipCell($"{right:N0} kg", row, 3, 1, bold, true);
            row++;
        }
        return grid;
    }

    /// <summary>
    /// The inputs show the items of the sources; what they lack is loaded by its key (the
    /// contract's own context may be gone).
    /// </summary>
    public static void FillInputs(this AreaCmtAdminViewModel vm, AreaCmtContract c) {
        using var ctx = new AppDbContext();
        vm.FbNr = c.FbNr;
        vm.Kg = (AT_Kg?)ControlUtils.GetItemFromSourceWithPk(vm.KgSource, c.KgNr) ?? ctx.Katastralgemeinden.Find(c.KgNr);
        vm.Rd = c.RdNr is null ? null : (WbRd?)ControlUtils.GetItemFromSourceWithPk(vm.RdSource, c.KgNr, c.RdNr) ?? ctx.WbRde.Find(c.KgNr, c.RdNr);
        vm.Comment = c.Comment;
    }

    public static void FillInputs(this AreaCmtAdminViewModel vm, AreaCmt a) {
        // The contract's number (FillInputs of the contract) stays: a follow-up built in memory has none.
        vm.MgNr = a.MgNr;
        vm.YearFrom = a.YearFrom;
        vm.YearTo = a.YearTo;
        vm.Period = $"{a.YearFrom}–{a.YearTo}";
        // A revision built in memory has no navigations; the type and cultivation shown are kept
        // when their keys already match.
        using var ctx = new AppDbContext();
        if (vm.AreaCmtType?.VtrgId != a.VtrgId)
            vm.AreaCmtType = (AreaCmtType?)ControlUtils.GetItemFromSourceWithPk(vm.AreaCmtTypeSource, a.VtrgId) ?? ctx.AreaCommitmentTypes.Find(a.VtrgId)!;
        if (vm.WineCult?.CultId != a.CultId)
            vm.WineCult = (WineCult?)ControlUtils.GetItemFromSourceWithPk(vm.WineCultSource, a.CultId) ?? (a.CultId is null ? null : ctx.WineCultivations.Find(a.CultId));
        vm.GstNr = a.GstNr;
        vm.Area = a.Area;
    }

    /// <summary>
    /// A new commitment gets the next free FbNr, the window's member and the selected season as
    /// first year.
    /// </summary>
    public static async Task InitInputs(this AreaCmtAdminViewModel vm) {
        using var ctx = new AppDbContext();
        vm.FbNr = (await ctx.AreaCommitmentContracts.MaxAsync(c => (int?)c.FbNr) ?? 0) + 1;
        vm.MgNr = vm.FilterMember.MgNr;
        vm.YearFrom = vm.FilterSeason ?? Utils.CurrentYear;
        vm.YearTo = null;
        vm.Period = null;
    }

    public static void ClearInputs(this AreaCmtAdminViewModel vm) {
        vm.Period = null;
    }

    /// <summary>
    /// Saves the contract (new when fbnr is null) and the revision (new when areaCmtRev is null)
    /// from the form; a changed FbNr is moved last. A place (Ried) typed in by hand is created in
    /// the chosen KG. Returns the FbNr and RevNr saved.
    /// </summary>
    public static async Task<(int, int)> UpdateAreaCommitment(this AreaCmtAdminViewModel vm, int? fbnr, int? areaCmtRev) {
        int newFbNr = vm.FbNr!.Value;
        int kgnr = vm.Kg!.KgNr;
        var rd = vm.Rd;
        var comment = string.IsNullOrWhiteSpace(vm.Comment) ? null : vm.Comment.Trim();
        var a = new AreaCmt {
            FbNr = fbnr ?? newFbNr,
            MgNr = vm.MgNr!.Value,
            VtrgId = vm.AreaCmtType.VtrgId,
            CultId = vm.WineCult?.CultId,
            Area = vm.Area!.Value,
            GstNr = vm.GstNr?.Trim() ?? "-",
            YearFrom = vm.YearFrom,
            YearTo = vm.YearTo,
        };

        return await Task.Run(async () => {
            using var ctx = new AppDbContext();
            using var tx = await ctx.Database.BeginTransactionAsync();
            int? rdnr = rd?.RdNr;
            if (rd is not null && rd.RdNr == 0) {
                rdnr = (await ctx.WbRde.Where(r => r.KgNr == kgnr).MaxAsync(r => (int?)r.RdNr) ?? 0) + 1;
                ctx.Add(new WbRd { KgNr = kgnr, RdNr = rdnr.Value, Name = rd.Name });
            }
            var c = new AreaCmtContract { FbNr = a.FbNr, KgNr = kgnr, RdNr = rdnr, Comment = comment };
            if (fbnr is null) ctx.Add(c);
            else ctx.Update(c);

            a.RevNr = areaCmtRev ?? await ctx.NextRevNr(a.FbNr);
            if (areaCmtRev is null) ctx.Add(a);
            else ctx.Update(a);
            await ctx.SaveChangesAsync();

            if (fbnr is not null && fbnr != newFbNr)
                await ctx.Database.ExecuteSqlAsync($"UPDATE area_commitment_contract SET fbnr = {newFbNr} WHERE fbnr = {fbnr}");
            await tx.CommitAsync();
            return (newFbNr, a.RevNr);
        });
    }

    /// <summary>
    /// Deletes the contract with all its revisions.
    /// </summary>
    public static async Task DeleteAreaCmt(int fbnr) {
        await Task.Run(async () => {
            using var ctx = new AppDbContext();
            using var tx = await ctx.Database.BeginTransactionAsync();
            await ctx.AreaCommitments.Where(a => a.FbNr == fbnr).ExecuteDeleteAsync();
            await ctx.AreaCommitmentContracts.Where(c => c.FbNr == fbnr).ExecuteDeleteAsync();
            await tx.CommitAsync();
        });
    }
}
