using Elwig.Models.Entities;
using Elwig.Models;
using Elwig.Services;
using MailKit.Net.Smtp;
using MailKit.Security;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq.Expressions;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows;
using System;

namespace Elwig.Helpers;

public static partial class Utils {

    // ---- data layer ----

    public static int CurrentYear => DateTime.Now.Year;

    /// <summary>
    /// The season of the last harvest that has begun: the harvest starts in the summer, so before
    /// July the season of the previous year is still the last one.
    /// </summary>
    public static int CurrentLastSeason => DateTime.Now.Year - (DateTime.Now.Month < 7 ? 1 : 0);

    /// <summary>
    /// Amounts are stored as integers scaled by 10^precision, e.g. 1.2345 with precision 4 is 12345.
    /// </summary>
    public static decimal DecFromDb(this long value, int precision) => value / (decimal)Math.Pow(10, precision);

    public static long DecToDb(this decimal value, int precision) => (long)Math.Round(value * (decimal)Math.Pow(10, precision), MidpointRounding.AwayFromZero);

    /// <summary>
    /// An area commitment is active in a year when that year lies between its first and last year;
    /// a missing bound is open.
    /// </summary>
    public static Expression<Func<AreaCmt, bool>> ActiveAreaCommitments(int year) =>
        c => (c.YearFrom == null || c.YearFrom <= year) && (c.YearTo == null || c.YearTo >= year);

    public static IQueryable<AreaCmt> ActiveAreaCommitments(this IQueryable<AreaCmt> query, int year) =>
        query.Where(ActiveAreaCommitments(year));

    /// <summary>
    /// Sums the best match of each keyword over the words: 3 for an equal word, 2 for a word that
    /// starts with the keyword, 1 for a word that contains it (case-insensitive). Null words are
    /// skipped.
    /// </summary>
    public static int GetSearchScore(IEnumerable<string?> words, IEnumerable<string> keywords) {
        var ws = words.Where(w => !string.IsNullOrWhiteSpace(w)).Select(w => w!.ToLower()).ToList();
        return keywords.Select(k => k.ToLower()).Sum(k => ws.Select(w =>
            w == k ? 3 : w.StartsWith(k) ? 2 : w.Contains(k) ? 1 : 0).DefaultIfEmpty(0).Max());
    }
}

public static partial class Utils {

    // --- core helpers; members that name App are in Utils.App.cs ---

    /// <summary>
    /// The season running now or, before its harvest, the one to come.
    /// </summary>
    public static int CurrentNextSeason => CurrentYear;
    /// <summary>
    /// The first season that has not begun yet.
    /// </summary>
    public static int FollowingSeason => CurrentLastSeason + 1;

    public static readonly Encoding UTF8 = new UTF8Encoding(false);
    public static readonly Encoding UTF8BOM = new UTF8Encoding(true);

    /// <summary>
    /// Digit group separator of the program's number format (narrow no-break space).
    /// </summary>
    public static readonly string GroupSeparator = "\u202F";
    /// <summary>
    /// Between a number and its unit (no-break space).
    /// </summary>
    public static readonly string UnitSeparator = "\u00A0";

    public static readonly string SpreadsheetFileFilter = "CSV-Datei (*.csv)|*.csv|OpenDocument Format Spreadsheet (*.ods)|*.ods";

    /// <summary>
    /// A search token "d.m.[yyyy]" or a range "d.m.[yyyy]-d.m.[yyyy]" where one side may be left out.
    /// </summary>
    public static readonly Regex DateFromToRegex = new(@"^(?:\d{1,2}\.\d{1,2}\.(?:\d{4})?(?:-(?:\d{1,2}\.\d{1,2}\.(?:\d{4})?)?)?|-\d{1,2}\.\d{1,2}\.(?:\d{4})?)$", RegexOptions.Compiled);

