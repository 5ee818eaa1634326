/*
 * Collects members, area commitment contracts and deliveries from the local database, writes them
 * into an export archive through ElwigData, uploads it, and then stamps the sent rows with an
 * xtime. The three Changed* filters compare that xtime with each row's MTime, so a row counts as
 * changed again only after a later edit. Every upload method follows the same order: query, build
 * the archive, upload it, and only then call UpdateExportedAt. A failure before the stamp
 * therefore leaves the rows marked as changed for the next attempt. The download side lists remote
 * archives, keeps only new ones from other machines, saves them into App.TempPath and passes them
 * to ElwigData.Import, while ChangesAvailable runs both checks without transferring anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Models.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Services;

public static class SyncService
{
    /// <summary>
    /// A member counts as changed if it was never exported and its MTime exceeds 1751328000, or if
    /// its MTime is later than its XTime; in addition, its ITime must be null or earlier than
    /// MTime. The null case needs its own branch because comparing MTime with a null XTime yields
    /// false. Example: XTime 100, MTime 150 and ITime 150 is excluded, while ITime 120 is included.
    /// As an expression tree, EF Core can translate the filter to SQL.
    /// </summary>
    public static readonly Expression<Func<Member, bool>> ChangedMembers = m =>
        (m.XTime == null && m.MTime > 1751328000 || m.MTime > m.XTime)
        && (m.ITime == null || m.MTime > m.ITime);

    /// <summary>
    /// Applies the same rule as ChangedMembers to contracts, with the same fixed cutoff for rows
    /// that were never exported.
    /// </summary>
    public static readonly Expression<Func<AreaCmtContract, bool>> ChangedAreaCmtContracts = c =>
        (c.XTime == null && c.MTime > 1751328000 || c.MTime > c.XTime)
        && (c.ITime == null || c.MTime > c.ITime);

    /// <summary>
    /// Applies the same rule as ChangedMembers to deliveries.
    /// </summary>
    public static readonly Expression<Func<Delivery, bool>> ChangedDeliveries = d =>
        (d.XTime == null && d.MTime > 1751328000 || d.MTime > d.XTime)
        && (d.ITime == null || d.MTime > d.ITime);

    /// <summary>
    /// Exports the members chosen by the caller's query together with their phone numbers, email
    /// addresses, history entries, the contracts behind their area commitments and the KGs they
    /// reference. Each error is shown as a dialog and nothing is rethrown.
    /// </summary>
    public static async Task Upload(string url, string username, ReadOnlyMemory<char> password, IQueryable<Member> query, IEnumerable<string> filterNames, ReadOnlyMemory<char> key = default)
    {
        try
        {
            // The local timestamp and branch id in the file name tell uploads from different
            // branches and times apart.
            var filename = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{App.ZwstId}.elwig.zip";
            var path = Path.Combine(App.TempPath, filename);

            // Taken before the queries and one second back, so an edit made during or after them
            // leaves MTime above the stored xtime, and that record is sent again next time.
            var exportedAt = DateTime.Now.AddSeconds(-1);
            var members = await query
                .Include(m => m.TelephoneNumbers)
                .Include(m => m.EmailAddresses)
                .OrderBy(m => m.MgNr)
                .ToListAsync();
            // IgnoreAutoIncludes keeps auto-included navigations out of these history-only
            // queries.
            var history1 = await query.IgnoreAutoIncludes()
                .SelectMany(m => m.HistoryFrom)
                .ToListAsync();
            var history2 = await query.IgnoreAutoIncludes()
                .SelectMany(m => m.HistoryTo)
                .ToListAsync();
            // An entry linking two selected members appears in both lists, so duplicates are
            // removed by HistNr before sorting by DateNotice and then HistNr.
            var history = history1.Union(history2).DistinctBy(h => h.HistNr).OrderBy(h => h.DateNotice).ThenBy(h => h.HistNr).ToList();
            // Several commitments can point to one contract, so Distinct leaves each contract only
            // once.
            var areaCmts = await query
                .SelectMany(m => m.AreaCommitments)
                .Select(c => c.Contract).Distinct()
                .Include(c => c.Revisions)
                .OrderBy(c => c.FbNr)
                .ToListAsync();
            // The KGs cover members' default KGs plus each contract's KG, without duplicates.
            var vw = members.Where(m => m.DefaultWbKg != null).Select(m => m.DefaultWbKg!)
                .Union(areaCmts.Select(c => c.Kg))
                .Distinct()
                .OrderBy(k => k.KgNr)
                .ToList();

            // This runs only after the queries, and returning here writes no file, uploads nothing
            // and stamps no xtime.
            if (members.Count == 0)
            {
                InteractionService.ShowError("Mitglieder hochladen", "Es wurden keine Mitglieder zum Hochladen ausgewählt!");
                return;
            }

            // If the export or the upload throws, UpdateExportedAt is skipped and the rows stay
            // marked as changed.
            await ElwigData.Export(path, members, history, areaCmts, vw, filterNames, key);
            await Utils.UploadExportData(path, url, username, password);
            // Members and their contracts get the stamp, while deliveries are left untouched.
            await UpdateExportedAt(members, areaCmts, [], exportedAt);
            InteractionService.ShowInformation("Mitglieder hochgeladen", $"Hochladen von {members.Count:N0} Mitgliedern erfolgreich!");
        }
        catch (HttpRequestException ex)
        {
            // HttpClient reports a timeout as TaskCanceledException, so both network failures get
            // the same hint to check the connection.
            InteractionService.ShowException("Mitglieder hochladen", "Eventuell Internetverbindung prüfen!", ex);
        }
        catch (TaskCanceledException ex)
        {
            InteractionService.ShowException("Mitglieder hochladen", "Eventuell Internetverbindung prüfen!", ex);
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Mitglieder hochladen", ex);
        }
    }

    /// <summary>
    /// The parts selected by the query are mapped to their distinct deliveries. A matching part
    /// therefore exports its whole delivery with all of its parts and their modifiers.
    /// </summary>
    public static async Task Upload(string url, string username, ReadOnlyMemory<char> password, IQueryable<DeliveryPart> query, IEnumerable<string> filterNames, ReadOnlyMemory<char> key = default)
    {
        try
        {
            var filename = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{App.ZwstId}.elwig.zip";
            var path = Path.Combine(App.TempPath, filename);

            var exportedAt = DateTime.Now.AddSeconds(-1);
            var deliveries = await query.Select(p => p.Delivery).Distinct()
                .Include(n => n.Parts).ThenInclude(p => p.PartModifiers)
                .ToListAsync();
            // KGs come only from parts that have one and are deduplicated by KgNr.
            var vw = deliveries.SelectMany(d => d.Parts).Where(p => p.Kg != null).Select(p => p.Kg!)
                .DistinctBy(k => k.KgNr)
                .OrderBy(k => k.KgNr)
                .ToList();

            if (deliveries.Count == 0)
            {
                InteractionService.ShowError("Lieferungen hochladen", "Es wurden keine Lieferungen zum Hochladen ausgewählt!");
                return;
            }

            await ElwigData.Export(path, deliveries, vw, filterNames, key);
            await Utils.UploadExportData(path, url, username, password);
            await UpdateExportedAt([], [], deliveries, exportedAt);
            InteractionService.ShowInformation("Lieferungen hochgeladen", $"Hochladen von {deliveries.Count:N0} Lieferungen erfolgreich!");
        }
        catch (HttpRequestException ex)
        {
            InteractionService.ShowException("Lieferungen hochladen", "Eventuell Internetverbindung prüfen!", ex);
        }
        catch (TaskCanceledException ex)
        {
            InteractionService.ShowException("Lieferungen hochladen", "Eventuell Internetverbindung prüfen!", ex);
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Lieferungen hochladen", ex);
        }
    }

    /// <summary>
    /// Ignores any selection and sends everything the three Changed* filters match, all loaded
    /// through one context. Members, contracts and deliveries are filtered independently of each
    /// other.
    /// </summary>
    public static async Task UploadModified(string url, string username, ReadOnlyMemory<char> password, ReadOnlyMemory<char> key = default)
    {
        try
        {
            var filename = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{App.ZwstId}.elwig.zip";
            var path = Path.Combine(App.TempPath, filename);

            List<Member> members;
            List<MemberHistory> history;
            List<AreaCmtContract> areaCmts;
            List<Delivery> deliveries;
            List<WbKg> vw;
            // Taken before the queries and one second back, so an edit made during or after them
            // leaves MTime above the stored xtime.
            var exportedAt = DateTime.Now.AddSeconds(-1);
            using (var ctx = new AppDbContext())
            {
                members = await ctx.Members.Where(ChangedMembers)
                    .Include(m => m.TelephoneNumbers)
                    .Include(m => m.EmailAddresses)
                    .OrderBy(m => m.MgNr)
                    .ToListAsync();
                // History is taken only from changed members, from both sides of each link.
                var history1 = await ctx.Members.IgnoreAutoIncludes().Where(ChangedMembers)
                    .SelectMany(m => m.HistoryFrom)
                    .ToListAsync();
                var history2 = await ctx.Members.IgnoreAutoIncludes().Where(ChangedMembers)
                    .SelectMany(m => m.HistoryTo)
                    .ToListAsync();
                history = history1.Union(history2).DistinctBy(h => h.HistNr).OrderBy(h => h.DateNotice).ThenBy(h => h.HistNr).ToList();
                // Contracts pass through their own filter, not through the exported members, so a
                // contract can go out without its member.
                areaCmts = await ctx.AreaCommitmentContracts.Where(ChangedAreaCmtContracts)
                    .Include(c => c.Revisions)
                    .OrderBy(c => c.FbNr)
                    .ToListAsync();
                // Sorting by date, time and LsNr gives the archive a stable order.
                deliveries = await ctx.Deliveries.Where(ChangedDeliveries)
                    .Include(n => n.Parts).ThenInclude(p => p.PartModifiers)
                    .OrderBy(d => d.DateString)
                    .ThenBy(d => d.TimeString)
                    .ThenBy(d => d.LsNr)
                    .ToListAsync();
                // Still inside the context: the KGs load lazily.
                vw = members.Where(m => m.DefaultWbKg != null).Select(m => m.DefaultWbKg!)
                    .Union(areaCmts.Select(c => c.Kg))
                    .Union(deliveries.SelectMany(d => d.Parts).Where(p => p.Kg != null).Select(p => p.Kg!))
                    .DistinctBy(k => k.KgNr)
                    .OrderBy(k => k.KgNr)
                    .ToList();
            }

            // At least one member, contract or delivery must have changed.
            if (members.Count == 0 && areaCmts.Count == 0 && deliveries.Count == 0)
            {
                InteractionService.ShowInformation("Mitglieder und Lieferungen hochladen", "Es gibt keine geänderten Mitglieder oder Lieferungen, die hochgeladen werden könnten!");
                return;
            }

            // Each list is paired with a description of how it was chosen, and that text is
            // written into the export.
            await new ElwigData.ElwigExport
            {
                Members = (members, ["geändert seit letztem Export"]),
                History = (history, ["von exportierten Mitgliedern"]),
                AreaCmts = (areaCmts, ["geändert seit letztem Export"]),
                Deliveries = (deliveries, ["geändert seit letzem Export"]),
                WbKgs = (vw, ["von exportierten Mitgliedern, Flächenbindungen und Lieferungen"]),
            }.Export(path, key);
            await Utils.UploadExportData(path, url, username, password);
            // All three sets are stamped with the one time taken before the queries.
            await UpdateExportedAt(members, areaCmts, deliveries, exportedAt);
            InteractionService.ShowInformation("Mitglieder und Lieferungen hochladen", $"Hochladen von {members.Count:N0} Mitgliedern, {areaCmts.Count:N0} Flächenbindungsverträgen, und {deliveries.Count:N0} Lieferungen erfolgreich!");
        }
        catch (HttpRequestException ex)
        {
            InteractionService.ShowException("Mitglieder und Lieferungen hochladen", "Eventuell Internetverbindung prüfen!", ex);
        }
        catch (TaskCanceledException ex)
        {
            InteractionService.ShowException("Mitglieder und Lieferungen hochladen", "Eventuell Internetverbindung prüfen!", ex);
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Mitglieder und Lieferungen hochladen", ex);
        }
    }

    /// <summary>
    /// Sends every delivery of one year from this branch, whether it changed or not, and stamps
    /// each one. The year defaults to Utils.CurrentLastSeason.
    /// </summary>
    public static async Task UploadBranchDeliveries(string url, string username, ReadOnlyMemory<char> password, int? year = null, ReadOnlyMemory<char> encryptionKey = default)
    {
        try
        {
            year ??= Utils.CurrentLastSeason;
            var filename = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{App.ZwstId}.elwig.zip";
            var path = Path.Combine(App.TempPath, filename);

            var exportedAt = DateTime.Now.AddSeconds(-1);
            using (var ctx = new AppDbContext())
            {
                var deliveries = await ctx.Deliveries
                    .Where(d => d.Year == year && d.ZwstId == App.ZwstId)
                    .Include(n => n.Parts).ThenInclude(p => p.PartModifiers)
                    .OrderBy(d => d.DateString).ThenBy(d => d.TimeString).ThenBy(d => d.LsNr)
                    .ToListAsync();
                // The KG list is deduplicated by KgNr but, unlike the other methods, not sorted.
                var vw = deliveries.SelectMany(d => d.Parts).Where(p => p.Kg != null).Select(p => p.Kg!).DistinctBy(k => k.KgNr).ToList();

                if (deliveries.Count == 0)
                {
                    InteractionService.ShowError("Lieferungen hochladen", "Es gibt keine Lieferungen, die hochgeladen werden können!");
                    return;
                }

                // The year and the branch name serve as the filter description of the archive.
                await ElwigData.Export(path, deliveries, vw, [$"{year}", "Zweigstelle " + App.BranchName], encryptionKey);
                await Utils.UploadExportData(path, url, username, password);
                await UpdateExportedAt([], [], deliveries, exportedAt);
                InteractionService.ShowInformation("Lieferungen hochladen", $"Hochladen von {deliveries.Count:N0} Lieferungen erfolgreich!");
            }
        }
        catch (HttpRequestException ex)
        {
            InteractionService.ShowException("Lieferungen hochladen", "Eventuell Internetverbindung prüfen!", ex);
        }
        catch (TaskCanceledException ex)
        {
            InteractionService.ShowException("Lieferungen hochladen", "Eventuell Internetverbindung prüfen!", ex);
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Lieferungen hochladen", ex);
        }
    }

    /// <summary>
    /// Reads the server's file list and keeps only archives that are newer than the season start,
    /// were made on another machine and are not yet imported. Only name and URL are returned.
    /// </summary>
    public static async Task<List<(string Name, string Url)>> GetFilesToImport(string url, string username, ReadOnlyMemory<char> password)
    {
        var data = await Utils.GetExportMetaData(url, username, password);
        var files = data.Select(f => (
            Name: f!["name"]!.AsValue().GetValue<string>(),
            Timestamp: DateTime.TryParseExact(f["timestamp"]?.AsValue().GetValue<string>(), "yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : (DateTime?)null,
            ZwstId: f["meta"]?["zwstid"]?.AsValue().GetValue<string>() ?? f["zwstid"]?.AsValue().GetValue<string>(),
            Device: f["meta"]?["device"]?.AsValue().GetValue<string>(),
            Url: f["url"]!.AsValue().GetValue<string>(),
            Size: f["size"]!.AsValue().GetValue<long>()
        )).Where(f => f.Timestamp >= new DateTime(Utils.CurrentLastSeason, 7, 1)).ToList();

        var imported = await ElwigData.GetImportedFiles();
        // Archives from a device with the same Environment.MachineName are skipped, as are names
        // that ElwigData already lists as imported.
        return files.Where(f => f.Device != Environment.MachineName && !imported.Contains(f.Name)).Select(f => (f.Name, f.Url)).ToList();
    }

    /// <summary>
    /// Downloads every pending archive into App.TempPath under its remote name, then imports all of
    /// them in one call. Import runs even when the list is empty, and after the import
    /// App.HintContextChange is called.
    /// </summary>
    public static async Task Download(string url, string username, ReadOnlyMemory<char> password, bool confirmImports, IEnumerable<ReadOnlyMemory<char>>? keys = null)
    {
        try
        {
            var files = await GetFilesToImport(url, username, password);
            var paths = new List<string>();

            using (var client = Utils.GetHttpClient(username, password))
            {
                foreach (var (name, uri) in files)
                {
                    var filename = Path.Combine(App.TempPath, name);
                    // A name that resolves outside the temp folder, such as "../x.zip", is skipped
                    // and never written.
                    if (!IsInsideFolder(App.TempPath, filename))
                        continue;

                    // FileMode.Create overwrites any file with the same name. The path is added
                    // only after its download finishes, and if a download throws, no file is
                    // imported.
                    using (var stream = new FileStream(filename, FileMode.Create))
                    {
                        await client.DownloadAsync(uri, stream);
                        paths.Add(filename);
                    }
                }
            }

            // confirmImports chooses between asking for confirmation and accepting operator
            // errors.
            await ElwigData.Import(paths, confirmImports ? ElwigData.ImportMode.AskForConfirmation : ElwigData.ImportMode.AllowOperatorErrors, keys);
            App.HintContextChange();
        }
        catch (HttpRequestException ex)
        {
            InteractionService.ShowException("Daten herunterladen", "Eventuell Internetverbindung prüfen!", ex);
        }
        catch (TaskCanceledException ex)
        {
            InteractionService.ShowException("Daten herunterladen", "Eventuell Internetverbindung prüfen!", ex);
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Daten herunterladen", ex);
        }
    }

    /// <summary>
    /// GetFullPath resolves ".." segments before the prefix test, and an empty folder counts as the
    /// current directory. The comparison ignores case.
    /// </summary>
    private static bool IsInsideFolder(string folder, string path)
    {
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
        // The trailing separator stops "/tmp/elwig2/a" from matching the folder "/tmp/elwig".
        if (!Path.EndsInDirectorySeparator(baseDir))
            baseDir += Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the xtime stamp in Unix seconds (UTC) to the given members, contracts and deliveries
    /// and to their child rows, all in one SQLite batch.
    /// </summary>
    private static async Task UpdateExportedAt(IEnumerable<Member> member, IEnumerable<AreaCmtContract> contracts, IEnumerable<Delivery> deliveries, DateTime dateTime)
    {
        var timestamp = new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeSeconds();
        // The appended "0" or "(0,0)" keeps each IN list non-empty. Example: members 5 and 7 give
        // "5,7,0", and delivery (2024,12) gives "(2024,12),(0,0)".
        var mgnrs = string.Join(",", member.Select(m => $"{m.MgNr}").Append("0"));
        var fbnrs = string.Join(",", contracts.Select(c => $"{c.FbNr}").Append("0"));
        var dids = string.Join(",", deliveries.Select(d => $"({d.Year},{d.DId})").Append("(0,0)"));

        using (var cnx = await AppDbContext.ConnectAsync())
        {
            // Between BEGIN and COMMIT, ENABLE_TIME_TRIGGERS is set to '0' before the stamps and
            // back to '1' after them. Area commitments and delivery parts share their parent's
            // keys and get the same stamp, and the row-value IN form (year, did) matches
            // deliveries by both columns.
            await cnx.ExecuteBatch(
$@"BEGIN;
UPDATE client_parameter          SET value = '0' WHERE param = 'ENABLE_TIME_TRIGGERS';
UPDATE member                    SET xtime = {timestamp} WHERE mgnr IN ({mgnrs});
UPDATE area_commitment_contract  SET xtime = {timestamp} WHERE fbnr IN ({fbnrs});
UPDATE area_commitment           SET xtime = {timestamp} WHERE fbnr IN ({fbnrs});
UPDATE delivery                  SET xtime = {timestamp} WHERE (year, did) IN ({dids});
UPDATE delivery_part             SET xtime = {timestamp} WHERE (year, did) IN ({dids});
UPDATE client_parameter          SET value = '1' WHERE param = 'ENABLE_TIME_TRIGGERS';
COMMIT;");
        }

        App.HintContextChange();
    }

    /// <summary>
    /// The local checks short-circuit, so the server is asked only when nothing local has changed
    /// and a connection is available. Any exception counts as "no changes".
    /// </summary>
    public static async Task<bool> ChangesAvailable(AppDbContext ctx, string url, string username, ReadOnlyMemory<char> password)
    {
        try
        {
            var changes = await ctx.Members.Where(ChangedMembers).AnyAsync()
                || await ctx.AreaCommitmentContracts.Where(ChangedAreaCmtContracts).AnyAsync()
                || await ctx.Deliveries.Where(ChangedDeliveries).AnyAsync();
            if (!changes && Utils.HasInternetConnectivity())
                changes = (await GetFilesToImport(url, username, password)).Count > 0;
            return changes;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks only this branch's deliveries for the given year, the same set that
    /// UploadBranchDeliveries sends, and falls back to the same remote file check.
    /// </summary>
    public static async Task<bool> ChangesAvailable(AppDbContext ctx, string url, string username, ReadOnlyMemory<char> password, int? year = null)
    {
        try
        {
            year ??= Utils.CurrentLastSeason;
            var changes = await ctx.Deliveries.Where(d => d.ZwstId == App.ZwstId && d.Year == year).Where(ChangedDeliveries).AnyAsync();
            if (!changes && Utils.HasInternetConnectivity())
                changes = (await GetFilesToImport(url, username, password)).Count > 0;
            return changes;
        }
        catch
        {
            return false;
        }
    }
}
