/*
 * A mutable value record holds one bucket's area together with its delivery obligation and
 * delivery right.
 */
namespace Elwig.Helpers;

public record struct AreaComBucket(int Area, int Obligation, int Right)
{
	public int Area { get; set; } = Area;
	public int Obligation { get; set; } = Obligation;
	public int Right { get; set; } = Right;
}
