using System;
using System.Linq;

using Elwig.Models.Entities;

namespace Elwig.Models.Dtos;

/// <summary>
/// One line of the BKI list: a delivery with its member, its weight and the mean gradation of
/// its (shown) parts.
/// </summary>
public class BkiExportDto(Delivery d) {
    public readonly string LsNr = d.LsNr;
    public readonly DateOnly Date = d.Date;
    public readonly int MgNr = d.MgNr;
    public readonly string Name = d.Member.AdministrativeName;
    public readonly string? LfbisNr = d.Member.LfbisNr;
    public readonly int Weight = d.FilteredParts.Sum(p => p.Weight);
    public readonly double Kmw = d.FilteredParts.Sum(p => p.Weight) == 0 ? 0 :
        Math.Round(d.FilteredParts.Sum(p => p.Weight * p.Kmw) / d.FilteredParts.Sum(p => p.Weight), 1);

    public static readonly (string Title, Func<BkiExportDto, object?> Value)[] Mapping = [
        ("Lieferschein", r => r.LsNr),
        ("Datum", r => $"{r.Date:dd.MM.yyyy}"),
        ("MgNr", r => r.MgNr),
        ("Name", r => r.Name),
        ("Betriebsnummer", r => r.LfbisNr),
        ("Gewicht", r => r.Weight),
        ("KMW", r => $"{r.Kmw:N1}"),
    ];
}
