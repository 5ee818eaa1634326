/*
 * This code builds a per-member table of committed area for one year. Raw rows, one per member and
 * bucket, come from SQL over the strict bucket view. They are grouped by member number, and each
 * group is folded into one MemberAreaComTotalsRow. The DataTable base class gets the title, a
 * subtitle with the year and the column definitions.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Elwig.Models.Dtos;

internal class MemberAreaComTotalsData : DataTable<MemberAreaComTotalsRow>
{
	/// <summary>
	/// Each entry gives the field id, header label, optional unit and width. The ids match
	/// MemberAreaComTotalsRow's field names.
	/// </summary>
	private static readonly (string Id, string Label, string? Unit, int Width)[] FieldNames = [
		("MgNr", "MgNr.", null, 12),
		("Name1", "Name", null, 40),
		("Name2", "Vorname", null, 40),
		("Address", "Adresse", null, 60),
		("Plz", "PLZ", null, 10),
		("Locality", "Ort", null, 60),
		("SortIds", "Sorte", null, 12),
		("AttrIds", "Attribut", null, 16),
		("Areas", "Fläche", "m²", 22),
		("DeliveryObligations", "Lieferpflicht", "kg", 22),
		("DeliveryRights", "Lieferrecht", "kg", 22),
	];

	public MemberAreaComTotalsData(IEnumerable<MemberAreaComTotalsRow> rows, int year) : base(
		"Gebundene Fläche",
		$"Gebundene Fläche pro Mitglied {year}",
		rows,
		FieldNames
	)
	{ }

	public static async Task<MemberAreaComTotalsData> ForSeason(DbSet<MemberAreaComTotalsRowSingle> table, int year)
	{
		// Because the SQL orders by mgnr and then bucket, each group's arrays keep their bucket
		// order.
		var rows = (await FromDbSet(table, year)).GroupBy(
			r => r.MgNr,
			(k, g) => new MemberAreaComTotalsRow(g)
		);
		return new(rows, year);
	}

	private static async Task<IEnumerable<MemberAreaComTotalsRowSingle>> FromDbSet(DbSet<MemberAreaComTotalsRowSingle> table, int year)
	{
		// EF Core turns the interpolated year into a query parameter. In SQL, || with NULL yields
		// NULL, so COALESCE leaves out a missing prefix, middle name or suffix.
		return await table.FromSql(
			$"""
			SELECT m.mgnr, m.name AS name_1,
			       COALESCE(m.prefix || ' ', '') || m.given_name ||
			       COALESCE(' ' || m.middle_names, '') || COALESCE(' ' || m.suffix, '') AS name_2,
			       p.plz, o.name AS ort, m.address,
			       c.bucket, c.area, c.min_kg, c.max_kg
			FROM v_area_commitment_bucket_strict c
			    LEFT JOIN member m ON m.mgnr = c.mgnr
			    LEFT JOIN AT_plz_dest p ON p.id = m.postal_dest
			    LEFT JOIN AT_ort o ON o.okz = p.okz
			WHERE c.year = {year}
			ORDER BY m.mgnr, c.bucket
			"""
		).ToListAsync();
	}
}
