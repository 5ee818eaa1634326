/*
 * Loads the client's settings from the client_parameter table and writes them back, using
 * reflection over every property marked with ParamAttribute. The constructor that takes a context
 * reads all rows into a dictionary. It then converts each stored string to its property's type. A
 * parameter without a row keeps its initializer default. UpdateValues upserts every such property,
 * including the private Sender2Set, inside one transaction on a fresh connection. Client and the
 * Is… flags are recomputed from NameToken on every access.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Elwig.Helpers {
    /// <summary>
    /// The client's (the cooperative's) data and settings, stored in the table client_parameter
    /// (param, value): each property marked [Param] is one row; bool is '0'/'1', null no row value.
    /// </summary>
    public class ClientParameters {

        /// <summary>
        /// The clients whose ways the program knows; recognised by NameToken (ignoring case).
        /// </summary>
        public enum Type {
            /// <summary>
            /// Client matches NameToken against these names ignoring case, so "baden" gives Baden
            /// and an unknown token gives null; Enum.TryParse also accepts a numeric token such as
            /// "0".
            /// </summary>
            Solvolix, Evritec, Pelvanex, Lorlerel, Welvilin, GrPeltelor, Selrafen, Winzerkeller, Baden,
        }

        [AttributeUsage(AttributeTargets.Property)]
        private class ParamAttribute(string name) : Attribute {
            public string Name { get; } = name;
        }

        public Type? Client => Enum.TryParse<Type>(NameToken, true, out var t) ? t : null;
        public bool IsSolvolix => Client == Type.Solvolix;
        public bool IsEvritec => Client == Type.Evritec;
        public bool IsPelvanex => Client == Type.Pelvanex;
        public bool IsLorlerel => Client == Type.Lorlerel;
        public bool IsWelvilin => Client == Type.Welvilin;
        public bool IsGrPeltelor => Client == Type.GrPeltelor;
        public bool IsSelrafen => Client == Type.Selrafen;
        public bool IsWinzerkeller => Client == Type.Winzerkeller;
        public bool IsBaden => Client == Type.Baden;

        [Param("CLIENT_NAME")] public string Name { get; set; } = "";
        [Param("CLIENT_NAME_SUFFIX")] public string? NameSuffix { get; set; }
        [Param("CLIENT_NAME_TYPE")] public string NameType { get; set; } = "";
        [Param("CLIENT_NAME_TOKEN")] public string NameToken { get; set; } = "";
        [Param("CLIENT_NAME_SHORT")] public string NameShort { get; set; } = "";
        /// <summary>
        /// With Name "A", NameSuffix "B" and NameType "C" this gives "A, B, C"; without a suffix it
        /// gives "A C".
        /// </summary>
        public string NameFull => Name + (NameSuffix != null ? ", " + NameSuffix + "," : "") + " " + NameType;

        [Param("CLIENT_ADDRESS")] public string Address { get; set; } = "";
        [Param("CLIENT_PLZ")] public int Plz { get; set; }
        [Param("CLIENT_ORT")] public string Ort { get; set; } = "";
        [Param("CLIENT_IBAN")] public string? Iban { get; set; }
        [Param("CLIENT_BIC")] public string? Bic { get; set; }
        [Param("CLIENT_USTIDNR")] public string? UstIdNr { get; set; }
        [Param("CLIENT_LFBISNR")] public string? LfbisNr { get; set; }
        [Param("CLIENT_ORGANIC_OPERATOR_ID")] public string? OrganicOperatorId { get; set; }
        [Param("CLIENT_ORGANIC_AUTHORITY_CODE")] public string? OrganicAuthorityCode { get; set; }
        [Param("CLIENT_PHONENR")] public string? PhoneNr { get; set; }
        [Param("CLIENT_FAXNR")] public string? FaxNr { get; set; }
        [Param("CLIENT_EMAIL_ADDRESS")] public string? EmailAddress { get; set; }
        [Param("CLIENT_WEBSITE")] public string? Website { get; set; }

        /// <summary>
        /// Initializers such as 1 or 3 are the values used while the table has no row for that
        /// parameter.
        /// </summary>
        [Param("MODE_MEMBER_DATA_SHEET_SHARES")] public int ModeMemberDataSheetShares { get; set; } = 1;
        [Param("MODE_DELIVERY_NOTE_STATS")] public int ModeDeliveryNoteStats { get; set; } = 3;
        [Param("MODE_BUSINESS_SHARES")] public int ModeBusinessShares { get; set; }
        [Param("ENABLE_MEMBER_HISTORY")] public bool EnableMemberHistory { get; set; }
        [Param("HAS_RED_WHITE")] public bool HasRedWhite { get; set; }
        [Param("ORDERING_MEMBER_LIST")] public int OrderingMemberList { get; set; }
        [Param("RECEIPT_MAX_QUALID")] public string? ReceiptMaxQualId { get; set; }
        [Param("EXPORT_EBICS_VERSION")] public int ExportEbicsVersion { get; set; } = 3;
        [Param("EXPORT_EBICS_ADDRESS")] public int ExportEbicsAddress { get; set; }

        [Param("TEXT_DELIVERY_NOTE")] public string? TextDeliveryNote { get; set; }
        [Param("TEXT_DELIVERY_CONFIRMATION")] public string? TextDeliveryConfirmation { get; set; }
        [Param("TEXT_CREDIT_NOTE")] public string? TextCreditNote { get; set; }
        [Param("TEXT_EMAIL_SUBJECT")] public string? TextEmailSubject { get; set; }
        [Param("TEXT_EMAIL_BODY")] public string? TextEmailBody { get; set; }

        [Param("MAIL_INCLUDE_NON_DELIVERERS")] public bool MailIncludeNonDeliverers { get; set; }
        [Param("MAIL_DOUBLE_PAGED")] public bool MailDoublePaged { get; set; }
        [Param("MAIL_SEND_POSTAL")] public int MailSendPostal { get; set; } = 1;
        [Param("MAIL_SEND_EMAIL")] public int MailSendEmail { get; set; } = 1;
        [Param("MAIL_ORDERING")] public int MailOrdering { get; set; }

        /// <summary>
        /// The sender lines above the address on letters: the full name, then the address (by
        /// default; the second line can be set).
        /// </summary>
        public string Sender1 => NameFull;
        public string Sender2 {
            // Example: Address "Street 1", Plz 1000, Ort "Town" gives "Street 1, 1000 Town" unless
            // Sender2Set holds a value.
            get => Sender2Set ?? $"{Address}, {Plz} {Ort}";
            // Assigning exactly the composed default stores null, so the line keeps following
            // later address changes instead of freezing the old address.
            set => Sender2Set = value == $"{Address}, {Plz} {Ort}" ? null : value;
        }
        /// <summary>
        /// Private, yet still read and written, because Params also collects non-public properties.
        /// </summary>
        [Param("SENDER_2")] private string? Sender2Set { get; set; }

        /// <summary>
        /// Collected once per type; both the loading constructor and UpdateValues iterate this
        /// array.
        /// </summary>
        private static readonly PropertyInfo[] Params = typeof(ClientParameters).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .Where(p => p.GetCustomAttribute<ParamAttribute>() != null).ToArray();

        public ClientParameters() { }

        public ClientParameters(AppDbContext ctx) {
            var cnx = ctx.Database.GetDbConnection();
            // The connection belongs to the context, so it is opened only if needed and is not
            // disposed here; only the command and reader are.
            if (cnx.State != System.Data.ConnectionState.Open) cnx.Open();
            using var cmd = cnx.CreateCommand();
            cmd.CommandText = "SELECT param, value FROM client_parameter";
            var values = new Dictionary<string, string?>();
            using (var reader = cmd.ExecuteReader()) {
                while (reader.Read()) values[reader.GetString(0)] = reader.IsDBNull(1) ? null : reader.GetString(1);
            }
            foreach (var p in Params) {
                // A missing row leaves the property's default in place; a row whose value is NULL
                // still goes on to be assigned.
                if (!values.TryGetValue(p.GetCustomAttribute<ParamAttribute>()!.Name, out var v)) continue;
                // Unwraps nullable types, so int? converts as int.
                var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                // A bool is true only for exactly "1"; any other text gives false. Other types
                // convert with the invariant culture, for example "1234" to the int 1234; text
                // that cannot be converted throws.
                p.SetValue(this, v == null ? null : type == typeof(bool) ? v == "1" : Convert.ChangeType(v, type, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Writes every value back (in one transaction).
        /// </summary>
        public async Task UpdateValues() {
            // Uses a connection of its own, disposed when the method ends, rather than the
            // context's connection.
            using var cnx = await AppDbContext.ConnectAsync();
            using var tx = cnx.BeginTransaction();
            foreach (var p in Params) {
                var v = p.GetValue(this);
                using var cmd = cnx.CreateCommand();
                cmd.Transaction = tx;
                // The upsert needs a unique constraint on param, so that an existing row is
                // updated instead of duplicated.
                cmd.CommandText = "INSERT INTO client_parameter (param, value) VALUES ($p, $v) ON CONFLICT (param) DO UPDATE SET value = excluded.value";
                cmd.Parameters.AddWithValue("$p", p.GetCustomAttribute<ParamAttribute>()!.Name);
                // Mirrors the loading rules: bools as "1"/"0", null as SQL NULL, everything else
                // as invariant-culture text.
                cmd.Parameters.AddWithValue("$v", v is bool b ? (b ? "1" : "0") : v == null ? DBNull.Value : Convert.ToString(v, CultureInfo.InvariantCulture));
                await cmd.ExecuteNonQueryAsync();
            }
            // Nothing is committed until every parameter is written; an exception earlier disposes
            // the transaction uncommitted, which rolls it back.
            await tx.CommitAsync();
        }
    }
}
