/*
 * Turns a query of delivery announcements into a list table. FromQuery loads them with schedule,
 * branch and member, wraps each in a DeliveryAncmtListRow and passes the rows to the constructor,
 * which sets title, subtitle and columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elwig.Documents;
using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Models.Dtos {
    /// <summary>
    /// Delivery announcements of whatever query the caller built, in its order; filterNames become
    /// the subtitle.
    /// </summary>
    public class DeliveryAncmtListData : DataTable<DeliveryAncmtListRow> {

        /// <summary>
        /// The widths are nullable here, so the base constructor that also takes a subtitle is
        /// used.
        /// </summary>
        private static readonly (string, string, string?, int?)[] FieldNames = [
            ("Date", "Datum", null, 20),
            ("Branch", "Zweigstelle", null, 30),
            ("Description", "Leseplan", null, 50),
            ("MgNr", "MgNr.", null, 12),
            ("Name1", "Name", null, 40),
            ("Name2", "Vorname", null, 40),
            ("SortId", "Sorte", null, 10),
            ("Weight", "Menge", "kg", 20),
        ];

        /// <summary>
        /// The subtitle joins the filter names with " / ", e.g. ["A", "B"] gives "A / B"; an empty
        /// list gives an empty subtitle.
        /// </summary>
        public DeliveryAncmtListData(IEnumerable<DeliveryAncmtListRow> rows, List<string> filterNames)
            : base(DeliveryAncmtList.Name, DeliveryAncmtList.Name, string.Join(" / ", filterNames), rows, FieldNames) {
        }

        public static async Task<DeliveryAncmtListData> FromQuery(IQueryable<DeliveryAncmt> query, List<string> filterNames) {
            // The row constructor reads Schedule, Schedule.Branch and Member, so these are loaded
            // in the same query.
            var ancmts = await query.Include(a => a.Schedule.Branch).Include(a => a.Member).ToListAsync();
            return new(ancmts.Select(a => new DeliveryAncmtListRow(a)), filterNames);
        }
    }

    public class DeliveryAncmtListRow {
        public DateOnly Date;
        public string Branch;
        public string Description;
        public int MgNr;
        public string Name1;
        public string? Name2;
        public string SortId;
        public int Weight;

        public DeliveryAncmtListRow(DeliveryAncmt a) {
            Date = a.Schedule.Date;
            Branch = a.Schedule.Branch.Name;
            Description = a.Schedule.Description;
            MgNr = a.MgNr;
            Name1 = a.Member.Name;
            Name2 = a.Member.AdministrativeName2;
            SortId = a.SortId;
            Weight = a.Weight;
        }
    }
}
