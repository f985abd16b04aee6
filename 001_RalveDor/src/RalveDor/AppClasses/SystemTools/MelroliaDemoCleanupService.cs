global using DaqiqDemoCleanupService = RalveDor.AppClasses.SystemTools.MelroliaDemoCleanupService;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using App;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using MessageTexts = Messages.MessageTexts;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppClasses.SystemTools
{
    public static class MelroliaDemoCleanupService
    {
        internal const string CreatedAction = "DEMO_ENTITY_CREATED";
        /// <summary>
        /// Maps each table this class can snapshot to the column text spliced into its header
        /// query. It doubles as the allow-list: CreateSnapshot rejects any other table, and
        /// CollectCleanupCandidates skips audit rows naming one. Clean sends every entry other than
        /// lC, BbI, bBp and aEa to its final account-deletion branch.
        /// </summary>
        private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
{
    { UiStrings.lC(), UiStrings.bot() },
    { UiStrings.BAc(), UiStrings.ey() },
    { UiStrings.BbI(), UiStrings.mG() },
    { UiStrings.bBp(), UiStrings.cbx() },
    { UiStrings.aEa(), UiStrings.aEb() }
};
        /// <summary>
        /// Single lock for all mutable static state here: the failed-attempt list, the lockout
        /// deadline, the consumed ticket set and the external log append.
        /// </summary>
        private static readonly object SecurityGateSync = new object();
        /// <summary>
        /// Generated once per process. A ticket signed by one process fails signature checks in
        /// another process or after a restart, so tickets never outlive the process that issued
        /// them.
        /// </summary>
        private static readonly byte[] TicketSigningSecret = BCreateRandomKey();
        /// <summary>
        /// Case-insensitive set of ticket IDs that passed validation. It only grows during the
        /// process lifetime and is the single-use check for live reset tickets.
        /// </summary>
        private static readonly HashSet<string> ConsumedTicketIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Failure times across all admin user IDs together, not per user. The lockout is therefore
        /// global: failures against different accounts add to the same count.
        /// </summary>
        private static readonly List<DateTime> FailedAdminReauthTimestampsUtc = new List<DateTime>();
        /// <summary>
        /// DateTime.MinValue means "not locked"; any current time is later than it.
        /// </summary>
        private static DateTime _adminReauthLockedUntilUtc = DateTime.MinValue;
        public const int MaxFailedAdminReauthAttempts = 5;
        public static readonly TimeSpan AdminReauthWindow = TimeSpan.FromMinutes(15);
        public static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Produces a 32-byte key from the platform cryptographic random generator, used as the
        /// HMAC-SHA256 key for ticket signatures.
        /// </summary>
        private static byte[] BCreateRandomKey()
        {
            byte[] key = new byte[32];
            using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
            }
            return key;
        }

        // ── Gate helpers — staff-level brute-force protection ─────────────────
        /// <summary>Test-only — clears the in-memory admin re-authentication gate state.</summary>
        public static void ResetAdminReauthLockoutForTesting()
        {
            // Clears both the failure history and the deadline, so the next attempt starts with a
            // zero count and no lockout.
            lock (SecurityGateSync)
            {
                FailedAdminReauthTimestampsUtc.Clear();
                _adminReauthLockedUntilUtc = DateTime.MinValue;
            }
        }

        // ── 4-gate mechanism for destructive operations ──────────────────────────────────
        public static void EnsureMaintenanceAccess()
        {
            // Both conditions are required: an administrator without an unlocked developer
            // session, or an unlocked session for a non-administrator, is refused with a
            // user-facing error.
            if (!Permission.PermissionService.IsCurrentUserAdministrator || !MelroliaDeveloperGate.IsSessionUnlocked)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new UnauthorizedAccessException(UiStrings.kKT()));
            }
        }

        /// <summary>
        /// The default path allows initialization only while the first-run status says setup is not
        /// completed. Passing true skips that first-run check but adds the stricter Gate 1 checks
        /// (RoleID 1 and delete permission) on top of EnsureMaintenanceAccess.
        /// </summary>
        public static void EnsureInitializationAvailable(bool allowLiveEmergencyReset = false)
        {
            EnsureMaintenanceAccess();
            if (allowLiveEmergencyReset)
            {
                // Even for an explicit live reset, explicit checks apply (already done in Maintenance)
                VerifyGate1DeveloperAndPermissions();
                return;
            }
            // A null reason means initialization may proceed; any non-null string becomes the
            // message of the thrown exception.
            string blockingReason = GetFirstRunBlockReason();
            if (blockingReason != null)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(blockingReason));
        }

        // ── 4-Gate Security Mechanism ──────────────────────────────────────────────────

        /// <summary>Gate 1: Developer authentication.</summary>
        public static void VerifyGate1DeveloperAndPermissions(string connectionString = null)
        {
            // The session check comes first, so a locked developer session is reported before any
            // user or permission problem.
            if (!MelroliaDeveloperGate.IsSessionUnlocked)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new UnauthorizedAccessException(
                    UiStrings.kKt()));
            }

            User u = Auth.CurrentUser;
            // The user must be signed in, have RoleID exactly 1 and also be reported as
            // administrator; failing any one of the three gives the same denial.
            if (u == null || u.RoleID != 1 || !Permission.PermissionService.IsCurrentUserAdministrator)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new UnauthorizedAccessException(
                    UiStrings.kKU()));
            }

            // The permission record is looked up by the UiStrings.aiq key. A missing record is
            // treated like one without CanDelete.
            Permission.PermissionRecord p = Permission.PermissionService.For(UiStrings.aiq());
            if (p == null || !p.CanDelete)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new UnauthorizedAccessException(
                    UiStrings.kKu()));
            }
        }

        /// <summary>Gate 2: Administrator Re-authentication.</summary>
        public static void VerifyGate2AdminReauthentication(int adminUserId, string plainPassword,
            string connectionString, out string verifiedAdminUserName)
        {
            // Set to null first so every throwing path leaves the out value null; it is only
            // filled after a successful verification.
            verifiedAdminUserName = null;

            DateTime nowUtc = DateTime.UtcNow;
            // An active lockout rejects the call before the input is inspected or the database is
            // queried. Attempts made during lockout are therefore not recorded and do not extend
            // the lock.
            lock (SecurityGateSync)
            {
                if (nowUtc < _adminReauthLockedUntilUtc)
                {
                    // Remaining time is rounded up to whole seconds with a floor of 1. For
                    // example, 90.2 seconds left is reported as 91, and 0.3 seconds as 1, so the
                    // message never shows 0.
                    var remaining = Math.Max(1, (int)Math.Ceiling((_adminReauthLockedUntilUtc - nowUtc).TotalSeconds));
                    throw MelroliaErrorHandling.MarkUserFacing(new UnauthorizedAccessException(
                        string.Format(UiStrings.kKV(), MaxFailedAdminReauthAttempts, remaining)));
                }
            }

            // A missing user ID or empty password still counts toward the lockout, the same as a
            // wrong password.
            if (adminUserId <= 0 || string.IsNullOrEmpty(plainPassword))
            {
                RecordFailedAdminAttempt(adminUserId, UiStrings.kKv(), connectionString);
                throw MelroliaErrorHandling.MarkUserFacing(new UnauthorizedAccessException(
                    UiStrings.kKW()));
            }

            // Uses AppSettingsStore.Default.DbPath as the connection string whenever none is
            // passed.
            string cs = !string.IsNullOrWhiteSpace(connectionString) ? connectionString : AppSettingsStore.Default.DbPath;
            string userName = null;
            string hashedPassword = null;
            int status = 0;
            bool isActive = false;

            using (var con = new global::MySql.Data.MySqlClient.MySqlConnection(cs))
            {
                con.Open();
                using (var cmd = new global::MySql.Data.MySqlClient.MySqlCommand(
                    UiStrings.kKw(), con))
                {
                    cmd.Parameters.AddWithValue(UiStrings.FEd(), adminUserId);
                    using (var r = cmd.ExecuteReader())
                    {
                        // If no row comes back, isActive stays false and the password is never
                        // checked, so an unknown user ID takes the same failure path as a wrong
                        // password.
                        if (r.Read())
                        {
                            // Columns are read by position: 0 is the user name, 1 the stored hash,
                            // 2 the status and 3 the active flag. A NULL status becomes 0 and a
                            // NULL active flag becomes false, and both are rejected below.
                            userName = r.IsDBNull(0) ? string.Empty : r.GetString(0);
                            hashedPassword = r.IsDBNull(1) ? string.Empty : r.GetString(1);
                            status = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2));
                            isActive = !r.IsDBNull(3) && Convert.ToBoolean(r.GetValue(3));
                        }
                    }
                }
            }

            bool passwordOk = false;
            // BCrypt is consulted only for an active account whose status is exactly 1 and whose
            // stored hash is not blank.
            if (isActive && status == 1 && !string.IsNullOrWhiteSpace(hashedPassword))
            {
                // Verify throws on a malformed stored hash; any such exception is treated as a
                // failed password rather than escaping as an error.
                try
                {
                    passwordOk = BCrypt.Net.BCrypt.Verify(plainPassword, hashedPassword);
                }
                catch
                {
                    passwordOk = false;
                }
            }

            if (!passwordOk)
            {
                RecordFailedAdminAttempt(adminUserId, UiStrings.kKX(), connectionString);
                throw MelroliaErrorHandling.MarkUserFacing(new UnauthorizedAccessException(
                    UiStrings.kKx()));
            }

            // A success wipes the shared failure history. One good login therefore resets the
            // count for every admin ID, not only this one.
            lock (SecurityGateSync)
            {
                FailedAdminReauthTimestampsUtc.Clear();
                _adminReauthLockedUntilUtc = DateTime.MinValue;
            }

            verifiedAdminUserName = userName;
        }

        /// <summary>
        /// Records one failure and may start a lockout, then writes an audit entry on a fresh
        /// connection. Only the in-memory update runs under the lock; the database write happens
        /// after it is released.
        /// </summary>
        private static void RecordFailedAdminAttempt(int adminUserId, string reason, string connectionString)
        {
            DateTime nowUtc = DateTime.UtcNow;
            int failedCount;
            bool justLockedOut = false;

            lock (SecurityGateSync)
            {
                // Sliding window: failures older than AdminReauthWindow (15 minutes) are dropped
                // before the new one is added. With failures at 10:00, 10:05, 10:10 and 10:14, one
                // at 10:16 drops the 10:00 entry and the count is 4, not 5.
                FailedAdminReauthTimestampsUtc.RemoveAll(t => nowUtc - t > AdminReauthWindow);
                FailedAdminReauthTimestampsUtc.Add(nowUtc);
                failedCount = FailedAdminReauthTimestampsUtc.Count;
                // Reaching 5 failures inside the window locks for a full window measured from this
                // failure. A failure at 10:20 that makes the count 5 locks until 10:35.
                if (failedCount >= MaxFailedAdminReauthAttempts)
                {
                    _adminReauthLockedUntilUtc = nowUtc.Add(AdminReauthWindow);
                    justLockedOut = true;
                }
            }

            try
            {
                string cs = !string.IsNullOrWhiteSpace(connectionString) ? connectionString : AppSettingsStore.Default.DbPath;
                using (var con = new global::MySql.Data.MySqlClient.MySqlConnection(cs))
                {
                    con.Open();
                    var audit = new AuditTrailService(con, null);
                    // The audit text combines the current count and the maximum, a lockout marker
                    // when this failure triggered the lock, and the reason string passed in.
                    audit.Log(
                        UiStrings.kKY(),
                        UiStrings.Uj(),
                        adminUserId.ToString(CultureInfo.InvariantCulture),
                        string.Format(UiStrings.kKy(), failedCount, MaxFailedAdminReauthAttempts)
                            + (justLockedOut ? UiStrings.kKZ() : UiStrings.EmptyValueText())
                            + UiStrings.bdF() + reason,
                        adminUserId
                    );
                }
            }
            catch
            {
                /* Audit logging failure must not mask the original denial. */
            }
        }
        /// <summary>
        /// Read-only preview of a live reset. It counts rows in each requested table, adds the
        /// optional account rows and collects date ranges and open-item counts, all without
        /// changing data.
        /// </summary>
        public static LiveDbImpactSummary BuildLiveImpactSummary(string connectionString,
            IEnumerable<string> expandedTables, bool clearNonSystemAccounts,
            LiveDbResetScope scope = LiveDbResetScope.TransactionsOnly)
        {
            string cs = !string.IsNullOrWhiteSpace(connectionString) ? connectionString : AppSettingsStore.Default.DbPath;
            var csb = new global::MySql.Data.MySqlClient.MySqlConnectionStringBuilder(cs);
            var summary = new LiveDbImpactSummary
            {
                DatabaseName = csb.Database ?? string.Empty,
                Scope = scope
            };

            // Blank names and names containing anything other than letters, digits or underscore
            // are dropped. Duplicates that differ only in case collapse to one, so
            // TotalTablesSelected counts the cleaned list.
            var tables = (expandedTables ?? Enumerable.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t) && t.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            summary.TotalTablesSelected = tables.Count;

            using (var con = new global::MySql.Data.MySqlClient.MySqlConnection(cs))
            {
                con.Open();
                // When the connection string names no database, the name the open connection
                // reports is used instead.
                if (string.IsNullOrWhiteSpace(summary.DatabaseName))
                {
                    summary.DatabaseName = con.Database;
                }

                // Check which tables exist first to avoid query exceptions on missing tables
                var existingTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Existing table names are loaded first so that requested tables missing from the
                // database are skipped instead of making the count queries fail.
                using (var tablesCmd = new global::MySql.Data.MySqlClient.MySqlCommand(UiStrings.kKz(), con))
                using (var tablesReader = tablesCmd.ExecuteReader())
                {
                    while (tablesReader.Read())
                    {
                        if (!tablesReader.IsDBNull(0))
                        {
                            existingTables.Add(tablesReader.GetString(0));
                        }
                    }
                }

                foreach (var table in tables)
                {
                    if (existingTables.Contains(table))
                    {
                        // The table name is concatenated into the SQL text, which is why the list
                        // was restricted to letters, digits and underscores above.
                        using (var cmd = new global::MySql.Data.MySqlClient.MySqlCommand(UiStrings.CZB() + table + UiStrings.bnf(), con))
                        {
                            // Each count is stored per table and added to TotalRowsToDelete;
                            // NonEmptyTablesCount counts only tables whose count is above zero.
                            long count = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
                            summary.TableRowCounts[table] = count;
                            summary.TotalRowsToDelete += count;
                            if (count > 0) summary.NonEmptyTablesCount++;
                        }
                    }
                }

                // These specific counts are copied only when their table was both requested and
                // present. Otherwise the summary fields keep their defaults.
                if (summary.TableRowCounts.TryGetValue(UiStrings.BbI(), out long invCount)) summary.InvoicesCount = invCount;
                if (summary.TableRowCounts.TryGetValue(UiStrings.aEa(), out long regCount)) summary.RegsHeadCount = regCount;
                if (summary.TableRowCounts.TryGetValue(UiStrings.bBp(), out long shCount)) summary.SanadHeadCount = shCount;
                if (summary.TableRowCounts.TryGetValue(UiStrings.bkj(), out long itCount)) summary.ItemTransactionsCount = itCount;
                if (summary.TableRowCounts.TryGetValue(UiStrings.BBI(), out long clCount)) summary.CostLayersCount = clCount;

                // Account rows are counted only when the flag is set and the BAc table exists. The
                // result is added to TotalRowsToDelete alongside the table counts.
                if (clearNonSystemAccounts && existingTables.Contains(UiStrings.BAc()))
                {
                    using (var cmd = new global::MySql.Data.MySqlClient.MySqlCommand(UiStrings.kkA(), con))
                    {
                        summary.NonSystemAccountsToDelete = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
                        summary.TotalRowsToDelete += summary.NonSystemAccountsToDelete;
                    }
                }

                // Dates
                DateTime? minDate = null;
                DateTime? maxDate = null;

                // Reads column 0 as a candidate earliest date and column 1 as a candidate latest
                // date, widening the captured minDate and maxDate. Across two queries returning
                // 2021-03-01..2022-01-10 and 2020-11-05..2021-12-31, the result is
                // 2020-11-05..2022-01-10. NULL or unparseable values are ignored, and an empty
                // result set changes nothing.
                void GetMinMaxDatesSafe(string sql)
                {
                    using (var dateCmd = new global::MySql.Data.MySqlClient.MySqlCommand(sql, con))
                    using (var dateReader = dateCmd.ExecuteReader())
                    {
                        if (!dateReader.Read()) return;

                        if (!dateReader.IsDBNull(0) &&
                            DateTime.TryParse(Convert.ToString(dateReader.GetValue(0), CultureInfo.InvariantCulture), out DateTime first))
                        {
                            if (!minDate.HasValue || first < minDate.Value) minDate = first;
                        }

                        if (!dateReader.IsDBNull(1) &&
                            DateTime.TryParse(Convert.ToString(dateReader.GetValue(1), CultureInfo.InvariantCulture), out DateTime last))
                        {
                            if (!maxDate.HasValue || last > maxDate.Value) maxDate = last;
                        }
                    }
                }

                if (existingTables.Contains(UiStrings.BbI()))
                {
                    GetMinMaxDatesSafe(UiStrings.kka());
                }
                if (existingTables.Contains(UiStrings.aEa()))
                {
                    GetMinMaxDatesSafe(UiStrings.kkB());
                }
                // Both stay null when neither date query ran or every value was NULL or
                // unparseable.
                summary.EarliestOperationDate = minDate;
                summary.LatestOperationDate = maxDate;

                if (existingTables.Contains(UiStrings.cFa()))
                {
                    using (var cmd = new global::MySql.Data.MySqlClient.MySqlCommand(UiStrings.kkb(), con))
                    {
                        summary.OpenPosShiftsCount = Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
                    }
                }

                if (existingTables.Contains(UiStrings.aEa()))
                {
                    using (var cmd = new global::MySql.Data.MySqlClient.MySqlCommand(UiStrings.kkC(), con))
                    {
                        summary.UnpostedRegsCount = Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
                    }
                }
            }

            return summary;
        }

        /// <summary>
        /// Builds a short text that changes when the database's identity or key row data changes.
        /// The inputs are the lower-cased database name, the value read into userCount, the count
        /// and maximum read into invCount and maxInvoiceId, and the maximum read into maxNoteId.
        /// The ticket stores it at issue time, and validation recomputes it, so any change to those
        /// values in between invalidates the ticket. The optional transaction lets validation run
        /// inside the reset's own transaction.
        /// </summary>
        public static string ComputeDatabaseEpochFingerprint(global::MySql.Data.MySqlClient.MySqlConnection con,
            global::MySql.Data.MySqlClient.MySqlTransaction tx = null)
        {
            if (con == null) throw new ArgumentNullException(nameof(con));

            string dbName = (con.Database ?? string.Empty).Trim().ToLowerInvariant();
            long userCount = 0L;
            long invCount = 0L;
            long maxInvoiceId = 0L;
            long maxNoteId = 0L;

            using (var cmdUsers = new global::MySql.Data.MySqlClient.MySqlCommand(UiStrings.kkc(), con, tx))
            {
                userCount = Convert.ToInt64(cmdUsers.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
            }

            using (var cmdInv = new global::MySql.Data.MySqlClient.MySqlCommand(UiStrings.kkD(), con, tx))
            using (var r = cmdInv.ExecuteReader())
            {
                // With no row, invCount and maxInvoiceId stay 0; NULL columns also read as 0.
                if (r.Read())
                {
                    invCount = r.IsDBNull(0) ? 0L : Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture);
                    maxInvoiceId = r.IsDBNull(1) ? 0L : Convert.ToInt64(r.GetValue(1), CultureInfo.InvariantCulture);
                }
            }

            using (var cmdNote = new global::MySql.Data.MySqlClient.MySqlCommand(UiStrings.kkd(), con, tx))
            {
                maxNoteId = Convert.ToInt64(cmdNote.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
            }

            // Values are joined in a fixed order with the UiStrings.kc separator. For example,
            // database "shop" with values 3, 120, 150 and 42 joins as shop, 3, 120, 150, 42 with
            // that separator between each.
            return string.Join(UiStrings.kc(), dbName, userCount, invCount, maxInvoiceId, maxNoteId);
        }

        /// <summary>
        /// HMAC-SHA256 over the ticket ID, trimmed lower-case database name, fingerprint, numeric
        /// scope, account flag, admin ID, both timestamps and the target tables. Other ticket
        /// members, including Signature itself, are not in the payload. Tables are sorted and
        /// lower-cased first, so their order and case do not change the signature.
        /// </summary>
        private static string CreateLiveResetTicketSignature(LiveDbResetTicket ticket)
        {
            string payload = string.Join(UiStrings.kc(), new[]
            {
                ticket.TicketId ?? string.Empty,
                (ticket.DatabaseName ?? string.Empty).Trim().ToLowerInvariant(),
                ticket.DatabaseFingerprint ?? string.Empty,
                ((int)ticket.Scope).ToString(CultureInfo.InvariantCulture),
                ticket.ClearNonSystemAccounts ? UiStrings.Ro() : UiStrings.RP(),
                ticket.AdminUserId.ToString(CultureInfo.InvariantCulture),
                ticket.IssuedAtUtc.ToString(UiStrings.Htm(), CultureInfo.InvariantCulture),
                ticket.ExpiresAtUtc.ToString(UiStrings.Htm(), CultureInfo.InvariantCulture),
                string.Join(UiStrings.ld(), (ticket.TargetTables ?? Array.Empty<string>())
                    .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                    .Select(t => t.ToLowerInvariant()))
            });

            // Uses the per-process random key, so only this process can produce or check a
            // matching signature.
            using (var hmac = new HMACSHA256(TicketSigningSecret))
            {
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)))
                    .Replace(UiStrings.EmptyMarker(), UiStrings.EmptyValueText());
            }
        }

        /// <summary>
        /// Runs Gate 1 and then Gate 2 before looking at any other input. A wrong password is
        /// therefore counted toward the lockout even when the rest of the request is invalid.
        /// Errors found after Gate 2 do not count as failed attempts.
        /// </summary>
        public static LiveDbResetTicket IssueLiveResetTicket(string connectionString, LiveDbResetScope scope,
            IEnumerable<string> targetTables, bool clearNonSystemAccounts, int adminUserId, string adminPassword,
            string typedConfirmationPhrase, bool ackLivePermanent, bool ackBackupVerified, string reason)
        {
            string cs = !string.IsNullOrWhiteSpace(connectionString) ? connectionString : AppSettingsStore.Default.DbPath;
            VerifyGate1DeveloperAndPermissions(cs);
            VerifyGate2AdminReauthentication(adminUserId, adminPassword, cs, out string verifiedAdminUserName);

            // Same character filter as BuildLiveImpactSummary, plus sorting, so the stored
            // TargetTables list is deterministic.
            var tables = (targetTables ?? Enumerable.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t) && t.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A ticket must cover at least one table or the account clear; a ticket that would
            // delete nothing is refused.
            if (tables.Count == 0 && !clearNonSystemAccounts)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kkE()));
            }
            if (!ackLivePermanent || !ackBackupVerified)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kke()));
            }
            // The trimmed reason must be 10 to 1000 characters long; a 9-character reason after
            // trimming is rejected.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 10 || reason.Trim().Length > 1000)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kkF()));
            }

            string databaseName;
            string fingerprint;
            // Database name and fingerprint are taken from a separate, short-lived connection at
            // issue time. The validating connection must later match both.
            using (var con = new global::MySql.Data.MySqlClient.MySqlConnection(cs))
            {
                con.Open();
                databaseName = con.Database;
                fingerprint = ComputeDatabaseEpochFingerprint(con);
            }

            // The expected phrase is UiStrings.kKH, then the trimmed database name, the field
            // separator and today's local date in the hy format. It depends on local time, so a
            // phrase typed before local midnight no longer matches after it.
            string expectedPhrase = UiStrings.kKH() + (databaseName ?? string.Empty).Trim() + UiStrings.FieldSeparator()
                + DateTime.Now.ToString(UiStrings.hy(), CultureInfo.InvariantCulture);
            // Surrounding whitespace in the typed phrase is ignored, but the comparison is
            // otherwise exact and case-sensitive. The error message includes the expected phrase.
            if (!string.Equals((typedConfirmationPhrase ?? string.Empty).Trim(), expectedPhrase, StringComparison.Ordinal))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kkf() + expectedPhrase));
            }

            // Lifetime is 5 minutes from issue. A ticket issued at 10:00:00 UTC is rejected by
            // validation from just after 10:05:00.
            DateTime issuedAtUtc = DateTime.UtcNow;
            var ticket = new LiveDbResetTicket
            {
                TicketId = Guid.NewGuid().ToString(UiStrings.Pv()),
                DatabaseName = databaseName,
                DatabaseFingerprint = fingerprint,
                Scope = scope,
                TargetTables = tables.AsReadOnly(),
                ClearNonSystemAccounts = clearNonSystemAccounts,
                AdminUserId = adminUserId,
                AdminUserName = verifiedAdminUserName ?? string.Empty,
                Reason = reason.Trim(),
                IssuedAtUtc = issuedAtUtc,
                ExpiresAtUtc = issuedAtUtc.Add(TicketLifetime)
            };
            // Signed only after every field is set; changing any signed field after this point
            // makes validation fail.
            ticket.Signature = CreateLiveResetTicketSignature(ticket);

            // The issue audit entry is written before the ticket is returned. If that write
            // throws, the caller receives no ticket.
            using (var con = new global::MySql.Data.MySqlClient.MySqlConnection(cs))
            {
                con.Open();
                var audit = new AuditTrailService(con, null);
                audit.Log(
                    UiStrings.kkG(),
                    UiStrings.chd(),
                    databaseName,
                    string.Format(UiStrings.kkg(), ticket.TicketId, ticket.AdminUserName, ticket.AdminUserId, scope, tables.Count, ticket.Reason),
                    adminUserId
                );
            }

            return ticket;
        }

        /// <summary>
        /// Checks run in this order: null ticket, Gate 1, the same signed-in user, expiry,
        /// signature, database name, account flag, table subset and fingerprint, and only then
        /// consumption. A ticket that fails any earlier check is not consumed and can still be used
        /// while it remains valid.
        /// </summary>
        public static void ValidateAndConsumeLiveResetTicket(LiveDbResetTicket ticket,
            global::MySql.Data.MySqlClient.MySqlConnection connection,
            global::MySql.Data.MySqlClient.MySqlTransaction transaction,
            IEnumerable<string> tables, bool clearAccounts)
        {
            if (ticket == null)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new UnauthorizedAccessException(UiStrings.kkH()));
            }

            VerifyGate1DeveloperAndPermissions();

            // Only the admin whose ID was re-verified when the ticket was issued may redeem it.
            if (Auth.CurrentUser == null || Auth.CurrentUser.UserID != ticket.AdminUserId)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new UnauthorizedAccessException(UiStrings.kkh()));
            }
            if (DateTime.UtcNow > ticket.ExpiresAtUtc)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kkI()));
            }

            string expectedSignature = CreateLiveResetTicketSignature(ticket);
            if (!string.Equals(ticket.Signature, expectedSignature, StringComparison.Ordinal))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new UnauthorizedAccessException(UiStrings.kki()));
            }
            // The database name comparison ignores case and surrounding whitespace.
            if (!string.Equals((connection.Database ?? string.Empty).Trim(), (ticket.DatabaseName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kkJ()));
            }
            // The account-clear choice must match exactly; a ticket issued without it cannot be
            // used to clear accounts, and the reverse is also refused.
            if (clearAccounts != ticket.ClearNonSystemAccounts)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kkj()));
            }

            // The requested tables may be any subset of the ticket's tables, but not a table
            // outside it. An empty request is accepted only together with the account clear.
            var requested = new HashSet<string>((tables ?? Enumerable.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)), StringComparer.OrdinalIgnoreCase);
            var allowed = new HashSet<string>(ticket.TargetTables ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (!requested.IsSubsetOf(allowed) || (requested.Count == 0 && !clearAccounts))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kkK()));
            }

            // Recomputed through the caller's connection and transaction, so it sees the state the
            // reset is about to change.
            if (!string.Equals(ComputeDatabaseEpochFingerprint(connection, transaction), ticket.DatabaseFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kkk()));
            }

            lock (SecurityGateSync)
            {
                // HashSet.Add returns false for an ID already present, which makes the second
                // redemption of a ticket fail. The ID is recorded here whether or not the caller's
                // transaction later commits.
                if (!ConsumedTicketIds.Add(ticket.TicketId))
                {
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kkL()));
                }
            }
        }

        /// <summary>
        /// Rejects a blank path, a missing file or a file under 1024 bytes. Otherwise it returns
        /// the SHA-256 of the whole file, read as a stream, as hexadecimal text.
        /// </summary>
        public static string VerifySafetyBackupFile(string backupFilePath)
        {
            if (string.IsNullOrWhiteSpace(backupFilePath) || !File.Exists(backupFilePath))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kkl()));
            }

            var info = new FileInfo(backupFilePath);
            if (info.Length < 1024L)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kkM()));
            }

            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(backupFilePath))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace(UiStrings.EmptyMarker(), UiStrings.EmptyValueText());
            }
        }

        /// <summary>
        /// Appends one JSON line per call and returns the log file path. Each line carries the hash
        /// of the previous non-blank line and its own hash. A null ticket or summary is allowed;
        /// the missing fields fall back to placeholders and zeros.
        /// </summary>
        public static string WriteExternalTamperEvidentAuditLog(LiveDbResetTicket ticket, string backupFilePath,
            string backupSha256, IReadOnlyList<string> deletedCounts, LiveDbImpactSummary beforeSummary)
        {
            string folder;
            try
            {
                // When the machine-wide folder cannot be created, the per-user local folder is
                // used. A failure on that second attempt is not caught and propagates to the
                // caller.
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), UiStrings.rX(), UiStrings.kkm());
                Directory.CreateDirectory(folder);
            }
            catch
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UiStrings.rX(), UiStrings.kkm());
                Directory.CreateDirectory(folder);
            }

            string logPath = Path.Combine(folder, UiStrings.kkN());
            // The lock keeps the read-last-line and append steps of two callers in this process
            // from interleaving, which would otherwise break the chain.
            lock (SecurityGateSync)
            {
                // The first line of a new or empty file chains to the fixed starting value
                // UiStrings.kkn.
                string previousHash = UiStrings.kkn();
                if (File.Exists(logPath))
                {
                    // Reads the whole file to find the last non-blank line; the trimmed line is
                    // hashed, so trailing whitespace does not affect the chain.
                    string lastLine = File.ReadLines(logPath).LastOrDefault(line => !string.IsNullOrWhiteSpace(line));
                    if (!string.IsNullOrWhiteSpace(lastLine))
                    {
                        using (SHA256 sha = SHA256.Create())
                        {
                            previousHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(lastLine.Trim())))
                                .Replace(UiStrings.EmptyMarker(), UiStrings.EmptyValueText());
                        }
                    }
                }

                var entry = new Dictionary<string, object>
                {
                    [UiStrings.kkO()] = DateTime.UtcNow.ToString(UiStrings.Htm(), CultureInfo.InvariantCulture),
                    [UiStrings.kko()] = ticket?.TicketId ?? UiStrings.kkP()
                };
                entry[UiStrings.kkp()] = ticket?.DatabaseName ?? beforeSummary?.DatabaseName ?? UiStrings.EmptyValueText();
                entry[UiStrings.JUo()] = ticket?.Scope.ToString() ?? UiStrings.Vg();
                entry[UiStrings.kkQ()] = ticket?.AdminUserId ?? 0;
                entry[UiStrings.kkq()] = ticket?.AdminUserName ?? UiStrings.EmptyValueText();
                entry[UiStrings.kkR()] = MelroliaDeveloperGate.IsSessionUnlocked;
                entry[UiStrings.gGl()] = Environment.MachineName;
                entry[UiStrings.kkr()] = Environment.UserName;
                entry[UiStrings.EXW()] = ticket?.Reason ?? UiStrings.EmptyValueText();
                entry[UiStrings.gcQ()] = backupFilePath ?? UiStrings.EmptyValueText();
                entry[UiStrings.kkS()] = backupSha256 ?? UiStrings.EmptyValueText();
                entry[UiStrings.kks()] = beforeSummary?.TotalRowsToDelete ?? 0L;
                entry[UiStrings.kkT()] = deletedCounts ?? Array.Empty<string>();
                entry[UiStrings.kkt()] = previousHash;

                // The entry hash covers the JSON of every field except the hash itself; the field
                // is then added and the entry serialized again to form the stored line.
                var serializer = new JavaScriptSerializer();
                string unsignedJson = serializer.Serialize(entry);
                string entryHash;
                using (SHA256 sha = SHA256.Create())
                {
                    entryHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(unsignedJson)))
                        .Replace(UiStrings.EmptyMarker(), UiStrings.EmptyValueText());
                }
                entry[UiStrings.kkU()] = entryHash;

                string line = serializer.Serialize(entry);
                File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8);
                return logPath;
            }
        }

        /// <summary>
        /// Returns null when initialization is allowed, otherwise a message. The checks run in a
        /// fixed order: administrator, developer session (if required), then the first-run status
        /// unless the live-reset bypass is set.
        /// </summary>
        public static string GetInitializationBlockReason(bool requireDeveloperSession = true, bool allowLiveEmergencyReset = false)
        {
            if (!Permission.PermissionService.IsCurrentUserAdministrator)
            {
                return UiStrings.kku();
            }
            if (requireDeveloperSession && !MelroliaDeveloperGate.IsSessionUnlocked)
            {
                return UiStrings.kkV();
            }
            if (allowLiveEmergencyReset)
            {
                return null;
            }
            return GetFirstRunBlockReason();
        }

        /// <summary>
        /// Null means the first-run setup has not completed, so initialization is still allowed.
        /// After completion it returns the status's own blocking reason, or the generic kkv message
        /// when that is blank.
        /// </summary>
        private static string GetFirstRunBlockReason()
        {
            MelroliaFirstRunStatus status = MelroliaFirstRunService.GetStatus();
            if (!status.Completed)
            {
                return null;
            }
            if (!string.IsNullOrWhiteSpace(status.BlockingReason))
            {
                return status.BlockingReason;
            }
            return UiStrings.kkv();
        }

        /// <summary>
        /// With a live ticket, the ticket validation replaces the emptiness checks entirely.
        /// Without one, every listed table, and the accounts when requested, must pass the
        /// emptiness queries or the call throws. In the non-ticket path, tables must not be null.
        /// </summary>
        public static void EnsureInitializationDoesNotEraseBusinessData(global::MySql.Data.MySqlClient.MySqlConnection connection,
            global::MySql.Data.MySqlClient.MySqlTransaction transaction, IEnumerable<string> tables, bool clearAccounts,
            Func<string, string> displayName = null, LiveDbResetTicket liveTicket = null)
        {
            if (liveTicket != null)
            {
                ValidateAndConsumeLiveResetTicket(liveTicket, connection, transaction, tables, clearAccounts);
                return;
            }

            foreach (var table in tables.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Checked per table before it is concatenated into the query. This error is not
                // marked user-facing, unlike the "data present" errors below.
                if (string.IsNullOrWhiteSpace(table) || table.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_'))
                {
                    throw new InvalidOperationException(UiStrings.kkW());
                }

                using (var cmd = new global::MySql.Data.MySqlClient.MySqlCommand(UiStrings.kkw() + table + UiStrings.kkX(), connection, transaction))
                {
                    // Any non-null scalar result is treated as business data present in that
                    // table, and the optional displayName delegate formats the table name in the
                    // message.
                    if (cmd.ExecuteScalar() != null)
                    {
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                            UiStrings.kkx() + (displayName != null ? displayName(table) : table) + UiStrings.kkY()));
                    }
                }
            }

            if (clearAccounts)
            {
                using (var cmd = new global::MySql.Data.MySqlClient.MySqlCommand(UiStrings.kky(), connection, transaction))
                {
                    if (cmd.ExecuteScalar() != null)
                    {
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kkZ()));
                    }
                }
            }
        }

        /// <summary>
        /// Records a newly created record's fingerprint for later cleanup. It must run inside an
        /// ambient transaction and the record's header query must return exactly one row. The
        /// logged details hold the batch label and snapshot hash, in the AuditBatchRecord shape
        /// that CollectCleanupCandidates later deserializes.
        /// </summary>
        internal static void AuditTableSnapshot(DatabaseAccess db, string table, int id, string batch)
        {
            if (db.CurrentAmbientTransaction == null)
            {
                throw new InvalidOperationException(UiStrings.kkz());
            }

            TableSnapshot snapshot = CreateSnapshot(db, table, id, false);
            if (snapshot.Header.Rows.Count != 1)
            {
                throw new InvalidOperationException(UiStrings.kLA());
            }

            var audit = new AuditTrailService(db);
            string details = new JavaScriptSerializer().Serialize(new AuditBatchRecord { Batch = batch, Hash = snapshot.Hash });
            audit.Log(UiStrings.kLa(), table, id.ToString(CultureInfo.InvariantCulture), details, 0);
        }

        private static DataTable LoadTable(DatabaseAccess db, string sql, int id)
        {
            var table = new DataTable();
            // Each query receives the record ID through the single UiStrings.NL parameter.
            db.GetData(sql, new[] { new global::MySql.Data.MySqlClient.MySqlParameter(UiStrings.NL(), id) }, table);
            return table;
        }

        /// <summary>
        /// Loads the header row and the dependent row sets for one record and hashes them all into
        /// one value. Only the header is kept in the result, but any change to the dependent rows
        /// still changes the hash.
        /// </summary>
        private static TableSnapshot CreateSnapshot(DatabaseAccess db, string table, int id, bool locked)
        {
            if (!Keys.ContainsKey(table))
            {
                throw new InvalidOperationException(UiStrings.kLB());
            }

            // When locked is true, the bAa suffix is appended to the header query and to every
            // dependent query alike; Clean uses this inside its transaction.
            string lockSuffix = locked ? UiStrings.bAa() : UiStrings.EmptyValueText();
            DataTable header = LoadTable(db, UiStrings.cEz() + table + UiStrings.cCs() + Keys[table] + UiStrings.kLb() + lockSuffix, id);
            Func<string, DataTable> load = sql => LoadTable(db, sql + (locked ? UiStrings.bAa() : UiStrings.EmptyValueText()), id);

            var parts = new List<DataTable> { header };
            if (table == UiStrings.lC())
            {
                parts.Add(load(UiStrings.kLC()));
                parts.Add(load(UiStrings.kLc()));
                parts.Add(load(UiStrings.kLD()));
            }
            if (table == UiStrings.BbI())
            {
                parts.Add(load(UiStrings.kLd()));
                parts.Add(load(UiStrings.kLE()));
                parts.Add(load(UiStrings.kLe()));
                parts.Add(load(UiStrings.kLF()));
            }
            if (table == UiStrings.bBp())
            {
                parts.Add(load(UiStrings.kLf()));
            }
            if (table == UiStrings.aEa())
            {
                parts.Add(load(UiStrings.kLG()));
            }
            // The BbI and bBp tables each get three more dependent queries, built from the table,
            // its key column and a per-table reference column.
            if (table == UiStrings.BbI() || table == UiStrings.bBp())
            {
                string headTable = table == UiStrings.BbI() ? UiStrings.BbI() : UiStrings.bBp();
                string keyColumn = Keys[table];
                string refColumn = table == UiStrings.BbI() ? UiStrings.mg() : UiStrings.cdo();
                parts.Add(load(UiStrings.kLg() + headTable + UiStrings.gSb() + keyColumn + UiStrings.kLH() + refColumn + UiStrings.kLh()));
                parts.Add(load(UiStrings.kLI() + headTable + UiStrings.gSb() + keyColumn + UiStrings.kLH() + refColumn + UiStrings.kLi()));
                parts.Add(load(UiStrings.kLJ() + headTable + UiStrings.gSb() + keyColumn + UiStrings.kLH() + refColumn + UiStrings.kLj()));
            }

            // Every name and value is written as length, colon, text, so concatenations cannot
            // collide. The values "ab","c" give 2:ab1:c while "a","bc" give 1:a2:bc. Each part
            // also starts with its row and column counts.
            var canonical = new StringBuilder();
            foreach (DataTable part in parts)
            {
                canonical.Append(UiStrings.kLK()).Append(part.Rows.Count).Append(UiStrings.ColonSuffix())
                    .Append(part.Columns.Count).Append(UiStrings.ColonSuffix());
                foreach (DataColumn column in part.Columns)
                {
                    canonical.Append(column.ColumnName.Length).Append(':').Append(column.ColumnName);
                }
                foreach (DataRow row in part.Rows)
                {
                    foreach (object value in row.ItemArray)
                    {
                        string text;
                        // DBNull gets a fixed marker, byte arrays become Base64 and dates use the
                        // invariant Htm format, so the text is the same regardless of the
                        // machine's culture.
                        if (value == DBNull.Value)
                            text = UiStrings.kLk();
                        else if (value is byte[] bytes)
                            text = Convert.ToBase64String(bytes);
                        else if (value is DateTime date)
                            text = date.ToString(UiStrings.Htm(), CultureInfo.InvariantCulture);
                        else
                            text = Convert.ToString(value, CultureInfo.InvariantCulture);
                        canonical.Append(text.Length).Append(':').Append(text);
                    }
                }
            }

            using (SHA256 sha = SHA256.Create())
            {
                return new TableSnapshot
                {
                    Table = table,
                    ID = id,
                    Header = header,
                    Hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical.ToString())))
                        .Replace(UiStrings.EmptyMarker(), UiStrings.EmptyValueText())
                };
            }
        }

        /// <summary>
        /// Turns audit rows into deletable snapshots. A record is silently skipped when its table
        /// is unsupported, its ID is not a positive integer, it repeats an earlier table and ID
        /// pair, or the record no longer exists. It is counted as preserved, with a note, when its
        /// hash differs from the audited one. For the aEa table it is also preserved when its bEl
        /// header column is not nz.
        /// </summary>
        private static List<TableSnapshot> CollectCleanupCandidates(DatabaseAccess db, bool locked, DemoCleanupResult result)
        {
            var auditRows = new DataTable();
            db.GetData(UiStrings.kLL(), null, auditRows);

            var candidates = new List<TableSnapshot>();
            var seen = new HashSet<string>();
            foreach (DataRow row in auditRows.Rows)
            {
                string table = Convert.ToString(row[UiStrings.aWH()]);
                // The key is table plus ID, so only the first audit row per record is considered,
                // in the order the audit query returns them.
                if (!Keys.ContainsKey(table)
                    || !int.TryParse(Convert.ToString(row[UiStrings.aWh()]), out int id)
                    || id <= 0
                    || !seen.Add(table + UiStrings.ColonSuffix() + id.ToString()))
                {
                    continue;
                }

                AuditBatchRecord record = new JavaScriptSerializer().Deserialize<AuditBatchRecord>(Convert.ToString(row[UiStrings.Nv()]));
                TableSnapshot snapshot = CreateSnapshot(db, table, id, locked);
                if (snapshot.Header.Rows.Count == 0)
                {
                    continue;
                }

                // A missing or unreadable audit record counts as changed, so the record is kept
                // rather than deleted.
                if (record == null || snapshot.Hash != record.Hash)
                {
                    result.Preserved++;
                    result.Notes.Add(table + UiStrings.kLl() + id.ToString() + UiStrings.kLM());
                }
                else if (table == UiStrings.aEa() && Convert.ToString(snapshot.Header.Rows[0][UiStrings.bEl()]) != UiStrings.nz())
                {
                    result.Preserved++;
                    result.Notes.Add(UiStrings.kLm() + id.ToString() + UiStrings.kLN());
                }
                else
                {
                    candidates.Add(snapshot);
                }
            }

            // This closing note is added on every call, whether or not any candidates were found.
            result.Notes.Add(UiStrings.kLn());
            return candidates;
        }

        /// <summary>
        /// Dry run with no transaction and no locking. Removed reports the candidate count, which
        /// can exceed what Clean removes, because Clean may still keep a candidate when a delete
        /// routine returns false or an account is in use.
        /// </summary>
        public static DemoCleanupResult Preview()
        {
            EnsureMaintenanceAccess();
            using (var db = new DatabaseAccess())
            {
                var result = new DemoCleanupResult();
                result.Removed = CollectCleanupCandidates(db, false, result).Count;
                return result;
            }
        }

        public static DemoCleanupResult Clean(string reason)
        {
            EnsureMaintenanceAccess();
            // The trimmed reason must be at least 10 characters; the 1000-character limit is
            // checked on the untrimmed length.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 10 || reason.Length > 1000)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.kLO()));
            }

            using (var db = new DatabaseAccess())
            {
                var result = new DemoCleanupResult();
                db.InTransaction((con, tx) =>
                {
                    // Access is checked again inside the transaction callback, before any
                    // candidates are read.
                    EnsureMaintenanceAccess();
                    // Candidates are collected with locking queries, then ordered by table rank
                    // and, within a table, from the highest ID down.
                    var ordered = CollectCleanupCandidates(db, true, result)
                        .OrderBy(GetTableOrder)
                        .ThenByDescending(s => s.ID);

                    foreach (TableSnapshot snapshot in ordered)
                    {
                        bool deleted = true;
                        if (snapshot.Table == UiStrings.bBp())
                        {
                            new Sanad
                            {
                                ShID = snapshot.ID,
                                ShRef = Convert.ToInt64(snapshot.Header.Rows[0][UiStrings.cdo()]),
                                DatabaseAccess = db
                            }.Delete();
                        }
                        else if (snapshot.Table == UiStrings.BbI())
                        {
                            // Invoice deletion reports no result here, so deleted stays true and
                            // the invoice is always counted as removed.
                            new global::RalveDor.Invoice { DatabaseAccess = db }.DeleteInvoicesInTransaction(new[]
                            {
                                new global::RalveDor.Invoice.InvoiceDeleteTarget
                                {
                                    InvoiceID = snapshot.ID,
                                    InvoiceRef = Convert.ToInt64(snapshot.Header.Rows[0][UiStrings.mg()]),
                                    InvoiceCode = Convert.ToString(snapshot.Header.Rows[0][UiStrings.mi()])
                                }
                            });
                        }
                        else if (snapshot.Table == UiStrings.aEa())
                        {
                            deleted = new Regs { RegHeadID = snapshot.ID, DatabaseAccess = db }.Delete();
                        }
                        else if (snapshot.Table == UiStrings.lC())
                        {
                            Item.DeleteItemResult itemResult = new Item { DatabaseAccess = db }.DeleteCompletely(snapshot.ID, true);
                            // A database error on an item aborts by throwing out of the
                            // transaction callback. A result that is neither success nor DbError
                            // only preserves that item.
                            if (itemResult == Item.DeleteItemResult.DbError)
                            {
                                throw new InvalidOperationException(MessageTexts.axY());
                            }
                            deleted = itemResult == Item.DeleteItemResult.Success;
                        }
                        else
                        {
                            // Reached for Keys entries other than the four tables handled above.
                            // An account still in use is kept rather than deleted.
                            var accounts = new global::ItemEditor.AccountsNativeRepository();
                            if (accounts.IsAccountInUse(con, tx, snapshot.ID))
                            {
                                deleted = false;
                            }
                            else
                            {
                                accounts.DeleteInTransaction(snapshot.ID, db);
                            }
                        }

                        if (!deleted)
                        {
                            result.Preserved++;
                            result.Notes.Add(snapshot.Table + UiStrings.kLl() + snapshot.ID.ToString() + MessageTexts.axy());
                            continue;
                        }

                        result.Removed++;
                        // The deleted header, with its XML schema, is prefixed with the reason and
                        // logged in 5000-character chunks numbered from 1. A 12,300-character
                        // payload gives chunk 1 (0–4999), chunk 2 (5000–9999) and chunk 3
                        // (10000–12299, 2300 characters).
                        using (var writer = new StringWriter(CultureInfo.InvariantCulture))
                        {
                            snapshot.Header.TableName = snapshot.Table;
                            snapshot.Header.WriteXml(writer, XmlWriteMode.WriteSchema);
                            string payload = UiStrings.bJf() + reason + UiStrings.gc() + writer.ToString();
                            for (int offset = 0; offset < payload.Length; offset += 5000)
                            {
                                int chunkNumber = offset / 5000 + 1;
                                new AuditTrailService(db).Log(
                                    MessageTexts.axZ(),
                                    snapshot.Table,
                                    snapshot.ID.ToString(),
                                    MessageTexts.axz() + chunkNumber.ToString() + UiStrings.KC() + payload.Substring(offset, Math.Min(5000, payload.Length - offset)),
                                    0);
                            }
                        }
                    }

                    // One summary entry per run, logged against the database name parsed from the
                    // connection string, with the result description and the reason.
                    new AuditTrailService(db).Log(
                        MessageTexts.aYA(),
                        UiStrings.chd(),
                        new global::MySql.Data.MySqlClient.MySqlConnectionStringBuilder(con.ConnectionString).Database,
                        result.Description + UiStrings.bOY() + reason,
                        0);
                });

                // The item and account caches are marked dirty only after InTransaction returns
                // without throwing.
                MelroliaCacheInvalidationService.MarkItemsDirty(UiStrings.kLo());
                MelroliaCacheInvalidationService.MarkAccountsDirty(UiStrings.kLo());
                return result;
            }
        }

        /// <summary>
        /// Rank used to sort Clean's deletions: bBp records first, then BbI, aEa and lC, with any
        /// other Keys table last.
        /// </summary>
        private static int GetTableOrder(TableSnapshot snapshot)
        {
            if (snapshot.Table == UiStrings.bBp()) return 0;
            if (snapshot.Table == UiStrings.BbI()) return 1;
            if (snapshot.Table == UiStrings.aEa()) return 2;
            if (snapshot.Table == UiStrings.lC()) return 3;
            return 4;
        }

        /// <summary>
        /// JSON shape stored in the audit details by AuditTableSnapshot and read back by
        /// CollectCleanupCandidates.
        /// </summary>
        private sealed class AuditBatchRecord
        {
            public string Batch { get; set; }
            public string Hash { get; set; }
        }

        /// <summary>
        /// Result of CreateSnapshot. Header holds only the first loaded part, while Hash covers
        /// every part.
        /// </summary>
        private sealed class TableSnapshot
        {
            public string Table;
            public int ID;
            public string Hash;
            public DataTable Header;
        }
    }
}
