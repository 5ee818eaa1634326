/*
 * Tests the DeliveryService operations that split, depreciate, edit and delete deliveries, plus
 * the delivery search filter and the BKI CSV export. Each test adds its own deliveries with
 * distinct DId and LsNr through AddDelivery into the class-wide database, seeding the base data
 * only once. Results are read back with Parts or a fresh context, so the checks see stored rows
 * rather than objects cached in a context.
 */
using Elwig.Helpers;
using Elwig.Models.Entities;
using Elwig.Services;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Tests.Services;

public class DeliveryServiceTest(TestDb db) : IClassFixture<TestDb> {
    /// <summary>
    /// Delivery did of member 1 on 10.09.2024 with a GV part of 1,000 kg (modifier A) and a ZW
    /// part of 2,000 kg.
    /// </summary>
    private async Task AddDelivery(int did, string lsnr, int mgnr = 1) {
        // Seeds the base data only when no branch exists, that is, the first time any test of this
        // class adds a delivery.
        using (var ctx = new AppDbContext())
            if (!await ctx.Branches.AnyAsync()) await db.Execute(ServiceTestData.Sql);
        // Each delivery totals 3,000 kg: GV 1,000 kg at 17.0 and ZW 2,000 kg at 18.0, with
        // modifier A only on the GV part.
        await db.Execute($"""
            INSERT INTO delivery (year, did, date, time, zwstid, lnr, lsnr, mgnr) VALUES (2024, {did}, '2024-09-10', '10:00:00', 'X', {did}, '{lsnr}', {mgnr});
            INSERT INTO delivery_part (year, did, dpnr, sortid, weight, kmw, qualid, hkid) VALUES
                (2024, {did}, 1, 'GV', 1000, 17.0, 'KAB', 'WLNO'), (2024, {did}, 2, 'ZW', 2000, 18.0, 'KAB', 'WLNO');
            INSERT INTO delivery_part_mod (year, did, dpnr, modid) VALUES (2024, {did}, 1, 'A');
            """);
    }

    /// <summary>
    /// Loads a delivery's parts in DPNr order with their modifiers and closes the context before
    /// returning them.
    /// </summary>
    private static async Task<List<DeliveryPart>> Parts(int did) {
        using var ctx = new AppDbContext();
        return await ctx.DeliveryParts.Where(p => p.Year == 2024 && p.DId == did).Include(p => p.PartModifiers).OrderBy(p => p.DPNr).ToListAsync();
    }

    [Fact]
    public async Task SplitDeliveryToLsNr_MovesWholeAndSplitsPartialParts() {
        await AddDelivery(1, "L1");
        await AddDelivery(2, "L2");

        // Weights are per source part in DPNr order: all 1000 kg of GV and 500 of the 2000 kg of
        // ZW go to L2. The source keeps ZW 1500 as DPNr 2 without renumbering, and the target
        // appends parts 3 (GV with modifier A) and 4 (ZW 500, same gradation and quality) after
        // its own two.
        var d = await DeliveryService.SplitDeliveryToLsNr(2024, 1, [1000, 500], "L2");

        Assert.Equal(2, d.DId);
        var source = await Parts(1);
        Assert.Equal([(2, "ZW", 1500)], source.Select(p => (p.DPNr, p.SortId, p.Weight)));
        var target = await Parts(2);
        Assert.Equal([(1, 1000), (2, 2000), (3, 1000), (4, 500)], target.Select(p => (p.DPNr, p.Weight)));
        Assert.Equal(["A"], target.Single(p => p.DPNr == 3).PartModifiers.Select(m => m.ModId));
        Assert.Equal(("ZW", 18.0, "KAB"), (target[3].SortId, target[3].Kmw, target[3].QualId));
    }

