/*
 * Windows Forms shell that hosts the WPF Inventory.CategoryForm surface in an ElementHost filling
 * the form. The constructor builds the surface and host. OnShown then checks the view permission
 * and closes the form if it is missing; otherwise it applies permissions and refreshes data on the
 * surface. A bare Enter saves through the surface, the surface's CloseRequested event closes the
 * form, and closing detaches and disposes the host.
 */
using System;
using System.Drawing;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.ItemCat
{
    public class FrmItemsCatWpf : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>Set by the main window when it opens this screen (the same field as the other list screens).</summary>
        public int _intFormState;
        private ElementHost _host;
        private Inventory.CategoryForm _surface;
        private PermissionRecord _pr;
        private const string PermissionKey = "FrmItemCat";
        /// <summary>
        /// Fetched lazily and cached in _pr. OnShown overwrites _pr just before reading PR, so its
        /// check always uses a fresh lookup.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(Localization2.UiStrings.aGT()));

        public FrmItemsCatWpf()
        {
            Name = Localization2.UiStrings.aGT();
            Text = Localization2.UiStrings.aGt();
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(1180, 700);
            WindowState = FormWindowState.Normal;
            MelroliaAppIcon.Apply(this);

            // If any step here throws, the error is logged and shown but the form stays open,
            // possibly without a host. In that case _surface or _host may be null, so later
            // members null-check them.
            try
            {
                _surface = new Inventory.CategoryForm();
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
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Localization2.UiStrings.GfJ(), Localization2.UiStrings.aGT(), null, Localization2.UiStrings.Gfj(), null, null, null, MelroliaErrorSeverity.Error);
                ClsMain.Instance.ShowErrorAlert(Localization2.UiStrings.Gfj());
            }

            // KeyPreview makes the form's KeyDown fire before the focused control handles the key.
            KeyPreview = true;
            KeyDown += OnFormKeyDown;
            FormClosed += OnFormClosed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                _pr = PermissionService.For(Localization2.UiStrings.aGT());
                // A null record is treated the same as having no view right.
                if (PR == null || !PR.CanView)
                {
                    MessageBox.Show(this, Localization2.UiStrings.gT(),
                                    Localization2.UiStrings.GW(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                    return;
                }

                // Permissions are applied to the surface before RefreshData loads its data.
                _surface?.ApplyPermissions();
                _surface?.RefreshData();
            }
            catch (Exception ex)
            {
                // Failures here are only logged. Unlike the constructor, no alert is shown and the
                // form is not closed.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Localization2.UiStrings.GfK(), Localization2.UiStrings.aGT(), null, Localization2.UiStrings.Gfk(), null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        private void OnCloseRequested() => Close();

        private void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            // Only a bare Enter saves, so Ctrl, Alt or Shift with Enter passes through. Setting
            // Handled and SuppressKeyPress keeps the key from also reaching the focused control.
            if (e.KeyCode == Keys.Return && !e.Control && !e.Alt && !e.Shift)
            {
                _surface?.SaveRecord();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The WPF surface is detached from the host before the host is disposed, and _host
                // is cleared so this block runs at most once.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
