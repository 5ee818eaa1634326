using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text;

namespace Elwig.Helpers.Export;

/// <summary>
/// Whole-database dumps (SQL text, optionally in a zip, optionally password-encrypted with AES-256)
/// and the replacement of the database from such a dump or from an SQLite file.
/// </summary>
public static class Database {

    /// <summary>
    /// The dump is written to filename.tmp first and moved into place when complete, so a broken
    /// export never leaves a half-written file under the final name.
    /// </summary>
    public static async Task ExportSql(string filename, bool zip = true, ReadOnlyMemory<char> key = default) {
        var tmp = filename + ".tmp";
        try {
            using (var cnx = await AppDbContext.ConnectAsync())
            using (var file = new FileStream(tmp, FileMode.Create)) {
                if (zip) {
                    using var zipStream = new ZipOutputStream(file);
                    if (!key.IsEmpty) zipStream.Password = new string(key.Span);
                    var name = Path.GetFileName(filename);
                    var entry = new ZipEntry(name.EndsWith(".zip") ? name[..^4] : name + ".sql") { DateTime = DateTime.Now };
                    if (!key.IsEmpty) entry.AESKeySize = 256;
                    zipStream.PutNextEntry(entry);
                    await WriteSql(cnx, zipStream);
                    zipStream.CloseEntry();
                } else {
                    await WriteSql(cnx, file);
                }
            }
            File.Move(tmp, filename, true);
        } finally {
            File.Delete(tmp);
        }
    }

    private static async Task WriteSql(SqliteConnection cnx, Stream stream) {
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true);
        var version = await cnx.ExecuteScalar("PRAGMA user_version");
        await writer.WriteLineAsync($"-- Elwig database dump, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        await writer.WriteLineAsync("PRAGMA foreign_keys = OFF;");
        await writer.WriteLineAsync($"PRAGMA user_version = {version};");
        await writer.WriteLineAsync("BEGIN;");

        var schema = new List<(string Type, string Name, string Sql)>();
        using (var cmd = cnx.CreateCommand()) {
            cmd.CommandText = "SELECT type, name, sql FROM sqlite_schema WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%' ORDER BY rowid";
            using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync())
                schema.Add((rd.GetString(0), rd.GetString(1), rd.GetString(2)));
        }

        // Tables with their rows first; indices, views and triggers after, so that no trigger fires
        // while the rows are inserted on import.
        foreach (var (_, name, sql) in schema.Where(s => s.Type == "table")) {
            await writer.WriteLineAsync($"{sql};");
            using var cmd = cnx.CreateCommand();
            cmd.CommandText = $"SELECT * FROM \"{name}\"";
            using var rd = await cmd.ExecuteReaderAsync();
            var values = new string[rd.FieldCount];
            while (await rd.ReadAsync()) {
                for (int i = 0; i < values.Length; i++)
                    values[i] = FormatValue(rd.GetValue(i));
                await writer.WriteLineAsync($"INSERT INTO \"{name}\" VALUES ({string.Join(",", values)});");
            }
        }
        foreach (var (_, _, sql) in schema.Where(s => s.Type != "table"))
            await writer.WriteLineAsync($"{sql};");

        await writer.WriteLineAsync("COMMIT;");
        await writer.WriteLineAsync("PRAGMA foreign_keys = ON;");
    }

    private static string FormatValue(object value) => value switch {
        DBNull => "NULL",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        byte[] b => $"X'{Convert.ToHexString(b)}'",
        _ => $"'{value.ToString()!.Replace("'", "''")}'",
    };

    /// <summary>
    /// Replaces the database with the content of a .sqlite3, .sqlite3.zip, .sql or .sql.zip file.
    /// An encrypted zip is opened with the first of the keys that fits; without a fitting key
    /// nothing is replaced. The new database is built and checked in a file of its own before it
    /// takes the place of the old one.
    /// </summary>
    public static async Task Import(string filename, IEnumerable<ReadOnlyMemory<char>>? keys = null) {
        var dbFile = AppDbContext.DatabaseFile;
        var newFile = dbFile + ".new";
        File.Delete(newFile);
        try {
            if (filename.EndsWith(".zip")) {
                using var zip = new ZipFile(filename);
                var pwd = await zip.CheckIntegrity(keys ?? []);
                zip.Password = pwd.IsEmpty ? null : new string(pwd.Span);
                var entry = zip.Cast<ZipEntry>().Single(e => e.IsFile);
                using var src = zip.GetInputStream(entry);
                if (entry.Name.EndsWith(".sql")) {
                    using var reader = new StreamReader(src);
                    await CreateFromSql(newFile, await reader.ReadToEndAsync());
                } else {
                    using (var dst = new FileStream(newFile, FileMode.Create))
                        await src.CopyToAsync(dst);
                }
            } else if (filename.EndsWith(".sql")) {
                await CreateFromSql(newFile, await File.ReadAllTextAsync(filename));
            } else {
                File.Copy(filename, newFile);
            }

            using (var cnx = new SqliteConnection($"Data Source={newFile};Mode=ReadWrite;Pooling=false")) {
                await cnx.OpenAsync();
                await cnx.IntegrityCheck();
                await cnx.ForeignKeyCheck();
            }

            SqliteConnection.ClearAllPools();
            File.Move(newFile, dbFile, true);
            File.Delete(dbFile + "-wal");
            File.Delete(dbFile + "-shm");
        } finally {
            File.Delete(newFile);
        }
    }

    private static async Task CreateFromSql(string filename, string sql) {
        using var cnx = new SqliteConnection($"Data Source={filename};Mode=ReadWriteCreate;Pooling=false");
        await cnx.OpenAsync();
        await cnx.ExecuteBatch(sql);
    }
}
