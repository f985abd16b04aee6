/*
 * Holds the inputs for printing a root disclosure comparison: the statement kind, the current
 * as-of date, an optional previous as-of date and a subtitle. It is fixed to the Analytical
 * template.
 */
using RalveDor.AppReports;
using RalveDor.AppReports.Common;
using System;
using System.Drawing.Printing;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

namespace RalveDor.AppReports.Builders
{
    public sealed class RootDisclosureComparisonPrintRequest : StatementPrintRequest
    {
        /// <summary>
        /// CurrentCompanyName is read in the base-constructor call, so it must be a static member
        /// visible here, not an instance one.
        /// </summary>
        public RootDisclosureComparisonPrintRequest(
            bool isIncomeStatement,
            DateTime currentAsOfDate,
            DateTime? previousAsOfDate,
            string subTitle)
            : base(StatementPrintTemplate.Analytical, CurrentCompanyName)
        {
            IsIncomeStatement = isIncomeStatement;
            CurrentAsOfDate = currentAsOfDate;
            PreviousAsOfDate = previousAsOfDate;
            SubTitle = subTitle;
        }

        public bool IsIncomeStatement { get; }
        public DateTime CurrentAsOfDate { get; }
        public DateTime? PreviousAsOfDate { get; }
        public string SubTitle { get; }
    }

}
