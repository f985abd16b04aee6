/*
 * Shows a WPF chart-of-accounts import surface inside a WinForms dialog through an ElementHost.
 * The user needs add permission before the dialog opens and view permission once it is shown. When
 * the surface raises ImportCompleted, a flag is set, and ShowImport returns that flag after the
 * modal dialog closes. Closing the form detaches and disposes the host.
 */
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace RalveDor.AppForms.Accounts.WpfNative
{
    public sealed class FrmChartOfAccountsImportWpf : DevExpress.XtraEditors.XtraForm
    {
        private ElementHost _host;
        private ChartOfAccountsImportWpfSurface _surface;
        /// <summary>
        /// Set only by the surface's ImportCompleted event, so it stays false if the dialog closes
        /// without a completed import.
        /// </summary>
        private bool _hasImported;

        public bool HasImported
        {
            get { return _hasImported; }
        }

        public FrmChartOfAccountsImportWpf()
        {
            Text = "استيراد شجرة الحسابات";
            Name = "FrmChartOfAccountsImportWpfSurface";
            StartPosition = FormStartPosition.CenterParent;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new Size(1150, 720);
            MinimumSize = new Size(950, 600);

            DaqiqAppIcon.Apply(this);

            PermissionRecord permission = PermissionService.For(PermissionKeys.AccountsChartImport);
            _surface = new ChartOfAccountsImportWpfSurface(permission);
            // The event is wired before the surface goes into the host, so no completion can be
            // missed.
            _surface.ImportCompleted += OnImportCompleted;

            _host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };

            Controls.Add(_host);

            KeyDown += OnFormKeyDown;
            FormClosed += OnFormClosedNative;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!PermissionUI.EnsureCanView(PermissionKeys.AccountsChartImport, this))
            {
                // Close is posted to the message queue, so it runs after the Shown handling has
                // finished.
                BeginInvoke(new Action(Close));
            }
        }

        public static bool ShowImport(IWin32Window owner)
        {
            PermissionRecord permission = PermissionService.For(PermissionKeys.AccountsChartImport);
            // A missing permission record counts as no access, and the form is never created.
            if (permission == null || !permission.CanAdd)
            {
                MessageBox.Show("لا يوجد صلاحية إضافة شجرة حسابات. راجع صفحة صلاحيات المستخدمين.", "منع الوصول", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            using (FrmChartOfAccountsImportWpf form = new FrmChartOfAccountsImportWpf())
            {
                form.ShowDialog(owner);
                // The flag is read inside the using block, while the form is still undisposed.
                return form.HasImported;
            }
        }

        private void OnImportCompleted()
        {
            _hasImported = true;
        }

        private void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        }

        private void OnFormClosedNative(object sender, FormClosedEventArgs e)
        {
            if (_host == null)
            {
                return;
            }

            // The child is detached before the host is disposed. Setting _host to null turns any
            // repeated FormClosed call into a no-op.
            _host.Child = null;
            _host.Dispose();
            _host = null;
            _surface = null;
        }
    }
}
