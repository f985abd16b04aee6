using System;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// The report bar's date rules on a <see cref="ReportFiscalYear"/>, the same rules
    /// DaqiqReportDateGuard applies to the classic date editors: dates stay inside the fiscal
    /// year, the default runs from the year start to today (the year end for a closed or past
    /// year), and crossed dates are resolved in favour of From.
    /// </summary>
    public static class ReportDateGuard
    {
        /// <summary>A closed year, or today after the year end, gives the year end; today before the start gives the start.</summary>
        public static DateTime DefaultTo(ReportFiscalYear year, DateTime today)
        {
            today = today.Date;
            if (year == null) return today;
            if (year.IsClosed || today > year.End) return year.End;
            if (today < year.Start) return year.Start;
            return today;
        }

        public static ReportDateClamp DefaultRange(ReportFiscalYear year, DateTime today)
        {
            return new ReportDateClamp(year != null ? year.Start : today.Date, DefaultTo(year, today), false, null);
        }

        /// <summary>
        /// Empty dates take the defaults, both dates are kept inside the year, and a From after To
        /// moves To up to From. Adjusted is true when a given date was moved.
        /// </summary>
        public static ReportDateClamp NormalizeRange(DateTime? from, DateTime? to, ReportFiscalYear year, DateTime today)
        {
            ReportDateClamp defaults = DefaultRange(year, today);
            DateTime f = from.HasValue ? from.Value.Date : defaults.From;
            DateTime t = to.HasValue ? to.Value.Date : defaults.To;
            if (year != null)
            {
                f = Clamp(f, year);
                t = Clamp(t, year);
            }
            if (f > t) t = f;
            bool adjusted = (from.HasValue && from.Value.Date != f) || (to.HasValue && to.Value.Date != t);
            string message = adjusted
                ? "عُدّل النطاق ليبقى داخل السنة المالية: من " + MelroliaFormats.FormatDate(f) + " إلى " + MelroliaFormats.FormatDate(t)
                : null;
            return new ReportDateClamp(f, t, adjusted, message);
        }

        /// <summary>
        /// The same point of the comparison year: the current year's end maps to that year's end,
        /// any other date moves by the years between the two starts and is kept inside that year.
        /// </summary>
        public static DateTime MapToComparisonYear(DateTime asOf, ReportFiscalYear current, ReportFiscalYear comparison)
        {
            if (comparison == null) return asOf.Date;
            if (current != null && asOf.Date >= current.End) return comparison.End;
            int years = current != null ? comparison.Start.Year - current.Start.Year : comparison.End.Year - asOf.Year;
            return Clamp(asOf.Date.AddYears(years), comparison);
        }

        private static DateTime Clamp(DateTime date, ReportFiscalYear year)
        {
            if (date < year.Start) return year.Start;
            if (date > year.End) return year.End;
            return date;
        }
    }
}
