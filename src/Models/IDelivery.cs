/*
 * A delivery's integer weight together with two double-valued readings, Kmw and Oe.
 */
namespace Elwig.Models;

public interface IDelivery {

    int Weight { get; }

    double Kmw { get; }
    double Oe { get; }

}
