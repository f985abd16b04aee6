/*
 * A WinForms form that hosts a WPF vehicle-logs surface in an ElementHost. The constructor sets
 * the form's Name before BuildWpf runs, because BuildWpf looks up permissions by that Name and
 * hands the resulting flags and the current user ID to the surface. The surface is initialized
 * only once the form is shown, and failures there are reported through dialogs. The surface can
 * ask the form to close, and closing tears down the host.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;

using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Items
{
    public sealed class FrmVehicleLogs: DevExpress.XtraEditors.XtraForm
    {
        private ElementHost _host;
        private VehicleLogsWpfSurface _surface;
        public FrmVehicleLogs() {
            Text = Localization2.UiStrings.GEK();
            Name = Localization2.UiStrings.aGg();
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new System.Drawing.Size(1250, 720);
            RalveDor.Models.DaqiqAppIcon.Apply(this);
            // Must follow the Name assignment, since the permission lookup is keyed by Name.
            BuildWpf();
            FormClosed += OnFormClosed;
        }
        private void BuildWpf() {
            RalveDor.Permission.PermissionRecord permission = RalveDor.Permission.PermissionService.For(Name);
            // A null permission record leaves every flag false.
            bool add = permission != null && permission.CanAdd;
            bool edit = permission != null && permission.CanEdit;
            bool delete = permission != null && permission.CanDelete;
            bool approve = permission != null && permission.CanApprove;
            bool print = permission != null && permission.CanPrint;
            _surface = new VehicleLogsWpfSurface(App.AppSettings2.Default.CurrentUserID, add, edit, delete);
            _surface.CloseRequested += OnSurfaceCloseRequested;
            _host = new ElementHost {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
        }
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            try {
                // Runs after base.OnShown, so any dialog below appears over a visible form;
                // skipped if the surface was never built.
                _surface?.InitializeSurface();
            } catch (Exception ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex)) {
                MelroliaDialogs.Warn(this, Localization2.UiStrings.GEk(), ex.Message, null);
            } catch (Exception ex) {
                // Any other exception is logged under the Ui category at Error severity before the
                // error dialog appears.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, Name + Localization2.UiStrings.Fco(), Name, null, Localization2.UiStrings.GEL(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, Localization2.UiStrings.GEk(), Localization2.UiStrings.GEL(), Localization2.UiStrings.fZi(), ex);
            }
        }
        private void OnFormClosed(object sender, FormClosedEventArgs e) {
            if (_host != null) {
                // The child is detached before the host is disposed, and nulling _host stops this
                // block from running twice.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
        private void OnSurfaceCloseRequested(object sender, EventArgs e) {
            // Close raises FormClosed, which runs the host cleanup.
            Close();
        }
    }
}
