/*
 * Sets up the KPI dashboard screen: the host supplies its permission key and title, and each
 * CreateReportSurface call returns a new FinancialDashboardReport bound to this host and the
 * permissions passed in.
 */
using System.Windows;
using RalveDor.Core;
using RalveDor.Models;
using RalveDor.Classes;
using ProjectReports;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>Dashboard host — owns only the report shell and its permission key.</summary>
    public sealed class FrmKpiDashboardWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey => ScreenNames.FrmKpiDashboard;
        protected override string TitleText => UiLabels.FrmKpiDashboard_Title;

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
            => new FinancialDashboardReport(this, permissions);

    }
}
