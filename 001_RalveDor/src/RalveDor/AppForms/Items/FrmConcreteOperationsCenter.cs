/*
 * Shows the concrete operations center as a right-to-left WinForms window whose whole client area
 * is a WPF surface hosted in an ElementHost. The constructor sets layout and size, then builds the
 * surface with add, edit, delete and print flags looked up by the form's Name. Loading the
 * surface's data waits until OnShown, and its errors are reported either as a warning or as a
 * logged error. When the form closes, the host is detached and disposed.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using App;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// Concrete operations center — RTL WPF surface.
    /// </summary>
    public sealed class FrmConcreteOperationsCenter : XtraForm
    {
        private ElementHost _host;
        private ConcreteOperationsCenterWpfSurface _surface;

        public FrmConcreteOperationsCenter()
        {
            Text = "مركز عمليات الخرسانة";
            // Set before InitializeSurface, because the permission lookup there is keyed by Name;
            // OnShown also uses it as the log source.
            Name = "FrmConcreteOperationsCenter";
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new System.Drawing.Size(1280, 740);
            MelroliaAppIcon.Apply(this);
            InitializeSurface();
            FormClosed += FormConcreteOperationsCenter_FormClosed;
        }

        private void InitializeSurface()
        {
            var perm = PermissionService.For(Name);
            // With no permission record (null), all four flags are false and the surface is built
            // without add, edit, delete or print rights.
            bool canNew = perm != null && perm.CanAdd;
            bool canEdit = perm != null && perm.CanEdit;
            bool canDelete = perm != null && perm.CanDelete;
            bool canPrint = perm != null && perm.CanPrint;
            _surface = new ConcreteOperationsCenterWpfSurface(
                AppSettings2.Default.CurrentUserID,
                canNew, canEdit, canDelete, canPrint);
            // The surface only raises a request to close; closing the form here also runs the
            // FormClosed cleanup below.
            _surface.CloseRequested += (_, __) => Close();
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
                // Runs after base.OnShown, once the window is visible, so any error dialog has
                // this form as its owner.
                _surface?.InitializeSurface();
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // Validation-type errors are shown as a warning with their own message and are not
                // logged.
                MelroliaDialogs.Warn(this, "عمليات الخرسانة", ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is logged as a UI error under "Name.OnShown" before a generic
                // error dialog is shown.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    Name + ".OnShown",
                    Name,
                    null,
                    "تعذّر تحميل مركز الخرسانة",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "عمليات الخرسانة", "تعذّر تحميل مركز الخرسانة", null, ex);
            }
        }

        private void FormConcreteOperationsCenter_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // Child is cleared before Dispose to detach the WPF surface from the host; nulling
                // _host makes a repeated call do nothing.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
