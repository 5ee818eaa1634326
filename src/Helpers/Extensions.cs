using CommunityToolkit.Mvvm.ComponentModel;
using ScottPlot;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace Elwig.Helpers {
    public static partial class Extensions {

        /// <summary>
        /// Native C memcmp bound with the cdecl calling convention; its byte count is a long, so
        /// large char counts do not overflow when doubled.
        /// </summary>
        [LibraryImport("msvcrt.dll")]
        [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
        private static unsafe partial int memcmp(void* b1, void* b2, long count);

        /// <summary>
        /// Compares count chars of each array starting at the given offsets and returns memcmp's
        /// sign: zero means equal. Callers must keep offset plus count within both arrays, because
        /// the pinned pointers are not range-checked.
        /// </summary>
        public static unsafe int CompareBuffers(char[] buffer1, int offset1, char[] buffer2, int offset2, int count) {
            fixed (char* ptr1 = buffer1)
            fixed (char* ptr2 = buffer2) {
                // Each char takes two bytes, so a count of 3 compares 6 bytes.
                return memcmp(ptr1 + offset1, ptr2 + offset2, (long)count * sizeof(char));
            }
        }

        public static string? ReadUntil(this StreamReader reader, string delimiter) => ReadUntil(reader, delimiter.ToCharArray());

        public static string? ReadUntil(this StreamReader reader, char delimiter) => ReadUntil(reader, [delimiter]);

        /// <summary>
        /// Returns the text read so far, delimiter included, once its last chars match the
        /// delimiter; for example, reading "ab\r\n" with "\r\n" gives "ab\r\n". It returns null at
        /// end of stream or when 511 chars pass without a match, and those chars stay consumed.
        /// </summary>
        public static string? ReadUntil(this StreamReader reader, char[] delimiter) {
            var buf = new char[512];
            int bufSize = 0;
            // One slot of the 512-char buffer is never filled, so at most 511 chars are examined.
            while (!reader.EndOfStream && bufSize < buf.Length - 1) {
                int c = reader.Read();
                if (c == -1) return null;
                buf[bufSize++] = (char)c;

                // The delimiter cannot match until at least that many chars have been read.
                if (bufSize < delimiter.Length) continue;
                // Compares only the tail of the buffer, so a two-char delimiter is checked against
                // buf[bufSize-2..bufSize).
                if (CompareBuffers(buf, bufSize - delimiter.Length, delimiter, 0, delimiter.Length) != 0) continue;

                return new string(buf, 0, bufSize);
            }
            return null;
        }

        public static Task<string?> ReadUntilAsync(this StreamReader reader, string delimiter) => ReadUntilAsync(reader, delimiter.ToCharArray());

        public static Task<string?> ReadUntilAsync(this StreamReader reader, char delimiter) => ReadUntilAsync(reader, [delimiter]);

        /// <summary>
        /// Async twin of ReadUntil that reads one char per await. End of stream is detected when
        /// ReadAsync returns fewer than one char, instead of through EndOfStream.
        /// </summary>
        public async static Task<string?> ReadUntilAsync(this StreamReader reader, char[] delimiter) {
            var buf = new char[512];
            var bufSize = 0;
            var tmpBuf = new char[1];
            while (bufSize < buf.Length - 1) {
                if (await reader.ReadAsync(tmpBuf) != 1) return null;
                buf[bufSize++] = tmpBuf[0];

                if (bufSize < delimiter.Length) continue;
                if (CompareBuffers(buf, bufSize - delimiter.Length, delimiter, 0, delimiter.Length) != 0) continue;

                return new string(buf, 0, bufSize);
            }
            return null;
        }

        /// <summary>
        /// Copies until ReadAsync returns 0 and reports the running byte total after each write;
        /// for example, reads of 500 and 300 bytes report 500, then 800.
        /// </summary>
        public async static Task CopyToAsync(this Stream source, Stream destination, int bufferSize,
            IProgress<long>? progress = null, CancellationToken cancellationToken = default) {

            ArgumentNullException.ThrowIfNull(source);
            if (!source.CanRead) throw new ArgumentException("Has to be readable", nameof(source));
            ArgumentNullException.ThrowIfNull(destination);
            if (!destination.CanWrite) throw new ArgumentException("Has to be writable", nameof(destination));
            ArgumentOutOfRangeException.ThrowIfNegative(bufferSize);

            var buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            int bytesRead;
            // ConfigureAwait(false) lets the loop continue off the caller's context; progress
            // callbacks are routed by the IProgress implementation itself.
            while ((bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0) {
                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                totalBytesRead += bytesRead;
                progress?.Report(totalBytesRead);
            }
        }

        /// <summary>
        /// Streams a GET response into destination. A non-success status throws before any bytes
        /// are written.
        /// </summary>
        public async static Task DownloadAsync(this HttpClient client, string requestUri, Stream destination,
            IProgress<double>? progress = null, CancellationToken cancellationToken = default) {

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed instead
            // of buffered in memory and Content-Length is available up front.
            using var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var contentLength = response.Content.Headers.ContentLength;

            using var download = await response.Content.ReadAsStreamAsync(cancellationToken);

            // Without a known length no fraction can be computed, so the plain framework copy is
            // used and nothing is reported.
            if (progress is null || !contentLength.HasValue) {
                await download.CopyToAsync(destination, cancellationToken);
                return;
            }

            // Maps bytes to a fraction of Content-Length: 40960 of 81920 bytes reports 0.5.
            // Progress<long> posts to the synchronization context captured here.
            var relativeProgress = new Progress<long>(totalBytes => {
                progress.Report((double)totalBytes / contentLength.Value);
            });

            await download.CopyToAsync(destination, 81920, relativeProgress, cancellationToken);
            // Sends a final 1 after the copy completes.
            progress.Report(1);
        }

        /// <summary>
        /// Tries each password in order and returns the first one whose full archive test passes;
        /// any exception from a failed attempt is swallowed. If no password passes, including when
        /// the sequence is empty, it throws.
        /// </summary>
        public async static Task<ReadOnlyMemory<char>> FindPassword(this ICSharpCode.SharpZipLib.Zip.ZipFile zip, IEnumerable<ReadOnlyMemory<char>> passwords) {
            foreach (ReadOnlyMemory<char> pwd in passwords) {
                try {
                    await zip.CheckIntegrity(pwd);
                    return pwd;
                } catch { }
            }
            throw new ApplicationException("Kein passendes Passwort gefunden");
        }

        /// <summary>
        /// Searches for a password only when at least one entry is encrypted. Otherwise it tests
        /// the archive without a password and returns an empty memory.
        /// </summary>
        public async static Task<ReadOnlyMemory<char>> CheckIntegrity(this ICSharpCode.SharpZipLib.Zip.ZipFile zip, IEnumerable<ReadOnlyMemory<char>> passwords) {
            if (zip.Cast<ICSharpCode.SharpZipLib.Zip.ZipEntry>().Any(e => e.IsCrypted)) {
                return await zip.FindPassword(passwords);
            }

            await zip.CheckIntegrity();
            return default;
        }

        public async static Task CheckIntegrity(this ICSharpCode.SharpZipLib.Zip.ZipFile zip, ReadOnlyMemory<char> password = default) {
            // .NET 10 reads no encrypted zip entries, SharpZipLib does; TestArchive reads every entry
            // and checks its CRC.
            zip.Password = password.IsEmpty ? null : new string(password.Span);
            // TestArchive is synchronous and reads every entry, so it runs on the thread pool; a
            // false result becomes an exception.
            if (!await Task.Run(() => zip.TestArchive(true)))
                throw new InvalidDataException("Fehlerhaftes Archiv oder falsches Passwort");
        }

        /// <summary>
        /// Microsoft.Data.Sqlite runs the first statement on ExecuteReader and each later statement
        /// only when NextResult reaches it, so the empty loop is what executes the whole script.
        /// </summary>
        public async static Task ExecuteBatch(this Microsoft.Data.Sqlite.SqliteConnection cnx, string sql) {
            using var cmd = cnx.CreateCommand();
            cmd.CommandText = sql;
            using var rd = await cmd.ExecuteReaderAsync();
            do { } while (await rd.NextResultAsync());
        }

        /// <summary>
        /// Reads the named manifest resource fully as text and runs it as one batch. A missing
        /// resource throws before the connection is touched.
        /// </summary>
        public async static Task ExecuteEmbeddedScript(this Microsoft.Data.Sqlite.SqliteConnection cnx, Assembly asm, string name) {
            using var stream = asm.GetManifestResourceStream(name)
                ?? throw new FileNotFoundException("Unable to load embedded resource");
            using var reader = new StreamReader(stream);
            await cnx.ExecuteBatch(await reader.ReadToEndAsync());
        }

        public async static Task<object?> ExecuteScalar(this Microsoft.Data.Sqlite.SqliteConnection cnx, string sql) {
            using var cmd = cnx.CreateCommand();
            cmd.CommandText = sql;
            return await cmd.ExecuteScalarAsync();
        }

        /// <summary>
        /// quick_check yields the single row "ok" for a sound database, or one row per problem
        /// otherwise. The exception reports the total count but lists at most 50 rows.
        /// </summary>
        public async static Task QuickCheck(this Microsoft.Data.Sqlite.SqliteConnection cnx) {
            using var cmd = cnx.CreateCommand();
            cmd.CommandText = "PRAGMA quick_check";
            using var reader = await cmd.ExecuteReaderAsync();

            var results = new List<string>();
            while (await reader.ReadAsync()) {
                results.Add(reader.GetString(0));
            }
            if (results.Count != 1 || results[0] != "ok") {
                throw new DatabaseIntegrityException($"Integrity problems ({results.Count}):\n"
                        + string.Join("\n", results.Take(50)));
            }
        }

        public async static Task IntegrityCheck(this Microsoft.Data.Sqlite.SqliteConnection cnx) {
            using var cmd = cnx.CreateCommand();
            cmd.CommandText = "PRAGMA integrity_check";
            using var reader = await cmd.ExecuteReaderAsync();

            var results = new List<string>();
            while (await reader.ReadAsync()) {
                results.Add(reader.GetString(0));
            }
            if (results.Count != 1 || results[0] != "ok") {
                throw new DatabaseIntegrityException($"Integrity problems ({results.Count}):\n"
                        + string.Join("\n", results.Take(50)));
            }
        }

        /// <summary>
        /// Each foreign_key_check row holds the child table, the rowid, the parent table and the
        /// foreign key id. Any row at all means a violation, and up to 50 are listed.
        /// </summary>
        public async static Task ForeignKeyCheck(this Microsoft.Data.Sqlite.SqliteConnection cnx) {
            using var cmd = cnx.CreateCommand();
            cmd.CommandText = "PRAGMA foreign_key_check";
            using var reader = await cmd.ExecuteReaderAsync();

            var violations = new List<(string, long, string, long)>();
            while (await reader.ReadAsync()) {
                string table = reader.GetString(0);
                long rowId = reader.GetInt64(1);
                string parent = reader.GetString(2);
                long fkId = reader.GetInt64(3);
                violations.Add((table, rowId, parent, fkId));
            }
            if (violations.Count > 0) {
                throw new DatabaseForeignKeyViolationException($"Foreign key violations ({violations.Count}):\n"
                        + string.Join("\n", violations.Take(50).Select(v => $"{v.Item1} - {v.Item2} - {v.Item3} - {v.Item4}")));
            }
        }

        /// <summary>
        /// Puts a separator between neighbouring items, never at either end: three items give item,
        /// sep, item, sep, item, while an empty source gives nothing. The factory is called once
        /// per gap, so each separator is a fresh value.
        /// </summary>
        public static IEnumerable<T> Join<T>(this IEnumerable<T> src, Func<T> separatorFactory) {
            // Materialized first so the length is known for detecting the last item.
            var srcArr = src.ToArray();
            for (int i = 0; i < srcArr.Length; ++i) {
                yield return srcArr[i];
                if (i < srcArr.Length - 1) yield return separatorFactory();
            }
        }

        /// <summary>
        /// Places a TextBlock in the given column by a top margin of 12 units per row instead of
        /// Grid.Row, so every cell stays in the grid's first row and row 3 sits 36 units down.
        /// </summary>
        public static void AddToolTipCell(this Grid grid, string? text, int row, int col, int colspan = 1, bool bold = false, bool right = false, bool alignCenter = false, Brush? color = null) {
            var tb = new TextBlock() { Text = text };
            // right wins over alignCenter when both are set.
            tb.TextAlignment = right ? TextAlignment.Right : alignCenter ? TextAlignment.Center : TextAlignment.Left;
            tb.Margin = new Thickness(0, 12 * row, 0, 0);
            tb.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
            if (color is not null) tb.Foreground = color;
            tb.SetValue(Grid.ColumnProperty, col);
            tb.SetValue(Grid.ColumnSpanProperty, colspan);
            grid.Children.Add(tb);
        }

        /// <summary>
        /// Uses the ISO week-year, which can differ from the calendar year: 30 Dec 2024 gives
        /// (2025, 1).
        /// </summary>
        public static (int, int) GetYearAndWeek(this DateTime date)
            => (ISOWeek.GetYear(date), ISOWeek.GetWeekOfYear(date));

        /// <summary>
        /// Tertials start in August: Aug to Nov is 1, Dec to Mar is 2 and Apr to Jul is 3, and
        /// months up to July count toward the previous year. So Mar 2025 gives (2024, 2) and Aug
        /// 2025 gives (2025, 1).
        /// </summary>
        public static (int, int) GetYearAndTertial(this DateTime date)
            => (date.Month <= 7 ? date.Year - 1 : date.Year,
               (date.Month == 12 || date.Month <= 3) ? 2 : (date.Month <= 7 ? 3 : 1));
    }
}
