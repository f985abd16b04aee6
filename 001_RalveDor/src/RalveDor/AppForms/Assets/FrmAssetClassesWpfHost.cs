/*
 * Hosts the asset-classes WPF surface in a settings-section host form; BuildSurface creates it
 * with the current user's ID, permission flags and a Yes/No callback, and keeps it for
 * InitializeSurfaceContent.
 */
using RalveDor.AppForms.Settings;
using System.Windows.Forms;

namespace RalveDor.AppForms.Assets
{
    public class FrmAssetClassesWpfHost : SettingsSectionHostBase
    {
        private AssetClassesWpfSurface _surface;

        /// <summary>The key the main window checks before opening this screen; the same as its permission key.</summary>
        public static string PermissionScreenName => ClsPermissions.FormAssetClasses;
        protected override string PermissionKey { get { return ClsPermissions.FormAssetClasses; } }
        protected override string TitleText { get { return ClsFormCaptions.FormAssetClasses; } }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            // A null PR makes both flags false; editing is allowed by either CanAdd or CanEdit,
            // and the callback returns true only when Yes is chosen in a box owned by this form.
            _surface = new AssetClassesWpfSurface(
                global::App.AppSettings2.Default.CurrentUserID,
                PR != null && (PR.CanAdd || PR.CanEdit),
                PR != null && PR.CanDelete,
                (title, message) =>
                    MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    == DialogResult.Yes);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            // Needs BuildSurface to have run first, since _surface is set only there.
            _surface.InitializeSurface();
        }
    }
}
