using System.Windows.Forms;
using ItemEditor;
using RalveDor.AppClasses.SystemTools;

namespace RalveDor.AppForms.Home.Modern
{
    /// <summary>The modern main window's side of IDaqiqMainWindow and IMainNavigationHost.</summary>
    public sealed partial class FrmDaqiqModernMain
    {
        Form IDaqiqMainWindow.MainForm => this;

        /// <summary>Reloads the navigation groups the signed-in user may see.</summary>
        public void ReapplyNavPermissionVisibility()
        {
            LoadVisibleGroups();
            NavVisibilityChanged?.Invoke();
        }

        public void RestartApplication()
        {
            new MelroliaMainWindowDuties(this, null, null, null).RestartApplication();
        }

        /// <summary>The modern window does not cloak the windows whose handles it creates.</summary>
        void IMainNavigationHost.ResetCloakOnHandleCreatedAfterWinFormsReplace()
        {
        }
    }
}
