using System.Windows;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.UserAndLogin;
using App;
using Localization2;

namespace RalveDor.AppForms.Assets
{
    // Fixed asset impairment — WPF surface hosted inside the native WinForms
    // settings shell. Supervisor-PIN gating goes through FrmSupervisorPin.
    public class FrmAssetImpairmentWpfHost : SettingsSectionHostBase
    {
        /// <summary>The key the main window checks before opening this screen; the same as its permission key.</summary>
        public static string PermissionScreenName => UiStrings.aFR();
        protected override string PermissionKey => UiStrings.aFR();
        protected override string TitleText => UiStrings.akI();

        private AssetImpairmentWpfSurface _surface;

        protected override UIElement BuildSurface(bool canEdit)
        {
            // With PR null, both access flags are false. Confirm returns true only on Yes.
            _surface = new AssetImpairmentWpfSurface(AppSettings2.Default.CurrentUserID,
                PR != null && PR.CanAdd,
                PR != null && PR.CanVoid,
                supervisor: reason => FrmSupervisorPin.Require(reason, this),
                confirm: (title, message) => MessageBox.Show(this, message, title,
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes);
            return _surface;
        }

        /// <summary>
        /// _surface is assigned only in BuildSurface, so that must run before this call.
        /// </summary>
        protected override void InitializeSurfaceContent() { _surface.InitializeSurface(); }
    }
}
