using RalveDor.AppClasses.Invoice;
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RalveDor.AppClasses.FiscalYears
{
    /// <summary>
    /// Helpers for the fiscal-year dialog's manual year + auto-name sync.
    /// </summary>
    public static class FiscalYearInputSyncHelper
    {
        private static readonly Regex FourDigitYearRegex = new Regex(StrMessages.Get("FyInputSyncFourDigitYearRegex"), RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Normalises Arabic-Indic (٠-٩, U+0660..0669) and Extended Arabic-Indic
        /// (۰-۹, U+06F0..06F9) digits to Western ASCII digits. Non-digit characters
        /// pass through unchanged.
        /// </summary>
        public static string NormalizeDigitsToAscii(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            var sb = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                // Each digit maps by its offset from its block's zero, so U+0663 becomes '3'.
                if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
                else if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tries to extract a single year token (after <see cref="NormalizeDigitsToAscii"/>)
        /// from a free-form fiscal year name. Returns false unless the name contains
        /// exactly one match in the range 1950..2100.
        /// </summary>
        public static bool TryExtractSingleFiscalYear(string rawName, out int year)
        {
            year = 0;
            if (string.IsNullOrWhiteSpace(rawName)) return false;
            string normalized = NormalizeDigitsToAscii(rawName);
            var matches = FourDigitYearRegex.Matches(normalized);
            // A name with more than one match returns false rather than picking one of them.
            if (matches.Count != 1) return false;
            return int.TryParse(matches[0].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out year)
                && year >= 1950 && year <= 2100;
        }

        /// <summary>
        /// Parses an explicit year value already typed/selected by the user
        /// (e.g. from the numeric editor) and validates it.
        /// </summary>
        public static bool TryParseYearToken(string rawToken, out int year)
        {
            year = 0;
            if (string.IsNullOrWhiteSpace(rawToken)) return false;
            // The token is normalised first, so "٢٠٢٤" parses as 2024. The whole trimmed token
            // must be an integer within 1950..2100 inclusive, so 1445 is rejected.
            return int.TryParse(NormalizeDigitsToAscii(rawToken).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out year)
                && year >= 1950 && year <= 2100;
        }
    }
}
