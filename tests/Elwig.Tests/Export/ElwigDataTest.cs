/*
 * Exercises syncing between two SQLite files. Members with their children, member history, area
 * commitments and deliveries are exported into key-protected or plain .elwig.zip files and
 * imported on the other side. The active file is switched through the static
 * AppDbContext.DatabaseFileOverride, so every test ends on the main file again, and DisposeAsync
 * resets it in case a test stopped early. The Changed condition decides which rows would be
 * exported again: rows that were never exported and were modified after the fixed cutoff, or
 * modified after their last export, unless they were imported and not modified since.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

using Elwig.Helpers;
using Elwig.Helpers.Export;

namespace Elwig.Tests.Export;

/// <summary>
/// Two devices: the main device (the TestDb) and a branch device (a second database from the same
/// schema and base data). Data travels between them in .elwig.zip files.
/// </summary>
public class ElwigDataTest(TestDb db) : IClassFixture<TestDb>, IAsyncLifetime
{
    /// <summary>
    /// Lookup rows that members, commitments and deliveries reference. They are inserted as they
    /// are into the new branch file and with OR IGNORE into the shared main file.
    /// </summary>
    private const string BaseData = """
        INSERT INTO AT_gem (gkz, name) VALUES (1, 'Gem');
        INSERT INTO AT_kg (kgnr, gkz, name) VALUES (10001, 1, 'Kg');
        INSERT INTO AT_ort (okz, name) VALUES (1, 'Ort');
        INSERT INTO AT_plz_dest (id, plz, okz) VALUES ('2000-1', 2000, 1);
        INSERT INTO wine_origin (hkid, name) VALUES ('OEST', 'Österreich');
        INSERT INTO wb_kg (kgnr) VALUES (10001);
        INSERT INTO branch (zwstid, name) VALUES ('A', 'Alpha'), ('B', 'Beta');
        INSERT INTO wine_variety (sortid, type, name) VALUES ('GV', 'W', 'Grüner Veltliner');
        INSERT INTO season (year, currency, max_kg_per_ha, min_kg_per_share, max_kg_per_share) VALUES (2024, 'EUR', 10000, 100, 200);
        INSERT INTO modifier (year, modid, ordering, name, abs) VALUES (2024, 'LW', 1, 'Lesewagen', -50);
        INSERT INTO area_commitment_type (vtrgid, sortid, min_kg_per_ha) VALUES ('GV', 'GV', 5000);
        """;

    private readonly string _branchDb = Path.Combine(Path.GetTempPath(), $"elwig-test-{Guid.NewGuid():N}.sqlite3");
    private readonly List<string> _files = [];

    public async Task InitializeAsync()
    {
        // An empty file, so CheckDb, run while the override points at it, starts from no schema.
        File.WriteAllBytes(_branchDb, []);
        UseDb(_branchDb);
        await AppDbUpdater.CheckDb();
        // Runs while the override still points at the branch file, giving it the same base data as
        // the main device.
        await db.Execute(BaseData);
        UseDb(db.FileName);
        // Child tables are emptied before member so no reference blocks the delete. The seed has
        // one member with ten shares, one phone number and two e-mail addresses, one history
        // entry, contract 7 with a 10000 revision, and a delivery of 4000 and 3000 kg parts, the
        // second with LW.
        await db.Execute("DELETE FROM delivery; DELETE FROM area_commitment_contract; DELETE FROM member_history; DELETE FROM member;" +
            BaseData.Replace("INSERT INTO", "INSERT OR IGNORE INTO") + """
            INSERT INTO member (mgnr, given_name, name, postal_dest, address, business_shares) VALUES (1, 'Anna', 'Berger', '2000-1', 'Weg 1', 10);
            INSERT INTO member_telephone_number (mgnr, nr, type, number) VALUES (1, 1, 'mobile', '+43 660 1');
            INSERT INTO member_email_address (mgnr, nr, address) VALUES (1, 1, 'anna@example.org'), (1, 2, 'berger@example.org');
            INSERT INTO member_history (histnr, date_notice, to_mgnr, to_type, reason, shares) VALUES (1, '2020-01-01', 1, 1, 'entry', 10);
            INSERT INTO area_commitment_contract (fbnr, kgnr) VALUES (7, 10001);
            INSERT INTO area_commitment (fbnr, revnr, mgnr, vtrgid, area, gstnr, year_from) VALUES (7, 1, 1, 'GV', 10000, '1/1', 2020);
            INSERT INTO delivery (year, did, date, time, zwstid, lnr, lsnr, mgnr) VALUES (2024, 1, '2024-09-10', '10:00:00', 'A', 1, '20240910A001', 1);
            INSERT INTO delivery_part (year, did, dpnr, sortid, weight, kmw, qualid, hkid) VALUES
                (2024, 1, 1, 'GV', 4000, 17.0, 'KAB', 'OEST'), (2024, 1, 2, 'GV', 3000, 18.5, 'KAB', 'OEST');
            INSERT INTO delivery_part_mod (year, did, dpnr, modid) VALUES (2024, 1, 2, 'LW');
            """);
    }

    public Task DisposeAsync()
    {
        // Switches back first, so the branch file is no longer the active database when it is
        // deleted.
        UseDb(db.FileName);
        File.Delete(_branchDb);
        foreach (var f in _files) File.Delete(f);
        // Removes the imported.txt in the temp directory next to the branch database.
        File.Delete(Path.Combine(Path.GetDirectoryName(_branchDb)!, "imported.txt"));
        return Task.CompletedTask;
    }

    private static void UseDb(string file)
    {
        // Clears the pools so no pooled connection to the previous file is handed out after the
        // switch.
        SqliteConnection.ClearAllPools();
        AppDbContext.DatabaseFileOverride = file;
    }

    private string NewFile()
    {
        var f = Path.Combine(Path.GetTempPath(), $"elwig-test-{Guid.NewGuid():N}.elwig.zip");
        // Records every file it creates so DisposeAsync deletes it even when an assertion fails.
        _files.Add(f);
        return f;
    }

    private static async Task<object?> Scalar(string sql)
    {
        using var cnx = await AppDbContext.ConnectAsync();
        return await cnx.ExecuteScalar(sql);
    }

    private static async Task ExportMembers(string file, string key)
    {
        using var ctx = new AppDbContext();
        var members = await ctx.Members.Include(m => m.TelephoneNumbers).Include(m => m.EmailAddresses).ToListAsync();
        var history = await ctx.MemberHistory.ToListAsync();
        var cmts = await ctx.AreaCommitmentContracts.Include(c => c.Revisions).ToListAsync();
        var kgs = await ctx.WbKgs.ToListAsync();
        // Exports all members with phones and e-mails, all history, every contract with its
        // revisions and all wb_kg rows, protected by the given key.
        await ElwigData.Export(file, members, history, cmts, kgs, ["alle"], key.AsMemory());
    }

    // The rule of SyncService.ChangedMembers etc.
    private const string Changed = "(xtime IS NULL AND mtime > 1751328000 OR mtime > xtime) AND (itime IS NULL OR mtime > itime)";

    [Fact]
    public async Task Members_TravelWithChildren_AndImportedDataWinsOverLocalChanges()
    {
        var file1 = NewFile();
        await ExportMembers(file1, "k1");

        UseDb(_branchDb);
        // Only the wrong key is offered, so the import fails; the still-empty member table shows
        // nothing was written.
        await Assert.ThrowsAnyAsync<Exception>(() => ElwigData.Import([file1], ElwigData.ImportMode.AllowOperatorErrors, ["k2".AsMemory()]));
        Assert.Equal(0L, await Scalar("SELECT count(*) FROM member"));

        // The keys are tried in turn until k1 opens the file.
        await ElwigData.Import([file1], ElwigData.ImportMode.AllowOperatorErrors, ["k2".AsMemory(), "k1".AsMemory()]);
        Assert.Equal("Anna Berger", await Scalar("SELECT given_name || ' ' || name FROM member WHERE mgnr = 1"));
        Assert.Equal(1L, await Scalar("SELECT count(*) FROM member_telephone_number WHERE mgnr = 1"));
        Assert.Equal(2L, await Scalar("SELECT count(*) FROM member_email_address WHERE mgnr = 1"));
        Assert.Equal(1L, await Scalar("SELECT count(*) FROM member_history"));
        Assert.Equal(10000L, await Scalar("SELECT area FROM area_commitment WHERE fbnr = 7 AND revnr = 1"));
        // Imported rows don't count as changed, so they don't travel back.
        foreach (var t in new[] { "member", "area_commitment_contract", "area_commitment" })
            Assert.Equal(0L, await Scalar($"SELECT count(*) FROM {t} WHERE {Changed}"));
        // The file name is now listed among the imported files.
        Assert.Contains(Path.GetFileName(file1), await ElwigData.GetImportedFiles());

        // A local change on the branch device (after the import, not exported)...
        using (var cnx = await AppDbContext.ConnectAsync())
            await cnx.ExecuteBatch("""
                UPDATE client_parameter SET value = '0' WHERE param = 'ENABLE_TIME_TRIGGERS';
                UPDATE member SET name = 'Lokal', itime = 1751328010, mtime = 1751328020 WHERE mgnr = 1;
                UPDATE client_parameter SET value = '1' WHERE param = 'ENABLE_TIME_TRIGGERS';
                """);
        // The time triggers were off during the update, so the chosen times stay. There is no
        // xtime, and mtime 1751328020 is above the cutoff and above itime 1751328010, so the row
        // counts as changed.
        Assert.Equal(1L, await Scalar($"SELECT count(*) FROM member WHERE {Changed}"));

        // ... and a change on the main device: new address, one e-mail address less, a second revision.
        UseDb(db.FileName);
        // Only the main file gets these edits; the branch file still holds its local name change.
        await db.Execute("""
            UPDATE member SET address = 'Weg 2' WHERE mgnr = 1;
            DELETE FROM member_email_address WHERE mgnr = 1 AND nr = 2;
            INSERT INTO area_commitment (fbnr, revnr, mgnr, vtrgid, area, gstnr, year_from) VALUES (7, 2, 1, 'GV', 12000, '1/1', 2025);
            """);
        var file2 = NewFile();
        await ExportMembers(file2, "k1");

        UseDb(_branchDb);
        // The import overwrites the local name even though that change is newer. It also removes
        // the e-mail address missing from the file and adds the second revision, and afterwards
        // the member no longer counts as changed.
        await ElwigData.Import([file2], ElwigData.ImportMode.AllowOperatorErrors, ["k1".AsMemory()]);
        Assert.Equal("Berger", await Scalar("SELECT name FROM member WHERE mgnr = 1"));
        Assert.Equal("Weg 2", await Scalar("SELECT address FROM member WHERE mgnr = 1"));
        Assert.Equal(1L, await Scalar("SELECT count(*) FROM member_email_address WHERE mgnr = 1"));
        Assert.Equal(2L, await Scalar("SELECT count(*) FROM area_commitment WHERE fbnr = 7"));
        Assert.Equal(0L, await Scalar($"SELECT count(*) FROM member WHERE {Changed}"));
        Assert.Contains(Path.GetFileName(file2), await ElwigData.GetImportedFiles());
        // Back to the main file so later tests use it.
        UseDb(db.FileName);
    }

    [Fact]
    public async Task Deliveries_AreMatchedByLsNr_AndGetAFreeDIdOtherwise()
    {
        var file = NewFile();
        using (var ctx = new AppDbContext())
        {
            // Parts and part modifiers are loaded so the export carries all three levels.
            var deliveries = await ctx.Deliveries.Include(d => d.Parts).ThenInclude(p => p.PartModifiers).ToListAsync();
            await ElwigData.Export(file, deliveries, [], ["2024"]);
        }

        // The branch device has the member and a delivery of its own with did 1.
        UseDb(_branchDb);
        // The branch gets the referenced member if it is missing, plus a delivery of its own under
        // did 1 with a different lsnr.
        using (var cnx = await AppDbContext.ConnectAsync())
            await cnx.ExecuteBatch("""
                INSERT OR IGNORE INTO member (mgnr, name, postal_dest, address) VALUES (1, 'Berger', '2000-1', 'Weg 1');
                DELETE FROM delivery;
                INSERT INTO delivery (year, did, date, zwstid, lnr, lsnr, mgnr) VALUES (2024, 1, '2024-09-12', 'B', 1, '20240912B001', 1);
                """);

        await ElwigData.Import([file], ElwigData.ImportMode.AllowOperatorErrors);
        // did 1 is taken by a delivery with another lsnr, so the import puts this delivery under
        // the free did 2.
        Assert.Equal(2L, await Scalar("SELECT did FROM delivery WHERE lsnr = '20240910A001'"));
        // 4000 + 3000 = 7000 kg arrive under the new did, and the second part keeps its gradation
        // and its modifier.
        Assert.Equal(7000L, await Scalar("SELECT sum(weight) FROM delivery_part WHERE year = 2024 AND did = 2"));
        Assert.Equal(18.5, await Scalar("SELECT kmw FROM delivery_part WHERE year = 2024 AND did = 2 AND dpnr = 2"));
        Assert.Equal("LW", await Scalar("SELECT modid FROM delivery_part_mod WHERE year = 2024 AND did = 2 AND dpnr = 2"));
        // Imported deliveries don't meet the changed rule either.
        Assert.Equal(0L, await Scalar($"SELECT count(*) FROM delivery WHERE lsnr = '20240910A001' AND {Changed}"));

        // The same delivery again lands on the same did.
        await ElwigData.Import([file], ElwigData.ImportMode.AllowOperatorErrors);
        // Matching on lsnr maps the re-imported delivery onto did 2, so there are still two
        // deliveries and two parts, not duplicates.
        Assert.Equal(2L, await Scalar("SELECT count(*) FROM delivery"));
        Assert.Equal(2L, await Scalar("SELECT count(*) FROM delivery_part WHERE did = 2"));
        // Back to the main file for the fixture's later tests.
        UseDb(db.FileName);
    }
}
