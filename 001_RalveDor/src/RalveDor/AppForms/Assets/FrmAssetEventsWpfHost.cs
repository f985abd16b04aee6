/*
 * Hosts the asset-events WPF surface in a settings-section host form, giving it the current user's
 * ID, add and void permissions, a supervisor-PIN callback and a Yes/No confirmation callback;
 * InitializeSurfaceContent then initialises the surface BuildSurface kept.
 */
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppForms.Settings;
using System.Windows.Forms;

namespace RalveDor.AppForms.Assets
{
    public class FrmAssetEventsWpfHost : SettingsSectionHostBase
    {
        private AssetEventsWpfSurface _surface;

        /// <summary>The key the main window checks before opening this screen; the same as its permission key.</summary>
        public static string PermissionScreenName => ClsPermissions.FormAssetEvents;
        protected override string PermissionKey { get { return ClsPermissions.FormAssetEvents; } }
        protected override string TitleText { get { return ClsFormCaptions.FormAssetEvents; } }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            // A null PR makes both flags false; adding rests on CanAdd alone, and both the PIN
            // prompt and the confirmation box are owned by this form.
            _surface = new AssetEventsWpfSurface(
                global::App.AppSettings2.Default.CurrentUserID,
                PR != null && PR.CanAdd,
                PR != null && PR.CanVoid,
                title => FrmSupervisorPin.Require(title, this),
                (title, message) =>
                    MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    == DialogResult.Yes);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            // _surface is set only in BuildSurface, so that must run first.
            _surface.InitializeSurface();
        }
    }
}
