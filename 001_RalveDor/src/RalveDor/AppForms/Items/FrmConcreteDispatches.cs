/*
 * Hosts a WPF concrete-dispatch invoice surface inside a right-to-left WinForms window. The
 * constructor reads the current user's permissions for this form, builds the surface with them and
 * the current user ID, and docks it in an ElementHost. Loading the surface waits until the form is
 * shown; a close request from the surface closes the window, and closing releases the host.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using App;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Items
{
    /// <summary>فاتورة طلب صبة — واجهة WPF مشتركة داخل نافذة WinForms.</summary>
    public sealed class FrmConcreteDispatches : DevExpress.XtraEditors.XtraForm
    {
        private ElementHost? _host;
        private ConcreteDispatchesWpfSurface? _surface;

        public FrmConcreteDispatches()
        {
            Text = "فاتورة طلب صبة";
            // Name must be set before InitializeWpfSurface, because the permission lookup is keyed
            // by it.
            Name = nameof(FrmConcreteDispatches);
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new System.Drawing.Size(1250, 720);

            MelroliaAppIcon.Apply(this);
            InitializeWpfSurface();
            FormClosed += OnFormClosed;
        }

        private void InitializeWpfSurface()
        {
            PermissionRecord? perm = PermissionService.For(Name);
            // A null permission record fails every pattern, so all five flags become false.
            var canAdd = perm is { CanAdd: true };
            var canEdit = perm is { CanEdit: true };
            var canPrint = perm is { CanPrint: true };
            var canPost = perm is { CanPost: true };
            var canUnpost = perm is { CanUnpost: true };

            _surface = new ConcreteDispatchesWpfSurface(AppSettings2.Default.CurrentUserID, canAdd, canEdit, canPrint, canPost, canUnpost);
            // The surface asks to close through this event, which routes to the form's normal
            // Close so FormClosed still runs.
            _surface.CloseRequested += (_, _) => Close();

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
                // Validation exceptions only show a warning; any other exception is logged under
                // the UI category and then shown with expandable technical details.
                _surface?.InitializeSurface();
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                MelroliaDialogs.Warn(this, "خطأ", ex.Message);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Name + ".OnShown", sourceForm: Name, userMessage: "حدث خطأ غير متوقع أثناء التحميل.");
                MelroliaDialogs.ErrorFromException(this, "خطأ", "حدث خطأ غير متوقع أثناء التحميل.", "عرض التفاصيل الفنية", ex);
            }
        }

        private void OnFormClosed(object? sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The surface is detached before the host is disposed, and the field is cleared so
                // a repeated call does nothing.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
