/*
 * Runs the installment and overdue-receivables reminder cycles from a System.Threading.Timer
 * inside the process, first after one minute and then every five minutes. A tick does nothing
 * while another tick is still running, while the database is not applied, or while both kinds of
 * automatic reminder are disabled. The first tick that gets past those checks may run a one-off
 * startup cycle, depending on a setting. Otherwise a daily cycle runs once per calendar day, once
 * local time reaches the configured run time. Failures are logged only once until a run completes
 * without throwing, using a flag shared by Tick, RunEnabled and LogOnce.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using RalveDor.AppClasses.Sharing;
using RalveDor.Models;
using Timer = System.Threading.Timer;

namespace RalveDor.Classes
{
    /// <summary>
    /// Sends the daily installment reminders from a timer inside the running
    /// application—no helper process, Scheduled Task, or system registration.
    /// A run-level database key still prevents overlapping cycles.
    /// </summary>
    public static class InstallmentReminderScheduler
    {
        /// <summary>
        /// Guards _timer, _cycleInProgress and _failureLogged across timer threads.
        /// _lastDailyAttemptDate and _startupAttempted are only touched between setting and
        /// clearing the in-progress flag, which serializes them.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static Timer _timer;
        private static bool _cycleInProgress;
        /// <summary>
        /// MinValue means no daily attempt yet, so the first comparison against today's date cannot
        /// match.
        /// </summary>
        private static DateTime _lastDailyAttemptDate = DateTime.MinValue;
        private static bool _startupAttempted;
        /// <summary>
        /// Set by the first logged failure and cleared when RunEnabled finishes without an
        /// exception, so repeated failures on later ticks add no further log entries.
        /// </summary>
        private static bool _failureLogged;

        /// <summary>
        /// Timer period. Because the daily check only happens on a tick, the daily cycle starts up
        /// to about five minutes after the configured time.
        /// </summary>
        private static readonly TimeSpan Beat = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan FirstBeat = TimeSpan.FromMinutes(1);

        public static void Start()
        {
            try
            {
                lock (SyncRoot)
                {
                    // A second Start is ignored. The exit handlers are subscribed only on the
                    // first call because they sit behind this check.
                    if (_timer != null) return;
                    _timer = new Timer(_ => Tick(), null, FirstBeat, Beat);
                    // Either exit event disposes the timer. Stop tolerates being called by both
                    // because _timer is null after the first call.
                    AppDomain.CurrentDomain.ProcessExit += (_, __) => Stop();
                    Application.ApplicationExit += (_, __) => Stop();
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                    "أولوية تذكير الأقساط", null, "kType", "تعذر تشغيل الجدولة اليومية",
                    null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        public static void Stop()
        {
            try
            {
                lock (SyncRoot)
                {
                    _timer?.Dispose();
                    _timer = null;
                }
            }
            catch (ObjectDisposedException) { }
        }

        private static void Tick()
        {
            try
            {
                lock (SyncRoot)
                {
                    // Timer callbacks run on pool threads and can overlap when a cycle outlasts
                    // the period. Overlapping ticks are dropped, not queued.
                    if (_cycleInProgress) return;
                    _cycleInProgress = true;
                }

                try
                {
                    if (!DatabaseAccess.IsDatabaseApplied) return;

                    bool consignments = InstallmentReminderService.AutoEnabled();
                    bool receivables = OverdueReceivablesReminderService.AutoEnabled();
                    if (!consignments && !receivables) return;

                    // Happens once per process. When the startup run happens, it replaces the
                    // daily check for that tick only. The daily date is left unset, so a daily
                    // cycle can still run later the same day.
                    if (!_startupAttempted)
                    {
                        _startupAttempted = true;
                        if (InstallmentReminderService.RunOnStartup())
                        {
                            RunEnabled(InstallmentReminderService.TriggerStartup, consignments, receivables);
                            return;
                        }
                    }

                    DateTime now = DateTime.Now;
                    // Example with a 10:00 run time: a tick at 09:58 returns at the time check. A
                    // tick at 10:03 records today and runs. Later ticks that day return here. The
                    // date is stored before running, so a failing daily cycle is not retried until
                    // the next day.
                    if (_lastDailyAttemptDate.Date == now.Date) return;
                    if (now.TimeOfDay < InstallmentReminderService.DailyRunTime()) return;

                    _lastDailyAttemptDate = now.Date;
                    RunEnabled(InstallmentReminderService.TriggerDaily, consignments, receivables);
                }
                finally
                {
                    // Runs on every early return too, so a skipped tick never leaves the flag
                    // stuck on.
                    lock (SyncRoot) _cycleInProgress = false;
                }
            }
            catch (Exception ex)
            {
                LogOnce(ex, "أولوية تذكير الأقساط");
            }
        }

        private static void RunEnabled(string trigger, bool consignments, bool receivables)
        {
            try
            {
                // The blocked reason is discarded, so a cycle blocked by a missing provider or a
                // running cycle is silent here. If the first call throws, the receivables call is
                // skipped.
                if (consignments) InstallmentReminderService.RunCycle(trigger, out _);
                if (receivables) OverdueReceivablesReminderService.RunScheduledCycle(trigger, out _);
                lock (SyncRoot) _failureLogged = false;
            }
            catch (Exception ex)
            {
                LogOnce(ex, "أولوية التذكير بالذمم المتعثرة");
            }
        }

        private static void LogOnce(Exception ex, string moduleName)
        {
            lock (SyncRoot)
            {
                if (_failureLogged) return;
                _failureLogged = true;
            }
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, moduleName, null,
                "kType", "تعذر تنفيذ دورة التذكير اليومية", null, null, null,
                MelroliaErrorSeverity.Error);
        }
    }
}
