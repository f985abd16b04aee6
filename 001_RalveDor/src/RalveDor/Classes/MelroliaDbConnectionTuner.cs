/*
 * Rewrites MySQL connection strings according to the kind of host and opens connections under a
 * timeout of its own instead of the driver's. IsLoopbackHost and IsPrivateLanHost sort hosts into
 * local, private LAN and WAN. Normalize uses that to set pooling, keepalive, SSL and
 * command-timeout floors, then pushes the driver's connect timeout to DisarmedDriverTimeoutSeconds
 * and stores the real per-host budget in ConnectTimeoutCache. OpenSafe and OpenSafeAsync read that
 * budget back through ResolveConnectTimeoutSeconds and race Open on a worker task against it.
 * Every result is cached per exact string and never evicted.
 */
global using DaqiqDbConnectionTuner = RalveDor.Classes.MelroliaDbConnectionTuner;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;


namespace RalveDor.Classes
{

    public static class MelroliaDbConnectionTuner
    {
        /// <summary>
        /// مهلة الاتصال الداخلية لسائق MySQL (600 ثانية).
        /// المهلة الحقيقية تُطبَّق عند كل استدعاء عبر OpenSafe / OpenSafeAsync.
        /// </summary>
        public const uint DisarmedDriverTimeoutSeconds = 600u;

        /// <summary>
        /// Guards all three caches. It is held only for lookups and stores, never while a string is
        /// parsed, so concurrent callers with the same new string may both compute it; the writes
        /// are identical, and the last one wins.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Maps each raw string passed to Normalize to its rewritten form, or to itself when
        /// parsing failed.
        /// </summary>
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each raw string to its resolved command timeout; a failed parse is stored as 30 as
        /// well.
        /// </summary>
        private static readonly Dictionary<string, int> CommandTimeoutCache = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the connect budget that Normalize computed, keyed by both the raw and the
        /// rewritten string so ResolveConnectTimeoutSeconds finds it from either.
        /// </summary>
        private static readonly Dictionary<string, int> ConnectTimeoutCache = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>عنوان الجهاز المحلي فقط.</summary>
        public static bool IsLoopbackHost(string server)
        {
            // Null and blank input both become empty, which counts as local. The host is compared
            // against four strings from UiStrings after trimming and lower-casing, so case and
            // surrounding spaces don't matter.
            server = (server ?? string.Empty).Trim().ToLowerInvariant();
            return server.Length == 0
                || server == UiStrings.qY()
                || server == UiStrings.qy()
                || server == UiStrings.qZ()
                || server == UiStrings.El();
        }

        /// <summary>
        /// يميز الشبكة المنزلية/المكتب (192.168 / 10.* / 172.16-31 / 169.254)
        /// وأسماء الأجهزة التي لا تحتوي على نقطة.
        /// </summary>
        public static bool IsPrivateLanHost(string server)
        {
            server = (server ?? string.Empty).Trim().ToLowerInvariant();
            // Local hosts are excluded first so that the LAN test never claims them.
            if (IsLoopbackHost(server))
                return false;

            if (IPAddress.TryParse(server, out var ip))
            {
                var b = ip.GetAddressBytes();
                // Only IPv4 ranges are checked; any IPv6 literal yields false, so callers treat it
                // as WAN.
                if (b.Length != 4)
                    return false;

                return b[0] == 10
                    || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                    || (b[0] == 192 && b[1] == 168)
                    || (b[0] == 169 && b[1] == 254);
            }

            // A non-IP name with no dot, such as a bare machine name, is taken as LAN; any dotted
            // name is not.
            return server.IndexOf('.') < 0;
        }

        /// <summary>
        /// Returns the string's DefaultCommandTimeout clamped to at most 3600 seconds, with 0 and
        /// unparsable input becoming 30. For example, 0 gives 30, 7200 gives 3600 and 45 gives 45.
        /// </summary>
        public static int ResolveCommandTimeoutSeconds(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                return 30;

            lock (Sync)
            {
                if (CommandTimeoutCache.TryGetValue(connectionString, out var v))
                    return v;
            }

            int resolved = 30;
            try
            {
                var builder = new MySqlConnectionStringBuilder(connectionString, false);
                uint ct = builder.DefaultCommandTimeout;
                if (ct == 0)
                    ct = 30;
                if (ct > 3600)
                    ct = 3600;

                resolved = (int)ct;
            }
            catch (ArgumentException)
            {
            }
            catch (FormatException)
            {
            }
            catch (MySqlException)
            {
            }
            catch (Exception)
            {
            }

            // The result is cached even after a parse failure, so a bad string is not parsed again
            // on each call.
            lock (Sync)
            {
                CommandTimeoutCache[connectionString] = resolved;
            }

            return resolved;
        }

