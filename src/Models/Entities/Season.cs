/*
 * Maps the season settings and the master data tables (currency, modifiers, branches, varieties,
 * attributes, cultivations, quality levels) to EF Core entities. Season carries Precision and the
 * DecFromDb/DecToDb pair, which other entities call through their Season navigation, so
 * Modifier.Abs, for one, needs its Season loaded. Nullable money columns are paired with a
 * NotMapped decimal? property that converts on each access and passes null through in both
 * directions. Season's StartDate and EndDate are not stored and stay null until something sets
 * them.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

using Elwig.Helpers;

namespace Elwig.Models.Entities;

/// <summary>
/// One harvest year with its limits, penalties and VAT rates. Amounts are stored as integers
/// scaled to Precision decimal places (DecFromDb/DecToDb).
/// </summary>
[Table("season")]
[PrimaryKey(nameof(Year))]
public class Season
{
    [Column("year")]
    public int Year { get; set; }
    [Column("currency")]
    public required string CurrencyCode { get; set; }
    /// <summary>
    /// Number of decimal places behind every scaled amount of the season; changing it reinterprets
    /// stored values, e.g. 12345 reads as 123.45 at precision 2 but 12.345 at precision 3.
    /// </summary>
    [Column("precision")]
    public byte Precision { get; set; }
    [Column("max_kg_per_ha")]
    public int MaxKgPerHa { get; set; }
    [Column("vat_normal")]
    public double VatNormal { get; set; }
    [Column("vat_flatrate")]
    public double VatFlatrate { get; set; }
    [Column("min_kg_per_share")]
    public int? MinKgPerShare { get; set; }
    [Column("max_kg_per_share")]
    public int? MaxKgPerShare { get; set; }
    [Column("min_kg_per_share_red")]
    public int? MinKgPerShareRed { get; set; }
    [Column("max_kg_per_share_red")]
    public int? MaxKgPerShareRed { get; set; }
    [Column("min_kg_per_share_white")]
    public int? MinKgPerShareWhite { get; set; }
    [Column("max_kg_per_share_white")]
    public int? MaxKgPerShareWhite { get; set; }

    [Column("penalty_per_kg")]
    public long? PenaltyPerKgValue { get; set; }
    /// <summary>
    /// The long pattern yields null for a null column; assigning null writes null, and any decimal
    /// is scaled with DecToDb. The other penalty and share value wrappers below follow the same
    /// shape.
    /// </summary>
    [NotMapped]
    public decimal? PenaltyPerKg { get => PenaltyPerKgValue is long l ? DecFromDb(l) : null; set => PenaltyPerKgValue = value is decimal d ? DecToDb(d) : null; }
    /// <summary>
    /// The property name PenaltyAmoutValue matches the one of AreaCmtType.
    /// </summary>
    [Column("penalty_amount")]
    public long? PenaltyAmoutValue { get; set; }
    [NotMapped]
    public decimal? PenaltyAmount { get => PenaltyAmoutValue is long l ? DecFromDb(l) : null; set => PenaltyAmoutValue = value is decimal d ? DecToDb(d) : null; }
    [Column("penalty_none")]
    public long? PenaltyNoneValue { get; set; }
    [NotMapped]
    public decimal? PenaltyNone { get => PenaltyNoneValue is long l ? DecFromDb(l) : null; set => PenaltyNoneValue = value is decimal d ? DecToDb(d) : null; }
    [Column("penalty_per_bs_amount")]
    public long? PenaltyPerShareAmountValue { get; set; }
    [NotMapped]
    public decimal? PenaltyPerShareAmount { get => PenaltyPerShareAmountValue is long l ? DecFromDb(l) : null; set => PenaltyPerShareAmountValue = value is decimal d ? DecToDb(d) : null; }
    [Column("penalty_per_bs_none")]
    public long? PenaltyPerShareNoneValue { get; set; }
    [NotMapped]
    public decimal? PenaltyPerShareNone { get => PenaltyPerShareNoneValue is long l ? DecFromDb(l) : null; set => PenaltyPerShareNoneValue = value is decimal d ? DecToDb(d) : null; }
    [Column("bs_value")]
    public long? BusinessShareValueValue { get; set; }
    [NotMapped]
    public decimal? BusinessShareValue { get => BusinessShareValueValue is long l ? DecFromDb(l) : null; set => BusinessShareValueValue = value is decimal d ? DecToDb(d) : null; }

    [Column("calc_mode")]
    public int CalcMode { get; set; }
    [Column("billing_allow_attrs_into_lower")]
    public bool Billing_AllowAttrsIntoLower { get; set; }
    [Column("billing_avoid_underdeliveries")]
    public bool Billing_AvoidUnderDeliveries { get; set; }
    [Column("billing_honor_contracted")]
    public bool Billing_HonorContracted { get; set; }

    /// <summary>
    /// The currency is looked up by its code, which is the primary key of Currency.
    /// </summary>
    [ForeignKey(nameof(CurrencyCode))]
    public virtual Currency Currency { get; private set; } = null!;
    [InverseProperty(nameof(Modifier.Season))]
    public virtual ICollection<Modifier> Modifiers { get; private set; } = null!;
    [InverseProperty(nameof(PaymentVar.Season))]
    public virtual ICollection<PaymentVar> PaymentVariants { get; private set; } = null!;
    [InverseProperty(nameof(Delivery.Season))]
    public virtual ICollection<Delivery> Deliveries { get; private set; } = null!;

    /// <summary>
    /// The dates of the first and last delivery of the season (set by FetchSeasons with the full
    /// list); null without deliveries.
    /// </summary>
    [NotMapped]
    public DateOnly? StartDate { get; set; }
    [NotMapped]
    public DateOnly? EndDate { get; set; }

    /// <summary>
    /// Both conversions delegate to the Elwig.Helpers extensions with this season's Precision, so
    /// every wrapper that goes through a Season converts the same way.
    /// </summary>
    public decimal DecFromDb(long value) => value.DecFromDb(Precision);
    public long DecToDb(decimal value) => value.DecToDb(Precision);
}

[Table("currency")]
[PrimaryKey(nameof(Code))]
public class Currency
{
    [Column("code")]
    public required string Code { get; set; }
    [Column("symbol")]
    public string? Symbol { get; set; }
}

/// <summary>
/// A surcharge or deduction of a season: relative (Rel, a fraction) and/or absolute (Abs per kg,
/// scaled by the season's precision).
/// </summary>
[Table("modifier")]
[PrimaryKey(nameof(Year), nameof(ModId))]
public class Modifier
{
    [Column("year")]
    public int Year { get; set; }
    /// <summary>
    /// ModId is only unique within a year; the key is (Year, ModId), so the same ModId may recur in
    /// other seasons.
    /// </summary>
    [Column("modid")]
    public required string ModId { get; set; }
    [Column("ordering")]
    public int Ordering { get; set; }
    [Column("name")]
    public required string Name { get; set; }
    [Column("abs")]
    public long? AbsValue { get; set; }
    [NotMapped]
    public decimal? Abs
    {
        // Season is only touched for a non-null value, so a null Abs reads and writes without a
        // loaded Season, while any other value needs it.
        get => AbsValue is long l ? Season.DecFromDb(l) : null;
        set => AbsValue = value is decimal d ? Season.DecToDb(d) : null;
    }
    [Column("rel")]
    public double? RelValue { get; set; }
    [NotMapped]
    public decimal? Rel
    {
        // Casts between the double column and decimal; the double-to-decimal conversion rounds to
        // about fifteen significant digits, so a stored 0.1 reads back as exactly 0.1m.
        get => (decimal?)RelValue;
        set => RelValue = (double?)value;
    }
    [Column("active")]
    public bool IsActive { get; set; }
    [Column("redacted")]
    public bool IsRedacted { get; set; }

    [ForeignKey(nameof(Year))]
    public virtual Season Season { get; private set; } = null!;
}

[Table("branch")]
[PrimaryKey(nameof(ZwstId))]
public class Branch
{
    /// <summary>
    /// Branch key; DeliverySchedule.ZwstId refers to it, and the schedule filter matches branches
    /// by the first word of Name in lower case.
    /// </summary>
    [Column("zwstid")]
    public required string ZwstId { get; set; }
    [Column("name")]
    public required string Name { get; set; }
    [Column("country")]
    public int? CountryNum { get; set; }
    [Column("postal_dest")]
    public string? PostalDestId { get; set; }
    [Column("address")]
    public string? Address { get; set; }
    [Column("phone_nr")]
    public string? PhoneNr { get; set; }
    [Column("fax_nr")]
    public string? FaxNr { get; set; }
    [Column("mobile_nr")]
    public string? MobileNr { get; set; }

    /// <summary>
    /// Both parts of the composite foreign key are nullable; when either is null, the branch has no
    /// PostalDest.
    /// </summary>
    [ForeignKey($"{nameof(CountryNum)}, {nameof(PostalDestId)}")]
    public virtual PostalDest? PostalDest { get; private set; }
}

[Table("wine_variety")]
[PrimaryKey(nameof(SortId))]
public class WineVar
{
    /// <summary>
    /// Variety key; the schedule filter looks varieties up by SortId in lower case, and
    /// delivery_schedule_wine_variety links schedules through it.
    /// </summary>
    [Column("sortid")]
    public required string SortId { get; set; }
    [Column("type")]
    public required string Type { get; set; }
    [Column("name")]
    public required string Name { get; set; }
    /// <summary>
    /// The highest quality level of a variety outside Qualitätswein; null for QUW varieties.
    /// </summary>
    [Column("max_qualid")]
    public string? MaxQualId { get; set; }

    /// <summary>
    /// Exact, case-sensitive comparison with R or W; any other Type makes both IsRed and IsWhite
    /// false.
    /// </summary>
    [NotMapped]
    public bool IsRed => Type == "R";
    [NotMapped]
    public bool IsWhite => Type == "W";
    /// <summary>
    /// Derived only from MaxQualId being null, not from Type.
    /// </summary>
    [NotMapped]
    public bool IsQuw => MaxQualId == null;
}

[Table("wine_attribute")]
[PrimaryKey(nameof(AttrId))]
public class WineAttr
{
    /// <summary>
    /// Attribute key, stored on delivery schedules as AttrId; the schedule filter finds attributes
    /// by the first word of Name in lower case.
    /// </summary>
    [Column("attrid")]
    public required string AttrId { get; set; }
    [Column("name")]
    public required string Name { get; set; }
    [Column("active")]
    public bool IsActive { get; set; }
    [Column("max_kg_per_ha")]
    public int? MaxKgPerHa { get; set; }
    [Column("strict")]
    public bool IsStrict { get; set; }
    /// <summary>
    /// Where weight beyond the attribute's limit goes: 0 none, 1 the variety without attribute,
    /// 2 the attribute's own bucket.
    /// </summary>
    [Column("fill_lower")]
    public int FillLower { get; set; }
    [Column("min_qualid")]
    public string? MinQualId { get; set; }
    [Column("max_qualid")]
    public string? MaxQualId { get; set; }

    /// <summary>
    /// Both quality bounds are optional foreign keys to WineQualLevel.QualId; a null id leaves its
    /// navigation null.
    /// </summary>
    [ForeignKey(nameof(MinQualId))]
    public virtual WineQualLevel? MinQualityLevel { get; private set; }
    [ForeignKey(nameof(MaxQualId))]
    public virtual WineQualLevel? MaxQualityLevel { get; private set; }
}

[Table("wine_cultivation")]
[PrimaryKey(nameof(CultId))]
public class WineCult
{
    /// <summary>
    /// Cultivation key; both window filters find cultivations by the first word of Name in lower
    /// case, and a commitment or schedule with a null CultId has none.
    /// </summary>
    [Column("cultid")]
    public required string CultId { get; set; }
    [Column("name")]
    public required string Name { get; set; }
    [Column("description")]
    public string? Description { get; set; }
    [Column("organic")]
    public bool IsOrganic { get; set; }
}

[Table("wine_quality_level")]
[PrimaryKey(nameof(QualId))]
public class WineQualLevel
{
    /// <summary>
    /// Quality level key, referenced by WineAttr's MinQualId and MaxQualId.
    /// </summary>
    [Column("qualid")]
    public required string QualId { get; set; }
    [Column("origin_level")]
    public int OriginLevel { get; set; }
    [Column("predicate")]
    public bool IsPredicate { get; set; }
    [Column("hidden")]
    public bool IsHidden { get; set; }
    [Column("min_kmw")]
    public double? MinKmw { get; set; }
    [Column("name")]
    public required string Name { get; set; }
}
