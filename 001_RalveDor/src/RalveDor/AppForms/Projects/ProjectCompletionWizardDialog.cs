/*
 * Hosts the project completion WPF surface inside a right-to-left WinForms dialog through an
 * ElementHost. The constructor works out the save and reject rights, builds the surface with the
 * centre id, the current user id and an owner callback, and docks it in the form. The surface is
 * initialised only in OnShown, once the window exists. On closing, a surface that reports changes
 * forces an OK result, and after close the host is detached and disposed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using DevExpress.XtraEditors;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Projects
{
    public sealed class ProjectCompletionWizardDialog : XtraForm
    {
        public const string PermissionKey = "FrmProjectCompletion";

        private System.Windows.Forms.Integration.ElementHost _host;
        private ProjectCompletionWizardSurface _surface;
        private readonly int _centerId;

        /// <summary>
        /// With no centre given, centre id 0 is passed on to the surface.
        /// </summary>
        public ProjectCompletionWizardDialog()
            : this(0)
        {
        }

        public ProjectCompletionWizardDialog(int centerId)
        {
            _centerId = centerId;
            Name = "FrmProjectCompletion";
            Text = "طي المشروع واعتماده";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(1180, 760);
            MinimizeBox = false;
            DaqiqAppIcon.Apply(this);

            PermissionRecord permission = PermissionService.For("FrmProjectCompletion");
            // Saving needs a permission record for this form with either add or approve rights, so
            // a missing record means no save. Rejecting is governed by the delete right of a
            // separate key.
            bool canSave = permission != null && (permission.CanAdd || permission.CanApprove);
            bool canReject = PermissionService.Has("DeleteSub", PermAction.Delete);

            // OwnerWindow is passed as a method group, so whenever the surface calls the delegate
            // it gets this form as an owner window.
            _surface = new ProjectCompletionWizardSurface(
                _centerId,
                App.AppSettings2.Default.CurrentUserID,
                canSave,
                canReject,
                OwnerWindow);

            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);

            FormClosed += OnDialogClosed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // Any wait cursor left over is cleared before initialising. If initialisation
                // throws, the error is logged and shown, and the dialog closes.
                UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "Completion.OnShown", Name, null, "تعذّر فتح شاشة طي المشروع", null, null, null, DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, "طي المشروع واعتماده", "تعذّر فتح شاشة طي المشروع", "", ex);
                Close();
            }
        }

        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            // Forces OK when the surface made changes, so a caller that checks the result learns
            // of them even if the user closed the window another way.
            if (_surface != null && _surface.Changed && DialogResult != System.Windows.Forms.DialogResult.OK)
                DialogResult = System.Windows.Forms.DialogResult.OK;
            base.OnFormClosing(e);
        }

        private System.Windows.Forms.IWin32Window OwnerWindow()
        {
            return this;
        }

        private void OnDialogClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // The null check makes a second call harmless. Detaching the child before disposing
            // releases the WPF surface from the host.
            if (_host == null)
                return;

            _host.Child = null;
            _host.Dispose();
            _host = null;
        }
    }
}
