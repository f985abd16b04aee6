/*
 * Hosts a WPF exchange-rate surface in a DevExpress form through an ElementHost, using the same
 * layout as the revaluation screen. The constructor passes three permission flags from the cached
 * permission record, together with a yes/no confirmation callback. View rights are checked when
 * the form is shown. Initialization is then started without being awaited, and on close the host
 * is detached and disposed.
 */
using System;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.CurrencyScreens
{
    /// <summary>
    /// شاشة أسعار الصرف (WPF داخل XtraForm مع ElementHost).
    /// متكاملة مع نظام الصلاحيات، الأخطاء والتسجيل.
    /// </summary>
    public class FrmExchangeRatesWpf : XtraForm
    {
        private ElementHost _host;
        private ExchangeRatesWpfSurface _surface;
        private PermissionRecord _pr;
        private const string PermissionKey = "FrmExchangeRates";

        /// <summary>
        /// Cached on first successful lookup; a null result is looked up again on the next access.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(PermissionKey));

        public FrmExchangeRatesWpf()
        {
            Name = PermissionKey;
            Text = "أسعار الصرف";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(1100, 650);
            WindowState = System.Windows.Forms.FormWindowState.Normal;

            // The flags are add-or-edit, edit only, and delete, in that order; each one is false
            // when no permission record exists.
            _surface = new ExchangeRatesWpfSurface(
                PR != null && (PR.CanAdd || PR.CanEdit),
                PR != null && PR.CanEdit,
                PR != null && PR.CanDelete,
                (title, body) =>
                    MessageBox.Show(
                        this,
                        body,
                        title,
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes);

            _host = new ElementHost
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
                // Without a record or view rights, the user is warned and the form closes before
                // the surface is initialized.
                if (PR == null || !PR.CanView)
                {
                    MessageBox.Show(this, Resources.MessageTranslations.AccessDenied, Resources.MessageTranslations.Permission, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    Close();
                    return;
                }

                UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;

                // The returned task is discarded, so OnShown does not wait for loading to finish
                // and only exceptions thrown synchronously by the call reach the catch below.
                _ = _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                // Logged and not rethrown, so the form stays open.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "FrmExchangeRatesWpf.OnShown", Name, null, "تعذر تهيئة شاشة أسعار الصرف", null, null, null, DaqiqErrorSeverity.Error);
            }
        }

        private void OnFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // Clearing Child first detaches the surface from the host, and nulling the field
                // stops a repeated call from disposing the host twice.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
