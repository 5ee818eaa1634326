using Microsoft.EntityFrameworkCore;

using Elwig.Models.Dtos;

namespace Elwig.Helpers;

/// <summary>
/// The keyless rows of the credit note and payment variant reports (their classes are in the
/// billing DTO files).
/// </summary>
public partial class AppDbContext
{
    public DbSet<CreditNoteDeliveryRowSingle> CreditNoteDeliveryRows => Set<CreditNoteDeliveryRowSingle>();
    public DbSet<CreditNoteRowSingle> CreditNoteRows => Set<CreditNoteRowSingle>();
    public DbSet<PaymentVariantSummaryRow> PaymentVariantSummaryRows => Set<PaymentVariantSummaryRow>();
}
