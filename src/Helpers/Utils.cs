using System.Linq.Expressions;

using Elwig.Models.Entities;

namespace Elwig.Helpers;

public static partial class Utils {

    // ---- data layer (issue 4) ----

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
