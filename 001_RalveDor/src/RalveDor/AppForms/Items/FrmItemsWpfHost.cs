/*
 * Shows the item catalog, a WPF view, inside a right-to-left WinForms window and routes the view's
 * navigation requests back to WinForms forms. The constructor builds the view with a private
 * navigator; if that fails, the error is logged, an alert is shown and the form opens empty. When
 * shown, the form checks the view right and closes with a message if it is missing; otherwise it
 * applies visibility and loads data. Item editors opened through the navigator raise EditorClosed
 * when they close, and the host then reloads the catalog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using RalveDor.Classes;
using RalveDor.Permission;
using ItemCatalog.Views;

namespace RalveDor.AppForms.Items
{
    public class FrmItemsWpfHost : XtraForm
    {
        /// <summary>Set by the main window when it opens this screen (the same field as the other list screens).</summary>
        public int _intFormState;
        private ElementHost _host;
        private ItemCatalogView _surface;
        private PermissionRecord _pr;
        private const string PermissionKey = "FrmItems";

        /// <summary>
        /// Lazily caches the permission record on first read; OnShown replaces the cache with a
        /// fresh lookup each time it runs.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(nameof(FrmItemsWpfHost)));

        public FrmItemsWpfHost()
        {
            Name = nameof(FrmItemsWpfHost);
            Text = "الأصناف";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(1360, 780);
            WindowState = FormWindowState.Normal;
            RalveDor.Models.DaqiqAppIcon.Apply(this);

            try
            {
                var navigation = new ItemCatalogNavigator(this);
                _surface = new ItemCatalogView(navigation);
                navigation.EditorClosed += OnEditorClosed;
                _surface.CloseRequested += OnCloseRequested;
                _host = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
            }
            catch (Exception ex)
            {
                // A failure here leaves _surface and _host null, which is why OnShown and
                // OnEditorClosed reach the view only through null-conditional calls.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, "FrmItemsWpfHost_Init", nameof(FrmItemsWpfHost), null, "فتح شاشة الأصناف", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                ClsMain.Instance.ShowErrorAlert("خطأ في فتح شاشة الأصناف.");
            }

            FormClosed += OnFormClosed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // A null record counts as no right: the form shows the message and closes before
                // the view is touched.
                _pr = PermissionService.For(nameof(FrmItemsWpfHost));
                if (PR == null || !PR.CanView)
                {
                    MessageBox.Show(this, "لا تملك صلاحية فتح هذه الشاشة.", "منع فتح الشاشة", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                    return;
                }
                _surface?.ApplyVisibility();
                _surface?.ReloadData();
            }
            catch (Exception ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                RalveDor.AppForms.WpfNative.DaqiqDialogs.Warn(this, "تنبيه", ex.Message);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, "FrmItemsWpfHost_OnShown", nameof(FrmItemsWpfHost), null, "فتح شاشة الأصناف", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                RalveDor.AppForms.WpfNative.DaqiqDialogs.ErrorFromException(this, "خطأ", "فتح شاشة الأصناف", "تعذّر فتح شاشة الأصناف. تحقق من الاتصال والصلاحيات.", ex);
            }
        }

        /// <summary>
        /// Runs after every editor opened by the navigator closes, whether it was opened for a new
        /// item or an existing one, and refreshes the catalog.
        /// </summary>
        private void OnEditorClosed()
        {
            _surface?.ReloadCatalog();
        }

        private void OnCloseRequested(object sender, EventArgs e)
        {
            Close();
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }

        /// <summary>
        /// Adapts navigation requests from the WPF view. New item, open item and pricing all open
        /// the same item editor, while movement and aliases go to an ItemCatalogNavigationService
        /// built for the same owner.
        /// </summary>
        private sealed class ItemCatalogNavigator : IItemCatalogNavigationService
        {
            private readonly Form _owner;
            private readonly ItemCatalogNavigationService _inner;

            public ItemCatalogNavigator(Form owner)
            {
                _owner = owner;
                _inner = new ItemCatalogNavigationService(owner);
            }

            public event Action EditorClosed;

            public void OpenNewItem()
            {
                // A new item opens the same editor as an existing one, with 0 as the item ID.
                OpenItemEditor(0);
            }

            public void OpenItem(int itemId)
            {
                OpenItemEditor(itemId);
            }

            public void OpenItemMovement(int itemUnitId, int storeId = 0)
            {
                _inner.OpenItemMovement(itemUnitId, storeId);
            }

            public void OpenItemPricing(int itemId)
            {
                // Pricing opens the full item editor for that item, not a separate screen.
                OpenItemEditor(itemId);
            }

            public void OpenItemAliases(int itemId)
            {
                _inner.OpenItemAliases(itemId);
            }

            private void OpenItemEditor(int itemId)
            {
                var frm = new FrmItemsAddWpf(itemId);
                // The handler raises EditorClosed and then disposes the editor in finally, so the
                // editor is disposed even if a subscriber throws.
                frm.FormClosed += (s, e) =>
                {
                    try { EditorClosed?.Invoke(); }
                    finally { frm.Dispose(); }
                };

                // If the owner is itself an MDI child, the editor joins the same MDI parent;
                // otherwise it is shown owned by the host, or unowned when there is no owner. Show
                // is non-modal, so this returns at once and the catalog reload happens only
                // through the close handler.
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
}
