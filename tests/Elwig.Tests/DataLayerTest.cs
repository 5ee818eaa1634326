/*
 * Data-layer tests against the shared test database. SchemaTest checks that AppDbUpdater builds
 * the schema at the required version with every mapped column, that it rejects missing and newer
 * databases, and that the time triggers obey their client parameter. SeasonDataTest resets and
 * reseeds one small season before every test, then checks the statistics DTOs, the next-number
 * helpers, the modifier update and the cascading key changes against hand-traced values.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

using Elwig.Helpers;
using Elwig.Models.Dtos;

namespace Elwig.Tests;

public class SchemaTest(TestDb db) : IClassFixture<TestDb>
{
    [Fact]
    public async Task CheckDb_BuildsSchemaWithEveryMappedColumn()
    {
        using var cnx = await AppDbContext.ConnectAsync();
        Assert.Equal(AppDbUpdater.RequiredSchemaVersion, Convert.ToInt32(await cnx.ExecuteScalar("PRAGMA user_version")));

        // Every column of every entity exists in its table or view.
        using var ctx = new AppDbContext();
        // Keyless entity types are skipped.
        foreach (var e in ctx.Model.GetEntityTypes().Where(e => e.FindPrimaryKey() != null))
        {
            var table = e.GetTableName()!;
            using var cmd = cnx.CreateCommand();
            cmd.CommandText = $"SELECT name FROM pragma_table_info('{table}')";
            var columns = new HashSet<string>();
            using (var reader = await cmd.ExecuteReaderAsync())
                while (await reader.ReadAsync()) columns.Add(reader.GetString(0));
            foreach (var p in e.GetProperties())
                Assert.True(columns.Contains(p.GetColumnName()), $"{table}.{p.GetColumnName()} missing");
        }

        // A second run finds the current version and changes nothing.
        await AppDbUpdater.CheckDb();
        Assert.Equal(AppDbUpdater.RequiredSchemaVersion, Convert.ToInt32(await cnx.ExecuteScalar("PRAGMA user_version")));
    }

    [Fact]
    public async Task CheckDb_RejectsMissingAndNewerDatabase()
    {
        var other = Path.Combine(Path.GetTempPath(), $"elwig-test-{Guid.NewGuid():N}.sqlite3");
        try
        {
            AppDbContext.DatabaseFileOverride = other;
            // Pointing at a file that does not exist makes CheckDb throw instead of creating the
            // database.
            await Assert.ThrowsAsync<FileNotFoundException>(AppDbUpdater.CheckDb);

            using (var cnx = new SqliteConnection($"Data Source={other}"))
            {
                cnx.Open();
                // Opening the connection creates the file; a version above the required one must
                // be refused.
                await cnx.ExecuteBatch("PRAGMA user_version = 99");
            }
            await Assert.ThrowsAsync<InvalidOperationException>(AppDbUpdater.CheckDb);
        }
        finally
        {
            // Restores the fixture database. Clearing the pools releases the pooled connection
            // that would otherwise keep the temporary file open and block its deletion.
            AppDbContext.DatabaseFileOverride = db.FileName;
            SqliteConnection.ClearAllPools();
            File.Delete(other);
        }
    }

    [Fact]
    public async Task TimeTriggers_FollowClientParameter()
    {
        // With time triggers off, the manual mtime of 1 must survive the update.
        await db.Execute("""
            INSERT INTO AT_ort (okz, name) VALUES (1, 'Ort');
            INSERT INTO AT_plz_dest (id, plz, okz) VALUES ('2000-1', 2000, 1);
            INSERT INTO member (mgnr, name, postal_dest, address) VALUES (1, 'Berger', '2000-1', 'Weg 1');
            UPDATE client_parameter SET value = '0' WHERE param = 'ENABLE_TIME_TRIGGERS';
            UPDATE member SET mtime = 1, xtime = 5 WHERE mgnr = 1;
            """);
        using (var ctx = new AppDbContext())
            Assert.Equal(1, (await ctx.Members.SingleAsync(m => m.MgNr == 1)).MTime);

        await db.Execute("""
            UPDATE client_parameter SET value = '1' WHERE param = 'ENABLE_TIME_TRIGGERS';
            UPDATE member SET comment = 'neu' WHERE mgnr = 1;
            """);
        using (var ctx = new AppDbContext())
        {
            var m = await ctx.Members.SingleAsync(m => m.MgNr == 1);
            // Once the triggers are on, the comment change bumps mtime past xtime while xtime
            // stays 5.
            Assert.True(m.MTime > m.XTime);
            Assert.Equal(5, m.XTime);
        }
    }
}

/// <summary>
/// One small season 2024: member 1 with 1 ha GV (obligation 5000 kg, right 10000 kg) and 0.5 ha
/// ZW with attribute S (obligation 2000 kg, right 2500 kg), delivering 4000 kg GV and 3000 kg ZW S;
/// member 2 with 2 ha GV only from 2025 on, delivering 1500 kg GV.
/// </summary>
public class SeasonDataTest(TestDb db) : IClassFixture<TestDb>, IAsyncLifetime
{
    public const string Data = """
        INSERT INTO AT_gem (gkz, name) VALUES (1, 'Gem');
        INSERT INTO AT_kg (kgnr, gkz, name) VALUES (10001, 1, 'Kg');
        INSERT INTO AT_ort (okz, name) VALUES (1, 'Ort, Teil');
        INSERT INTO AT_plz_dest (id, plz, okz) VALUES ('2000-1', 2000, 1);
        INSERT INTO wine_origin (hkid, name) VALUES ('OEST', 'Österreich');
        INSERT INTO wb_kg (kgnr) VALUES (10001);
        INSERT INTO branch (zwstid, name) VALUES ('A', 'Alpha'), ('B', 'Beta');
        INSERT INTO wine_variety (sortid, type, name) VALUES ('GV', 'W', 'Grüner Veltliner'), ('ZW', 'R', 'Zweigelt');
        INSERT INTO wine_attribute (attrid, name, max_kg_per_ha) VALUES ('S', 'Spezial', 5000);
        INSERT INTO season (year, currency, max_kg_per_ha, min_kg_per_share, max_kg_per_share) VALUES (2024, 'EUR', 10000, 100, 200);
        INSERT INTO modifier (year, modid, ordering, name, abs) VALUES (2024, 'LW', 1, 'Lesewagen', -50), (2024, 'HV', 2, 'Handlese', 100);
        INSERT INTO member (mgnr, given_name, name, postal_dest, address, business_shares) VALUES
            (1, 'Anna', 'Berger', '2000-1', 'Weg 1', 10),
            (2, 'Karl', 'Huber', '2000-1', 'Weg 2', 8);
        INSERT INTO member_history (histnr, date_notice, to_mgnr, to_type, reason, shares) VALUES
            (1, '2020-01-01', 2, 1, 'entry', 5),
            (2, '2025-03-01', 2, 1, 'purchase', 3);
        INSERT INTO member_telephone_number (mgnr, nr, type, number) VALUES (1, 1, 'mobile', '+43 660 1');
        INSERT INTO area_commitment_type (vtrgid, sortid, attrid, min_kg_per_ha) VALUES ('GV', 'GV', NULL, 5000), ('ZWS', 'ZW', 'S', 4000);
        INSERT INTO area_commitment_contract (fbnr, kgnr) VALUES (1, 10001), (2, 10001), (3, 10001);
        INSERT INTO area_commitment (fbnr, revnr, mgnr, vtrgid, area, gstnr, year_from, year_to) VALUES
            (1, 1, 1, 'GV', 10000, '1/1', 2020, NULL),
            (2, 1, 1, 'ZWS', 5000, '1/2', NULL, 2024),
            (3, 1, 2, 'GV', 20000, '2/1', 2025, NULL);
        INSERT INTO delivery (year, did, date, time, zwstid, lnr, lsnr, mgnr) VALUES
            (2024, 1, '2024-09-10', '10:00:00', 'A', 1, '20240910A001', 1),
            (2024, 2, '2024-09-11', NULL, 'B', 1, '20240911B001', 2);
        INSERT INTO delivery_part (year, did, dpnr, sortid, attrid, weight, kmw, qualid, hkid, kgnr) VALUES
            (2024, 1, 1, 'GV', NULL, 4000, 17.0, 'KAB', 'OEST', 10001),
            (2024, 1, 2, 'ZW', 'S', 3000, 18.0, 'KAB', 'OEST', 10001),
            (2024, 2, 1, 'GV', NULL, 1500, 15.5, 'QUW', 'OEST', NULL);
        INSERT INTO delivery_part_mod (year, did, dpnr, modid) VALUES (2024, 1, 2, 'LW');
        INSERT INTO delivery_part_bucket (year, did, dpnr, bktnr, discr, value) VALUES
            (2024, 1, 1, 0, '_', 1000), (2024, 1, 1, 1, '', 3000),
            (2024, 1, 2, 0, '_', 0), (2024, 1, 2, 1, 'S', 3000),
            (2024, 2, 1, 0, '_', 1500);
        """;

    /// <summary>
    /// Cascading deletes clear the per-season rows that some tests change. Master data is left in
    /// place, so INSERT OR IGNORE skips rows already present and every test starts from the same
    /// state.
    /// </summary>
    public Task InitializeAsync() => db.Execute($"DELETE FROM delivery; DELETE FROM area_commitment_contract; DELETE FROM member; DELETE FROM season; {Data.Replace("INSERT INTO", "INSERT OR IGNORE INTO")}");
    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task OverUnderDelivery_UsesSharesOfTheSeason()
    {
        using var ctx = new AppDbContext();
        var (total, red, white) = await OverUnderDeliveryData.ForSeason(ctx.OverUnderDeliveryRows, 2024);
        var rows = total.Rows.ToList();
        // Member 2 holds 5 shares in 2024 (the purchase of 3 is effective in 2025): 1500 kg
        // against a right of 1000 kg; member 1 holds 10: 7000 kg against 2000 kg.
        Assert.Equal([2, 1], rows.Select(r => r.MgNr));
        // Member 2: 5 shares × 200 kg = 1000 kg right, 1500 delivered, 500 over = 50 %. Member 1:
        // 10 × 200 = 2000, 7000 delivered, 5000 over = 250 %.
        Assert.Equal((500, 50.0), rows[0].OverUnderDelivery);
        Assert.Equal((5000, 250.0), rows[1].OverUnderDelivery);
        Assert.Equal(3000, rows[1].WeightRed);
        Assert.Equal(4000, rows[1].WeightWhite);
        // Only the part before the comma of the place name is used.
        Assert.Equal("Ort", rows[1].Locality);
        // The colour tables show the columns of their colour.
        Assert.Equal([0, 3000], red.GetData().Single().Item2.Select(r => r.ElementAt(9)));
        Assert.Equal([1500, 4000], white.GetData().Single().Item2.Select(r => r.ElementAt(9)));
    }

    [Fact]
    public async Task WeightBreakdown_SumsBucketsPerBranch()
    {
        using var ctx = new AppDbContext();
        var all = await WeightBreakdownData.ForSeason(ctx.WeightBreakDownRows, 2024);
        // One row per type, variety, attribute, quality and bound state; the zero "_" bucket of
        // the ZW part produces no row.
        Assert.Equal([
            ("W", "GV", null, "QUW", "ungebunden", 1500),
            ("W", "GV", null, "KAB", "gebunden", 3000),
            ("W", "GV", null, "KAB", "ungebunden", 1000),
            ("R", "ZW", "S", "KAB", "gebunden", 3000),
        ], all.Rows.Select(r => (r.Type, r.SortId, r.AttrId, r.QualId, r.Contracted, r.Weight)));

        var branch = await ctx.Branches.SingleAsync(b => b.ZwstId == "B");
        var b = await WeightBreakdownData.ForSeason(ctx.WeightBreakDownRows, 2024, branch);
        Assert.Equal("Beta", b.Name);
        Assert.Equal([1500], b.Rows.Select(r => r.Weight));
    }

    [Fact]
    public async Task AreaCommitments_PerMemberAndTotals()
    {
        using var ctx = new AppDbContext();
        var cmts = (await MemberAreaCmtsData.ForSeason(ctx.MemberAreaCmtsRows, 2024)).Rows.ToList();
        // GV 1 ha: obligation 5000, right 10000 from the season maximum. ZW S 0.5 ha: obligation
        // 0.5 × 4000 = 2000, right 0.5 × 5000 = 2500 from the attribute maximum. The 2025 contract
        // of member 2 does not count.
        Assert.Equal([(1, "GV", 5000, 10000), (1, "ZW", 2000, 2500)], cmts.Select(r => (r.MgNr, r.SortId, r.MinKg, r.MaxKg)));

        var totals = (await MemberAreaCmtTotalsData.ForSeason(ctx.MemberAreaCmtTotalsRows, 2024)).Rows.Single();
        Assert.Equal(1, totals.MgNr);
        Assert.Equal(["GV", "ZW"], totals.SortIds);
        Assert.Equal(["", "S"], totals.AttrIds);
        Assert.Equal([10000, 5000], totals.Areas);
        Assert.Equal([5000, 2000], totals.DeliveryObligations);
        Assert.Equal([10000, 2500], totals.DeliveryRights);

        // In the next season (not yet created) the contract of member 2 begins.
        var next = (await MemberAreaCmtTotalsData.ForSeason(ctx.MemberAreaCmtTotalsRows, 2025)).Rows.ToList();
        // In 2025 the ZWS contract has ended and the open GV contract of member 1 goes on.
        Assert.Equal([(1, 10000), (2, 20000)], next.Select(r => (r.MgNr, r.Areas.Sum())));
        // Keyed by vtrgid with (area, obligation, right).
        Assert.Equal(new Dictionary<string, AreaCmtBucket> { ["GV"] = new(10000, 5000, 10000), ["ZWS"] = new(5000, 2000, 2500) },
            await ctx.GetMemberAreaCommitmentBuckets(2024, 1));
    }

    [Fact]
    public async Task UnderDeliveriesAndYields_PerBucket()
    {
        using var ctx = new AppDbContext();
        var under = (await AreaCmtUnderDeliveryData.ForSeason(ctx.AreaCmtUnderDeliveryRows, 2024)).Rows.Single();
        Assert.Equal(1, under.MgNr);
        Assert.Equal(["GV"], under.VtrgIds);
        // The whole 4000 kg of GV is set against the obligation of 5000: -1000 kg, -20 %. ZW S
        // delivered 3000 against 2000 and does not appear.
        Assert.Equal([((int?)-1000, (double?)-20.0)], under.UnderDeliveries);

        var yields = (await MemberDeliveryYieldsPerVarietyData.ForSeason(ctx.MemberDeliveryPerVariantRows, 2024)).Rows.ToList();
        Assert.Equal([1, 2], yields.Select(r => r.MgNr));
        Assert.Equal([4000, 3000], yields[0].Weights);
        // Yield is weight per hectare: 4000 / 1 ha = 4000 and 3000 / 0.5 ha = 6000.
        Assert.Equal([4000, 6000], yields[0].Yields);
        Assert.Equal(["GV"], yields[1].SortIds);
        // Member 2 has no area in 2024, so its yield is null.
        Assert.Equal([null], yields[1].Yields);
    }

    [Fact]
    public async Task DeliveryConfirmation_PerMemberWithBucketsAndModifiers()
    {
        using var ctx = new AppDbContext();
        var data = await DeliveryConfirmationDeliveryData.ForSeason(ctx.DeliveryParts, 2024);
        Assert.Equal([1, 2], data.Keys.Order());
        var rows = data[1].Rows.ToList();
        Assert.Equal(["Grüner Veltliner", "Zweigelt"], rows.Select(r => r.Variety));
        // Only non-zero buckets appear.
        Assert.Equal([("geb. GV", 3000), ("ungeb.", 1000)], rows[0].Buckets);
        Assert.Equal(["Lesewagen"], rows[1].Modifiers);
        // Given as (°Oe, °KMW).
        Assert.Equal((89.0, 18.0), rows[1].Gradation);
        Assert.Equal("Anlieferungsbestätigung 2024 – Berger Anna", data[1].FullName);
    }

    [Fact]
    public async Task WineLocalityStatistics_PerBranchAndKg()
    {
        using var ctx = new AppDbContext();
        var rows = (await WineLocalityStatisticsData.FromQuery(ctx.DeliveryParts.Where(p => p.Year == 2024), [])).Rows.ToList();
        // Branch A weights the mean: (4000 × 17.0 + 3000 × 18.0) / 7000 = 17.43 → 17.4. Branch B's
        // only part has no kgnr.
        Assert.Equal([("Alpha", (int?)10001, 1, 1, 2, 7000, 17.4), ("Beta", null, 1, 1, 1, 1500, 15.5)],
            rows.Select(r => (r.Branch, r.KgNr, r.Members, r.Deliveries, r.Parts, r.Weight, r.Gradation.Kmw)));
    }

    [Fact]
    public async Task NextNumbers_FollowTheHighestInUse()
    {
        using var ctx = new AppDbContext();
        // Highest in use plus one: member 2 → 3. Delivery numbers count per season, so 2025 starts
        // at 1.
        Assert.Equal(3, await ctx.NextMgNr());
        Assert.Equal(3, await ctx.NextDId(2024));
        Assert.Equal(1, await ctx.NextDId(2025));
        Assert.Equal(3, await ctx.NextDPNr(2024, 1));
        // The lnr counts per date and branch: branch A used 1 on that day, while branch B
        // delivered only on another day.
        Assert.Equal(2, await ctx.NextLNr(new DateOnly(2024, 9, 10), "A"));
        Assert.Equal(1, await ctx.NextLNr(new DateOnly(2024, 9, 10), "B"));
        Assert.Equal(2, await ctx.NextRevNr(1));
        Assert.Equal(1, await ctx.NextAvNr(2024));
    }

    [Fact]
    public async Task UpdateDeliveryPartModifiers_RemovesAndAdds()
    {
        using (var ctx = new AppDbContext())
        {
            var part = await ctx.DeliveryParts.SingleAsync(p => p.DId == 1 && p.DPNr == 2);
            // Takes LW off and puts HV on; the change needs SaveChangesAsync to reach the
            // database.
            await ctx.UpdateDeliveryPartModifiers(part, ["LW"], ["HV"]);
            await ctx.SaveChangesAsync();
        }
        using (var ctx = new AppDbContext())
            Assert.Equal(["Handlese"], (await ctx.DeliveryParts.SingleAsync(p => p.DId == 1 && p.DPNr == 2)).Modifiers.Select(m => m.Name));
    }

    [Fact]
    public async Task KeyUpdates_Cascade()
    {
        using (var ctx = new AppDbContext())
        {
            // As MemberService changes a member number and DeliveryService moves a part.
            await ctx.Database.ExecuteSqlAsync($"UPDATE member SET mgnr = {100} WHERE mgnr = {1}");
            // A row-value comparison selects the single part by its full key.
            await ctx.Database.ExecuteSqlAsync($"UPDATE delivery_part SET year = {2024}, did = {2}, dpnr = {2} WHERE (year, did, dpnr) = ({2024}, {1}, {2})");
        }
        using (var ctx = new AppDbContext())
        {
            // The new member number reaches the delivery, the area commitments and the phone
            // number through the foreign keys.
            Assert.Equal(100, (await ctx.Deliveries.SingleAsync(d => d.DId == 1)).MgNr);
            Assert.Equal([100, 100], await ctx.AreaCommitments.Where(c => c.FbNr != 3).Select(c => c.MgNr).ToListAsync());
            Assert.Equal(100, (await ctx.MemberTelephoneNrs.SingleAsync()).MgNr);
            var moved = await ctx.DeliveryParts.SingleAsync(p => p.DId == 2 && p.DPNr == 2);
            Assert.Equal(["LW"], moved.PartModifiers.Select(m => m.ModId));
            // The moved part keeps its modifier and both buckets (0 and 3000).
            Assert.Equal([0, 3000], moved.Buckets.OrderBy(b => b.BktNr).Select(b => b.Value));

            // Deleting the delivery removes its parts and their buckets along with it.
            await ctx.Database.ExecuteSqlAsync($"DELETE FROM delivery WHERE (year, did) = ({2024}, {2})");
            Assert.False(await ctx.DeliveryParts.AnyAsync(p => p.DId == 2));
            Assert.False(await ctx.DeliveryPartBuckets.AnyAsync(b => b.DId == 2));
        }
    }
}
