/*
 * Text-input checks that strip unwanted characters, move the caret to match and return a German
 * error message or null. Each *Text method filters first and judges the result second, so the
 * error always describes the text the user will see. The TextBox wrappers pass the box's text and
 * caret through Apply. The member and contract number checks first run the integer rule and only
 * then open an AppDbContext of their own to test existence or uniqueness.
 */
using Elwig.Models.Entities;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Elwig.Helpers {
    /// <summary>
    /// Each check may rewrite the text of the input (dropping characters that don't belong, adding
    /// group separators) and keeps the caret behind the same character. The rules work on plain
    /// text in the *Text members; the TextBox members apply them.
    /// </summary>
    public static partial class Validator {

        [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$")]
        private static partial Regex EmailAddressRegex();
        [GeneratedRegex(@"^\d{7}$")]
        private static partial Regex LfbisNrRegex();
        [GeneratedRegex(@"^(ATU\d{8}|[A-Z]{2}\d{8,12})$")]
        private static partial Regex UstIdNrRegex();

        public static bool CheckLfbisNr(string nr) => LfbisNrRegex().IsMatch(nr);
        public static bool CheckUstIdNr(string nr) => UstIdNrRegex().IsMatch(nr);

        /// <summary>
        /// Keeps the characters keep accepts; the caret stays behind the same kept character.
        /// </summary>
        private static (string Text, int Caret) Filter(string text, int caret, Func<char, string, bool> keep) {
            // keep sees the character and the text kept so far, so a limit such as maxLen counts
            // only kept characters. The caret is taken just after the character in front of it is
            // handled: for "1a2" with caret 2 and digits kept, 'a' is dropped at i = 1 and the
            // caret becomes 1. A caret of 0 stays 0.
            var res = "";
            int newCaret = 0;
            for (int i = 0; i < text.Length; i++) {
                if (keep(text[i], res)) res += text[i];
                if (i + 1 == caret) newCaret = res.Length;
            }
            return (res, newCaret);
        }

        public static (string Text, int Caret, string? Error) CheckIntegerText(string text, int caret, bool required, int maxLen) {
            // Digits beyond maxLen are dropped, e.g. "12345" with maxLen 3 becomes "123".
            var (res, pos) = Filter(text, caret, (c, r) => char.IsAsciiDigit(c) && r.Length < maxLen);
            return (res, pos, res.Length == 0 && required ? "Wert ist nicht optional" : null);
        }

        /// <summary>
        /// Decimal comma ('.' counts as one), at most maxIntDigits before and maxDecimals after it;
        /// the integer digits are grouped with Utils.GroupSeparator.
        /// </summary>
        public static (string Text, int Caret, string? Error) CheckDecimalText(string text, int caret, bool required, int maxIntDigits, int maxDecimals, bool allowNegative = false) {
            // A '-' is kept only as the first character, and only the first comma is kept. Digits
            // count against maxIntDigits before the comma and against maxDecimals after it. With 2
            // and 1, "123,45" becomes "12,4": the '3' and the '5' are over their limits.
            var (res, pos) = Filter(text.Replace('.', ','), caret, (c, r) =>
                (c == '-' && allowNegative && r.Length == 0) ||
                (c == ',' && maxDecimals > 0 && !r.Contains(',')) ||
                (char.IsAsciiDigit(c) && (r.Contains(',') ? r.Length - r.IndexOf(',') - 1 < maxDecimals : r.Count(char.IsAsciiDigit) < maxIntDigits)));
            var sign = res.StartsWith('-') ? "-" : "";
            var comma = res.IndexOf(',');
            var intPart = res[sign.Length..(comma < 0 ? res.Length : comma)];
            // Cuts the integer digits into threes from the right, so "1234567" gives "567", "234"
            // and "1", which join reversed to "1 234 567". (7 + 2) / 3 = 3 groups; empty digits
            // give no groups.
            var grouped = string.Join(Utils.GroupSeparator, Enumerable.Range(0, (intPart.Length + 2) / 3)
                .Select(i => intPart[Math.Max(0, intPart.Length - 3 * (i + 1))..(intPart.Length - 3 * i)]).Reverse());
            var formatted = sign + grouped + (comma < 0 ? "" : res[comma..]);
            // The caret stays behind the same number of characters other than separators.
            int newPos = 0;
            // Example: res "1234" with pos 2 is formatted as "1" + separator + "234". The loop
            // counts '1', steps over the separator and counts '2', so the caret lands at 3, again
            // behind "12".
            for (int n = 0; n < pos; newPos++) if (formatted[newPos..].StartsWith(Utils.GroupSeparator)) newPos += Utils.GroupSeparator.Length - 1; else n++;
            string? error = null;
            if (res.Length == 0) {
                if (required) error = "Wert ist nicht optional";
            } else if (intPart.Length == 0 && (comma < 0 || comma == res.Length - 1)) {
                error = "Ungültige Zahl";
            }
            return (formatted, newPos, error);
        }

        public static (string Text, int Caret, string? Error) CheckDateText(string text, int caret, bool required) {
            // Digits and dots only, at most 10 characters. "d.M.yyyy" accepts one-digit day and
            // month ("1.2.2024") but not a two-digit year.
            var (res, pos) = Filter(text, caret, (c, r) => (char.IsAsciiDigit(c) || c == '.') && r.Length < 10);
            if (res.Length == 0) return (res, pos, required ? "Wert ist nicht optional" : null);
            return (res, pos, DateOnly.TryParseExact(res, "d.M.yyyy", out _) ? null : "Ungültiges Datum (TT.MM.JJJJ)");
        }

        public static (string Text, int Caret, string? Error) CheckSortIdText(string text, int caret, bool required) {
            // The text is upper-cased before filtering, so "gv" is kept as "GV". At most three
            // letters are kept, and fewer than two is an error.
            var (res, pos) = Filter(text.ToUpperInvariant(), caret, (c, r) => char.IsAsciiLetterUpper(c) && r.Length < 3);
            if (res.Length == 0) return (res, pos, required ? "Wert ist nicht optional" : null);
            return (res, pos, res.Length < 2 ? "Sortenkürzel zu kurz" : null);
        }

        public static (string Text, int Caret, string? Error) CheckEmailAddressText(string text, int caret, bool required) {
            // Whitespace is removed anywhere in the address, and the caret follows the kept
            // characters.
            var (res, pos) = Filter(text, caret, (c, r) => !char.IsWhiteSpace(c));
            if (res.Length == 0) return (res, pos, required ? "Wert ist nicht optional" : null);
            return (res, pos, EmailAddressRegex().IsMatch(res) ? null : "Ungültige E-Mail-Adresse");
        }

        /// <summary>
        /// Relies on Utils.SplitAddress. "Hauptstraße" fails because it has no house number, and
        /// "12" fails because its street part is empty.
        /// </summary>
        public static string? CheckAddressText(string text, bool required) {
            if (text.Trim().Length == 0) return required ? "Wert ist nicht optional" : null;
            var (street, number) = Utils.SplitAddress(text);
            return street.Length == 0 || number.Length == 0 ? "Straße und Hausnummer angeben" : null;
        }

        /// <summary>
        /// The text and caret are written back only when the text changed; otherwise the user's
        /// caret stays untouched. The caret is clamped to the new text length.
        /// </summary>
        private static ValidationResult Apply(TextBox input, (string Text, int Caret, string? Error) res) {
            if (input.Text != res.Text) {
                input.Text = res.Text;
                input.CaretIndex = Math.Min(res.Caret, res.Text.Length);
            }
            return new(res.Error == null, res.Error);
        }

        public static ValidationResult CheckInteger(TextBox input, bool required, int maxLen) =>
            Apply(input, CheckIntegerText(input.Text, input.CaretIndex, required, maxLen));

        public static ValidationResult CheckDecimal(TextBox input, bool required, int maxIntDigits, int maxDecimals, bool allowNegative = false) =>
            Apply(input, CheckDecimalText(input.Text, input.CaretIndex, required, maxIntDigits, maxDecimals, allowNegative));

        public static ValidationResult CheckDate(TextBox input, bool required) =>
            Apply(input, CheckDateText(input.Text, input.CaretIndex, required));

        public static ValidationResult CheckSortId(TextBox input, bool required) =>
            Apply(input, CheckSortIdText(input.Text, input.CaretIndex, required));

        public static ValidationResult CheckEmailAddress(TextBox input, bool required) =>
            Apply(input, CheckEmailAddressText(input.Text, input.CaretIndex, required));

        /// <summary>
        /// Unlike the other checks, this one never rewrites the text; it only reports the error.
        /// </summary>
        public static ValidationResult CheckAddress(TextBox input, bool required, string? ortName) {
            var error = CheckAddressText(input.Text, required);
            return new(error == null, error);
        }

        /// <summary>
        /// Up to three digits.
        /// </summary>
        public static ValidationResult CheckGradatoinOe(TextBox input, bool required) =>
            CheckInteger(input, required, 3);

        /// <summary>
        /// At most two integer digits and one decimal, e.g. "17,3".
        /// </summary>
        public static ValidationResult CheckGradationKmw(TextBox input, bool required) =>
            CheckDecimal(input, required, 2, 1);

        public static ValidationResult CheckMgNr(TextBox input, bool required) =>
            CheckInteger(input, required, 6);

        /// <summary>
        /// With useDb the member must exist.
        /// </summary>
        public static ValidationResult CheckMgNr(TextBox input, bool required = true, bool useDb = false) {
            var res = CheckInteger(input, required, 6);
            // The database is queried only after the format check passed on non-empty text. That
            // guarantees int.Parse gets one to six digits.
            if (!res.IsValid || !useDb || input.Text.Length == 0) return res;
            using var ctx = new AppDbContext();
            return ctx.Members.Find(int.Parse(input.Text)) != null ? res : new(false, "Ungültige Mitgliedsnummer");
        }

        /// <summary>
        /// The number must not belong to another member than m.
        /// </summary>
        public static ValidationResult CheckNewMgNr(TextBox input, bool required, Member? m) {
            var res = CheckInteger(input, required, 6);
            if (!res.IsValid || input.Text.Length == 0) return res;
            var nr = int.Parse(input.Text);
            using var ctx = new AppDbContext();
            // The member's own number is always accepted, so an unchanged number passes. With m
            // null, any number already in use is rejected.
            return nr == m?.MgNr || ctx.Members.Find(nr) == null ? res : new(false, "Mitgliedsnummer wird bereits verwendet");
        }

        /// <summary>
        /// The predecessor must exist and be another member than m.
        /// </summary>
        public static ValidationResult CheckPredecessorMgNr(TextBox input, bool required, Member? m) {
            var res = CheckInteger(input, required, 6);
            if (!res.IsValid || input.Text.Length == 0) return res;
            var nr = int.Parse(input.Text);
            // The self check comes before the database lookup, so it needs no context.
            if (nr == m?.MgNr) return new(false, "Mitglied kann nicht sein eigener Vorgänger sein");
            using var ctx = new AppDbContext();
            return ctx.Members.Find(nr) != null ? res : new(false, "Ungültige Mitgliedsnummer");
        }

        /// <summary>
        /// The contract number must not belong to another contract than c.
        /// </summary>
        public static ValidationResult CheckFbNr(TextBox input, bool required, AreaCmtContract? c) {
            var res = CheckInteger(input, required, 6);
            if (!res.IsValid || input.Text.Length == 0) return res;
            var nr = int.Parse(input.Text);
            using var ctx = new AppDbContext();
            // Same rule as for member numbers: the contract's own number passes, and with c null
            // any existing number is rejected.
            return nr == c?.FbNr || ctx.AreaCommitmentContracts.Find(nr) == null ? res : new(false, "Flächenbindungsnummer wird bereits verwendet");
        }
    }
}
