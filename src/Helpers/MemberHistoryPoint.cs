/*
 * A value-equal record of share counts: total, red, white and dormant.
 */
namespace Elwig.Helpers {
    public record struct MemberHistoryPoint(
        int Shares,
        int SharesRed,
        int SharesWhite,
        int SharesDormant
    );
}
