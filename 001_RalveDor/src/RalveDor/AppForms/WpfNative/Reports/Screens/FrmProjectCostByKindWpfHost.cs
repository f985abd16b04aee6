/*
 * Report host for the project cost-by-kind screen: it supplies a permission key and a window title
 * from localized strings, and creates a BudgetVsActualReport surface bound to this host and the
 * given permissions.
 */
using ProjectReports;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmProjectCostByKindWpfHost
        : MelroliaReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return Localization2.UiStrings.afL(); }
        }

        protected override string TitleText
        {
            get { return Localization2.UiStrings.aoh(); }
        }

        protected override IReportSurface CreateReportSurface(
            ReportPermissions permissions
        )
        {
            return new BudgetVsActualReport(this, permissions);
        }
    }
}
