/*
 * Plugs the cash-flow statement into the shared report host by overriding its permission key, its
 * fixed Arabic title and the factory that builds the report surface.
 */
using System.Windows;
using RalveDor.AppForms.WpfNative.Reports.Print;
using RalveDor.AppForms.WpfNative.Reports.Tree;
using RalveDor.AppReports.Accounts;
using SalesStatements;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// Hosts the cash-flow statement report.
    /// </summary>
    public sealed class FrmCashFlowWpfHost : DaqiqReportHost
    {
        protected override string LegacyPermissionKey { get { return ReportLayoutOptions.CashFlowLayoutPermission; } }
        protected override string TitleText { get { return "قائمة التدفقات النقدية"; } }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            // Each call builds a new comparison report from this host and the given permissions.
            return new CashFlowComparisonReport(this, permissions);
        }
    }
}
