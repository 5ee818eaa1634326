/*
 * Value-equal records: a weight per variety and optional Discr, and a modifier's count, optional
 * min and max, and sum.
 */
namespace Elwig.Helpers {
    public record struct MemberStat(
        string Variety,
        string? Discr,
        int Weight
    );

    public record struct ModifierStat(
        string ModId,
        string Name,
        int Count,
        decimal? Min,
        decimal? Max,
        decimal Sum
    );
}
