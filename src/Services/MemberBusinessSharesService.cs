using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Models;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Services;

/// <summary>
/// Extension methods behind the business share movements window, and the list of movements.
/// A movement takes shares of FromType from FromMgNr and gives shares of ToType to ToMgNr;
/// either side may be empty (shares bought from or given back to the cooperative), and a notice
/// moves a member's shares to dormant ones.
/// </summary>
public static class MemberBusinessSharesService {
    public enum ExportSubject { Pending }

    public static void FillInputs(this MemberBusinessSharesViewModel vm, MemberHistory h) {
        vm.Reason = h.Reason;
        vm.DateNotice = h.DateNotice;
        vm.DateEffective = h.DateEffective;
        vm.Deduct = h.DeductYear is not null;
        vm.DeductYear = h.DeductYear ?? h.DateNotice.Year;
        vm.OtherMgNr = h.FromMgNr == vm.FilterMember.MgNr ? (h.ToMgNr != h.FromMgNr ? h.ToMgNr : null) : h.FromMgNr;
        vm.Shares = h.Shares;
        vm.ValuePerShare = h.ValuePerShare;
        vm.TotalAmount = $"{h.TotalValue:N2}";
    }

    /// <summary>
    /// A new movement is noticed today and costs the business share value of the season.
    /// </summary>
    public static async Task InitInputs(this MemberBusinessSharesViewModel vm) {
        using var ctx = new AppDbContext();
        var today = DateOnly.FromDateTime(DateTime.Today);
        vm.DateNotice = today;
        vm.DeductYear = today.Year;
        vm.ValuePerShare = (await ctx.Seasons.FindAsync(today.Year))?.BusinessShareValue;
    }

    public static void ClearInputs(this MemberBusinessSharesViewModel vm) {
        vm.TotalAmount = null;
    }

    /// <summary>
    /// Members and share types of a movement of the given reason, seen from member mgnr.
    /// </summary>
    private static (int? From, int? To, BusinessShareType? FromType, BusinessShareType? ToType) GetParties(string reason, int mgnr, int? other) => reason switch {
        "transfer_to" => (mgnr, other, BusinessShareType.Normal, BusinessShareType.Normal),
        "transfer_from" => (other, mgnr, BusinessShareType.Normal, BusinessShareType.Normal),
        "retirement" => (mgnr, mgnr, BusinessShareType.Normal, BusinessShareType.Dormant),
        "exclusion" or "deceased" => (mgnr, null, BusinessShareType.Normal, null),
        _ => (null, mgnr, null, BusinessShareType.Normal),
    };

    public static async Task<int> UpdateMemberHistory(this MemberBusinessSharesViewModel vm, int? histnr, bool adjust) {
        var (from, to, fromType, toType) = GetParties(vm.Reason!, vm.FilterMember.MgNr, vm.OtherMgNr);
        var h = new MemberHistory {
            HistNr = histnr ?? 0,
            DateNoticeString = $"{vm.DateNotice:yyyy-MM-dd}",
            DateEffectiveString = vm.DateEffective is DateOnly e ? $"{e:yyyy-MM-dd}" : null,
            FromMgNr = from,
            ToMgNr = to,
            FromType = fromType,
            ToType = toType,
            Reason = vm.Reason!.StartsWith("transfer") ? "transfer" : vm.Reason,
            Shares = vm.Shares ?? 0,
            DeductYear = vm.Deduct ? vm.DeductYear : null,
            ValuePerShare = vm.ValuePerShare,
        };
        return await Task.Run(() => UpdateMemberHistory(h, adjust));
    }

    /// <summary>
    /// Stores h (new when HistNr is 0) and returns its HistNr. With adjust, the members' current
    /// shares follow the movement: an edited movement's former effect is undone first.
    /// </summary>
    public static async Task<int> UpdateMemberHistory(MemberHistory h, bool adjust) {
        using var ctx = new AppDbContext();
        using var tx = await ctx.Database.BeginTransactionAsync();
        if (h.HistNr == 0) {
            h.HistNr = (await ctx.MemberHistory.MaxAsync(x => (int?)x.HistNr) ?? 0) + 1;
            ctx.Add(h);
        } else {
            var old = await ctx.MemberHistory.AsNoTracking().SingleAsync(x => x.HistNr == h.HistNr);
            if (adjust) await AdjustShares(ctx, old, -1);
            ctx.Update(h);
        }
        if (adjust) await AdjustShares(ctx, h, 1);
        await ctx.SaveChangesAsync();
        await tx.CommitAsync();
        return h.HistNr;
    }

