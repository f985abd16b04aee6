/*
 * Hosts a WPF vehicles surface inside a right-to-left WinForms window with an 1100x620 client
 * area. The constructor looks up add and edit permissions by the form's Name and passes them, with
 * the current user ID, into the surface. Loading the surface waits until the form is shown:
 * validation errors appear as warnings, and other errors are logged and reported. The surface can
 * ask the form to close, and closing detaches and disposes the host.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Forms;
using App;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Items
{
    public sealed class FrmVehicles : XtraForm
    {
        private ElementHost _host;
        private VehiclesWpfSurface _surface;

        public FrmVehicles()
        {
            Text = Localization2.UiStrings.AppFormsItemsFrmVehiclesText();
            // Name must be set before BuildSurface runs, because the permission lookup is keyed on
            // it.
            Name = Localization2.UiStrings.AppFormsItemsFrmVehiclesName();
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new System.Drawing.Size(1100, 620);
            RalveDor.Models.DaqiqAppIcon.Apply(this);
            BuildSurface();
            FormClosed += OnFormClosed;
        }

        private void BuildSurface()
        {
            var rec = PermissionService.For(Name);
            // If there is no permission record, the null-conditional compare gives false, so add
            // and edit are denied by default.
            var canAdd = rec?.CanAdd == true;
            var canEdit = rec?.CanEdit == true;
            _surface = new VehiclesWpfSurface(AppSettings2.Default.CurrentUserID, canAdd, canEdit);
            _surface.CloseRequested += OnCloseRequested;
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
                // This runs after the form is first displayed, so any warning or error dialog
                // below has the visible form as its owner.
                _surface?.InitializeSurface();
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                MelroliaDialogs.Warn(this, Localization2.UiStrings.Common_Warning(), ex.Message, null);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Name + Localization2.UiStrings.AppFormsItemsFrmVehiclesOnshown(), Name, null, Localization2.UiStrings.Common_Error(), null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, Localization2.UiStrings.Common_Warning(), Localization2.UiStrings.Common_Error(), Localization2.UiStrings.Common_ActionFailedWithDetails(), ex);
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The WPF child is detached from the host before the host is disposed.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }

        private void OnCloseRequested(object sender, EventArgs e)
        {
            // Close raises FormClosed, which runs the host cleanup in OnFormClosed.
            Close();
        }
    }
}
