/*
 * Packages local members, area commitment contracts, deliveries and the cadastral areas they
 * reference into zip exports, uploads them to a server, and downloads and imports the exports that
 * other devices uploaded there. Each upload method loads entities through Entity Framework, builds
 * the export in the temp directory, uploads it, and only then stamps the exported rows with an
 * export time through UpdateExportedAt. That stamp feeds the three Changed* predicates, which
 * UploadModified and ChangesAvailable use to find rows edited since the last export. Errors are
 * caught inside each public method and shown to the user rather than rethrown, except in
 * GetFilesToImport.
 */
using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.IO;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Elwig.Services;

public static class SyncService
{
    /// <summary>
    /// A row counts as changed if it was never exported and MTime exceeds the fixed constant, or if
    /// MTime is later than XTime; &amp;&amp; binds tighter than ||, so the null check only guards
    /// the constant branch. It must also not be newer only up to ITime: XTime=100, MTime=150,
    /// ITime=null is changed, but with ITime=150 it is not, since 150 &gt; 150 is false.
    /// </summary>
    public static readonly Expression<Func<Member, bool>> ChangedMembers =
        m => (m.XTime == null && m.MTime > 1751328000L || m.MTime > m.XTime) &&
             (m.ITime == null || m.MTime > m.ITime);

    /// <summary>
    /// Same rule as ChangedMembers, applied to area commitment contracts.
    /// </summary>
    public static readonly Expression<Func<AreaCmtContract, bool>> ChangedAreaCmtContracts =
        c => (c.XTime == null && c.MTime > 1751328000L || c.MTime > c.XTime) &&
             (c.ITime == null || c.MTime > c.ITime);

    /// <summary>
    /// Same rule as ChangedMembers, applied to deliveries.
    /// </summary>
    public static readonly Expression<Func<Delivery, bool>> ChangedDeliveries =
        d => (d.XTime == null && d.MTime > 1751328000L || d.MTime > d.XTime) &&
             (d.ITime == null || d.MTime > d.ITime);

    /// <summary>
    /// Exports and uploads the members selected by the query, together with their history entries,
    /// their area commitment contracts and the areas these reference; filterNames are passed to the
    /// export as labels.
    /// </summary>
    public static async Task Upload(string url, string username, string password, IQueryable<Member> query, IEnumerable<string> filterNames)
    {
        try
        {
            // Name is local time to the second plus the branch id, so two uploads from one branch
            // within the same second get the same file name.
            var filename = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{App.ZwstId}.elwig.zip";
            var path = Path.Combine(App.TempPath, filename);

            var members = await query.OrderBy(m => m.MgNr)
                .Include(m => m.TelephoneNumbers).Include(m => m.EmailAddresses)
                .ToListAsync();
            // History is loaded from both directions of the member relation, so an entry linking
            // two selected members appears twice; DistinctBy on HistNr removes that duplicate
            // before sorting by notice date.
            var history1 = await query.IgnoreAutoIncludes().SelectMany(m => m.HistoryFrom).ToListAsync();
            var history2 = await query.IgnoreAutoIncludes().SelectMany(m => m.HistoryTo).ToListAsync();
            var history = history1.Union(history2).DistinctBy(h => h.HistNr).OrderBy(h => h.DateNotice).ThenBy(h => h.HistNr).ToList();
            // Several members can share one contract, so Distinct keeps each contract once before
            // its revisions are loaded.
            var areaCmts = await query
                .SelectMany(m => m.AreaCommitments).Select(c => c.Contract).Distinct().OrderBy(c => c.FbNr)
                .Include(c => c.Revisions)
                .ToListAsync();
            // Areas come from member default areas and contract areas; members without a default
            // area add nothing.
            var vw = members.Where(m => m.DefaultWbKg != null).Select(m => m.DefaultWbKg!)
                .Union(areaCmts!.Select(c => c.Kg)).Distinct().OrderBy(k => k.KgNr).ToList();

            // The check comes after all queries, so an empty selection still costs the database
            // round trips but creates no file and no upload.
            if (members.Count == 0)
            {
                InteractionService.ShowError("Mitglieder hochladen", "Es wurden keine Mitglieder zum Hochladen ausgewählt!");
                return;
            }

            var exportedAt = DateTime.Now;
            // Export, upload and stamping run in this order; if the upload throws,
            // UpdateExportedAt is skipped and the rows still count as changed next time.
            await ElwigData.Export(path, members, history, areaCmts, vw, filterNames);
            await Utils.UploadExportData(path, url, username, password);
            await UpdateExportedAt(members, areaCmts, [], exportedAt);

            InteractionService.ShowInformation("Mitglieder hochgeladen",
                $"Hochladen von {members.Count:N0} Mitgliedern erfolgreich!");
        }
        catch (HttpRequestException ex)
        {
            // Network failures and timeouts (TaskCanceledException) get an extra hint to check the
            // connection; any other exception is shown without it.
            InteractionService.ShowException("Mitglieder hochladen", "Eventuell Internetverbindung prüfen!", ex, log: true);
        }
        catch (TaskCanceledException ex)
        {
            InteractionService.ShowException("Mitglieder hochladen", "Eventuell Internetverbindung prüfen!", ex, log: true);
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Mitglieder hochladen", ex, log: true);
        }
    }

