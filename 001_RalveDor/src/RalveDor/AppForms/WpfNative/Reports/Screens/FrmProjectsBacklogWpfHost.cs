/*
 * Hosts a report screen. It gives the permission key, decoded from a Base64 UTF-8 string, and the
 * window title, and it creates the report surface with this host and the granted permissions.
 */
namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmProjectsBacklogWpfHost : DaqiqReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String("UmVwb3J0UHJvamVjdHNCYWNrbG9n")); }
        }

        protected override string TitleText
        {
            get { return Reports.Projects.ProjectBacklog.HostTitle; }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new ProjectReports.CostCenterBalancesSurface(this, permissions);
        }
    }
}
