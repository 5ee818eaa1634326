/*
 * Maps the payment tables to EF Core entities: a variant keyed by year and number, per-member and
 * per-delivery-part amounts, and credit notes, each linked to its variant through the shared
 * (Year, AvNr) pair. Money is kept in long columns. PaymentMember turns them into decimals through
 * its Variant's Season, so both navigations must be loaded before NetAmount or Amount is read,
 * while Credit uses a fixed two places. PaymentVar keeps its dates as yyyy-MM-dd strings and
 * parses them on every access.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

using Elwig.Helpers;

namespace Elwig.Models.Entities;

/// <summary>
/// A payment variant of a season (Auszahlungsvariante); Data holds its billing parameters as JSON.
/// </summary>
[Table("payment_variant")]
[PrimaryKey(nameof(Year), nameof(AvNr))]
public class PaymentVar
{
    [Column("year")]
    public int Year { get; set; }
    [Column("avnr")]
    public int AvNr { get; set; }
    [Column("name")]
    public required string Name { get; set; }
    [Column("date")]
    public required string DateString { get; set; }
    /// <summary>
    /// Parsed with the exact yyyy-MM-dd pattern on each read, so a stored string of any other shape
    /// throws FormatException; the setter writes the same pattern.
    /// </summary>
    [NotMapped]
    public DateOnly Date
    {
        get => DateOnly.ParseExact(DateString, "yyyy-MM-dd");
        set => DateString = value.ToString("yyyy-MM-dd");
    }
    [Column("transfer_date")]
    public string? TransferDateString { get; set; }
    /// <summary>
    /// A null column reads as null, and setting null clears the column; otherwise the same
    /// yyyy-MM-dd rule as Date applies.
    /// </summary>
    [NotMapped]
    public DateOnly? TransferDate
    {
        get => TransferDateString is null ? null : DateOnly.ParseExact(TransferDateString, "yyyy-MM-dd");
        set => TransferDateString = value?.ToString("yyyy-MM-dd");
    }
    [Column("test_variant")]
    public bool TestVariant { get; set; }
    /// <summary>
    /// When the variant was last calculated, in Unix seconds.
    /// </summary>
    [Column("calc_time")]
    public long? CalcTimeUnix { get; set; }
    [Column("comment")]
    public string? Comment { get; set; }
    [Column("data")]
    public required string Data { get; set; }

    [ForeignKey(nameof(Year))]
    public virtual Season Season { get; private set; } = null!;
    [InverseProperty(nameof(Credit.Variant))]
    public virtual ICollection<Credit> Credits { get; private set; } = null!;
}

/// <summary>
/// A member's payment in a variant, scaled by the season's precision.
/// </summary>
[Table("payment_member")]
[PrimaryKey(nameof(Year), nameof(AvNr), nameof(MgNr))]
public class PaymentMember
{
    [Column("year")]
    public int Year { get; set; }
    [Column("avnr")]
    public int AvNr { get; set; }
    [Column("mgnr")]
    public int MgNr { get; set; }
    [Column("net_amount")]
    public long NetAmountValue { get; set; }
    [Column("amount")]
    public long AmountValue { get; set; }
    /// <summary>
    /// Navigates Variant.Season on each call; both navigations start as null!, so reading this
    /// without them loaded throws NullReferenceException.
    /// </summary>
    [NotMapped]
    public decimal NetAmount => Variant.Season.DecFromDb(NetAmountValue);
    [NotMapped]
    public decimal Amount => Variant.Season.DecFromDb(AmountValue);

    /// <summary>
    /// The composite key is listed in the order of PaymentVar's primary key, Year then AvNr.
    /// </summary>
    [ForeignKey($"{nameof(Year)}, {nameof(AvNr)}")]
    public virtual PaymentVar Variant { get; private set; } = null!;
    [ForeignKey(nameof(MgNr))]
    public virtual Member Member { get; private set; } = null!;
}

/// <summary>
/// A delivery part's payment in a variant, scaled by the season's precision.
/// </summary>
[Table("payment_delivery_part")]
[PrimaryKey(nameof(Year), nameof(DId), nameof(DPNr), nameof(AvNr))]
public class PaymentDeliveryPart
{
    [Column("year")]
    public int Year { get; set; }
    [Column("did")]
    public int DId { get; set; }
    [Column("dpnr")]
    public int DPNr { get; set; }
    [Column("avnr")]
    public int AvNr { get; set; }
    [Column("net_amount")]
    public long NetAmountValue { get; set; }
    [Column("amount")]
    public long AmountValue { get; set; }

    /// <summary>
    /// Year is shared by both foreign keys, so a delivery part can only point at a variant of its
    /// own year.
    /// </summary>
    [ForeignKey($"{nameof(Year)}, {nameof(DId)}, {nameof(DPNr)}")]
    public virtual DeliveryPart DeliveryPart { get; private set; } = null!;
    [ForeignKey($"{nameof(Year)}, {nameof(AvNr)}")]
    public virtual PaymentVar Variant { get; private set; } = null!;
}

/// <summary>
/// A credit note (Traubengutschrift) of a committed variant, numbered by TgNr within the year.
/// Amounts are stored with 2 decimal places.
/// </summary>
[Table("credit")]
[PrimaryKey(nameof(Year), nameof(TgNr))]
[Index(nameof(Year), nameof(AvNr), nameof(MgNr), IsUnique = true)]
public class Credit
{
    [Column("year")]
    public int Year { get; set; }
    [Column("tgnr")]
    public int TgNr { get; set; }
    /// <summary>
    /// AvNr and MgNr are covered by the unique index together with Year, so a member gets at most
    /// one credit note per variant even though TgNr is the key.
    /// </summary>
    [Column("avnr")]
    public int AvNr { get; set; }
    [Column("mgnr")]
    public int MgNr { get; set; }
    [Column("net_amount")]
    public long NetAmountValue { get; set; }
    [Column("prev_net_amount")]
    public long? PrevNetAmountValue { get; set; }
    [Column("vat")]
    public double Vat { get; set; }
    [Column("vat_amount")]
    public long VatAmountValue { get; set; }
    [Column("gross_amount")]
    public long GrossAmountValue { get; set; }
    [Column("modifiers")]
    public long? ModifiersValue { get; set; }
    [Column("prev_modifiers")]
    public long? PrevModifiersValue { get; set; }
    [Column("amount")]
    public long AmountValue { get; set; }
    /// <summary>
    /// Fixed at two places regardless of Season.Precision; e.g. a stored 12345 reads as 123.45.
    /// </summary>
    [NotMapped]
    public decimal Amount => AmountValue.DecFromDb(2);

    [ForeignKey($"{nameof(Year)}, {nameof(AvNr)}")]
    public virtual PaymentVar Variant { get; private set; } = null!;
    [ForeignKey(nameof(MgNr))]
    public virtual Member Member { get; private set; } = null!;
}
