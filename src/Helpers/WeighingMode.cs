/*
 * Three ways a weighing can be taken: gross, net or box.
 */
namespace Elwig.Helpers;

public enum WeighingMode {
    Gross, Net, Box
}
