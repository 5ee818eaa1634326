/*
 * Writes and reads the .elwig.zip exchange files. Export collects each kind of record with its
 * child rows into one list per table, turns every row into a JSON object through ToJson, and
 * writes the tables after meta.json into a temporary zip that then replaces the target. Import
 * reads each file into lists of JSON objects per table and maps deliveries to local (year, did)
 * through MapDeliveries. It then compares every record and its children with the local rows to
 * count new, changed and conflicting ones, and after the mode's questions upserts them in one
 * transaction per file. Value and Norm let JSON and SQLite values be compared, so that 5 equals
 * 5.0 and true equals 1.
 */
using Elwig.Models.Entities;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Data.Sqlite;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Elwig.Helpers.Export;

/// <summary>
/// The .elwig.zip exchange format between the devices of the branches and the main device: a zip
/// (AES-256 encrypted when a key is given) holding "meta.json" (time, device and, per kind of
/// record, the count and the filters of the export) and one JSON array of rows per table, each row
/// an object of its columns. The local bookkeeping columns ctime, mtime, xtime and itime travel not.
/// </summary>
public static partial class ElwigData {

    /// <summary>
    /// Interactively: a person chose the files; the content is shown and has to be confirmed, and
    /// local changes are only overwritten when confirmed.
    /// AskForConfirmation: runs unasked, but asks before local changes are overwritten.
    /// AllowOperatorErrors: runs unasked; the imported data wins over local changes (devices whose
    /// own edits count as operator errors, i.e. the branch devices).
    /// </summary>
    public enum ImportMode { Interactively, AskForConfirmation, AllowOperatorErrors }

    /// <summary>
    /// One export. Each field left null gets no entry in meta.json and no table file, and Filters
    /// are the labels stored under "filters".
    /// </summary>
    public class ElwigExport {
        public (IList<Member> Rows, string[] Filters)? Members;
        public (IList<MemberHistory> Rows, string[] Filters)? History;
        public (IList<AreaCmtContract> Rows, string[] Filters)? AreaCmts;
        public (IList<Delivery> Rows, string[] Filters)? Deliveries;
        public (IList<WbKg> Rows, string[] Filters)? WbKgs;

        /// <summary>
        /// Without a key the zip gets no password and its entries are not encrypted; with a key,
        /// its characters become the zip password.
        /// </summary>
        public async Task Export(string filename, ReadOnlyMemory<char> key = default) {
            var files = new JsonObject();
            var tables = new List<(string Name, IEnumerable<object> Rows)>();
            // Registers one kind of record: its count and filters go to meta, its rows to the
            // named table, and each child selector is flattened over all rows into a further
            // table. For example, two members with 2 and 1 telephone numbers give a
            // member_telephone_number table of 3 rows.
            void Add(string name, string table, (IEnumerable<object> Rows, string[] Filters)? data, params (string Table, Func<object, IEnumerable<object>> Children)[] children) {
                if (data is not { } d) return;
                var rows = d.Rows.ToList();
                files[name] = new JsonObject { ["count"] = rows.Count, ["filters"] = new JsonArray([.. d.Filters.Select(f => JsonValue.Create(f))]) };
                tables.Add((table, rows));
                foreach (var (t, c) in children)
                    tables.Add((t, rows.SelectMany(c).ToList()));
            }
            // The order of the Add calls is the order of the table files in the zip, after
            // meta.json.
            Add("wb_kgs", "wb_kg", WbKgs is { } k ? (k.Rows, k.Filters) : null);
            Add("members", "member", Members is { } m ? (m.Rows, m.Filters) : null,
                ("member_telephone_number", r => ((Member)r).TelephoneNumbers),
                ("member_email_address", r => ((Member)r).EmailAddresses));
            Add("history", "member_history", History is { } h ? (h.Rows, h.Filters) : null);
            Add("area_commitments", "area_commitment_contract", AreaCmts is { } a ? (a.Rows, a.Filters) : null,
                ("area_commitment", r => ((AreaCmtContract)r).Revisions));
            // Modifiers are reached through the parts, so a delivery_part_mod row travels only
            // with a part of an exported delivery.
            Add("deliveries", "delivery", Deliveries is { } e ? (e.Rows, e.Filters) : null,
                ("delivery_part", r => ((Delivery)r).Parts),
                ("delivery_part_mod", r => ((Delivery)r).Parts.SelectMany(p => p.PartModifiers)));

            var meta = new JsonObject {
                ["format"] = "elwig.zip",
                ["timestamp"] = $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}",
                ["device"] = Environment.MachineName,
                ["files"] = files,
            };

