/*
 * Maps quick-period keys to concrete date ranges and "as of" dates, each checked against an
 * optional fiscal year. ReportPeriods handles ranges and ReportAsOfPeriods handles single dates.
 * Each has a Chips list of key/caption pairs, and the lookup and resolve methods all search that
 * list. Both resolvers take the time part off today's date, and both treat a null year as the
 * calendar year holding today.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Captions of the report bar's own controls.</summary>
    public static class ReportsStrings
    {
        public const string ActivityAll = "all";
        /// <summary>
        /// Each of these constants holds its own member name through nameof, unlike ActivityAll,
        /// which is a literal.
        /// </summary>
        public const string PeriodGroup = nameof(PeriodGroup);
        public const string PeriodTip = nameof(PeriodTip);
        public const string PeriodAllTip = nameof(PeriodAllTip);
        public const string PeriodSelectedNone = nameof(PeriodSelectedNone);
        public const string FromDate = nameof(FromDate);
        public const string ToDate = nameof(ToDate);
        public const string AsOfDate = nameof(AsOfDate);
        public const string ComparisonAuto = nameof(ComparisonAuto);
        public const string ComparisonFiscalYears = nameof(ComparisonFiscalYears);
        public const string ComparisonNone = nameof(ComparisonNone);
        public const string ComparisonPeriodLabel = nameof(ComparisonPeriodLabel);
        public const string ComparisonYearLabel = nameof(ComparisonYearLabel);
    }

    /// <summary>
    /// The quick periods of a date-range report (key, caption), resolved against the selected
    /// fiscal year: a period reaching outside the year uses the year's own range instead.
    /// </summary>
    public static class ReportPeriods
    {
        /// <summary>
        /// The key comes from a method call rather than a literal, so it is set at class
        /// initialisation; Resolve returns null for it as for any key it does not handle.
        /// </summary>
        public static readonly string Custom = Localization2.UiStrings.HDs();
        public const string Today = "today";
        public const string ThisMonth = "month";
        public const string ThisQuarter = "quarter";
        public const string CurrentFiscalYear = "fy";
        public const string PreviousFiscalYear = "prevfy";

        /// <summary>
        /// Captions here are the member names via nameof, and lookups take the first pair whose key
        /// matches.
        /// </summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> Chips = new[]
        {
            new KeyValuePair<string, string>(Today, nameof(Today)),
            new KeyValuePair<string, string>(ThisMonth, nameof(ThisMonth)),
            new KeyValuePair<string, string>(ThisQuarter, nameof(ThisQuarter)),
            new KeyValuePair<string, string>(CurrentFiscalYear, nameof(CurrentFiscalYear)),
            new KeyValuePair<string, string>(PreviousFiscalYear, nameof(PreviousFiscalYear)),
            new KeyValuePair<string, string>(Custom, nameof(Custom))
        };

        /// <summary>A known key in its listed form; anything else trimmed as given.</summary>
        public static string Normalize(string key)
        {
            string trimmed = (key ?? string.Empty).Trim();
            KeyValuePair<string, string> chip = Chips.FirstOrDefault(c => string.Equals(c.Key, trimmed, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a KeyValuePair yields one with a null Key when nothing matches,
            // which is what sends unknown input back trimmed; a null key becomes the empty string.
            return chip.Key ?? trimmed;
        }

        public static bool IsKnown(string key)
        {
            string normalized = Normalize(key);
            // Comparison is ordinal because Normalize has already folded case for any listed key.
            return Chips.Any(c => string.Equals(c.Key, normalized, StringComparison.Ordinal));
        }

        public static string CaptionOf(string key)
        {
            string normalized = Normalize(key);
            KeyValuePair<string, string> chip = Chips.FirstOrDefault(c => string.Equals(c.Key, normalized, StringComparison.Ordinal));
            // An unknown key is returned as its own caption.
            return chip.Value ?? normalized;
        }

        /// <summary>Null for Custom and unknown keys. Without a year, the calendar year stands in for it.</summary>
        public static ReportPeriodRange Resolve(string key, ReportFiscalYear year, DateTime today)
        {
            today = today.Date;
            string normalized = Normalize(key);
            // Without a year, current-year and previous-year keys use 1 January of today's
            // calendar year as the year start.
            DateTime yearStart = year != null ? year.Start : new DateTime(today.Year, 1, 1);
            DateTime from, to;
            if (normalized == Today) { from = today; to = today; }
            else if (normalized == ThisMonth) { from = new DateTime(today.Year, today.Month, 1); to = today; }
            else if (normalized == ThisQuarter) { from = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1); to = today; }
            else if (normalized == CurrentFiscalYear) { from = yearStart; to = ReportDateGuard.DefaultTo(year, today); }
            else if (normalized == PreviousFiscalYear)
            {
                // The previous year is one year back from the start through the day before it, and
                // it is returned unclipped with the trailing flag set.
                from = yearStart.AddYears(-1);
                to = yearStart.AddDays(-1);
                return new ReportPeriodRange(from, to, from, to, true);
            }
            else return null;

            // A range inside the year is used as computed; one crossing a year boundary, such as a
            // quarter starting before the year begins, puts the year's own start and DefaultTo end
            // in the first two arguments and the computed range in the last two.
            if (year == null || (from >= year.Start && to <= year.End))
            {
                return new ReportPeriodRange(from, to, from, to);
            }
            return new ReportPeriodRange(year.Start, ReportDateGuard.DefaultTo(year, today), from, to);
        }
    }

    /// <summary>A resolved "as of" date, or why it cannot be used in the selected year.</summary>
    public sealed class ReportAsOfDate
    {
        public DateTime Date { get; set; }
        public bool Available { get; set; }
        public string Reason { get; set; }
        public bool UsePreviousFiscalYear { get; set; }
    }

    /// <summary>The quick dates of an "as of" report (key, caption), resolved against the selected fiscal year.</summary>
    public static class ReportAsOfPeriods
    {
        public const string Today = "today";
        public const string LastMonthEnd = "monthend";
        public const string PreviousFiscalYearEnd = "prevfyend";

        public static readonly IReadOnlyList<KeyValuePair<string, string>> Chips = new[]
        {
            new KeyValuePair<string, string>(Today, nameof(Today)),
            new KeyValuePair<string, string>(LastMonthEnd, nameof(LastMonthEnd)),
            new KeyValuePair<string, string>(ReportPeriods.CurrentFiscalYear, "نهاية السنة المالية"),
            new KeyValuePair<string, string>(PreviousFiscalYearEnd, nameof(PreviousFiscalYearEnd)),
            new KeyValuePair<string, string>(ReportPeriods.Custom, "مخصص")
        };

        /// <summary>
        /// Matching is case-insensitive on the trimmed key. Custom and the shared fiscal-year key
        /// count as known.
        /// </summary>
        public static bool IsKnown(string key)
        {
            return Chips.Any(c => string.Equals(c.Key, (key ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public static string CaptionOf(string key)
        {
            KeyValuePair<string, string> chip = Chips.FirstOrDefault(c => string.Equals(c.Key, (key ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            // An unknown key is returned untrimmed and may be null.
            return chip.Value ?? key;
        }

        public static string TooltipOf(string key, bool hasFiscalYearPicker)
        {
            // The hint is added only for the exact lowercase key, because this test neither trims
            // nor ignores case.
            if (!hasFiscalYearPicker && string.Equals(key, ReportPeriods.CurrentFiscalYear, StringComparison.Ordinal))
            {
                return CaptionOf(key) + " — يحتاج اختيار سنة مالية";
            }
            return CaptionOf(key);
        }

        /// <summary>Null for Custom and unknown keys.</summary>
        public static ReportAsOfDate Resolve(string key, ReportFiscalYear year, DateTime today)
        {
            today = today.Date;
            string normalized = (key ?? string.Empty).Trim();
            DateTime date;
            if (string.Equals(normalized, Today, StringComparison.OrdinalIgnoreCase)) date = today;
            else if (string.Equals(normalized, LastMonthEnd, StringComparison.OrdinalIgnoreCase)) date = new DateTime(today.Year, today.Month, 1).AddDays(-1);
            else if (string.Equals(normalized, ReportPeriods.CurrentFiscalYear, StringComparison.OrdinalIgnoreCase)) date = year != null ? year.End : new DateTime(today.Year, 12, 31);
            else if (string.Equals(normalized, PreviousFiscalYearEnd, StringComparison.OrdinalIgnoreCase))
            {
                // This date is always marked available and is not checked against the year. With
                // no year it is 31 December of the previous calendar year.
                return new ReportAsOfDate { UsePreviousFiscalYear = true, Available = true, Date = year != null ? year.Start.AddDays(-1) : new DateTime(today.Year - 1, 12, 31) };
            }
            else return null;

            // With no year every date counts as available.
            bool available = year == null || year.Contains(date);
            return new ReportAsOfDate
            {
                Date = date,
                Available = available,
                Reason = available ? null : "التاريخ " + MelroliaFormats.FormatDate(date) + " خارج السنة المالية (" + year.RangeText + ")."
            };
        }
    }
}
