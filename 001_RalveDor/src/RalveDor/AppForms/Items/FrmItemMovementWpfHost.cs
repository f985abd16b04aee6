/*
 * Hosts the item movement report: it gives the base host a permission key and a localized title,
 * and hands each new surface this host's preset item, unit and store ids.
 */
using App.Transfers.Views;
using RalveDor.AppForms.WpfNative.Reports;

namespace RalveDor.AppForms.Items
{
    public sealed class FrmItemMovementWpfHost : MelroliaReportHost
    {
        private static string T(string arabic, string english) => RalveDor.Localization.MelroliaLocalizationCatalog.T(arabic, english);

        internal const string ScreenPermissionKey = "RptInventoryStockTransaction";

        /// <summary>
        /// Set these before the surface is created, because they are read only when it is built.
        /// </summary>
        public int InitialItemId { get; set; }
        public int InitialItemUnitId { get; set; }
        public int InitialStoreId { get; set; }

        protected override string LegacyPermissionKey
        {
            get { return ScreenPermissionKey; }
        }

        protected override string TitleText
        {
            get { return T("حركة مادة", "Item Movement"); }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            // The ids are copied as values here, so changing these properties later does not reach
            // a surface that already exists.
            return new ItemMovementSurface(this, permissions)
            {
                InitialItemId = this.InitialItemId,
                InitialItemUnitId = this.InitialItemUnitId,
                InitialStoreId = this.InitialStoreId
            };
        }
    }
}
