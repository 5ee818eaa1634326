/*
 * Value-equal integer records: an under-delivery weight with its difference, and named per-member
 * totals.
 */
namespace Elwig.Helpers {
    public record struct UnderDelivery(
        int Weight,
        int Diff
    );

    public record struct MemberBucket(
        string Name,
        int Area,
        int Obligation,
        int Right,
        int Delivery,
        int DeliveryStrict,
        int DeliveryTotal,
        int Payment
    );
}
