using Elwig.Models.Dtos;

namespace Elwig.Helpers.Export;

/// <summary>
/// The formats in which the credits of a payment variant go to the bank.
/// </summary>
public interface IBankingExporter : IExporter<Transaction> {
}
