/*
 * Keeps one process-wide binding to a central user directory on a MySQL server and answers login,
 * grant, registry and session questions against it. The directory lives either in the dedicated
 * MasterDbName schema or as tables inside a business database. All state is static and guarded by
 * SyncRoot. TryEnsureMaster and TryEnsureInlineDirectory (usually reached through
 * TryEnsureMasterLazy) probe the server, then publish the connection string, directory schema name
 * and host:port key, and set _available. The query methods copy the connection string under the
 * lock and return an empty, false or Unavailable result while it is null. After each successful
 * bind, ReconcileRegisteredCompanyUsers imports business-database users missing from the
 * directory; other methods copy central users, roles and cost centers into business databases and
 * mirror business-side saves and deletes back.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net.Sockets;
using MySql.Data.MySqlClient;
using RalveDor.AppSettings;
using RalveDor.Classes;
using RalveDor.AppForms.ConectionSetting;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Models
{
    /// <summary>
    /// Central user directory on the active MySQL server: who a user is, which
    /// business databases they may open, and a registry of those databases.
    /// Lookups degrade safely: while no directory is bound they report
    /// "unavailable" and callers keep the local authentication path.
    /// </summary>
    public static class MasterDirectoryService
    {
        /// <summary>
        /// Besides naming the dedicated directory schema, this is the registration key passed to
        /// DaqiqDatabaseContext, the fallback value of _directoryDbName, and the database name
        /// attached to every error log entry; business-database lists built here exclude it by
        /// case-insensitive comparison.
        /// </summary>
        public const string MasterDbName = "daqiq_master";

        /// <summary>
        /// Connection string behind every directory query, or null while unbound. Its default
        /// database is the directory schema, so the unqualified table names in the SQL (`users`,
        /// `grants`, `databases`, `sessions`) resolve to directory tables. Readers take it together
        /// with _available under SyncRoot and use it only when _available is true.
        /// </summary>
        private static string _masterConnStr;
        /// <summary>
        /// Set true only at the end of a successful bind. Reset, EnsureBoundToCurrentServer, a
        /// server change detected in TryEnsureMaster and any exception during a bind set it back to
        /// false.
        /// </summary>
        private static bool _available;
        /// <summary>
        /// Schema holding the directory tables: MasterDbName after a master bind, or the trimmed
        /// business database name after an inline bind. ColumnExists and TableExists probes read it
        /// through CurrentDirectoryDbName, so they check the same schema that the unqualified
        /// queries hit.
        /// </summary>
        private static string _directoryDbName = MasterDbName;

        /// <summary>Host/port identity of the server the directory is bound to.</summary>
        private static string _boundServerKey;
        /// <summary>
        /// Single lock for every static field and cache set in the class. It is held only for short
        /// reads and writes and is never held across database I/O or logging, so a slow server
        /// cannot block other threads waiting on the lock.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Last logged directory fault; an unchanged fault is logged once.
        /// Successful binds clear the signature.
        /// </summary>
        private static string _lastDirectoryFaultSignature;

        /// <summary>
        /// Servers known to have no master database — checked once per server per
        /// process lifetime.
        /// </summary>
        private static readonly HashSet<string> ServersWithoutMasterDb =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Business databases without an inline directory, remembered per
        /// server+database for the process lifetime.
        /// </summary>
        private static readonly HashSet<string> DatabasesWithoutInlineDirectory =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Directory connection+database targets already reconciled during this
        /// process lifetime.
        /// </summary>
        private static readonly HashSet<string> ReconciledDirectoryTargets =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Tables that must exist for the directory to be usable.</summary>
        private static readonly string[] RequiredDirectoryTables =
        {
            "databases", "users", "grants", "sessions"
        };

        /// <summary>
        /// Static constructor semantics mean this runs once, on first use of any member of the
        /// class, so the callback is registered only from that moment on.
        /// </summary>
        static MasterDirectoryService()
        {
            // Re-check the binding whenever the business connection is republished.
            DaqiqDatabaseContext.Register(MasterDbName, new Action(EnsureBoundToCurrentServer));
        }

        /// <summary>
        /// Drops the cached directory binding when the current business connection
        /// no longer points at the bound server.
        /// </summary>
        private static void EnsureBoundToCurrentServer()
        {
            // Only host and port are compared, never the database name. Switching to another
            // database on the same server keeps the binding; for example
            // "Server=DB1;Port=3306;Database=a" and "...Database=b" both normalize to "db1:3306".
            // An unparsable DbPath gives an empty key.
            string boundKey = NormalizeServerKey(global::App.AppSettingsStore.Default?.DbPath);
            lock (SyncRoot)
            {
                // The binding is dropped when nothing is bound, when the current connection has no
                // server, or when the host:port differs. If nothing was bound, the practical
                // effect is only that the fault signature and the reconciled-target set are
                // cleared.
                if (string.IsNullOrEmpty(_boundServerKey) || string.IsNullOrEmpty(boundKey)
                    || !string.Equals(_boundServerKey, boundKey, StringComparison.OrdinalIgnoreCase))
                {
                    // Clearing ReconciledDirectoryTargets makes the next successful bind reconcile
                    // again. The negative caches (ServersWithoutMasterDb,
                    // DatabasesWithoutInlineDirectory) are left untouched, so a server or database
                    // found lacking earlier stays skipped for the rest of the process.
                    _available = false; _masterConnStr = null;
                    _directoryDbName = MasterDbName; _boundServerKey = null;
                    _lastDirectoryFaultSignature = null;
                    ReconciledDirectoryTargets.Clear();
                }
            }
        }

        /// <summary>
        /// Invalidates cached directory-database availability after a business-database
        /// binding change.
        /// </summary>
        public static void Reset()
        {
            // Unconditional form of the clearing done in EnsureBoundToCurrentServer. The next
            // TryEnsureMasterLazy, TryEnsureMaster or ShouldEnforceCentralDirectory call probes
            // the server again, except where the negative caches, which Reset does not clear,
            // already rule it out.
            lock (SyncRoot)
            {
                _available = false;
                _masterConnStr = null;
                _directoryDbName = MasterDbName;
                _boundServerKey = null;
                _lastDirectoryFaultSignature = null;
                // Emptying this set makes the first bind after the reset run
                // ReconcileRegisteredCompanyUsers again for its target.
                ReconciledDirectoryTargets.Clear();
            }
        }

        /// <summary>
        /// Decides whether central grants are enforced for the loaded profile, binding
        /// the directory lazily when needed.
        /// </summary>
        public static bool ShouldEnforceCentralDirectory(AppConfigService.AppConfigRoot cfg = null)
        {
            // Every exception in the decision falls to the catch at the end, which returns true.
            // An unexpected error therefore keeps central enforcement on rather than skipping it.
            try
            {
                cfg = cfg ?? AppConfigService.LoadSafe();
                // Enforcement is off (false) only in this license or missing-configuration case,
                // or, further down, for a server already known to have no master schema.
                if (cfg?.DatabaseProfiles == null ||
                    !global::App.LicenseManager2.IsMultiDatabaseAllowed(cfg.DatabaseProfiles.AllowMultiDatabase))
                    return false;

                // Item2 of the resolved tuple is the profile. With no default profile, and for
                // loopback servers, enforcement is returned as true without any probe.
                var loaded = AppConfigService.GetDefaultProfile(cfg).Item2;
                if (loaded == null) return true;
                if (AppConfigService.IsLoopbackServer(loaded.Server)) return true;

                // The database actually bound in the business connection takes precedence; the
                // profile's LastDatabase and then Database are used only when that is blank.
                string currentDatabase = CurrentBusinessDatabaseName();
                if (string.IsNullOrWhiteSpace(currentDatabase))
                    currentDatabase = (loaded.LastDatabase ?? loaded.Database ?? string.Empty).Trim();
                // The host:port of this normalized admin connection string is the key compared
                // against the current binding and against the negative cache.
                string adminConnStr = DaqiqDbConnectionTuner.Normalize(loaded.ToAdminConnectionString());

                // A directory verified on this exact Host+Port remains authoritative.
                string boundKey = NormalizeServerKey(adminConnStr);
                // Fast path: a live binding on the same host:port answers true with no I/O, even
                // if that binding is an inline directory in a business database.
                lock (SyncRoot)
                {
                    if (_available && !string.IsNullOrEmpty(boundKey)
                        && string.Equals(_boundServerKey, boundKey, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                // For a database that the provisioner reports as a system schema, the answer is
                // exactly the lazy bind's result, so a failed lazy bind here means no enforcement.
                if (IsWorkstationAnchorDatabase(currentDatabase))
                    return TryEnsureMasterLazy();

                // A failed master bind still enforces unless this server is in
                // ServersWithoutMasterDb. Connection errors or an incomplete table set therefore
                // leave enforcement on, and the access checks then report Unavailable because
                // nothing is bound.
                if (TryEnsureMaster(adminConnStr)) return true;
                lock (SyncRoot)
                {
                    if (!string.IsNullOrEmpty(boundKey) && ServersWithoutMasterDb.Contains(boundKey))
                        return false;
                }
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// True when the connection surface treats the database name as a system
        /// database; such databases are bound through the lazy path.
        /// </summary>
        private static bool IsWorkstationAnchorDatabase(string currentDatabase)
        {
            // Null or blank names are never treated as system schemas; everything else is decided
            // by DbProvisioner.IsSystemSchemaName.
            string database = (currentDatabase ?? string.Empty).Trim();
            if (database.Length == 0) return false;
            return RalveDor.Classes.DbProvisioner.IsSystemSchemaName(database);
        }

        /// <summary>True when the directory database on this server is available.</summary>
        public static bool IsAvailable { get { lock (SyncRoot) { return _available; } } }

        /// <summary>
        /// Host/Port identity of a MySQL server for the process-lifetime caches.
        /// Names are lower-cased.
        /// </summary>
        private static string NormalizeServerKey(string connStr)
        {
            try
            {
                // MySqlConnectionStringBuilder throws on malformed input, which the catch turns
                // into an empty key. The port comes from the builder, so an omitted port yields
                // its default. Example: "Server=Db.Local;Port=3307" becomes "db.local:3307", and a
                // string with no server becomes "".
                var b = new MySqlConnectionStringBuilder(connStr ?? string.Empty);
                string server = (b.Server ?? string.Empty).Trim().ToLowerInvariant();
                return server.Length == 0 ? string.Empty : server + ":" + b.Port;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Expected connectivity and configuration outcomes are not logged as
        /// incidents.
        /// </summary>
        private static bool IsExpectedDirectoryPreflightFailure(Exception ex)
        {
            // Treating null as expected also stops LogDirectoryFault before it would call GetType
            // on a null exception.
            if (ex == null) return true;
            // Driver, socket, timeout, argument, format, configuration and disposal errors count
            // as routine. The recursive call on InnerException means a wrapper whose inner
            // exception (at any depth) is one of these also stays unlogged.
            if (ex is MySqlException || ex is SocketException || ex is TimeoutException
                || ex is ArgumentException || ex is FormatException
                || ex is ConfigurationErrorsException || ex is ObjectDisposedException)
                return true;
            return ex.InnerException != null && IsExpectedDirectoryPreflightFailure(ex.InnerException);
        }

        private static void LogDirectoryFault(Exception ex, string action, string detail)
        {
            // Routine failures neither reach the log nor replace the stored signature, so they
            // cannot reset the duplicate suppression below.
            if (IsExpectedDirectoryPreflightFailure(ex)) return;

            // The signature joins action, exception type and message. Two identical consecutive
            // faults give one log entry; the sequence A, B, A gives three, because each different
            // fault replaces the stored signature. A successful bind or a reset clears it, and the
            // same fault is then logged again.
            string signature = action + "|" + ex.GetType().FullName + "|" + ex.Message;
            lock (SyncRoot)
            {
                if (string.Equals(_lastDirectoryFaultSignature, signature, StringComparison.Ordinal))
                    return;
                _lastDirectoryFaultSignature = signature;
            }

            // Logging happens after the lock is released, so a slow log sink does not hold
            // SyncRoot.
            DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, action,
                null, MasterDbName, detail, null, null, null, DaqiqErrorSeverity.Error);
        }

        /// <summary>
        /// Lazily binds the directory from the default profile: either the master
        /// database on the server, or an inline directory inside the current
        /// business database.
        /// </summary>
        public static bool TryEnsureMasterLazy()
        {
            try
            {
                // An existing binding is accepted without checking that it still points at the
                // profile's server; dropping a stale binding is left to EnsureBoundToCurrentServer
                // and Reset.
                if (IsAvailable) return true;
                AppConfigService.AppConfigRoot cfg = AppConfigService.LoadSafe();
                if (cfg?.DatabaseProfiles == null) return false;

                var resolved = AppConfigService.GetDefaultProfile(cfg);
                if (resolved.Item2 == null) return false;

                // The database name falls back in order: profile LastDatabase, profile Database,
                // the configuration's SingleDatabaseName, and finally the database of the current
                // DbPath.
                string database = (resolved.Item2.LastDatabase ?? resolved.Item2.Database ?? cfg.DatabaseProfiles.SingleDatabaseName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(database))
                {
                    // Only argument and format errors from parsing DbPath are absorbed here; any
                    // other exception reaches the outer catch and is logged as a bootstrap fault.
                    try { database = (new MySqlConnectionStringBuilder(global::App.AppSettingsStore.Default.DbPath ?? string.Empty).Database ?? string.Empty).Trim(); }
                    catch (ArgumentException) { database = string.Empty; }
                    catch (FormatException) { database = string.Empty; }
                }
                // The inline directory is used when the license forbids multiple databases, or
                // when a non-loopback server has a system-schema database selected. Every other
                // case goes to the master schema through the admin connection.
                if (!global::App.LicenseManager2.IsMultiDatabaseAllowed(cfg.DatabaseProfiles.AllowMultiDatabase)
                    || (!AppConfigService.IsLoopbackServer(resolved.Item2.Server)
                        && IsWorkstationAnchorDatabase(database)))
                {
                    // No probe at all is made for a blank name or for information_schema; the bind
                    // simply fails.
                    if (string.IsNullOrWhiteSpace(database)
                        || string.Equals(database, "information_schema", StringComparison.OrdinalIgnoreCase))
                        return false;
                    // The connection string targets that specific database, so after a successful
                    // inline bind the unqualified directory table names resolve inside it.
                    return TryEnsureInlineDirectory(DaqiqDbConnectionTuner.Normalize(
                        resolved.Item2.ToConnectionString(database)), database);
                }

                return TryEnsureMaster(DaqiqDbConnectionTuner.Normalize(resolved.Item2.ToAdminConnectionString()));
            }
            catch (Exception ex)
            {
                // Expected connectivity and configuration failures are filtered out by
                // LogDirectoryFault; in every failure case the method returns false.
                LogDirectoryFault(ex, "MasterDirectoryService.TryEnsureMasterLazy.Bootstrap",
                    "Attempting automatic directory bootstrap for an empty single-database server.");
                return false;
            }
        }

        /// <summary>
        /// Admin connection targeting the directory schema instead of the business DB.
        /// </summary>
        private static string AdminConnWithMaster(string adminConnStr)
        {
            // Only the Database setting is overridden; host, credentials and other options of the
            // admin string are kept. TryEnsureMaster normalizes the result before storing it.
            var b = new MySqlConnectionStringBuilder(adminConnStr ?? string.Empty) { Database = MasterDbName };
            return b.ConnectionString;
        }

        /// <summary>Effective logical database that owns the directory tables.</summary>
        private static string CurrentDirectoryDbName
        {
            get
            {
                lock (SyncRoot)
                {
                    // A blank stored name falls back to MasterDbName, so probes never run against
                    // an empty schema name.
                    return string.IsNullOrWhiteSpace(_directoryDbName)
                        ? MasterDbName
                        : _directoryDbName;
                }
            }
        }

        /// <summary>Safe backtick quoting for an identifier.</summary>
        private static string Quote(string identifier)
        {
            // Backticks are removed, not doubled: "a`b" becomes "`ab`". A name containing a
            // backtick therefore quotes to a different identifier.
            return "`" + (identifier ?? string.Empty).Replace("`", string.Empty) + "`";
        }

        private static bool DatabaseExists(MySqlConnection conn, string schemaName)
        {
            object r = Scalar(conn, UiStrings.Bho(),
                new MySqlParameter("@db", schemaName));
            return r != null && r != DBNull.Value;
        }

        private static bool TableExists(MySqlConnection conn, string schemaName, string tableName)
        {
            object r = Scalar(conn, UiStrings.Bhp(),
                new MySqlParameter("@db", schemaName),
                new MySqlParameter("@tb", tableName));
            return r != null && r != DBNull.Value;
        }

        private static bool ColumnExists(MySqlConnection conn, string schemaName, string tableName, string columnName)
        {
            // Blank arguments or a null connection answer false without any query, which callers
            // read as a column that does not exist.
            if (conn == null || string.IsNullOrWhiteSpace(schemaName)
                || string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
                return false;
            object r = Scalar(conn, UiStrings.Bhq(),
                new MySqlParameter("@db", schemaName),
                new MySqlParameter("@tb", tableName),
                new MySqlParameter("@cn", columnName));
            return r != null && r != DBNull.Value;
        }

        /// <summary>Adds the owner-center and default-cost-center columns when missing.</summary>
        private static void EnsureDirectoryColumns(MySqlConnection conn, string dbName)
        {
            // A missing column is added with a statement built from UiStrings fragments around the
            // quoted schema name. Any failure, from either the probe or the alteration, is ignored
            // and the bind continues, so later code always probes ColumnExists before relying on
            // these columns.
            if (conn == null || string.IsNullOrWhiteSpace(dbName)) return;
            try
            {
                string dbQ = Quote(dbName);
                if (!ColumnExists(conn, dbName, "databases", "owner_center_id"))
                    Exec(conn, UiStrings.BhS() + dbQ + UiStrings.Bhs());
                if (!ColumnExists(conn, dbName, "users", "default_cost_center_id"))
                    Exec(conn, UiStrings.BhS() + dbQ + UiStrings.Bht());
            }
            catch { }
        }

        /// <summary>True when every directory table is physically present in the database.</summary>
        private static bool DirectoryTablesPresent(MySqlConnection conn, string dbName)
        {
            if (conn == null || string.IsNullOrWhiteSpace(dbName)) return false;
            // The count query comes from UiStrings; the directory counts as present only when it
            // reports at least 4, the number of names in RequiredDirectoryTables. Null, DBNull or
            // a lower count gives false.
            object r = Scalar(conn, UiStrings.BhU(), new MySqlParameter("@db", dbName));
            return r != null && r != DBNull.Value && Convert.ToInt32(r) >= 4;
        }

        /// <summary>
        /// Binds the directory to tables held inside a business database. Databases
        /// without them are remembered for the process lifetime.
        /// </summary>
        private static bool TryEnsureInlineDirectory(string connStr, string dbName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(connStr) || string.IsNullOrWhiteSpace(dbName)) return false;

                string key = NormalizeServerKey(connStr) + "\u0001" + dbName.Trim().ToLowerInvariant();
                lock (SyncRoot)
                {
                    // A database already found without directory tables is rejected without
                    // connecting. Neither Reset nor EnsureBoundToCurrentServer clears this set, so
                    // the rejection lasts for the process lifetime.
                    if (DatabasesWithoutInlineDirectory.Contains(key)) return false;
                }

                string normalized = DaqiqDbConnectionTuner.Normalize(connStr);
                // Remote here means a WAN-style connection string or a non-loopback server.
                // OpenSafe then gets the larger value 15 instead of 6.
                bool remoteVpn = DaqiqDbConnectionTuner.IsRemoteWanConnectionString(normalized)
                    || !AppConfigService.IsLoopbackServer(new MySqlConnectionStringBuilder(normalized).Server);
                using (var conn = new MySqlConnection(normalized))
                {
                    DaqiqDbConnectionTuner.OpenSafe(conn, remoteVpn ? 15 : 6);
                    // A missing or incomplete table set is cached as negative. The column upgrade
                    // runs only when the tables are present, and while the connection is still
                    // open.
                    if (!DirectoryTablesPresent(conn, dbName))
                    {
                        lock (SyncRoot) { DatabasesWithoutInlineDirectory.Add(key); }
                        return false;
                    }
                    EnsureDirectoryColumns(conn, dbName);
                }

                // State is published only after the connection closed cleanly. The server key is
                // taken from the same normalized string that EnsureBoundToCurrentServer later
                // compares against.
                lock (SyncRoot)
                {
                    _masterConnStr = normalized;
                    _directoryDbName = dbName.Trim();
                    _boundServerKey = NormalizeServerKey(normalized);
                    _available = true;
                    _lastDirectoryFaultSignature = null;
                }
                // Called outside the lock and without force, so it does real work only the first
                // time this target is bound in the process.
                ReconcileRegisteredCompanyUsers(false);
                return true;
            }
            catch (Exception ex)
            {
                LogDirectoryFault(ex, UiStrings.Bhu(), UiStrings.BhV());
                // Only _available is cleared; the previous connection string and keys stay, but
                // every reader ignores them while _available is false.
                lock (SyncRoot) { _available = false; }
                return false;
            }
        }

        /// <summary>
        /// Binds the directory to the master database on the admin connection's
        /// server. Safe to call repeatedly.
        /// </summary>
        public static bool TryEnsureMaster(string adminConnStr)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(adminConnStr)) return false;

                string serverKey = NormalizeServerKey(adminConnStr);
                // With an empty key (unparsable or server-less string), neither the server-change
                // check nor the negative cache applies, and the probe below runs every time.
                if (serverKey.Length > 0)
                {
                    lock (SyncRoot)
                    {
                        // A binding to a different host:port is dropped before probing, so a
                        // failed probe here leaves the service unbound rather than still pointing
                        // at the old server.
                        if (!string.IsNullOrEmpty(_boundServerKey)
                            && !string.Equals(_boundServerKey, serverKey, StringComparison.OrdinalIgnoreCase))
                        {
                            _available = false; _masterConnStr = null;
                            _directoryDbName = MasterDbName; _boundServerKey = null;
                        }
                        // A server known to lack the master schema is rejected without opening a
                        // connection.
                        if (ServersWithoutMasterDb.Contains(serverKey)) return false;
                    }
                }

                string connStr = DaqiqDbConnectionTuner.Normalize(adminConnStr);
                // Unlike the inline path, only the loopback test decides the remote timeout here;
                // a WAN-style string on a loopback host still gets 6.
                bool remoteVpn = !AppConfigService.IsLoopbackServer(
                    new MySqlConnectionStringBuilder(connStr).Server);
                using (var conn = new MySqlConnection(connStr))
                {
                    // VPN latency gets a bounded grace window; a LAN host stays fail-fast.
                    DaqiqDbConnectionTuner.OpenSafe(conn, remoteVpn ? 15 : 6);
                    // A server without the schema is cached in ServersWithoutMasterDb, which also
                    // makes ShouldEnforceCentralDirectory return false for it. When the key is
                    // empty, nothing is cached.
                    if (!DatabaseExists(conn, MasterDbName))
                    {
                        if (serverKey.Length > 0)
                        {
                            lock (SyncRoot) { ServersWithoutMasterDb.Add(serverKey); }
                        }
                        return false;
                    }
                    // A schema with an incomplete table set is not cached, so the next call probes
                    // again. Tables are never created here.
                    if (!DirectoryTablesPresent(conn, MasterDbName)) return false;
                    EnsureDirectoryColumns(conn, MasterDbName);
                }

                lock (SyncRoot)
                {
                    // The stored string is the admin connection retargeted at MasterDbName, so the
                    // unqualified table names in later queries address the directory schema.
                    _masterConnStr = DaqiqDbConnectionTuner.Normalize(AdminConnWithMaster(adminConnStr));
                    _directoryDbName = MasterDbName;
                    _boundServerKey = serverKey;
                    _available = true;
                    _lastDirectoryFaultSignature = null;
                }
                // Runs once per target per process (force is false), after the binding is visible
                // to other readers.
                ReconcileRegisteredCompanyUsers(false);
                return true;
            }
            catch (Exception ex)
            {
                LogDirectoryFault(ex, "MasterDirectoryService.TryEnsureMaster",
                    "Directory schema probe failed; table creation is intentionally not attempted.");
                // An exception after a successful earlier bind also clears _available, so a
                // transient failure here unbinds the service until the next successful bind.
                lock (SyncRoot) { _available = false; }
                return false;
            }
        }

        /// <summary>Refreshes the registry row of a business database from its own catalog.</summary>
        private static void UpdateRegistryFromInlineCatalog(MySqlConnection conn, string dbName)
        {
            try
            {
                // Both statements are assembled from UiStrings fragments around the quoted
                // directory schema and the quoted business database. The second also embeds the
                // raw name after a replacement defined by UiStrings. Failures are logged and not
                // rethrown, so RegisterDatabase completes regardless.
                string dirQ = Quote(CurrentDirectoryDbName);
                string dbQ = Quote(dbName);
                Exec(conn, UiStrings.Bhx() + dirQ + UiStrings.BhY() + dbQ + UiStrings.Bhy());
                Exec(conn, UiStrings.Bhx() + dirQ + UiStrings.BhZ() + dbName.Replace(UiStrings.lp(), UiStrings.lQ()) + UiStrings.Bhz() + dbQ + UiStrings.Bhy());
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, UiStrings.BIA(),
                    null, MasterDbName, UiStrings.BIa() + dbName + UiStrings.BIB(), null, null, null, DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>Registered business databases with their company names.</summary>
        public static List<KeyValuePair<string, string>> GetRegisteredDatabases()
        {
            var list = new List<KeyValuePair<string, string>>();
            string connStr;
            // Every directory reader starts like this: a snapshot taken under the lock, with null
            // meaning unbound.
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return list;
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // The table name is unqualified and resolves through the connection's default
                    // database to the directory schema. COALESCE turns a NULL company name into
                    // "", so GetString(1) cannot fail on it.
                    using (var cmd = new MySqlCommand(
                        "SELECT `database_name`, COALESCE(`company_name`,'') FROM `databases`", conn))
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read()) list.Add(new KeyValuePair<string, string>(rdr.GetString(0), rdr.GetString(1)));
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "GetRegisteredDatabases",
                    null, MasterDbName, "Unable to count central business-database registrations.",
                    null, null, null, DaqiqErrorSeverity.Error);
                // The list is cleared so that a read which failed halfway never returns partial
                // rows. An empty result therefore means unbound, no registrations or a failure,
                // and the three cannot be told apart.
                list.Clear();
            }
            return list;
        }

        /// <summary>Counts distinct business databases known to the server catalog plus
        /// the central registry.</summary>
        public static bool TryCountBusinessDatabases(string adminConnStr, out int count, out string errorMessage)
        {
            // Names are merged case-insensitively, so "Acme" in the catalog and "acme" in the
            // registry count once.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool authoritative = false;
            errorMessage = null;

            if (!string.IsNullOrWhiteSpace(adminConnStr))
            {
                // The catalog query comes from UiStrings and receives MasterDbName as its
                // parameter. The count becomes authoritative only if the whole listing finished
                // without an exception.
                try
                {
                    using (var conn = new MySqlConnection(adminConnStr))
                    {
                        conn.Open();
                        using (var cmd = new MySqlCommand(UiStrings.BID(), conn))
                        {
                            cmd.Parameters.AddWithValue(UiStrings.BId(), MasterDbName);
                            using (var rdr = cmd.ExecuteReader())
                                while (rdr.Read())
                                {
                                    string name = rdr.GetString(0);
                                    if (!string.IsNullOrWhiteSpace(name))
                                        names.Add(name.Trim());
                                }
                        }
                    }
                    authoritative = true;
                }
                catch (Exception ex)
                {
                    // A catalog failure only records a user-facing message; counting continues
                    // with the registry.
                    errorMessage = DaqiqErrorHandling.ToUserFriendlyMessage(ex,
                        "Unable to list the server's business databases.",
                        DaqiqErrorCategory.Database);
                }
            }

            try
            {
                // Registry names are added after trimming, with the master schema skipped. A
                // non-empty union makes the result authoritative even after a catalog failure.
                // Example: catalog fails and the registry holds "a" and "b", so count is 2, the
                // method returns true and errorMessage is still set.
                foreach (var pair in GetRegisteredDatabases())
                {
                    string name = pair.Key;
                    if (!string.IsNullOrWhiteSpace(name)
                        && !name.Equals(MasterDbName, StringComparison.OrdinalIgnoreCase))
                        names.Add(name.Trim());
                }
                if (names.Count > 0)
                    authoritative = true;
            }
            catch (Exception ex)
            {
                // The first error message is kept; a registry error only fills it when the catalog
                // part succeeded.
                if (string.IsNullOrWhiteSpace(errorMessage))
                    errorMessage = DaqiqErrorHandling.ToUserFriendlyMessage(ex,
                        "Unable to read the central database registry.",
                        DaqiqErrorCategory.Database);
            }

            // count is assigned on every path. When both sources fail or are empty, count is 0 and
            // the method returns false.
            count = names.Count;
            return authoritative;
        }

        /// <summary>
        /// Registers a business database on this server so it can be discovered.
        /// </summary>
        public static void RegisterDatabase(string dbName, string companyName = null,
            int ownerCostCenterId = 0, string ownerCostCenterName = null)
        {
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            // Without a directory or with a blank name, the call is a silent no-op.
            if (connStr == null || string.IsNullOrWhiteSpace(dbName)) return;
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // The four-column insert is used only when both owner columns exist; otherwise
                    // only name and company are written. INSERT IGNORE leaves an already
                    // registered row unchanged, so re-registering never updates its company name;
                    // UpdateCompanyName does that.
                    if (ColumnExists(conn, CurrentDirectoryDbName, "databases", "owner_center_id")
                        && ColumnExists(conn, CurrentDirectoryDbName, "databases", "owner_center_name"))
                    {
                        using (var cmd = new MySqlCommand(
                            "INSERT IGNORE INTO `databases`" +
                            " (`database_name`, `company_name`, `owner_center_id`, `owner_center_name`) " +
                            "VALUES (@db,@co,@oid,@onm)", conn))
                        {
                            cmd.Parameters.AddWithValue("@db", dbName.Trim());
                            cmd.Parameters.AddWithValue("@co", (object)companyName ?? DBNull.Value);
                            // An owner id of 0 or less and a blank owner name are stored as NULL.
                            cmd.Parameters.AddWithValue("@oid", ownerCostCenterId > 0 ? (object)ownerCostCenterId : DBNull.Value);
                            cmd.Parameters.AddWithValue("@onm", string.IsNullOrWhiteSpace(ownerCostCenterName) ? (object)DBNull.Value : ownerCostCenterName.Trim());
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else { using (var cmd = new MySqlCommand("INSERT IGNORE INTO `databases` (`database_name`, `company_name`) VALUES (@db,@co)", conn)) { cmd.Parameters.AddWithValue("@db", dbName.Trim()); cmd.Parameters.AddWithValue("@co", (object)companyName ?? DBNull.Value); cmd.ExecuteNonQuery(); } }
                    // The registry row is then refreshed from the business database's own catalog,
                    // even when the insert was ignored.
                    UpdateRegistryFromInlineCatalog(conn, dbName.Trim());
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "RegisterDatabase",
                    null, MasterDbName, "dbName=" + dbName.Trim() + UiStrings.BIJ(), null, null, null, DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Re-stamps a registered business database's display name and owner cost center.
        /// </summary>
        public static void UpdateCompanyPartnerCenter(string dbName, string companyName,
            int ownerCostCenterId, string ownerCostCenterName)
        {
            // The company name is updated first, on its own connection; that method skips blank
            // names, so a blank companyName leaves the stored name unchanged.
            UpdateCompanyName(dbName, companyName);

            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null || string.IsNullOrWhiteSpace(dbName)) return;
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // Only owner_center_id is probed; its presence is taken to mean
                    // owner_center_name also exists.
                    if (!ColumnExists(conn, CurrentDirectoryDbName, "databases", "owner_center_id"))
                        return; // legacy directory without partner-center columns

                    using (var cmd = new MySqlCommand(
                        "UPDATE `databases`" +
                        " SET `owner_center_id`=@oid, `owner_center_name`=@onm " +
                        " WHERE `database_name`=@db", conn))
                    {
                        cmd.Parameters.AddWithValue("@db", dbName.Trim());
                        // The center name is written only together with a positive id. Example:
                        // (0, "HQ") stores NULL in both columns, which clears the owner; (5, "  HQ
                        // ") stores 5 and "HQ".
                        cmd.Parameters.AddWithValue("@oid", ownerCostCenterId > 0 ? (object)ownerCostCenterId : DBNull.Value);
                        cmd.Parameters.AddWithValue("@onm", ownerCostCenterId > 0 && !string.IsNullOrWhiteSpace(ownerCostCenterName)
                            ? (object)ownerCostCenterName.Trim() : DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }

        /// <summary>Keeps the registry's company name in step with the business database.</summary>
        public static void UpdateCompanyName(string dbName, string companyName)
        {
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            // A blank company name is skipped, so this method cannot clear a stored name.
            if (connStr == null || string.IsNullOrWhiteSpace(dbName) || string.IsNullOrWhiteSpace(companyName)) return;

            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new MySqlCommand(
                        "UPDATE `databases`" +
                        " SET `company_name`=@co " +
                        " WHERE `database_name`=@db", conn))
                    {
                        cmd.Parameters.AddWithValue("@db", dbName.Trim());
                        cmd.Parameters.AddWithValue("@co", companyName.Trim());
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "UpdateCompanyName",
                    null, MasterDbName, "dbName=" + dbName.Trim() + UiStrings.Th(), null, null, null, DaqiqErrorSeverity.Warning);
            }
        }

        /// <summary>True when the user has a central directory row.</summary>
        public static bool IsUserRegistered(string userName)
        {
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null || string.IsNullOrWhiteSpace(userName)) return false;
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // Any non-null value counts as registered. A query failure is logged and also
                    // answers false, the same answer as an unknown user.
                    object r = Scalar(conn, "SELECT 1 FROM `users` WHERE `User_Name`=@u", new MySqlParameter("@u", userName.Trim()));
                    return r != null && r != DBNull.Value;
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "IsUserRegistered",
                    null, MasterDbName, "userName=" + userName.Trim() + UiStrings.BIN(), null, null, null, DaqiqErrorSeverity.Error);
                return false;
            }
        }

        /// <summary>
        /// Result of a central admission check.
        /// </summary>
        public enum AuthzResult { NotEnforced, Allowed, Denied, Unavailable }

        /// <summary>
        /// May <paramref name="userName"/> enter <paramref name="dbName"/>?
        /// Denied = masked or no grant; Allowed = wildcard, shared databases or an
        /// explicit grant; Unavailable = the directory could not be consulted.
        /// </summary>
        public static AuthzResult CheckUserDatabaseAccess(string userName, string dbName)
        {
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            // Blank arguments are checked before the binding, so they give Denied even when no
            // directory is bound.
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(dbName))
                return AuthzResult.Denied;
            if (connStr == null) return AuthzResult.Unavailable;

            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // The grant row with an empty database_name is the per-user state row; its
                    // rights value selects masked (-1), wildcard (1) or per-database checking for
                    // any other value.
                    object stateVal = Scalar(conn,
                        "SELECT `rights` FROM `grants` WHERE `user_name`=@u AND `database_name`=''",
                        new MySqlParameter("@u", userName.Trim()));

                    if (stateVal == null || stateVal == DBNull.Value)
                    {
                        // A user without a state row is admitted only through the first-grant
                        // bootstrap, which applies only while the grants table is completely
                        // empty; otherwise the result is Denied.
                        if (TryBootstrapFirstGrant(conn, userName.Trim(), dbName.Trim()))
                            return AuthzResult.Allowed;

                        return AuthzResult.Denied;
                    }

                    int state = Convert.ToInt32(stateVal);
                    if (state == -1) return AuthzResult.Denied;        // fully masked
                    if (state == 1) return AuthzResult.Allowed;        // wildcard

                    // The sharing check opens a second connection of its own and answers false on
                    // any failure, so a failure there falls through to the explicit grant lookup
                    // instead of admitting the user.
                    if (IsAllDatabasesShared()) return AuthzResult.Allowed;

                    object rightsVal = Scalar(conn,
                        "SELECT `rights` FROM `grants` WHERE `user_name`=@u AND `database_name`=@db",
                        new MySqlParameter("@u", userName.Trim()), new MySqlParameter("@db", dbName.Trim()));
                    // Only the existence of an explicit row matters; its rights value is not
                    // inspected.
                    return (rightsVal != null && rightsVal != DBNull.Value)
                        ? AuthzResult.Allowed
                        : AuthzResult.Denied;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged in the security category and reported as Unavailable, not
                // Denied.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security, "CheckUserDatabaseAccess",
                    null, MasterDbName, UiStrings.BIP(), null, null, null, DaqiqErrorSeverity.Error);
                return AuthzResult.Unavailable;
            }
        }

        /// <summary>
        /// Central create-database permission of an active user.
        /// </summary>
        public static AuthzResult CheckUserCanCreateDatabases(string userName)
        {
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (string.IsNullOrWhiteSpace(userName)) return AuthzResult.Denied;
            if (connStr == null) return AuthzResult.Unavailable;

            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // Only an active row counts; an inactive or unknown user gives no row and
                    // therefore Denied. The value 1 allows; every other value denies.
                    object v = Scalar(conn,
                        "SELECT `CanCreateDatabases` FROM `users` WHERE `User_Name`=@u AND `User_Active`=1",
                        new MySqlParameter("@u", userName.Trim()));
                    if (v == null || v == DBNull.Value) return AuthzResult.Denied;
                    return Convert.ToInt32(v) == 1 ? AuthzResult.Allowed : AuthzResult.Denied;
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security, "CheckUserCanCreateDatabases",
                    null, MasterDbName, UiStrings.BIq(), null, null, null, DaqiqErrorSeverity.Error);
                return AuthzResult.Unavailable;
            }
        }

        /// <summary>
        /// Names of the databases the user may open; restricted to the user's
        /// default cost center when the registry records owner centers.
        /// </summary>
        public static List<string> GetAllowedDatabasesFor(string userName)
        {
            var list = new List<string>();
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null || string.IsNullOrWhiteSpace(userName)) return list;
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // Both column probes run first, because they decide the shape of both queries
                    // below.
                    bool hasDefaultCostCenter = ColumnExists(conn, CurrentDirectoryDbName, "users", "default_cost_center_id");
                    bool hasOwnerCenter = ColumnExists(conn, CurrentDirectoryDbName, "databases", "owner_center_id");
                    // state starts at -1, so an unknown user takes the state < 0 exit and gets an
                    // empty list. The fragment chosen by hasDefaultCostCenter supplies the second
                    // selected column, which is read as the default cost center.
                    int state = -1;
                    int defaultCostCenter = 0;
                    using (var s = new MySqlCommand(
                        UiStrings.BIR() + (hasDefaultCostCenter ? UiStrings.BIS() : UiStrings.BIr()) + UiStrings.BIs(), conn))
                    {
                        s.Parameters.AddWithValue("@u", userName.Trim());
                        using (var sr = s.ExecuteReader())
                            if (sr.Read())
                            {
                                state = sr.GetInt32(0);
                                defaultCostCenter = sr.GetInt32(1);
                            }
                    }
                    // A masked user (-1) or an unknown user sees no databases at all.
                    if (state < 0) return list;
                    bool allShared = IsAllDatabasesShared();
                    bool master = state == 1;
                    // Owner filtering applies only to non-wildcard users with a positive default
                    // cost center, and only when the registry has owner_center_id. Example: state
                    // 0, cost center 7 and the column present gives the filter with 7; state 1
                    // never filters.
                    bool ownerFilter = !master && defaultCostCenter > 0 && hasOwnerCenter;
                    string ownerClause = ownerFilter ? UiStrings.BIT() : string.Empty;
                    // Wildcard users and all-shared mode use one base query, everyone else
                    // another; both append the same owner clause and tail.
                    string sql = allShared || master
                        ? UiStrings.BIu() + ownerClause + UiStrings.BIU()
                        : UiStrings.BIt() + ownerClause + UiStrings.BIU();

                    using (var s = new MySqlCommand(sql, conn))
                    {
                        // @u is bound only when the chosen text refers to it.
                        if (sql.Contains("@u")) s.Parameters.AddWithValue("@u", userName.Trim());
                        if (ownerFilter) s.Parameters.AddWithValue(UiStrings.BIV(), defaultCostCenter);
                        using (var sr = s.ExecuteReader())
                            while (sr.Read()) list.Add(sr.GetString(0));
                    }
                }
            }
            catch (Exception ex)
            {
                // The list is not cleared here, so rows read before a failure are still returned.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "GetAllowedDatabasesFor",
                    null, MasterDbName, "userName=" + userName.Trim() + UiStrings.Th(), null, null, null, DaqiqErrorSeverity.Error);
            }
            return list;
        }

        private static bool GrantsTableExists(MySqlConnection conn)
        {
            // The table is looked up in the current directory schema, which is the master schema
            // or the inline business database.
            return conn != null && TableExists(conn, CurrentDirectoryDbName, "grants");
        }

        /// <summary>
        /// True when the directory is set to share every database with every user.
        /// </summary>
        public static bool IsAllDatabasesShared()
        {
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return false;
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    if (!GrantsTableExists(conn)) return false;
                    // The setting is read with a UiStrings query and compared with two UiStrings
                    // values: the first must match exactly (ordinal comparison), the second
                    // case-insensitively. A missing grants table, a NULL value or any failure
                    // means not shared.
                    object v = Scalar(conn, UiStrings.BIX());
                    if (v == null || v == DBNull.Value) return false;
                    string name = Convert.ToString(v).Trim();
                    return name == UiStrings.Ro() ||
                        string.Equals(name, UiStrings.BIx(), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security, "IsAllDatabasesShared",
                    null, MasterDbName, UiStrings.BIy(), null, null, null, DaqiqErrorSeverity.Warning);
                return false;
            }
        }

        /// <summary>
        /// Admin-only: switches database sharing. Returns null on success, else a
        /// user-friendly message.
        /// </summary>
        public static string SetAllDatabasesShared(bool isShared)
        {
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            // Unbound and missing-table cases return user-facing messages. The connection and the
            // statement have no catch, so their exceptions propagate to the caller.
            if (connStr == null) return "中央データベースに接続できません。";
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                if (!GrantsTableExists(conn)) return "中央権限テーブルが存在しません。";
                using (var cmd = new MySqlCommand(UiStrings.BiA(), conn))
                {
                    // The value written for "shared" is the same UiStrings value that
                    // IsAllDatabasesShared compares exactly.
                    cmd.Parameters.AddWithValue(UiStrings.Bia(), isShared ? UiStrings.Ro() : UiStrings.RP());
                    cmd.ExecuteNonQuery();
                }
            }
            return null;
        }

        /// <summary>
        /// Grants `username` access to `dbname`. Idempotent (REPLACE INTO).
        /// Returns false when the directory is unavailable.
        /// </summary>
        public static bool GrantDatabaseToUser(string userName, string dbName)
        {
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(dbName)) return false;
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return false;

            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // REPLACE writes rights 0 for this pair. The empty-named state row is a
                    // different row and is not touched.
                    using (var cmd = new MySqlCommand(
                        "REPLACE INTO `grants` (`user_name`, `database_name`, `rights`) VALUES (@u,@db,0)", conn))
                    {
                        cmd.Parameters.AddWithValue("@u", userName.Trim());
                        cmd.Parameters.AddWithValue("@db", dbName.Trim());
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and answered with false, the same answer as an
                // unbound directory.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security, "GrantDatabaseToUser",
                    null, MasterDbName, UiStrings.BiC(), null, null, null, DaqiqErrorSeverity.Warning);
                return false;
            }
        }

        /// <summary>
        /// Copies a central user (password hash, full name, active flag, cost center)
        /// into one business database: updates the existing row or creates it with
        /// the admin or default role.
        /// </summary>
        public static bool SyncUserToSingleDatabase(string userName, string dbName,
            string defaultRoleName = null, bool companyAdmin = false)
        {
            userName = (userName ?? string.Empty).Trim();
            dbName = (dbName ?? string.Empty).Trim();
            if (userName.Length == 0 || dbName.Length == 0) return false;

            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return false;

            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    string hash = null;
                    string fullName = null;
                    int active = 1;
                    int isAdmin = 0;
                    Nullable<int> costCenter = null;
                    bool hasDefaultCostCenter = ColumnExists(conn, CurrentDirectoryDbName, "users", "default_cost_center_id");

                    // The cost-center fragment is included only when the directory has the column,
                    // and column 4 is read only in that case. An unknown central user gives false.
                    using (var cmd = new MySqlCommand(
                        UiStrings.Bic() + (hasDefaultCostCenter ? UiStrings.BiD() : string.Empty) + UiStrings.Bid(), conn))
                    {
                        cmd.Parameters.AddWithValue("@u", userName);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (!rdr.Read()) return false;
                            hash = rdr.IsDBNull(0) ? null : rdr.GetString(0);
                            fullName = rdr.GetString(1);
                            active = rdr.GetInt32(2);
                            isAdmin = rdr.GetInt32(3);
                            if (hasDefaultCostCenter && !rdr.IsDBNull(4))
                            {
                                int centralCc = rdr.GetInt32(4);
                                // Only a positive central cost center is carried over; 0 or NULL
                                // leaves costCenter null.
                                if (centralCc > 0) costCenter = centralCc;
                            }
                        }
                    }

                    // A central user without a password hash is never copied; nothing is written
                    // in that case.
                    if (string.IsNullOrWhiteSpace(hash)) return false;

                    // Backticks are replaced with UiStrings.EmptyValueText here, not through
                    // Quote.
                    string dbQ = "`" + dbName.Replace("`", UiStrings.EmptyValueText()) + "`";
                    // The central id is translated to the business database's own cost center. The
                    // result is null when the table or a matching row is missing.
                    Nullable<int> localCostCenter = ResolveBusinessCostCenter(conn, dbName, dbQ, costCenter);
                    bool dbHasCostCenter = ColumnExists(conn, dbName, "users", "default_cost_center_id");
                    object existing = Scalar(conn, UiStrings.BiE() + dbQ + UiStrings.Bie(),
                        new MySqlParameter("@u", userName));
                    if (existing != null && existing != DBNull.Value)
                    {
                        // The cost center is written only when the database has the column and a
                        // mapped value exists; otherwise the stored value is left as it is. An
                        // existing user's role is never changed on this path.
                        using (var cmd = new MySqlCommand(
                            UiStrings.BiF() + dbQ + UiStrings.Bif() +
                            (dbHasCostCenter && localCostCenter.HasValue ? UiStrings.BiG() : string.Empty) +
                            UiStrings.Big(), conn))
                        {
                            cmd.Parameters.AddWithValue("@pw", hash);
                            cmd.Parameters.AddWithValue("@fn", (object)fullName ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@a", active);
                            if (dbHasCostCenter && localCostCenter.HasValue)
                                cmd.Parameters.AddWithValue("@cost", localCostCenter.Value);
                            cmd.Parameters.AddWithValue("@u", userName);
                            cmd.ExecuteNonQuery();
                        }
                        return true;
                    }

                    object roleId = null;
                    // For admins, the first role query is tried and then a fallback query. Others
                    // use the named role when one is given, then the non-admin fallback. Example:
                    // a non-admin with no role name goes straight to the fallback query.
                    if (isAdmin == 1 || companyAdmin)
                    {
                        roleId = Scalar(conn, UiStrings.Bii() + dbQ + UiStrings.BiJ());
                        if (roleId == null || roleId == DBNull.Value)
                            roleId = Scalar(conn, UiStrings.Bii() + dbQ + UiStrings.Bij());
                    }
                    else if (!string.IsNullOrWhiteSpace(defaultRoleName))
                    {
                        roleId = Scalar(conn, UiStrings.Bii() + dbQ + UiStrings.BiK(),
                            new MySqlParameter(UiStrings.aZZ(), defaultRoleName.Trim()));
                    }
                    // The fallback is for non-admins only, so an admin without a matching admin
                    // role is inserted with a NULL role.
                    if ((roleId == null || roleId == DBNull.Value) && isAdmin != 1 && !companyAdmin)
                        roleId = Scalar(conn, UiStrings.Bii() + dbQ + UiStrings.Bik());
                    // Scalar returns null when no row matches; null is turned into DBNull so that
                    // it can be bound as a parameter.
                    if (roleId == null) roleId = DBNull.Value;

                    // The cost-center column and value are added only when the business table has
                    // the column; the value is NULL when no mapping was found.
                    using (var cmd = new MySqlCommand(
                        UiStrings.BiL() + dbQ + UiStrings.Bil() + (dbHasCostCenter ? UiStrings.BiD() : string.Empty) +
                        UiStrings.BiM() + (dbHasCostCenter ? UiStrings.Bim() : string.Empty) + UiStrings.mc(), conn))
                    {
                        cmd.Parameters.AddWithValue("@u", userName);
                        cmd.Parameters.AddWithValue("@pw", hash);
                        cmd.Parameters.AddWithValue("@fn", (object)fullName ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@a", active);
                        cmd.Parameters.AddWithValue(UiStrings.aZZ(), roleId);
                        if (dbHasCostCenter)
                            cmd.Parameters.AddWithValue("@cost", localCostCenter.HasValue ? (object)localCostCenter.Value : DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "SyncUserToSingleDatabase",
                    null, MasterDbName, "userName=" + userName + ", dbName=" + dbName + UiStrings.Th(),
                    null, null, null, DaqiqErrorSeverity.Warning);
                // Failures are logged as warnings; false covers both "not copied" and "failed".
                return false;
            }
        }

        /// <summary>Grants every central admin the database and copies them into it.</summary>
        public static bool SyncAllAdminsToDatabase(string dbName)
        {
            dbName = (dbName ?? string.Empty).Trim();
            if (dbName.Length == 0) return false;

            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return false;

            try
            {
                var admins = new List<string>();
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // The admin list comes from a UiStrings query. The reader is disposed when the
                    // loop ends, before the same connection runs the grant statements, because one
                    // connection can have only one open reader.
                    using (var cmd = new MySqlCommand(UiStrings.Bio(), conn))
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read()) admins.Add(rdr.GetString(0));

                    // All grants are written before any copy starts, so a failing copy still
                    // leaves the grants in place.
                    foreach (string admin in admins)
                    {
                        using (var cmd = new MySqlCommand(
                            "REPLACE INTO `grants` (`user_name`, `database_name`, `rights`) VALUES (@u,@db,0)", conn))
                        {
                            cmd.Parameters.AddWithValue("@u", admin);
                            cmd.Parameters.AddWithValue("@db", dbName);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                bool all = true;
                // Each copy opens its own connection, and a failure does not stop the loop; the
                // result is false if any copy failed. Because companyAdmin is true, the role
                // lookup takes the admin branch and the passed role name is not used there.
                foreach (string admin in admins)
                    if (!SyncUserToSingleDatabase(admin, dbName, UiStrings.aMc(), true)) all = false;
                return all;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "SyncAllAdminsToDatabase",
                    null, MasterDbName, "dbName=" + dbName + UiStrings.Th(), null, null, null, DaqiqErrorSeverity.Warning);
                return false;
            }
        }

        /// <summary>
        /// Registers a new company database, grants it to its creator and to every
        /// central admin. Returns the problems met along the way.
        /// </summary>
        public static List<string> OnCompanyCreated(string dbName,
            string companyName, string creatorUserName, int ownerCostCenterId = 0,
            string ownerCostCenterName = null)
        {
            var errors = new List<string>();
            dbName = (dbName ?? string.Empty).Trim();
            if (dbName.Length == 0) return errors;
            // A blank name or a directory that cannot be bound returns an empty list, the same
            // result as full success.
            if (!IsAvailable && !TryEnsureMasterLazy()) return errors;

            // RegisterDatabase logs its own failures and adds nothing to the returned list.
            RegisterDatabase(dbName, companyName, ownerCostCenterId, ownerCostCenterName);

            string creator = (creatorUserName ?? string.Empty).Trim();
            // The creator is granted and copied only when they already have a central row.
            if (creator.Length > 0 && IsUserRegistered(creator))
            {
                if (!GrantDatabaseToUser(creator, dbName))
                    errors.Add("権限登録: " + creator + UiStrings.BIN());

                if (!SyncUserToSingleDatabase(creator, dbName, UiStrings.aMc(), true))
                    errors.Add("ユーザー情報の更新: " + creator + UiStrings.BiR());
            }

            // Admins are processed even when the creator steps failed, and one summary message
            // covers any admin that failed.
            if (!SyncAllAdminsToDatabase(dbName))
                errors.Add("管理者権限: 管理者ユーザー全員を アクセス権限登録できませんでした。 管理者権限の確認と ユーザー管理の保存をご確認ください。");

            return errors;
        }

        /// <summary>
        /// Checks a central user's access to dbName and copies the user into it.
        /// Returns a denial message, or null when the user may continue.
        /// </summary>
        public static string PrepareUserForDatabase(string userName, string dbName)
        {
            userName = (userName ?? string.Empty).Trim();
            dbName = (dbName ?? string.Empty).Trim();
            // null means "continue" here: it is also returned for blank input, an unbound
            // directory or a user with no central row, and those cases fall back to local
            // handling.
            if (userName.Length == 0 || dbName.Length == 0) return null;
            if (!IsAvailable || !IsUserRegistered(userName)) return null;

            AuthzResult auth = CheckUserDatabaseAccess(userName, dbName);
            if (auth == AuthzResult.Denied) return UiStrings.BiS();
            // Unavailable, and any other result that is not Allowed, gets its own message,
            // separate from an explicit denial.
            if (auth != AuthzResult.Allowed) return UiStrings.Bis();

            // No default role and companyAdmin false, so a newly created row gets the admin role
            // or the fallback role according to the central admin flag.
            if (!SyncUserToSingleDatabase(userName, dbName, null, false))
                return UiStrings.BiT();

            return null;
        }

        /// <summary>The currently bound business database, or empty when unavailable.</summary>
        public static string CurrentBusinessDatabaseName()
        {
            try
            {
                // Only ArgumentException is absorbed; other exception types from reading settings
                // or parsing propagate to the caller.
                return new MySqlConnectionStringBuilder(global::App.AppSettingsStore.Default.DbPath ?? string.Empty).Database ?? string.Empty;
            }
            catch (ArgumentException)
            { return string.Empty; }
        }

        /// <summary>Reads only the central login identity; no grant/profile/DB write.</summary>
        public static bool TryGetCentralUser(string userName, out string passwordHash, out string fullName,
            out bool isAdmin, out bool isActive)
        {
            // All out values are set before the guards, so every early return leaves them defined;
            // isActive starts as true.
            passwordHash = null;
            fullName = null;
            isAdmin = false;
            isActive = true;
            userName = (userName ?? string.Empty).Trim();
            if (userName.Length == 0) return false;

            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return false;

            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // Columns are read in the UiStrings query's order: hash, full name, admin
                    // flag, active flag. Only the value 1 counts as true for the two flags.
                    using (var cmd = new MySqlCommand(UiStrings.Bit(), conn))
                    {
                        cmd.Parameters.AddWithValue("@u", userName);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (!rdr.Read()) return false;
                            passwordHash = rdr.IsDBNull(0) ? null : rdr.GetString(0);
                            fullName = rdr.GetString(1);
                            isAdmin = rdr.GetInt32(2) == 1;
                            isActive = rdr.GetInt32(3) == 1;
                            return true;
                        }
                    }
                }
            }
            catch { return false; }
        }

        // ── Connection sessions ─────────────────────────────────────────────
        public static long OpenSession(string userName, string dbName)
        {
            // Each session call first tries a lazy bind; 0 is returned when no directory can be
            // reached.
            if (!IsAvailable) TryEnsureMasterLazy();
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return 0;
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // The insert and LAST_INSERT_ID run in one command on the same connection,
                    // which the id requires. ExecuteScalar returns the value of the SELECT because
                    // the INSERT produces no rows.
                    using (var cmd = new MySqlCommand(
                        "INSERT INTO `sessions` (`user_name`,`database_name`,`machine`) VALUES (@u,@db,@m); " +
                        "SELECT LAST_INSERT_ID();", conn))
                    {
                        // A null name is replaced by UiStrings.EmptyValueText before trimming, so
                        // the insert never receives a null.
                        cmd.Parameters.AddWithValue("@u", (userName ?? UiStrings.EmptyValueText()).Trim());
                        cmd.Parameters.AddWithValue("@db", (dbName ?? UiStrings.EmptyValueText()).Trim());
                        cmd.Parameters.AddWithValue("@m", Environment.MachineName);
                        // Only MySqlException is caught. 0 means "no session", and
                        // HeartbeatSession and CloseSession ignore ids of 0 or less.
                        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0);
                    }
                }
            }
            catch (MySqlException) { return 0; }
        }

        public static void HeartbeatSession(long sessionId)
        {
            if (sessionId <= 0) return;
            // Every exception from the update is swallowed, so a missing heartbeat is silent.
            if (!IsAvailable) TryEnsureMasterLazy();
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return;
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new MySqlCommand("UPDATE `sessions` SET `last_seen_at` = NOW() WHERE id = @id", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", sessionId);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception) { }
        }

        public static void CloseSession(long sessionId)
        {
            // Unlike HeartbeatSession, no bind is attempted; if the directory is unbound at that
            // moment, logged_out_at stays unset. Only MySqlException is caught.
            if (sessionId <= 0) return;
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return;
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new MySqlCommand("UPDATE `sessions` SET `logged_out_at` = NOW() WHERE id = @id", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", sessionId);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (MySqlException) { }
        }

        /// <summary>Central users as a table for the user management screen.</summary>
        public static System.Data.DataTable GetUsersTable()
        {
            var dt = new System.Data.DataTable();
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            // While unbound the table is empty and has no columns. Connection and query errors
            // propagate to the caller.
            if (connStr == null) return dt;
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                bool hasDefaultCostCenter = ColumnExists(conn, CurrentDirectoryDbName, "users", "default_cost_center_id");
                // The middle fragment depends on whether the directory has default_cost_center_id;
                // the fragments are assembled in the same order either way.
                using (var cmd = new MySqlCommand(
                    UiStrings.BiW() + (hasDefaultCostCenter ? UiStrings.Biw() : UiStrings.RP()) + UiStrings.BiX(), conn))
                using (var da = new MySqlDataAdapter(cmd)) { da.Fill(dt); }
            }
            return dt;
        }

        public static bool HasCentralUsers()
        {
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return false;
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // Any non-null value from the UiStrings query counts as having central users;
                    // failures are logged and answer false.
                    object v = Scalar(conn, UiStrings.Bix());
                    return v != null && v != DBNull.Value;
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "HasCentralUsers",
                    null, MasterDbName, "", null, null, null, DaqiqErrorSeverity.Error);
                return false;
            }
        }

        // ── Central authentication ──────────────────────────────────────────
        /// <summary>
        /// Authenticates against the central directory. Returns false with
        /// <paramref name="message"/> on failure; false with an empty message means
        /// the user is not central or the directory is unavailable.
        /// </summary>
        public static bool TryValidateCentralLogin(string userName, string password,
            out string fullName, out string message, out bool userFound)
        {
            string verifiedPasswordHash;
            // Same result and messages; only the verified hash is discarded.
            return TryValidateCentralLogin(userName, password, out fullName, out message, out userFound, out verifiedPasswordHash);
        }

        public static bool TryValidateCentralLogin(string userName, string password,
            out string fullName, out string message, out bool userFound, out string verifiedPasswordHash)
        {
            fullName = string.Empty; message = string.Empty; userFound = false;
            verifiedPasswordHash = null;
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            // Unbound or blank user gives false with an empty message and userFound false, the
            // state that lets the caller fall back to local authentication.
            if (connStr == null || string.IsNullOrWhiteSpace(userName)) return false;

            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new MySqlCommand(UiStrings.BiZ(), conn))
                    {
                        cmd.Parameters.AddWithValue("@u", userName.Trim());
                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (!rdr.Read()) return false;       // not a central user → fall back
                            userFound = true;
                            // A NULL stored hash becomes "", which fails the blank check below.
                            string storedHash = rdr.IsDBNull(0) ? string.Empty : rdr.GetString(0);
                            fullName = rdr.GetString(1);
                            // An inactive user is rejected with its own message, with userFound
                            // already true and before any password check.
                            if (rdr.GetInt32(2) == 0)
                            { message = UiStrings.tz(); return false; }
                            // A missing hash and a wrong password give the same message. A null
                            // password is verified as an empty string against the stored bcrypt
                            // hash.
                            if (string.IsNullOrWhiteSpace(storedHash)
                                || !BCrypt.Net.BCrypt.Verify(password ?? string.Empty, storedHash, false, BCrypt.Net.HashType.SHA384))
                            { message = "ユーザー名またはパスワードが正しくありません。"; return false; }
                            // The stored hash is returned only after a successful check.
                            verifiedPasswordHash = storedHash;
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security, "TryValidateCentralLogin",
                    null, MasterDbName, "userName=" + userName.Trim() + UiStrings.BIN(), null, null, null, DaqiqErrorSeverity.Error);
                // userFound keeps whatever value it had when the failure happened, so it can be
                // true if the failure came after the row was read.
                message = "中央データベースに接続できませんでした。";
                return false;
            }
        }

        public static string GetUserPasswordHash(string userName)
        {
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null || string.IsNullOrWhiteSpace(userName)) return null;
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new MySqlCommand(
                        "SELECT `User_Password` FROM `users` WHERE `User_Name`=@u", conn))
                    {
                        cmd.Parameters.AddWithValue("@u", userName.Trim());
                        object v = cmd.ExecuteScalar();
                        // null covers unbound, an unknown user, a NULL column and any failure
                        // alike.
                        return (v == null || v == DBNull.Value) ? null : v.ToString();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Only explicit per-database rows are listed; the state row's wildcard or mask value and
        /// the all-shared setting are not reflected here.
        /// </summary>
        public static List<string> GetGrantsFor(string userName)
        {
            var list = new List<string>();
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null || string.IsNullOrWhiteSpace(userName)) return list;
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                // The empty-named state row is left out. Failures throw.
                using (var cmd = new MySqlCommand(
                    "SELECT `database_name` FROM `grants` WHERE `user_name`=@u AND `database_name`<>''", conn))
                {
                    cmd.Parameters.AddWithValue("@u", userName.Trim());
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read()) list.Add(rdr.GetString(0));
                }
            }
            return list;
        }

        /// <summary>
        /// Imports business-database users that have no central row yet and grants
        /// them their database. Runs once per directory target per process unless
        /// forced. Returns the number of users imported.
        /// </summary>
        public static int ReconcileRegisteredCompanyUsers(bool force = false)
        {
            string masterConnStr;
            string directoryDbName;
            lock (SyncRoot)
            {
                // The connection string and directory name are copied, and the target is marked,
                // inside one lock, so two concurrent callers cannot both sweep the same target.
                if (!_available || string.IsNullOrWhiteSpace(_masterConnStr)) return 0;
                masterConnStr = _masterConnStr;
                directoryDbName = string.IsNullOrWhiteSpace(_directoryDbName)
                    ? MasterDbName
                    : _directoryDbName;
                string key = NormalizeServerKey(masterConnStr) + "\u0001" + directoryDbName.ToLowerInvariant();
                if (!force && ReconciledDirectoryTargets.Contains(key)) return 0;
                ReconciledDirectoryTargets.Add(key);
            }
            int swept = 0;
            try
            {
                using (var conn = new MySqlConnection(masterConnStr))
                {
                    conn.Open();
                    var dbs = new List<string>();
                    HashSet<string> dbSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Names from the UiStrings registry query are trimmed, blanks and the master
                    // schema are skipped, and duplicates are dropped case-insensitively; dbs keeps
                    // the first-seen order.
                    using (var cmd = new MySqlCommand(UiStrings.BJC(), conn))
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            string name = (rdr.IsDBNull(0) ? string.Empty : rdr.GetString(0)).Trim();
                            if (name.Length > 0 && !name.Equals(MasterDbName, StringComparison.OrdinalIgnoreCase)
                                && dbSet.Add(name)) dbs.Add(name);
                        }

                    string currentDb = (CurrentBusinessDatabaseName() ?? string.Empty).Trim();
                    // The current business database joins the list. When it ends up being the only
                    // entry, the UiStrings statement with @db runs for it; this also happens when
                    // the registry already held exactly that one name.
                    if (currentDb.Length > 0 &&
                        !currentDb.Equals(MasterDbName, StringComparison.OrdinalIgnoreCase) &&
                        !currentDb.Equals("information_schema", StringComparison.OrdinalIgnoreCase))
                    {
                        if (dbSet.Add(currentDb)) dbs.Add(currentDb);
                        if (dbs.Count == 1) // only the own database is known — register it
                        {
                            using (var cmd = new MySqlCommand(UiStrings.BJc(), conn))
                            { cmd.Parameters.AddWithValue("@db", currentDb); cmd.ExecuteNonQuery(); }
                        }
                    }
                    // No candidate databases means nothing to import and a result of 0.
                    if (dbs.Count == 0) return 0;

                    // Existing directory names, compared case-insensitively, so "Admin" in a
                    // business database matches "admin" centrally.
                    HashSet<string> centralUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    using (var cmd = new MySqlCommand(UiStrings.BJD(), conn))
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            string name = rdr.IsDBNull(0) ? string.Empty : rdr.GetString(0);
                            if (name.Length > 0) centralUsers.Add(name);
                        }

                    foreach (string db in dbs)
                    {
                        // Each database is handled in its own try block; errors in one, including
                        // a missing or unreadable users table, are swallowed and the next database
                        // is processed.
                        try
                        {
                            if (!TableExists(conn, db, "users")) continue;
                            string dbQ = Quote(db);
                            // Rows are buffered because the reader must be closed before the
                            // inserts run on the same connection.
                            List<Tuple<string, string, string, int, int>> have = new List<Tuple<string, string, string, int, int>>();
                            using (var fetch = new MySqlCommand(UiStrings.BJd() + dbQ + UiStrings.BJE(), conn))
                            using (var rdr = fetch.ExecuteReader())
                                while (rdr.Read())
                                {
                                    string un = rdr.GetString(0);
                                    // Blank names and names already central are skipped.
                                    // centralUsers is not updated during the sweep, so a name
                                    // found in two databases is inserted twice and granted in
                                    // both.
                                    if (un.Length == 0 || centralUsers.Contains(un)) continue;
                                    have.Add(Tuple.Create(un, rdr.GetString(1), rdr.GetString(2), rdr.GetInt32(3), rdr.GetInt32(4)));
                                }
                            foreach (var h in have)
                            {
                                // Users without a password hash are never imported.
                                if (string.IsNullOrWhiteSpace(h.Item2)) continue;
                                using (var ins = new MySqlCommand(UiStrings.BJe(), conn))
                                {
                                    ins.Parameters.AddWithValue("@u", h.Item1);
                                    ins.Parameters.AddWithValue("@pw", h.Item2);
                                    ins.Parameters.AddWithValue("@fn", !string.IsNullOrWhiteSpace(h.Item3) ? (object)h.Item3 : DBNull.Value);
                                    // The fourth column value is passed as read; the fifth is
                                    // normalized so that any non-zero value becomes 1.
                                    ins.Parameters.AddWithValue(UiStrings.BJF(), h.Item4);
                                    ins.Parameters.AddWithValue(UiStrings.BJf(), h.Item5 != 0 ? 1 : 0);
                                    // swept adds the affected-row count reported by the insert, so
                                    // the return value is that sum rather than a count of names
                                    // seen.
                                    swept += ins.ExecuteNonQuery();
                                }
                                // The grant is written whatever the insert reported.
                                using (var grant = new MySqlCommand(
                                    "REPLACE INTO `grants` (`user_name`, `database_name`, `rights`) VALUES (@u,@db,0)", conn))
                                {
                                    grant.Parameters.AddWithValue("@u", h.Item1);
                                    grant.Parameters.AddWithValue("@db", db);
                                    grant.ExecuteNonQuery();
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Expected connectivity failures are not logged; swept keeps the count reached
                // before the failure.
                LogDirectoryFault(ex, "ReconcileRegisteredCompanyUsers", "");
            }
            return swept;
        }

        /// <summary>
        /// Mirrors a business-database user save into the central directory:
        /// creates the central row for a new user, or refreshes name, password,
        /// active flag and cost center, and grants the database when needed.
        /// </summary>
        public static bool SyncCompanyUserSaved(string userName, string fullName,
            string passwordHash, bool isAdminRole, bool isActive, string dbName,
            bool isNewUserInCompany, bool updatePasswordHash,
            Nullable<int> defaultCostCenterId = null)
        {
            userName = (userName ?? string.Empty).Trim();
            dbName = (dbName ?? string.Empty).Trim();
            // A blank user name is treated as success with nothing to do.
            if (userName.Length == 0) return true;

            try
            {
                if (!IsAvailable && !TryEnsureMasterLazy()) return true; // no directory => single-DB install
                string connStr;
                lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
                // A second check covers a binding dropped between the bind above and this
                // snapshot.
                if (string.IsNullOrWhiteSpace(connStr)) return true;

                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    bool hasCostCenter = ColumnExists(conn, CurrentDirectoryDbName, "users", "default_cost_center_id");
                    // The database is passed to the same UiStrings statement
                    // ReconcileRegisteredCompanyUsers uses for its own database. This runs before
                    // the user checks, so it happens even when the method later returns false.
                    if (dbName.Length > 0 && !dbName.Equals(MasterDbName, StringComparison.OrdinalIgnoreCase))
                    {
                        using (var ensure = new MySqlCommand(UiStrings.BJc(), conn))
                        { ensure.Parameters.AddWithValue("@db", dbName); ensure.ExecuteNonQuery(); }
                    }
                    object exists = Scalar(conn, "SELECT 1 FROM `users` WHERE `User_Name`=@u", new MySqlParameter("@u", userName));
                    bool isExisting = exists != null && exists != DBNull.Value;

                    if (!isExisting)
                    {
                        // A new central user cannot be created without a hash; the method returns
                        // false after the registry statement above has already run.
                        if (string.IsNullOrWhiteSpace(passwordHash)) return false;
                        // Besides the role flag, either of the two built-in account names from
                        // UiStrings makes the new user a central admin.
                        bool isAdmin = isAdminRole
                            || string.Equals(userName, UiStrings.aMa(), StringComparison.OrdinalIgnoreCase)
                            || string.Equals(userName, UiStrings.aMB(), StringComparison.OrdinalIgnoreCase);
                        using (var cmd = new MySqlCommand(
                            UiStrings.BJh() + (hasCostCenter ? UiStrings.BiD() : string.Empty) + UiStrings.BJI() +
                            (hasCostCenter ? UiStrings.Bim() : string.Empty) + UiStrings.mc(), conn))
                        {
                            cmd.Parameters.AddWithValue("@u", userName);
                            cmd.Parameters.AddWithValue("@pw", passwordHash);
                            cmd.Parameters.AddWithValue("@fn", !string.IsNullOrWhiteSpace(fullName) ? (object)fullName.Trim() : DBNull.Value);
                            cmd.Parameters.AddWithValue(UiStrings.BJF(), isAdmin ? 1 : 0);
                            cmd.Parameters.AddWithValue(UiStrings.BJf(), isActive ? 1 : 0);
                            if (hasCostCenter)
                                cmd.Parameters.AddWithValue("@cost", defaultCostCenterId.HasValue && defaultCostCenterId.Value > 0 ? (object)defaultCostCenterId.Value : DBNull.Value);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // A NULL count becomes 0. Example: isActive false with 3 grants leaves the
                        // active flag alone; with 1 grant it is written as 0; isActive true is
                        // always written.
                        int grantCount = Convert.ToInt32(Scalar(conn, UiStrings.BJi(), new MySqlParameter("@u", userName)) ?? 0);
                        // A user shared by several databases is only re-activated, never
                        // deactivated, from one company's save.
                        bool writeActive = isActive || grantCount <= 1;
                        // The password is written only when the caller asks for it and a hash is
                        // supplied. When a cost center value is passed and the column exists, a
                        // value of 0 or less writes NULL, which clears it.
                        using (var cmd = new MySqlCommand(
                            UiStrings.BJJ() +
                            (updatePasswordHash && !string.IsNullOrWhiteSpace(passwordHash) ? UiStrings.BJj() : string.Empty) +
                            (writeActive ? UiStrings.BJK() : string.Empty) +
                            (hasCostCenter && defaultCostCenterId.HasValue ? UiStrings.BiG() : string.Empty) +
                            UiStrings.BJk(), conn))
                        {
                            cmd.Parameters.AddWithValue("@u", userName);
                            cmd.Parameters.AddWithValue("@fn", !string.IsNullOrWhiteSpace(fullName) ? (object)fullName.Trim() : DBNull.Value);
                            if (updatePasswordHash && !string.IsNullOrWhiteSpace(passwordHash))
                                cmd.Parameters.AddWithValue("@pw", passwordHash);
                            if (writeActive)
                                cmd.Parameters.AddWithValue(UiStrings.BJf(), isActive ? 1 : 0);
                            if (hasCostCenter && defaultCostCenterId.HasValue)
                                cmd.Parameters.AddWithValue("@cost", defaultCostCenterId.Value > 0 ? (object)defaultCostCenterId.Value : DBNull.Value);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // The grant is added for a user new to this company or new to the directory;
                    // the master schema and a blank name never get one.
                    if (isNewUserInCompany || !isExisting)
                    {
                        if (dbName.Length > 0 && !dbName.Equals(MasterDbName, StringComparison.OrdinalIgnoreCase))
                        {
                            using (var cmd = new MySqlCommand(
                                "REPLACE INTO `grants` (`user_name`, `database_name`, `rights`) VALUES (@u,@db,0)", conn))
                            {
                                cmd.Parameters.AddWithValue("@u", userName);
                                cmd.Parameters.AddWithValue("@db", dbName);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and answered with false; an unbound directory is
                // answered with true.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security, "SyncCompanyUserSaved",
                    null, MasterDbName, "userName=" + userName + UiStrings.BJM(), null, null, null, DaqiqErrorSeverity.Warning);
                return false;
            }
        }

        /// <summary>
        /// Removes the user's grant for dbName and deletes the central row once the
        /// user has no grants left.
        /// </summary>
        public static void SyncCompanyUserDeleted(string userName, string dbName)
        {
            userName = (userName ?? string.Empty).Trim();
            dbName = (dbName ?? string.Empty).Trim();
            // Blank names and the first built-in account from UiStrings are never removed.
            if (userName.Length == 0 || string.Equals(userName, UiStrings.aMa(), StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                if (!IsAvailable && !TryEnsureMasterLazy()) return;
                string connStr;
                lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
                if (string.IsNullOrWhiteSpace(connStr)) return;
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // With a blank database no grant is deleted, but the count check still runs
                    // and can remove the central row of a user with no counted grants.
                    if (dbName.Length > 0)
                    {
                        using (var cmd = new MySqlCommand(
                            "DELETE FROM `grants` WHERE `user_name`=@u AND `database_name`=@db", conn))
                        {
                            cmd.Parameters.AddWithValue("@u", userName);
                            cmd.Parameters.AddWithValue("@db", dbName);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // A NULL count becomes 0. The central row is deleted only when the UiStrings
                    // count for the user is 0, and any failure is swallowed.
                    if (Convert.ToInt32(Scalar(conn, UiStrings.BJi(), new MySqlParameter("@u", userName)) ?? 0) == 0)
                    {
                        using (var cmd = new MySqlCommand(UiStrings.BJN(), conn))
                        {
                            cmd.Parameters.AddWithValue("@u", userName);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A user offered by the central user editor: a directory row or a user
        /// found in one of the registered business databases.
        /// </summary>
        public sealed class CentralSelectableUserItem
        {
            public string UserName { get; set; }
            public string FullName { get; set; }
            public string PasswordHash { get; set; }
            /// <summary>
            /// False for users found only in a business database, which have no central row yet.
            /// </summary>
            public bool IsInDirectory { get; set; }
            public bool IsAdmin { get; set; }
            public bool CanCreateDatabases { get; set; }
            /// <summary>
            /// Defaults to active so that items built without an explicit flag are not shown as
            /// disabled.
            /// </summary>
            public bool IsActive { get; set; } = true;
            public Nullable<int> DefaultCostCenterID { get; set; }
            public string RoleNameHint { get; set; }
            public string SourceSummary { get; set; }
            /// <summary>
            /// Read-only reference filled by DiscoverAllSelectableUsers: granted databases for
            /// directory users, databases where the user was found for everyone else.
            /// </summary>
            public List<string> ExistingCompanyDbs { get; } = new List<string>();
            public string DisplayLabel
            {
                get
                {
                    // The full name is appended only when it differs from the user name ignoring
                    // case. Example: "u1" with full name "U1" shows "u1"; with "Sales Desk" it
                    // shows "u1 / Sales Desk".
                    string label = string.IsNullOrWhiteSpace(FullName)
                        || string.Equals(FullName.Trim(), UserName, StringComparison.OrdinalIgnoreCase)
                        ? UserName : UserName + " / " + FullName.Trim();
                    // The bracket suffix holds the role hint and source separated by " · ", or
                    // whichever one is present, or nothing.
                    string suffix = !string.IsNullOrWhiteSpace(RoleNameHint) && !string.IsNullOrWhiteSpace(SourceSummary)
                        ? "  [" + RoleNameHint + " · " + SourceSummary + "]"
                        : !string.IsNullOrWhiteSpace(RoleNameHint) ? "  [" + RoleNameHint + "]"
                        : !string.IsNullOrWhiteSpace(SourceSummary) ? "  [" + SourceSummary + "]" : string.Empty;
                    return label + suffix;
                }
            }
            /// <summary>
            /// Any text rendering of the item shows DisplayLabel.
            /// </summary>
            public override string ToString() { return DisplayLabel; }
        }

        /// <summary>
        /// Central users plus every user of the registered business databases,
        /// merged by user name and sorted.
        /// </summary>
        public static List<CentralSelectableUserItem> DiscoverAllSelectableUsers()
        {
            // User names merge case-insensitively, so the same account found in several databases
            // becomes one item.
            var byName = new Dictionary<string, CentralSelectableUserItem>(StringComparer.OrdinalIgnoreCase);
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            // An unbound directory gives an empty list without touching any database.
            if (string.IsNullOrWhiteSpace(connStr)) return new List<CentralSelectableUserItem>();

            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    var companyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var databases = new List<string>();

                    using (var cmd = new MySqlCommand(
                        "SELECT `database_name`, COALESCE(`company_name`,'') FROM `databases`", conn))
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            string db = (rdr.IsDBNull(0) ? string.Empty : rdr.GetString(0)).Trim();
                            string company = (rdr.IsDBNull(1) ? string.Empty : rdr.GetString(1)).Trim();
                            if (db.Length == 0 || db.Equals(MasterDbName, StringComparison.OrdinalIgnoreCase)) continue;
                            databases.Add(db);
                            // The company label falls back to the database name when the registry
                            // has none; the master schema is skipped.
                            companyNames[db] = company.Length > 0 ? company : db;
                        }

                    string currentDb = (CurrentBusinessDatabaseName() ?? string.Empty).Trim();
                    // An unregistered current database is scanned too, labeled with the configured
                    // company name or, when that is blank, its own name.
                    if (currentDb.Length > 0 && !currentDb.Equals(MasterDbName, StringComparison.OrdinalIgnoreCase)
                        && !companyNames.ContainsKey(currentDb))
                    {
                        databases.Add(currentDb);
                        companyNames[currentDb] = string.IsNullOrWhiteSpace(global::App.AppSettings2.Default.ComName)
                            ? currentDb : global::App.AppSettings2.Default.ComName.Trim();
                    }

                    bool hasDefaultCostCenter = ColumnExists(conn, CurrentDirectoryDbName, "users", "default_cost_center_id");
                    // Directory users are loaded first, so their values take precedence over
                    // anything found in business databases. Column 6 comes from the fragment
                    // chosen by the column probe; a value of 0 or less becomes no cost center.
                    using (var cmd = new MySqlCommand(
                        UiStrings.BJn() + (hasDefaultCostCenter ? UiStrings.BIS() : UiStrings.BIr()) + UiStrings.BJO(), conn))
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            string u = (rdr.IsDBNull(0) ? string.Empty : rdr.GetString(0)).Trim();
                            if (u.Length == 0) continue;
                            int costCenterId = rdr.GetInt32(6);
                            byName[u] = new CentralSelectableUserItem
                            {
                                UserName = u,
                                FullName = rdr.GetString(1),
                                PasswordHash = rdr.GetString(2),
                                IsInDirectory = true,
                                IsAdmin = rdr.GetInt32(3) == 1,
                                CanCreateDatabases = rdr.GetInt32(4) == 1,
                                IsActive = rdr.GetInt32(5) == 1,
                                DefaultCostCenterID = costCenterId <= 0 ? (Nullable<int>)null : costCenterId,
                                SourceSummary = "中央ユーザー"
                            };
                        }

                    // Grant rows add databases only to users already known from the directory;
                    // unknown names and blank databases are ignored, and duplicates are not added.
                    using (var cmd = new MySqlCommand(UiStrings.BJP(), conn))
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            string u = (rdr.IsDBNull(0) ? string.Empty : rdr.GetString(0)).Trim();
                            string grantDb = (rdr.IsDBNull(1) ? string.Empty : rdr.GetString(1)).Trim();
                            CentralSelectableUserItem item;
                            if (byName.TryGetValue(u, out item) && grantDb.Length > 0 && !item.ExistingCompanyDbs.Contains(grantDb))
                                item.ExistingCompanyDbs.Add(grantDb);
                        }

                    foreach (string db in databases)
                    {
                        // A database that cannot be read, or has no users table, is skipped on its
                        // own; the scan continues with the next one.
                        try
                        {
                            if (!TableExists(conn, db, "users")) continue;
                            bool dbHasRoles = TableExists(conn, db, UiStrings.BJp());
                            bool dbHasCostCenter = ColumnExists(conn, db, "users", "default_cost_center_id");
                            string dbQ = Quote(db);
                            string costCenterColumn = dbHasCostCenter ? UiStrings.BJQ() : UiStrings.BIr();
                            // With a roles table, a query joining it supplies the role hint;
                            // without one, a simpler query is used. Both provide seven columns in
                            // the same order.
                            string sql = dbHasRoles
                                ? UiStrings.BJr() + costCenterColumn + UiStrings.BJR() + dbQ + UiStrings.BJS() + dbQ + UiStrings.BJs()
                                : UiStrings.BJq() + costCenterColumn + UiStrings.BJR() + dbQ + UiStrings.BJE();
                            using (var cmd = new MySqlCommand(sql, conn))
                            using (var rdr = cmd.ExecuteReader())
                                while (rdr.Read())
                                {
                                    string u = rdr.GetString(0);
                                    if (u.Length == 0) continue;
                                    string fullName = rdr.GetString(1);
                                    string hash = rdr.GetString(2);
                                    int typeOrdinal = rdr.GetInt32(3);
                                    bool dbActive = rdr.GetInt32(4) != 0;
                                    string dbRoleHint = rdr.GetString(5);
                                    int dbCostCenterID = rdr.GetInt32(6);
                                    string companyName;
                                    string source = companyNames.TryGetValue(db, out companyName) ? companyName : db;

                                    CentralSelectableUserItem item;
                                    // The first database that reports a user defines the new item.
                                    // Type ordinal 1, or either built-in name, marks an admin;
                                    // only ordinal 1 grants database creation.
                                    if (!byName.TryGetValue(u, out item))
                                    {
                                        item = new CentralSelectableUserItem { UserName = u, FullName = fullName, PasswordHash = hash, IsInDirectory = false };
                                        item.IsAdmin = typeOrdinal == 1
                                            || string.Equals(u, UiStrings.aMa(), StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(u, UiStrings.aMB(), StringComparison.OrdinalIgnoreCase);
                                        item.CanCreateDatabases = typeOrdinal == 1;
                                        item.IsActive = dbActive;
                                        item.DefaultCostCenterID = dbCostCenterID <= 0 ? (Nullable<int>)null : dbCostCenterID;
                                        item.RoleNameHint = dbRoleHint;
                                        item.SourceSummary = source;
                                        item.ExistingCompanyDbs.Add(db);
                                        byName[u] = item;
                                    }
                                    else
                                    {
                                        // Later sources only fill blanks, so directory values and
                                        // earlier databases win. The database list grows only for
                                        // non-directory users, since directory users' lists come
                                        // from their grants.
                                        if (string.IsNullOrWhiteSpace(item.FullName) && !string.IsNullOrWhiteSpace(fullName)) item.FullName = fullName;
                                        if (string.IsNullOrWhiteSpace(item.PasswordHash) && !string.IsNullOrWhiteSpace(hash)) item.PasswordHash = hash;
                                        if (string.IsNullOrWhiteSpace(item.RoleNameHint) && !string.IsNullOrWhiteSpace(dbRoleHint)) item.RoleNameHint = dbRoleHint;
                                        if (!item.DefaultCostCenterID.HasValue && dbCostCenterID > 0) item.DefaultCostCenterID = dbCostCenterID;
                                        if (!item.IsInDirectory && !item.ExistingCompanyDbs.Contains(db)) item.ExistingCompanyDbs.Add(db);
                                    }
                                }
                        }
                        catch (Exception) { } // inaccessible/partial database is not fatal
                    }
                }
            }
            catch (Exception ex)
            {
                // After a failure, the items gathered so far are still returned, sorted.
                LogDirectoryFault(ex, "DiscoverAllSelectableUsers", "");
            }
            var result = new List<CentralSelectableUserItem>(byName.Values);
            // Sorting is case-insensitive by user name, matching the dictionary's comparer.
            result.Sort((a, b) => string.Compare(a.UserName, b.UserName, StringComparison.OrdinalIgnoreCase));
            return result;
        }

        /// <summary>
        /// Creates or updates a directory user. A new user needs a password (or an
        /// existing hash); an update keeps the stored password when none is given.
        /// </summary>
        public static void UpsertUser(string userName, string fullName, string plainPassword,
            bool isAdmin, bool canCreateDatabases, bool isActive, string existingPasswordHash = null,
            Nullable<int> defaultCostCenterId = null, bool updateDefaultCostCenter = false)
        {
            userName = (userName ?? string.Empty).Trim();
            // Both guards throw InvalidOperationException with user-facing text instead of
            // returning a status.
            if (userName.Length == 0) throw new InvalidOperationException("ユーザー名を入力してください。");

            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) throw new InvalidOperationException("中央権限テーブルに接続できません。");

            // Hashing happens before the connection opens, with the bcrypt library's default
            // settings; no password means no new hash.
            string hash = string.IsNullOrWhiteSpace(plainPassword)
                ? null
                : BCrypt.Net.BCrypt.HashPassword(plainPassword);

            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                bool hasCostCenter = ColumnExists(conn, CurrentDirectoryDbName, "users", "default_cost_center_id");
                // On update the cost center is written only when asked or when a value is given.
                // Example: updateDefaultCostCenter true with a null id writes NULL; a null id
                // without the flag leaves the column alone.
                bool setCostCenter = hasCostCenter && (updateDefaultCostCenter || defaultCostCenterId.HasValue);
                object exists = Scalar(conn, "SELECT 1 FROM `users` WHERE `User_Name`=@u",
                    new MySqlParameter("@u", userName));
                bool isNew = exists == null || exists == DBNull.Value;
                // A new user may take an existing hash in place of a plain password; without
                // either the insert is refused.
                if (isNew && hash == null && !string.IsNullOrWhiteSpace(existingPasswordHash))
                    hash = existingPasswordHash.Trim();
                if (isNew && hash == null) throw new InvalidOperationException("新規ユーザーにはパスワードが必要です。");

                // The update keeps the stored password unless a new hash exists, and writes the
                // cost center only when setCostCenter is true; the insert always includes the
                // password and, when present, the cost-center column.
                string sql = isNew
                    ? UiStrings.BJh() + (hasCostCenter ? UiStrings.BiD() : string.Empty) + UiStrings.BJw() +
                      (hasCostCenter ? UiStrings.Bim() : string.Empty) + UiStrings.mc()
                    : UiStrings.BJv() + (hash != null ? UiStrings.BJj() : UiStrings.EmptyValueText()) +
                      (setCostCenter ? UiStrings.BiG() : UiStrings.EmptyValueText()) + UiStrings.BJW();
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", userName);
                    cmd.Parameters.AddWithValue("@fn", (fullName ?? UiStrings.EmptyValueText()).Trim());
                    cmd.Parameters.AddWithValue("@a", isAdmin ? 1 : 0);
                    cmd.Parameters.AddWithValue("@c", canCreateDatabases ? 1 : 0);
                    cmd.Parameters.AddWithValue(UiStrings.BJf(), isActive ? 1 : 0);
                    // Parameter binding mirrors the SQL shape chosen above: @pw and @cost are
                    // added exactly when the text contains them.
                    if (isNew || hash != null) cmd.Parameters.AddWithValue("@pw", hash);
                    if (isNew ? hasCostCenter : setCostCenter)
                        cmd.Parameters.AddWithValue("@cost", defaultCostCenterId.HasValue && defaultCostCenterId.Value > 0 ? (object)defaultCostCenterId.Value : DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Deletes a central user and its grants. The built-in account, the
        /// signed-in user and the last admin cannot be deleted.</summary>
        public static void DeleteCentralUser(string userName)
        {
            userName = (userName ?? string.Empty).Trim();
            if (userName.Length == 0) throw new InvalidOperationException("ユーザー名を入力してください。");
            if (string.Equals(userName, UiStrings.aMa(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("DAQIQ 管理者 はシステム既定のメンテナンス権限を持つため、中央ユーザー一覧からは削除できません。");
            // The signed-in user is compared by name, ignoring case, with the stored current login
            // name.
            string currentLoginName = (global::App.AppSettings2.Default.CurrUserName ?? string.Empty).Trim();
            if (currentLoginName.Length > 0 && string.Equals(userName, currentLoginName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("現在ログイン中のユーザーは中央ユーザー一覧から削除できません。");
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) throw new InvalidOperationException("中央権限テーブルに接続できません。");
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                // When the first UiStrings query returns 1 for this user, the second must return a
                // positive count or the deletion is refused; this is the last-admin rule from the
                // summary. A NULL result counts as 0.
                if (Convert.ToInt32(Scalar(conn, UiStrings.BJy(), new MySqlParameter("@u", userName)) ?? 0) == 1)
                {
                    if (Convert.ToInt32(Scalar(conn, UiStrings.BJZ(), new MySqlParameter("@u", userName)) ?? 0) <= 0)
                        throw new InvalidOperationException("最後の管理者は削除できません。先に他のユーザーへ管理者権限を登録してください。");
                }
                // Both deletes share one transaction. If either throws, the transaction is
                // disposed without commit and neither delete is kept.
                using (var tx = conn.BeginTransaction())
                {
                    using (var cmd = new MySqlCommand(UiStrings.BjA(), conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@u", userName);
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = new MySqlCommand(UiStrings.Bja(), conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@u", userName);
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
        }

        /// <summary>Resets ONLY the central password.</summary>
        public static bool ResetUserPassword(string userName, string plainPassword)
        {
            userName = (userName ?? string.Empty).Trim();
            if (userName.Length == 0) throw new InvalidOperationException("ユーザー名を入力してください。");
            // A blank password is refused with an exception; an unbound directory gives false
            // instead.
            if (String.IsNullOrWhiteSpace(plainPassword)) throw new InvalidOperationException("新しいパスワードを入力してください。");

            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return false;
            // Only the central row changes; business-database copies keep the old hash until a
            // later sync copies the new one. True means at least one row was updated.
            string hash = BCrypt.Net.BCrypt.HashPassword(plainPassword);
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(
                    "UPDATE `users` SET User_Password = @pw WHERE User_Name = @u", conn))
                {
                    cmd.Parameters.AddWithValue("@pw", hash);
                    cmd.Parameters.AddWithValue("@u", userName);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        // ── Recovery question / verification code (self-service reset) ──────
        /// <summary>Reads a central user's recovery triple only — no hash/role.</summary>
        public static bool TryGetRecovery(string userName, out string question,
            out string answerHash, out string codeHash)
        {
            question = null; answerHash = null; codeHash = null;
            userName = (userName ?? string.Empty).Trim();
            // The out values are null before any guard, so an early false leaves them defined.
            if (userName.Length == 0) return false;
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return false;
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new MySqlCommand("SELECT `security_question`,`security_answer_hash`,`verification_code_hash` " +
                        "FROM `users` WHERE `User_Name`=@u", conn))
                    {
                        cmd.Parameters.AddWithValue("@u", userName);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (!rdr.Read()) return false;
                            question = rdr.IsDBNull(0) ? null : rdr.GetString(0);
                            answerHash = rdr.IsDBNull(1) ? null : rdr.GetString(1);
                            codeHash = rdr.IsDBNull(2) ? null : rdr.GetString(2);
                            return true;
                        }
                    }
                }
            }
            catch (MySqlException ex)
            {
                // Connectivity failures are not reported as database incidents.
                if (IsConnectivityMySqlException(ex)) return false;
                // Only non-connectivity MySQL errors land here. The stored text keeps the last
                // such failure; a later success does not clear it. Exceptions other than
                // MySqlException propagate.
                LastRecoveryProbeFailure = DaqiqErrorHandling.LogException(ex,
                    DaqiqErrorCategory.Security, "ShowForgotPasswordDialog", null, MasterDbName,
                    "Recovery availability probe failed; login/connectivity failures are intentionally not reported as database incidents.",
                    "Review the recovery-probe SQL/schema/permission/payload; transient login/connectivity failures use the cheap database gate.",
                    null, null, DaqiqErrorSeverity.Error);
                return false;
            }
        }

        /// <summary>Diagnostic text of the last failed recovery probe.</summary>
        public static string LastRecoveryProbeFailure { get; private set; }

        private static bool IsConnectivityMySqlException(MySqlException ex)
        {
            if (ex == null) return false;
            switch (ex.Number)
            {
                case 1042:  // unable to connect / resolve host
                case 2002:  // local MySQL socket missing
                case 2003:  // cannot contact TCP server / timeout
                case 2006:  // server connection gone
                case 2013:  // lost connection during query
                    return true;
                // Number 0 counts as connectivity only when an inner exception at any depth is a
                // socket or I/O error; otherwise it is treated as a real query failure.
                case 0:
                    for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException) {
                        if (inner is SocketException || inner is IOException) return true;
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>Stores the recovery triple.</summary>
        public static bool SetRecovery(string userName, string question, string answerHash, string codeHash)
        {
            userName = (userName ?? string.Empty).Trim();
            if (userName.Length == 0) return false;
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return false;
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                // Every call also sets AccessCode_UnLock to NULL. True means a row matched;
                // connection and query errors propagate.
                using (var cmd = new MySqlCommand("UPDATE `users`" +
                    " SET `security_question`=@q, `security_answer_hash`=@a, `verification_code_hash`=@c, `AccessCode_UnLock`=NULL WHERE `User_Name`=@u", conn))
                {
                    // Null values are stored as NULL, so a null argument clears that part of the
                    // recovery data.
                    cmd.Parameters.AddWithValue("@q", question == null ? (object)DBNull.Value : question);
                    cmd.Parameters.AddWithValue("@a", answerHash == null ? (object)DBNull.Value : answerHash);
                    cmd.Parameters.AddWithValue("@c", codeHash == null ? (object)DBNull.Value : codeHash);
                    cmd.Parameters.AddWithValue("@u", userName);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Replaces a user's grant list atomically. Throws on failure.
        /// </summary>
        public static void SetGrants(string userName, List<string> dbNames)
        {
            userName = (userName ?? string.Empty).Trim();
            // A blank user returns silently, while an unbound directory throws.
            if (userName.Length == 0) return;
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) throw new InvalidOperationException("中央権限テーブルに接続できません。");
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    // Every row for the user is deleted except the empty-named state row. The
                    // rows written back all get rights 0.
                    using (var cmd = new MySqlCommand("DELETE FROM `grants` WHERE `user_name`=@u AND `database_name`<>''", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@u", userName);
                        cmd.ExecuteNonQuery();
                    }
                    // A null list removes all explicit grants. Blank entries are skipped, and
                    // names are written without trimming.
                    foreach (string db in dbNames ?? new List<string>())
                    {
                        if (string.IsNullOrWhiteSpace(db)) continue;
                        using (var cmd = new MySqlCommand(
                            "REPLACE INTO `grants` (`user_name`, `database_name`, `rights`) VALUES (@u,@db,0)", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@u", userName);
                            cmd.Parameters.AddWithValue("@db", db);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // The delete and all the inserts commit together; an exception before this
                    // line leaves the user's previous grants intact.
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the id of the named role in the target database, copying the role
        /// and its permission rows from the source database when it is missing there.
        /// </summary>
        private static object CopyRoleFromSourceDatabase(MySqlConnection conn, string sourceDb, string targetDb, string roleName)
        {
            if (conn == null || string.IsNullOrWhiteSpace(targetDb) || string.IsNullOrWhiteSpace(roleName)) return null;
            string targetQ = Quote(targetDb);
            // A role that already exists in the target is returned at once and nothing is copied.
            object existing = Scalar(conn, UiStrings.Bii() + targetQ + UiStrings.BiK(),
                new MySqlParameter(UiStrings.aZZ(), roleName.Trim()));
            if (existing != null && existing != DBNull.Value) return existing;

            // There is nothing to copy from when the source is blank, equals the target, or lacks
            // the roles table; the result is then null.
            if (string.IsNullOrWhiteSpace(sourceDb)
                || string.Equals(sourceDb.Trim(), targetDb.Trim(), StringComparison.OrdinalIgnoreCase)
                || !TableExists(conn, sourceDb.Trim(), UiStrings.BJp()))
                return null;

            string sourceQ = Quote(sourceDb.Trim());
            object sourceRole = Scalar(conn, UiStrings.Bii() + sourceQ + UiStrings.BiK(),
                new MySqlParameter(UiStrings.aZZ(), roleName.Trim()));
            if (sourceRole == null || sourceRole == DBNull.Value) return null;
            int sourceRoleId = Convert.ToInt32(sourceRole);

            int newRoleId;
            // The role row is inserted into the target, and ExecuteScalar returns its new id.
            // There is no transaction, so if a later copy throws, the role row stays.
            using (var cmd = new MySqlCommand(UiStrings.BiL() + targetQ + UiStrings.BjF(), conn))
            {
                cmd.Parameters.AddWithValue(UiStrings.aZZ(), roleName.Trim());
                newRoleId = Convert.ToInt32(cmd.ExecuteScalar());
            }

            if (newRoleId > 0 && TableExists(conn, sourceDb.Trim(), UiStrings.Bjf()) && TableExists(conn, targetDb.Trim(), UiStrings.Bjf()))
            {
                var columns = new List<string>();
                // The column list comes from a UiStrings catalog query that receives both schema
                // names. Names are stripped of backticks and rewrapped in them before being
                // joined.
                using (var cmd = new MySqlCommand(UiStrings.BjG(), conn))
                {
                    cmd.Parameters.AddWithValue(UiStrings.Bjg(), sourceDb.Trim());
                    cmd.Parameters.AddWithValue(UiStrings.BjH(), targetDb.Trim());
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read()) columns.Add("`" + rdr.GetString(0).Replace("`", string.Empty) + "`");
                }
                if (columns.Count > 0)
                {
                    string columnList = string.Join(UiStrings.jw(), columns);
                    // The insert-select copies the source role's rows into the target under the
                    // new role id; it is skipped when the column query returned nothing.
                    using (var cmd = new MySqlCommand(UiStrings.BiL() + targetQ + UiStrings.Bjh() + columnList +
                        UiStrings.BjI() + columnList + UiStrings.BJR() + sourceQ + UiStrings.Bji(), conn))
                    {
                        cmd.Parameters.AddWithValue(UiStrings.BjJ(), newRoleId);
                        cmd.Parameters.AddWithValue(UiStrings.Bjj(), sourceRoleId);
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // The same column-matched copy is repeated for two more tables named by UiStrings,
            // each only when it exists in both schemas.
            foreach (string table in new string[] { UiStrings.BjK(), UiStrings.Bjk() })
            {
                if (newRoleId > 0 && TableExists(conn, sourceDb.Trim(), table) && TableExists(conn, targetDb.Trim(), table))
                {
                    var columns = new List<string>();
                    using (var cmd = new MySqlCommand(UiStrings.BjL(), conn))
                    {
                        cmd.Parameters.AddWithValue(UiStrings.Bjg(), sourceDb.Trim());
                        cmd.Parameters.AddWithValue(UiStrings.BjH(), targetDb.Trim());
                        cmd.Parameters.AddWithValue("@tb", table);
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read()) columns.Add("`" + rdr.GetString(0).Replace("`", string.Empty) + "`");
                    }
                    if (columns.Count > 0)
                    {
                        string columnList = string.Join(UiStrings.jw(), columns);
                        using (var cmd = new MySqlCommand(UiStrings.BiL() + targetQ + UiStrings.Bjl() + table + UiStrings.BjM() +
                            columnList + UiStrings.BjI() + columnList + UiStrings.BJR() + sourceQ + UiStrings.Bjl() + table + UiStrings.Bjm(), conn))
                        {
                            cmd.Parameters.AddWithValue(UiStrings.BjJ(), newRoleId);
                            cmd.Parameters.AddWithValue(UiStrings.Bjj(), sourceRoleId);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }

            // A non-positive id gives null even though the role insert already ran.
            if (newRoleId <= 0) return null;
            return newRoleId;
        }

        /// <summary>Maps a central cost center id to the business database's own cost center.</summary>
        private static Nullable<int> ResolveBusinessCostCenter(MySqlConnection conn, string dbName, string dbQ, Nullable<int> costCenterId)
        {
            // Null, zero or negative ids, and a blank database, map to null without any query.
            if (conn == null || !costCenterId.HasValue || costCenterId.Value <= 0 || string.IsNullOrWhiteSpace(dbName))
                return null;
            if (!TableExists(conn, dbName, UiStrings.BjN())) return null;
            // The lookup result is the business database's own id for central id @cost. Example:
            // central 7 maps to whatever id the UiStrings query returns for it, or null when no
            // row matches.
            object v = Scalar(conn, UiStrings.Bjn() + dbQ + UiStrings.BjO(),
                new MySqlParameter("@cost", costCenterId.Value));
            if (v == null || v == DBNull.Value) return null;
            return Convert.ToInt32(v);
        }

        /// <summary>
        /// Gives a business user the permissions of a newly assigned role, first
        /// clearing those of the previous role.
        /// </summary>
        private static void ApplyRolePermissionsToUser(MySqlConnection conn, string dbName, string dbQ,
            int userId, int previousRoleId, int roleId)
        {
            // Nothing happens unless both ids are positive and both tables named by UiStrings
            // exist in the business database.
            if (conn == null || userId <= 0 || roleId <= 0) return;
            if (!TableExists(conn, dbName, UiStrings.Bjo()) || !TableExists(conn, dbName, UiStrings.Bjf())) return;

            var columns = new List<string>();
            // The permission columns come from a UiStrings query with @db; they are stripped of
            // backticks and rewrapped when the SQL is built.
            using (var cmd = new MySqlCommand(UiStrings.BjP(), conn))
            {
                cmd.Parameters.AddWithValue("@db", dbName);
                using (var rdr = cmd.ExecuteReader())
                    while (rdr.Read()) columns.Add(rdr.GetString(0).Replace("`", string.Empty));
            }
            if (columns.Count == 0) return;

            // Only a real role change first rewrites the user's rows for the previous role, with
            // one assignment per column built from UiStrings fragments.
            if (previousRoleId > 0 && previousRoleId != roleId)
            {
                var resets = new List<string>(columns.Count);
                foreach (string column in columns)
                    resets.Add(UiStrings.Bjp() + column + UiStrings.BjQ() + column + "`");
                using (var cmd = new MySqlCommand(UiStrings.Bjq() + dbQ + UiStrings.BjR() + dbQ + UiStrings.Bjr() +
                    string.Join(UiStrings.axl(), resets) + UiStrings.mc(), conn))
                {
                    cmd.Parameters.AddWithValue(UiStrings.BjS(), userId);
                    cmd.Parameters.AddWithValue(UiStrings.Bjs(), previousRoleId);
                    cmd.ExecuteNonQuery();
                }
            }

            var targets = new List<string>(columns.Count);
            var sources = new List<string>(columns.Count);
            foreach (string column in columns)
            {
                targets.Add("`" + column + "`");
                sources.Add(UiStrings.BjT() + column + "`");
            }
            // Then the new role's values are copied into the user's rows with an insert-select
            // over the same column list.
            using (var cmd = new MySqlCommand(UiStrings.BiL() + dbQ + UiStrings.Bjt() + string.Join(UiStrings.jw(), targets) +
                UiStrings.BjU() + string.Join(UiStrings.jw(), sources) + UiStrings.BJR() + dbQ + UiStrings.Bju() + dbQ + UiStrings.BjV(), conn))
            {
                cmd.Parameters.AddWithValue(UiStrings.BjS(), userId);
                cmd.Parameters.AddWithValue(UiStrings.Bjv(), roleId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Copies a central user into every database granted to them and reports one
        /// line per database.
        /// </summary>
        public static List<string> SyncUserToGrantedDatabases(string userName, string defaultRoleName,
            bool applyRoleToExistingUsers = false, bool syncCostCenter = false)
        {
            var results = new List<string>();
            userName = (userName ?? string.Empty).Trim();
            if (userName.Length == 0) return results;

            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            // An unbound directory gives a single message line instead of an exception.
            if (connStr == null)
            {
                results.Add(UiStrings.BjW());
                return results;
            }

            string hash = null;
            string fullName = null;
            int active = 1;
            int isAdmin = 0;
            Nullable<int> costCenter = null;
            var dbs = new List<string>();
            // The current business database is read once, as the source for copying named roles
            // into other databases.
            string currentDb = CurrentBusinessDatabaseName();
            // Opening the connection, reading the user and listing grants have no catch, so
            // failures in this part propagate; only per-database work below is caught.
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                bool hasDefaultCostCenter = ColumnExists(conn, CurrentDirectoryDbName, "users", "default_cost_center_id");
                using (var cmd = new MySqlCommand(
                    UiStrings.Bic() + (hasDefaultCostCenter ? UiStrings.BiD() : string.Empty) + UiStrings.Bid(), conn))
                {
                    cmd.Parameters.AddWithValue("@u", userName);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        if (!rdr.Read())
                        {
                            results.Add(UiStrings.Bjw());
                            return results;
                        }
                        hash = rdr.IsDBNull(0) ? null : rdr.GetString(0);
                        fullName = rdr.GetString(1);
                        active = rdr.GetInt32(2);
                        isAdmin = rdr.GetInt32(3);
                        if (hasDefaultCostCenter && !rdr.IsDBNull(4))
                        {
                            int centralCc = rdr.GetInt32(4);
                            if (centralCc > 0) costCenter = centralCc;
                        }
                    }
                }

                using (var cmd = new MySqlCommand(
                    "SELECT `database_name` FROM `grants` WHERE `user_name`=@u AND `database_name`<>''", conn))
                {
                    cmd.Parameters.AddWithValue("@u", userName);
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read()) dbs.Add(rdr.GetString(0));
                }

                // An admin with no explicit grants falls back to every database listed by the
                // UiStrings registry query used during reconciliation.
                if (dbs.Count == 0 && isAdmin == 1)
                {
                    using (var cmd = new MySqlCommand(UiStrings.BJC(), conn))
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read()) dbs.Add(rdr.GetString(0));
                }

                // The hash check comes after the grant lookup, and both failure cases end with a
                // single message line.
                if (string.IsNullOrWhiteSpace(hash))
                {
                    results.Add(UiStrings.BjX());
                    return results;
                }
                if (dbs.Count == 0)
                {
                    results.Add(UiStrings.Bjx());
                    return results;
                }

                foreach (string db in dbs)
                {
                    try
                    {
                        string dbQ = "`" + db.Replace("`", UiStrings.EmptyValueText()) + "`";
                        bool dbHasCostCenter = ColumnExists(conn, db, "users", "default_cost_center_id");
                        Nullable<int> localCostCenter = ResolveBusinessCostCenter(conn, db, dbQ, costCenter);
                        // Example: a mapped value is written; with syncCostCenter true and no
                        // central cost center, NULL is written to clear it; a central id with no
                        // mapping leaves the column untouched.
                        bool writeCostCenter = dbHasCostCenter && (localCostCenter.HasValue || syncCostCenter && !costCenter.HasValue);
                        object roleId = null;
                        // An admin without a role name gets the database's admin role; a named
                        // role is copied from the current database when missing; otherwise no role
                        // is set.
                        if (isAdmin == 1 && string.IsNullOrWhiteSpace(defaultRoleName))
                            roleId = Scalar(conn, UiStrings.Bii() + dbQ + UiStrings.Bij());
                        else if (!string.IsNullOrWhiteSpace(defaultRoleName))
                            roleId = CopyRoleFromSourceDatabase(conn, currentDb, db, defaultRoleName.Trim());

                        int userId = 0;
                        int currentRoleId = 0;
                        // userId 0 after this read means the user has no row in this database yet.
                        using (var cmd = new MySqlCommand(UiStrings.BjY() + dbQ + UiStrings.Bie(), conn))
                        {
                            cmd.Parameters.AddWithValue("@u", userName);
                            using (var rdr = cmd.ExecuteReader())
                            {
                                if (rdr.Read())
                                {
                                    userId = rdr.GetInt32(0);
                                    currentRoleId = rdr.GetInt32(1);
                                }
                            }
                        }

                        bool hasRole = roleId != null && roleId != DBNull.Value;
                        if (userId > 0)
                        {
                            // The user with id 1 never has its role changed. Example: current role
                            // 0 gets the new role; current role 3 with new role 5 changes only
                            // when applyRoleToExistingUsers is true.
                            bool changeRole = hasRole && userId != 1
                                && (currentRoleId <= 0 || applyRoleToExistingUsers && Convert.ToInt32(roleId) != currentRoleId);
                            using (var cmd = new MySqlCommand(UiStrings.BiF() + dbQ + UiStrings.Bjy() +
                                (changeRole ? UiStrings.BjZ() : string.Empty) +
                                (writeCostCenter ? UiStrings.BiG() : string.Empty) + UiStrings.Bjz(), conn))
                            {
                                cmd.Parameters.AddWithValue("@pw", hash);
                                cmd.Parameters.AddWithValue("@fn", (object)fullName ?? DBNull.Value);
                                cmd.Parameters.AddWithValue("@a", active);
                                if (changeRole) cmd.Parameters.AddWithValue(UiStrings.aZZ(), roleId);
                                if (writeCostCenter)
                                    cmd.Parameters.AddWithValue("@cost", localCostCenter.HasValue ? (object)localCostCenter.Value : DBNull.Value);
                                cmd.Parameters.AddWithValue(UiStrings.BjS(), userId);
                                cmd.ExecuteNonQuery();
                            }
                            // Permissions follow the role change, after the user row has been
                            // updated.
                            if (changeRole)
                                ApplyRolePermissionsToUser(conn, db, dbQ, userId, currentRoleId, Convert.ToInt32(roleId));
                            results.Add(db + UiStrings.BKA() + (changeRole && !string.IsNullOrWhiteSpace(defaultRoleName)
                                ? UiStrings.BKB() + defaultRoleName + UiStrings.BKb()
                                : UiStrings.BKa()));
                        }
                        else
                        {
                            // A new row gets the resolved role or NULL, plus the cost-center
                            // column when the table has it.
                            using (var cmd = new MySqlCommand(UiStrings.BiL() + dbQ + UiStrings.Bil() +
                                (dbHasCostCenter ? UiStrings.BiD() : string.Empty) + UiStrings.BKC() +
                                (dbHasCostCenter ? UiStrings.Bim() : string.Empty) + UiStrings.mc(), conn))
                            {
                                cmd.Parameters.AddWithValue("@u", userName);
                                cmd.Parameters.AddWithValue("@pw", hash);
                                cmd.Parameters.AddWithValue("@fn", (object)fullName ?? DBNull.Value);
                                cmd.Parameters.AddWithValue("@a", active);
                                cmd.Parameters.AddWithValue(UiStrings.aZZ(), hasRole ? roleId : DBNull.Value);
                                if (dbHasCostCenter)
                                    cmd.Parameters.AddWithValue("@cost", localCostCenter.HasValue ? (object)localCostCenter.Value : DBNull.Value);
                                cmd.ExecuteNonQuery();
                            }
                            results.Add(db + UiStrings.BKc() + (hasRole
                                ? UiStrings.BKd() + (string.IsNullOrWhiteSpace(defaultRoleName) ? UiStrings.aMc() : defaultRoleName) + UiStrings.BKb()
                                : UiStrings.BKD()));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing database is logged and reported as its own line, and the loop
                        // continues with the next database.
                        DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, UiStrings.BKE(),
                            null, MasterDbName, "userName=" + userName + ", dbName=" + db + UiStrings.Th(),
                            null, null, null, DaqiqErrorSeverity.Error);
                        results.Add(db + UiStrings.BKe() + DaqiqErrorHandling.ToUserFriendlyMessage(ex, UiStrings.BKF(),
                            DaqiqErrorCategory.Database).TrimEnd('.') + UiStrings.EU());
                    }
                }
            }
            return results;
        }

        /// <summary>Role names defined in the current business database.</summary>
        public static List<string> GetCurrentDbRoleNames()
        {
            var list = new List<string>();
            try
            {
                // Reads through DatabaseAccess, the business connection, not the directory.
                // Failures are logged, and the rows read so far are returned.
                using (var db = new DatabaseAccess())
                {
                    foreach (DataRow row in db.GetData(UiStrings.BKf(), null).Rows)
                        list.Add(Convert.ToString(row[UiStrings.tu()]));
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, UiStrings.BKG(),
                    null, MasterDbName, UiStrings.BKg(), null, null, null, DaqiqErrorSeverity.Error);
            }
            return list;
        }

        /// <summary>Login sessions, optionally only today's.</summary>
        public static System.Data.DataTable GetSessionsTable(bool todayOnly)
        {
            var dt = new System.Data.DataTable();
            // Tries a lazy bind first; todayOnly is passed as 1 or 0. Errors after the binding
            // check propagate.
            if (!IsAvailable) TryEnsureMasterLazy();
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return dt;
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(UiStrings.BKH(), conn))
                {
                    cmd.Parameters.AddWithValue(UiStrings.BKh(), todayOnly ? 1 : 0);
                    using (var da = new MySqlDataAdapter(cmd)) { da.Fill(dt); }
                }
            }
            return dt;
        }

        public static int GetTodaySessionsCount()
        {
            if (!IsAvailable) TryEnsureMasterLazy();
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return 0;
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    // NULL, an unbound directory or any failure gives 0.
                    object v = Scalar(conn, UiStrings.BKI());
                    return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
                }
            }
            catch { return 0; }
        }

        /// <summary>Closes sessions that stopped sending heartbeats; returns how many.</summary>
        public static int CloseStaleSessions()
        {
            if (!IsAvailable) TryEnsureMasterLazy();
            string connStr;
            lock (SyncRoot) { connStr = _available ? _masterConnStr : null; }
            if (connStr == null) return 0;
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                // Returns the affected-row count of a UiStrings statement; connection and query
                // errors propagate.
                using (var cmd = new MySqlCommand(UiStrings.BKi(), conn))
                    return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs a statement with no parameters; callers build the SQL from UiStrings fragments and
        /// quoted identifiers.
        /// </summary>
        private static void Exec(MySqlConnection conn, string sql)
        {
            using (var cmd = new MySqlCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// While the directory holds no grants yet, imports the signing-in user from
        /// the current business database and grants them that database.
        /// </summary>
        private static bool TryBootstrapFirstGrant(MySqlConnection conn, string userName, string dbName)
        {
            try
            {
                // The bootstrap applies only when the UiStrings count is exactly 0; NULL or any
                // other value gives false.
                object grantCount = Scalar(conn, UiStrings.BKJ());
                if (grantCount == null || grantCount == DBNull.Value) return false;
                if (Convert.ToInt64(grantCount) != 0) return false;

                string businessConnStr = null;
                // Only configuration errors from reading DbPath are absorbed here; other failures
                // reach the outer catch.
                try { businessConnStr = global::App.AppSettingsStore.Default.DbPath; }
                catch (ConfigurationErrorsException) { return false; }
                if (string.IsNullOrWhiteSpace(businessConnStr)) return false;

                string hash = null;
                string fullName = null;
                // The user is read from the database in DbPath, which can differ from dbName. A
                // NULL hash stays null, and a NULL full name becomes the user name.
                using (var businessConn = new MySqlConnection(businessConnStr))
                {
                    businessConn.Open();
                    using (var cmd = new MySqlCommand(UiStrings.BKj(), businessConn))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@u", userName));
                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (!rdr.Read()) return false;
                            hash = rdr[UiStrings.BKK()] == DBNull.Value ? null : Convert.ToString(rdr[UiStrings.BKK()]);
                            fullName = rdr[UiStrings.tS()] == DBNull.Value ? userName : Convert.ToString(rdr[UiStrings.tS()]);
                        }
                    }
                }

                // The user row, the registry row and the grant are written one after another
                // without a transaction, so a failure partway leaves the earlier writes.
                using (var cmd = new MySqlCommand(UiStrings.BKk(), conn))
                {
                    cmd.Parameters.Add(new MySqlParameter("@u", userName));
                    cmd.Parameters.Add(new MySqlParameter(UiStrings.aZy(), (object)hash ?? DBNull.Value));
                    cmd.Parameters.Add(new MySqlParameter("@fn", (object)fullName ?? DBNull.Value));
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = new MySqlCommand(UiStrings.BKL(), conn))
                {
                    cmd.Parameters.Add(new MySqlParameter("@db", dbName));
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = new MySqlCommand(
                    "REPLACE INTO `grants` (`user_name`, `database_name`, `rights`) VALUES (@u,@db,0)", conn))
                {
                    cmd.Parameters.Add(new MySqlParameter("@u", userName));
                    cmd.Parameters.Add(new MySqlParameter("@db", dbName));
                    cmd.ExecuteNonQuery();
                }
                // Failure to write the audit record is ignored and does not change the result.
                try
                {
                    new SystemRecord().Insert(UiStrings.BKl(), UiStrings.Tg() + userName + UiStrings.BKM() + dbName + UiStrings.BKm(),
                        SystemRecord.RecordLevel.Warning, UiStrings.BKN(), "users", userName, null, null, null, null, null);
                }
                catch (Exception) { }
                // True makes CheckUserDatabaseAccess answer Allowed for this sign-in.
                return true;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security, UiStrings.BKN(),
                    null, MasterDbName, UiStrings.BKn(), null, null, null, DaqiqErrorSeverity.Error);
                return false;
            }
        }

        /// <summary>
        /// ExecuteScalar returns null when no row is returned and DBNull for a NULL value, which is
        /// why callers test both.
        /// </summary>
        private static object Scalar(MySqlConnection conn, string sql, params MySqlParameter[] pars)
        {
            using (var cmd = new MySqlCommand(sql, conn))
            {
                if (pars != null) cmd.Parameters.AddRange(pars);
                return cmd.ExecuteScalar();
            }
        }
    }
}
