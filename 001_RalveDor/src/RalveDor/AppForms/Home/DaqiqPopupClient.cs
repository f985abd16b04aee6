/*
 * Home-shell types: why a popup opened, whether a screen sits in a tab or a popup, and the small
 * interfaces the main window and shell-hosted forms expose. The Melrolia interface names are
 * project-wide aliases for the Daqiq ones.
 */
global using IMelroliaMainWindow = RalveDor.AppForms.Home.IDaqiqMainWindow;
global using IMelroliaShellHostedForm = RalveDor.AppForms.Home.IDaqiqShellHostedForm;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Forms;
using RalveDor.AppClasses;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Components;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Home
{
    public enum DaqiqPopupReason { None = 0, QuickAdd = 1, Totals = 2, OperationDialog = 3, PinSecurity = 4, SystemDialog = 5 }

    /// <summary>
    /// Tab is 0, so a default host mode is a tab.
    /// </summary>
    public enum DaqiqScreenHostMode { Tab = 0, Popup = 1 }

    /// <summary>The main window's small public surface.</summary>
    public interface IDaqiqMainWindow
    {
        Form MainForm { get; }
        void ReapplyNavPermissionVisibility();
        /// <summary>Restart the application.</summary>
        void RestartApplication();
    }

    public interface IDaqiqShellHostedForm
    {
        void PrepareForShellHosting();
    }
}
