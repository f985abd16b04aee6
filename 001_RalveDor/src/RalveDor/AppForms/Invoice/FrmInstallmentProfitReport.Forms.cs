using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using System.Windows.Forms;
using RalveDor.Models;
using RalveDor.Controller;
using Newtonsoft.Json;
using RalveDor;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Report screen whose permission key and title come from localized strings; the base host
    /// handles the rest.
    /// </summary>
    public sealed class FrmInstallmentProfitReport : MelroliaReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return Localization2.UiStrings.aIH(); }
        }

        protected override string TitleText
        {
            get { return Localization2.UiStrings.aIh(); }
        }

        /// <summary>
        /// Builds a new surface on each call, handing it this form and the permissions the host
        /// supplies.
        /// </summary>
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new global::App.Transfers.Views.InstallmentProfitReport(this, permissions);
        }
    }
}
