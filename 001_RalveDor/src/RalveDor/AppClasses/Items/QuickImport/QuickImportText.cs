/*
 * Turns raw spreadsheet cell text into ASCII digits, positive integers and calendar dates for the
 * quick-import stages. Both parsers first normalise Arabic-Indic and Persian digits through
 * NormalizeDigits. ParseDateStrict then tries full-date formats, month-only formats, and two regex
 * forms with two-digit years, returning null when none fits so a caller can report the cell rather
 * than drop it.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppClasses.Items.QuickImport
{
    /// <summary>Text helpers for quick-import cells: digit normalisation, positive
    /// integers and strict date parsing.</summary>
    public static class QuickImportText
    {
        /// <summary>Arabic-Indic and Persian digits become ASCII digits; null => "".</summary>
        public static string NormalizeDigits(string s)
        {
            // Null and empty both give an empty string, so callers can chain string methods
            // without a null check.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // Each digit maps by its offset from its range's zero: '۷' minus '۰' is 7, giving
                // '7'; every other character is copied unchanged.
                if (ch >= '٠' && ch <= '٩') sb.Append((char)('0' + (ch - '٠')));
                else if (ch >= '۰' && ch <= '۹') sb.Append((char)('0' + (ch - '۰')));
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>A positive whole number, or 0 when the text is not one.</summary>
        public static int ParsePositiveInt(string raw)
        {
            // Null becomes empty before normalising, and whitespace is trimmed afterwards so the
            // pattern sees only the number.
            string s = NormalizeDigits(raw ?? string.Empty).Trim();
            if (!Regex.IsMatch(s, UiStrings.PositiveIntPattern())) return 0;
            // Invariant culture keeps the parse independent of the machine's locale.
            int value = int.Parse(s, CultureInfo.InvariantCulture);
            // Zero collapses to 0, the same value returned for text that is not a number.
            return value <= 0 ? 0 : value;
        }

        /// <summary>
        /// Strict date parse: full dates first, then month-only dates (first or last day
        /// of the month), then two-digit-year forms. Returns null when nothing fits.
        /// </summary>
        public static DateTime? ParseDateStrict(string raw, bool monthOnlyMeansEndOfMonth)
        {
            // Right-to-left (U+200F) and left-to-right (U+200E) marks become spaces, so marks at
            // either end are trimmed away.
            string s = NormalizeDigits(raw ?? string.Empty).Replace('\u200F', ' ').Replace('\u200E', ' ').Trim();
            if (s.Length == 0) return null;
            CultureInfo culture = CultureInfo.InvariantCulture;
            DateTimeStyles styles = DateTimeStyles.None;
            DateTime parsed;
            // The text is accepted if any one format matches it exactly, under invariant culture
            // and with no extra whitespace allowed.
            if (DateTime.TryParseExact(s, new[]
                {
                    UiStrings.FullDateFormat1(), UiStrings.FullDateFormat2(), UiStrings.FullDateFormat3(),
                    UiStrings.FullDateFormat4(), UiStrings.FullDateFormat5(), UiStrings.FullDateFormat6(),
                    UiStrings.FullDateFormat7(), UiStrings.FullDateFormat8(), UiStrings.FullDateFormat9(),
                    UiStrings.FullDateFormat10(), UiStrings.FullDateFormat11(), UiStrings.FullDateFormat12(),
                    UiStrings.FullDateFormat13()
                }, culture, styles, out parsed))
            {
                // Any time part is discarded so only the calendar day is returned.
                return parsed.Date;
            }
            // Month-only forms are tried only after every full-date form fails, so a text that
            // carries a day never loses it.
            if (DateTime.TryParseExact(s, new[]
                {
                    UiStrings.MonthDateFormat1(), UiStrings.MonthDateFormat2(), UiStrings.MonthDateFormat3(),
                    UiStrings.MonthDateFormat4(), UiStrings.MonthDateFormat5(), UiStrings.MonthDateFormat6(),
                    UiStrings.MonthDateFormat7(), UiStrings.MonthDateFormat8(), UiStrings.MonthDateFormat9(),
                    UiStrings.MonthDateFormat10()
                }, culture, styles, out parsed))
            {
                // The parsed day is ignored; MonthDate picks the first or last day of the month.
                return MonthDate(parsed, monthOnlyMeansEndOfMonth);
            }
            Match match = Regex.Match(s, UiStrings.ShortMonthYearPattern());
            if (match.Success)
            {
                // Group 1 is the month and group 2 the year within 2000 onward: month 7 and year
                // 26 give July 2026.
                int month = int.Parse(match.Groups[1].Value, culture);
                int year = 2000 + int.Parse(match.Groups[2].Value, culture);
                // An out-of-range month returns null instead of letting the DateTime constructor
                // throw.
                if (month < 1 || month > 12) return null;
                return MonthDate(new DateTime(year, month, 1), monthOnlyMeansEndOfMonth);
            }
            match = Regex.Match(s, UiStrings.ShortDayMonthYearPattern());
            if (match.Success)
            {
                int day = int.Parse(match.Groups[1].Value, culture);
                int month = int.Parse(match.Groups[2].Value, culture);
                int year = 2000 + int.Parse(match.Groups[3].Value, culture);
                // The day is checked against the real month length, so day 29 of month 2 passes
                // for year 24 (2024) but fails for year 25.
                if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return null;
                return new DateTime(year, month, day);
            }
            return null;
        }

        /// <summary>
        /// With endOfMonth, month 2 of 2024 gives the 29th through DaysInMonth; otherwise the
        /// result is day 1.
        /// </summary>
        private static DateTime MonthDate(DateTime date, bool endOfMonth)
        {
            if (!endOfMonth) return new DateTime(date.Year, date.Month, 1);
            return new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));
        }
    }
}