        /// <summary>
        /// Returns the rewritten string, or the input unchanged when it cannot be parsed. Blank
        /// input is returned as is and is neither rewritten nor cached.
        /// </summary>
        public static string Normalize(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                return connectionString;

            lock (Sync)
            {
                if (Cache.TryGetValue(connectionString, out var cached))
                    return cached;
            }

            string result = connectionString;
            // This default budget remains when parsing fails, and it is still stored in
            // ConnectTimeoutCache for the raw string.
            int connectTimeoutSec = 10;
            try
            {
                var builder = new MySqlConnectionStringBuilder(connectionString, false);
                string server = (builder.Server ?? string.Empty).Trim().ToLowerInvariant();
                // An empty server goes to the local branch.
                bool remote = server.Length > 0 && !IsLoopbackHost(server);
                // Captured before ConnectionTimeout is overwritten below, because this user value
                // seeds the connect budget.
                uint userConnTimeout = builder.ConnectionTimeout;

                // These settings are applied to every kind of host; the remote branch then
                // overrides Keepalive.
                builder.Pooling = true;
                builder.ConnectionReset = false;
                builder.Keepalive = 30;

                if (remote)
                {
                    bool lan = IsPrivateLanHost(server);
                    builder.UseCompression = false;

                    int keepAliveBudgetSec = lan ? 10 : 20;
                    // The user's timeout wins only when it is above the class budget, and it is
                    // capped at 60. On LAN, 15 gives 15 and 5 gives 10; on WAN, 90 gives 60 and 12
                    // gives 20.
                    connectTimeoutSec = userConnTimeout > keepAliveBudgetSec
                        ? (int)Math.Min((uint)userConnTimeout, 60)
                        : keepAliveBudgetSec;

                    // At least 2 warm connections on LAN pools.
                    uint minPoolFloor = lan ? 2u : 0u;
                    // LAN pools are raised to at least 2, but a larger user value is kept. WAN
                    // pools are always reset to 0, whatever the user set.
                    if (lan && builder.MinimumPoolSize < minPoolFloor)
                        builder.MinimumPoolSize = minPoolFloor;
                    else if (!lan)
                        builder.MinimumPoolSize = 0;

                    // TCP keepalive while idle in the pool.
                    builder.Keepalive = lan ? 30u : 10u;

                    // Floor for the server-side command execution time.
                    uint cmdTimeoutFloor = (uint)(lan ? 60 : 120);
                    // Only raises the timeout: a user value of 300 stays, while 30 becomes 60 on
                    // LAN or 120 on WAN.
                    if (builder.DefaultCommandTimeout < cmdTimeoutFloor)
                        builder.DefaultCommandTimeout = cmdTimeoutFloor;

                    // Encryption is preferred on WAN hops when none was requested.
                    if (!lan && builder.SslMode == MySqlSslMode.Disabled)
                        builder.SslMode = MySqlSslMode.Preferred;
                }
                else
                {
                    // For local hosts, a user timeout above 5 is kept up to a cap of 30, and
                    // anything else becomes 5. For example, 3 gives 5 and 45 gives 30.
                    connectTimeoutSec = userConnTimeout > 5 ? (int)Math.Min((uint)userConnTimeout, 30) : 5;
                    // SSL is turned off for every local host, whatever the string asked for.
                    builder.SslMode = MySqlSslMode.Disabled;
                }

                // Every successful rewrite carries this value, so the rewritten string no longer
                // holds the real budget. ResolveConnectTimeoutSeconds relies on
                // ConnectTimeoutCache to recover it.
                builder.ConnectionTimeout = DisarmedDriverTimeoutSeconds;

                result = builder.ConnectionString;
            }
            catch (ArgumentException)
            {
                result = connectionString;
            }
            catch (FormatException)
            {
                result = connectionString;
            }
            catch (MySqlException)
            {
                result = connectionString;
            }
            catch (Exception)
            {
                result = connectionString;
            }

            lock (Sync)
            {
                Cache[connectionString] = result;
                // The budget is also stored under the rewritten string, because connections are
                // built from that string and its ConnectionTimeout no longer says anything useful.
                ConnectTimeoutCache[result] = connectTimeoutSec;
                ConnectTimeoutCache[connectionString] = connectTimeoutSec;
            }

            return result;
        }

