global using MelroliaFormats = RalveDor.AppForms.WpfNative.DaqiqFormats;
using System;
using System.Globalization;
using System.Text;

namespace RalveDor.AppForms.WpfNative
{
    // تنسيقات التاريخ والوقت والعملة.
    public static class DaqiqFormats
    {
        /// <summary>Hidden not-available mark of the accounts table, named by BalanceSheetStatementReportBuilder.cs: returns its own name.</summary>
        public const string AccountsTableStandardNa = nameof(AccountsTableStandardNa);

        /// <summary>
        /// Patterns are always applied with the invariant culture, so "/" and ":" come out
        /// literally. Under another culture, "/" would become that culture's date separator.
        /// </summary>
        public const string Date = "yyyy/MM/dd";
        public const string DateFormat = Date;
        public const string DateTime = "yyyy/MM/dd HH:mm";
        public const string DateTimeSeconds = "yyyy/MM/dd HH:mm:ss";
        public const string Time = "HH:mm";
        /// <summary>Date for codes and keys (run codes): year-month-day with dashes.</summary>
        public const string IsoDate = "yyyy-MM-dd";
        /// <summary>Grouped whole numbers, the Money pattern with no decimals.</summary>
        public const string Number = "n0";
        /// <summary>Grid money columns: the Money pattern with two decimals.</summary>
        public const string MoneyColumnFormat = "n2";
        /// <summary>Grid date columns: the Date pattern.</summary>
        public const string DateColumnFormat = Date;
        /// <summary>Grid rate and quantity columns: the Money pattern with four decimals.</summary>
        public const string NumericColumnFormat = "n4";
        public const int MaxMoneyDecimals = 7;
        // Grid number patterns: whole numbers, hours with two decimals, quantities with three.
        public const string Hours = "N2";
        public const string Quantity = "N3";
        /// <summary>Brackets around a negative amount and the empty-value dash.</summary>
        public const string OpenParen = "(";
        public const string CloseParen = ")";
        public const string Dash = "—";
        /// <summary>The currency suffix after an amount; hidden, so its own name.</summary>
        public const string RiyalSpaced = nameof(RiyalSpaced);

        public static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Formats a date with the shared YYYY/MM/DD project pattern using invariant Latin digits and separator.
        /// </summary>
        public static string FormatDate(DateTime value)
        {
            return value.ToString(Date, Culture);
        }

        /// <summary>
        /// Formats a nullable date with the YYYY/MM/DD pattern, returning the given empty text when there is no value.
        /// </summary>
        public static string FormatDate(DateTime? value, string empty = "")
        {
            // A null empty text gives an empty string rather than null.
            return value.HasValue ? FormatDate(value.Value) : (empty ?? string.Empty);
        }

        /// <summary>
        /// Formats a date and time with the shared YYYY/MM/DD HH:mm project pattern.
        /// </summary>
        public static string FormatDateTime(DateTime value)
        {
            return value.ToString(DateTime, Culture);
        }

        /// <summary>
        /// Formats a nullable date and time with YYYY/MM/DD HH:mm, returning the given empty text when there is no value.
        /// </summary>
        public static string FormatDateTime(DateTime? value, string empty = "")
        {
            return value.HasValue ? FormatDateTime(value.Value) : (empty ?? string.Empty);
        }

        /// <summary>
        /// Formats the time portion with the fixed HH:mm project pattern.
        /// </summary>
        public static string FormatTime(DateTime value)
        {
            return value.ToString(Time, Culture);
        }

        /// <summary>
        /// Builds the grouped number format with decimals clamped to 0..7. Example: 2 gives "n2",
        /// -1 gives "n0", and 9 gives "n7".
        /// </summary>
        public static string Money(int decimals)
        {
            return "n" + ClampDecimals(decimals).ToString(Culture);
        }

