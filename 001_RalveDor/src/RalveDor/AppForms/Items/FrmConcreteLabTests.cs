/*
 * Hosts a WPF surface inside a DevExpress WinForms form through an ElementHost. The constructor
 * fixes a right-to-left layout and size, then builds the surface with the current user ID and add,
 * edit and delete flags from a permission lookup keyed by the form's Name. Loading of the surface
 * waits until the form is shown, with validation failures warned and other failures logged.
 * Closing detaches and disposes the host.
 */
using RalveDor.AppForms.WpfNative;
namespace RalveDor.AppForms.Items
{
    public sealed class FrmConcreteLabTests : DevExpress.XtraEditors.XtraForm
    {
        private System.Windows.Forms.Integration.ElementHost _host;
        private ConcreteLabTestsWpfSurface _surface;

        public FrmConcreteLabTests()
        {
            Text = "اختبارات العينات الخرسانية";
            Name = "FrmConcreteLabTests";
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            WindowState = System.Windows.Forms.FormWindowState.Normal;
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new System.Drawing.Size(1250, 720);
            RalveDor.Models.DaqiqAppIcon.Apply(this);
            BuildUi();
            FormClosed += OnClosed;
        }

        private void BuildUi()
        {
            // Name is set in the constructor before BuildUi runs, because the permission lookup is
            // keyed by it; a null permission leaves all three flags false.
            var permission = RalveDor.Permission.PermissionService.For(this.Name);
            var canAdd = permission != null && permission.CanAdd;
            var canEdit = permission != null && permission.CanEdit;
            var canDelete = permission != null && permission.CanDelete;
            _surface = new ConcreteLabTestsWpfSurface(global::App.AppSettings2.Default.CurrentUserID, canAdd, canEdit, canDelete);
            // Lets the WPF surface close this hosting form.
            _surface.CloseRequested += delegate { Close(); };
            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
        }

        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // The null-conditional skips loading if no surface exists.
                _surface?.InitializeSurface();
            }
            catch (System.Exception ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                // Exceptions the helper classes as validation only produce a warning showing their
                // message, without logging.
                RalveDor.AppForms.WpfNative.DaqiqDialogs.Warn(this, DEnums.MelroliaWindowTitle.VldSch, ex.Message, null);
            }
            catch (System.Exception ex)
            {
                // Any other exception is logged under the Ui category with Error severity, then
                // reported in an error dialog.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui,
                    this.Name + ":initialize", this.Name, null, "تحميل", null, null, null,
                    RalveDor.Models.DaqiqErrorSeverity.Error);
                RalveDor.AppForms.WpfNative.DaqiqDialogs.ErrorFromException(this, DEnums.MelroliaWindowTitle.VldSch,
                    "تحميل", "ModNamForm", ex);
            }
        }

        private void OnClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The child is cleared before disposal so the surface is detached from the host;
                // nulling _host makes a repeated call skip this block.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
