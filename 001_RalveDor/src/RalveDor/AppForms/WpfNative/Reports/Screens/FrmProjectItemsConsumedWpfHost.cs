/*
 * Hosts the project-scoped consumed-items report, supplying its key, title and permission key and
 * building a ProjectItemsConsumedReport as its surface; ShowProject routes a cost center id to
 * that surface or stores it.
 */
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Models;
using RalveDor.Reports.Models;
using ProjectReports;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    // Project-scoped report of consumed items.
    public sealed class FrmProjectItemsConsumedWpfHost : DaqiqReportHost, IProjectScopedReportHost
    {
        public const string Key = "RptProjectItemsConsumed";
        public const string NavName = "navBarItemProjectItemsConsumed";
        protected override string LegacyPermissionKey => Localization2.UiStrings.afP();
        protected override string TitleText => Localization2.UiStrings.afp();

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new ProjectItemsConsumedReport(this, permissions);
        }

        public void ShowProject(int centerId)
        {
            var view = Surface as ProjectItemsConsumedReport;
            if (view != null) { view.LoadForCenter(centerId); return; }
            // Reached when Surface is null or not a ProjectItemsConsumedReport; the id is stored
            // under the same string that LegacyPermissionKey returns.
            PendingCostCenterStore.Store(Localization2.UiStrings.afP(), centerId);
        }
    }
}
