/*
 * Tests how AreaCmtService stores area commitments: a contract number (FbNr) with numbered
 * revisions, each covering a range of years. NewViewModel seeds the shared base data if it is
 * missing and fills a view model for member 1, KG 1001 and commitment type GV.
 * UpdateAreaCommitment takes the old FbNr and revision: null for both inserts, FbNr with null
 * revision adds a revision, and both update in place.
 */
using Elwig.Helpers;
using Elwig.Services;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Tests.Services;

public class AreaCmtServiceTest(TestDb db) : IClassFixture<TestDb> {
    private async Task<AreaCmtAdminViewModel> NewViewModel() {
        using var ctx = new AppDbContext();
        // Seeds only when no branch exists yet, since both tests call this against the same
        // class-wide database.
        if (!await ctx.Branches.AnyAsync()) await db.Execute(ServiceTestData.Sql);
        return new AreaCmtAdminViewModel {
            FilterMember = await ctx.Members.SingleAsync(m => m.MgNr == 1),
            FbNr = 100, MgNr = 1, Kg = await ctx.Katastralgemeinden.FindAsync(1001),
            AreaCmtType = await ctx.AreaCommitmentTypes.SingleAsync(t => t.VtrgId == "GV"),
            GstNr = " 12/3 ", Area = 5000, YearFrom = 2020, Comment = "Hang",
        };
    }

    [Fact]
    public async Task UpdateAreaCommitment_ClosesRevisionAndStartsNewOne() {
        var vm = await NewViewModel();
        // With no old keys the commitment is new, so FbNr 100 gets revision 1.
        var (fbnr, rev) = await AreaCmtService.UpdateAreaCommitment(vm, null, null);
        Assert.Equal((100, 1), (fbnr, rev));

        // As the window does it: the old revision ends 2023, the changed area goes into a follow-up
        // (built in memory, without FbNr) from 2024.
        var next = new Elwig.Models.Entities.AreaCmt { MgNr = 1, YearFrom = 2024, VtrgId = "GV", GstNr = "12/3", Area = 6000 };
        vm.YearTo = 2023;
        // Passing (100, 1) updates revision 1 in place, here only closing it with YearTo 2023.
        await AreaCmtService.UpdateAreaCommitment(vm, 100, 1);
        AreaCmtService.FillInputs(vm, next);
        (fbnr, rev) = await AreaCmtService.UpdateAreaCommitment(vm, 100, null);

        Assert.Equal((100, 2), (fbnr, rev));
        using var ctx = new AppDbContext();
        var revs = await ctx.AreaCommitments.Where(a => a.FbNr == 100).OrderBy(a => a.RevNr).ToListAsync();
        Assert.Equal([(1, 2020, 2023, 5000), (2, 2024, (int?)null, 6000)], revs.Select(a => (a.RevNr, a.YearFrom, a.YearTo, a.Area)));
        Assert.Equal("12/3", revs[1].GstNr);
        var c = await ctx.AreaCommitmentContracts.SingleAsync(c => c.FbNr == 100);
        // KG and comment are stored once per contract in AreaCommitmentContracts, not per
        // revision.
        Assert.Equal((1001, "Hang"), (c.KgNr, c.Comment));

        // Only revision 2 is active in 2024; the 2400 kg in the tuple is 6000 m² = 0.6 ha times
        // GV's min_kg_per_ha of 4000.
        var (text, data) = await AreaCmtService.GenerateToolTipData(ctx.AreaCommitments.ActiveAreaCommitments(2024), 10_000);
        Assert.Equal($"{6000:N0} m²", text);
        Assert.Equal(("GV", 6000, (int?)2400, 6000), data[1]);
    }

    [Fact]
    public async Task UpdateAreaCommitment_RenumbersContractAndDeleteRemovesIt() {
        var vm = await NewViewModel();
        vm.FbNr = 200;
        await AreaCmtService.UpdateAreaCommitment(vm, null, null);
        vm.FbNr = 201;
        // Passing the old FbNr 200 while the view model holds 201 renumbers the contract:
        // afterwards 201/1 exists and after the delete neither number is left.
        var (fbnr, rev) = await AreaCmtService.UpdateAreaCommitment(vm, 200, 1);
        Assert.Equal((201, 1), (fbnr, rev));

        await AreaCmtService.DeleteAreaCmt(201);

        using var ctx = new AppDbContext();
        Assert.False(await ctx.AreaCommitmentContracts.AnyAsync(c => c.FbNr == 200 || c.FbNr == 201));
        Assert.False(await ctx.AreaCommitments.AnyAsync(a => a.FbNr == 200 || a.FbNr == 201));
    }
}
