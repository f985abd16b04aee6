/*
 * Configures the general ledger report host, which takes its permission key and title text from
 * localized strings and builds a new statement surface on each request.
 */
using ItemCatalog.Views;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmGeneralLedgerWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey { get { return Localization2.UiStrings.aHK(); } }
        protected override string TitleText { get { return Localization2.UiStrings.DFo(); } }

        /// <summary>
        /// Passes this host and the given permissions to the new surface.
        /// </summary>
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new GeneralLedgerStatementSurface(this, permissions);
        }
    }
}
