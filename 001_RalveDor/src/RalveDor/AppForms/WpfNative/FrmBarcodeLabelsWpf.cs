/*
 * Hosts a WPF barcode-label surface inside a WinForms form through an ElementHost that fills the
 * client area. The constructor builds the surface, wires its close request to the form, and adds
 * the host. On first show, the form checks the view permission, then initializes the surface and
 * applies permissions to it. On close, the form detaches and disposes the host. Errors during
 * construction or loading are logged, and a loading error closes the form.
 */
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Native WPF host for FrmPrintBarcodeLabels (ElementHost + barcode labels content control).
    /// </summary>
    public class FrmBarcodeLabelsWpf : DevExpress.XtraEditors.XtraForm
    {
        private const string PermissionKey = "FrmPrintBarcodeLabels";

        private ElementHost _host;
        private BarcodeLabelsWpfSurface _surface;
        private PermissionRecord _pr;
        private bool _shown;

        /// <summary>
        /// The record is fetched on first access and cached; a null result is not cached, so it is
        /// requested again on the next access.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(PermissionKey));

        public FrmBarcodeLabelsWpf()
        {
            try
            {
                Text = "طباعة ملصقات الباركود";
                Name = PermissionKey;
                StartPosition = FormStartPosition.CenterScreen;
                RightToLeft = RightToLeft.Yes;
                RightToLeftLayout = true;
                ClientSize = new Size(1180, 700);
                WindowState = FormWindowState.Maximized;
                MelroliaAppIcon.Apply(this);

                _surface = new BarcodeLabelsWpfSurface();
                // Lets the WPF content close the hosting form itself.
                _surface.CloseRequested += () => Close();

                _host = new ElementHost { Dock = DockStyle.Fill, Child = _surface };
                Controls.Add(_host);

                FormClosed += OnFormClosed;
            }
            catch (Exception ex)
            {
                // The error is logged and an alert shown, but construction still completes, which
                // is why later code null-checks _surface and _host.
                MelroliaErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Ui, "FrmBarcodeLabelsWpf constructor", PermissionKey, null, "فشل تهيئة نافذة ملصقات الباركود", null, null, null, Models.DaqiqErrorSeverity.Error);
                ClsMain.Instance.ShowErrorAlert("فشل فتح شاشة ملصقات الباركود");
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The flag ensures the permission check and surface setup run at most once per form
            // instance.
            if (_shown) return;
            _shown = true;

            try
            {
                // A missing record counts as no permission: the user is warned and the form closes
                // before the surface is initialized.
                if (PR == null || !PR.CanView)
                {
                    MessageBox.Show(this, "ليس لديك صلاحية استخدام الشاشة.", "صلاحيات", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                    return;
                }

                _surface?.InitializeSurface();
                _surface?.ApplyPermissions();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Ui, "FrmBarcodeLabelsWpf OnShown", PermissionKey, null, "فشل تحميل شاشة ملصقات الباركود", null, null, null, Models.DaqiqErrorSeverity.Error);
                Close();
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The WPF child is detached before the host is disposed.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