            // The zip is written to a temporary file so that the target is replaced only by a
            // complete zip. The finally removes a partial file when writing fails, and finds
            // nothing to delete after the move.
            var tmp = filename + ".tmp";
            try {
                // The stream is disposed before the move, which finishes the zip and releases the
                // temporary file.
                using (var zip = new ZipOutputStream(new FileStream(tmp, FileMode.Create))) {
                    if (!key.IsEmpty) zip.Password = new string(key.Span);
                    await AddEntry(zip, "meta.json", meta, !key.IsEmpty);
                    foreach (var (name, rows) in tables)
                        await AddEntry(zip, $"{name}.json", new JsonArray([.. rows.Select(ToJson)]), !key.IsEmpty);
                }
                File.Move(tmp, filename, true);
            } finally {
                File.Delete(tmp);
            }
        }

        /// <summary>
        /// Each entry holds the UTF-8 text of one JSON node; with encrypt set it uses 256-bit AES
        /// under the stream's password.
        /// </summary>
        private static async Task AddEntry(ZipOutputStream zip, string name, JsonNode node, bool encrypt) {
            var entry = new ZipEntry(name) { DateTime = DateTime.Now };
            if (encrypt) entry.AESKeySize = 256;
            zip.PutNextEntry(entry);
            await zip.WriteAsync(Encoding.UTF8.GetBytes(node.ToJsonString()));
            zip.CloseEntry();
        }
    }

    /// <summary>
    /// History, contracts and WbKg rows get fixed filter labels because they follow from the
    /// exported members; the caller passes the rows.
    /// </summary>
    public static Task Export(string filename, IEnumerable<Member> members, IEnumerable<MemberHistory> history, IEnumerable<AreaCmtContract> areaCmts, IEnumerable<WbKg> wbKgs, IEnumerable<string> filterNames, ReadOnlyMemory<char> key = default) {
        var filters = filterNames.ToArray();
        return new ElwigExport {
            Members = (members.ToList(), filters),
            History = (history.ToList(), ["von exportierten Mitgliedern"]),
            AreaCmts = (areaCmts.ToList(), ["von exportierten Mitgliedern"]),
            WbKgs = (wbKgs.ToList(), ["von exportierten Mitgliedern und Flächenbindungen"]),
        }.Export(filename, key);
    }

    /// <summary>
    /// Parts and modifiers come along through ElwigExport.Export.
    /// </summary>
    public static Task Export(string filename, IEnumerable<Delivery> deliveries, IEnumerable<WbKg> wbKgs, IEnumerable<string> filterNames, ReadOnlyMemory<char> key = default) {
        return new ElwigExport {
            Deliveries = (deliveries.ToList(), filterNames.ToArray()),
            WbKgs = (wbKgs.ToList(), ["von exportierten Lieferungen"]),
        }.Export(filename, key);
    }

    /// <summary>
    /// These bookkeeping columns are left out of the export and out of the child comparison on
    /// import.
    /// </summary>
    private static readonly string[] NotExported = ["ctime", "mtime", "xtime", "itime"];

    /// <summary>
    /// Maps a row to {column: value} by reflection, writing only public properties that have a
    /// [Column] name. Enums become their number, bool becomes 1 or 0, int, long and double stay
    /// numbers, and any other value becomes its ToString text, so that Value reads back the same
    /// JSON types.
    /// </summary>
    private static JsonNode ToJson(object row) {
        var obj = new JsonObject();
        foreach (var p in row.GetType().GetProperties()) {
            if (p.GetCustomAttribute<ColumnAttribute>()?.Name is not string col || NotExported.Contains(col)) continue;
            var v = p.GetValue(row);
            obj[col] = v switch {
                null => null,
                Enum e => Convert.ToInt64(e),
                bool b => b ? 1 : 0,
                int i => i,
                long l => l,
                double d => d,
                _ => v.ToString(),
            };
        }
        return obj;
    }

    /// <summary>
    /// The names of the files imported so far, kept in "imported.txt" next to the database.
    /// </summary>
    public static async Task<ISet<string>> GetImportedFiles() {
        var path = ImportedFilesList;
        // Blank lines are dropped; without the list file the set is empty.
        return File.Exists(path) ? (await File.ReadAllLinesAsync(path)).Where(l => l.Length > 0).ToHashSet() : [];
    }

    /// <summary>
    /// When DatabaseFile has no directory part, the path is just "imported.txt", relative to the
    /// working directory.
    /// </summary>
    private static string ImportedFilesList => Path.Combine(Path.GetDirectoryName(AppDbContext.DatabaseFile) ?? "", "imported.txt");

    // Primary key columns of the imported tables, in import order (parents before children).
    private static readonly (string Table, string[] Key)[] Tables = [
        ("wb_kg", ["kgnr"]),
        ("member", ["mgnr"]),
        ("member_telephone_number", ["mgnr", "nr"]),
        ("member_email_address", ["mgnr", "nr"]),
        ("member_history", ["histnr"]),
        ("area_commitment_contract", ["fbnr"]),
        ("area_commitment", ["fbnr", "revnr"]),
        ("delivery", ["year", "did"]),
        ("delivery_part", ["year", "did", "dpnr"]),
        ("delivery_part_mod", ["year", "did", "dpnr", "modid"]),
    ];

    // The records a person edits; their children are replaced together with them.
    private static readonly Dictionary<string, (string Parent, string[] Children)> Records = new() {
        ["member"] = ("member", ["member_telephone_number", "member_email_address"]),
        ["area_commitment_contract"] = ("area_commitment_contract", ["area_commitment"]),
        ["delivery"] = ("delivery", ["delivery_part", "delivery_part_mod"]),
    };

    /// <summary>
    /// Imports the files one after the other, each in one transaction. A record (member, contract,
    /// delivery) that was changed here since its last export and differs from the imported one is a
    /// conflict; the mode decides whether the imported one wins (see ImportMode). Deliveries are
    /// matched by their delivery note number (LsNr), because every device numbers its own; a new one
    /// gets the next free number of its year. Imported records get itime = the time of the import,
    /// so that they don't count as changed (SyncService.ChangedMembers etc.) and travel not back.
    /// </summary>
    public static async Task Import(IEnumerable<string> filenames, ImportMode mode, IEnumerable<ReadOnlyMemory<char>>? keys = null) {
        // Names of the committed files; a file that was declined is not recorded.
        var imported = new List<string>();
        var results = new List<string>();
        foreach (var filename in filenames) {
            var (meta, data) = await ReadFile(filename, keys);
            // Each file gets its own connection and transaction. A declined file leaves the loop
            // before Commit, so disposing the transaction discards its work.
            using var cnx = await AppDbContext.ConnectAsync();
            using var tx = cnx.BeginTransaction();

            // Must run before the comparisons: SelectRow looks deliveries up by (year, did), which
            // is the local pair only after this mapping.
            MapDeliveries(cnx, tx, data);
            // Per kind of record: rows that are new, rows that differ without local edits, and the
            // keys of conflicting rows.
            var counts = Records.Keys.ToDictionary(r => r, r => (New: 0, Changed: 0, Conflicts: new List<string>()));
            foreach (var (record, (parent, children)) in Records) {
                if (!data.TryGetValue(parent, out var rows)) continue;
                // The parent's name is also its name in Tables, so its primary key columns are
                // used for the lookups.
                var key = Tables.First(t => t.Table == parent).Key;
                // c is a copy of the value tuple, so the counters are written back below; the
                // Conflicts list is shared by reference.
                var c = counts[record];
                foreach (var row in rows) {
                    var local = SelectRow(cnx, tx, parent, key, row);
                    // No local row has that key, so the row counts as new. Rows equal to their
                    // local row count nowhere.
                    if (local == null) {
                        c.New++;
                    } else if (!SameValues(cnx, tx, parent, key, row, local, children, data)) {
                        // The conflict key joins the key values with "/", for example "2024/42"
                        // for year 2024 and did 42; Skipped in Write builds the same string.
                        if (IsChangedLocally(local)) c.Conflicts.Add(string.Join("/", key.Select(k => row[k])));
                        else c.Changed++;
                    }
                }
                counts[record] = c;
            }

            var conflicts = counts.Sum(c => c.Value.Conflicts.Count);
            // One summary line for each kind of record the file contains; meta supplies the
            // sending device and the export time.
            var summary = $"{Path.GetFileName(filename)} ({meta["device"]}, {meta["timestamp"]}):\n" + string.Join("\n", counts
                .Where(c => data.ContainsKey(c.Key))
                .Select(c => $"{Names[c.Key]}: {c.Value.New:N0} neu, {c.Value.Changed:N0} geändert, {c.Value.Conflicts.Count:N0} lokal geändert ({string.Join(", ", c.Value.Conflicts)})"));
            // Declined here, so nothing of this file is written or recorded.
            if (mode == ImportMode.Interactively && !Ask("Daten importieren", $"Sollen folgende Daten importiert werden?\n\n{summary}"))
                continue;
            // Conflicts are asked about in Interactively and AskForConfirmation modes. A file
            // without conflicts, or AllowOperatorErrors mode, overwrites without asking.
            var overwrite = conflicts == 0 || mode == ImportMode.AllowOperatorErrors ||
                Ask("Daten importieren", $"{conflicts:N0} Datensätze wurden lokal geändert und seit dem nicht exportiert.\nSollen die lokalen Änderungen überschrieben werden?\n\n{summary}");

            // When overwriting is declined, only the conflicting records and their children are
            // held back; the rest of the file is still written.
            var skip = overwrite ? [] : counts.SelectMany(c => c.Value.Conflicts.Select(k => (c.Key, k))).ToHashSet();
            await Write(cnx, tx, data, skip);
            tx.Commit();
            imported.Add(Path.GetFileName(filename));
            results.Add(summary);
        }

        // Names are appended one per line, the form GetImportedFiles reads.
        await File.AppendAllLinesAsync(ImportedFilesList, imported);
        // The sync (SyncService.Download) gives the context hint itself.
        if (mode == ImportMode.Interactively && results.Count > 0) {
            // Shown only in Interactively mode, and only when at least one file was committed.
            ShowInformation("Daten importieren", "Import erfolgreich!\n\n" + string.Join("\n\n", results));
            HintContextChange();
        }
    }

    /// <summary>
    /// Labels of the kinds of record for the summary; the keys match Records.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new() {
        ["member"] = "Mitglieder", ["area_commitment_contract"] = "Flächenbindungen", ["delivery"] = "Lieferungen",
    };

    /// <summary>
    /// Reads the whole zip into memory. meta.json is required; a table file that is absent leaves
    /// its table out of data, so Import and Write pass over it.
    /// </summary>
    private static async Task<(JsonObject Meta, Dictionary<string, List<JsonObject>> Data)> ReadFile(string filename, IEnumerable<ReadOnlyMemory<char>>? keys) {
        using var zip = new ZipFile(filename);
        // CheckIntegrity, given the keys, yields the key to open the zip with; an empty result
        // opens it without a password.
        var pwd = await zip.CheckIntegrity(keys ?? []);
        zip.Password = pwd.IsEmpty ? null : new string(pwd.Span);
        JsonNode? Read(string name) {
            var entry = zip.GetEntry(name);
            if (entry == null) return null;
            using var s = zip.GetInputStream(entry);
            return JsonNode.Parse(s);
        }
        var meta = Read("meta.json")?.AsObject() ?? throw new InvalidDataException($"Keine Elwig-Export-Datei: {filename}");
        var data = new Dictionary<string, List<JsonObject>>();
        // Only the tables listed in Tables are read; other entries in the zip are ignored.
        foreach (var (table, _) in Tables)
            if (Read($"{table}.json") is JsonArray a)
                data[table] = [.. a.Select(r => r!.AsObject())];
        return (meta, data);
    }

    /// <summary>
    /// Gives each imported delivery the (year, did) it has here: that of the delivery with the same
    /// LsNr, or the next free did of its year.
    /// </summary>
    private static void MapDeliveries(SqliteConnection cnx, SqliteTransaction tx, Dictionary<string, List<JsonObject>> data) {
        // Without a delivery table nothing is mapped.
        if (!data.TryGetValue("delivery", out var deliveries)) return;
        // map takes an imported (year, did) to the local did; next holds, per year, the did for
        // the following new delivery.
        var map = new Dictionary<(long, long), long>();
        var next = new Dictionary<long, long>();
        foreach (var d in deliveries) {
            var year = (long)d["year"]!;
            // A delivery with the same LsNr here lends its local did, so importing it again
            // updates it instead of adding a second row.
            using var cmd = Command(cnx, tx, "SELECT did FROM delivery WHERE lsnr = @lsnr", ("@lsnr", (string)d["lsnr"]!));
            if (cmd.ExecuteScalar() is long did) {
                map[(year, (long)d["did"]!)] = did;
            } else {
                // The highest did of a year is read once and then counted up, so the new
                // deliveries of one file don't collide. With a maximum of 41 in 2024, two new 2024
                // deliveries get 42 and 43.
                if (!next.TryGetValue(year, out var n)) {
                    using var max = Command(cnx, tx, "SELECT coalesce(max(did), 0) + 1 FROM delivery WHERE year = @year", ("@year", year));
                    n = (long)max.ExecuteScalar()!;
                }
                map[(year, (long)d["did"]!)] = n;
                next[year] = n + 1;
            }
        }
        // All three tables are rewritten with the same map, so parts and modifiers follow their
        // delivery; their year stays as imported.
        foreach (var t in new[] { "delivery", "delivery_part", "delivery_part_mod" })
            foreach (var r in data.GetValueOrDefault(t) ?? [])
                r["did"] = map[((long)r["year"]!, (long)r["did"]!)];
    }

    /// <summary>
    /// Returns the local row with the same key, with all its columns including the bookkeeping ones
    /// that IsChangedLocally reads, or null when there is none.
    /// </summary>
    private static Dictionary<string, object?>? SelectRow(SqliteConnection cnx, SqliteTransaction tx, string table, string[] key, JsonObject row) {
        using var cmd = Command(cnx, tx, $"SELECT * FROM {table} WHERE {string.Join(" AND ", key.Select(k => $"{k} = @{k}"))}",
            [.. key.Select(k => ($"@{k}", Value(row[k])))]);
        using var rd = cmd.ExecuteReader();
        if (!rd.Read()) return null;
        return Enumerable.Range(0, rd.FieldCount).ToDictionary(rd.GetName, i => rd.IsDBNull(i) ? null : rd.GetValue(i));
    }

    /// <summary>
    /// Same logic as SyncService.ChangedMembers etc.
    /// </summary>
    private static bool IsChangedLocally(Dictionary<string, object?> row) {
        // The times are Unix seconds read as long, and null when unset.
        var (m, x, i) = (row["mtime"] as long?, row["xtime"] as long?, row["itime"] as long?);
        // Changed locally means mtime is later than the last export (or, if never exported, later
        // than a fixed threshold) and later than the last import. For example, m=200, x=150, i=180
        // counts as changed, but with i=250 it does not.
        return (x == null && m > 1751328000 || m > x) && (i == null || m > i);
    }

    /// <summary>
    /// Equal when every column present in the imported parent row equals the local value under
    /// Norm, and each child table holds the same rows on both sides. Local parent columns absent
    /// from the import are not compared.
    /// </summary>
    private static bool SameValues(SqliteConnection cnx, SqliteTransaction tx, string table, string[] key, JsonObject row, Dictionary<string, object?> local, string[] children, Dictionary<string, List<JsonObject>> data) {
        if (row.Any(c => Norm(Value(c.Value)) != Norm(local.GetValueOrDefault(c.Key)))) return false;
        foreach (var child in children) {
            // Both sides are turned into normalized strings and sorted, so the order of the rows
            // does not matter.
            var imp = ImportedChildren(data, child, key, row).Select(r => Norm(r.ToDictionary(c => c.Key, c => Value(c.Value)))).Order();
            var loc = LocalChildren(cnx, tx, child, key, row).Select(r => Norm(r)).Order();
            if (!imp.SequenceEqual(loc)) return false;
        }
        return true;
    }

    /// <summary>
    /// A record's children are the rows whose parent key columns match; every child key in Tables
    /// begins with its parent's key columns.
    /// </summary>
    private static IEnumerable<JsonObject> ImportedChildren(Dictionary<string, List<JsonObject>> data, string child, string[] key, JsonObject row) =>
        (data.GetValueOrDefault(child) ?? []).Where(r => key.All(k => Norm(Value(r[k])) == Norm(Value(row[k]))));

    /// <summary>
    /// The same selection in the database, with the bookkeeping columns dropped so the rows compare
    /// with the imported ones.
    /// </summary>
    private static List<Dictionary<string, object?>> LocalChildren(SqliteConnection cnx, SqliteTransaction tx, string child, string[] key, JsonObject row) {
        using var cmd = Command(cnx, tx, $"SELECT * FROM {child} WHERE {string.Join(" AND ", key.Select(k => $"{k} = @{k}"))}",
            [.. key.Select(k => ($"@{k}", Value(row[k])))]);
        using var rd = cmd.ExecuteReader();
        var list = new List<Dictionary<string, object?>>();
        while (rd.Read())
            list.Add(Enumerable.Range(0, rd.FieldCount).Where(i => !NotExported.Contains(rd.GetName(i)))
                .ToDictionary(rd.GetName, i => rd.IsDBNull(i) ? null : rd.GetValue(i)));
        return list;
    }

    /// <summary>
    /// Text for comparisons: null becomes "", strings get "s:", and any number goes through double
    /// with "n:". So 5L and 5.0 both give "n:5", true read as 1L gives "n:1", and the string "5"
    /// stays "s:5".
    /// </summary>
    private static string Norm(object? v) => v switch {
        null => "",
        string s => "s:" + s,
        _ => "n:" + Convert.ToDouble(v).ToString("R", System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// A whole row as one string, its columns sorted by name and joined with the unit separator.
    /// </summary>
    private static string Norm(Dictionary<string, object?> row) =>
        string.Join("\u001f", row.OrderBy(c => c.Key).Select(c => $"{c.Key}={Norm(c.Value)}"));

    /// <summary>
    /// Works inside the caller's transaction: it first deletes stale children, then upserts every
    /// table from parents to children, then stamps itime. skip holds the (record, key) pairs of
    /// held-back conflicts.
    /// </summary>
    private static async Task Write(SqliteConnection cnx, SqliteTransaction tx, Dictionary<string, List<JsonObject>> data, ISet<(string, string)> skip) {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A row is skipped when the record it belongs to, as itself or as a child, is in skip; a
        // child row carries its parent's key columns, so it builds the same key string.
        bool Skipped(string table, JsonObject row) {
            // FirstOrDefault yields a pair with a null Key when no record owns the table, as with
            // wb_kg and member_history.
            var rec = Records.FirstOrDefault(r => r.Key == table || r.Value.Children.Contains(table)).Key;
            if (rec == null) return false;
            var key = Tables.First(t => t.Table == rec).Key;
            return skip.Contains((rec, string.Join("/", key.Select(k => row[k]))));
        }

        // Children of imported records that the import no longer holds are deleted.
        foreach (var (record, (parent, children)) in Records) {
            var key = Tables.First(t => t.Table == parent).Key;
            foreach (var row in (data.GetValueOrDefault(parent) ?? []).Where(r => !Skipped(parent, r))) {
                // Reversed so that delivery_part_mod rows are deleted before their delivery_part
                // rows.
                foreach (var child in children.Reverse()) {
                    var childKey = Tables.First(t => t.Table == child).Key;
                    // Kept children are identified by their full child key in Norm form, for
                    // example "n:2024/n:42/n:1" for a delivery part.
                    var keep = ImportedChildren(data, child, key, row).Select(r => string.Join("/", childKey.Select(k => Norm(Value(r[k]))))).ToHashSet();
                    foreach (var loc in LocalChildren(cnx, tx, child, key, row).Where(r => !keep.Contains(string.Join("/", childKey.Select(k => Norm(r[k])))))) {
                        using var cmd = Command(cnx, tx, $"DELETE FROM {child} WHERE {string.Join(" AND ", childKey.Select(k => $"{k} = @{k}"))}",
                            [.. childKey.Select(k => ($"@{k}", loc[k]))]);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
        }

        // Tables lists parents first, so each child row is written after its parent.
        foreach (var (table, key) in Tables) {
            foreach (var row in (data.GetValueOrDefault(table) ?? []).Where(r => !Skipped(table, r))) {
                var cols = row.Select(c => c.Key).ToList();
                // Upsert: the key columns identify the row and every other imported column
                // overwrites; columns missing from the import keep their local values. A row with
                // only key columns is inserted or left as it is.
                var update = cols.Where(c => !key.Contains(c)).Select(c => $"{c} = excluded.{c}").ToList();
                using var cmd = Command(cnx, tx,
                    $"INSERT INTO {table} ({string.Join(", ", cols)}) VALUES ({string.Join(", ", cols.Select(c => "@" + c))}) " +
                    $"ON CONFLICT ({string.Join(", ", key)}) DO " + (update.Count > 0 ? $"UPDATE SET {string.Join(", ", update)}" : "NOTHING"),
                    [.. cols.Select(c => ($"@{c}", Value(row[c])))]);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // Marked as imported with the time triggers off, so that mtime stays as the import left it.
        using (var off = Command(cnx, tx, "UPDATE client_parameter SET value = '0' WHERE param = 'ENABLE_TIME_TRIGGERS'"))
            await off.ExecuteNonQueryAsync();
        // Each written row of these tables gets the same import time, which IsChangedLocally
        // compares mtime against.
        foreach (var (table, key) in Tables.Where(t => t.Table is "member" or "area_commitment_contract" or "area_commitment" or "delivery" or "delivery_part")) {
            foreach (var row in (data.GetValueOrDefault(table) ?? []).Where(r => !Skipped(table, r))) {
                using var cmd = Command(cnx, tx, $"UPDATE {table} SET itime = @now WHERE {string.Join(" AND ", key.Select(k => $"{k} = @{k}"))}",
                    [("@now", now), .. key.Select(k => ($"@{k}", Value(row[k])))]);
                await cmd.ExecuteNonQueryAsync();
            }
        }
        // Switched back on within the same transaction, so a rollback also restores the parameter.
        using (var on = Command(cnx, tx, "UPDATE client_parameter SET value = '1' WHERE param = 'ENABLE_TIME_TRIGGERS'"))
            await on.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Turns JSON into a SQLite parameter: a missing node or null gives null, true/false give 1/0,
    /// whole numbers give long, and other numbers give double.
    /// </summary>
    private static object? Value(JsonNode? node) => node?.GetValueKind() switch {
        null or JsonValueKind.Null => null,
        JsonValueKind.String => (string)node!,
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        _ => node!.AsValue().TryGetValue<long>(out var l) ? l : (double)node!,
    };

    /// <summary>
    /// Every statement runs in the given transaction, and null parameter values are bound as
    /// DBNull.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection cnx, SqliteTransaction tx, string sql, params (string Name, object? Value)[] parameters) {
        var cmd = cnx.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (n, v) in parameters)
            cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd;
    }

    // The dialogs and the read of App live in ElwigData.App.cs.
    static partial void AskUser(string title, string text, ref bool answer);
    static partial void ShowUser(string title, string text);
    static partial void HintContextChange();

    /// <summary>
    /// answer starts as false, so false is returned unless AskUser sets it.
    /// </summary>
    private static bool Ask(string title, string text) {
        var answer = false;
        AskUser(title, text, ref answer);
        return answer;
    }

    private static void ShowInformation(string title, string text) => ShowUser(title, text);
}
