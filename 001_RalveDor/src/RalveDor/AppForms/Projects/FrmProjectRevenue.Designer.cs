using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace RalveDor.AppForms.Projects
{
    public sealed class FrmProjectRevenue : DevExpress.XtraEditors.XtraForm
    {
        private ElementHost? _host;
        private ProjectRevenueWpfSurface? _surface;

        public FrmProjectRevenue()
        {
            Text = "نفقات الإيرادات";
            Name = "FrmProjectRevenue";
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new Size(1250, 640);
            InitializeSurface();
            FormClosed += Form_FormClosed;
        }

        private void InitializeSurface()
        {
            PermissionRecord? p = PermissionService.For(Name);
            bool canAdd = p?.CanAdd == true;
            bool canVoid = p?.CanVoid == true;

            _surface = new ProjectRevenueWpfSurface(
                global::App.AppSettings2.Default.CurrentUserID,
                canAdd,
                canVoid,
                RequestPin,
                ConfirmVoid);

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
                System.Windows.Input.Mouse.OverrideCursor = null;
                _surface!.InitializeSurface();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "Projects/FrmProjectRevenue/OnShown", Name, null, "Failed to load the revenue surface.", null, null, null, DaqiqErrorSeverity.Error);
                AppForms.WpfNative.DaqiqDialogs.ErrorFromException(this, "خطأ", "تعذر تحميل البيانات.", "تعذر تحميل البيانات.", ex);
            }
        }

        private void Form_FormClosed(object? sender, FormClosedEventArgs e)
        {
            if (_host is not null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }

        private bool RequestPin(string action) => AppForms.UserAndLogin.FrmSupervisorPin.Require(action, this);

        private bool ConfirmVoid(string title, string message)
            => MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }
}
