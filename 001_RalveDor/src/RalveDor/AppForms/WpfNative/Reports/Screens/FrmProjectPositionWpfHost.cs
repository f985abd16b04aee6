/*
 * Hosts the project position report: it supplies the permission key and title text, and creates a
 * ProjectPositionReport surface bound to this host and the given permissions.
 */
using RalveDor.AppForms.WpfNative.Reports;
using Localization2;
using ProjectReports;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmProjectPositionWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey { get { return UiStrings.ProjectPositionPermissionKey(); } }
        protected override string TitleText { get { return UiStrings.ProjectPositionTitle(); } }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new ProjectPositionReport(this, permissions);
        }
    }
}
