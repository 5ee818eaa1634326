/*
 * Extension helpers for text and byte streams, HTTP downloads, zip archives, SQLite connections,
 * sequences, WPF grids and dates. The string and char ReadUntil/ReadUntilAsync overloads convert
 * their delimiter and pass it to the char[] version, which tests each new character against the
 * delimiter with CompareBuffers. DownloadAsync streams the response body through the
 * progress-reporting CopyToAsync. ExecuteEmbeddedScript loads a script from the assembly and runs
 * it through ExecuteBatch. No state is shared between methods.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.Sqlite;

namespace Elwig.Helpers;

public static class Extensions {

    // SEE https://stackoverflow.com/a/31218191
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int memcmp(void* b1, void* b2, long count);

    /// <summary>
    /// Compares count chars as raw bytes (count * 2) through the C runtime, and returns 0 only when
    /// both ranges are equal. Offsets plus count must stay inside both arrays, because no bounds
    /// check is made here. Callers in this class only test for zero.
    /// </summary>
    public static unsafe int CompareBuffers(char[] buffer1, int offset1, char[] buffer2, int offset2, int count) {
        fixed (char* b1 = buffer1, b2 = buffer2) {
            return memcmp(b1 + offset1, b2 + offset2, (long) count * sizeof(char));
        }
    }

    public static string? ReadUntil(this StreamReader reader, string delimiter)
        => ReadUntil(reader, delimiter.ToCharArray());

    public static string? ReadUntil(this StreamReader reader, char delimiter)
        => ReadUntil(reader, [delimiter]);

    // SEE https://stackoverflow.com/a/34473296
    public static string? ReadUntil(this StreamReader reader, char[] delimiter) {
        var buf = new char[512];
        int bufSize = 0;
        while (!reader.EndOfStream && bufSize < buf.Length - 1) {
            int c = reader.Read();
            if (c == -1) {
                return null;
            }
            buf[bufSize++] = (char) c;
            if (bufSize >= delimiter.Length && CompareBuffers(buf, bufSize - delimiter.Length, delimiter, 0, delimiter.Length) == 0) {
                return new string(buf, 0, bufSize);
            }
        }
        return null;
    }

    public static Task<string?> ReadUntilAsync(this StreamReader reader, string delimiter)
        => ReadUntilAsync(reader, delimiter.ToCharArray());

    public static Task<string?> ReadUntilAsync(this StreamReader reader, char delimiter)
        => ReadUntilAsync(reader, [delimiter]);

    // SEE https://stackoverflow.com/a/34473296
    public static async Task<string?> ReadUntilAsync(this StreamReader reader, char[] delimiter) {
        var buf = new char[512];
        int bufSize = 0;
        char[] tmpBuf = new char[1];
        while (!reader.EndOfStream && bufSize < buf.Length - 1) {
            if (await reader.ReadAsync(tmpBuf, 0, 1) != 1) {
                return null;
            }
            buf[bufSize++] = tmpBuf[0];
            if (bufSize >= delimiter.Length && CompareBuffers(buf, bufSize - delimiter.Length, delimiter, 0, delimiter.Length) == 0) {
                return new string(buf, 0, bufSize);
            }
        }
        return null;
    }

    // SEE https://stackoverflow.com/a/30796689
    public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, IProgress<long>? progress = null, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanRead) throw new ArgumentException("Has to be readable", nameof(source));
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite) throw new ArgumentException("Has to be writable", nameof(destination));
        ArgumentOutOfRangeException.ThrowIfNegative(bufferSize);

        var buffer = new byte[bufferSize];
        long totalBytesRead = 0;
        int bytesRead;
        while ((bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0) {
            await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
            totalBytesRead += bytesRead;
            progress?.Report(totalBytesRead);
        }
    }

    // SEE https://github.com/dotnet/runtime/issues/96393#issuecomment-2038785139
    public static async Task DownloadAsync(this HttpClient client, string requestUri, Stream destination, IProgress<double>? progress = null, CancellationToken cancellationToken = default) {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed while
        // copying instead of being buffered first, and progress follows the real transfer.
        using var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var contentLength = response.Content.Headers.ContentLength;
        using var download = await response.Content.ReadAsStreamAsync(cancellationToken);

        // Without a progress sink or a Content-Length, the body is copied with no reports at all,
        // not even the final 1.0.
        if (progress is null || !contentLength.HasValue) {
            await download.CopyToAsync(destination, cancellationToken);
            return;
        }

        // Converts byte counts into a fraction of the announced length, so 40960 of 163840 bytes
        // is reported as 0.25.
        var progressWrapper = new Progress<long>(totalBytes => progress.Report((double) totalBytes / contentLength.Value));
        await download.CopyToAsync(destination, 81920, progressWrapper, cancellationToken);
        progress.Report(1.0);
    }

    /// <summary>
    /// Decompresses every entry in full and compares its computed CRC-32 with the value stored in
    /// the archive. It throws on the first mismatch.
    /// </summary>
    public static async Task CheckIntegrity(this ZipArchive zip) {
        var crc = new Crc32();
        foreach (var entry in zip.Entries) {
            // The single hasher is reused for every entry, so it must be reset or the previous
            // entry's bytes would leak into this hash.
            crc.Reset();
            using var stream = entry.Open();
            await crc.AppendAsync(stream);
            if (crc.GetCurrentHashAsUInt32() != entry.Crc32) {
                throw new InvalidDataException($"CRC-32 mismatch in '{entry.FullName}'");
            }
        }
    }

    // SEE https://github.com/dotnet/efcore/issues/17135
    public static async Task ExecuteBatch(this SqliteConnection cnx, string sql) {
        using var cmd = cnx.CreateCommand();
        cmd.CommandText = sql;
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.NextResultAsync()) { }
    }

    public static async Task ExecuteEmbeddedScript(this SqliteConnection cnx, Assembly asm, string name) {
        // A missing resource name yields null, which is turned into an exception here. The whole
        // script is read into memory and run as one batch.
        using var stream = asm.GetManifestResourceStream(name) ?? throw new FileNotFoundException("Unable to load embedded resource");
        using var reader = new StreamReader(stream);
        await cnx.ExecuteBatch(await reader.ReadToEndAsync());
    }

    // SEE https://github.com/dotnet/efcore/issues/17135
    public static async Task<object?> ExecuteScalar(this SqliteConnection cnx, string sql) {
        using var cmd = cnx.CreateCommand();
        cmd.CommandText = sql;
        return await cmd.ExecuteScalarAsync();
    }

    // SEE https://github.com/dotnet/efcore/issues/17135
    // SEE http://www.sqlite.org/pragma.html#pragma_quick_check
    public static async Task QuickCheck(this SqliteConnection cnx) {
        using var cmd = cnx.CreateCommand();
        cmd.CommandText = "PRAGMA quick_check";
        using var reader = await cmd.ExecuteReaderAsync();
        var errors = new List<string>();
        while (await reader.ReadAsync()) {
            errors.Add(reader.GetString(0));
        }
        // SQLite reports a clean database as exactly one row reading "ok", and otherwise as one
        // row per problem. The message gives the full count but lists at most 50 problems.
        if (errors.Count != 1 || errors[0] != "ok") {
            throw new FileFormatException($"Integrity problems ({errors.Count}):\n" + string.Join("\n", errors.Take(50)));
        }
    }

    // SEE https://github.com/dotnet/efcore/issues/17135
    // SEE http://www.sqlite.org/pragma.html#pragma_integrity_check
    public static async Task IntegrityCheck(this SqliteConnection cnx) {
        using var cmd = cnx.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check";
        using var reader = await cmd.ExecuteReaderAsync();
        var errors = new List<string>();
        while (await reader.ReadAsync()) {
            errors.Add(reader.GetString(0));
        }
        if (errors.Count != 1 || errors[0] != "ok") {
            throw new FileFormatException($"Integrity problems ({errors.Count}):\n" + string.Join("\n", errors.Take(50)));
        }
    }

    // SEE https://github.com/dotnet/efcore/issues/17135
    // SEE http://www.sqlite.org/pragma.html#pragma_foreign_key_check
    public static async Task ForeignKeyCheck(this SqliteConnection cnx) {
        using var cmd = cnx.CreateCommand();
        cmd.CommandText = "PRAGMA foreign_key_check";
        using var reader = await cmd.ExecuteReaderAsync();
        var errors = new List<(string, long, string, long)>();
        while (await reader.ReadAsync()) {
            string table = reader.GetString(0);
            long rowId = reader.GetInt64(1);
            string parent = reader.GetString(2);
            long fkcId = reader.GetInt64(3);
            errors.Add((table, rowId, parent, fkcId));
        }
        if (errors.Count > 0) {
            throw new InvalidDataException($"Foreign key violations ({errors.Count}):\n" + string.Join("\n", errors.Take(50).Select(v => $"{v.Item1} - {v.Item2} - {v.Item3} - {v.Item4}")));
        }
    }

    /// <summary>
    /// Yields the items with a freshly created separator between each neighbouring pair, so [a, b,
    /// c] becomes a, s1, b, s2, c. Empty or single-item input yields no separator. The source is
    /// buffered on first enumeration to know which item is last.
    /// </summary>
    public static IEnumerable<T> Join<T>(this IEnumerable<T> src, Func<T> separatorFactory) {
        var srcArr = src.ToArray();
        for (int i = 0; i < srcArr.Length; i++) {
            yield return srcArr[i];
            if (i < srcArr.Length - 1) {
                yield return separatorFactory();
            }
        }
    }

    /// <summary>
    /// Every cell stays in grid row 0. The row argument instead sets a 12-unit top margin per row,
    /// so row 3 is pushed down by 36.
    /// </summary>
    public static void AddToolTipCell(this Grid grid, string text, int row, int col, int colSpan = 1, bool bold = false, bool alignRight = false, bool alignCenter = false, Brush? color = null) {
        var text2 = new TextBlock() {
            Text = text,
            TextAlignment = alignRight ? TextAlignment.Right : (alignCenter ? TextAlignment.Center : TextAlignment.Left),
            Margin = new Thickness(0, 12 * row, 0, 0),
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        };
        // Without a colour, the block keeps its inherited foreground.
        if (color is not null) {
            text2.Foreground = color;
        }
        text2.SetValue(Grid.ColumnProperty, col);
        text2.SetValue(Grid.ColumnSpanProperty, colSpan);
        grid.Children.Add(text2);
    }

    /// <summary>
    /// Uses the ISO-8601 year, which can differ from the calendar year: a late-December day can
    /// fall into week 1 of the next year.
    /// </summary>
    public static (int, int) GetYearAndWeek(this DateTime date)
        => (ISOWeek.GetYear(date), ISOWeek.GetWeekOfYear(date));

    // SEE https://www.llv.li/deutsch/amtsstelle-llv/statistische-begriffe
    public static (int, int) GetYearAndTertial(this DateTime date) {
        // The year starts in August and is labelled by the calendar year in which it begins. For
        // example, February of Y+1 belongs to year Y.
        int year = date.Month <= 7 ? date.Year - 1 : date.Year;
        // Tertial 1 covers August to November, 2 covers December to March and 3 covers April to
        // July. So December of Y gives (Y, 2), and May of Y+1 gives (Y, 3).
        int tertial = date.Month is 12 or (<= 3) ? 2 : (date.Month <= 7 ? 3 : 1);
        return (year, tertial);
    }
}
