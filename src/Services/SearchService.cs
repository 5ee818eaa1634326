using Elwig.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Services;

/// <summary>
/// The search of the member list: what the search terms filter (with the number of members these
/// filters choose) and which terms are left as free text.
/// </summary>
public static class SearchService {
    public static async Task<(List<string> FilterNames, int Count, List<string> Filter)> SearchAll(string? searchQuery, List<string> textFilter, bool membersOnly = true) {
        using var ctx = new AppDbContext();
        var (filterNames, query, filter) = await MemberService.GetFilters(ctx, [.. textFilter]);
        return (filterNames, await query.CountAsync(), filter);
    }
}
