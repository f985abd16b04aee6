/*
 * Normalizes phone numbers typed in any digit script into a digits-only international form and
 * checks whether a result is usable. Normalize extracts the digits and handles a leading prefix.
 * It then either keeps a number that already starts with the country code or prepends that code.
 * IsUsable, TryNormalize, IsDomestic and ToDisplay all work on that normalized output. The country
 * code is cleaned through SanitizeCountryCode, which falls back to gwC() when no digits are
 * supplied.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RalveDor.AppClasses.Sharing
{
    public static class InternationalPhoneNumber
    {
        public const string DefaultCountryCodeFallback = "964";
        /// <summary>
        /// IsUsable uses these two limits as inclusive bounds on the normalized length: 8 to 15
        /// digits.
        /// </summary>
        public const int MinimumUsableLength = 8;
        public const int MaximumLength = 15;

        /// <summary>
        /// يحوّل "0: ٧٧٠..." و "+964 770..." و "964770..." إلى شكل E.164 الموحد.
        /// defaultCountryCode مثل "964" (بدون +). إذا كان النص يبدأ بـ + يُستخدم ما بعده كما هو
        /// (مع حذف الصفر البادئ للمحلي إن احتُسب خطأً).
        /// </summary>
        public static string Normalize(string raw, string defaultCountryCode = null)
        {
            string country = SanitizeCountryCode(defaultCountryCode);
            string input = raw ?? string.Empty;
            string trimmed = input.Trim();

            // الأرقام من أي نظام كتابة (عربي/فارسي) إلى ASCII
            string digits = ToAsciiDigits(trimmed);
            // Input with no digit characters at all, such as null, blank or punctuation only,
            // yields an empty string rather than a country code alone.
            if (digits.Length == 0)
            {
                return string.Empty;
            }

            // The czz() test looks at the trimmed raw text because ToAsciiDigits has already
            // removed any non-digit prefix from digits. This is the same czz() prefix that
            // ToDisplay adds.
            bool hadEmailExt = trimmed.StartsWith(Localization2.UiStrings.czz(), StringComparison.Ordinal)
                || digits.StartsWith(Localization2.UiStrings.CBv(), StringComparison.Ordinal);

            if (digits.StartsWith(Localization2.UiStrings.CBv(), StringComparison.Ordinal))
            {
                digits = digits.Substring(2);
            }

            // A number marked as international keeps its own country digits; only the local-prefix
            // stripping for the default country is applied.
            if (hadEmailExt)
            {
                return StripLocalLeadingZero(digits, country);
            }

            if (digits.StartsWith(country, StringComparison.Ordinal))
            {
                return StripLocalLeadingZero(digits, country);
            }

            // When digits begin with the RP() prefix, that single character is replaced by the
            // country code; otherwise the country code is simply prepended.
            if (digits.StartsWith(Localization2.UiStrings.RP(), StringComparison.Ordinal))
            {
                return country + digits.Substring(1);
            }

            return country + digits;
        }

        /// <summary>
        /// Example: "9647701234567" has 13 characters, which is within 8 to 15, does not start with
        /// '0' and is all digits, so it returns true. A 7-digit value or one starting with '0'
        /// returns false.
        /// </summary>
        public static bool IsUsable(string normalized)
        {
            if (string.IsNullOrEmpty(normalized))
            {
                return false;
            }
            if (normalized.Length < MinimumUsableLength)
            {
                return false;
            }
            if (normalized.Length > MaximumLength)
            {
                return false;
            }
            if (normalized[0] == '0')
            {
                return false;
            }
            return normalized.All(char.IsDigit);
        }

        public static bool TryNormalize(string raw, out string normalized, string defaultCountryCode = null)
        {
            normalized = Normalize(raw, defaultCountryCode);
            return IsUsable(normalized);
        }

        /// <summary>
        /// A pure prefix test with no usability check. Empty or null input is never domestic.
        /// </summary>
        public static bool IsDomestic(string normalized, string defaultCountryCode = null)
        {
            string country = SanitizeCountryCode(defaultCountryCode);
            return !string.IsNullOrEmpty(normalized) && normalized.StartsWith(country, StringComparison.Ordinal);
        }

        public static string ToDisplay(string normalized)
        {
            // Unusable values are returned unchanged, with null becoming empty, so the czz()
            // prefix is added only to valid numbers.
            return !IsUsable(normalized)
                ? normalized ?? string.Empty
                : Localization2.UiStrings.czz() + normalized;
        }

        /// <summary>
        /// Non-digit characters such as spaces, '+' and dashes are dropped. Each Unicode decimal
        /// digit is mapped by its value, so Arabic-Indic '٧' becomes '7'.
        /// </summary>
        private static string ToAsciiDigits(string value)
        {
            var sb = new StringBuilder();
            string src = value ?? string.Empty;
            for (int i = 0; i < src.Length; i++)
            {
                char c = src[i];
                if (!char.IsDigit(c)) continue;
                int dv = CharUnicodeInfo.GetDecimalDigitValue(c);
                sb.Append(dv >= 0 ? (char)('0' + dv) : c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Removes a single RP() character that directly follows the country code. Digits not
        /// starting with the country, or without that character after it, are returned as they are.
        /// </summary>
        private static string StripLocalLeadingZero(string digits, string country)
        {
            if (!digits.StartsWith(country, StringComparison.Ordinal))
            {
                return digits;
            }

            string rest = digits.Substring(country.Length);
            if (!rest.StartsWith(Localization2.UiStrings.RP(), StringComparison.Ordinal))
            {
                return digits;
            }

            return country + rest.Substring(1);
        }

        private static string SanitizeCountryCode(string candidate)
        {
            string digits = ToAsciiDigits(candidate);
            return digits.Length == 0 ? Localization2.UiStrings.gwC() : digits;
        }
    }
}
