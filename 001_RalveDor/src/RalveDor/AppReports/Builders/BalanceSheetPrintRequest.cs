/*
 * Holds the options for printing a balance sheet as read-only values set once in the constructor,
 * and derives the statement title from two of those flags.
 */
using System;

namespace RalveDor.AppReports.Builders
{
    public sealed class BalanceSheetPrintRequest : StatementPrintRequest
    {
        /// <summary>
        /// The template and company name go to the base request. When the last two arguments are
        /// omitted, the opening previous-year caption stays null and summary layout is false.
        /// </summary>
        public BalanceSheetPrintRequest(StatementPrintTemplate template,
            bool interimMode,
            DateTime asOfDate,
            string subTitle,
            string currentYearCaption,
            string previousYearCaption,
            string companyName,
            string openingPreviousYearCaption = null,
            bool summaryLayout = false)
            : base(template, companyName)
        {
            InterimMode = interimMode;
            AsOfDate = asOfDate;
            SubTitle = subTitle;
            CurrentYearCaption = currentYearCaption;
            PreviousYearCaption = previousYearCaption;
            OpeningPreviousYearCaption = openingPreviousYearCaption;
            SummaryLayout = summaryLayout;
        }

        public bool InterimMode { get; }
        public bool SummaryLayout { get; }
        public DateTime AsOfDate { get; }
        public string SubTitle { get; }
        public string CurrentYearCaption { get; }
        public string PreviousYearCaption { get; }
        public string OpeningPreviousYearCaption { get; }

        /// <summary>
        /// The title is not stored. Each read passes the interim and summary flags to the report
        /// builder and returns its result.
        /// </summary>
        public string StatementTitle
        {
            get { return BalanceSheetStatementReportBuilder.StatementTitleFor(InterimMode, SummaryLayout); }
        }
    }
}
