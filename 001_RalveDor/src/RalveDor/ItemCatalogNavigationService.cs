/*
 * Opens item screens from a host form: the item card for new items, existing items and pricing,
 * the unit barcodes screen, and the item movement screen. Each form disposes itself when closed
 * and is shown through ShowChildForm, which puts it in the owner's MDI parent, shows it owned by
 * the owner, or shows it alone.
 */
using System.Windows.Forms;
using RalveDor.AppForms.Items;

namespace RalveDor
{
    public sealed class ItemCatalogNavigationService : IItemCatalogNavigationService
    {
        private readonly Form _owner;

        /// <summary>
        /// owner may be null, in which case forms open unowned.
        /// </summary>
        public ItemCatalogNavigationService(Form owner)
        {
            _owner = owner;
        }

        public void OpenNewItem()
        {
            // Opens the card with id 0; OpenItem and OpenItemPricing open the same card with the
            // given id.
            OpenItemCardInternal(0);
        }

        public void OpenItem(int itemId)
        {
            OpenItemCardInternal(itemId);
        }

        /// <summary>Prices are edited on the item card.</summary>
        public void OpenItemPricing(int itemId)
        {
            OpenItemCardInternal(itemId);
        }

        /// <summary>Alternate barcodes of the units are kept in the unit barcodes screen.</summary>
        public void OpenItemAliases(int itemId)
        {
            var frm = new FrmItemUnitBarcodes();
            frm.FormClosed += (_, __) => frm.Dispose();
            ShowChildForm(frm);
        }

        private void OpenItemCardInternal(int itemId)
        {
            var frm = new FrmItemsAddWpf(itemId);
            frm.FormClosed += (_, __) => frm.Dispose();
            ShowChildForm(frm);
        }

        public void OpenItemMovement(int itemUnitId, int storeId = 0)
        {
            // A non-positive unit id opens nothing; storeId is passed through unchanged, 0
            // included.
            if (itemUnitId <= 0) return;

            var frm = new FrmItemMovementWpfHost
            {
                InitialItemUnitId = itemUnitId,
                InitialStoreId = storeId
            };
            frm.FormClosed += (_, __) => frm.Dispose();
            ShowChildForm(frm);
        }

        private void ShowChildForm(Form frm)
        {
            // داخل الإطار الرئيسي (MDI) إن وُجد، وإلا مع النافذة المالكة.
            if (_owner != null && _owner.MdiParent != null)
            {
                frm.MdiParent = _owner.MdiParent;
                frm.Show();
            }
            else if (_owner != null)
            {
                frm.Show(_owner);
            }
            else
            {
                frm.Show();
            }

            frm.BringToFront();
        }
    }
}
