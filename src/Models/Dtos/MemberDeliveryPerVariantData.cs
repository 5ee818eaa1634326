/*
 * Loads one season's delivered weight and committed area per member and bucket, and shapes them
 * into a report table with one row per member. FromDbSet runs raw SQL over the bucket views and
 * returns flat rows ordered by member number and bucket. ForSeason groups them by MgNr and wraps
 * each group in a MemberDeliveryPerVariantRow, which the constructor passes to DataTable with
 * titles and column definitions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Elwig.Helpers;

namespace Elwig.Models.Dtos;

public class MemberDeliveryPerVariantData : DataTable<MemberDeliveryPerVariantRow> {

    /// <summary>
    /// Column definitions for DataTable: property name, header text, optional unit (null for none)
    /// and an integer value per column.
    /// </summary>
    private static readonly (string, string, string?, int)[] FieldNames = [
        ("MgNr", "MgNr.", null, 12),
        ("Name1", "Name", null, 40),
        ("Name2", "Vorname", null, 40),
        ("Address", "Adresse", null, 60),
        ("Plz", "PLZ", null, 10),
        ("Locality", "Ort", null, 60),
        ("SortIds", "Sorte", null, 12),
        ("AttrIds", "Attribut", null, 16),
        ("Weights", "Geliefert", "kg", 22),
        ("Areas", "Fläche", "m²", 22),
        ("Yields", "Ertrag", "kg/ha", 22),
    ];

    public MemberDeliveryPerVariantData(IEnumerable<MemberDeliveryPerVariantRow> rows, int year)
        : base("Liefermengen", $"Liefermengen pro Mitglied, Sorte und Attribut {year}", rows, FieldNames) { }

    /// <summary>
    /// Enumerable grouping keeps the SQL order, so groups follow ascending MgNr and each group's
    /// rows stay sorted by bucket.
    /// </summary>
    public static async Task<MemberDeliveryPerVariantData> ForSeason(DbSet<MemberDeliveryPerVariantRowSingle> table, int year) =>
        new(from r in await FromDbSet(table, year)
            group r by r.MgNr into g
            select new MemberDeliveryPerVariantRow(g), year);

    /// <summary>
    /// The UNION joins commitments to deliveries and deliveries to commitments, so a bucket found
    /// on only one side still appears, with 0 for the missing weight or area. A bucket found on
    /// both sides yields identical rows, which UNION merges into one. For example, 1000 m²
    /// committed with nothing delivered gives weight 0 and area 1000. The interpolated year becomes
    /// a SQL parameter.
    /// </summary>
    private static async Task<IEnumerable<MemberDeliveryPerVariantRowSingle>> FromDbSet(DbSet<MemberDeliveryPerVariantRowSingle> table, int year) => await table
        .FromSql($"""
            SELECT m.mgnr, m.family_name AS name_1,
                   COALESCE(m.prefix || ' ', '') || m.given_name ||
                   COALESCE(' ' || m.middle_names, '') || COALESCE(' ' || m.suffix, '') AS name_2,
                   p.plz, o.name AS ort, m.address,
                   v.bucket, v.weight, v.area
            FROM (
                    SELECT c.year AS year,
                           c.mgnr AS mgnr,
                           c.bucket AS bucket,
                           COALESCE(d.weight, 0) AS weight,
                           COALESCE(c.area, 0) AS area
                    FROM v_area_commitment_bucket_strict c
                        LEFT JOIN v_delivery_bucket_strict d ON (d.year, d.mgnr, d.bucket) = (c.year, c.mgnr, c.bucket)
                    WHERE c.year = {year}
                    UNION
                    SELECT d.year,
                           d.mgnr,
                           d.bucket,
                           COALESCE(d.weight, 0),
                           COALESCE(c.area, 0)
                    FROM v_delivery_bucket_strict d
                        LEFT JOIN v_area_commitment_bucket_strict c ON (c.year, c.mgnr, c.bucket) = (d.year, d.mgnr, d.bucket)
                    WHERE d.year = {year}
                ) v
                LEFT JOIN member m ON m.mgnr = v.mgnr
                LEFT JOIN AT_plz_dest p ON p.id = m.postal_dest
                LEFT JOIN AT_ort o ON o.okz = p.okz
            ORDER BY m.mgnr, v.bucket
            """).ToListAsync();
}
