/*
 * A value-equal triple of integer area, obligation and right figures.
 */
namespace Elwig.Helpers {
    public record struct AreaCmtBucket(
        int Area,
        int Obligation,
        int Right
    );
}