        /// <summary>
        /// Formats monetary values with the shared grouped number pattern and configured decimal count.
        /// </summary>
        public static string FormatMoney(decimal value, int decimals = 0)
        {
            // Example: 1234.5m with 2 decimals gives "1,234.50".
            return value.ToString(Money(decimals), Culture);
        }

        /// <summary>
        /// Formats a nullable monetary value, returning the given empty text when there is no value.
        /// </summary>
        public static string FormatMoney(decimal? value, int decimals = 0, string empty = "")
        {
            return value.HasValue ? FormatMoney(value.Value, decimals) : (empty ?? string.Empty);
        }

        private static int ClampDecimals(int decimals)
        {
            if (decimals < 0)
            {
                return 0;
            }
            return decimals > MaxMoneyDecimals ? MaxMoneyDecimals : decimals;
        }

        /// <summary>
        /// Parses dates independent of calculation culture and accepts slash, dash, dot, backslash,
        /// dense digits, or an Arabic comma as the separator while keeping YYYY/MM/DD display fixed.
        /// </summary>
        public static bool TryParseDate(string text, out DateTime date)
        {
            // On failure, date is DateTime.MinValue.
            date = System.DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // Trimming after normalization also removes whitespace left at the ends once direction
            // marks are stripped.
            string normalized = NormalizeDigits(text).Trim();
            if (normalized.Length == 0)
            {
                return false;
            }

            // Split an optional time part off the date part by the first space or 'T'.
            string datePart = normalized;
            string timePart = null;
            // A space takes priority, and 'T' is searched only when there is no space. A separator
            // at index 0 leaves the whole text as the date part.
            int splitAt = normalized.IndexOf(' ');
            if (splitAt < 0)
            {
                splitAt = normalized.IndexOf('T');
            }
            if (splitAt > 0)
            {
                datePart = normalized.Substring(0, splitAt).Trim();
                timePart = normalized.Substring(splitAt + 1).Trim();
            }

            int year, month, day;
            if (!TryParseDatePart(datePart, out year, out month, out day))
            {
                return false;
            }

            int hour = 0, minute = 0, second = 0;
            if (!string.IsNullOrEmpty(timePart) && !TryParseTimePart(timePart, out hour, out minute, out second))
            {
                return false;
            }

            // These range checks must come before DaysInMonth, which throws for an out-of-range
            // year or month. The day check then rejects dates such as 2026/02/30.
            if (year < 1 || year > 9999 || month < 1 || month > 12)
            {
                return false;
            }
            if (day < 1 || day > System.DateTime.DaysInMonth(year, month))
            {
                return false;
            }
            date = new DateTime(year, month, day, hour, minute, second);
            return true;
        }

        /// <summary>
        /// Parses a date value with the same culture-independent rules and digit normalization
        /// used by the date input control.
        /// </summary>
        public static DateTime? ParseDate(string text)
        {
            DateTime value;
            return TryParseDate(text, out value) ? (DateTime?)value : null;
        }

