/*
 * Supplies the company-cost report screen. The host class gives its base a permission key and an
 * Arabic title, and when asked for a report surface it builds a CompanyCostReportSurface from the
 * SalesStatements namespace, passing itself and the permissions. An internal class in that
 * namespace holds one loaded result: statement rows, a print table, a total row, an account count,
 * three boolean switches, an amount format, a validation state and service totals.
 */
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppForms.WpfNative.Reports.Screens;
using RalveDor.AppReports.Common;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// Native WPF host for companyCost (markaz taklifat al-sharika).
    /// </summary>
    public sealed class FrmCompanyCostWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey { get { return "companyCost"; } }
        protected override string TitleText { get { return "مركز تكاليف الشركة"; } }
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            // The global:: prefix points at the top-level SalesStatements namespace. The surface
            // gets this host as well as the permissions it is given.
            return new global::SalesStatements.CompanyCostReportSurface(this, permissions);
        }
    }
}

namespace SalesStatements
{
    /// <summary>
    /// Rows is readonly and created with the object, so a holder always has a list to add to. The
    /// other fields are plain public slots.
    /// </summary>
    internal sealed class CompanyCostData
    {
        public readonly List<RalveDor.AppForms.WpfNative.Reports.StatementRow> Rows = new List<RalveDor.AppForms.WpfNative.Reports.StatementRow>();
        public System.Data.DataTable PrintTable;
        public RalveDor.AppForms.WpfNative.Reports.StatementRow Total;
        public int AccountCount;
        public bool IncludeLiabilities;
        public bool IncludeEquity;
        public bool NetOnly;
        /// <summary>
        /// Format, Validation and Totals all start with non-null defaults. Format uses two
        /// decimals, so readers never meet null before a load replaces them.
        /// </summary>
        public RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat Format = RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat.FromDecimals(2, true, true);
        public RalveDor.AppForms.WpfNative.Reports.ReportValidationState Validation = RalveDor.AppForms.WpfNative.Reports.ReportValidationState.Empty;
        public RalveDor.AppReports.Common.MelroliaCompanyCostService.CompanyCostTotals Totals = new RalveDor.AppReports.Common.MelroliaCompanyCostService.CompanyCostTotals();
    }
}
