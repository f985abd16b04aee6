using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraBars.Navigation;
using RalveDor.AppClasses.Notifications;
using RalveDor.Models;

namespace RalveDor.AppForms.Home
{
    /// <summary>The classic main window's members that its other pieces call.</summary>
    public partial class FrmMainNew
    {
        /// <summary>The form name the error log records for this window.</summary>
        private const string FormName = nameof(FrmMainNew);

        /// <summary>Name of the accordion element the projects group is inserted after (hidden-style: its own name).</summary>
        private const string ProjectsGroupAnchorName = nameof(ProjectsGroupAnchorName);

        private bool _isRefreshingNotifications;

        /// <summary>The projects and contracts group, found so that it is built only once.</summary>
        private static bool IsProjectsContractsGroup(AccordionControlElement element)
        {
            return element != null && string.Equals(element.Name, GeneratedUiTextCatalog.ProjectsContractsGroupName, StringComparison.Ordinal);
        }

        private static bool IsProjectsGroupAnchor(AccordionControlElement element)
        {
            return element != null && string.Equals(element.Name, ProjectsGroupAnchorName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Loads the notification snapshot for the home card, then refreshes the operational
        /// button. A run already in progress is not doubled; a run of failures is logged once.
        /// </summary>
        private async Task RefreshNotificationSnapshotAsync()
        {
            if (_notificationRefreshRunning || IsDisposed) return;
            _notificationRefreshRunning = true;
            try
            {
                NotificationSnapshot snapshot = await LoadNotificationSnapshotAsync();
                _notificationRefreshFailureReported = false;
                if (IsDisposed) return;
                _notificationSnapshot = snapshot;
                if (_homeWelcomeTab != null && !_homeWelcomeTab.IsDisposed)
                    _homeWelcomeTab.UpdateNotificationSummary(snapshot);
            }
            catch (Exception ex)
            {
                if (!_notificationRefreshFailureReported)
                {
                    _notificationRefreshFailureReported = true;
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, nameof(RefreshNotificationSnapshotAsync), FormName);
                }
            }
            finally
            {
                _notificationRefreshRunning = false;
            }
            RefreshNotificationsAsync();
        }

        /// <summary>The notification button: reload now, then show the notifications.</summary>
        private async Task RefreshAndOpenNotificationCenterAsync()
        {
            await RefreshNotificationSnapshotAsync();
            OpenNotificationCenter();
        }

        /// <summary>Opens the notification centre over this window (the home tab asks for it).</summary>
        private void OpenNotificationCenter()
        {
            try
            {
                ShowNotificationCenterWindow();
            }
            catch (Exception ex)
            {
                // The centre is a WPF window; where WPF cannot load, the failure is logged and
                // the window stays as it is.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, nameof(OpenNotificationCenter), FormName);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ShowNotificationCenterWindow()
        {
            var window = new RalveDor.AppForms.Home.Notifications.NotificationCenterWindow(
                _notificationSnapshot,
                async () => { await RefreshNotificationSnapshotAsync(); return _notificationSnapshot; },
                (navName, title) =>
                {
                    if (string.IsNullOrWhiteSpace(navName)) return;
                    Form form = NavigationRouter.CreateScreen(navName, this);
                    if (form != null) DaqiqScreenHostPolicy.OpenInShellOrShow(form, this, navName);
                });
            new System.Windows.Interop.WindowInteropHelper(window).Owner = Handle;
            window.ShowDialog();
        }

        /// <summary>Times a child form from TrackHandleCreated until its handle exists.</summary>
        private sealed class FormLoadLogger
        {
            public Form form;
            public string formName;
            public Stopwatch LoadClock;
            public EventHandler handler;

            internal void LogFormReady(object sender, EventArgs e)
            {
                form.HandleCreated -= handler;
                LoadClock.Stop();
                RalveDor.Classes.MelroliaPerformanceScope.LogPoint("MDI.FormReady:" + formName, LoadClock.ElapsedMilliseconds + " ms");
            }
        }
    }
}
