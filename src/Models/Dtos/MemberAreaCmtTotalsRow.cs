/*
 * Condenses a member's area commitments into one row. Each commitment bucket arrives as a
 * MemberAreaCmtTotalsRowSingle read from a keyless query, and MemberAreaCmtTotalsRow joins them
 * into parallel arrays. Index i of SortIds, AttrIds, Areas, DeliveryObligations and DeliveryRights
 * always describes the same bucket.
 */
using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Elwig.Models.Dtos;

public class MemberAreaCmtTotalsRow
{
    public int MgNr;
    public string Name1;
    public string? Name2;
    public string Address;
    public int Plz;
    public string Locality;
    public string[] SortIds;
    public string[] AttrIds;
    public int[] Areas;
    public int[] DeliveryObligations;
    public int[] DeliveryRights;

    /// <summary>
    /// Expects a non-empty sequence for one member, since First throws on an empty one; the member
    /// fields come from the first row only.
    /// </summary>
    public MemberAreaCmtTotalsRow(IEnumerable<MemberAreaCmtTotalsRowSingle> rows)
    {
        var r = rows.First();
        MgNr = r.MgNr;
        Name1 = r.Name1;
        Name2 = r.Name2;
        Address = r.Address;
        Plz = r.Plz;
        // Keeps the text before the first comma, so "A, B" gives "A"; a name without a comma stays
        // whole.
        Locality = r.Locality.Split(",")[0];
        // Splits each bucket after its second character: "GVK" gives sort "GV" and attributes "K",
        // while "GV" gives an empty attribute string.
        SortIds = rows.Select(r => r.VtrgId[..2]).ToArray();
        AttrIds = rows.Select(r => r.VtrgId[2..]).ToArray();
        Areas = rows.Select(r => r.Area).ToArray();
        DeliveryObligations = rows.Select(r => r.MinKg).ToArray();
        DeliveryRights = rows.Select(r => r.MaxKg).ToArray();
    }
}

/// <summary>
/// Keyless lets EF Core map query results that have no primary key, and each Column binds a
/// property to a result column by name.
/// </summary>
[Keyless]
public class MemberAreaCmtTotalsRowSingle
{
    [Column("mgnr")]
    public int MgNr { get; set; }

    [Column("name_1")]
    public required string Name1 { get; set; }

    [Column("name_2")]
    public string? Name2 { get; set; }

    [Column("address")]
    public required string Address { get; set; }

    [Column("plz")]
    public int Plz { get; set; }

    [Column("ort")]
    public required string Locality { get; set; }

    [Column("bucket")]
    public required string VtrgId { get; set; }

    [Column("area")]
    public int Area { get; set; }

    [Column("min_kg")]
    public int MinKg { get; set; }

    [Column("max_kg")]
    public int MaxKg { get; set; }
}
