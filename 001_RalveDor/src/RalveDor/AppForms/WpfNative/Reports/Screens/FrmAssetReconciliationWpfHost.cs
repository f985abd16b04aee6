using System.Collections.Generic;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppForms.WpfNative.Reports.Screens;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Assets;
using ItemCatalog.Views;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>تسوية الأصول الثابتة WPF.</summary>
    public sealed class FrmAssetReconciliationWpfHost : MelroliaReportHost
    {
        /// <summary>The key the main window checks before opening this screen; the same as its permission key.</summary>
        /// <summary>The key the main menu checks before it opens this screen.</summary>
        public const string PermissionScreenName = frmAssetReconciliation.PermissionKey;

        protected override string LegacyPermissionKey { get { return frmAssetReconciliation.PermissionKey; } }
        protected override string TitleText { get { return frmAssetReconciliation.ReportTitleKey; } }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new AssetReconciliationSurface(this, permissions);
        }
    }
}

namespace ItemCatalog.Views
{
    /// <summary>
    /// Rows and Totals are created with the payload and are readonly, so they are never null. Data
    /// and Report stay null until filled.
    /// </summary>
    internal sealed class AssetReconciliationPayload
    {
        public AssetReconciliationResult Data;
        public ReconciliationReport Report;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public readonly List<StatementRow> Totals = new List<StatementRow>();
    }
}

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// Keys of the asset reconciliation screen, named by its host: the permission key is the screen's
    /// own name (as the navigation checks it), the title key its own name.
    /// </summary>
    internal static class frmAssetReconciliation
    {
        public const string PermissionKey = nameof(FrmAssetReconciliationWpfHost);
        public const string ReportTitleKey = nameof(ReportTitleKey);
    }
}
