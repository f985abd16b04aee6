/*
 * Hosts the per-user permission editor in a settings form. BuildSurface builds a UserLookup and
 * links its Tracker to the unsaved-changes mark, InitializeSurfaceContent then renders it, and
 * OnFormClosing consults the surface before allowing the close.
 */
using App.Permissions;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using System.Windows;
using System.Windows.Forms;

namespace RalveDor.AppForms.Permission
{
    /// <summary>
    /// Per-User Permission Assignment — WPF host.
    /// </summary>
    public sealed class FrmUserPermissionsWpfHost : SettingsSectionHostBase
    {
        private UserLookup _surface;

        protected override string PermissionKey => ProjectPermissionHandler.SETTINGS_USER_PERMISSIONS;
        protected override string TitleText => "تخويل الصلاحيات حسب المستخدم";

        protected override UIElement BuildSurface(bool canEdit)
        {
            _surface = new UserLookup(PR != null && (PR.CanEdit || PR.CanApprove));

            MelroliaUnsavedMark.Bind(this, _surface.Tracker);

            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            // This relies on BuildSurface having already assigned _surface.
            _surface.Render();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e != null && !e.Cancel
                && e.CloseReason != CloseReason.WindowsShutDown
                && _surface != null && !_surface.ConfirmDiscard())
            {
                // Declining to discard keeps the form open, and the method returns without passing
                // the event to the base handler; shutdowns and already-cancelled closes bypass
                // this prompt.
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
