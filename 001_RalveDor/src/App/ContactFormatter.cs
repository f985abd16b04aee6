/*
 * Builds display text for a company's contact details from the values in AppSettings2.Default. The
 * public getters read one setting each, trim it and handle blanks. Text with no Arabic-block
 * characters is returned as it is, and other text goes to a private translator that applies
 * ordered UiStrings matches and replacements. The class also formats a person's name, joins up to
 * three labelled parts and maps currency names. It keeps no state of its own, so its methods can
 * be called in any order.
 */
using System;

namespace App
{
    internal static class ContactFormatter
    {
        /// <summary>
        /// A non-blank ComEnglishName wins outright. Failing that, a blank ComName gives a fixed
        /// UiStrings text, and ComName with no Arabic-block characters is returned trimmed. Text
        /// containing the aH value gives the aag value, and anything else is translated.
        /// </summary>
        public static string GetCompanyName()
        {
            string English = AppSettings2.Default.ComEnglishName;
            if (!string.IsNullOrWhiteSpace(English))
            {
                return English.Trim();
            }

            // The null coalescing means IsLatinText and Contains below never receive null.
            string Current = AppSettings2.Default.ComName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(Current))
            {
                return Localization2.UiStrings.aaa();
            }

            if (IsLatinText(Current))
            {
                return Current.Trim();
            }

            if (Current.Contains(Localization2.UiStrings.aH()))
            {
                return Localization2.UiStrings.aag();
            }

            return TranslateCompanyName(Current);
        }

        /// <summary>
        /// Blank input gives an empty string rather than a placeholder, so callers can drop the
        /// line. Latin text is returned trimmed and all other text is translated.
        /// </summary>
        public static string GetAddress()
        {
            string Current = AppSettings2.Default.ComAddress ?? string.Empty;
            if (string.IsNullOrWhiteSpace(Current))
            {
                return string.Empty;
            }

            if (IsLatinText(Current))
            {
                return Current.Trim();
            }

            return TranslateAddress(Current);
        }

        /// <summary>
        /// This follows the same steps as GetAddress but uses TranslateActivity, which matches
        /// whole phrases instead of replacing fragments.
        /// </summary>
        public static string GetActivity()
        {
            string Current = AppSettings2.Default.ComActivity ?? string.Empty;
            if (string.IsNullOrWhiteSpace(Current))
            {
                return string.Empty;
            }

            if (IsLatinText(Current))
            {
                return Current.Trim();
            }

            return TranslateActivity(Current);
        }

        public static string GetPhone()
        {
            // ComPhone1 is read only when ComPhone is null or whitespace, so a filled ComPhone
            // always takes priority.
            string Current = AppSettings2.Default.ComPhone ?? string.Empty;
            if (string.IsNullOrWhiteSpace(Current))
            {
                Current = AppSettings2.Default.ComPhone1 ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(Current))
            {
                return string.Empty;
            }

            // Trimming comes before the prefix test, so leading spaces cannot hide a prefix that
            // is already there.
            Current = Current.Trim();
            // Both prefix checks ignore case. The aah text is added only when the number starts
            // with neither the aaH value nor the ac value, which keeps the prefix from being added
            // twice.
            if (!Current.StartsWith(Localization2.UiStrings.aaH(), StringComparison.OrdinalIgnoreCase) &&
                !Current.StartsWith(Localization2.UiStrings.ac(), StringComparison.OrdinalIgnoreCase))
            {
                return Localization2.UiStrings.aah() + Current;
            }

            return Current;
        }

        /// <summary>
        /// A blank name gives a fixed text. A trimmed name equal to the aai value, ignoring case,
        /// becomes the aaJ value, and any other name comes back trimmed.
        /// </summary>
        public static string FormatName(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return Localization2.UiStrings.aaI();
            }

            string normalized = fullName.Trim();
            if (normalized.Equals(Localization2.UiStrings.aai(), StringComparison.OrdinalIgnoreCase))
            {
                return Localization2.UiStrings.aaJ();
            }

