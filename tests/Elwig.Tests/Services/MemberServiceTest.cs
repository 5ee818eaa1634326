/*
 * Checks member search and counting on the base data: an empty query lists members 1 to 3, "aktiv"
 * keeps the two active ones, "müller" finds member 1, and "!" negates a term.
 */
using Elwig.Helpers;
using Elwig.Services;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Tests.Services;

public class MemberServiceTest(TestDb db) : IClassFixture<TestDb> {
    [Fact]
    public async Task SearchAndCount_FilterRankAndSum() {
        using (var ctx = new AppDbContext())
            if (!await ctx.Branches.AnyAsync()) await db.Execute(ServiceTestData.Sql);

        Assert.Equal([1, 2, 3], MemberService.Search("", []).Select(m => m.MgNr));
        Assert.Equal([1, 2], MemberService.Search("aktiv", ["aktiv"]).Select(m => m.MgNr));
        Assert.Equal([1], MemberService.Search("müller", ["müller"]).Select(m => m.MgNr));
        Assert.Equal([3], MemberService.Search("!aktiv clara", ["!aktiv", "clara"]).Select(m => m.MgNr));

        // The fourth value equals the members' shares, 10 + 4 + 2 = 16, or 10 + 4 = 14 for the two
        // active members.
        Assert.Equal((3, 2, 1, 16, 0, 0, 1), MemberService.Count("", []));
        Assert.Equal((2, 2, 0, 14, 0, 0, 1), MemberService.Count("aktiv", ["aktiv"]));
    }
}
