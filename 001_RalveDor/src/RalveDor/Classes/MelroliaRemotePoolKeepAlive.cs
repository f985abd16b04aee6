/*
 * Runs one background timer that, while a WAN database is configured, periodically opens a
 * connection through MelroliaDbConnectionTuner and runs a single scalar command on it.
 * EnsureStarted and Stop create and dispose that timer under TimerLock, and _inFlight keeps ticks
 * from overlapping.
 */
using System;
using System.Threading;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Classes
{
    /// <summary>
    /// Keeps the remote database connection pool warm while the app is open
    /// by pinging the server every 12 seconds.
    /// </summary>
    public static class MelroliaRemotePoolKeepAlive
    {
        private static readonly object TimerLock = new object();
        private static System.Threading.Timer _timer;
        /// <summary>
        /// Holds 1 while a Ping runs; a tick that finds it set returns at once, so slow pings never
        /// stack up.
        /// </summary>
        private static int _inFlight;

        public static void EnsureStarted()
        {
            lock (TimerLock)
            {
                if (_timer != null)
                    return;

                // A second call while the timer is running does nothing, and the first tick comes
                // one period after start.
                _timer = new System.Threading.Timer(Ping, null, TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(12));
            }
        }

        public static void Stop()
        {
            lock (TimerLock)
            {
                if (_timer == null)
                    return;

                try { _timer.Dispose(); }
                catch
                {
                }

                // Clearing the field lets EnsureStarted create a new timer later; a Ping that is
                // already running still finishes.
                _timer = null;
            }
        }

        private static void Ping(object state)
        {
            if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
                return;

            try
            {
                string raw = global::App.AppSettings2.Default?.DbPath;
                // The setting is read again on each tick, so switching to a local or LAN database
                // stops the pings without stopping the timer.
                if (!MelroliaDbConnectionTuner.IsRemoteWanConnectionString(raw))
                    return;

                string cs = MelroliaDbConnectionTuner.Normalize(raw);
                if (string.IsNullOrWhiteSpace(cs))
                    return;

                using (var conn = new MySqlConnection(cs))
                {
                    // Normalize forces Pooling on, so disposing the connection at the end of the
                    // block returns it to the pool.
                    MelroliaDbConnectionTuner.OpenSafe(conn, 12);
                    using (var cmd = new MySqlCommand(UiStrings.csA(), conn))
                    {
                        cmd.CommandTimeout = 8;
                        cmd.ExecuteScalar();
                    }
                }
            }
            catch
            {
                // Silent: keep-alive must never surface errors to the user.
            }
            finally
            {
                Interlocked.Exchange(ref _inFlight, 0);
            }
        }
    }
}
