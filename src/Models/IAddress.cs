/*
 * Anything that provides a full name, an address line and a postal destination.
 */
using Elwig.Models.Entities;

namespace Elwig.Models;

public interface IAddress {

    string FullName { get; }
    string Address { get; }
    PostalDest PostalDest { get; }

}
