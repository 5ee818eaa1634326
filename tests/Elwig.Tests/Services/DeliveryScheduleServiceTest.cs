/*
 * Checks DeliveryScheduleService.UpdateDeliverySchedule. A schedule without DsNr gets the next
 * number in its year, and one with a DsNr replaces the stored row together with its variety list.
 * The third argument is true for the two inserts and false for the edit.
 */
using Elwig.Helpers;
using Elwig.Models.Entities;
using Elwig.Services;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Tests.Services;

public class DeliveryScheduleServiceTest(TestDb db) : IClassFixture<TestDb> {
    [Fact]
    public async Task UpdateDeliverySchedule_NumbersNewScheduleAndReplacesVarieties() {
        using (var ctx = new AppDbContext())
            if (!await ctx.Branches.AnyAsync()) await db.Execute(ServiceTestData.Sql);
        var s = new DeliverySchedule { Year = 2024, DateString = "2024-09-12", ZwstId = "X", Description = "Weiß", MaxWeight = 50_000 };

        // Numbers count from 1 within the year: 2024/1, then 2024/2.
        var key = await DeliveryScheduleService.UpdateDeliverySchedule(s, ["GV", "ZW"], true);
        var s2 = new DeliverySchedule { Year = 2024, DateString = "2024-09-13", ZwstId = "X", Description = "Rot" };
        var key2 = await DeliveryScheduleService.UpdateDeliverySchedule(s2, ["ZW"], true);
        // The edit leaves MaxWeight unset and lists only GV; the check below expects null and
        // "GV", so stored values are overwritten, not merged.
        var edit = new DeliverySchedule { Year = 2024, DsNr = 1, DateString = "2024-09-12", ZwstId = "X", Description = "Nur GV", IsCancelled = true };
        await DeliveryScheduleService.UpdateDeliverySchedule(edit, ["GV"], false);

        Assert.Equal(((2024, 1), (2024, 2)), (key, key2));
        // The list is read after its context is closed, as the window's list is.
        List<DeliverySchedule> list;
        using (var ctx2 = new AppDbContext()) list = await ctx2.DeliverySchedules.OrderBy(x => x.DsNr).ToListAsync();
        // Variety ids are sorted before joining so the check does not depend on the order they are
        // loaded in.
        Assert.Equal([("Nur GV", true, (int?)null, "GV", "Hauptstelle"), ("Rot", false, null, "ZW", "Hauptstelle")],
            list.Select(x => (x.Description, x.IsCancelled, x.MaxWeight, string.Join(",", x.Varieties.Select(v => v.SortId).Order()), x.Branch.Name)));
    }
}
