/*
 * Maps members and the tables around them to EF Core entities. Member is the hub: billing address,
 * telephone numbers, email addresses, share movements, deliveries, credits and announcements all
 * point back to it by MgNr. Dates are kept as "yyyy-MM-dd" strings and timestamps as Unix seconds,
 * and unmapped properties convert them. Further unmapped properties build display names and an
 * address line from the stored parts. ActiveAreaCommitments takes an AppDbContext because it
 * builds a database query instead of reading the loaded AreaCommitments.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

using Elwig.Helpers;

namespace Elwig.Models.Entities;

/// <summary>
/// A member of the cooperative, keyed by MgNr. Names are stored in parts; the computed names join
/// them in natural order (FullName) or family name first (AdministrativeName).
/// </summary>
[Table("member")]
[PrimaryKey(nameof(MgNr))]
public class Member : IAddress
{
    [Column("mgnr")]
    public int MgNr { get; set; }
    /// <summary>
    /// Holds another member's number; no navigation is mapped for it here.
    /// </summary>
    [Column("predecessor_mgnr")]
    public int? PredecessorMgNr { get; set; }

    [Column("prefix")]
    public string? Prefix { get; set; }
    [Column("given_name")]
    public string? GivenName { get; set; }
    [Column("middle_names")]
    public string? MiddleNames { get; set; }
    [Column("name")]
    public required string Name { get; set; }
    [Column("suffix")]
    public string? Suffix { get; set; }
    [Column("attn")]
    public string? ForTheAttentionOf { get; set; }
    /// <summary>
    /// When set, AdministrativeName and FullName return Name alone and ignore prefix, given name,
    /// middle names and suffix.
    /// </summary>
    [Column("juridical_pers")]
    public bool IsJuridicalPerson { get; set; }

    /// <summary>
    /// "yyyy-MM-dd", or only the year when the exact date is unknown.
    /// </summary>
    [Column("birthday")]
    public string? Birthday { get; set; }
    [Column("deceased")]
    public bool IsDeceased { get; set; }

    [Column("entry_date")]
    public string? EntryDateString { get; set; }
    [NotMapped]
    public DateOnly? EntryDate
    {
        // A null column gives null; any other text must match "yyyy-MM-dd" exactly, or ParseExact
        // throws a FormatException.
        get => EntryDateString is null ? null : DateOnly.ParseExact(EntryDateString, "yyyy-MM-dd");
        set => EntryDateString = value?.ToString("yyyy-MM-dd");
    }
    [Column("exit_date")]
    public string? ExitDateString { get; set; }
    [NotMapped]
    public DateOnly? ExitDate
    {
        // Read and written the same way as EntryDate.
        get => ExitDateString is null ? null : DateOnly.ParseExact(ExitDateString, "yyyy-MM-dd");
        set => ExitDateString = value?.ToString("yyyy-MM-dd");
    }

    [Column("business_shares")]
    public int Shares { get; set; }
    [Column("business_shares_red")]
    public int SharesRed { get; set; }
    [Column("business_shares_white")]
    public int SharesWhite { get; set; }
    [Column("business_shares_dormant")]
    public int SharesDormant { get; set; }

    [Column("accounting_nr")]
    public string? AccountingNr { get; set; }
    [Column("zwstid")]
    public string? ZwstId { get; set; }
    [Column("lfbis_nr")]
    public string? LfbisNr { get; set; }
    [Column("ustid_nr")]
    public string? UstIdNr { get; set; }
    [Column("organic_operator_id")]
    public string? OrganicOperatorId { get; set; }
    [Column("organic_authority_code")]
    public string? OrganicAuthorityCode { get; set; }
    [Column("full_delivery")]
    public bool IsFullDelivery { get; set; }
    [Column("accounting")]
    public bool IsAccounting { get; set; }
    [Column("organic")]
    public bool IsOrganic { get; set; }
    [Column("officer")]
    public bool IsOfficer { get; set; }
    [Column("active")]
    public bool IsActive { get; set; }

    [Column("iban")]
    public string? Iban { get; set; }
    [Column("bic")]
    public string? Bic { get; set; }

    /// <summary>
    /// CountryNum and PostalDestId together form the key of PostalDest, so they have to be changed
    /// as a pair.
    /// </summary>
    [Column("country")]
    public int CountryNum { get; set; }
    /// <summary>
    /// Not marked required, but the string is non-nullable and feeds a non-nullable navigation, so
    /// it must be set before saving; null! only silences the compiler.
    /// </summary>
    [Column("postal_dest")]
    public string PostalDestId { get; set; } = null!;
    [Column("address")]
    public required string Address { get; set; }

    [Column("default_kgnr")]
    public int? DefaultKgNr { get; set; }
    [Column("contact_postal")]
    public bool ContactViaPost { get; set; }
    [Column("contact_email")]
    public bool ContactViaEmail { get; set; }
    [Column("comment")]
    public string? Comment { get; set; }

    /// <summary>
    /// Marked as computed by the database, so EF Core reads it back after saving; CreatedAt
    /// converts it.
    /// </summary>
    [Column("ctime"), DatabaseGenerated(DatabaseGeneratedOption.Computed)]
    public long CTime { get; set; }
    [NotMapped]
    public DateTime CreatedAt
    {
        // Seconds since the epoch become a time in the machine's local zone.
        get => DateTimeOffset.FromUnixTimeSeconds(this.CTime).LocalDateTime;
        // An Unspecified kind is treated as local by ToUniversalTime; milliseconds are dropped by
        // ToUnixTimeSeconds.
        set => this.CTime = ((DateTimeOffset)value.ToUniversalTime()).ToUnixTimeSeconds();
    }
    [Column("mtime"), DatabaseGenerated(DatabaseGeneratedOption.Computed)]
    public long MTime { get; set; }
    [NotMapped]
    public DateTime ModifiedAt
    {
        get => DateTimeOffset.FromUnixTimeSeconds(this.MTime).LocalDateTime;
        set => this.MTime = ((DateTimeOffset)value.ToUniversalTime()).ToUnixTimeSeconds();
    }
    [Column("xtime")]
    public long? XTime { get; set; }
    [NotMapped]
    public DateTime? ExportedAt
    {
        // A null column maps to null and back; otherwise the conversion works like CreatedAt.
        get => this.XTime is null ? null : DateTimeOffset.FromUnixTimeSeconds(this.XTime.Value).LocalDateTime;
        set => this.XTime = value is null ? null : ((DateTimeOffset)value.Value.ToUniversalTime()).ToUnixTimeSeconds();
    }
    [Column("itime")]
    public long? ITime { get; set; }
    [NotMapped]
    public DateTime? ImportedAt
    {
        get => this.ITime is null ? null : DateTimeOffset.FromUnixTimeSeconds(this.ITime.Value).LocalDateTime;
        set => this.ITime = value is null ? null : ((DateTimeOffset)value.Value.ToUniversalTime()).ToUnixTimeSeconds();
    }

    /// <summary>
    /// ZwstId is nullable, so a member may have no branch and Branch is then null.
    /// </summary>
    [ForeignKey(nameof(ZwstId))]
    public virtual Branch? Branch { get; private set; }
    [ForeignKey(nameof(DefaultKgNr))]
    public virtual WbKg? DefaultWbKg { get; private set; }
    [ForeignKey($"{nameof(CountryNum)}, {nameof(PostalDestId)}")]
    public virtual PostalDest PostalDest { get; private set; } = null!;
    /// <summary>
    /// BillingAddr is keyed by MgNr alone, so there is at most one per member; null when none is
    /// stored.
    /// </summary>
    [InverseProperty(nameof(BillingAddr.Member))]
    public virtual BillingAddr? BillingAddress { get; private set; }
    [InverseProperty(nameof(MemberTelNr.Member))]
    public virtual ICollection<MemberTelNr> TelephoneNumbers { get; private set; } = null!;
    [InverseProperty(nameof(MemberEmailAddr.Member))]
    public virtual ICollection<MemberEmailAddr> EmailAddresses { get; private set; } = null!;
    [InverseProperty(nameof(AreaCmt.Member))]
    public virtual ICollection<AreaCmt> AreaCommitments { get; private set; } = null!;
    /// <summary>
    /// The same MemberHistory table is reached twice: HistoryFrom holds rows whose FromMgNr is this
    /// member, and HistoryTo those whose ToMgNr is. A movement within one member, with both numbers
    /// equal, appears in both.
    /// </summary>
    [InverseProperty(nameof(MemberHistory.FromMember))]
    public virtual ICollection<MemberHistory> HistoryFrom { get; private set; } = null!;
    [InverseProperty(nameof(MemberHistory.ToMember))]
    public virtual ICollection<MemberHistory> HistoryTo { get; private set; } = null!;
    [InverseProperty(nameof(Delivery.Member))]
    public virtual ICollection<Delivery> Deliveries { get; private set; } = null!;
    [InverseProperty(nameof(Credit.Member))]
    public virtual ICollection<Credit> Credits { get; private set; } = null!;
    [InverseProperty(nameof(DeliveryAncmt.Member))]
    public virtual ICollection<DeliveryAncmt> Announcements { get; private set; } = null!;

    /// <summary>
    /// Prefix, given name, middle names and suffix, joined by spaces with null parts left out (the
    /// SQL name_2 of the reports).
    /// </summary>
    [NotMapped]
    public string AdministrativeName2 => string.Join(" ", new[] { Prefix, GivenName, MiddleNames, Suffix }.Where(p => !string.IsNullOrEmpty(p)));
    /// <summary>
    /// Family name first, e.g. "Muster Dr. Max"; juridical persons have only their name.
    /// </summary>
    [NotMapped]
    public string AdministrativeName => IsJuridicalPerson ? Name : (Name + " " + AdministrativeName2).Trim();
    /// <summary>
    /// Natural order for address blocks, e.g. "Dr. Max Muster MSc".
    /// </summary>
    [NotMapped]
    public string FullName => IsJuridicalPerson ? Name : string.Join(" ", new[] { Prefix, GivenName, MiddleNames, Name, Suffix }.Where(p => !string.IsNullOrEmpty(p)));
    /// <summary>
    /// AdministrativeName "Muster Dr. Max" with MgNr 123 gives "Muster Dr. Max (123)".
    /// </summary>
    [NotMapped]
    public string FullAdministrativeName => $"{AdministrativeName} ({MgNr})";
    /// <summary>
    /// PostalDest.AtPlz and its Ort must be loaded (lazy loading does that).
    /// </summary>
    [NotMapped]
    public string FullAddress => $"{Address}, {PostalDest.AtPlz?.Plz} {PostalDest.AtPlz?.Ort.Name}";

    /// <summary>
    /// Returns a query, not a list: it filters the context's AreaCommitments by this MgNr and then
    /// applies the ActiveAreaCommitments extension for the year. Nothing runs until the result is
    /// enumerated, and the loaded AreaCommitments collection is not consulted.
    /// </summary>
    public IQueryable<AreaCmt> ActiveAreaCommitments(AppDbContext ctx, int year) =>
        ctx.AreaCommitments.Where(c => c.MgNr == MgNr).ActiveAreaCommitments(year);
}

/// <summary>
/// A separate billing address, at most one per member since MgNr alone is the key; it stores its
/// own FullName text instead of building one from the member's name parts.
/// </summary>
[Table("member_billing_address")]
[PrimaryKey(nameof(MgNr))]
public class BillingAddr : IAddress
{
    [Column("mgnr")]
    public int MgNr { get; set; }
    [Column("name")]
    public required string FullName { get; set; }
    [Column("country")]
    public int CountryNum { get; set; }
    [Column("postal_dest")]
    public required string PostalDestId { get; set; }
    [Column("address")]
    public required string Address { get; set; }

    [ForeignKey(nameof(MgNr))]
    public virtual Member Member { get; private set; } = null!;
    [ForeignKey($"{nameof(CountryNum)}, {nameof(PostalDestId)}")]
    public virtual PostalDest PostalDest { get; private set; } = null!;
}

/// <summary>
/// A member's telephone numbers, numbered by Nr within the member; the key (MgNr, Nr) keeps each
/// number unique per member.
/// </summary>
[Table("member_telephone_number")]
[PrimaryKey(nameof(MgNr), nameof(Nr))]
public class MemberTelNr
{
    [Column("mgnr")]
    public int MgNr { get; set; }
    [Column("nr")]
    public int Nr { get; set; }
    [Column("type")]
    public required string Type { get; set; }
    [Column("number")]
    public required string Number { get; set; }
    [Column("comment")]
    public string? Comment { get; set; }

    [ForeignKey(nameof(MgNr))]
    public virtual Member Member { get; private set; } = null!;
}

/// <summary>
/// A member's email addresses, numbered by Nr within the member like the telephone numbers.
/// </summary>
[Table("member_email_address")]
[PrimaryKey(nameof(MgNr), nameof(Nr))]
public class MemberEmailAddr
{
    [Column("mgnr")]
    public int MgNr { get; set; }
    [Column("nr")]
    public int Nr { get; set; }
    [Column("address")]
    public required string Address { get; set; }
    [Column("comment")]
    public string? Comment { get; set; }

    [ForeignKey(nameof(MgNr))]
    public virtual Member Member { get; private set; } = null!;
}

/// <summary>
/// One movement of business shares: from one member to another, into the cooperative (FromMgNr
/// null) or out of it (ToMgNr null), or within one member between share types.
/// </summary>
[Table("member_history")]
[PrimaryKey(nameof(HistNr))]
public class MemberHistory
{
    [Column("histnr")]
    public int HistNr { get; set; }
    [Column("date_notice")]
    public required string DateNoticeString { get; set; }
    [NotMapped]
    public DateOnly DateNotice
    {
        // Strict "yyyy-MM-dd" parsing; other text throws a FormatException.
        get => DateOnly.ParseExact(DateNoticeString, "yyyy-MM-dd");
        set => DateNoticeString = value.ToString("yyyy-MM-dd");
    }
    [Column("date_effective")]
    public string? DateEffectiveString { get; set; }
    [NotMapped]
    public DateOnly? DateEffective
    {
        // A null column means no effective date is recorded and gives null.
        get => DateEffectiveString is null ? null : DateOnly.ParseExact(DateEffectiveString, "yyyy-MM-dd");
        set => DateEffectiveString = value?.ToString("yyyy-MM-dd");
    }
    [Column("deduct_year")]
    public int? DeductYear { get; set; }
    /// <summary>
    /// When FromMgNr or ToMgNr is null, the matching navigation, FromMember or ToMember, is null as
    /// well.
    /// </summary>
    [Column("from_mgnr")]
    public int? FromMgNr { get; set; }
    [Column("from_type")]
    public BusinessShareType? FromType { get; set; }
    [Column("to_mgnr")]
    public int? ToMgNr { get; set; }
    [Column("to_type")]
    public BusinessShareType? ToType { get; set; }
    [Column("reason")]
    public required string Reason { get; set; }
    [Column("shares")]
    public int Shares { get; set; }
    /// <summary>
    /// Stored with 2 decimal places.
    /// </summary>
    [Column("value_per_share")]
    public long? ValuePerShareValue { get; set; }
    [NotMapped]
    public decimal? ValuePerShare
    {
        // DecFromDb(2) and DecToDb(2) convert between the stored integer and a decimal with two
        // places; a null column gives null in both directions.
        get => ValuePerShareValue is long l ? l.DecFromDb(2) : null;
        set => ValuePerShareValue = value?.DecToDb(2);
    }
    /// <summary>
    /// Lifted decimal arithmetic: a null ValuePerShare gives null, and 12.50 per share times 4
    /// shares gives 50.00.
    /// </summary>
    [NotMapped]
    public decimal? TotalValue => ValuePerShare * Shares;
    [Column("comment")]
    public string? Comment { get; set; }

    /// <summary>
    /// The member from whose point of view the entry is shown; set by the window, not stored.
    /// </summary>
    [NotMapped]
    public int? PoVMgNr { get; set; }

    /// <summary>
    /// Maps the stored reason codes to German labels; any other code is shown unchanged.
    /// </summary>
    [NotMapped]
    public string ReasonPretty => Reason switch {
        "purchase" => "Nachzeichnung",
        "prescription" => "Vorschreibung",
        "transfer" => "Überschreibung",
        "exclusion" => "Ausschluss",
        "deceased" => "Verstorben",
        "retirement" => "Ruhestand",
        _ => Reason,
    };

    [ForeignKey(nameof(FromMgNr))]
    public virtual Member? FromMember { get; private set; }
    [ForeignKey(nameof(ToMgNr))]
    public virtual Member? ToMember { get; private set; }
}
