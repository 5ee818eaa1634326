/*
 * Builds delivery confirmation tables, one per member and season, from delivery parts. FromDbSet
 * first loads the matching parts together with their deliveries, buckets and modifiers into the
 * context. It then re-reads the parts through raw SQL joined to v_delivery, which fixes the row
 * order and ignores auto-includes, so the related data comes from the earlier load. ForSeason and
 * ForMember turn each part into a DeliveryConfirmationDeliveryRow. ForSeason groups them by
 * member, while CreateEmpty gives a table with no rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elwig.Models.Entities;

using Microsoft.EntityFrameworkCore;

namespace Elwig.Models.Dtos {

    public class DeliveryConfirmationDeliveryData : DataTable<DeliveryConfirmationDeliveryRow> {

        /// <summary>
        /// Each entry gives a row member name, a header label, an optional unit string and a number
        /// passed on to DataTable; a pipe splits the units of two-part values such as Gradation.
        /// </summary>
        private static readonly (string, string, string, int)[] FieldNames = [
            ("LsNr", "LsNr.", null, 26),
            ("DPNr", "Pos.", null, 8),
            ("Variety", "Sorte", null, 40),
            ("Attribute", "Attribut", null, 20),
            ("Modifiers", "Zu-/Abschläge", null, 30),
            ("QualityLevel", "Qualitätsstufe", null, 25),
            ("Gradation", "Gradation", "°Oe|°KMW", 32),
            ("Buckets", "Flächenbindung", "|kg", 36),
            ("Weight", "Menge", "kg", 16),
        ];

        /// <summary>
        /// Kept so that ForSeason can key its dictionary by member number.
        /// </summary>
        private readonly int MgNr;

        private DeliveryConfirmationDeliveryData(IEnumerable<DeliveryConfirmationDeliveryRow> rows, int year, Member m)
            : base("Anlieferungsbestätigung", $"Anlieferungsbestätigung {year} – {m.AdministrativeName}", rows, FieldNames)
            => MgNr = m.MgNr;

        public static DeliveryConfirmationDeliveryData CreateEmpty(int year, Member m) =>
            new([], year, m);

        /// <summary>
        /// GroupBy keeps the SQL order inside each group; members without parts in that year get no
        /// entry, and ToDictionary throws if two groups share an MgNr.
        /// </summary>
        public static async Task<IDictionary<int, DeliveryConfirmationDeliveryData>> ForSeason(DbSet<DeliveryPart> table, int year) =>
            (await FromDbSet(table, year)).GroupBy(p => p.Delivery.Member, p => new DeliveryConfirmationDeliveryRow(p),
                (k, g) => new DeliveryConfirmationDeliveryData(g, year, k))
            .ToDictionary(d => d.MgNr, d => d);

        public static async Task<DeliveryConfirmationDeliveryData> ForMember(DbSet<DeliveryPart> table, int year, Member m) =>
            new((await FromDbSet(table, year, m.MgNr)).Select(p => new DeliveryConfirmationDeliveryRow(p)), year, m);

        /// <summary>
        /// A null year or mgnr drops that filter both in the preload and in the SQL, where "{x} IS
        /// NULL" makes the condition true.
        /// </summary>
        private static async Task<IEnumerable<DeliveryPart>> FromDbSet(DbSet<DeliveryPart> table, int? year = null, int? mgnr = null) {
            IQueryable<DeliveryPart> query = table;
            if (year != null)
                query = query.Where(p => p.Year == year);
            if (mgnr != null)
                query = query.Where(p => p.Delivery.MgNr == mgnr);

            // Loading before the raw query matters: the SQL result ignores auto-includes, so its
            // Delivery, Buckets and modifiers come from these tracked entities.
            await query.Include(p => p.Delivery).Include(p => p.Buckets)
                .Include(p => p.PartModifiers).ThenInclude(m => m.Modifier).LoadAsync();

            // Sort order: depreciated parts last, higher attribute priority first, parts without
            // attribute after those with one ('~' sorts late), then higher KMW first.
            return await table.FromSql($"""
                SELECT p.*
                FROM v_delivery v
                    JOIN delivery_part p ON (p.year, p.did, p.dpnr) = (v.year, v.did, v.dpnr)
                WHERE (p.year = {year} OR {year} IS NULL) AND (v.mgnr = {mgnr} OR {mgnr} IS NULL)
                ORDER BY p.year, v.mgnr, v.sortid, v.abgewertet ASC, v.attribute_prio DESC, COALESCE(v.attrid, '~'), v.kmw DESC, v.lsnr, v.dpnr
                """).IgnoreAutoIncludes().ToListAsync();
        }

    }

}
