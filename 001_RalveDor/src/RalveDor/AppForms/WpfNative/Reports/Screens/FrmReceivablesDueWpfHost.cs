/*
 * Hosts the receivables-due report screen. It supplies the permission key and window title from
 * UiStrings, and creates a ReceivablesDueReport surface bound to this host and the permissions it
 * is given.
 */
using RalveDor.AppForms.WpfNative.Reports;
using Localization2;
using SalesStatements;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmReceivablesDueWpfHost : DaqiqReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return UiStrings.ReceivablesDueFormKey(); }
        }

        protected override string TitleText
        {
            get { return UiStrings.ReceivablesDueTitle(); }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new ReceivablesDueReport(this, permissions);
        }
    }
}
