/*
 * A report host that gets its permission key and title text from Localization2.UiStrings. It
 * builds a CostCenterStatementReport surface bound to itself and the given permissions.
 */
using ProjectReports;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmCostCenterStatementWpfHost : DaqiqReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return Localization2.UiStrings.aHN(); }
        }

        protected override string TitleText
        {
            get { return Localization2.UiStrings.aHn(); }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new CostCenterStatementReport(this, permissions);
        }
    }
}
