/*
 * Runs the sync round trip against a sync server started in-process on a local port. A delivery
 * export is uploaded, listed, downloaded and imported, and a whole-database export is uploaded and
 * restored; the newest installer is also looked up. InitializeAsync runs before each test: it
 * starts the server with the user and password "zweigstelle:pw" and clears and re-seeds one member
 * with one 2024 delivery of 2,500 kg. The TestDb database file is shared by both tests, so
 * reference rows use INSERT OR IGNORE. DisposeAsync stops the server and deletes the temporary
 * directory holding the server's files, the exports and the downloads.
 */
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;

using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Services;

namespace Elwig.Tests.Export;

/// <summary>
/// The requests of the sync (Utils.UploadExportData, GetExportMetaData, GetHttpClient + DownloadAsync,
/// GetLatestInstallerUrl, SyncService.GetFilesToImport, as SyncService and MainWindow make them)
/// against the stand-in server.
/// </summary>
public class SyncTest(TestDb db) : IClassFixture<TestDb>, IAsyncLifetime
{
    /// <summary>
    /// Holds the server's storage under "server" next to the exported and downloaded zips, so one
    /// recursive delete in DisposeAsync removes all of them.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("elwig-test-sync-").FullName;
    private WebApplication _server = null!;
    private string _url = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port, so the real address can only be
        // read from Urls after StartAsync has bound it.
        _server = SyncServer.SyncServer.Create(Path.Combine(_dir, "server"), "http://127.0.0.1:0", "zweigstelle:pw");
        await _server.StartAsync();
        _url = _server.Urls.First();
        // Member and delivery rows are emptied and inserted again for every test, while place,
        // origin, branch, variety and season rows may already exist from the previous test and are
        // only added if missing.
        await db.Execute("""
            DELETE FROM delivery; DELETE FROM member;
            INSERT OR IGNORE INTO AT_ort (okz, name) VALUES (1, 'Ort');
            INSERT OR IGNORE INTO AT_plz_dest (id, plz, okz) VALUES ('2000-1', 2000, 1);
            INSERT OR IGNORE INTO wine_origin (hkid, name) VALUES ('OEST', 'Österreich');
            INSERT OR IGNORE INTO branch (zwstid, name) VALUES ('B', 'Beta');
            INSERT OR IGNORE INTO wine_variety (sortid, type, name) VALUES ('GV', 'W', 'Grüner Veltliner');
            INSERT OR IGNORE INTO season (year, currency, max_kg_per_ha, min_kg_per_share, max_kg_per_share) VALUES (2024, 'EUR', 10000, 100, 200);
            INSERT INTO member (mgnr, name, postal_dest, address) VALUES (1, 'Berger', '2000-1', 'Weg 1');
            INSERT INTO delivery (year, did, date, zwstid, lnr, lsnr, mgnr) VALUES (2024, 1, '2024-09-12', 'B', 1, '20240912B001', 1);
            INSERT INTO delivery_part (year, did, dpnr, sortid, weight, kmw, qualid, hkid) VALUES (2024, 1, 1, 'GV', 2500, 19.0, 'KAB', 'OEST');
            """);
    }

    public async Task DisposeAsync()
    {
        await _server.StopAsync();
        await _server.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task ExportFile_UploadListDownloadImport()
    {
        var sync = $"{_url}/sync/";
        var path = Path.Combine(_dir, "2024-09-12_18-00-00_B.elwig.zip");
        // Exports every delivery with its parts and modifiers for season 2024 with key "k", the
        // same key Import receives later; the file name carries date, time and branch.
        using (var ctx = new AppDbContext())
            await ElwigData.Export(path, await ctx.Deliveries.Include(d => d.Parts).ThenInclude(p => p.PartModifiers).ToListAsync(), [], ["2024"], "k".AsMemory());

        // A wrong password must fail with an HTTP error; the single list entry checked below shows
        // that the rejected attempt stored nothing.
        await Assert.ThrowsAsync<HttpRequestException>(() => Utils.UploadExportData(path, sync, "zweigstelle", "falsch".AsMemory(), "B"));
        await Utils.UploadExportData(path, sync, "zweigstelle", "pw".AsMemory(), "B");

        // What SyncService.GetFilesToImport reads of the list.
        var f = Assert.Single(await Utils.GetExportMetaData(sync, "zweigstelle", "pw".AsMemory()))!;
        // The list entry carries the uploaded name, the byte length of the local zip, and as meta
        // the branch passed to the upload and this machine's name as device.
        Assert.Equal("2024-09-12_18-00-00_B.elwig.zip", f["name"]!.GetValue<string>());
        Assert.Equal(new FileInfo(path).Length, f["size"]!.GetValue<long>());
        Assert.Equal("B", f["meta"]!["zwstid"]!.GetValue<string>());
        Assert.Equal(Environment.MachineName, f["meta"]!["device"]!.GetValue<string>());
        // The timestamp must parse in the "yyyy-MM-ddTHH:mm:ssK" form, and the five-minute window
        // only rules out an old or default value.
        Assert.True(DateTime.TryParseExact(f["timestamp"]!.GetValue<string>(), "yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t));
        Assert.True(t > DateTime.Now.AddMinutes(-5));

        // Files of this device are not offered for import; those of another device are, until imported.
        Assert.Empty(await SyncService.GetFilesToImport(sync, "zweigstelle", "pw".AsMemory()));
        // Posts the same zip bytes under another name with a different device in meta, as a second
        // machine would; only that upload should be offered for import.
        using (var client = Utils.GetHttpClient("zweigstelle", "pw".AsMemory()))
        using (var file = File.OpenRead(path))
        using (var content = new MultipartFormDataContent {
            { new StringContent("""{"device":"anderes-geraet","zwstid":"B"}"""), "meta" },
            { new StreamContent(file), "file", "2024-09-12_19-00-00_B.elwig.zip" },
        })
            (await client.PostAsync(sync, content)).EnsureSuccessStatusCode();
        // GetFilesToImport yields pairs of file name and download URI; here exactly one, the
        // upload from the other device.
        var (name, uri) = Assert.Single(await SyncService.GetFilesToImport(sync, "zweigstelle", "pw".AsMemory()));
        Assert.Equal("2024-09-12_19-00-00_B.elwig.zip", name);

        var downloaded = Path.Combine(_dir, name);
        using (var client = Utils.GetHttpClient("zweigstelle", "pw".AsMemory()))
        using (var stream = new FileStream(downloaded, FileMode.Create))
            await client.DownloadAsync(uri, stream);
        // Deleting the deliveries first makes the summed weight below come only from the imported
        // file.
        await db.Execute("DELETE FROM delivery");
        await ElwigData.Import([downloaded], ElwigData.ImportMode.AllowOperatorErrors, ["k".AsMemory()]);
        using (var cnx = await AppDbContext.ConnectAsync())
            Assert.Equal(2500L, await cnx.ExecuteScalar("SELECT sum(weight) FROM delivery_part"));
        // Once imported, the file is no longer offered, even though it is still on the server.
        Assert.Empty(await SyncService.GetFilesToImport(sync, "zweigstelle", "pw".AsMemory()));
        // Removes the imported.txt kept beside the database file, so the next test does not start
        // with this import recorded.
        File.Delete(Path.Combine(Path.GetDirectoryName(db.FileName)!, "imported.txt"));
    }

    [Fact]
    public async Task Database_UploadAndDownload_AndLatestInstaller()
    {
        var sync = $"{_url}/sync/";
        var path = Path.Combine(_dir, "database.sql.zip");
        await Database.ExportSql(path, true, "k".AsMemory());
        // Uploaded with branch "A"; the change to the member name just after gives the restore
        // something to undo, so after Import the name must be "Berger" again.
        await Utils.UploadExportData(path, sync, "zweigstelle", "pw".AsMemory(), "A");
        await db.Execute("UPDATE member SET name = 'Neu'");

        // As MainWindow's database download picks it.
        var backup = (await Utils.GetExportMetaData(sync, "zweigstelle", "pw".AsMemory()))
            .Single(f => f!["name"]!.GetValue<string>() is var n && n.StartsWith("database.") && n.EndsWith(".zip"))!;
        // The download goes into a separate "dl" folder because the listed name can equal the
        // exported file's name in _dir.
        var downloaded = Path.Combine(_dir, "dl", backup["name"]!.GetValue<string>());
        Directory.CreateDirectory(Path.GetDirectoryName(downloaded)!);
        using (var client = Utils.GetHttpClient("zweigstelle", "pw".AsMemory()))
        using (var stream = new FileStream(downloaded, FileMode.Create))
            await client.DownloadAsync(backup["url"]!.GetValue<string>(), stream);
        await Database.Import(downloaded, ["k".AsMemory()]);
        using (var cnx = await AppDbContext.ConnectAsync())
            Assert.Equal("Berger", await cnx.ExecuteScalar("SELECT name FROM member WHERE mgnr = 1"));

        // Files placed in the server's installers folder are offered as updates; 1.10.2 must win
        // over 1.9.0, which a plain string comparison would rank the other way, and size is the
        // file length, 12 bytes.
        var installers = Path.Combine(_dir, "server", "installers");
        await File.WriteAllBytesAsync(Path.Combine(installers, "Elwig-1.9.0.exe"), new byte[10]);
        await File.WriteAllBytesAsync(Path.Combine(installers, "Elwig-1.10.2.exe"), new byte[12]);
        var (version, url, size) = await Utils.GetLatestInstallerUrl($"{_url}/update");
        Assert.Equal(("1.10.2", 12L), (version, size));
        // The installer is fetched with a client created without credentials.
        using (var client = Utils.GetHttpClient())
            Assert.Equal(12, (await client.GetByteArrayAsync(url)).Length);
    }
}