    /// <summary>
    /// Delivery counterpart of the member upload: the selected delivery parts are widened to their
    /// whole deliveries, including all parts and their modifiers.
    /// </summary>
    public static async Task Upload(string url, string username, string password, IQueryable<DeliveryPart> query, IEnumerable<string> filterNames)
    {
        try
        {
            var filename = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{App.ZwstId}.elwig.zip";
            var path = Path.Combine(App.TempPath, filename);

            // Several selected parts of one delivery collapse to one delivery through Distinct.
            var deliveries = await query.Select(p => p.Delivery).Distinct()
                .Include(d => d.Parts).ThenInclude(p => p.PartModifiers)
                .ToListAsync();
            // Parts without an area are skipped; areas are deduplicated by KgNr and sorted.
            var vw = deliveries.SelectMany(d => d.Parts).Where(p => p.Kg != null).Select(p => p.Kg!)
                .DistinctBy(k => k.KgNr).OrderBy(k => k.KgNr).ToList();

            if (deliveries.Count == 0)
            {
                InteractionService.ShowError("Lieferungen hochladen", "Es wurden keine Lieferungen zum Hochladen ausgewählt!");
                return;
            }

            var exportedAt = DateTime.Now;
            await ElwigData.Export(path, deliveries, vw, filterNames);
            await Utils.UploadExportData(path, url, username, password);
            // Only deliveries are stamped; the empty lists leave members and contracts untouched.
            await UpdateExportedAt([], [], deliveries, exportedAt);

            InteractionService.ShowInformation("Lieferungen hochgeladen",
                $"Hochladen von {deliveries.Count:N0} Lieferungen erfolgreich!");
        }
        catch (HttpRequestException ex)
        {
            InteractionService.ShowException("Lieferungen hochladen", "Eventuell Internetverbindung prüfen!", ex, log: true);
        }
        catch (TaskCanceledException ex)
        {
            InteractionService.ShowException("Lieferungen hochladen", "Eventuell Internetverbindung prüfen!", ex, log: true);
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Lieferungen hochladen", ex, log: true);
        }
    }

