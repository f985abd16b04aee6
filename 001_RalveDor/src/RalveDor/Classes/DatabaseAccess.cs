global using ClsDb = RalveDor.Classes.DatabaseAccess;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace RalveDor.Classes
{
    using RalveDor.AppClasses.SystemTools;
    using RalveDor.Models;

    /// <summary>
    /// Provides data access helpers for MySQL including parameterized execution, transactions, and returning results as DataTable.
    /// </summary>
    public partial class DatabaseAccess : IDisposable
    {
        private readonly bool _followsCurrentDatabase;
        // Immutable (connection string, effective command timeout, identity epoch).
        // Rebuilt only when DaqiqDatabaseContext.Epoch moves, i.e. when another
        // window switches the active database at runtime.
        private sealed class ConnectionBinding
        {
            public readonly string ConnectionString;
            public readonly int CommandTimeout;
            public readonly long Epoch;

            public ConnectionBinding(string connectionString, long epoch)
            {
                ConnectionString = connectionString;
                CommandTimeout = DaqiqDbConnectionTuner.ResolveCommandTimeoutSeconds(connectionString);
                Epoch = epoch;
            }
        }
        /// <summary>
        /// Volatile so that a rebind done on one thread is seen by others. The binding is replaced
        /// as a whole and never mutated, so a reader always gets a matching string, timeout and
        /// epoch.
        /// </summary>
        private volatile ConnectionBinding _binding;

        // Process-wide set of prepared-session keys (server, port, database, server thread)
        // mapped to the user/device they were prepared for; a connection is only
        // (re)prepared when its key is absent here or maps to another identity.
        private static readonly ConcurrentDictionary<string, string> PreparedSessions
            = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// At the cap the whole map is cleared rather than trimmed; connections that are later
        /// found missing are simply prepared again.
        /// </summary>
        private const int PreparedSessionsCap = 200;

        // Multi-statement capability cache (process-wide, 1 = supported, 2 = not supported).
        private static int _multiStatementState;
        // SET NAMES only - sets both client-send AND result-set charset in one round trip.
        private const string SessionCollationSql = "SET NAMES utf8mb4 COLLATE utf8mb4_unicode_ci;";
        // @-prefixed user variables are not in MySQL's read-only variable list, so they
        // can be set via SET statement in a server that rejects the @@-prefixed variant.
        private const string SessionIdentitySql = "SET @'daqiq_user_id' = @u, @'daqiq_device' = @d;";
        private const string SessionTimeZoneSql = "SET SESSION time_zone = '+03:00';";

        /// <summary>Marks this instance as a detached/bootstrap connector (used during first-run / restore
        /// where DaqiqDatabaseContext.Epoch is intentionally 0 and we must NOT fire the supervisor pager).</summary>
        public bool SuppressSupervisorNotification { get; set; }

        /// <summary>True when this instance tracks the global active-database pointer AND is allowed to notify the
        /// Connection Supervisor (i.e., it is NOT a detached/restore/preview connector).</summary>
        private bool ShouldNotifyConnectionSupervisor => _followsCurrentDatabase && !SuppressSupervisorNotification;

        /// <summary>
        /// Returns the current binding, lazily refreshing it whenever the
        /// process-wide database identity (<see cref="DaqiqDatabaseContext.Epoch"/>)
        /// has changed since the binding was captured. This is what keeps every
        /// <c>new DatabaseAccess()</c> in the app pointed at the same database.
        /// </summary>
        private ConnectionBinding CurrentBinding
        {
            get
            {
                // Read the field once so the epoch check and the returned value refer to the same
                // binding.
                var cached = _binding;
                if (!_followsCurrentDatabase)
                    return cached; // detached/test instance keeps its own frozen binding

                var epoch = DaqiqDatabaseContext.Epoch;
                if (cached.Epoch == epoch)
                    return cached;

                // Epoch moved: another window re-bound the application to a different
                // database (ConnBackup). Pick up the new binding for this instance too
                // so it cannot keep serving stale data.
                var raw = DaqiqDbConnectionTuner.Normalize(global::App.AppSettingsStore.Default.DbPath);
                if (string.IsNullOrWhiteSpace(raw))
                    throw new InvalidOperationException("Database is not applied for this workstation.");
                // Epoch is read before DbPath. A switch that lands between the two reads leaves an
                // older epoch in the binding, so the next access rebinds once more instead of
                // holding on to a stale path.
                var rebound = new ConnectionBinding(raw, epoch);
                _binding = rebound;
                return rebound;
            }
        }

        private string _connectionString => CurrentBinding.ConnectionString;
        private int _commandTimeout => CurrentBinding.CommandTimeout;

        private bool HasScopedConnection => _scopeCon.Value != null;

        private bool HasAmbientConnection => IsInTransaction || HasScopedConnection;

        /// <summary>
        /// A transaction takes precedence over a scope, so InConnection called inside a transaction
        /// runs on the transaction's connection.
        /// </summary>
        private MySqlConnection AmbientConnection => IsInTransaction ? _txCon.Value : _scopeCon.Value;

        private MySqlTransaction AmbientTransaction => IsInTransaction ? _tx.Value : null;

        public MySqlTransaction CurrentAmbientTransaction => AmbientTransaction;

        /// <summary>
        /// Returns empty when the connection string cannot be parsed. Lower-casing makes keys that
        /// differ only in case equal.
        /// </summary>
        internal string ConnectionCacheKey
        {
            get
            {
                try
                {
                    var builder = new MySqlConnectionStringBuilder(_connectionString, false);
                    return string.Format(global::Localization2.UiStrings.cms(), builder.Server, builder.Port, builder.Database).ToLowerInvariant();
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Both slots must be set. ReleaseTransaction clears _tx first, so a half-released state
        /// already reads as no transaction.
        /// </summary>
        private bool IsInTransaction => _tx.Value != null && _txCon.Value != null;

        // Ambient connection/transaction state is *task-scoped* (AsyncLocal), never
        // instance-scoped. Using instance fields caused cross-thread state leakage:
        // DatabaseAccess instances are often cached/shared, so a transaction begun
        // on one thread could be seen by another thread's commands on the same instance.
        // AsyncLocal keeps each logical thread/task chain isolated and composes correctly
        // with the awaits used elsewhere in the app.
        private readonly AsyncLocal<MySqlConnection> _txCon = new AsyncLocal<MySqlConnection>();
        /// <summary>
        /// AsyncLocal slots belong to each instance: a transaction begun through one DatabaseAccess
        /// is not seen by another instance on the same flow. Values assigned inside an awaited
        /// async method do not flow back to its caller.
        /// </summary>
        private readonly AsyncLocal<MySqlTransaction> _tx = new AsyncLocal<MySqlTransaction>();
        private readonly AsyncLocal<MySqlConnection> _scopeCon = new AsyncLocal<MySqlConnection>();

        // Centralized catch policy: sites that already protected themselves call this
        // named helper to make the intent explicit (optimistic/cache-refresh failure)
        // rather than leaving an empty catch block.
        private static void TryCatchTolerant(string context, Exception ex)
        {
        }

        /// <summary>
        /// Never throws; any failure reading the setting reports false.
        /// </summary>
        public static bool IsDatabaseApplied
        {
            get
            {
                try
                {
                    return !string.IsNullOrWhiteSpace(DaqiqDbConnectionTuner.Normalize(global::App.AppSettingsStore.Default.DbPath));
                }
                catch
                {
                    return false;
                }
            }
        }
        public DatabaseAccess()
        {
            var epoch = DaqiqDatabaseContext.Epoch;
            var raw = DaqiqDbConnectionTuner.Normalize(global::App.AppSettingsStore.Default.DbPath);
            // Parameterless instances require an applied database and follow the process-wide
            // epoch from then on.
            if (string.IsNullOrWhiteSpace(raw))
                throw new InvalidOperationException("Database is not applied for this workstation.");
            _followsCurrentDatabase = true;
            _binding = new ConnectionBinding(raw, epoch);
        }

        private string ThrowDatabaseNotApplied()
        {
            throw new InvalidOperationException("Database is not applied for this workstation.");
        }

        /// <summary>
        /// Detached instance: its binding is frozen at epoch 0 and never follows runtime switches.
        /// Setting SuppressSupervisorNotification back to false has no effect, because notification
        /// also requires _followsCurrentDatabase.
        /// </summary>
        public DatabaseAccess(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("Connection string cannot be null or empty", nameof(connectionString));
            _followsCurrentDatabase = false;
            SuppressSupervisorNotification = true;
            _binding = new ConnectionBinding(DaqiqDbConnectionTuner.Normalize(connectionString), 0L);
        }

        private void ReleaseScopedConnection()
        {
            var con = _scopeCon.Value;
            // The slot is cleared before Close, so the flow never sees a half-closed connection
            // even when Close throws.
            _scopeCon.Value = null;
            if (con == null)
                return;

            try
            {
                if (con.State == System.Data.ConnectionState.Open)
                    con.Close();

                con.Dispose();
            }
            catch (MySqlException ex)
            {
                TryCatchTolerant("ClsDb.A", ex);
            }
            catch (InvalidOperationException ex)
            {
                TryCatchTolerant("ClsDb.A", ex);
            }
            catch (Exception ex)
            {
                TryCatchTolerant("ClsDb.A", ex);
            }
        }

        /// <summary>
        /// Runs work using one connection. Inside a transaction or an outer InConnection the work runs on that connection;
        /// otherwise one MySqlConnection is opened, shared by every call the work makes, and closed afterwards.
        /// </summary>
        public void InConnection(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // A nested call opens nothing; the outer owner closes the shared connection.
            if (IsInTransaction)
            {
                action();
                return;
            }

            if (HasScopedConnection)
            {
                action();
                return;
            }

            var con = this.CreateConnection();
            // The connection is opened before the slot is set, so a failed open leaves no scope
            // behind. The finally releases it even when the action throws.
            this.OpenAndPrepare(con);
            _scopeCon.Value = con;
            try
            {
                action();
            }
            finally
            {
                this.ReleaseScopedConnection();
            }
        }

        private MySqlConnection CreateConnection()
        {
            return new MySqlConnection(_connectionString);
        }

        // Bounded prepared-session cache (see PreparedSessions docs).
        private static void RememberPreparedSession(string sessionKey, string preparedFor)
        {
            // A null key means the session could not be keyed (ConnectionReset on, or the builder
            // failed), so nothing is remembered.
            if (sessionKey == null)
                return;

            if (PreparedSessions.Count >= PreparedSessionsCap)
                PreparedSessions.Clear();

            PreparedSessions[sessionKey] = preparedFor;
        }

        private static void PrepareSession(MySqlConnection connection)
        {
            // Resolve the identity once so the fast-path check and the apply path agree on it.
            int intendedUser = 0;
            try { intendedUser = global::App.AppSettings2.Default.CurrentUserID; } catch { intendedUser = 0; }
            string intendedDevice = null;
            try { intendedDevice = Environment.MachineName; } catch { intendedDevice = null; }

            // Prepared-session check: when (server|port|db|thread) is already recorded for the
            // same user/device, this exact session is configured identically and the round trip
            // can be skipped. This spans multiple DatabaseAccess instances within one process lifetime.
            string preparedSessionKey = null;
            string sessionPreparedFor = intendedUser.ToString(CultureInfo.InvariantCulture) + "\u241E" + (intendedDevice ?? string.Empty);
            try
            {
                var bld = new MySqlConnectionStringBuilder(connection.ConnectionString);
                // With ConnectionReset on, the driver resets session state whenever a pooled
                // connection is reused, so a cached key would claim settings that are already
                // gone; a null key makes every open prepare again.
                preparedSessionKey = bld.ConnectionReset
                    ? null
                    : bld.Server + "|" + bld.Port.ToString() + "|" + bld.Database + "|" + connection.ServerThread.ToString();
                if (preparedSessionKey != null &&
                    PreparedSessions.TryGetValue(preparedSessionKey, out var prevKey) &&
                    string.Equals(prevKey, sessionPreparedFor, StringComparison.Ordinal))
                {
                    return;
                }
            }
            catch
            {
                preparedSessionKey = null;
            }

            // Probe multi-statement support once per app generation. A failed combined batch may
            // partially apply, but both statements are idempotent so the per-statement fallback is safe.
            if (_multiStatementState != 2)
            {
                try
                {
                    using (var cmd = new MySqlCommand(SessionCollationSql + " " + SessionTimeZoneSql + " " + SessionIdentitySql, connection))
                    {
                        AddIdentityParameters(cmd, intendedUser, intendedDevice);
                        cmd.ExecuteNonQuery();
                    }
                    _multiStatementState = 1;
                    RememberPreparedSession(preparedSessionKey, sessionPreparedFor);
                    return; // done with one multi-statement round trip
                }
                catch (Exception ex)
                {
                    if (_multiStatementState == 0)
                    {
                        _multiStatementState = 2;
                        TryCatchTolerant("ClsDb.SessionCollationSql", ex);
                        // fall through to the safe per-statement path below
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // Settings run before identity, and the key is stored only after both succeed, so a
            // throw leaves no key and the next open prepares again.
            ApplySessionSettings(connection);
            ApplySessionIdentity(connection);
            RememberPreparedSession(preparedSessionKey, sessionPreparedFor);
        }

        private static void AddIdentityParameters(MySqlCommand cmd, int userId, string device)
        {
            // A user id of 0 or less, or a blank device, is sent as NULL.
            cmd.Parameters.Add(new MySqlParameter("@u", MySqlDbType.Int32)
            {
                Value = userId > 0 ? (object)userId : DBNull.Value
            });
            cmd.Parameters.Add(new MySqlParameter("@d", MySqlDbType.VarChar)
            {
                Value = !string.IsNullOrWhiteSpace(device) ? (object)device : DBNull.Value
            });
        }

        /// <summary>
        /// Stamps (or re-stamps) immutable financial session variables on an open connection.
        /// Use after external pool resets or before manual NDM in "financial guard" scenarios.
        /// </summary>
        public static void StampFinancialSessionIdentity(MySqlConnection connection)
        {
            // Unlike PrepareSession, this always runs the statement and never reads or updates
            // PreparedSessions.
            if (connection == null || connection.State != System.Data.ConnectionState.Open)
                throw new InvalidOperationException("Database connection is required for financial identity stamping.");
            ApplySessionIdentity(connection);
        }

        private static bool IsTransientConnectionFailure(Exception exception)
        {
            if (exception == null)
                return false;
            if (exception is System.IO.EndOfStreamException || exception is System.IO.IOException ||
                exception is System.Net.Sockets.SocketException || exception is ObjectDisposedException)
                return true;
            // The listed MySqlException numbers, and the stream, socket and disposed exceptions,
            // count as dropped or unreachable connections. Inner exceptions are walked
            // recursively, so a wrapped socket error also counts.
            if (exception is MySqlException mySqlEx)
            {
                switch (mySqlEx.Number)
                {
                    case 0:
                    case 2002:
                    case 2003:
                    case 2006:
                    case 2013:
                    case 1042:
                        return true;
                }
            }
            return exception.InnerException != null && IsTransientConnectionFailure(exception.InnerException);
        }
        private static void ResetConnectionPool(MySqlConnection connection)
        {
            if (connection == null)
                return;
            try
            {
                // Drops the idle pooled connections for this connection string so the retry gets a
                // fresh socket, not another dead one.
                MySqlConnection.ClearPool(connection);
            }
            catch
            {
            }
            // The session settings applied to the previous physical socket are gone
            // after a reset, so the cached prepared-session key is no longer valid.
            try
            {
                // Clears the keys for every server, not just this one. The only cost is that later
                // opens prepare again.
                PreparedSessions.Clear();
            }
            catch
            {
            }
        }

        private void OpenAndPrepare(MySqlConnection connection)
        {
            try
            {
                // Only one reopen is tried, and only for transient failures. A non-transient
                // error, or any failure of the reopen, is passed to the supervisor and rethrown.
                DaqiqDbConnectionTuner.OpenSafe(connection);
                PrepareSession(connection);
            }
            catch (Exception ex) when (IsTransientConnectionFailure(ex))
            {
                TryCatchTolerant("ClsDb.TransientOpenReset", ex);
                ResetConnectionPool(connection);
                // The connection must be closed before it is opened again; Close errors are
                // ignored because the reopen reports the real failure.
                try { if (connection.State != System.Data.ConnectionState.Closed) connection.Close(); } catch { }
                try
                {
                    DaqiqDbConnectionTuner.OpenSafe(connection);
                    PrepareSession(connection);
                }
                catch (Exception ex2)
                {
                    if (ShouldNotifyConnectionSupervisor)
                        DaqiqConnectionSupervisor.TryHandleConnectionException(ex2);
                    throw;
                }
            }
            catch (Exception ex)
            {
                if (ShouldNotifyConnectionSupervisor)
                    DaqiqConnectionSupervisor.TryHandleConnectionException(ex);
                throw;
            }
        }

        private T ExecuteWithRetry<T>(Func<MySqlConnection, T> work)
        {
            // Two attempts. A transient failure on the first attempt clears the pool and runs the
            // whole work delegate again from the start on a new connection. Any failure on the
            // second attempt goes to the supervisor and is rethrown. Open failures are retried
            // inside OpenAndPrepare, not here.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                using (var con = CreateConnection())
                {
                    OpenAndPrepare(con);
                    try
                    {
                        return work(con);
                    }
                    catch (Exception ex) when (attempt == 0 && IsTransientConnectionFailure(ex))
                    {
                        TryCatchTolerant("ClsDb.RetryA", ex);
                        ResetConnectionPool(con);
                        try { con.Close(); } catch { }
                        continue;
                    }
                    catch (Exception ex)
                    {
                        if (ShouldNotifyConnectionSupervisor)
                            DaqiqConnectionSupervisor.TryHandleConnectionException(ex);
                        throw;
                    }
                }
            }
            throw new InvalidOperationException("Database operation failed after retrying the connection.");
        }

        private static void ApplySessionSettings(MySqlConnection connection)
        {
            // A fixed offset with no daylight-saving changes: session time functions use +03:00
            // whatever the server's zone is.
            using (var cmd = new MySqlCommand(SessionTimeZoneSql, connection))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Sets the server-side session identity (user id and device) on an open connection.
        /// Fails loudly if the identity cannot be established: a silently-unwired connection
        /// would otherwise operate as an anonymous session.
        /// </summary>
        private static void ApplySessionIdentity(MySqlConnection connection)
        {
            try
            {
                int uid = 0;
                try { uid = global::App.AppSettings2.Default.CurrentUserID; } catch { uid = 0; }
                string host = null;
                try { host = Environment.MachineName; } catch { host = null; }

                // User variables live only in this server session and are lost when the session is
                // reset.
                using (var cmd = new MySqlCommand(SessionIdentitySql, connection))
                {
                    cmd.Parameters.Add(new MySqlParameter("@u", MySqlDbType.Int32)
                    {
                        Value = uid > 0 ? (object)uid : DBNull.Value
                    });
                    cmd.Parameters.Add(new MySqlParameter("@d", MySqlDbType.VarChar)
                    {
                        Value = !string.IsNullOrWhiteSpace(host) ? (object)host : DBNull.Value
                    });
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                TryCatchTolerant("ClsDb.StampFinancialSessionIdentity", ex);
                throw;
            }
        }
        /// <summary>
        /// Used on ambient paths, where no retry is possible because the connection belongs to the
        /// transaction or scope. Every exception is passed to the supervisor.
        /// </summary>
        private T ExecuteGuarded<T>(Func<T> work)
        {
            try
            {
                return work();
            }
            catch (Exception ex)
            {
                if (ShouldNotifyConnectionSupervisor)
                    DaqiqConnectionSupervisor.TryHandleConnectionException(ex);
                throw;
            }
        }
        private void ExecuteGuarded(Action work)
        {
            ExecuteGuarded(() =>
            {
                work();
                return true;
            });
        }

        private MySqlCommand PrepareCommand(
            string sql,
            MySqlConnection connection,
            MySqlTransaction transaction)
        {
            // The master-data guard sees the raw SQL. The text actually executed is whatever
            // GuardRuntimeSql returns.
            HybridMasterDataPolicy.GuardMasterWrite(sql);

            var cmdText = DaqiqSchemaContract.GuardRuntimeSql(this, sql);
            var command = new MySqlCommand(cmdText, connection)
            {
                CommandTimeout = _commandTimeout
            };
            if (transaction != null) command.Transaction = transaction;
            return command;
        }

        public MySqlCommand CreateCommand(string sql)
        {
            // The returned command shares the ambient connection; disposing it does not close that
            // connection.
            if (HasAmbientConnection)
            {
                return PrepareCommand(sql, AmbientConnection, AmbientTransaction);
            }
            var con = this.CreateConnection();
            OpenAndPrepare(con);
            var cmd = PrepareCommand(sql, con, null);
            // Outside an ambient scope the connection stays open until the caller disposes the
            // command.
            cmd.Disposed += delegate
            {
                try { con.Close(); con.Dispose(); }
                catch (MySqlException ex) { TryCatchTolerant("ClsDb.CreateCommand.DisposedClose", ex); }
                catch (InvalidOperationException ex) { TryCatchTolerant("ClsDb.CreateCommand.DisposedClose", ex); }
                catch (Exception ex) { TryCatchTolerant("ClsDb.CreateCommand.DisposedClose", ex); }
            };
            return cmd;
        }
        public void BeginTransaction()
        {
            // One transaction per flow per instance; nesting goes through ExecuteInTransaction or
            // InTransaction, which join the existing one.
            if (IsInTransaction) throw new InvalidOperationException("Already in a transaction.");
            var con = this.CreateConnection();
            OpenAndPrepare(con);
            // Slots are set only after BeginTransaction succeeds, so IsInTransaction stays false
            // when it fails.
            var tx = con.BeginTransaction();
            _txCon.Value = con;
            _tx.Value = tx;
        }
        public void CommitTransaction()
        {
            if (!IsInTransaction) throw new InvalidOperationException("No active transaction to commit.");
            // The release runs even if Commit throws, so the flow leaves transaction state and a
            // later rollback call finds nothing to do.
            try { _tx.Value.Commit(); } finally { ReleaseTransaction(); }
        }
        public void RollbackTransaction()
        {
            // A no-op when no transaction is active, so catch blocks may call it unconditionally.
            if (!IsInTransaction) return;
            try { _tx.Value.Rollback(); } finally { ReleaseTransaction(); }
        }

        // Releases the task-scoped transaction and its connection, disposing the
        // transaction object without rolling back (the caller has already decided:
        // CommitTransaction commits first, RollbackTransaction rolls back first).
        private void ReleaseTransaction()
        {
            var tx = _tx.Value;
            _tx.Value = null;
            if (tx != null)
            {
                try { tx.Dispose(); }
                catch (MySqlException ex) { TryCatchTolerant("ClsDb.B", ex); }
                catch (InvalidOperationException ex) { TryCatchTolerant("ClsDb.B", ex); }
                catch (Exception ex) { TryCatchTolerant("ClsDb.B", ex); }
            }

            var con = _txCon.Value;
            _txCon.Value = null;
            if (con == null)
                return;
            try
            {
                if (con.State == System.Data.ConnectionState.Open)
                    con.Close();
                con.Dispose();
            }
            catch (MySqlException ex) { TryCatchTolerant("ClsDb.B", ex); }
            catch (InvalidOperationException ex) { TryCatchTolerant("ClsDb.B", ex); }
            catch (Exception ex) { TryCatchTolerant("ClsDb.B", ex); }
        }

        public void ExecuteInTransaction(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // Joins the outer transaction: commit and rollback belong to its owner, and exceptions
            // propagate to it.
            if (IsInTransaction)
            {
                action();
                return;
            }

            BeginTransaction();
            try
            {
                action();
                CommitTransaction();
            }
            catch
            {
                // If CommitTransaction threw, its finally has already released, so this call
                // returns immediately.
                RollbackTransaction();
                throw;
            }
        }

        /// <summary>Compatibility alias for ExecuteInTransaction(Action).</summary>
        public void InTransaction(Action action)
        {
            ExecuteInTransaction(action);
        }

        public void InTransaction(Action<MySqlConnection, MySqlTransaction> work)
        {
            if (work == null) throw new ArgumentNullException(nameof(work));
            if (IsInTransaction)
            {
                work(_txCon.Value, _tx.Value);
                return;
            }
            var con = this.CreateConnection();
            OpenAndPrepare(con);
            var tx = con.BeginTransaction();
            // Slots are set so that calls made inside work join this transaction rather than
            // opening their own.
            _txCon.Value = con;
            _tx.Value = tx;
            try
            {
                work(con, tx);
                tx.Commit();
            }
            catch
            {
                // Rollback errors are swallowed so that the original exception is the one
                // rethrown.
                try { tx.Rollback(); } catch (Exception ex) { TryCatchTolerant("ClsDb.InTransaction", ex); }
                throw;
            }
            finally
            {
                ReleaseTransaction();
            }
        }
        // GetData: fills a new DataTable; inside a transaction or a scoped connection
        // the query runs on that shared connection.
        public DataTable GetData(string sql, params MySqlParameter[] parameters)
        {
            var dt = new DataTable();
            GetData(sql, parameters, dt);
            return dt;
        }
        public void GetData(string sql, MySqlParameter[] parameters, DataTable dataTable)
        {
            if (dataTable == null) throw new ArgumentNullException(nameof(dataTable));
            // Clear removes rows only; existing columns stay and Fill adds to them.
            dataTable.Clear();
            long _t0 = DaqiqDbTraceService.Enabled ? Stopwatch.GetTimestamp() : 0L;

            if (HasAmbientConnection)
            {
                using (var cmd = PrepareCommand(sql, AmbientConnection, AmbientTransaction))
                {
                    if (parameters != null && parameters.Length > 0)
                        cmd.Parameters.AddRange(parameters);
                    using (var da = new MySqlDataAdapter(cmd))
                        ExecuteGuarded(() => da.Fill(dataTable));
                }
                if (_t0 != 0L)
                    DaqiqDbTraceService.Record(sql, _t0, HasAmbientConnection);
                return;
            }

            ExecuteWithRetry(con =>
            {
                // Cleared again so that rows from a failed first attempt are not duplicated by the
                // retry.
                dataTable.Clear();
                using (var cmd = PrepareCommand(sql, con, null))
                {
                    if (parameters != null && parameters.Length > 0)
                        cmd.Parameters.AddRange(parameters);
                    using (var da = new MySqlDataAdapter(cmd))
                        return da.Fill(dataTable);
                }
            });
            if (_t0 != 0L)
                DaqiqDbTraceService.Record(sql, _t0, HasAmbientConnection);
        }
        public void GetData(string sql, IEnumerable<MySqlParameter> parameters, DataTable dataTable)
        {
            MySqlParameter[] parArr = null;
            if (parameters != null)
                parArr = new List<MySqlParameter>(parameters).ToArray();
            GetData(sql, parArr, dataTable);
        }

        // ExecuteNonQuery on the caller's transaction; without one it is the plain ExecuteNonQuery.
        public int ExecuteNonQuery(string sql, MySqlTransaction transaction, params MySqlParameter[] parameters)
        {
            if (transaction == null)
                return ExecuteNonQuery(sql, parameters);
            using (var cmd = PrepareCommand(sql, transaction.Connection, transaction))
            {
                if (parameters != null && parameters.Length > 0)
                    cmd.Parameters.AddRange(parameters);
                return ExecuteGuarded(() => cmd.ExecuteNonQuery());
            }
        }

        // ExecuteNonQuery: INSERT/UPDATE/DELETE workhorse, non-scoped and transactional paths.
        public int ExecuteNonQuery(string sql, params MySqlParameter[] parameters)
        {
            // A timestamp of 0 means tracing is off. The finally records failed statements too.
            long _t0 = DaqiqDbTraceService.Enabled ? Stopwatch.GetTimestamp() : 0L;
            try
            {
                if (HasAmbientConnection)
                {
                    using (var cmd = PrepareCommand(sql, AmbientConnection, AmbientTransaction))
                    {
                        if (parameters != null && parameters.Length > 0)
                            cmd.Parameters.AddRange(parameters);
                        return ExecuteGuarded(() => cmd.ExecuteNonQuery());
                    }
                }
                return ExecuteWithRetry(con =>
                {
                    using (var cmd = PrepareCommand(sql, con, null))
                    {
                        if (parameters != null && parameters.Length > 0)
                            cmd.Parameters.AddRange(parameters);
                        return cmd.ExecuteNonQuery();
                    }
                });
            }
            finally
            {
                if (_t0 != 0L)
                    DaqiqDbTraceService.Record(sql, _t0, HasAmbientConnection);
            }
        }

        /// <summary>Executes a statement and discards the affected row count.</summary>
        public void RunSql(string sql, params MySqlParameter[] parameters)
        {
            ExecuteNonQuery(sql, parameters);
        }

        /// <summary>Alternate name for the same path without parameters.</summary>
        public void RunQuery(string sql)
        {
            ExecuteNonQuery(sql, (MySqlParameter[])null);
        }

        /// <summary>Internal alias exposed as the public <see cref="RunSql"/> path.</summary>
        internal void ExecuteSql(string sql, MySqlParameter[] parameters)
        {
            RunSql(sql, parameters);
        }
        public object ExecuteScalar(string sql, params MySqlParameter[] parameters)
        {
            long _t0 = DaqiqDbTraceService.Enabled ? Stopwatch.GetTimestamp() : 0L;
            try
            {
                if (HasAmbientConnection)
                {
                    using (var cmd = PrepareCommand(sql, AmbientConnection, AmbientTransaction))
                    {
                        if (parameters != null && parameters.Length > 0)
                            cmd.Parameters.AddRange(parameters);
                        return ExecuteGuarded(() => cmd.ExecuteScalar());
                    }
                }
                return ExecuteWithRetry(con =>
                {
                    using (var cmd = PrepareCommand(sql, con, null))
                    {
                        if (parameters != null && parameters.Length > 0)
                            cmd.Parameters.AddRange(parameters);
                        return cmd.ExecuteScalar();
                    }
                });
            }
            finally
            {
                if (_t0 != 0L)
                    DaqiqDbTraceService.Record(sql, _t0, HasAmbientConnection);
            }
        }
        public long ExecuteInsertGetId(string insertSql, params MySqlParameter[] par)
        {
            // A null par becomes an empty array so the Length checks below need no null test.
            if (par == null) par = Array.Empty<MySqlParameter>();
            long _t0 = DaqiqDbTraceService.Enabled ? Stopwatch.GetTimestamp() : 0L;
            try
            {
                if (HasAmbientConnection)
                {
                    using (var cmd = PrepareCommand(insertSql, AmbientConnection, AmbientTransaction))
                    {
                        // Inserts get at least 300 seconds: a configured 30 becomes 300, while 600
                        // stays 600.
                        cmd.CommandTimeout = Math.Max(_commandTimeout, 300);
                        if (par.Length > 0)
                            cmd.Parameters.AddRange(par);
                        ExecuteGuarded(() => cmd.ExecuteNonQuery());
                        return cmd.LastInsertedId;
                    }
                }
                return ExecuteWithRetry(con =>
                {
                    using (var cmd = PrepareCommand(insertSql, con, null))
                    {
                        cmd.CommandTimeout = Math.Max(_commandTimeout, 300);
                        if (par.Length > 0)
                            cmd.Parameters.AddRange(par);
                        cmd.ExecuteNonQuery();
                        return cmd.LastInsertedId;
                    }
                });
            }
            finally
            {
                if (_t0 != 0L)
                    DaqiqDbTraceService.Record(insertSql, _t0, HasAmbientConnection);
            }
        }

        // ExecuteReader: returns an open reader. Outside a transaction owns its
        // connection (disposed with the reader); inside a transaction it borrows
        // the transaction connection, which must be left open for later statements.
        public MySqlDataReader ExecuteReader(string sql, MySqlParameter[] parameters = null)
        {
            // Ambient path: the reader does not close the shared connection, and it must be closed
            // before the next statement runs on that connection, because MySQL allows one open
            // reader per connection.
            if (HasAmbientConnection)
            {
                var cmd = PrepareCommand(sql, AmbientConnection, AmbientTransaction);
                if (parameters != null && parameters.Length > 0)
                    cmd.Parameters.AddRange(parameters);
                return ExecuteGuarded(() => cmd.ExecuteReader());
            }
            var con = this.CreateConnection();
            try
            {
                OpenAndPrepare(con);
                var outCmd = PrepareCommand(sql, con, null);
                if (parameters != null && parameters.Length > 0)
                    outCmd.Parameters.AddRange(parameters);
                // CloseConnection ties the connection's lifetime to the reader: disposing the reader
                // closes it.
                return ExecuteGuarded(() => outCmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection));
            }
            catch
            {
                try { con.Dispose(); } catch (Exception ex) { TryCatchTolerant("ClsDb.ExecuteReader", ex); }
                throw;
            }
        }

        private static readonly object TestConnectionSync = new object();
        /// <summary>
        /// Keyed by the full connection string, with one entry per distinct string ever tested.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LastSuccessfulTestUtc =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        // How long a successful probe is remembered per connection string.
        private static readonly TimeSpan TestConnectionCacheTtl = TimeSpan.FromSeconds(3);

        public bool TestConnection()
        {
            // Reading the key may rebind this instance to a newly switched database.
            var key = _connectionString;
            lock (TestConnectionSync)
            {
                // Only a *successful* probe is remembered; failures are always
                // re-tested so a just-restored database is never masked.
                if (LastSuccessfulTestUtc.TryGetValue(key, out var lastOk) &&
                    DateTime.UtcNow - lastOk < TestConnectionCacheTtl)
                    return true;
            }
            try
            {
                using (var con = CreateConnection())
                {
                    OpenAndPrepare(con);
                    var isOk = con.State == System.Data.ConnectionState.Open;
                    if (isOk)
                    {
                        lock (TestConnectionSync)
                            LastSuccessfulTestUtc[key] = DateTime.UtcNow;
                    }
                    return isOk;
                }
            }
            catch (Exception ex)
            {
                TryCatchTolerant("ClsDb.TestConnection", ex);
                return false;
            }
        }

        public bool CheckConn()
        {
            return TestConnection();
        }

        /// <summary>
        /// The first character is a letter or underscore, followed by up to 63 letters, digits, _
        /// or $, so 64 at most, which is MySQL's identifier limit. Only ASCII is accepted.
        /// </summary>
        private static readonly Regex SafeSqlIdentifierPattern = new Regex(@"^[A-Za-z_][A-Za-z0-9_$]{0,63}$", RegexOptions.CultureInvariant);

        public static string EnsureSafeSqlIdentifier(string identifier, string context = null)
        {
            var raw = (identifier ?? string.Empty).Trim();
            // One enclosing pair of backticks is stripped, and only when something lies between
            // them: "`order_items`" gives "order_items". Inner backticks fail the pattern. The
            // result is returned unquoted.
            if (raw.Length >= 3 && raw[0] == '`' && raw[raw.Length - 1] == '`')
                raw = raw.Substring(1, raw.Length - 2);
            if (raw.Length == 0 || raw.Length > 64 || !SafeSqlIdentifierPattern.IsMatch(raw))
                throw new InvalidOperationException("Unsafe SQL identifier" + (string.IsNullOrWhiteSpace(context) ? string.Empty : " for " + context.Trim() + global::Localization2.UiStrings.EU()) + "وەک پێناسە: " + (identifier ?? string.Empty) + global::Localization2.UiStrings.cNe());
            return raw;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                // Only the calling flow's transaction and scope are released; values held by other
                // flows on this instance are left as they are.
                ReleaseTransaction();        // releases this instance's task-scoped transaction (no-op if none)
                ReleaseScopedConnection();   // releases the task-scoped pinned scope connection (no-op if none)
            }
            _disposed = true;
        }
        private bool _disposed;
    }
}
