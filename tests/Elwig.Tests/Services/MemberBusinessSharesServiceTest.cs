/*
 * Tests that member history entries keep members' share counts in step. Saving, correcting or
 * deleting an entry adjusts the member's normal and dormant shares, and MemberMovementData lists
 * extra normal shares a member takes to themselves as a purchase. Shares reads the two counts
 * without tracking, so each check sees the values in the database.
 */
using Elwig.Helpers;
using Elwig.Models;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.Services;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Tests.Services;

public class MemberBusinessSharesServiceTest(TestDb db) : IClassFixture<TestDb> {
    private static async Task<(int, int)> Shares(int mgnr) {
        using var ctx = new AppDbContext();
        var m = await ctx.Members.AsNoTracking().SingleAsync(m => m.MgNr == mgnr);
        return (m.Shares, m.SharesDormant);
    }

    [Fact]
    public async Task UpdateAndDeleteMemberHistory_AdjustShares() {
        using (var ctx = new AppDbContext())
            if (!await ctx.Branches.AnyAsync()) await db.Execute(ServiceTestData.Sql);

        // Member 2 buys 5 shares, the entry is corrected to 3, then member 2 gives 2 notice.
        var buy = new MemberHistory { DateNoticeString = "2024-03-01", ToMgNr = 2, ToType = BusinessShareType.Normal, Reason = "purchase", Shares = 5, ValuePerShare = 50m };
        // Member 2 starts at (4, 1), so buying 5 gives (9, 1); saving again with the same HistNr
        // replaces the entry, turning the 5 into 3 for (7, 1).
        var histnr = await MemberBusinessSharesService.UpdateMemberHistory(buy, true);
        Assert.Equal((9, 1), await Shares(2));
        var fix = new MemberHistory { HistNr = histnr, DateNoticeString = "2024-03-01", ToMgNr = 2, ToType = BusinessShareType.Normal, Reason = "purchase", Shares = 3, ValuePerShare = 50m };
        await MemberBusinessSharesService.UpdateMemberHistory(fix, true);
        Assert.Equal((7, 1), await Shares(2));
        // Moving 2 from normal to dormant gives (7 − 2, 1 + 2) = (5, 3).
        var notice = new MemberHistory { DateNoticeString = "2024-04-01", FromMgNr = 2, FromType = BusinessShareType.Normal, ToMgNr = 2, ToType = BusinessShareType.Dormant, Reason = "retirement", Shares = 2 };
        var histnr2 = await MemberBusinessSharesService.UpdateMemberHistory(notice, true);
        Assert.Equal((5, 3), await Shares(2));

        // Deleting with true reverts the move back to (7, 1); deleting the purchase with false
        // removes the entry but leaves the counts at (7, 1).
        await MemberBusinessSharesService.DeleteMemberHistory(histnr2, true);
        Assert.Equal((7, 1), await Shares(2));
        await MemberBusinessSharesService.DeleteMemberHistory(histnr, false);
        Assert.Equal((7, 1), await Shares(2));

        using var ctx2 = new AppDbContext();
        Assert.False(await ctx2.MemberHistory.AnyAsync());
        // History numbers are handed out 1, then 2, in the order entries are saved.
        Assert.Equal(2, histnr2);
    }

    [Fact]
    public async Task MemberMovements_ExtraSharesToThemselves_AreListedAsPurchase() {
        using var ctx = new AppDbContext();
        if (!await ctx.Branches.AnyAsync()) await db.Execute(ServiceTestData.Sql);
        await ctx.Members.SingleAsync(m => m.MgNr == 2);
        // Added, not saved: the context fixes up both members of the entry.
        var h = new MemberHistory { DateNoticeString = "2024-05-01", FromMgNr = 2, FromType = BusinessShareType.Normal, ToMgNr = 2, ToType = BusinessShareType.Normal, Reason = "purchase", Shares = 3 };
        ctx.Add(h);
        // The history point gives member 2 four shares before the entry on its date, so the row
        // reports 4 + 3 = 7.
        var history = new Dictionary<int, SortedDictionary<DateOnly, MemberHistoryPoint>> { [2] = new() { [h.DateNotice] = new(4, 0, 0, 1) } };

        var data = MemberMovementData.FromMemberHistory("ausstehend", [h], history);
        var (title, rows) = data.Sections.Single(s => s.Rows.Any());
        Assert.Equal("Nachzeichnung (GA)", title);
        var r = Assert.Single(rows);
        Assert.Equal((4, 3, 7), (r.SharesOld[0], r.SharesDiff[0], r.SharesNew[0]));
    }
}
