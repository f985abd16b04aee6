/*
 * Hosts the project statement report inside the WPF report host, supplying its permission key and
 * title from localized strings and creating a ProjectStatementSurface with the given permissions.
 */
using RalveDor.AppForms.WpfNative.Reports;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// حامل تقرير كشف حساب المشاريع، يفتح واجهة التقرير ضمن WPF.
    /// </summary>
    public sealed class FrmProjectStatementWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return Localization2.UiStrings.aHO(); }
        }

        protected override string TitleText
        {
            get { return Localization2.UiStrings.aHo(); }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new ProjectReports.ProjectStatementSurface(this, permissions);
        }
    }
}
