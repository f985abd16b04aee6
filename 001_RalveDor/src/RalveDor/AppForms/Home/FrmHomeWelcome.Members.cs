using System;
using System.Windows.Forms;
using RalveDor.Models;

namespace RalveDor.AppForms.Home
{
    /// <summary>The welcome tab's members that its other pieces call.</summary>
    public partial class FrmHomeWelcome
    {
        /// <summary>A start card or step asks the main window to open a navigation key.</summary>
        public event Action<string> WelcomeNavigateRequested;

        /// <summary>A start step is dismissed; the key is the step's dismiss key.</summary>
        public event Action<string> DismissStartTileStepRequested;

        /// <summary>The state one deferred company-info refresh carries.</summary>
        private sealed partial class DeferredRefreshState
        {
            public FrmHomeWelcome Owner;
            public Action DeferredRefreshAction;
            public EventHandler handleCreated;
            public Action runDeferredRefresh;
        }
    }

    /// <summary>The window chrome the home tabs apply.</summary>
    public static class MelroliaBorderlessFormChrome
    {
        /// <summary>A utility tab shows no icon of its own and no taskbar entry.</summary>
        public static void ConfigureUtilityForm(Form form)
        {
            if (form == null || form.IsDisposed) return;
            form.ShowIcon = false;
            form.ShowInTaskbar = false;
        }
    }

    /// <summary>Quick-action rules of the home tabs.</summary>
    public static class HomeTab_QuickActions
    {
        /// <summary>The start-wizard screens are reached from the start cards, never as quick actions.</summary>
        public static bool IsStartWizardNavKey(string key)
        {
            return string.Equals(key, ConstNavigationNames.FirstRunWizard, StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, ConstNavigationNames.InitialSetup, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Commands of the main shell the home tabs use.</summary>
    public static class MelroliaShellCommands
    {
        /// <summary>A quick action can be offered when the router knows its key as a screen or an action.</summary>
        public static bool TryCreateSecurityLayoutControl(string key, out NavItemKind kind)
        {
            NavItemKind? found = NavigationRouter.GetRouteKind(key);
            kind = found ?? default(NavItemKind);
            return found.HasValue;
        }
    }

    /// <summary>Opens a navigation key from a home card: actions run, screens open in the shell or as a window.</summary>
    public static class DaqiqNavigationBridge
    {
        public static void OpenKnownForm(IWin32Window owner, string navKey)
        {
            if (string.IsNullOrWhiteSpace(navKey)) return;
            if (NavigationRouter.GetRouteKind(navKey) == NavItemKind.Action)
            {
                NavigationRouter.TryRunAction(navKey, owner);
                return;
            }
            Form form = NavigationRouter.CreateScreen(navKey, owner);
            if (form != null) DaqiqScreenHostPolicy.OpenInShellOrShow(form, owner, navKey);
        }
    }
}
