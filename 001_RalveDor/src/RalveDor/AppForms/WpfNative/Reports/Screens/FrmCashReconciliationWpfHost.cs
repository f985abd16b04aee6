/*
 * Defines the cash reconciliation screen: the host supplies the permission key and title, and
 * creates a DailyReconcileSurface. CashReconciliationData is that surface's payload. It holds the
 * list of statement rows, a separate total row, the raw print table, the all-cash-boxes and
 * journal flags, an overdrawn count, and an amount format and validation state.
 */
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using RalveDor.Classes;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>WPF host for the cash reconciliation report.</summary>
    public sealed class FrmCashReconciliationWpfHost : MelroliaReportHost
    {
        #region Report-specific overrides

        protected override string LegacyPermissionKey => Localization2.UiStrings.ReportsCashReconciliation();

        protected override string TitleText => Localization2.UiStrings.ReportsJardNaqdTitle();

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
            => new SalesStatements.DailyReconcileSurface(this, permissions);

        #endregion
    }
}

namespace SalesStatements
{
    internal sealed class CashReconciliationData
    {
        #region Fields
        /// <summary>
        /// Separate total row, held outside Rows; it is unset until assigned.
        /// </summary>
        public RalveDor.AppForms.WpfNative.Reports.StatementRow
            Total;

        public System.Data.DataTable PrintTable;

        public readonly List<RalveDor.AppForms.WpfNative.Reports.StatementRow> Rows =
            new List<RalveDor.AppForms.WpfNative.Reports.StatementRow>();

        public bool AllCashBoxes;

        public bool IsJournal;

        public int OverdrawnCount;
        /// <summary>
        /// Default format and an Empty validation state, so a new payload starts without a
        /// validation message.
        /// </summary>
        public RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat
            Format = RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat.FromDecimals(2, true, true);

        public RalveDor.AppForms.WpfNative.Reports.ReportValidationState
            Validation = RalveDor.AppForms.WpfNative.Reports.ReportValidationState.Empty;
        #endregion
    }
}
