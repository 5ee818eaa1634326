/*
 * Maps area commitments. An AreaCmtContract holds the parcels' location and a comment, and its
 * AreaCmt revisions hold member, contract type, cultivation, area, parcel numbers and validity
 * years. Both store creation and modification times as database-computed Unix seconds, plus
 * optional export and import times, each with a local-time DateTime wrapper. The contract's
 * Latest, YearFrom, YearTo and SearchScore are computed in memory from Revisions and their
 * navigations, so those must be loaded before these members are read.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Microsoft.EntityFrameworkCore;

using Elwig.Helpers;

namespace Elwig.Models.Entities;

/// <summary>
/// One row per revision of a contract. FbNr and RevNr together form the key, and FbNr links to
/// AreaCmtContract.
/// </summary>
[Table("area_commitment")]
[PrimaryKey(nameof(FbNr), nameof(RevNr))]
public class AreaCmt
{
    [Column("fbnr")]
    public int FbNr { get; set; }
    [Column("revnr")]
    public int RevNr { get; set; }

    [Column("mgnr")]
    public int MgNr { get; set; }
    [Column("vtrgid")]
    public required string VtrgId { get; set; }
    [Column("cultid")]
    public string? CultId { get; set; }
    [Column("area")]
    public int Area { get; set; }
    [Column("gstnr")]
    public required string GstNr { get; set; }
    /// <summary>
    /// A NULL bound leaves the revision open on that side; season queries such as the one in
    /// MemberAreaComs treat it that way.
    /// </summary>
    [Column("year_from")]
    public int? YearFrom { get; set; }
    [Column("year_to")]
    public int? YearTo { get; set; }

    /// <summary>
    /// With Computed, EF Core leaves this column out of inserts and updates and reads the
    /// database's value back.
    /// </summary>
    [Column("ctime"), DatabaseGenerated(DatabaseGeneratedOption.Computed)]
    public long CTime { get; set; }

    [NotMapped]
    public DateTime CreatedAt
    {
        // Converts Unix seconds to local time, and back through UTC, so the stored value does not
        // depend on the machine's time zone; CTime 0 reads as the start of 1970 UTC, shown in
        // local time.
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

    [Column("xtime")]
    public long? XTime { get; set; }

    [NotMapped]
    public DateTime? ExportedAt
    {
        // A null XTime maps to a null ExportedAt in both directions.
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
    /// EF Core sets these when they are loaded; null! only silences the nullable warning until
    /// then.
    /// </summary>
    [ForeignKey(nameof(FbNr))]
    public virtual AreaCmtContract Contract { get; private set; } = null!;
    [ForeignKey(nameof(MgNr))]
    public virtual Member Member { get; private set; } = null!;
    [ForeignKey(nameof(VtrgId))]
    public virtual AreaCmtType AreaCmtType { get; private set; } = null!;
    [ForeignKey(nameof(CultId))]
    public virtual WineCult? WineCult { get; private set; } = null!;
}

[Table("area_commitment_contract")]
[PrimaryKey(nameof(FbNr))]
public class AreaCmtContract
{
    [Column("fbnr")]
    public int FbNr { get; set; }

    [Column("kgnr")]
    public int KgNr { get; set; }
    [Column("rdnr")]
    public int? RdNr { get; set; }
    [Column("comment")]
    public string? Comment { get; set; }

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

    [Column("xtime")]
    public long? XTime { get; set; }

    [NotMapped]
    public DateTime? ExportedAt
    {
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

    [ForeignKey(nameof(KgNr))]
    public virtual WbKg Kg { get; private set; } = null!;
    /// <summary>
    /// Composite foreign key on KgNr and RdNr; when RdNr is null, no Rd is linked.
    /// </summary>
    [ForeignKey($"{nameof(KgNr)}, {nameof(RdNr)}")]
    public virtual WbRd? Rd { get; private set; } = null!;
    [InverseProperty(nameof(AreaCmt.Contract))]
    public virtual ICollection<AreaCmt> Revisions { get; private set; } = null!;

    /// <summary>
    /// Revision with the highest RevNr, or null when there are none.
    /// </summary>
    [NotMapped]
    public AreaCmt? Latest => Revisions.OrderBy(r => r.RevNr).LastOrDefault();
    /// <summary>
    /// Earliest start over all revisions, but null as soon as any revision is open at the start:
    /// starts 2020 and 2022 give 2020. YearTo mirrors this with the latest end.
    /// </summary>
    [NotMapped]
    public int? YearFrom => Revisions.Any(r => r.YearFrom is null) ? null : Revisions.Min(r => r.YearFrom);
    [NotMapped]
    public int? YearTo => Revisions.Any(r => r.YearTo is null) ? null : Revisions.Max(r => r.YearTo);

    /// <summary>
    /// Matches the keywords against every revision's cultivation name and parcel numbers, the
    /// Kg.AtKg and Rd names, and the comment. Kg and its AtKg must be loaded, while Rd and WineCult
    /// may be null.
    /// </summary>
    public int SearchScore(IEnumerable<string> keywords) => Utils.GetSearchScore([
        .. Revisions.Select(r => r.WineCult?.Name),
        Kg.AtKg.Name,
        Rd?.Name,
        .. Revisions.Select(r => r.GstNr),
        Comment,
    ], keywords);
}