    /// <summary>
    /// Deletes the movement; with adjust, its effect on the members' current shares is undone.
    /// </summary>
    public static async Task DeleteMemberHistory(int histnr, bool adjust) {
        await Task.Run(async () => {
            using var ctx = new AppDbContext();
            using var tx = await ctx.Database.BeginTransactionAsync();
            var h = await ctx.MemberHistory.SingleAsync(x => x.HistNr == histnr);
            if (adjust) await AdjustShares(ctx, h, -1);
            ctx.Remove(h);
            await ctx.SaveChangesAsync();
            await tx.CommitAsync();
        });
    }

    private static async Task AdjustShares(AppDbContext ctx, MemberHistory h, int sign) {
        if (h.FromMgNr is int f && h.FromType is BusinessShareType ft)
            AddShares(await ctx.Members.SingleAsync(m => m.MgNr == f), ft, -sign * h.Shares);
        if (h.ToMgNr is int t && h.ToType is BusinessShareType tt)
            AddShares(await ctx.Members.SingleAsync(m => m.MgNr == t), tt, sign * h.Shares);
    }

    private static void AddShares(Member m, BusinessShareType type, int n) {
        switch (type) {
            case BusinessShareType.Normal: m.Shares += n; break;
            case BusinessShareType.Red: m.SharesRed += n; break;
            case BusinessShareType.White: m.SharesWhite += n; break;
            case BusinessShareType.Dormant: m.SharesDormant += n; break;
        }
    }

    /// <summary>
    /// The list of movements; Pending are those not yet in effect (effective date after today or
    /// not set). Old share counts are the current ones with every later movement undone.
    /// </summary>
    public static async Task GenerateMemberMovements(ExportSubject subject, ExportMode mode) {
        if (subject != ExportSubject.Pending || mode != ExportMode.SaveList)
            throw new ArgumentException("Invalid value for ExportSubject or ExportMode");
        var filename = InteractionService.SaveFile("Mitglieder-Bewegungen", $"Mitglieder-Bewegungen_{DateTime.Now:yyyy-MM-dd}", "ods");
        if (filename is null) return;
        await Utils.RunForeground(async () => {
            var data = await GetMemberMovements("ausstehend");
            using var ods = new OdsFile(filename);
            await ods.AddTable(data);
        });
    }

    private static async Task<MemberMovementData> GetMemberMovements(string name) {
        using var ctx = new AppDbContext();
        var today = $"{DateTime.Today:yyyy-MM-dd}";
        var rows = await ctx.MemberHistory
            .Where(h => h.DateEffectiveString == null || h.DateEffectiveString.CompareTo(today) > 0)
            .Include(h => h.FromMember).Include(h => h.ToMember)
            .ToListAsync();
        var mgnrs = rows.SelectMany(h => new[] { h.FromMgNr, h.ToMgNr }).OfType<int>().Distinct().ToList();
        var all = await ctx.MemberHistory.Where(h => (h.FromMgNr != null && mgnrs.Contains(h.FromMgNr.Value)) || (h.ToMgNr != null && mgnrs.Contains(h.ToMgNr.Value))).ToListAsync();
        var members = await ctx.Members.Where(m => mgnrs.Contains(m.MgNr)).ToListAsync();
        var history = new Dictionary<int, SortedDictionary<DateOnly, MemberHistoryPoint>>();
        foreach (var m in members) {
            var points = new SortedDictionary<DateOnly, MemberHistoryPoint>();
            foreach (var date in rows.Where(h => h.FromMgNr == m.MgNr || h.ToMgNr == m.MgNr).Select(h => h.DateNotice).Distinct()) {
                var p = new Member { MgNr = m.MgNr, Name = m.Name, Address = m.Address, Shares = m.Shares, SharesRed = m.SharesRed, SharesWhite = m.SharesWhite, SharesDormant = m.SharesDormant };
                foreach (var h in all.Where(h => h.DateNotice >= date)) {
                    if (h.FromMgNr == m.MgNr && h.FromType is BusinessShareType ft) AddShares(p, ft, h.Shares);
                    if (h.ToMgNr == m.MgNr && h.ToType is BusinessShareType tt) AddShares(p, tt, -h.Shares);
                }
                points[date] = new(p.Shares, p.SharesRed, p.SharesWhite, p.SharesDormant);
            }
            history[m.MgNr] = points;
        }
        return MemberMovementData.FromMemberHistory(name, rows, history);
    }
}
