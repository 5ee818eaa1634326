/*
 * Builds a table of each member's total delivered weight. FromQuery groups a DeliveryPart query by
 * member number, name and postal details, and sums Weight in the database. It then maps each group
 * to a MemberDeliveryRow. The constructor passes the rows, column specs and captions to DataTable.
 */
using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Elwig.Models.Dtos;

public class MemberDeliveryData : DataTable<MemberDeliveryRow>
{
    /// <summary>
    /// Column specs for the base table: bound row member, heading, optional unit and minimum width,
    /// in column order.
    /// </summary>
    private static readonly (string Binding, string Name, string? Unit, int? MinWidth)[] FieldNames =
    {
        (nameof(MemberDeliveryRow.MgNr), "MgNr.", null, 12),
        (nameof(MemberDeliveryRow.Name1), "Name", null, 40),
        (nameof(MemberDeliveryRow.Name2), "Vorname", null, 40),
        (nameof(MemberDeliveryRow.Address), "Adresse", null, 60),
        (nameof(MemberDeliveryRow.Plz), "PLZ", null, 10),
        (nameof(MemberDeliveryRow.Locality), "Ort", null, 60),
        (nameof(MemberDeliveryRow.Weight), "Geliefert", "kg", 22),
    };

    /// <summary>
    /// Joins the filter names into one caption, so ["2023", "Rotwein"] gives "2023 / Rotwein" and
    /// an empty list gives an empty caption.
    /// </summary>
    public MemberDeliveryData(IEnumerable<MemberDeliveryRow> rows, List<string> filterNames)
        : base("Liefermengen Gesamt", "Liefermengen pro Mitglied", string.Join(" / ", filterNames), rows, FieldNames) { }

    public static async Task<MemberDeliveryData> FromQuery(IQueryable<DeliveryPart> query, List<string> filterNames)
    {
        // The names and address are in the key so they can be read back out; parts with the same
        // details fall into one group and are summed, so 1200 and 800 kg give 2000. No ordering is
        // applied.
        var grouped = await query.GroupBy(p => new
        {
            p.Delivery.MgNr,
            p.Delivery.Member.Name,
            p.Delivery.Member.GivenName,
            p.Delivery.Member.Address,
            p.Delivery.Member.PostalDest.AtPlz.Plz,
            Ort = p.Delivery.Member.PostalDest.AtPlz.Ort.Name,
        })
        .Select(g => new
        {
            g.Key,
            Weight = g.Sum(p => p.Weight),
        })
        .ToListAsync();

        return new(grouped.Select(g => new MemberDeliveryRow
        {
            MgNr = g.Key.MgNr,
            Name1 = g.Key.Name,
            Name2 = g.Key.GivenName,
            Address = g.Key.Address,
            Plz = g.Key.Plz,
            Locality = g.Key.Ort,
            Weight = g.Weight,
        }), filterNames);
    }
}
