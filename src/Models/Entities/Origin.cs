using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Models.Entities;

/// <summary>
/// A postal destination: a country and an id within it. For Austria (country 40) the id is that
/// of AT_PlzDest; the table is a view over AT_plz_dest.
/// </summary>
[Table("postal_dest")]
[PrimaryKey(nameof(CountryNum), nameof(Id))]
public class PostalDest
{
    [Column("country")]
    public int CountryNum { get; set; }
    [Column("id")]
    public required string Id { get; set; }

    [ForeignKey(nameof(Id))]
    public virtual AT_PlzDest? AtPlz { get; private set; }
}

/// <summary>
/// An Austrian postcode at one locality (Ort); one postcode may serve several localities.
/// </summary>
[Table("AT_plz_dest")]
[PrimaryKey(nameof(Id))]
public class AT_PlzDest
{
    [Column("id")]
    public required string Id { get; set; }
    [Column("plz")]
    public int Plz { get; set; }
    [Column("okz")]
    public int Okz { get; set; }
    [Column("country")]
    public int CountryNum { get; set; }

    [ForeignKey(nameof(Okz))]
    public virtual AT_Ort Ort { get; private set; } = null!;
}

[Table("AT_ort")]
[PrimaryKey(nameof(Okz))]
public class AT_Ort
{
    [Column("okz")]
    public int Okz { get; set; }
    [Column("name")]
    public required string Name { get; set; }
}

/// <summary>
/// A cadastral community (Katastralgemeinde).
/// </summary>
[Table("AT_kg")]
[PrimaryKey(nameof(KgNr))]
public class AT_Kg
{
    [Column("kgnr")]
    public int KgNr { get; set; }
    [Column("gkz")]
    public int Gkz { get; set; }
    [Column("name")]
    public required string Name { get; set; }

    [ForeignKey(nameof(Gkz))]
    public virtual AT_Gem Gem { get; private set; } = null!;
    /// <summary>
    /// Null when the KG is not part of the wine-growing register.
    /// </summary>
    [InverseProperty(nameof(Entities.WbKg.AtKg))]
    public virtual WbKg? WbKg { get; private set; }
}

[Table("AT_gem")]
[PrimaryKey(nameof(Gkz))]
public class AT_Gem
{
    [Column("gkz")]
    public int Gkz { get; set; }
    [Column("name")]
    public required string Name { get; set; }

    [InverseProperty(nameof(AT_Kg.Gem))]
    public virtual ICollection<AT_Kg> Kgs { get; private set; } = null!;
    [InverseProperty(nameof(Entities.WbGem.AtGem))]
    public virtual WbGem? WbGem { get; private set; }
}

/// <summary>
/// A municipality of the wine-growing register and the origin its wine belongs to.
/// </summary>
[Table("wb_gem")]
[PrimaryKey(nameof(Gkz))]
public class WbGem
{
    [Column("gkz")]
    public int Gkz { get; set; }
    [Column("hkid")]
    public required string HkId { get; set; }

    [ForeignKey(nameof(Gkz))]
    public virtual AT_Gem AtGem { get; private set; } = null!;
    [ForeignKey(nameof(HkId))]
    public virtual WineOrigin Origin { get; private set; } = null!;
}

/// <summary>
/// A KG of the wine-growing register, optionally in a Großlage.
/// </summary>
[Table("wb_kg")]
[PrimaryKey(nameof(KgNr))]
public class WbKg
{
    [Column("kgnr")]
    public int KgNr { get; set; }
    [Column("glnr")]
    public int? GlNr { get; set; }

    [ForeignKey(nameof(KgNr))]
    public virtual AT_Kg AtKg { get; private set; } = null!;
    [ForeignKey(nameof(GlNr))]
    public virtual WbGl? Gl { get; private set; }
    [InverseProperty(nameof(WbRd.Kg))]
    public virtual ICollection<WbRd> Rds { get; private set; } = null!;
    [InverseProperty(nameof(Member.DefaultWbKg))]
    public virtual ICollection<Member> Members { get; private set; } = null!;

    /// <summary>
    /// The origin of the KG's municipality; AtKg.Gem.WbGem must be loaded (lazy loading does that).
    /// </summary>
    [NotMapped]
    public WineOrigin? Origin => AtKg.Gem.WbGem?.Origin;
}

/// <summary>
/// A vineyard site (Ried) in a KG; RdNr counts within the KG.
/// </summary>
[Table("wb_rd")]
[PrimaryKey(nameof(KgNr), nameof(RdNr))]
public class WbRd
{
    [Column("kgnr")]
    public int KgNr { get; set; }
    [Column("rdnr")]
    public int RdNr { get; set; }
    [Column("name")]
    public required string Name { get; set; }

    [ForeignKey(nameof(KgNr))]
    public virtual WbKg Kg { get; private set; } = null!;
}

/// <summary>
/// A Großlage.
/// </summary>
[Table("wb_gl")]
[PrimaryKey(nameof(GlNr))]
public class WbGl
{
    [Column("glnr")]
    public int GlNr { get; set; }
    [Column("name")]
    public required string Name { get; set; }

    [InverseProperty(nameof(WbKg.Gl))]
    public virtual ICollection<WbKg> Kgs { get; private set; } = null!;
}

/// <summary>
/// The origin hierarchy (Herkunft): Level 0 is the root; each deeper level is more specific.
/// </summary>
[Table("wine_origin")]
[PrimaryKey(nameof(HkId))]
public class WineOrigin
{
    [Column("hkid")]
    public required string HkId { get; set; }
    [Column("parent_hkid")]
    public string? ParentHkId { get; set; }
    [Column("name")]
    public required string Name { get; set; }
    [Column("level")]
    public int Level { get; set; }

    [ForeignKey(nameof(ParentHkId))]
    public virtual WineOrigin? Parent { get; private set; }
    [InverseProperty(nameof(WbGem.Origin))]
    public virtual ICollection<WbGem> Gems { get; private set; } = null!;

    /// <summary>
    /// Filled in memory by the window that shows the hierarchy.
    /// </summary>
    [NotMapped]
    public List<WineOrigin> Children { get; } = [];

    /// <summary>
    /// The number of registered vineyard KGs in the origin's municipalities.
    /// </summary>
    [NotMapped]
    public int SortKey => Gems.Sum(g => g.AtGem.Kgs.Count(k => k.WbKg != null));
}