        /// <summary>
        /// Resolves the budget in this order: a positive cached value; then the string's own
        /// ConnectionTimeout if it is between 1 and 599, capped at 60; then 5 for local, 10 for LAN
        /// and 20 for WAN hosts. Blank input or a parse failure returns fallbackSeconds.
        /// </summary>
        public static int ResolveConnectTimeoutSeconds(string connectionString, int fallbackSeconds = 10)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                return fallbackSeconds;

            lock (Sync)
            {
                if (ConnectTimeoutCache.TryGetValue(connectionString, out var cached) && cached > 0)
                    return cached;
            }

            try
            {
                var builder = new MySqlConnectionStringBuilder(connectionString, false);
                // A value of DisarmedDriverTimeoutSeconds or more marks a rewritten string, so it
                // is skipped in favour of the default for the kind of host.
                if (builder.ConnectionTimeout > 0 && builder.ConnectionTimeout < DisarmedDriverTimeoutSeconds)
                    return (int)Math.Min(builder.ConnectionTimeout, 60);

                string server = (builder.Server ?? string.Empty).Trim().ToLowerInvariant();
                if (IsLoopbackHost(server))
                    return 5;

                return IsPrivateLanHost(server) ? 10 : 20;
            }
            catch
            {
                return fallbackSeconds;
            }
        }

        /// <summary>
        /// Before an open, turns SSL off for local hosts and sets the connection's own driver
        /// timeout to DisarmedDriverTimeoutSeconds. It reports whether the host is local and which
        /// budget to enforce. A null connection, one not in the Closed state, or one with a blank
        /// string is left alone and reports local with 5 seconds. The budget is resolved before the
        /// string is rewritten, so a user ConnectionTimeout is still read from the original text.
        /// </summary>
        private static void PrepareConnectionFailFast(MySqlConnection connection, out bool isLoopback, out int connectTimeoutSeconds)
        {
            isLoopback = true;
            connectTimeoutSeconds = 5;

            if (connection == null
                || connection.State != System.Data.ConnectionState.Closed)
                return;

            var cs = connection.ConnectionString;
            if (string.IsNullOrWhiteSpace(cs))
                return;

            connectTimeoutSeconds = ResolveConnectTimeoutSeconds(cs, 10);

            try
            {
                var builder = new MySqlConnectionStringBuilder(cs, false);
                string server = (builder.Server ?? string.Empty).Trim().ToLowerInvariant();
                isLoopback = IsLoopbackHost(server);

                bool changed = false;
                if (isLoopback && builder.SslMode != MySqlSslMode.Disabled)
                {
                    builder.SslMode = MySqlSslMode.Disabled;
                    changed = true;
                }

                if (builder.ConnectionTimeout != DisarmedDriverTimeoutSeconds)
                {
                    if (connectTimeoutSeconds <= 0 && builder.ConnectionTimeout > 0)
                        connectTimeoutSeconds = (int)Math.Min(builder.ConnectionTimeout, 60u);

                    builder.ConnectionTimeout = DisarmedDriverTimeoutSeconds;
                    changed = true;
                }

                if (changed)
                    connection.ConnectionString = builder.ConnectionString;
            }
            catch
            {
                // احتفاظ بالمزوّد — الفتح الآمن أدناه يظل يعمل.
            }
        }