    /// <summary>
    /// Uploads everything the Changed* predicates select, in one export, and stamps all of it with
    /// the time taken before the queries.
    /// </summary>
    public static async Task UploadModified(string url, string username, string password)
    {
        try
        {
            var filename = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{App.ZwstId}.elwig.zip";
            var path = Path.Combine(App.TempPath, filename);

            // One second back, so an edit in the same second as the queries is sent again next time.
            var exportedAt = DateTime.Now.AddSeconds(-1);
            List<Member> members;
            List<AreaCmtContract> areaCmts;
            List<Delivery> deliveries;
            // The context is disposed before the export, so everything the export reads must
            // already be loaded by the Include calls.
            using (var ctx = new AppDbContext())
            {
                members = await ctx.Members.Where(ChangedMembers)
                    .Include(m => m.TelephoneNumbers).Include(m => m.EmailAddresses)
                    .OrderBy(m => m.MgNr)
                    .ToListAsync();
                areaCmts = await ctx.AreaCommitmentContracts.Where(ChangedAreaCmtContracts)
                    .Include(c => c.Revisions)
                    .OrderBy(c => c.FbNr)
                    .ToListAsync();
                deliveries = await ctx.Deliveries.Where(ChangedDeliveries)
                    .Include(d => d.Parts).ThenInclude(p => p.PartModifiers)
                    .OrderBy(d => d.DateString).ThenBy(d => d.TimeString).ThenBy(d => d.LsNr)
                    .ToListAsync();
            }
            // Union of areas from all three sources, deduplicated by KgNr; for example one area
            // referenced by a member and by a delivery part is exported once.
            var vw = members.Where(m => m.DefaultWbKg != null).Select(m => m.DefaultWbKg!)
                .Union(areaCmts.Select(c => c.Kg))
                .Union(deliveries.SelectMany(d => d.Parts).Where(p => p.Kg != null).Select(p => p.Kg!))
                .DistinctBy(k => k.KgNr).OrderBy(k => k.KgNr).ToList();

            // This step only runs if a member, a contract or a delivery has changed.
            if (members.Count == 0 && areaCmts.Count == 0 && deliveries.Count == 0)
            {
                InteractionService.ShowInformation("Mitglieder und Lieferungen hochladen",
                    "Es gibt keine geänderten Mitglieder oder Lieferungen, die hochgeladen werden könnten!");
                return;
            }

            // Each section is a tuple of the rows and the filter labels written with them.
            await new ElwigData.ElwigExport
            {
                Members = (members, ["geändert seit letztem Export"]),
                AreaCmts = (areaCmts, ["geändert seit letztem Export"]),
                Deliveries = (deliveries, ["geändert seit letzem Export"]),
                WbKgs = (vw, ["von exportierten Mitgliedern, Flächenbindungen und Lieferungen"]),
            }.Export(path);
            await Utils.UploadExportData(path, url, username, password);
            // Stamping with the earlier exportedAt means a row edited after the queries keeps
            // MTime > XTime and is uploaded again.
            await UpdateExportedAt(members, areaCmts, deliveries, exportedAt);

            InteractionService.ShowInformation("Mitglieder und Lieferungen hochladen",
                $"Hochladen von {members.Count:N0} Mitgliedern, {areaCmts.Count:N0} "
                + $"Flächenbindungsverträgen, und {deliveries.Count:N0} Lieferungen erfolgreich!");
        }
        catch (HttpRequestException ex)
        {
            InteractionService.ShowException("Mitglieder und Lieferungen hochladen",
                "Eventuell Internetverbindung prüfen!", ex, log: true);
        }
        catch (TaskCanceledException ex)
        {
            InteractionService.ShowException("Mitglieder und Lieferungen hochladen",
                "Eventuell Internetverbindung prüfen!", ex, log: true);
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Mitglieder und Lieferungen hochladen", ex, log: true);
        }
    }

    /// <summary>
    /// Uploads every delivery of this branch for one season, changed or not, and marks all of them
    /// as exported.
    /// </summary>
    public static async Task UploadBranchDeliveries(string url, string username, string password, int? year = null)
    {
        try
        {
            // Without a year the current season from Utils.CurrentLastSeason is used.
            year ??= Utils.CurrentLastSeason;

            var filename = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{App.ZwstId}.elwig.zip";
            var path = Path.Combine(App.TempPath, filename);

            using var ctx = new AppDbContext();
            var deliveries = await ctx.Deliveries.Where(d => d.Year == year && d.ZwstId == App.ZwstId)
                .Include(d => d.Parts).ThenInclude(p => p.PartModifiers)
                .OrderBy(d => d.DateString).ThenBy(d => d.TimeString).ThenBy(d => d.LsNr)
                .ToListAsync();
            var vw = deliveries.SelectMany(d => d.Parts).Where(p => p.Kg != null).Select(p => p.Kg!)
                .DistinctBy(k => k.KgNr).ToList();

            if (deliveries.Count == 0)
            {
                InteractionService.ShowError("Lieferungen hochladen", "Es gibt keine Lieferungen, die hochgeladen werden können!");
                return;
            }

            var exportedAt = DateTime.Now;
            // Filter labels record the season and the branch name instead of caller-provided
            // names.
            await ElwigData.Export(path, deliveries, vw, [$"{year}", $"Zweigstelle {App.BranchName}"]);
            await Utils.UploadExportData(path, url, username, password);
            await UpdateExportedAt([], [], deliveries, exportedAt);

            InteractionService.ShowInformation("Lieferungen hochladen",
                $"Hochladen von {deliveries.Count:N0} Lieferungen erfolgreich!");
        }
        catch (HttpRequestException ex)
        {
            InteractionService.ShowException("Lieferungen hochladen", "Eventuell Internetverbindung prüfen!", ex, log: true);
        }
        catch (TaskCanceledException ex)
        {
            InteractionService.ShowException("Lieferungen hochladen", "Eventuell Internetverbindung prüfen!", ex, log: true);
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Lieferungen hochladen", ex, log: true);
        }
    }

