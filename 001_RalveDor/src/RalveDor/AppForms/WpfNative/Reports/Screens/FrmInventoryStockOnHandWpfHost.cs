/*
 * Hosts the stock-on-hand screen: it takes its permission key and title from localized strings,
 * and it builds a StoreSummarySurface as its report surface, passing itself and the permissions to
 * it.
 */
namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// مضيف تقرير "رصيد المخزون".
    /// </summary>
    public sealed class FrmInventoryStockOnHandWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey { get { return Localization2.UiStrings.ScrInventoryStockOnHandReport(); } }
        protected override string TitleText { get { return Localization2.UiStrings.RptStockOnHand_ScreenTitle(); } }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new ProjectReports.StoreSummarySurface(this, permissions);
        }
    }
}
