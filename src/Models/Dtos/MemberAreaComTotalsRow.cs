/*
 * These types map one query row per member and bucket, then fold all of a member's buckets into
 * one row. The member data comes from the first bucket. The per-bucket values become parallel
 * arrays, so index i refers to the same bucket in each.
 */
using Elwig.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Elwig.Models.Dtos;

/// <summary>
/// A keyless query type whose properties map to the SQL's column aliases.
/// </summary>
[Keyless]
public class MemberAreaComTotalsRowSingle
{
	[Column("mgnr")] public int MgNr { get; set; }
	[Column("name_1")] public required string Name1 { get; set; }
	[Column("name_2")] public string? Name2 { get; set; }
	[Column("address")] public required string Address { get; set; }
	[Column("plz")] public int Plz { get; set; }
	[Column("ort")] public required string Locality { get; set; }
	[Column("bucket")] public required string VtrgId { get; set; }
	[Column("area")] public int Area { get; set; }
	[Column("min_kg")] public int MinKg { get; set; }
	[Column("max_kg")] public int MaxKg { get; set; }
}

public class MemberAreaComTotalsRow
{
	public int MgNr;
	public string Name1;
	public string Name2;
	public string Address;
	public int Plz;
	public string Locality;
	public string[] SortIds;
	public string[] AttrIds;
	public int[] Areas;
	public int[] DeliveryObligations;
	public int[] DeliveryRights;

	/// <summary>
	/// The rows must not be empty, because First throws on an empty sequence.
	/// </summary>
	public MemberAreaComTotalsRow(IEnumerable<MemberAreaComTotalsRowSingle> rows)
	{
		var first = rows.First();
		MgNr = first.MgNr;
		Name1 = first.Name1;
		Name2 = first.Name2;
		Address = first.Address;
		Plz = first.Plz;
		// Keeps only the text before the first comma.
		Locality = first.Locality.Split(",")[0];
		// The bucket id is split after two characters, so "GVK" gives the sort "GV" and the
		// attribute "K". An id shorter than two characters would throw.
		SortIds = rows.Select(r => r.VtrgId[..2]).ToArray();
		AttrIds = rows.Select(r => r.VtrgId[2..]).ToArray();
		Areas = rows.Select(r => r.Area).ToArray();
		DeliveryObligations = rows.Select(r => r.MinKg).ToArray();
		DeliveryRights = rows.Select(r => r.MaxKg).ToArray();
	}
}