        private static bool TryParseDatePart(string part, out int year, out int month, out int day)
        {
            year = month = day = 0;
            if (string.IsNullOrEmpty(part))
            {
                return false;
            }
            // RemoveEmptyEntries collapses repeated separators, so "2026//05/11" still gives three
            // pieces.
            string[] pieces = part.Split(new[] { '/', '-', '.', '\\', '،' }, StringSplitOptions.RemoveEmptyEntries);
            if (pieces.Length == 1)
            {
                // Dense digits such as 20260511 => year/month/day (YYYYMMDD).
                string dense = pieces[0];
                // Exactly eight ASCII digits are required, so the int.Parse calls below cannot
                // fail. Example: "20260511" gives 2026, 5, 11.
                if (dense.Length != 8 || !IsAsciiDigits(dense))
                {
                    return false;
                }
                year = int.Parse(dense.Substring(0, 4), Culture);
                month = int.Parse(dense.Substring(4, 2), Culture);
                day = int.Parse(dense.Substring(6, 2), Culture);
                return true;
            }
            if (pieces.Length != 3)
            {
                return false;
            }
            int a, b, c;
            if (!TryParseInt(pieces[0], out a) || !TryParseInt(pieces[1], out b) || !TryParseInt(pieces[2], out c))
            {
                return false;
            }

            // Determine which piece is the year.
            if (pieces[0].Length == 4 || a > 31)
            {
                year = a; month = b; day = c;
                return true;
            }
            // Example: "11/5/2026" takes 2026 directly, and "11/5/26" takes 2026 from the
            // two-digit last piece.
            if (pieces[2].Length == 4 || (c > 31 && pieces[2].Length > 2))
            {
                // Year last.
                year = c;
            }
            else if (pieces[2].Length <= 2)
            {
                // Short two-digit year (two-digit years are normalized to the 2000s for consistency).
                year = 2000 + c;
            }
            else
            {
                return false;
            }

            // The two remaining pieces are day and month: prefer day/month order, otherwise month/day.
            if (b <= 12)
            {
                // Day/month order wins whenever the middle piece can be a month. Example:
                // "05/11/2026" is 5 November, while "05/13/2026" falls through to month/day and
                // becomes 13 May.
                day = a; month = b;
            }
            else if (a <= 12)
            {
                month = a; day = b;
            }
            else
            {
                // Both pieces are over 12, so neither can be the month.
                return false;
            }
            return true;
        }

        private static bool TryParseTimePart(string part, out int hour, out int minute, out int second)
        {
            hour = minute = second = 0;
            string[] pieces = part.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            // Seconds are optional, so "14:30" and "14:30:15" are both accepted. Empty entries are
            // dropped, so "14::30" also passes.
            if (pieces.Length < 2 || pieces.Length > 3)
            {
                return false;
            }
            if (!TryParseInt(pieces[0], out hour) || !TryParseInt(pieces[1], out minute))
            {
                return false;
            }
            if (pieces.Length == 3 && !TryParseInt(pieces[2], out second))
            {
                return false;
            }
            // This is a 24-hour clock, so "24:00" is rejected.
            return hour >= 0 && hour < 24 && minute >= 0 && minute < 60 && second >= 0 && second < 60;
        }

        private static bool TryParseInt(string piece, out int value)
        {
            value = 0;
            // At most four ASCII digits are allowed, so the value stays within 0..9999 and cannot
            // overflow. NumberStyles.None also rules out signs and whitespace.
            if (string.IsNullOrEmpty(piece) || piece.Length > 4 || !IsAsciiDigits(piece))
            {
                return false;
            }
            return Int32.TryParse(piece, NumberStyles.None, Culture, out value);
        }

        private static bool IsAsciiDigits(string piece)
        {
            for (int i = 0; i < piece.Length; i++)
            {
                if (piece[i] < '0' || piece[i] > '9')
                {
                    return false;
                }
            }
            // An empty piece does not count as digits.
            return piece.Length > 0;
        }

        // يحول الأرقام العربية/الفارسية إلى ASCII ويحذف حروف الاتجاه غير المرئية.
        public static string NormalizeDigits(string text)
        {
            // Null or empty input yields an empty string, never null.
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Each range is ten consecutive code points, mapped by offset: U+0665 becomes '5'.
                if (c >= '\u0660' && c <= '\u0669')
                {
                    sb.Append((char)('0' + (c - '\u0660')));
                }
                else if (c >= '\u06F0' && c <= '\u06F9')
                {
                    sb.Append((char)('0' + (c - '\u06F0')));
                }
                else if (c == '\u200E' || c == '\u200F' || c == '\u061C' || (c >= '\u202A' && c <= '\u202E') || (c >= '\u2066' && c <= '\u2069'))
                {
                    // Bidirectional marks, embeddings, overrides and isolates are dropped. Left in
                    // place, they would fail the ASCII digit checks.
                    continue;
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
