/*
 * Hosts a WPF workers surface inside a WinForms form through an ElementHost and gates it by the
 * permission record looked up under the form's Name. Add and edit rights are passed to the surface
 * when it is built, while the view right is checked only once the form is shown, before the
 * surface is initialized. Closing the form, whether by the user or by the surface's CloseRequested
 * event, detaches and disposes the host.
 */
using DevExpress.XtraEditors;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// نموذج عمال الورشة.
    /// </summary>
    public sealed class FrmWorkshopWorkers : XtraForm
    {
        private ElementHost _host;
        private WorkshopWorkersWpfSurface _surface;

        public FrmWorkshopWorkers()
        {
            Text = WorkshopWorkersFormAr.FormTitle;
            // Name must be set before BuildUi runs, because permissions are looked up by it.
            Name = WorkshopWorkersFormAr.FormRegistrationName;
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new Size(1100, 620);
            DaqiqAppIcon.Apply(this);
            BuildUi();
            FormClosed += OnFormClosed;
        }

        private void BuildUi()
        {
            var perm = PermissionService.For(Name);
            // A missing permission record turns both add and edit off.
            bool allowAdd = perm != null && perm.CanAdd;
            bool allowEdit = perm != null && perm.CanEdit;

            _surface = new WorkshopWorkersWpfSurface(global::App.AppSettings2.Default.CurrentUserID, allowAdd, allowEdit);
            _surface.CloseRequested += OnSurfaceCloseRequested;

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
                // Both the WinForms wait cursor and the WPF-wide cursor override are cleared, so
                // the hosted surface shows a normal cursor.
                UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
                var perm = PermissionService.For(Name);
                // A missing record counts as no view right, and the form closes before
                // InitializeSurface is ever called.
                if (perm == null || !perm.CanView)
                {
                    MessageBox.Show(this, WorkshopWorkersFormAr.NoViewPermission, WorkshopWorkersFormAr.NoViewPermissionTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                    return;
                }

                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, DaqiqErrorCodes.WorkshopWorkersShow, Name,
                    handlingAction: WorkshopWorkersFormAr.ErrorLoadOperation);
                DaqiqDialogs.ErrorFromException(this, Messages.MessageTexts.DefaultDialogTitle, WorkshopWorkersFormAr.ErrorLoad, Messages.MessageTexts.DebugDetailsHeading, ex);
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The surface is detached before the host is disposed, and the field is nulled so
                // a repeated call does nothing.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }

        private void OnSurfaceCloseRequested(object sender, EventArgs e)
        {
            // Going through Close raises FormClosed, so the host cleanup above still runs.
            Close();
        }
    }
}
