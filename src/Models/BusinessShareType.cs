/*
 * Business share kinds with explicit numeric codes; Dormant is 9, leaving 4 to 8 unassigned.
 */
namespace Elwig.Models;

public enum BusinessShareType {
    Normal = 1, Red = 2, White = 3, Dormant = 9
}
