/*
 * Hosts a WPF accounts surface inside a right-to-left WinForms form through an ElementHost. The
 * constructor asks PermissionService for this form's rights and passes the add right into the
 * surface. When the form is first shown, it clears wait cursors, checks view permission and only
 * then initializes the surface. If the check fails or initialization throws, the form closes
 * itself; a thrown exception is logged and shown as a warning first. Closing the form detaches and
 * disposes the host.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Accounts
{
    public sealed class FrmAccountsQuickHub : XtraForm
    {
        private ElementHost _host;
        private AccountsQuickHubWpfSurface _surface;

        public FrmAccountsQuickHub()
        {
            Text = "مركز المحاسبة السريع";
            // Name must be set before BuildForm, because the permission lookup there and in
            // OnShown is keyed on it.
            Name = FormCodes.AccountsQuickHub;

            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;

            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new Size(1200, 680);

            BuildForm();

            FormClosed += OnFormClosed;
        }

        private void BuildForm()
        {
            var perm = PermissionService.For(Name);
            // A missing permission record counts as no add right.
            var allowAdd = perm != null && perm.CanAdd;

            _surface = new AccountsQuickHubWpfSurface(allowAdd);
            _host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };

            Controls.Add(_host);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            try
            {
                UseWaitCursor = false;
                // The WPF override cursor is application-wide, so it is cleared in addition to
                // this form's wait cursor.
                System.Windows.Input.Mouse.OverrideCursor = null;

                if (!PermissionUI.EnsureCanView(Name, this))
                {
                    // Close is queued with BeginInvoke so it runs after OnShown returns, not
                    // inside the Shown handling.
                    BeginInvoke(new Action(Close));
                    return;
                }

                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "OnShown",
                    Name,
                    null,
                    "Failed to initialize the accounts quick hub.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);

                MessageBox.Show(
                    "تعذر تشغيل مركز المحاسبة. لاحظ رسالة الخطأ في السجل.",
                    "استثناء",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                Close();
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The WPF child is detached before the host is disposed, and the field is nulled
                // so a repeat call does nothing.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