        /// <summary>
        /// Leaves the timed-out open running and, when it finishes either way, disposes the
        /// connection. A connection whose open timed out therefore ends up disposed. The
        /// continuation runs synchronously on whichever thread completes the task.
        /// </summary>
        private static void DiscardAbandonedOpenAttempt(Task opening, MySqlConnection abandoned)
        {
            if (opening == null) return;

            opening.ContinueWith(t =>
            {
                try
                {
                    // مراقبة الاستثناء كي لا يبقى غير ملاحظ.
                    _ = opening.Exception;
                }
                catch
                {
                }

                try { abandoned?.Dispose(); }
                catch { }
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// يفتح الاتصال بمهلة محددة (Task.Wait) بدلاً من الاعتماد على مهلة السائق.
        /// </summary>
        public static void OpenSafe(MySqlConnection connection, int? timeoutSecondsOverride = null, int maxRetries = 1)
        {
            // Every attempt but the last one that fails is tried again after half a second.
            for (int attempt = 1; attempt < maxRetries; attempt++)
            {
                // The inner calls use the default maxRetries of 1, so each makes exactly one
                // attempt. With maxRetries of 3 there are two guarded attempts followed by a third
                // whose failure propagates; with 1 or less, only the final attempt runs.
                try { OpenSafe(connection, timeoutSecondsOverride); return; }
                catch (Exception) { Thread.Sleep(500); }
            }

            if (connection == null)
                throw new ArgumentNullException(UiStrings.bYR());

            PrepareConnectionFailFast(connection, out var isLoopback, out var connectTimeoutSec);

            // A positive override replaces the resolved budget; zero or a negative value falls
            // back to it.
            int budgetSeconds = timeoutSecondsOverride.HasValue && timeoutSecondsOverride.Value > 0
                ? timeoutSecondsOverride.Value
                : connectTimeoutSec;

            // A local host with no override opens on the calling thread with no outer timer, so
            // only the driver's own timeout limits it.
            if (isLoopback && !timeoutSecondsOverride.HasValue)
            {
                connection.Open();
                return;
            }

            Task opening = Task.Run(() => connection.Open());
            try
            {
                // Math.Max keeps the wait at one second or more, even when the budget is zero.
                if (!opening.Wait(TimeSpan.FromSeconds(Math.Max(1, budgetSeconds))))
                {
                    DiscardAbandonedOpenAttempt(opening, connection);
                    throw new TimeoutException(UiStrings.cSz());
                }
            }
            catch (AggregateException ae)
            {
                // Task.Wait wraps a failed open in an AggregateException. The first inner
                // exception is rethrown with its original stack, so callers see the driver's
                // exception type.
                ExceptionDispatchInfo.Capture(ae.Flatten().InnerException ?? ae).Throw();
            }

            opening.GetAwaiter().GetResult(); // يعكس أي استثناء فتح
        }

        /// <summary>
        /// Unlike OpenSafe, this has no retry and no local shortcut: every open runs on a worker
        /// task raced against a delay equal to the budget.
        /// </summary>
        public static async Task OpenSafeAsync(MySqlConnection connection, int? timeoutSecondsOverride = null, CancellationToken cancellationToken = default)
        {
            if (connection == null)
                throw new ArgumentNullException(UiStrings.bYR());

            PrepareConnectionFailFast(connection, out _, out var connectTimeoutSec);

            int budgetSeconds = timeoutSecondsOverride.HasValue && timeoutSecondsOverride.Value > 0
                ? timeoutSecondsOverride.Value
                : connectTimeoutSec;

            Task opening = Task.Run(() => connection.Open());
            Task timeout = Task.Delay(TimeSpan.FromSeconds(Math.Max(1, budgetSeconds)), cancellationToken);

            // A cancelled token completes the delay at once, so cancelling also abandons the open.
            // It then surfaces as an OperationCanceledException rather than a TimeoutException.
            if (await Task.WhenAny(opening, timeout).ConfigureAwait(false) != opening)
            {
                DiscardAbandonedOpenAttempt(opening, connection);
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException(UiStrings.Lrs());
            }

            // Awaiting the finished task rethrows an open failure without wrapping it.
            await opening.ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true only for a parsable string whose host is neither local nor private LAN, so
        /// IPv6 literals and dotted names count. Blank or unparsable input gives false.
        /// </summary>
        public static bool IsRemoteWanConnectionString(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                return false;

            try
            {
                var builder = new MySqlConnectionStringBuilder(connectionString, false);
                string server = (builder.Server ?? string.Empty).Trim().ToLowerInvariant();
                if (server.Length == 0 || IsLoopbackHost(server))
                    return false;

                return !IsPrivateLanHost(server);
            }
            catch
            {
                return false;
            }
        }
    }

}
