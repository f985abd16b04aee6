/*
 * Hosts the item expiry batches report in a report host form. It supplies the title and permission
 * key, and builds an ItemExpiryBatchesScreen with the granted permissions plus a callback that
 * opens the item editor as a modal dialog owned by this form.
 */
using System.Windows.Forms;
using App;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative.Reports;

namespace RalveDor.AppReports.Inventory
{
    public sealed class FrmItemExpiryBatchesWpfHost : MelroliaReportHost
    {
        public FrmItemExpiryBatchesWpfHost()
        {
            Text = "أصناف ذات تواريخ صلاحية";
            Name = "FrmItemExpiryBatches";
        }

        protected override string LegacyPermissionKey => "FrmItemExpiryBatches";

        protected override string TitleText => "أصناف ذات تواريخ صلاحية";

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new ItemExpiryBatchesScreen(this, permissions, OpenItemForEdit);
        }

        private void OpenItemForEdit(int itemId)
        {
            // Ids of zero or below open nothing.
            if (itemId <= 0)
                return;

            using (FrmItemsAddWpf frm = new FrmItemsAddWpf(itemId))
            {
                frm.ShowDialog(this);
            }
        }
    }
}
