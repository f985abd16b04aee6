using System;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// A quick period resolved against a fiscal year: the range to apply, the range the period
    /// asked for before it was cut to the year, and whether it belongs to the previous year.
    /// </summary>
    public sealed class ReportPeriodRange
    {
        public ReportPeriodRange(DateTime from, DateTime to, DateTime rawFrom, DateTime rawTo, bool usePreviousFiscalYear = false)
        {
            From = from.Date;
            To = to.Date;
            RawFrom = rawFrom.Date;
            RawTo = rawTo.Date;
            UsePreviousFiscalYear = usePreviousFiscalYear;
        }

        public DateTime From { get; private set; }
        public DateTime To { get; private set; }
        public DateTime RawFrom { get; private set; }
        public DateTime RawTo { get; private set; }
        public bool UsePreviousFiscalYear { get; private set; }

        /// <summary>True when the applied range differs from the one the period asked for.</summary>
        public bool Clamped { get { return From != RawFrom || To != RawTo; } }

        /// <summary>Days in the applied range, both ends included.</summary>
        public int Days { get { return (int)(To - From).TotalDays + 1; } }
    }

    /// <summary>A date range after the report's rules were applied, with the notice when they moved it.</summary>
    public sealed class ReportDateClamp
    {
        public ReportDateClamp(DateTime from, DateTime to, bool adjusted, string message)
        {
            From = from.Date;
            To = to.Date;
            Adjusted = adjusted;
            Message = message;
        }

        public DateTime From { get; private set; }
        public DateTime To { get; private set; }
        public bool Adjusted { get; private set; }
        public string Message { get; private set; }
    }
}
