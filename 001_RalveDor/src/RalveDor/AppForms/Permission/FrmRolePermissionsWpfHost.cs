/*
 * Hosts the role permission editor inside a settings form. BuildSurface creates the RoleLookup and
 * binds its Tracker to the unsaved-changes mark, InitializeSurfaceContent renders it, and closing
 * asks the surface whether pending edits may be dropped.
 */
using App.Permissions;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using System.Windows;
using System.Windows.Forms;

namespace RalveDor.AppForms.Permission
{
    /// <summary>
    /// Role Permissions — WPF host.
    /// </summary>
    public sealed class FrmRolePermissionsWpfHost : SettingsSectionHostBase
    {
        private RoleLookup _surface;

        protected override string PermissionKey => ProjectPermissionHandler.SETTINGS_ROLE_PERMISSIONS;
        protected override string TitleText => "تخويل الصلاحيات حسب الدور";

        protected override UIElement BuildSurface(bool canEdit)
        {
            // The surface is editable when PR grants edit or approve rights; a null PR makes it
            // read-only.
            _surface = new RoleLookup(PR != null && (PR.CanEdit || PR.CanApprove));

            MelroliaUnsavedMark.Bind(this, _surface.Tracker);

            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.Render();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The discard prompt is skipped when closing is already cancelled or Windows is
            // shutting down.
            if (e != null && !e.Cancel
                && e.CloseReason != CloseReason.WindowsShutDown
                && _surface != null && !_surface.ConfirmDiscard())
            {
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
