/*
 * Keeps a single process-wide session, opened through MasterDirectoryService and kept alive by a
 * timer heartbeat every two minutes until Stop closes it. Start does the main work: for the same
 * user and database it reuses the open session, and otherwise it closes the old session and opens
 * a new one. EnsureStarted fills in missing arguments from app settings before calling Start. One
 * lock guards all the static state, and each public method swallows its exceptions.
 */
global using DaqiqSessionTracker = RalveDor.Models.MelroliaSessionTracker;
using System;
using System.Threading;
using App;
namespace RalveDor.Models
{
    /// <summary>
    /// Tracks the current authenticated session.
    /// Sends a heartbeat every 2 minutes while the app is open.
    /// </summary>
    public static class MelroliaSessionTracker
    {
        private static Timer _timer;
        /// <summary>
        /// A value of zero or less means no session is open, and Start treats an OpenSession result
        /// of zero or less as a failure.
        /// </summary>
        private static long _sessionId;
        private static string _sessionUser = string.Empty;
        private static string _sessionDb = string.Empty;
        /// <summary>
        /// Ensures the exit handlers are attached only once, however many times Start runs.
        /// </summary>
        private static bool _exitHooked;
        private static readonly object SyncRoot = new object();

        public static long CurrentSessionId
        {
            get { lock (SyncRoot) { return _sessionId; } }
        }

        public static void Start(string userName, string dbName)
        {
            try
            {
                string u = (userName ?? string.Empty).Trim();
                string db = (dbName ?? string.Empty).Trim();
                // An empty or whitespace-only user name returns early and leaves any current
                // session as it is.
                if (u.Length == 0)
                    return;

                lock (SyncRoot)
                {
                    if (_sessionId > 0)
                    {
                        // The match ignores case, so a second call with "admin" after "Admin" on
                        // the same database only sends a heartbeat.
                        if (string.Equals(_sessionUser, u, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(_sessionDb, db, StringComparison.OrdinalIgnoreCase))
                        {
                            MasterDirectoryService.HeartbeatSession(_sessionId);
                            return;
                        }

                        // When the user or database changes, the heartbeat timer stops and the old
                        // session closes before a new one opens.
                        _timer?.Dispose();
                        _timer = null;
                        MasterDirectoryService.CloseSession(_sessionId);
                        _sessionId = 0;
                    }

                    _sessionId = MasterDirectoryService.OpenSession(u, db);
                    if (_sessionId <= 0)
                        return;

                    _sessionUser = u;
                    _sessionDb = db;

                    // The first tick comes two minutes after opening. Each tick reads _sessionId
                    // under the lock, so it always targets the current id.
                    _timer = new Timer(_ => { lock (SyncRoot) MasterDirectoryService.HeartbeatSession(_sessionId); }, null,
                        TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(2));

                    if (!_exitHooked)
                    {
                        _exitHooked = true;
                        // Both process exit and WinForms application exit call Stop. A second call
                        // only resets fields, because Stop closes a session only while the id is
                        // positive.
                        AppDomain.CurrentDomain.ProcessExit += (_, __) => Stop();
                        System.Windows.Forms.Application.ApplicationExit += (_, __) => Stop();
                    }
                }
            }
            catch (Exception)
            {
                // Best-effort telemetry only.
            }
        }

        /// <summary>Starts or refreshes tracking from current app settings.</summary>
        public static void EnsureStarted(string userName = null, string dbName = null)
        {
            try
            {
                string u = !string.IsNullOrWhiteSpace(userName)
                    ? userName.Trim()
                    : (AppSettings2.Default?.CurrUserName ?? string.Empty).Trim();
                string db = !string.IsNullOrWhiteSpace(dbName)
                    ? dbName.Trim()
                    : MasterDirectoryService.CurrentBusinessDatabaseName();
                if (u.Length == 0)
                    return;
                Start(u, db);
            }
            catch (Exception)
            {
                // best-effort
            }
        }

        /// <summary>
        /// Disposes the timer, closes an open session and clears the user and database, so the next
        /// Start opens a fresh session.
        /// </summary>
        public static void Stop()
        {
            try
            {
                lock (SyncRoot)
                {
                    _timer?.Dispose();
                    _timer = null;
                    if (_sessionId > 0)
                    {
                        MasterDirectoryService.CloseSession(_sessionId);
                        _sessionId = 0;
                    }
                    _sessionUser = string.Empty;
                    _sessionDb = string.Empty;
                }
            }
            catch (Exception)
            {
                // best-effort
            }
        }
    }
}
