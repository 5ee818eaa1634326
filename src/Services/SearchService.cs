using Elwig.Helpers;
using Elwig.Models.Entities;

namespace Elwig.Services;

/// <summary>
/// The search of the member list: what the search terms filter, whom they find, and which terms
/// are left as free text.
/// </summary>
public static class SearchService {
    public static async Task<(List<string> FilterNames, List<Member> Members, List<string> Filter)> SearchAll(string? searchQuery, List<string> textFilter, bool membersOnly = true) {
        using var ctx = new AppDbContext();
        var (filterNames, _, filter) = await MemberService.GetFilters(ctx, [.. textFilter]);
        return (filterNames, MemberService.Search(searchQuery, textFilter), filter);
    }
}