    private static readonly Regex AddressRegex = new(@"^(.*?)\s*(\d+\s*[a-zA-Z]?(?:\s*[-/]\s*\d+\s*[a-zA-Z]?)*)$", RegexOptions.Compiled);

    public static void OverrideCulture() {
        var culture = new CultureInfo("de-AT");
        culture.NumberFormat.NumberGroupSeparator = GroupSeparator;
        culture.NumberFormat.CurrencyGroupSeparator = GroupSeparator;
        culture.NumberFormat.PercentGroupSeparator = GroupSeparator;
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
        // Bindings format with the element language, which is en-US unless overridden.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
    }

    /// <summary>
    /// Runs off the UI thread without being awaited; an exception is shown with the name as title.
    /// </summary>
    public static void RunBackground(string name, Func<Task> a) {
        Task.Run(async () => {
            try {
                await a();
            } catch (Exception exc) {
                InteractionService.ShowException(name, exc);
            }
        });
    }

    /// <summary>
    /// Runs on the calling (UI) thread with the wait cursor; an exception is shown.
    /// </summary>
    public static async Task RunForeground(Func<Task> a) {
        Mouse.OverrideCursor = Cursors.Wait;
        try {
            await a();
        } catch (Exception exc) {
            InteractionService.ShowException(exc);
        } finally {
            Mouse.OverrideCursor = null;
        }
    }

    public static bool HasInternetConnectivity() {
        return NetworkInterface.GetIsNetworkAvailable();
    }