    [Fact]
    public async Task SplitDeliveryToLsNr_DeletesSourceWhenAllIsMoved() {
        await AddDelivery(3, "L3");
        await AddDelivery(4, "L4");

        // Moving 1000 + 2000 kg empties delivery 3, which is then removed, and delivery 4 ends
        // with 3,000 + 3,000 = 6,000 kg.
        await DeliveryService.SplitDeliveryToLsNr(2024, 3, [1000, 2000], "L4");

        using var ctx = new AppDbContext();
        Assert.False(await ctx.Deliveries.AnyAsync(d => d.Year == 2024 && d.DId == 3));
        Assert.Equal(6000, await ctx.DeliveryParts.Where(p => p.Year == 2024 && p.DId == 4).SumAsync(p => p.Weight));
    }

    [Fact]
    public async Task SplitDeliveryToMember_CreatesDeliveryOfOtherMember() {
        await AddDelivery(5, "L5");

        // A weight of 0 leaves GV where it is; 500 kg of ZW go to a new delivery of member 2 with
        // the same date and branch but a new LsNr, and the source keeps 1000 and 1500.
        var d = await DeliveryService.SplitDeliveryToMember(2024, 5, [0, 500], 2);

        using var ctx = new AppDbContext();
        var n = await ctx.Deliveries.SingleAsync(x => x.Year == d.Year && x.DId == d.DId);
        Assert.Equal((2, "2024-09-10", "X"), (n.MgNr, n.DateString, n.ZwstId));
        Assert.NotEqual("L5", n.LsNr);
        Assert.Equal([500], (await Parts(n.DId)).Select(p => p.Weight));
        Assert.Equal([1000, 1500], (await Parts(5)).Select(p => p.Weight));
    }

    [Fact]
    public async Task DepreciateDelivery_SplitsPartialWeightAndDepreciatesWholeParts() {
        await AddDelivery(6, "L6");

        // 300 kg of the 1000 kg GV part are split off as new part 3 with quality WEI, keeping
        // variety and modifier A, so GV keeps 700 kg as KAB; the whole 2000 kg ZW part is
        // depreciated in place.
        await DeliveryService.DepreciateDelivery(2024, 6, [300, 2000]);

        var parts = await Parts(6);
        Assert.Equal([(1, 700, "KAB"), (2, 2000, "WEI"), (3, 300, "WEI")], parts.Select(p => (p.DPNr, p.Weight, p.QualId)));
        Assert.Equal(["A"], parts[2].PartModifiers.Select(m => m.ModId));
        Assert.Equal("GV", parts[2].SortId);
    }

    [Fact]
    public async Task UpdateDeliveryPart_ChangedDateGetsNewNumbers() {
        await AddDelivery(7, "L7");
        using var ctx0 = new AppDbContext();
        var p = await ctx0.DeliveryParts.SingleAsync(x => x.Year == 2024 && x.DId == 7 && x.DPNr == 2);
        var vm = new DeliveryAdminViewModel {
            Date = "11.09.2024", Time = "09:30", Branch = await ctx0.Branches.FindAsync("X"), LsNr = "L7", MgNr = 2,
            WineVar = p.Variety, GradationKmw = 19.5, WineQualityLevel = await ctx0.WineQualityLevels.FindAsync("SPL"),
            WineOrigin = await ctx0.WineOrigins.FindAsync("WLNO"), Weight = 2100, IsUnloadingBox = true,
        };

        // Moving the delivery to 11.09.2024 gives it LNr 1 and a new LsNr; the time "09:30" is
        // stored as "09:30:00", and IsUnloadingBox is stored as "box".
        var dp = await DeliveryService.UpdateDeliveryPart(vm, 2024, 7, 2, true, true, false);

        using var ctx = new AppDbContext();
        var d = await ctx.Deliveries.SingleAsync(x => x.Year == 2024 && x.DId == 7);
        Assert.Equal(("2024-09-11", "09:30:00", 2, 1), (d.DateString, d.TimeString, d.MgNr, d.LNr));
        Assert.NotEqual("L7", d.LsNr);
        var part = await ctx.DeliveryParts.Include(x => x.PartModifiers).SingleAsync(x => x.Year == 2024 && x.DId == 7 && x.DPNr == 2);
        Assert.Equal((2100, 19.5, "SPL", "box"), (part.Weight, part.Kmw, part.QualId, part.Unloading));
        Assert.Empty(part.PartModifiers);
        Assert.Equal((2024, 7, 2), (dp.Year, dp.DId, dp.DPNr));
    }

