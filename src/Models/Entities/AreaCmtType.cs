/*
 * Describes a contract type keyed by VtrgId: a variety, an optional attribute and an optional
 * discriminator, unique as a combination, with a minimum yield per hectare and three optional
 * penalty values. The penalties are stored as integers and exposed as decimals, and DisplayName
 * builds the label shown for the type.
 */
using System.ComponentModel.DataAnnotations.Schema;

using Microsoft.EntityFrameworkCore;

using Elwig.Helpers;

namespace Elwig.Models.Entities;

[Table("area_commitment_type")]
[PrimaryKey(nameof(VtrgId))]
[Index(nameof(SortId), nameof(AttrId), nameof(Discriminator), IsUnique = true)]
public class AreaCmtType
{
    [Column("vtrgid")]
    public required string VtrgId { get; set; }

    [Column("sortid")]
    public required string SortId { get; set; }
    [Column("attrid")]
    public string? AttrId { get; set; }
    [Column("disc")]
    public string? Discriminator { get; set; }

    [Column("min_kg_per_ha")]
    public int? MinKgPerHa { get; set; }
    [Column("penalty_per_kg")]
    public long? PenaltyPerKgValue { get; set; }
    [NotMapped]
    public decimal? PenaltyPerKg
    {
        // Getter and setter both pass 4 to the helpers, so changing only one side would misread
        // stored values. A null column gives a null decimal, and a null decimal a null column.
        get => this.PenaltyPerKgValue is long l ? l.DecFromDb(4) : null;
        set => this.PenaltyPerKgValue = value?.DecToDb(4);
    }
    [Column("penalty_amount")]
    public long? PenaltyAmoutValue { get; set; }
    [NotMapped]
    public decimal? PenaltyAmount
    {
        get => this.PenaltyAmoutValue is long l ? l.DecFromDb(4) : null;
        set => this.PenaltyAmoutValue = value?.DecToDb(4);
    }
    [Column("penalty_none")]
    public long? PenaltyNoneValue { get; set; }
    [NotMapped]
    public decimal? PenaltyNone
    {
        get => this.PenaltyNoneValue is long l ? l.DecFromDb(4) : null;
        set => this.PenaltyNoneValue = value?.DecToDb(4);
    }

    [ForeignKey(nameof(SortId))]
    public virtual WineVar WineVar { get; private set; } = null!;
    [ForeignKey(nameof(AttrId))]
    public virtual WineAttr? WineAttr { get; private set; }

    /// <summary>
    /// Needs WineVar loaded. With variety name A, attribute name B and discriminator C the result
    /// is "A B (C)", and missing parts drop out.
    /// </summary>
    [NotMapped]
    public string DisplayName => WineVar.Name + (WineAttr is not null ? " " + WineAttr.Name : "") + (Discriminator is not null ? " (" + Discriminator + ")" : "");
}