    /// <summary>
    /// Lists server files this device should still import, as name and download URL; exceptions
    /// from the metadata request reach the caller.
    /// </summary>
    public static async Task<List<(string Name, string Url)>> GetFilesToImport(string url, string username, string password)
    {
        var metadata = await Utils.GetExportMetaData(url, username, password);
        // Name, url and size are read as required; timestamp, meta and zwstid may be missing. A
        // missing or unparsable timestamp becomes null.
        var files = metadata.Select(f => (
            Name: f!["name"]!.AsValue().GetValue<string>(),
            Timestamp: f["timestamp"] == null ? (DateTime?)null : DateTime.TryParseExact(f["timestamp"]!.AsValue().GetValue<string>(),
                "yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
                    ? t : (DateTime?)null,
            ZwStId: f["meta"]?["zwstid"]?.AsValue().GetValue<string>() ?? f["zwstid"]?.AsValue().GetValue<string>(),
            Device: f["meta"]?["device"]?.AsValue().GetValue<string>(),
            Url: f["url"]!.AsValue().GetValue<string>(),
            Size: f["size"]!.AsValue().GetValue<long>()
        )).Where(f => f.Timestamp >= new DateTime(Utils.CurrentLastSeason, 7, 1)).ToList();
        var imported = await ElwigData.GetImportedFiles();
        // Files whose device matches this machine's name and files already imported are excluded;
        // a file without a device is kept.
        return files.Where(f => f.Device != Environment.MachineName && !imported.Contains(f.Name)).Select(f => (f.Name, f.Url)).ToList();
    }

    /// <summary>
    /// Downloads every pending file into the temp directory and imports them in one call; with
    /// confirmImports conflicts are confirmed, otherwise the no-conflicts mode is used.
    /// </summary>
    public static async Task Download(string url, string username, string password, bool confirmImports)
    {
        try
        {
            var filesToImport = await GetFilesToImport(url, username, password);
            List<string> paths = [];
            using (var client = Utils.GetHttpClient(username, password))
            {
                foreach (var (name, dlUrl) in filesToImport)
                {
                    var filename = GetDownloadPath(App.TempPath, name);
                    // The stream is disposed before the import starts, so each file is closed when
                    // it is read.
                    using (var stream = new FileStream(filename, FileMode.Create))
                    {
                        await client.DownloadAsync(dlUrl, stream);
                        paths.Add(filename);
                    }
                }
            }
            // Any failed download throws before this line, so either all pending files are
            // imported together or none is.
            await ElwigData.Import(paths, confirmImports ? ElwigData.ImportMode.ConfirmConflicts : ElwigData.ImportMode.NoConflicts);
        }
        catch (HttpRequestException ex)
        {
            InteractionService.ShowException("Daten herunterladen", "Eventuell Internetverbindung prüfen!", ex, log: true);
        }
        catch (TaskCanceledException ex)
        {
            InteractionService.ShowException("Daten herunterladen", "Eventuell Internetverbindung prüfen!", ex, log: true);
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Daten herunterladen", ex, log: true);
        }
    }

    /// <summary>
    /// Rejects server-supplied names that would resolve outside baseDir. With root C:\Tmp,
    /// "..\x.zip" resolves to C:\x.zip, which lacks the prefix C:\Tmp\ and throws; an absolute name
    /// outside the root is rejected the same way.
    /// </summary>
    private static string GetDownloadPath(string baseDir, string name)
    {
        // An empty base directory is treated as the current directory.
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        var full = Path.GetFullPath(Path.Combine(root, name));
        // Appending the separator stops a sibling such as C:\TmpX from passing the prefix test for
        // C:\Tmp.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Ungültiger Dateiname: {name}");
        return Path.Combine(baseDir, name);
    }

    /// <summary>
    /// Sets xtime on the given members, contracts with their commitments, and deliveries with their
    /// parts, to the Unix seconds of dateTime in UTC, in one transaction.
    /// </summary>
    private static async Task UpdateExportedAt(IEnumerable<Member> member, IEnumerable<AreaCmtContract> contracts,
        IEnumerable<Delivery> deliveries, DateTime dateTime)
    {
        var timestamp = ((DateTimeOffset)dateTime.ToUniversalTime()).ToUnixTimeSeconds();
        // The appended 0 or (0,0) keeps each IN list non-empty; with no members the list is just
        // "0".
        var mgnrs = string.Join(",", member.Select(m => $"{m.MgNr}").Append("0"));
        var fbnrs = string.Join(",", contracts.Select(c => $"{c.FbNr}").Append("0"));
        var dids = string.Join(",", deliveries.Select(d => $"({d.Year},{d.DId})").Append("(0,0)"));
        using (var cnx = await AppDbContext.ConnectAsync())
        {
            // The time-trigger parameter is set to '0' before the xtime updates and back to '1'
            // after them, inside the same transaction, so the flag is '1' again once the commit
            // succeeds.
            await cnx.ExecuteBatch($"""
                BEGIN;
                UPDATE client_parameter          SET value = '0' WHERE param = 'ENABLE_TIME_TRIGGERS';
                UPDATE member                    SET xtime = {timestamp} WHERE mgnr IN ({mgnrs});
                UPDATE area_commitment_contract  SET xtime = {timestamp} WHERE fbnr IN ({fbnrs});
                UPDATE area_commitment           SET xtime = {timestamp} WHERE fbnr IN ({fbnrs});
                UPDATE delivery                  SET xtime = {timestamp} WHERE (year, did) IN ({dids});
                UPDATE delivery_part             SET xtime = {timestamp} WHERE (year, did) IN ({dids});
                UPDATE client_parameter          SET value = '1' WHERE param = 'ENABLE_TIME_TRIGGERS';
                COMMIT;
                """);
        }
        App.HintContextChange();
    }

    /// <summary>
    /// Reports whether anything is worth syncing: local changes are checked first, and the server
    /// is asked only when none exist and connectivity is reported. Any exception, including a
    /// failed server request, yields false.
    /// </summary>
    public static async Task<bool> ChangesAvailable(AppDbContext ctx, string url, string username, string password)
    {
        try
        {
            return await ctx.Members.Where(ChangedMembers).AnyAsync()
                || await ctx.AreaCommitmentContracts.Where(ChangedAreaCmtContracts).AnyAsync()
                || await ctx.Deliveries.Where(ChangedDeliveries).AnyAsync()
                || (Utils.HasInternetConnectivity() && (await GetFilesToImport(url, username, password)).Count > 0);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Branch-and-season variant that looks only at this branch's deliveries of the given season. A
    /// call with four arguments binds to the overload above, since C# prefers the candidate that
    /// needs no default argument; pass year, even as null, to reach this one.
    /// </summary>
    public static async Task<bool> ChangesAvailable(AppDbContext ctx, string url, string username, string password, int? year = null)
    {
        try
        {
            year ??= Utils.CurrentLastSeason;
            return await ctx.Deliveries.Where(d => d.ZwstId == App.ZwstId && d.Year == year).Where(ChangedDeliveries).AnyAsync()
                || (Utils.HasInternetConnectivity() && (await GetFilesToImport(url, username, password)).Count > 0);
        }
        catch
        {
            return false;
        }
    }
}
