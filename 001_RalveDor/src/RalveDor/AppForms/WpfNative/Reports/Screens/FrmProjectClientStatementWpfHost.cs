/*
 * Report host for the project client statement screen, which supplies its permission key, title
 * and report surface to the base host and lets callers open the statement for one cost center.
 */
using ProjectReports;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmProjectClientStatementWpfHost : MelroliaReportHost, IProjectScopedReportHost
    {
        // Legacy user permission key
        public const string Key = "RptProjectClientStatement";
        public const string NavName = "navBarItemProjectClientStatement";

        protected override string LegacyPermissionKey => Key;
        protected override string TitleText => "كشف حساب خارجي";
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions) => new ProjectClientStatementReport(this, permissions);
          public void ShowProject(int centerId)
        {
            // If the surface is already a statement report, the center loads at once; otherwise
            // the id is kept in the pending store under Key until later.
            if (Surface is ProjectClientStatementReport surface) surface.RequestCenterLoad(centerId);
            else PendingCostCenterStore.Store(Key, centerId);
        }
    
    }
}