    public static HttpClient GetHttpClient(string? username = null, ReadOnlyMemory<char> password = default) {
        var client = new HttpClient() { Timeout = TimeSpan.FromMinutes(5) };
        if (username != null) {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(UTF8.GetBytes($"{username}:{password}")));
        }
        return client;
    }

    /// <summary>
    /// The update info at url is a JSON object {"version": "1.2.3", "url": "...", "size": 123}.
    /// </summary>
    public static async Task<(string Version, string Url, long Size)> GetLatestInstallerUrl(string url) {
        using var client = GetHttpClient();
        var obj = JsonNode.Parse(await client.GetStringAsync(url))!;
        return (obj["version"]!.GetValue<string>(), obj["url"]!.GetValue<string>(), obj["size"]!.GetValue<long>());
    }

    /// <summary>
    /// GET url answers a JSON array of the files on the server, each with name, url, size,
    /// timestamp (upload), modified and meta (device, zwstid).
    /// </summary>
    public static async Task<JsonArray> GetExportMetaData(string url, string username, ReadOnlyMemory<char> password) {
        using var client = GetHttpClient(username, password);
        return JsonNode.Parse(await client.GetStringAsync(url))!.AsArray();
    }

    /// <summary>
    /// POSTs the file to url as multipart/form-data: part "file" and part "meta" with the JSON
    /// {"device": machine name, "zwstid": branch}.
    /// </summary>
    public static async Task UploadExportData(string path, string url, string username, ReadOnlyMemory<char> password, string zwstId) {
        using var client = GetHttpClient(username, password);
        using var file = File.OpenRead(path);
        using var content = new MultipartFormDataContent {
            { new StringContent(new JsonObject { ["device"] = Environment.MachineName, ["zwstid"] = zwstId }.ToJsonString(), UTF8, "application/json"), "meta" },
            { new StreamContent(file), "file", Path.GetFileName(path) },
        };
        using var res = await client.PostAsync(url, content);
        res.EnsureSuccessStatusCode();
    }

    public static async Task<SmtpClient> GetSmtpClient((string Host, int Port, SecureSocketOptions Mode, string? Username, string? Password, string From) smtp) {
        var client = new SmtpClient();
        await client.ConnectAsync(smtp.Host, smtp.Port, smtp.Mode);
        if (smtp.Username != null) await client.AuthenticateAsync(smtp.Username, smtp.Password ?? "");
        return client;
    }

    public static double KmwToOe(this double kmw) {
        return Math.Round(kmw * (4.54 + 0.022 * kmw), 0);
    }

    public static double OeToKmw(double oe) {
        return Math.Round((-4.54 + Math.Sqrt(4.54 * 4.54 + 4 * 0.022 * oe)) / (2 * 0.022), 1);
    }

    /// <summary>
    /// Sugar content averaged by weight.
    /// </summary>
    public static double AggregateDeliveryPartsKmw(this IEnumerable<IDelivery> parts) {
        var weight = parts.Sum(p => (long)p.Weight);
        return weight == 0 ? 0 : Math.Round(parts.Sum(p => p.Kmw * p.Weight) / weight, 1);
    }

    public static int GetAge(DateOnly birthday) {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var age = today.Year - birthday.Year;
        return birthday.AddYears(age) > today ? age - 1 : age;
    }

    /// <summary>
    /// Date, branch and the day's running number, e.g. 20241005X007.
    /// </summary>
    public static string GenerateLsNr(DateOnly date, string zwstId, int lnr) {
        return $"{date:yyyyMMdd}{zwstId}{lnr:000}";
    }

    /// <summary>
    /// "Hauptstraße 12a" gives ("Hauptstraße", "12a"); without a trailing number the number is "".
    /// </summary>
    public static (string Street, string Number) SplitAddress(string address) {
        var m = AddressRegex.Match(address.Trim());
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value) : (address.Trim(), "");
    }

    public static string NormalizeFileName(string name) {
        var invalid = "\\/:*?\"<>|".ToCharArray();
        return new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()).Trim();
    }

    public static string GetTitle(string title, IEnumerable<string> filterNames, IEnumerable<string> filter) {
        var parts = filterNames.Concat(filter.Select(f => $"\"{f}\"")).ToList();
        return parts.Count == 0 ? $"{title} - Elwig" : $"{title} - {string.Join(", ", parts)} - Elwig";
    }

    public static void MailTo(IEnumerable<string> addresses) {
        Process.Start(new ProcessStartInfo($"mailto:{string.Join(",", addresses)}") { UseShellExecute = true });
    }

    public static void CleanupTempFiles(string dir) {
        if (!Directory.Exists(dir)) return;
        foreach (var f in Directory.GetFiles(dir)) {
            try { File.Delete(f); } catch { }
        }
    }

    /// <summary>
    /// Appends to the year's log file mails.csv in dir: one line per recipient with time, type,
    /// MgNr, name, addresses, subject and attachments ('|' between several).
    /// </summary>
    public static async Task AddSentMails(string dir, IEnumerable<(string Type, int MgNr, string Name, string[] Addresses, string Subject, string[] Attachments)> mails) {
        static string Esc(string s) => s.Contains(';') || s.Contains('"') || s.Contains('\n') ? $"\"{s.Replace("\"", "\"\"")}\"" : s;
        var now = DateTime.Now;
        var lines = mails.Select(m => string.Join(";", [$"{now:yyyy-MM-dd HH:mm:ss}", m.Type, $"{m.MgNr}", Esc(m.Name),
            Esc(string.Join("|", m.Addresses)), Esc(m.Subject), Esc(string.Join("|", m.Attachments))]));
        Directory.CreateDirectory(dir);
        await File.AppendAllLinesAsync(Path.Combine(dir, $"{now:yyyy}.csv"), lines, UTF8);
    }

    /// <summary>
    /// Writes the text of a mailing once to a file of its own in dir.
    /// </summary>
    public static async Task AddSentMailBody(string dir, string subject, string body, int count) {
        var now = DateTime.Now;
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(Path.Combine(dir, $"{now:yyyy-MM-dd_HH-mm-ss}_{NormalizeFileName(subject)}.txt"),
            $"{subject}\n{count:N0} Empfänger, {now:dd.MM.yyyy HH:mm}\n\n{body}\n", UTF8);
    }
}
