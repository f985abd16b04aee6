/*
 * Hosts a WPF import-order tracking surface inside a WinForms window, passing it an edit flag
 * taken from the permission record, the current user id and a Yes/No dialog callback. F5 and F3
 * are forwarded to the surface and Escape closes the window. The view permission is checked only
 * after the window is shown, and the window closes itself if that check fails. On close, the WPF
 * child is detached and the ElementHost is disposed.
 */
using System;
using System.Windows.Forms;
using App;
using RalveDor.Permission;
using Localization2;
using ElementHost = System.Windows.Forms.Integration.ElementHost;

namespace RalveDor.AppForms.Replenishment
{
    public class FrmImportOrderTracking : DevExpress.XtraEditors.XtraForm
    {
        public const string PermissionKey = "FrmImportOrderTracking";

        private ElementHost _host;
        private ImportOrderTrackingWpfSurface _surface;
        private PermissionRecord _pr;

        /// <summary>
        /// Looked up on first access and cached in _pr; if For returns null, the next access
        /// repeats the lookup.
        /// </summary>
        private PermissionRecord PR
        {
            get { return _pr ?? (_pr = PermissionService.For(UiStrings.aGj())); }
        }

        public FrmImportOrderTracking()
        {
            Name = UiStrings.aGj();
            Text = UiStrings.aGK();
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(1280, 720);
            WindowState = FormWindowState.Normal;

            // Editing is allowed when either CanEdit or CanApprove is set; a null record makes the
            // surface read-only.
            _surface = new ImportOrderTrackingWpfSurface(
                PR != null && (PR.CanEdit || PR.CanApprove),
                AppSettings2.Default.CurrentUserID,
                AskConfirmation);
            _host = new ElementHost { Dock = DockStyle.Fill, Child = _surface };
            Controls.Add(_host);
            // Child is cleared before Dispose so the WPF surface is detached first; nulling _host
            // makes a repeated run of this handler do nothing.
            FormClosed += delegate
            {
                if (_host != null)
                {
                    _host.Child = null;
                    _host.Dispose();
                    _host = null;
                }
            };
        }

        /// <summary>
        /// Returning true marks the key as handled, so F5, F3 and Escape never reach the hosted
        /// controls or the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F5)
            {
                if (_surface != null) _surface.ShortcutRefresh();
                return true;
            }
            if (keyData == Keys.F3)
            {
                if (_surface != null) _surface.ShortcutSaveStatus();
                return true;
            }
            if (keyData == Keys.Escape)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Close is queued with BeginInvoke instead of being called directly, so it runs only
            // after OnShown has returned.
            if (!RalveDor.Permission.PermissionUI.EnsureCanView(PermissionKey, this))
                BeginInvoke(new Action(Close));
        }

        /// <summary>
        /// Serves as the surface's confirm callback and returns true only when the user clicks Yes.
        /// </summary>
        private bool AskConfirmation(string title, string text)
        {
            return MessageBox.Show(this, text, title,
                       MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
