/*
 * Hosts the WPF contracts register surface inside a right-to-left DevExpress form through an
 * ElementHost. The constructor builds the surface and its host, logging and showing an error if
 * that throws. OnShown then checks view permission and loads the surface only once the form is
 * visible and the user is allowed. Closing the form detaches and disposes the host.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Contracts
{
    /// <summary>مضيف WPF: يعرض شاشة المشاريع والعقود داخل نافذة فورم قياسية.</summary>
    public class FrmContractsWpfHost : XtraForm
    {
        private ElementHost _host;
        private ContractsRegisterWpfSurface _surface;
        private PermissionRecord _pr;
        private const string PermissionKey = "FrmContracts";

        public FrmContractsWpfHost()
        {
            Name = "FrmContracts";
            Text = "إدارة المشاريع والعقود";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(1360, 800);
            WindowState = FormWindowState.Normal;
            DaqiqAppIcon.Apply(this);

            try
            {
                _surface = new ContractsRegisterWpfSurface(this);

                _host = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
            }
            catch (Exception ex)
            {
                // A failure here can leave _surface null. OnShown later treats that as a reason to
                // close the form instead of initializing.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    "FrmContractsWpfHost.InitializeWpf",
                    "FrmContracts",
                    null,
                    "InitializeComponent");
                DaqiqDialogs.Error(this, "فشل تحميل المشاريع والعقود", "InitializeComponent");
            }

            FormClosed += OnFormClosed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                _pr = PermissionService.For("FrmContracts");
                // A missing permission record counts the same as lacking view rights: the user is
                // warned and the form closes before the surface is touched.
                if (_pr == null || !_pr.CanView)
                {
                    DaqiqDialogs.Warn(this, "ليس لديك صلاحية عرض شاشة المشاريع والعقود.", "صلاحيات المشاريع والعقود");
                    Close();
                    return;
                }
                if (_surface == null)
                {
                    Close();
                    return;
                }

                // Loading runs only after the permission check, so a user without view rights
                // never triggers the surface's initialization.
                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    "FrmContractsWpfHost.OnShown",
                    "FrmContracts",
                    null,
                    "Load");
                DaqiqDialogs.ErrorFromException(this, "فشل تحميل المشاريع والعقود", "Load", ex);
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host == null)
                return;

            // The WPF child is detached before the host is disposed. The null check and reset make
            // any later call here do nothing.
            _host.Child = null;
            _host.Dispose();
            _host = null;
        }
    }
}
