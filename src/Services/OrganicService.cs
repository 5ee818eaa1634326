/*
 * Looks up organic-farming certificates for a member in the public TRACES operator directory and
 * maps the JSON rows into TracesCertificate records. The fetch tries up to three queries in turn:
 * the OrganicOperatorId, then the LfbisNr with leading zeros stripped, then name plus address
 * within a postal code. It stops at the first query that returns any rows. GetTracesCertificates
 * puts a per-member cache in front of the fetch and refreshes entries after a day. Companion
 * methods build browser links for the same searches and for two other certification directories.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Web;
using Elwig.Helpers;
using Elwig.Models.Entities;

namespace Elwig.Services;

public static class OrganicService {
    public const string TRACES_API_URL = "https://webgate.ec.europa.eu/tracesnt/directory/publication/organic-operator/for/query";
    public const string TRACES_PDF_URL_PREFIX = "https://webgate.ec.europa.eu/tracesnt/directory/publication/organic-operator/digitally-signed/";

    /// <summary>
    /// Shared across threads and keyed by MgNr, holding the fetch time and the result. Entries are
    /// only overwritten, never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<int, (DateTime, TracesCertificate[])> _memberCerts = new();

    public static async Task<TracesCertificate[]> GetTracesCertificates(Member m, bool? tryNameAndAddress = null) {
        // A result fetched within the last 24 hours is reused, e.g. one fetched yesterday at 10:00
        // is served until today at 10:00. The key ignores tryNameAndAddress, so a result cached
        // under one setting is also returned for calls with the other.
        if (_memberCerts.TryGetValue(m.MgNr, out var cache)) {
            if (cache.Item1 >= DateTime.Now.AddDays(-1)) {
                return cache.Item2;
            }
        }
        // Concurrent calls for the same member can each fetch, and the last one to finish decides
        // what is stored.
        var certs = await FetchTracesCertificates(m, tryNameAndAddress);
        _memberCerts[m.MgNr] = (DateTime.Now, certs);
        return certs;
    }

    /// <summary>
    /// Member names must equal the service's activity ids after the uppercasing and "_IMPORT"
    /// rewrite done in FetchTracesCertificates, because Enum.Parse is case-sensitive.
    /// </summary>
    public enum TracesActivity {
        PREPARATION,
        EXPORT,
        IMPORT,
        STORING,
        PRODUCTION,
        DISTRIBUTION,
        DISTRIBUTION_PLACING_ON_THE_MARKET,
    }

    /// <summary>
    /// Parsed with Enum.Parse and no rewrite, so the ids sent by the service must match these names
    /// exactly.
    /// </summary>
    public enum TracesCategoryOfProduct {
        UNPROCESSED_PLANT_PRODUCTS_INCLUDING_SEEDS,
        LIVESTOCK_AND_UNPROCESSED_LIVESTOCK_PRODUCTS,
        ALGAE_AND_UNPROCESSED_AQUACULTURE_PRODUCTS,
        PROCESSED_AGRICULTURAL_PRODUCTS_INCLUDING_AQUACULTURE_FOR_USE_AS_FOOD,
        FEED,
        WINE,
        OTHER_PRODUCTS_NOT_COVERED_BY_PREVIOUS_CATEGORIES,
    }

    public enum TracesStatus {
        ISSUED,
        SUSPENDED,
        WITHDRAWN,
        EXPIRED,
    }

    public record TracesCertificate {
        public required string Id { get; init; }
        public required string AuthorityCode { get; init; }
        public required string OperatorId { get; init; }
        public required string OperatorName { get; init; }
        public required TracesActivity[] Activities { get; init; }
        public required TracesCategoryOfProduct[] CategoriesOfProduct { get; init; }
        public required DateOnly IssuedOn { get; init; }
        public required DateOnly ExpiresOn { get; init; }
        public required DateOnly LastStatusUpdateOn { get; init; }
        public required TracesStatus Status { get; init; }
        public string PdfUrl => TRACES_PDF_URL_PREFIX + Id + ".pdf";
        /// <summary>
        /// Both date bounds are inclusive and compared at midnight, so a certificate expiring today
        /// still counts as valid today.
        /// </summary>
        public bool IsValid => Status == TracesStatus.ISSUED && IssuedOn.ToDateTime(new()) <= DateTime.Today && ExpiresOn.ToDateTime(new()) >= DateTime.Today;
        /// <summary>
        /// Production must be among the activities, and either unprocessed plant products or wine
        /// among the categories.
        /// </summary>
        public bool IsValidForWineProduction =>
            IsValid
            && Activities.Contains(TracesActivity.PRODUCTION)
            && (CategoriesOfProduct.Contains(TracesCategoryOfProduct.UNPROCESSED_PLANT_PRODUCTS_INCLUDING_SEEDS) || CategoriesOfProduct.Contains(TracesCategoryOfProduct.WINE));
    }

    /// <summary>
    /// Every query is limited to Austrian operators and sorted newest-issued first before the
    /// caller's parameters are appended. The collection from ParseQueryString URL-encodes on
    /// ToString. A non-success status throws, a body of JSON null throws JsonException, and a
    /// non-array body makes AsArray throw.
    /// </summary>
    private static async Task<JsonArray> TryFetchTracesCertificates(Dictionary<string, string> query) {
        var q = HttpUtility.ParseQueryString("");
        q.Add("sort", "-issuedOn");
        q.Add("countryCode", "AT");
        foreach (var (key, value) in query) q.Add(key, value);

        using var client = Utils.GetHttpClient();
        using var res = await client.GetAsync($"{TRACES_API_URL}?{q}");
        res.EnsureSuccessStatusCode();

        var json = await res.Content.ReadAsStringAsync();
        var data = JsonNode.Parse(json)?.AsArray();
        if (data is null) throw new JsonException();
        return data;
    }

    /// <summary>
    /// If tryNameAndAddress is null, the member's IsOrganic flag decides whether the address
    /// fallback is used. The billing address is preferred when present, and a missing AtPlz yields
    /// an empty postal code string.
    /// </summary>
    public static Task<TracesCertificate[]> FetchTracesCertificates(Member m, bool? tryNameAndAddress = null) =>
        FetchTracesCertificates(
            oocId: m.OrganicOperatorId,
            lfbisNr: m.LfbisNr,
            address: (tryNameAndAddress ?? m.IsOrganic) ? m.BillingAddress is not null
                ? (m.BillingAddress.FullName, m.BillingAddress.Address, $"{m.BillingAddress.PostalDest.AtPlz?.Plz}")
                : (m.FullName, m.Address, $"{m.PostalDest.AtPlz?.Plz}") : null
        );

    /// <summary>
    /// data starts empty, so each step runs only if no identifier or search before it returned
    /// rows.
    /// </summary>
    public static async Task<TracesCertificate[]> FetchTracesCertificates(string? oocId = null, string? lfbisNr = null, (string, string, string)? address = null) {
        var searchedByName = false;
        var data = new JsonArray();

        if (data.Count == 0 && oocId is not null) {
            data = await TryFetchTracesCertificates(new() {
                { "operatorIdentifierType", "ooc_identifier" },
                { "operatorIdentifierSearchOperator", "STRICT" },
                { "operatorIdentifier", oocId },
            });
        }

        if (data.Count == 0 && lfbisNr is not null) {
            // Leading zeros are removed, e.g. "0012345" becomes "12345".
            data = await TryFetchTracesCertificates(new() {
                { "operatorIdentifierType", "comp_reg" },
                { "operatorIdentifierSearchOperator", "STRICT" },
                { "operatorIdentifier", lfbisNr.TrimStart('0') },
            });
        }

        if (data.Count == 0 && address is not null) {
            // Parenthesised parts of the name are removed before the address is appended, e.g. "A
            // (B) C" plus "D 1" gives "A  C D 1".
            var name = Regex.Replace(address.Value.Item1, @"\(.*?\)", "") + " " + address.Value.Item2;
            data = await TryFetchTracesCertificates(new() {
                { "operatorPostalCode", address.Value.Item3 },
                { "query", name.Length > 40 ? name[..name.LastIndexOf(' ', 40)] : name },
            });
            searchedByName = true;
        }

        if (data.Count == 0) return [];

        // Any missing required field throws and aborts the whole result. Missing activity or
        // category arrays become empty arrays. Timestamps are parsed with their offset and reduced
        // to a date, while expiresOn is a plain date.
        var certs = data.Select(j => new TracesCertificate {
            Id = j["reference"]?.GetValue<string>() ?? throw new Exception(),
            AuthorityCode = j["issuingBody"]?["code"]?.GetValue<string>() ?? throw new Exception(),
            OperatorId = j["operatorIdentifier"]?.GetValue<string>() ?? throw new Exception(),
            OperatorName = j["operator"]?["name"]?.GetValue<string>() ?? throw new Exception(),
            Activities = j["activities"]?.AsArray().Select(a =>
                Enum.Parse<TracesActivity>(a?["id"]?.GetValue<string>().ToUpper().Replace("_IMPORT", "IMPORT") ?? throw new Exception()))
                    .ToArray() ?? [],
            CategoriesOfProduct = j["categoriesOfProduct"]?.AsArray().Select(c =>
                Enum.Parse<TracesCategoryOfProduct>(c?["id"]?.GetValue<string>() ?? throw new Exception()))
                    .ToArray() ?? [],
            IssuedOn = DateOnly.FromDateTime(DateTime.ParseExact(
                j["issuedOn"]?.GetValue<string>() ?? throw new Exception(),
                "yyyy-MM-ddTHH:mm:ss.fffK",
                CultureInfo.InvariantCulture)),
            ExpiresOn = DateOnly.ParseExact(
                j["expiresOn"]?.GetValue<string>() ?? throw new Exception(),
                "yyyy-MM-dd"),
            LastStatusUpdateOn = DateOnly.FromDateTime(DateTime.ParseExact(
                j["lastStatusUpdateDateTime"]?.GetValue<string>() ?? throw new Exception(),
                "yyyy-MM-ddTHH:mm:ss.fffK",
                CultureInfo.InvariantCulture)),
            Status = Enum.Parse<TracesStatus>(
                j["status"]?["id"]?.GetValue<string>() ?? throw new Exception()),
        }).ToArray();

        // Bei der Suche nach Name werden auch Betriebe ausgegeben, bei welchen bloß die Adressdaten übereinstimmen.
        // Wenn nur ein Betrieb gefunden wird, der mit den Adressangaben übereinstimmt (unabhängig vom Betriebsname)
        // aber unterschiedliche Bio-Identifikationsnummern bezeichnet, dann handelt es sich um einen Fehlalarm.
        if (searchedByName && certs.Where(c => c.Status == TracesStatus.ISSUED).Select(c => c.OperatorId).ToHashSet().Count != 1)
            certs = [];

        // After a name search, the results are dropped unless exactly one distinct operator id
        // appears among the ISSUED certificates.
        return certs;
    }

    public static string? GetTracesSearchUrl(Member m, bool? tryNameAndAddress = null) =>
        GetTracesSearchUrl(
            oocId: m.OrganicOperatorId,
            lfbisNr: m.LfbisNr,
            address: (tryNameAndAddress ?? m.IsOrganic) ? m.BillingAddress is not null
                ? (m.BillingAddress.FullName, m.BillingAddress.Address, $"{m.BillingAddress.PostalDest.AtPlz?.Plz}")
                : (m.FullName, m.Address, $"{m.PostalDest.AtPlz?.Plz}") : null
        );

    public static string? GetTracesSearchUrl(string? oocId = null, string? lfbisNr = null, (string, string, string)? address = null) {
        // The browser page is derived from the API URL by swapping its last path segment. Its
        // filters go after the "#!?" fragment and are restricted to ISSUED. Only the first
        // available identifier is used, so there is no fallback chain as in the fetch.
        var TRACES_SEARCH_URL = TRACES_API_URL.Replace("/for/query", "/index");
        if (oocId is not null) {
            return $"{TRACES_SEARCH_URL}#!?countryCode=AT&operatorIdentifierType=ooc_identifier&operatorIdentifierSearchOperator=STRICT&operatorIdentifier={oocId}&states=ISSUED";
        } else if (lfbisNr is not null) {
            return $"{TRACES_SEARCH_URL}#!?countryCode=AT&operatorIdentifierType=comp_reg&operatorIdentifierSearchOperator=STRICT&operatorIdentifier={lfbisNr.TrimStart('0')}&states=ISSUED";
        } else if (address is not null) {
            // Spaces become '+' here, but the name is neither stripped of parentheses nor
            // shortened as in the API search.
            return $"{TRACES_SEARCH_URL}#!?countryCode=AT&operatorPostalCode={address?.Item3}&query={address?.Item1.Replace(' ', '+')}+{address?.Item2.Replace(' ', '+')}&states=ISSUED";
        }
        return null;
    }

    /// <summary>
    /// Links to a results page filtered to Austria and the LFBIS number without leading zeros.
    /// </summary>
    public static string GetEasyCertSearchUrl(string lfbisNr) =>
        $"https://www.easy-cert.com/htm/suchergebnis.htm" +
        $"?CountryCode=AT" +
        $"&CustomerNumber={lfbisNr.TrimStart('0')}";

    /// <summary>
    /// The country parameter is a fixed identifier, and the operator id is the LFBIS number without
    /// leading zeros.
    /// </summary>
    public static string GetBiocSearchUrl(string lfbisNr) =>
        $"https://www.bioc.info/search/producersearchresult" +
        $"?producerSearch[country]=a1e51f85-27b5-a1e3-65f7-561569884d38" +
        $"&producerSearch[operatorId]={lfbisNr.TrimStart('0')}";
}
