/*
 * Report host that supplies its own legacy permission key and title text, and creates a
 * ProjectReports.BacklogReport surface with itself as host and the permissions it is given.
 */
namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmProjectsAttentionWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return Localization2.UiStrings.afN(); }
        }

        protected override string TitleText
        {
            get { return Localization2.UiStrings.afn(); }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new ProjectReports.BacklogReport(this, permissions);
        }
    }
}
