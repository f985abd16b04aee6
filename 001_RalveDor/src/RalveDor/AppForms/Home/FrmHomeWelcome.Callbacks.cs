/*
 * Closure classes that carry per-call state for the welcome form's callbacks: a deferred
 * company-info refresh, quick-action key matching, button and card click handlers that raise
 * QuickActionRequested with a fixed key, and background setting saves. A refresh is either
 * scheduled on a delay or posted once the window handle exists, and each path clears the owner's
 * scheduled flag if it cannot run. A failed setting save is sent back to the WPF dispatcher so the
 * error is shown on the UI thread, or only logged if that dispatcher is gone.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DevExpress.XtraEditors;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Home
{
    public partial class FrmHomeWelcome : XtraForm
    {
        private sealed partial class DeferredRefreshState
        {
            internal void ScheduleDeferredRefresh()
            {
                // A disposed or disposing form can no longer be refreshed, so nothing is
                // scheduled.
                if (Owner.IsDisposed || Owner.Disposing)
                    return;

                try
                {
                    // The null-coalescing assignment caches the RefreshAndFinish delegate, so
                    // every later scheduling reuses the same delegate instance.
                    DaqiqUiPerformanceHelper.RunDelayed(Owner, Messages.MessageTexts.ek(), DeferredRefreshAction ?? (DeferredRefreshAction = RefreshAndFinish), 80, 220);
                }
                catch (ObjectDisposedException)
                {
                    // Scheduling failed, so RefreshAndFinish will never run; clearing the flag
                    // lets a later request schedule again, and the cursor is restored here
                    // instead.
                    Owner._deferredCompanyRefreshScheduled = false;
                    Owner.RestoreCursor();
                }
                catch (InvalidOperationException)
                {
                    Owner._deferredCompanyRefreshScheduled = false;
                    Owner.RestoreCursor();
                }
            }

            /// <summary>
            /// The finally block restores the cursor even when ReloadCompanyInfo throws.
            /// </summary>
            internal void RefreshAndFinish()
            {
                try
                {
                    Owner.ReloadCompanyInfo();
                }
                finally
                {
                    Owner.RestoreCursor();
                }
            }

            internal void OnHandleCreated(object sender, EventArgs e)
            {
                // Unsubscribing first makes this handler one-shot, even when the form turns out to
                // be disposed.
                Owner.HandleCreated -= handleCreated;
                if (Owner.IsDisposed || Owner.Disposing)
                    return;
                // BeginInvoke queues the refresh on the form's UI thread; if posting fails, only
                // the scheduled flag is cleared.
                try { Owner.BeginInvoke(new Action(runDeferredRefresh.Invoke)); }
                catch (InvalidOperationException)
                {
                    Owner._deferredCompanyRefreshScheduled = false;
                }
            }
        }

        private sealed class QuickActionKeyFilter
        {
            public string key;

            /// <summary>
            /// Ordinal, case-insensitive comparison, so "Sales" and "SALES" match; a null key never
            /// matches.
            /// </summary>
            internal bool MatchesKey(FrmHomeTab.QuickActionDef action)
            {
                return action.Key.Equals(key, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class NavButtonClick
        {
            public FrmHomeWelcome Owner;
            public string navKey;

            internal void OnClick(object sender, RoutedEventArgs e)
            {
                // The null-conditional call makes a click with no subscribers a no-op.
                Owner.QuickActionRequested?.Invoke(navKey);
            }
        }

        private sealed class QuickActionKeyHolder
        {
            public string Key;

            internal bool MatchesKey(FrmHomeTab.QuickActionDef action)
            {
                return action.Key.Equals(Key, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class RefreshHandler
        {
            public WelcomeSnapshot snapshot;
            public FrmHomeWelcome Owner;

            /// <summary>
            /// Hands the snapshot captured in this closure to the form.
            /// </summary>
            internal void ApplySnapshot()
            {
                Owner.ApplySnapshot(snapshot);
            }
        }

        private sealed class SettingSaveState
        {
            public string key;
            public string value;
            public int userId;
            public string reason;
            public FrmHomeWelcome Owner;
            public bool hidden;

            internal void SaveSetting()
            {
                // Runs the save with the key, value, user id and reason captured when the save was
                // queued.
                DaqiqSettingsService.Set(key, value, userId, reason);
            }

            /// <summary>
            /// Continuation for the save task: tasks that did not fault return at once, and faults
            /// are reported through the UI dispatcher when one is available.
            /// </summary>
            internal void OnSaveFaulted(Task task)
            {
                var reporter = new SaveFailureReporter();
                reporter.SaveState = this;
                if (!task.IsFaulted)
                    return;

                // GetBaseException unwraps the task's AggregateException down to the innermost
                // cause.
                reporter.failure = task.Exception != null ? task.Exception.GetBaseException() : null;
                UIElement child = Owner._welcomeWpfHost?.Child;
                Dispatcher dispatcher = child != null ? child.Dispatcher : null;
                // With no hosted WPF child, or its dispatcher shutting down, the error cannot be
                // shown, so it is only logged.
                if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    DaqiqErrorHandling.TryLogException(reporter.failure, DaqiqErrorCategory.Database, Localization2.UiStrings.GJY(), Localization2.UiStrings.aeB(), null, Localization2.UiStrings.GJy(), null, null, null, DaqiqErrorSeverity.Error);
                    return;
                }

                try
                {
                    // Marshals the error display onto the dispatcher thread; a refused post falls
                    // back to logging.
                    dispatcher.BeginInvoke(new Action(reporter.ReportFailure));
                }
                catch (InvalidOperationException)
                {
                    DaqiqErrorHandling.TryLogException(reporter.failure, DaqiqErrorCategory.Database, Localization2.UiStrings.GJY(), Localization2.UiStrings.aeB(), null, Localization2.UiStrings.GJy(), null, null, null, DaqiqErrorSeverity.Error);
                }
            }
        }

        private sealed class SaveFailureReporter
        {
            public Exception failure;
            public SettingSaveState SaveState;

            internal void ReportFailure()
            {
                // Passes the captured hidden flag along with the failure.
                SaveState.Owner.ShowError(failure, SaveState.hidden);
            }
        }

        private sealed class KeyClickHandler
        {
            public string key;
            public FrmHomeWelcome Owner;

            internal void OnClick(object sender, RoutedEventArgs e)
            {
                Owner.QuickActionRequested?.Invoke(key);
            }
        }

        private sealed class DismissClickHandler
        {
            public string dismissKey;
            public FrmHomeWelcome Owner;

            internal void OnDismissClick(object sender, RoutedEventArgs e)
            {
                // Marks the step for this card's key as hidden.
                Owner.SetStepHidden(dismissKey, true);
            }
        }

        private sealed class NavCardClickHandler
        {
            public FrmHomeWelcome Owner;
            public string nav;

            internal void OnMouseDown(object sender, MouseButtonEventArgs e)
            {
                Owner.QuickActionRequested?.Invoke(nav);
            }
        }
    }
}
