/*
 * Hosts a WPF mix-designs surface inside a right-to-left WinForms form through an ElementHost. The
 * constructor sets layout, then builds the surface with the current user id and add, edit and
 * approve flags taken from the permission entry for the form's Name. Surface initialization waits
 * until the form is shown, and its errors are reported there. Closing the form detaches and
 * disposes the host.
 */
using App;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace RalveDor.AppForms.Items
{
    public sealed class FrmMixDesigns : XtraForm
    {
        private ElementHost _host;
        private MixDesignsWpfSurface _surface;

        public FrmMixDesigns()
        {
            Text = "تصميم الخلطات الخرسانية";
            Name = "FrmMixDesigns";
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new Size(1150, 650);
            RalveDor.Models.DaqiqAppIcon.Apply(this);
            // Name must already be assigned here, because the permission lookup is keyed by it.
            InitializeSurfaceHost();
            FormClosed += FrmMixDesigns_FormClosed;
        }

        private void InitializeSurfaceHost()
        {
            var permission = PermissionService.For(Name);
            // A null permission entry leaves every flag false, so the surface is built with add,
            // edit and approve all denied.
            var canAdd = permission != null && permission.CanAdd;
            var canEdit = permission != null && permission.CanEdit;
            var canDelete = permission != null && permission.CanDelete;
            var canApprove = permission != null && permission.CanApprove;
            var canPrint = permission != null && permission.CanPrint;

            _surface = new MixDesignsWpfSurface(AppSettings2.Default.CurrentUserID, canAdd, canEdit, canApprove);
            // A close request from the surface closes this form, which in turn runs the FormClosed
            // cleanup.
            _surface.CloseRequested += (s, args) => Close();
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
                // Validation exceptions are shown as a warning with their own message; any other
                // exception is logged under the Ui category with Error severity, then shown with
                // its details.
                _surface?.InitializeSurface();
            }
            catch (Exception ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                DaqiqDialogs.Warn(this, "التحقق", ex.Message);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    RalveDor.Models.DaqiqErrorCategory.Ui,
                    Name + ".OnShown",
                    Name,
                    null,
                    @"تاريخ: scripts\Phase-4-Daqiq-Menu-Mix-Designs.sql حمّل على الخادم.",
                    null,
                    null,
                    null,
                    RalveDor.Models.DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, "التحقق", @"تاريخ: scripts\Phase-4-Daqiq-Menu-Mix-Designs.sql حمّل على الخادم.", "تفاصيل الخطأ", ex);
            }
        }

        private void FrmMixDesigns_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // Clears the child before disposing and nulls the field, so a repeated call skips
                // this block.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
