/*
 * Report host for the project WIP balances screen: it supplies the permission key and title also
 * passed to the surface, and creates a WipReportSurface bound to this host and the given
 * permissions.
 */
using ProjectReports;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmProjectWipBalancesWpfHost
        : MelroliaReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return Localization2.UiStrings.aHQ(); }
        }

        protected override string TitleText
        {
            get { return Localization2.UiStrings.aok(); }
        }

        protected override IReportSurface CreateReportSurface(
            ReportPermissions permissions
        )
        {
            return new WipReportSurface(this, permissions);
        }
    }
}
