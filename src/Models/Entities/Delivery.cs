/*
 * Maps the delivery tables to EF Core entities. A Delivery owns its DeliveryParts, each part owns
 * bucket rows and modifier links, and a DeliverySchedule collects the DeliveryAncmt rows announced
 * for it. Dates are stored as "yyyy-MM-dd" strings, times as "HH:mm:ss" strings and timestamps as
 * Unix seconds, and unmapped properties convert them on every get and set without caching.
 * Composite keys chain downward: (Year, DId) for a delivery, plus DPNr for a part, plus BktNr or
 * ModId below that, and (Year, DsNr) for a schedule. The SearchScore methods gather text fields
 * from an entity and its loaded relations and hand them to Utils.GetSearchScore.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

using Elwig.Helpers;

namespace Elwig.Models.Entities;

/// <summary>
/// A delivery of one member at one branch, numbered by DId within the year; its delivery note
/// number LsNr is unique.
/// </summary>
[Table("delivery")]
[PrimaryKey(nameof(Year), nameof(DId))]
[Index(nameof(LsNr), IsUnique = true)]
public class Delivery
{
    /// <summary>
    /// Year and DId together form the key, and every part, bucket and modifier link carries the
    /// same pair at the start of its own key, so the pair has to stay in step across all of them.
    /// </summary>
    [Column("year")]
    public int Year { get; set; }
    [Column("did")]
    public int DId { get; set; }

    [Column("date")]
    public required string DateString { get; set; }
    [NotMapped]
    public DateOnly Date
    {
        // ParseExact throws a FormatException unless the stored text matches "yyyy-MM-dd" exactly,
        // so a month or day without its leading zero is rejected.
        get => DateOnly.ParseExact(DateString, "yyyy-MM-dd");
        // The setter writes the same pattern the getter expects, so a value set here reads back
        // unchanged.
        set => DateString = value.ToString("yyyy-MM-dd");
    }
    [Column("time")]
    public string? TimeString { get; set; }
    [NotMapped]
    public TimeOnly? Time
    {
        // A null column gives null. TimeOnly.Parse accepts more forms than the setter writes, so
        // "08:15" is read as well as "08:15:00".
        get => TimeString is null ? null : TimeOnly.Parse(TimeString);
        // Seconds are kept and fractions dropped, so 08:15:30.7 is stored as "08:15:30"; null
        // clears the column.
        set => TimeString = value?.ToString("HH:mm:ss");
    }

    [Column("zwstid")]
    public required string ZwstId { get; set; }
    /// <summary>
    /// Running number per date and branch.
    /// </summary>
    [Column("lnr")]
    public int LNr { get; set; }
    /// <summary>
    /// The unique index is on LsNr alone, so no two deliveries may share a delivery note number,
    /// even in different years.
    /// </summary>
    [Column("lsnr")]
    public required string LsNr { get; set; }
    [Column("mgnr")]
    public int MgNr { get; set; }
    [Column("comment")]
    public string? Comment { get; set; }

    /// <summary>
    /// Marked as computed by the database, so EF Core reads the value back after saving; CreatedAt
    /// only converts it to and from a DateTime.
    /// </summary>
    [Column("ctime"), DatabaseGenerated(DatabaseGeneratedOption.Computed)]
    public long CTime { get; set; }
    [NotMapped]
    public DateTime CreatedAt
    {
        // Unix seconds become a time in the machine's local zone; CTime 3600 is one hour after the
        // epoch in UTC, shown shifted by the local offset.
        get => DateTimeOffset.FromUnixTimeSeconds(this.CTime).LocalDateTime;
        // ToUniversalTime treats a DateTime of Unspecified kind as local, the cast then yields an
        // offset of zero, and ToUnixTimeSeconds drops any milliseconds.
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
        // A null column maps to a null ExportedAt and back; otherwise the conversion works like
        // CreatedAt.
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
    /// The navigation setters are private, so only EF Core fills them; code changes a relationship
    /// through the key columns Year, MgNr and ZwstId.
    /// </summary>
    [ForeignKey(nameof(Year))]
    public virtual Season Season { get; private set; } = null!;
    [ForeignKey(nameof(MgNr))]
    public virtual Member Member { get; private set; } = null!;
    [ForeignKey(nameof(ZwstId))]
    public virtual Branch Branch { get; private set; } = null!;
    /// <summary>
    /// The initializer only silences the nullable warning; the collection itself comes from EF
    /// Core.
    /// </summary>
    [InverseProperty(nameof(DeliveryPart.Delivery))]
    public virtual ICollection<DeliveryPart> Parts { get; private set; } = null!;

    /// <summary>
    /// The parts that match the current filter of a window; all parts until one sets it.
    /// </summary>
    [NotMapped]
    public IEnumerable<DeliveryPart> FilteredParts { get => _filteredParts ?? Parts; set => _filteredParts = value; }
    /// <summary>
    /// Backing field for FilteredParts; setting it to null brings back the fallback to all Parts.
    /// </summary>
    private IEnumerable<DeliveryPart>? _filteredParts;

    /// <summary>
    /// Member and Parts are dereferenced, so both must be loaded; Comment and the part comments may
    /// be null and are passed on as they are.
    /// </summary>
    public int SearchScore(IEnumerable<string> keywords) => Utils.GetSearchScore([
        LsNr, Member.Name, Member.GivenName, Comment, .. Parts.Select(p => p.Comment),
    ], keywords);
}

/// <summary>
/// One part of a delivery: one variety weighed with one sugar reading.
/// </summary>
[Table("delivery_part")]
[PrimaryKey(nameof(Year), nameof(DId), nameof(DPNr))]
public class DeliveryPart : IDelivery
{
    /// <summary>
    /// Year and DId must name an existing Delivery through the foreign key below; DPNr numbers the
    /// parts within that delivery.
    /// </summary>
    [Column("year")]
    public int Year { get; set; }
    [Column("did")]
    public int DId { get; set; }
    [Column("dpnr")]
    public int DPNr { get; set; }

    [Column("sortid")]
    public required string SortId { get; set; }
    [Column("attrid")]
    public string? AttrId { get; set; }
    [Column("cultid")]
    public string? CultId { get; set; }
    [Column("weight")]
    public int Weight { get; set; }
    [Column("kmw")]
    public double Kmw { get; set; }
    /// <summary>
    /// °Oe from °KMW, rounded like the SQL of the reports: round(kmw * (4.54 + 0.022 * kmw)).
    /// </summary>
    [NotMapped]
    public double Oe => Math.Round(Kmw * (4.54 + 0.022 * Kmw));
    [Column("qualid")]
    public required string QualId { get; set; }
    [Column("hkid")]
    public required string HkId { get; set; }
    [Column("kgnr")]
    public int? KgNr { get; set; }
    /// <summary>
    /// Rd is keyed by the pair (KgNr, RdNr), so a RdNr set without a KgNr resolves to no vineyard
    /// site.
    /// </summary>
    [Column("rdnr")]
    public int? RdNr { get; set; }

    [Column("net_weight")]
    public bool IsNetWeight { get; set; }
    [Column("manual_weighing")]
    public bool IsManualWeighing { get; set; }
    [Column("hand_picked")]
    public bool? IsHandPicked { get; set; }
    [Column("contracted")]
    public bool? IsContracted { get; set; }
    [Column("unloading")]
    public string? Unloading { get; set; }
    [Column("temperature")]
    public double? Temperature { get; set; }
    [Column("acid")]
    public double? Acid { get; set; }
    [Column("scale_id")]
    public string? ScaleTerminalId { get; set; }
    [Column("weighing_data")]
    public string? WeighingData { get; set; }
    [Column("weighing_reason")]
    public string? WeighingReason { get; set; }
    [Column("comment")]
    public string? Comment { get; set; }

    /// <summary>
    /// Computed in the database like Delivery.CTime; the conversions below work in the same way.
    /// </summary>
    [Column("ctime"), DatabaseGenerated(DatabaseGeneratedOption.Computed)]
    public long CTime { get; set; }
    [NotMapped]
    public DateTime CreatedAt
    {
        get => DateTimeOffset.FromUnixTimeSeconds(this.CTime).LocalDateTime;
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
    /// <summary>
    /// Unlike Delivery, the part exposes XTime and ITime only as raw Unix seconds.
    /// </summary>
    [Column("xtime")]
    public long? XTime { get; set; }
    [Column("itime")]
    public long? ITime { get; set; }

    /// <summary>
    /// The composite key (Year, DId) links the part to its delivery, using the same columns that
    /// begin the part's own primary key.
    /// </summary>
    [ForeignKey($"{nameof(Year)}, {nameof(DId)}")]
    public virtual Delivery Delivery { get; private set; } = null!;
    [ForeignKey(nameof(SortId))]
    public virtual WineVar Variety { get; private set; } = null!;
    [ForeignKey(nameof(AttrId))]
    public virtual WineAttr? Attribute { get; private set; }
    [ForeignKey(nameof(CultId))]
    public virtual WineCult? Cultivation { get; private set; }
    [ForeignKey(nameof(QualId))]
    public virtual WineQualLevel Quality { get; private set; } = null!;
    [ForeignKey(nameof(HkId))]
    public virtual WineOrigin Origin { get; private set; } = null!;
    [ForeignKey(nameof(KgNr))]
    public virtual WbKg? Kg { get; private set; }
    [ForeignKey($"{nameof(KgNr)}, {nameof(RdNr)}")]
    public virtual WbRd? Rd { get; private set; }
    [InverseProperty(nameof(DeliveryPartBucket.Part))]
    public virtual ICollection<DeliveryPartBucket> Buckets { get; private set; } = null!;
    [InverseProperty(nameof(DeliveryPartModifier.Part))]
    public virtual ICollection<DeliveryPartModifier> PartModifiers { get; private set; } = null!;

    /// <summary>
    /// Each read runs the projection again. Every link's Modifier must be loaded, and the result is
    /// sorted by Ordering ascending, with equal orderings kept in link order because OrderBy is
    /// stable.
    /// </summary>
    [NotMapped]
    public IEnumerable<Modifier> Modifiers => PartModifiers.Select(m => m.Modifier).OrderBy(m => m.Ordering);
}

/// <summary>
/// The share of a part's weight that falls into one bucket; Discr "_" is the unbound rest.
/// </summary>
[Table("delivery_part_bucket")]
[PrimaryKey(nameof(Year), nameof(DId), nameof(DPNr), nameof(BktNr))]
public class DeliveryPartBucket
{
    [Column("year")]
    public int Year { get; set; }
    [Column("did")]
    public int DId { get; set; }
    [Column("dpnr")]
    public int DPNr { get; set; }
    /// <summary>
    /// BktNr numbers the buckets of one part; with the part's key it forms the primary key, so each
    /// number occurs once per part.
    /// </summary>
    [Column("bktnr")]
    public int BktNr { get; set; }
    [Column("discr")]
    public required string Discr { get; set; }
    [Column("value")]
    public int Value { get; set; }

    [ForeignKey($"{nameof(Year)}, {nameof(DId)}, {nameof(DPNr)}")]
    public virtual DeliveryPart Part { get; private set; } = null!;
}

/// <summary>
/// Links a delivery part to a modifier; the key (Year, DId, DPNr, ModId) allows each modifier at
/// most once per part.
/// </summary>
[Table("delivery_part_mod")]
[PrimaryKey(nameof(Year), nameof(DId), nameof(DPNr), nameof(ModId))]
public class DeliveryPartModifier
{
    [Column("year")]
    public int Year { get; set; }
    [Column("did")]
    public int DId { get; set; }
    [Column("dpnr")]
    public int DPNr { get; set; }
    [Column("modid")]
    public required string ModId { get; set; }

    [ForeignKey($"{nameof(Year)}, {nameof(DId)}, {nameof(DPNr)}")]
    public virtual DeliveryPart Part { get; private set; } = null!;
    /// <summary>
    /// The modifier is found by (Year, ModId), so a part can only use modifiers of its own year.
    /// </summary>
    [ForeignKey($"{nameof(Year)}, {nameof(ModId)}")]
    public virtual Modifier Modifier { get; private set; } = null!;
}

/// <summary>
/// A planned delivery day at one branch (Leseplan), numbered by DsNr within the year.
/// </summary>
[Table("delivery_schedule")]
[PrimaryKey(nameof(Year), nameof(DsNr))]
public class DeliverySchedule
{
    [Column("year")]
    public int Year { get; set; }
    [Column("dsnr")]
    public int DsNr { get; set; }

    [Column("date")]
    public required string DateString { get; set; }
    [NotMapped]
    public DateOnly Date
    {
        // Parsed and written in the same strict "yyyy-MM-dd" form as Delivery.Date.
        get => DateOnly.ParseExact(DateString, "yyyy-MM-dd");
        set => DateString = value.ToString("yyyy-MM-dd");
    }
    [Column("zwstid")]
    public required string ZwstId { get; set; }
    [Column("description")]
    public required string Description { get; set; }
    [Column("max_weight")]
    public int? MaxWeight { get; set; }
    [Column("cancelled")]
    public bool IsCancelled { get; set; }
    [Column("attrid")]
    public string? AttrId { get; set; }
    [Column("cultid")]
    public string? CultId { get; set; }

    /// <summary>
    /// Announcements are accepted from AncmtFrom to AncmtTo (Unix seconds); null is open.
    /// </summary>
    [Column("ancmt_from")]
    public long? AncmtFromUnix { get; set; }
    [NotMapped]
    public DateTime? AncmtFrom
    {
        // The pattern "is long t" unwraps the nullable; on read the seconds become local time, and
        // on write the value is converted to UTC seconds with milliseconds dropped.
        get => AncmtFromUnix is long t ? DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime : null;
        set => AncmtFromUnix = value is null ? null : ((DateTimeOffset)value.Value.ToUniversalTime()).ToUnixTimeSeconds();
    }
    [Column("ancmt_to")]
    public long? AncmtToUnix { get; set; }
    [NotMapped]
    public DateTime? AncmtTo
    {
        get => AncmtToUnix is long t ? DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime : null;
        set => AncmtToUnix = value is null ? null : ((DateTimeOffset)value.Value.ToUniversalTime()).ToUnixTimeSeconds();
    }

    [ForeignKey(nameof(ZwstId))]
    public virtual Branch Branch { get; private set; } = null!;
    [ForeignKey(nameof(AttrId))]
    public virtual WineAttr? Attribute { get; private set; }
    [ForeignKey(nameof(CultId))]
    public virtual WineCult? Cultivation { get; private set; }
    /// <summary>
    /// The varieties the day is meant for (table delivery_schedule_wine_variety).
    /// </summary>
    public virtual ICollection<WineVar> Varieties { get; private set; } = null!;
    [InverseProperty(nameof(DeliveryAncmt.Schedule))]
    public virtual ICollection<DeliveryAncmt> Announcements { get; private set; } = null!;

    /// <summary>
    /// A schedule without a Cultivation counts as not organic.
    /// </summary>
    [NotMapped]
    public bool IsOrganic => Cultivation?.IsOrganic ?? false;
    /// <summary>
    /// Set by a list that sums the announced weights in the database, so that the announcements
    /// need not be loaded.
    /// </summary>
    [NotMapped]
    public int? AnnouncedWeightOverride { get; set; }
    [NotMapped]
    public int AnnouncedWeight => AnnouncedWeightOverride ?? Announcements.Sum(a => a.Weight);

    /// <summary>
    /// Branch, Attribute, Cultivation and Varieties are read here, so they must be loaded; the date
    /// is searched in its stored "yyyy-MM-dd" form.
    /// </summary>
    public int SearchScore(IEnumerable<string> keywords) => Utils.GetSearchScore([
        Description, Branch.Name, DateString, Attribute?.Name, Cultivation?.Name, .. Varieties.Select(v => v.Name),
    ], keywords);
}

/// <summary>
/// A member's announcement of a variety and weight for a delivery day.
/// </summary>
[Table("delivery_announcement")]
[PrimaryKey(nameof(Year), nameof(DsNr), nameof(MgNr), nameof(SortId))]
public class DeliveryAncmt
{
    [Column("year")]
    public int Year { get; set; }
    [Column("dsnr")]
    public int DsNr { get; set; }
    [Column("mgnr")]
    public int MgNr { get; set; }
    /// <summary>
    /// The key (Year, DsNr, MgNr, SortId) allows one row per member and variety on a delivery day,
    /// so a repeat announcement of that variety must change Weight rather than add a row.
    /// </summary>
    [Column("sortid")]
    public required string SortId { get; set; }
    [Column("weight")]
    public int Weight { get; set; }
    /// <summary>
    /// How the announcement came in, e.g. "manual".
    /// </summary>
    [Column("type")]
    public required string Type { get; set; }

    /// <summary>
    /// Computed in the database; CreatedAt and ModifiedAt convert these seconds like those of
    /// Delivery.
    /// </summary>
    [Column("ctime"), DatabaseGenerated(DatabaseGeneratedOption.Computed)]
    public long CTime { get; set; }
    [NotMapped]
    public DateTime CreatedAt
    {
        get => DateTimeOffset.FromUnixTimeSeconds(this.CTime).LocalDateTime;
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

    /// <summary>
    /// The schedule is found by (Year, DsNr), the schedule's own key, so an announcement always
    /// belongs to a day of its own year.
    /// </summary>
    [ForeignKey($"{nameof(Year)}, {nameof(DsNr)}")]
    public virtual DeliverySchedule Schedule { get; private set; } = null!;
    [ForeignKey(nameof(MgNr))]
    public virtual Member Member { get; private set; } = null!;
    [ForeignKey(nameof(SortId))]
    public virtual WineVar Variety { get; private set; } = null!;

    /// <summary>
    /// MgNr is matched as text, so searching for the number finds the member's announcements;
    /// Member, Variety and Schedule must be loaded.
    /// </summary>
    public int SearchScore(IEnumerable<string> keywords) => Utils.GetSearchScore([
        Member.Name, Member.GivenName, MgNr.ToString(), Variety.Name, Schedule.Description,
    ], keywords);
}
