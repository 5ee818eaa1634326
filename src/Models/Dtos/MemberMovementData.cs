/*
 * Sorts member history entries into five report sections and turns each entry into a row
 * describing its primary member and, when both sides are known, the counterpart member. Entries
 * are visited in date order. Each is classified by comparing its notice date with the members'
 * entry and exit dates. The per-member history map supplies the shares each member held on that
 * date before the change. The filled sections go to the DataTable base as one table.
 */
using Elwig.Helpers;
using Elwig.Models.Entities;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System;

namespace Elwig.Models.Dtos;

public class MemberMovementData : DataTable<MemberMovementDataRow> {
    /// <summary>
    /// Each tuple names a member of MemberMovementDataRow, its header label, an optional unit
    /// string such as "€" and a number passed on to the base table.
    /// </summary>
    private static readonly (string, string, string?, int)[] FieldNames = [
        ("Type", "… durch", null, 30),
        ("MgNr", "MgNr.", null, 12),
        ("Name1", "Name", null, 40),
        ("Name2", "Vorname", null, 25),
        ("Address", "Adresse", null, 50),
        ("Plz", "PLZ", null, 10),
        ("Locality", "Ort", null, 50),
        ("Date", "Datum", null, 20),
        ("SharesOld", "GA\nalt", null, 10),
        ("SharesDiff", "GA\nDiff.", null, 10),
        ("SharesNew", "GA\nneu", null, 10),
        ("Costs", "Kosten", "€", 15),
    ];

    private MemberMovementData(string name, IEnumerable<(string, IEnumerable<MemberMovementDataRow>)> sections)
        : base("Mitgl.-Bewegungen", name, sections, FieldNames) {
    }

    public static MemberMovementData FromMemberHistory(string name, IEnumerable<MemberHistory> rows, Dictionary<int, SortedDictionary<DateOnly, MemberHistoryPoint>> history)
    {
        // The array position is the section number assigned below, and each row is added to the
        // list at that index, so these five entries must keep their order.
        var sections = new (string, List<MemberMovementDataRow>)[] {
            ("Beitritt", []),
            ("Nachzeichnung (GA)", []),
            ("Überschreibung", []),
            ("Kündigung (GA)", []),
            ("Austritt", []),
        };

        // This sort also fixes the order of rows inside each section.
        foreach (var c in rows.OrderBy(r => r.DateNotice).ThenBy(r => r.ToMgNr).ThenBy(r => r.FromMgNr)) {
            int section;
            // When the same member is on both sides, a dormant target type goes to section 3 and
            // an unchanged type to section 1. Any other type change throws.
            if (c.ToMgNr == c.FromMgNr) {
                if (c.ToType == BusinessShareType.Dormant) section = 3;
                else if (c.FromType == c.ToType) section = 1;
                else throw new NotImplementedException();
            } else if (c.DateNotice <= c.ToMember?.EntryDate && c.DateNotice >= c.FromMember?.ExitDate) {
                section = 2;
            } else if (c.DateNotice <= c.ToMember?.EntryDate) {
                section = 0;
            } else if (c.DateNotice >= c.FromMember?.ExitDate) {
                section = 4;
            } else if (c.ToMember != null) {
                section = 1;
            } else {
                // Entries that match none of the cases, such as a giver who has not left and no
                // receiver, are left out.
                continue;
            }

            Member? other = null;
            Member mem;
            // The primary member is the receiving side for sections 0 and 1 and the giving side
            // for sections 2 to 4. The other side becomes the counterpart only when both exist.
            if (c.FromMember != null && c.ToMember != null) {
                if (section <= 1) {
                    mem = c.ToMember;
                    other = c.FromMember;
                } else {
                    mem = c.FromMember;
                    other = c.ToMember;
                }
            } else if (c.FromMember != null) {
                mem = c.FromMember;
            } else if (c.ToMember != null) {
                mem = c.ToMember;
            } else {
                throw new ArgumentException();
            }

            // The indexer throws if history has no entry for the member. A date with no point
            // yields the default value.
            var hist = history[mem.MgNr].GetValueOrDefault(c.DateNotice);
            // Every array starts with the primary member's values. SharesDiff is negative in
            // section 3 and whenever the primary member is not the receiver. Costs is filled only
            // when there is no giver.
            var r = new MemberMovementDataRow {
                Type = [c.ReasonPretty],
                MgNr = [mem.MgNr],
                Name1 = [mem.Name],
                Name2 = [mem.AdministrativeName2],
                Address = [mem.Address],
                Plz = [mem.PostalDest.AtPlz.Plz],
                Locality = [mem.PostalDest.AtPlz.Ort.Name],
                Date = c.DateNotice,
                SharesOld = [hist.Shares + hist.SharesRed + hist.SharesWhite],
                SharesDiff = [section is 3 || mem != c.ToMember ? -c.Shares : c.Shares],
                Costs = [c.FromMember != null ? null : c.TotalValue],
            };
            // Section 3 keeps the count unchanged. With 10 old shares and a diff of -2, section 3
            // shows 10 new and section 4 shows 8.
            r.SharesNew = [r.SharesOld[^1] + (section != 3 ? r.SharesDiff[^1] : 0)];

            // The counterpart appends a second element to each per-member array, labelled "von"
            // for sections 0 and 1 and "an" otherwise. Costs and Date keep a single value.
            if (other != null) {
                var histOther = history[other.MgNr].GetValueOrDefault(c.DateNotice);
                r.Type = [.. r.Type, $"… {(section <= 1 ? "von" : "an")}"];
                r.MgNr = [.. r.MgNr, other.MgNr];
                r.Name1 = [.. r.Name1, other.Name];
                r.Name2 = [.. r.Name2, other.AdministrativeName2];
                r.Address = [.. r.Address, other.Address];
                r.Plz = [.. r.Plz, other.PostalDest.AtPlz.Plz];
                r.Locality = [.. r.Locality, other.PostalDest.AtPlz.Ort.Name];
                r.SharesOld = [.. r.SharesOld, histOther.Shares + histOther.SharesRed + histOther.SharesWhite];
                // In a transfer the counterpart gets the opposite sign of the primary member:
                // positive only when it is the receiver.
                r.SharesDiff = [.. r.SharesDiff, other == c.ToMember ? c.Shares : -c.Shares];
                r.SharesNew = [.. r.SharesNew, r.SharesOld[^1] + r.SharesDiff[^1]];
            }

            sections[section].Item2.Add(r);
        }

        // The cast hands each list over as the IEnumerable element type the private constructor
        // takes.
        return new MemberMovementData($"Mitglieder-Bewegungen {name}", sections.Select(s => (s.Item1, (IEnumerable<MemberMovementDataRow>)s.Item2)));
    }
}

/// <summary>
/// In each array, index 0 holds the primary member and index 1, if present, the counterpart. Date
/// is shared by both.
/// </summary>
public class MemberMovementDataRow {
    public string[] Type = [];
    public int[] MgNr = [];
    public string[] Name1 = [];
    public string[] Name2 = [];
    public string[] Address = [];
    public int[] Plz = [];
    public string[] Locality = [];
    public DateOnly Date;
    public int?[] SharesOld = [];
    public int[] SharesDiff = [];
    public int?[] SharesNew = [];
    public decimal?[] Costs = [];
}
