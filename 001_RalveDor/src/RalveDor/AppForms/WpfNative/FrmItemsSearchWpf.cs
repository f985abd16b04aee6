/*
 * Hosts the WPF ItemsSearchWpfSurface in an ElementHost that fills a maximized, right-to-left
 * XtraForm. The constructor builds the host and routes the surface's close request to the form's
 * Close. Loading waits for the first OnShown, which checks the view permission from a lazily
 * fetched record and only then asks the surface to initialize. On close, the host releases its
 * child and is disposed. Failures during construction or the first show are logged; the first also
 * shows an alert, and the second closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.WpfNative
{
    public class FrmItemsSearchWpf : XtraForm
    {
        private System.Windows.Forms.Integration.ElementHost _host;
        private ItemsSearchWpfSurface _surface;
        private PermissionRecord _pr;
        private bool _shown;

        private const string PermissionKey = "FrmItemSearch";

        /// <summary>
        /// Fetched on first use and cached in _pr. A null result from the service is not cached, so
        /// each later access asks the service again.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(PermissionKey));

        public FrmItemsSearchWpf()
        {
            try
            {
                Text = "الاصناف";
                Name = "FrmItemSearch";
                StartPosition = FormStartPosition.CenterScreen;
                RightToLeft = RightToLeft.Yes;
                RightToLeftLayout = true;
                ClientSize = new Size(1180, 700);
                WindowState = FormWindowState.Maximized;

                MelroliaAppIcon.Apply(this);

                _surface = new ItemsSearchWpfSurface();
                // The surface can close its host window through this event without holding a
                // reference to the form.
                _surface.CloseRequested += () => Close();

                _host = new System.Windows.Forms.Integration.ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
                // Tears down the host once the form has closed; see Surface_FormClosed.
                FormClosed += Surface_FormClosed;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "FrmItemsSearchWpf.Ctor",
                    "FrmItemSearch",
                    null,
                    "تعذر فتح شاشة البحث في الأصناف.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                // After logging and the alert, the constructor returns normally, so the form can
                // still be shown. If the failure happened before _surface was assigned, the field
                // stays null, and OnShown handles that with the null-conditional call.
                ClsMain.Instance.ShowErrorAlert("تعذر فتح شاشة البحث في الأصناف.");
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // This guard makes the permission check and surface initialization run at most once
            // for this form instance.
            if (_shown) return;
            _shown = true;
            try
            {
                // A missing permission record counts as no permission. The form closes before the
                // surface loads any data.
                if (PR == null || !PR.CanView)
                {
                    MessageBox.Show(
                        this,
                        "لا توجد صلاحية لعرض الأصناف.",
                        "تنبيه",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    Close();
                    return;
                }

                _surface?.InitializeSurface();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "FrmItemsSearchWpf.Initialize",
                    "FrmItemSearch",
                    null,
                    "تعذر تحميل بيانات شاشة البحث في الأصناف.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                // Initialization failures are logged, and the form closes without showing an
                // alert.
                Close();
            }
        }

        private void Surface_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The surface is detached before the host is disposed. The field is then cleared,
                // so a repeated close event does nothing.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
