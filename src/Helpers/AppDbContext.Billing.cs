using Microsoft.EntityFrameworkCore;

using Elwig.Models.Dtos;

namespace Elwig.Helpers;

/// <summary>
/// The keyless rows of the payment variant summary (its class is in PaymentVariantSummaryData.cs).
/// </summary>
public partial class AppDbContext
{
    public DbSet<PaymentVariantSummaryRow> PaymentVariantSummaryRows => Set<PaymentVariantSummaryRow>();
}