    [Fact]
    public async Task DeleteDelivery_RemovesDeliveryWithParts() {
        await AddDelivery(8, "L8");

        // Deletes by LsNr; the delivery's parts are gone afterwards as well.
        await DeliveryService.DeleteDelivery("L8");

        using var ctx = new AppDbContext();
        Assert.False(await ctx.Deliveries.AnyAsync(d => d.LsNr == "L8"));
        Assert.False(await ctx.DeliveryParts.AnyAsync(p => p.Year == 2024 && p.DId == 8));
    }

    [Fact]
    public async Task GetFilters_NamesAndAppliesSearchTerms() {
        await AddDelivery(9, "L9", 3);
        // Marks part 2 of delivery 9 as WEI so that the term "abgewertet" has a part to match.
        await db.Execute("UPDATE delivery_part SET qualid = 'WEI' WHERE (year, did, dpnr) = (2024, 9, 2)");
        // The result shows "3", "zw" and "abgewertet" narrowing to delivery 9 and its ZW part 2,
        // while "freitext" matches no known term and comes back in filter as free text.
        var vm = new DeliveryAdminViewModel { FilterSeason = 2024, SearchQuery = "3 zw abgewertet freitext" };

        using var ctx = new AppDbContext();
        var (names, deliveries, parts, filter, noVarietyNames) = await vm.GetFilters(ctx);

        Assert.Equal([(9, 2)], await parts.Select(p => ValueTuple.Create(p.DId, p.DPNr)).ToListAsync());
        Assert.Equal([9], await deliveries.Select(d => d.DId).ToListAsync());
        Assert.Equal(["freitext"], filter);
        Assert.Contains("abgewertet", names);
        Assert.Contains("Zweigelt", names);
        // Zweigelt is named among the filter names but left out of noVarietyNames.
        Assert.DoesNotContain("Zweigelt", noVarietyNames);
    }

    [Fact]
    public async Task BkiList_OneLinePerDeliveryWithWeightAndMeanGradation() {
        await AddDelivery(20, "L20");
        await AddDelivery(21, "L21", 2);
        // Only member 1 gets a farm number, so member 2's Betriebsnummer field stays empty.
        await db.Execute("UPDATE member SET lfbis_nr = '1234567' WHERE mgnr = 1");
        List<Delivery> deliveries;
        using (var ctx = new AppDbContext())
            deliveries = await ctx.Deliveries.Where(d => d.LsNr == "L20" || d.LsNr == "L21").Include(d => d.Member).Include(d => d.Parts).OrderBy(d => d.DId).ToListAsync();
        var file = Path.Combine(Path.GetTempPath(), $"elwig-bki-{Guid.NewGuid():N}.csv");

        await FileService.WriteCsvTo(file, deliveries.Select(d => new Elwig.Models.Dtos.BkiExportDto(d)).ToList(), Elwig.Models.Dtos.BkiExportDto.Mapping);

        // 17.7 is the weight-averaged gradation (1000 × 17.0 + 2000 × 18.0) / 3000 = 17.67,
        // printed with one decimal in the current culture.
        Assert.Equal(["Lieferschein;Datum;MgNr;Name;Betriebsnummer;Gewicht;KMW",
            $"L20;10.09.2024;1;Müller Anna;1234567;3000;{17.7:N1}", $"L21;10.09.2024;2;Huber Bernd;;3000;{17.7:N1}"], File.ReadAllLines(file));
        File.Delete(file);
    }
}
