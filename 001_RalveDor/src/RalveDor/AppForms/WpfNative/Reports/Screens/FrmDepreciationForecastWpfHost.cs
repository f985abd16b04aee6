using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppForms.Reports.Sdg;
using ItemCatalog.Views;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// Hosts the depreciation forecast report surface.
    /// </summary>
    public sealed class FrmDepreciationForecastWpfHost : DaqiqReportHost
    {
        /// <summary>The key the main window checks before opening this screen; the same as its permission key.</summary>
        /// <summary>The key the main menu checks before it opens this screen.</summary>
        public const string PermissionScreenName = ReportCatalog.DepreciationForecastReportPermissionKey;

        protected override string LegacyPermissionKey { get { return ReportCatalog.DepreciationForecastReportPermissionKey; } }

        protected override string TitleText { get { return ReportCatalog.DepreciationForecastLegacyReportTitle; } }

        /// <summary>
        /// Each call creates a new forecast surface bound to this host, and the permissions are
        /// passed to it as given.
        /// </summary>
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new DepreciationForecastReport(this, permissions);
        }
    }
}
