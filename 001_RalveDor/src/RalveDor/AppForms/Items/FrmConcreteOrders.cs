/*
 * Hosts a WPF concrete-orders surface inside a right-to-left WinForms window through an
 * ElementHost. The constructor reads the user's add, edit and approve rights for the form's name.
 * It passes them, with the current user ID, to the surface, but loading waits until the form is
 * shown. Load errors that count as user-facing validation appear as a warning, while any other
 * error is logged and reported; the form stays open in both cases. The surface asks to close
 * through an event, and closing the form detaches and disposes the host.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using RalveDor.Permission;

namespace RalveDor.AppForms.Items
{
    public sealed class FrmConcreteOrders : XtraForm
    {
        private ElementHost _host;
        private ConcreteOrdersWpfSurface _surface;

        public FrmConcreteOrders()
        {
            Text = "طلبيات الخرسانة";
            // Name must be set before InitializeSurface, because the permission lookup there is
            // keyed by it.
            Name = nameof(FrmConcreteOrders);
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new Size(1200, 680);
            RalveDor.Models.DaqiqAppIcon.Apply(this);
            InitializeSurface();
            FormClosed += OnFormClosed;
        }

        private void InitializeSurface()
        {
            // A missing permission record turns every right into false, so the surface is still
            // built, just without add, edit or approve rights.
            PermissionRecord pr = PermissionService.For(Name);
            bool canAdd = pr != null && pr.CanAdd;
            bool canEdit = pr != null && pr.CanEdit;
            bool canApprove = pr != null && pr.CanApprove;

            _surface = new ConcreteOrdersWpfSurface(
                global::App.AppSettings2.Default.CurrentUserID,
                canAdd,
                canEdit,
                canApprove);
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
                // Loading runs in OnShown, not the constructor, so the visible form can own any
                // warning or error dialog the load raises.
                _surface?.InitializeSurface();
            }
            catch (Exception ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                RalveDor.AppForms.WpfNative.DaqiqDialogs.Warn(
                    this,
                    "طلبيات الخرسانة",
                    ex.Message);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    RalveDor.Models.DaqiqErrorCategory.Ui,
                    Name + "_OnShown",
                    Name,
                    null,
                    "فتح طلبيات الخرسانة",
                    null,
                    null,
                    null,
                    RalveDor.Models.DaqiqErrorSeverity.Error);
                RalveDor.AppForms.WpfNative.DaqiqDialogs.ErrorFromException(
                    this,
                    "طلبيات الخرسانة",
                    "فتح طلبيات الخرسانة",
                    "تعذّر فتح شاشة طلبيات الخرسانة. تحقق من الصلاحيات والاتصال بقاعدة البيانات.",
                    ex);
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The surface is detached before the host is disposed, and _host is then nulled so
                // a repeated close event does nothing.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }

        private void OnCloseRequested(object sender, EventArgs e)
        {
            Close();
        }
    }
}