            return normalized;
        }

        /// <summary>
        /// Each non-blank part gets its own UiStrings label prefix, and blank parts are dropped. If
        /// first and third are filled but second is blank, the result is two labelled items with a
        /// single separator between them.
        /// </summary>
        public static string JoinContactParts(string first, string second, string third)
        {
            // Only the first part goes through ReportHelpers.TrimOrDefault. The second and third
            // are trimmed directly after the blank check.
            string firstText = ReportHelpers.TrimOrDefault(first, Localization2.UiStrings.EmptyValueText());
            string[] parts = new[]
            {
                string.IsNullOrWhiteSpace(firstText) ? null : Localization2.UiStrings.aaj() + firstText,
                string.IsNullOrWhiteSpace(second) ? null : Localization2.UiStrings.aaK() + second.Trim(),
                string.IsNullOrWhiteSpace(third) ? null : Localization2.UiStrings.aak() + third.Trim()
            };

            // The null slots from the array are filtered out here. Passing them to string.Join
            // would leave empty entries with doubled separators.
            var result = new System.Collections.Generic.List<string>();
            foreach (string part in parts)
            {
                if (!string.IsNullOrWhiteSpace(part))
                {
                    result.Add(part);
                }
            }

            return string.Join(Localization2.UiStrings.PayTypeSeparator(), result);
        }

        public static string TranslateCurrencyName(string currencyName)
        {
            if (string.IsNullOrWhiteSpace(currencyName))
            {
                return string.Empty;
            }

            string normalized = currencyName.Trim();
            // The rules are tried in order and the first match wins. Contains is ordinal and
            // case-sensitive, while Equals ignores case. An unmatched currency name is returned trimmed.
            if (normalized.Contains(Localization2.UiStrings.aaL()) ||
                normalized.Equals(Localization2.UiStrings.aal(), StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals(Localization2.UiStrings.aaM(), StringComparison.OrdinalIgnoreCase))
            {
                return Localization2.UiStrings.aam();
            }

            if (normalized.Contains(Localization2.UiStrings.aaN()) ||
                normalized.Equals(Localization2.UiStrings.aan(), StringComparison.OrdinalIgnoreCase))
            {
                return Localization2.UiStrings.aaO();
            }

            if (normalized.Contains(Localization2.UiStrings.aao()) ||
                normalized.Equals(Localization2.UiStrings.aaP(), StringComparison.OrdinalIgnoreCase))
            {
                return Localization2.UiStrings.aap();
            }

            if (normalized.Contains(Localization2.UiStrings.aaQ()) ||
                normalized.Equals(Localization2.UiStrings.aaq(), StringComparison.OrdinalIgnoreCase))
            {
                return Localization2.UiStrings.aaR();
            }

            return normalized;
        }

        /// <summary>
        /// Whitespace-only text counts as Latin. Any single character in U+0600 to U+06FF makes the
        /// result false, so "abc 12" gives true. Other scripts, digits and punctuation all count as
        /// Latin.
        /// </summary>
        private static bool IsLatinText(string Current)
        {
            if (string.IsNullOrWhiteSpace(Current))
            {
                return true;
            }

            foreach (char item in Current)
            {
                if (item >= '\u0600' && item <= '\u06ff')
                {
                    return false;
                }
            }

            return true;
        }

        private static string TranslateCompanyName(string Current)
        {
            if (string.IsNullOrWhiteSpace(Current))
            {
                return string.Empty;
            }

            string normalized = Current.Trim();
            // This check repeats the one in GetCompanyName, so the method gives the same answer
            // when called on its own.
            if (normalized.Contains(Localization2.UiStrings.aH()))
            {
                return Localization2.UiStrings.aag();
            }

            // Each Replace is ordinal and works on the output of the previous one. An earlier swap
            // can therefore create or remove text that a later one looks for, and reordering these
            // calls can change results. Two different sources map to the aas value, and two map to
            // the aaX value.
            normalized = normalized
                .Replace(Localization2.UiStrings.aar(), Localization2.UiStrings.EmptyValueText())
                .Replace(Localization2.UiStrings.aaS(), Localization2.UiStrings.aas())
                .Replace(Localization2.UiStrings.aaT(), Localization2.UiStrings.aas())
                .Replace(Localization2.UiStrings.aat(), Localization2.UiStrings.aaU())
                .Replace(Localization2.UiStrings.aau(), Localization2.UiStrings.aaV())
                .Replace(Localization2.UiStrings.aav(), Localization2.UiStrings.aaW())
                .Replace(Localization2.UiStrings.aaw(), Localization2.UiStrings.aaX())
                .Replace(Localization2.UiStrings.aax(), Localization2.UiStrings.aaX())
                .Trim();

            // If the replacements leave nothing but whitespace, the fixed aaY text is returned in
            // place of a blank name.
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }

            return Localization2.UiStrings.aaY();
        }

        private static string TranslateAddress(string Current)
        {
            if (string.IsNullOrWhiteSpace(Current))
            {
                return string.Empty;
            }

            // The replacements are chained in order, as in TranslateCompanyName. The final Trim
            // removes edge whitespace that the substitutions may leave behind.
            return Current.Trim()
                .Replace(Localization2.UiStrings.aay(), Localization2.UiStrings.aaZ())
                .Replace(Localization2.UiStrings.aaz(), Localization2.UiStrings.aBA())
                .Replace(Localization2.UiStrings.aBa(), Localization2.UiStrings.aBB())
                .Replace(Localization2.UiStrings.aBb(), Localization2.UiStrings.aBC())
                .Replace(Localization2.UiStrings.aBc(), Localization2.UiStrings.aBD())
                .Replace(Localization2.UiStrings.aBd(), Localization2.UiStrings.aBE())
                .Replace(Localization2.UiStrings.aBe(), Localization2.UiStrings.aBF())
                .Replace(Localization2.UiStrings.aBf(), Localization2.UiStrings.aBG())
                .Replace(Localization2.UiStrings.aBg(), Localization2.UiStrings.aBH())
                .Replace(Localization2.UiStrings.aBh(), Localization2.UiStrings.aBI())
                .Replace(Localization2.UiStrings.aBi(), Localization2.UiStrings.aBJ())
                .Trim();
        }

        private static string TranslateActivity(string Current)
        {
            if (string.IsNullOrWhiteSpace(Current))
            {
                return string.Empty;
            }

            string normalized = Current.Trim();
            // An exact match, ignoring case, is tested before the substring checks, so it cannot
            // be overridden by them. The first rule that matches wins, and unmatched text is
            // returned trimmed.
            if (normalized.Equals(Localization2.UiStrings.aBi(), StringComparison.OrdinalIgnoreCase))
            {
                return Localization2.UiStrings.aBj();
            }

            if (normalized.Contains(Localization2.UiStrings.aBK()) || normalized.Contains(Localization2.UiStrings.aBk()))
            {
                return Localization2.UiStrings.aBL();
            }

            if (normalized.Contains(Localization2.UiStrings.aBl()) || normalized.Contains(Localization2.UiStrings.aBM()))
            {
                return Localization2.UiStrings.aBm();
            }

            if (normalized.Contains(Localization2.UiStrings.aBN()))
            {
                return Localization2.UiStrings.aBn();
            }

            return normalized;
        }
    }
}
