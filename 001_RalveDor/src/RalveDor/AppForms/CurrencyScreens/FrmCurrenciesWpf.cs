/*
 * Shows a WPF currency surface inside a DevExpress WinForms form through an ElementHost, with
 * access controlled by a cached permission record. The constructor passes the add, edit and delete
 * flags and a Yes/No confirmation callback to the surface. OnShown closes the form if view
 * permission is missing, and otherwise initializes the surface. Closing the form detaches and
 * disposes the host.
 */
using System;
using System.Windows.Input;
using RalveDor.Permission;

namespace RalveDor.AppForms.CurrencyScreens
{
    public class FrmCurrenciesWpf : DevExpress.XtraEditors.XtraForm
    {
        private System.Windows.Forms.Integration.ElementHost _host;
        private CurrenciesWpfSurface _surface;
        private PermissionRecord _pr;
        private const string PermissionKey = "FrmCurrencies";

        /// <summary>
        /// When PermissionService.For returns null, nothing is cached, so each later access queries
        /// it again.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(PermissionKey));

        public FrmCurrenciesWpf()
        {
            Name = "FrmCurrenciesWpf";
            Text = "العملات";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(1100, 650);
            WindowState = System.Windows.Forms.FormWindowState.Normal;

            // A null record turns every flag off. The callback returns true only when the user
            // answers Yes.
            _surface = new CurrenciesWpfSurface(
                PR != null && PR.CanAdd,
                PR != null && PR.CanEdit,
                PR != null && PR.CanDelete,
                (title, message) => MessageBox.Show(this, message, title,
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes
            );

            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = _surface
            };

            Controls.Add(_host);

            FormClosed += OnFormClosed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // A missing record counts as denied.
                if (PR == null || !PR.CanView)
                {
                    MessageBox.Show(this, global::RalveDor.Properties.Resources.NoPermissionMsg, "Access Denied", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    Close();
                    return;
                }

                UseWaitCursor = false;
                Mouse.OverrideCursor = null;

                // Runs only after the view check passes.
                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the form stays open.
                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Ui, "frmshow", Name);
            }
        }

        private void OnFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // Nulling _host after disposal makes a repeated call do nothing.
            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
