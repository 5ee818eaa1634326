/*
 * Turns a query of members into a list table, with an optional column of committed area. FromQuery
 * loads the members with the navigations the row reads and, only when types are given, runs the
 * query again to sum each member's area. The constructor adds the area column only in that case.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elwig.Documents;
using Elwig.Helpers;
using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Models.Dtos {
    /// <summary>
    /// Members of whatever query the caller built, in its order; filterNames become the subtitle.
    /// With area commitment types given, a column holds each member's area under active
    /// commitments of those types.
    /// </summary>
    public class MemberListData : DataTable<MemberListRow> {

        private static readonly (string, string, string?, int?)[] FieldNames = [
            ("MgNr", "MgNr.", null, 12),
            ("Name1", "Name", null, 40),
            ("Name2", "Vorname", null, 40),
            ("Address", "Adresse", null, 60),
            ("Plz", "PLZ", null, 10),
            ("Locality", "Ort", null, 50),
            ("DefaultKg", "Stammgemeinde", null, 40),
            ("Branch", "Zweigstelle", null, 30),
            ("BusinessShares", "GA", null, 10),
        ];

        public readonly string[] AreaCmtTypes;

        /// <summary>
        /// With no types the columns are FieldNames alone; otherwise an AreaCmt column is appended
        /// whose header lists the types, e.g. ["A", "B"] gives "Flächenbindung A, B".
        /// </summary>
        public MemberListData(IEnumerable<MemberListRow> rows, List<string> filterNames, string[] areaCmtTypes)
            : base(MemberList.Name, MemberList.Name, string.Join(" / ", filterNames), rows,
                  areaCmtTypes.Length == 0 ? FieldNames : [.. FieldNames, ("AreaCmt", $"Flächenbindung {string.Join(", ", areaCmtTypes)}", "m²", 25)]) {
            AreaCmtTypes = areaCmtTypes;
        }

        public static async Task<MemberListData> FromQuery(IQueryable<Member> query, List<string> filterNames, IEnumerable<string> areaCmtTypes) {
            // Materialized once, so the same array serves the SQL Contains filter and the length
            // checks.
            var types = areaCmtTypes.ToArray();
            var members = await query.Include(m => m.PostalDest.AtPlz!.Ort).Include(m => m.Branch)
                .Include(m => m.DefaultWbKg!.AtKg).ToListAsync();
            // Sums, per member, the area of commitments that Utils.ActiveAreaCommitments accepts
            // for Utils.CurrentLastSeason and whose VtrgId is one of the types. With no types this
            // query is skipped and the dictionary stays empty.
            var areas = types.Length == 0 ? [] : await query
                .Select(m => new {
                    m.MgNr,
                    Area = m.AreaCommitments.AsQueryable().Where(Utils.ActiveAreaCommitments(Utils.CurrentLastSeason))
                        .Where(c => types.Contains(c.VtrgId)).Sum(c => c.Area)
                })
                .ToDictionaryAsync(m => m.MgNr, m => m.Area);
            // With types given, a member missing from the dictionary gets 0. Without types every
            // AreaCmt is null, matching the absent column.
            return new(members.Select(m => new MemberListRow(m, types.Length == 0 ? null : areas.GetValueOrDefault(m.MgNr))), filterNames, types);
        }
    }

    public class MemberListRow {
        public int MgNr;
        public string Name1;
        public string? Name2;
        public string Address;
        public int? Plz;
        public string? Locality;
        public string? DefaultKg;
        public string? Branch;
        public int BusinessShares;
        public int? AreaCmt;

        public MemberListRow(Member m, int? areaCmt) {
            MgNr = m.MgNr;
            Name1 = m.Name;
            Name2 = m.AdministrativeName2;
            Address = m.Address;
            // Plz and Locality stay null when the postal destination has no AtPlz.
            Plz = m.PostalDest.AtPlz?.Plz;
            Locality = m.PostalDest.AtPlz?.Ort.Name;
            DefaultKg = m.DefaultWbKg?.AtKg.Name;
            Branch = m.Branch?.Name;
            BusinessShares = m.Shares;
            AreaCmt = areaCmt;
        }
    }
}
