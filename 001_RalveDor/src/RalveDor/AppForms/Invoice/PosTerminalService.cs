/*
 * Registers, reads and edits POS terminals, which are keyed by machine name plus Windows user
 * name, and supplies each terminal's receipt printer and paper mode. Public entry points first
 * call EnsureSchema, which validates the required tables once per database key.
 * ResolveCurrentTerminal then identifies the running machine, and the CRUD methods manage terminal
 * rows. Two single-entry caches (receipt printer and paper mode), keyed by database key, machine
 * and user, sit behind one lock. Every write that can change a printer or paper mode clears both
 * caches, so the next read goes back to the database.
 */
using RalveDor.Classes;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppSettings;
using RalveDor.Models;
using App;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Snapshot of one terminal row as built by MapRow; a column missing from the query result
    /// leaves its default (0, empty string or null), except IsActive, which falls back to true.
    /// </summary>
    public sealed class PosTerminalInfo
    {
        public int PosID { get; set; }
        public string MachineName { get; set; }
        public string WindowsUser { get; set; }
        public string DisplayName { get; set; }
        public bool IsActive { get; set; }
        public int DefaultCashBoxID { get; set; }
        public string DefaultCashBoxName { get; set; }
        public string DefaultPrinterName { get; set; }
        /// <summary>
        /// Null when the column is absent, NULL, or cannot be converted to a DateTime.
        /// </summary>
        public DateTime? LastSeenAt { get; set; }
        public int LastUserID { get; set; }
        public string LastUserName { get; set; }
        public string Notes { get; set; }
    }

    public static class PosTerminalService
    {
        /// <summary>
        /// Guards EnsuredTerminalSchemas; it is held during validation, so concurrent first callers
        /// wait rather than validate twice.
        /// </summary>
        private static readonly object EnsureSchemaSync = new object();
        /// <summary>
        /// Database keys that already passed validation, compared case-insensitively so "Main" and
        /// "MAIN" count as one.
        /// </summary>
        private static readonly HashSet<string> EnsuredTerminalSchemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Single lock for all four cache fields below, so a key and its value are always written
        /// and cleared together.
        /// </summary>
        private static readonly object ReceiptPrinterSync = new object();

        /// <summary>
        /// Key built by BuildReceiptPrinterCacheKey for the value in _receiptPrinterCacheValue;
        /// null means the cache is empty.
        /// </summary>
        private static string _receiptPrinterCacheKey;
        private static string _receiptPrinterCacheValue;
        /// <summary>
        /// Separate single-entry cache for the paper mode, using the same key format as the printer
        /// cache.
        /// </summary>
        private static string _terminalPaperModeCacheKey;
        private static string _terminalPaperModeCacheValue;

        /// <summary>
        /// The normalize and describe methods below compare against UiStrings values, not these
        /// constants.
        /// </summary>
        public static class TerminalPaperModes
        {
            public const string Default = "";
            public const string Roll80 = "80MM";
            public const string A5 = "A5";
            public const string A4 = "A4";
            public const string A4Official = "A4Official";
        }

        private static string GetSchemaKey()
        {
            return MelroliaDatabaseContext.CurrentKey;
        }

        /// <summary>
        /// The key is added only after EnsureSchemaCore returns, so a failed validation throws and
        /// is retried on the next call.
        /// </summary>
        public static void EnsureSchema()
        {
            string schemaKey = GetSchemaKey();
            lock (EnsureSchemaSync)
            {
                if (EnsuredTerminalSchemas.Contains(schemaKey))
                    return;

                EnsureSchemaCore();
                EnsuredTerminalSchemas.Add(schemaKey);
            }
        }

        /// <summary>
        /// Validation only: it checks the application schema, then the required columns, indexes
        /// and foreign keys, and throws through the contract on a mismatch.
        /// </summary>
        private static void EnsureSchemaCore()
        {
            using (DatabaseAccess db = new DatabaseAccess())
            {
                MelroliaSchemaContract.ValidateApplicationSchema(db, false);
                MelroliaSchemaContract.ValidateRequiredColumns(db, UiStrings.cez(), UiStrings.cFA(), UiStrings.gGl(), UiStrings.gvV(), UiStrings.me(),
                    UiStrings.BAo(), UiStrings.gvv(), UiStrings.ELT(), UiStrings.gvW(), UiStrings.tR(), UiStrings.HA(), UiStrings.HB(), UiStrings.HC());
                MelroliaSchemaContract.ValidateRequiredIndexes(db, UiStrings.cez(), UiStrings.gvw(), UiStrings.gvX(),
                    UiStrings.gvx(), UiStrings.gvY());
                MelroliaSchemaContract.ValidateRequiredForeignKeys(db, UiStrings.gvy(), UiStrings.gvZ());
            }
        }

        /// <summary>
        /// Identifies the running machine's terminal and returns its full row. A non-positive
        /// currentUserId falls back to the signed-in user from settings. With throwIfInactive
        /// false, an inactive terminal is still returned; this is the path RegisterCurrentMachine
        /// uses.
        /// </summary>
        public static PosTerminalInfo ResolveCurrentTerminal(int currentUserId = 0, bool throwIfInactive = true)
        {
            EnsureSchema();

            string machineName = GetMachineName();
            string windowsUser = GetWindowsUserName();
            // Example: machine "POS1" and user "clerk" give "POS1", the UiStrings.qK() separator,
            // then "clerk"; with no user name it is just "POS1".
            string displayName = string.IsNullOrWhiteSpace(windowsUser)
                ? machineName
                : machineName + UiStrings.qK() + windowsUser;

            if (currentUserId <= 0)
                currentUserId = AppSettings2.Default.CurrentUserID;

            using (DatabaseAccess db = new DatabaseAccess())
            {
                // The user's default cash box is passed to the terminal query, so it must be read
                // before that query runs.
                int defaultCashBoxId = ReadDefaultCashBoxId(db, currentUserId);
                // The query must yield a positive terminal id. A zero id, or a user id or cash box
                // id of zero or less, is sent as NULL rather than 0.
                int posId = SafeInt(db.ExecuteScalar(UiStrings.gvz(), new MySqlParameter(UiStrings.gWA(), MySqlDbType.VarChar) { Value = machineName },
                    new MySqlParameter(UiStrings.gWa(), MySqlDbType.VarChar) { Value = windowsUser },
                    new MySqlParameter(UiStrings.CRh(), MySqlDbType.VarChar) { Value = displayName },
                    new MySqlParameter(UiStrings.gWB(), MySqlDbType.Int32) { Value = defaultCashBoxId > 0 ? (object)defaultCashBoxId : DBNull.Value },
                    new MySqlParameter(UiStrings.gWb(), MySqlDbType.Int32) { Value = currentUserId > 0 ? (object)currentUserId : DBNull.Value }));

                if (posId <= 0)
                    throw new DataException(UiStrings.gWC());

                // GetById opens its own connection and reloads the whole row, so the returned info
                // matches what is stored.
                var info = GetById(posId);
                if (info == null || info.PosID <= 0)
                    throw new DataException(UiStrings.gWc() + posId + UiStrings.El());

                // The printer is cached before the active check, so even an inactive terminal
                // primes the printer cache for this machine and user.
                CacheResolvedReceiptPrinter(machineName, windowsUser, info.DefaultPrinterName);
                if (throwIfInactive && !info.IsActive)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.gWD()));
                return info;
            }
        }

        /// <summary>
        /// Trims, then matches case-insensitively against four known modes and returns the
        /// canonical spelling. Both BMr and BzU map to BMr. Null, blank or unrecognised input
        /// yields the empty value text, which DescribeTerminalPaperMode treats as the default.
        /// </summary>
        public static string NormalizeTerminalPaperMode(string raw)
        {
            string value = (raw ?? string.Empty).Trim();
            if (string.Equals(value, UiStrings.BMr(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, UiStrings.BzU(), StringComparison.OrdinalIgnoreCase))
                return UiStrings.BMr();
            if (string.Equals(value, UiStrings.Oq(), StringComparison.OrdinalIgnoreCase)) return UiStrings.Oq();
            if (string.Equals(value, UiStrings.BMR(), StringComparison.OrdinalIgnoreCase)) return UiStrings.BMR();
            if (string.Equals(value, UiStrings.OQ(), StringComparison.OrdinalIgnoreCase)) return UiStrings.OQ();
            return UiStrings.EmptyValueText();
        }

        /// <summary>
        /// Normalizes first, so any casing or surrounding spaces still find the right label;
        /// anything unrecognised gets the gWf label.
        /// </summary>
        public static string DescribeTerminalPaperMode(string raw)
        {
            string value = NormalizeTerminalPaperMode(raw);
            if (value == UiStrings.BMr()) return UiStrings.gWd();
            if (value == UiStrings.Oq()) return UiStrings.gWE();
            if (value == UiStrings.BMR()) return UiStrings.gWe();
            if (value == UiStrings.OQ()) return UiStrings.gWF();
            return UiStrings.gWf();
        }

        /// <summary>
        /// Invariant culture keeps the id as plain ASCII digits, so terminal 12 always produces
        /// prefix + "12" + suffix whatever the UI culture.
        /// </summary>
        private static string GetTerminalPaperModeSettingKey(int posId)
        {
            return UiStrings.gWG() + posId.ToString(CultureInfo.InvariantCulture) + UiStrings.gWg();
        }

        /// <summary>
        /// Any failure reading the setting, or a non-positive id, yields the empty value text
        /// instead of an exception.
        /// </summary>
        public static string GetTerminalPaperMode(int posId)
        {
            if (posId <= 0)
                return UiStrings.EmptyValueText();

            try
            {
                return NormalizeTerminalPaperMode(MelroliaSettingsService.GetString(GetTerminalPaperModeSettingKey(posId), string.Empty));
            }
            catch
            {
                return UiStrings.EmptyValueText();
            }
        }

        /// <summary>
        /// A non-positive id is ignored silently. The value is normalized before saving, so
        /// unrecognised input is stored as the empty value text.
        /// </summary>
        public static void UpdateTerminalPaperMode(int posId, string paperMode)
        {
            if (posId <= 0)
                return;

            string normalized = NormalizeTerminalPaperMode(paperMode);
            MelroliaSettingsService.Set(GetTerminalPaperModeSettingKey(posId), normalized, AppSettings2.Default.CurrentUserID, UiStrings.gWH() + posId.ToString());
            // Clears both caches so GetCurrentMachinePaperMode re-reads the new value.
            InvalidateReceiptPrinterCache();
        }

        /// <summary>
        /// Returns the paper mode of the terminal matching this machine and user, served from the
        /// cache when the key matches. The lock is released during the database lookup, so the
        /// query does not block other cache readers.
        /// </summary>
        public static string GetCurrentMachinePaperMode()
        {
            string machineName = GetMachineName();
            string windowsUser = GetWindowsUserName() ?? string.Empty;
            string cacheKey = BuildReceiptPrinterCacheKey(machineName, windowsUser);

            lock (ReceiptPrinterSync)
            {
                if (string.Equals(cacheKey, _terminalPaperModeCacheKey, StringComparison.OrdinalIgnoreCase))
                    return _terminalPaperModeCacheValue ?? string.Empty;
            }

            int posId = 0;
            try
            {
                // Lookup failures collapse to id 0, which yields the empty value text; that result
                // is cached as well.
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    posId = SafeInt(db.ExecuteScalar(UiStrings.gWh(), new MySqlParameter(UiStrings.gWA(), MySqlDbType.VarChar) { Value = machineName },
                        new MySqlParameter(UiStrings.gWa(), MySqlDbType.VarChar) { Value = windowsUser }));
                }
            }
            catch { posId = 0; }

            var paperMode = posId > 0 ? GetTerminalPaperMode(posId) : UiStrings.EmptyValueText();

            lock (ReceiptPrinterSync)
            {
                _terminalPaperModeCacheKey = cacheKey;
                _terminalPaperModeCacheValue = paperMode;
            }

            return paperMode;
        }

        /// <summary>
        /// Returns the trimmed printer name stored for this machine and user, or an empty string.
        /// Unlike the paper mode lookup, database errors here propagate to the caller.
        /// </summary>
        public static string GetCurrentMachineReceiptPrinterName()
        {
            string machineName = GetMachineName();
            string windowsUser = GetWindowsUserName() ?? string.Empty;
            string cacheKey = BuildReceiptPrinterCacheKey(machineName, windowsUser);

            lock (ReceiptPrinterSync)
            {
                if (string.Equals(cacheKey, _receiptPrinterCacheKey, StringComparison.OrdinalIgnoreCase))
                    return _receiptPrinterCacheValue ?? string.Empty;
            }

            object value;
            using (DatabaseAccess db = new DatabaseAccess())
            {
                value = db.ExecuteScalar(UiStrings.gWI(), new MySqlParameter(UiStrings.gWA(), MySqlDbType.VarChar) { Value = machineName },
                    new MySqlParameter(UiStrings.gWa(), MySqlDbType.VarChar) { Value = windowsUser });
            }

            string resolved = value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value).Trim();
            // An empty result is cached too, so a machine without a printer is not queried again
            // until the cache is cleared.
            CacheResolvedReceiptPrinter(machineName, windowsUser, resolved);
            return resolved;
        }

        public static void InvalidateReceiptPrinterCache()
        {
            lock (ReceiptPrinterSync)
            {
                _receiptPrinterCacheKey = null;
                _receiptPrinterCacheValue = null;
                _terminalPaperModeCacheKey = null;
                _terminalPaperModeCacheValue = null;
            }
        }

        /// <summary>
        /// Stores the given printer name on the terminal for this machine and user. A blank name is
        /// written as NULL.
        /// </summary>
        public static void TrySyncCurrentMachineReceiptPrinter(string printerName)
        {
            // Skipped before a database has been applied, since no connection can be made yet.
            if (!DatabaseAccess.IsDatabaseApplied)
                return;

            try
            {
                string machineName = GetMachineName();
                string windowsUser = GetWindowsUserName() ?? string.Empty;
                string resolvedPrinter = (printerName ?? string.Empty).Trim();

                using (DatabaseAccess db = new DatabaseAccess())
                {
                    int posId = SafeInt(db.ExecuteScalar(UiStrings.gWh(), new MySqlParameter(UiStrings.gWA(), MySqlDbType.VarChar) { Value = machineName },
                        new MySqlParameter(UiStrings.gWa(), MySqlDbType.VarChar) { Value = windowsUser }));
                    // An unregistered machine is left alone; no terminal is created and the caches
                    // are kept.
                    if (posId <= 0)
                        return;

                    db.RunSql(UiStrings.gWi(), new MySqlParameter(UiStrings.gWJ(), MySqlDbType.VarChar) { Value = (!string.IsNullOrEmpty(resolvedPrinter) ? resolvedPrinter : (object)DBNull.Value) },
                        new MySqlParameter(UiStrings.gVy(), MySqlDbType.Int32) { Value = posId });
                }

                // Caches are cleared before the event is raised, so listeners that re-read see the
                // new printer.
                InvalidateReceiptPrinterCache();
                AppEvents.RaiseSettingsChanged(UiStrings.gWj());
            }
            catch
            {
                // Receipt printer assignment should never block the POS sale flow.
            }
        }

        /// <summary>
        /// Writes only the printer cache; the paper mode cache is left untouched.
        /// </summary>
        private static void CacheResolvedReceiptPrinter(string machineName, string windowsUser, string printerName)
        {
            lock (ReceiptPrinterSync)
            {
                _receiptPrinterCacheKey = BuildReceiptPrinterCacheKey(machineName, windowsUser);
                _receiptPrinterCacheValue = (printerName ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// Including the database key means switching database contexts misses the cache. Example:
        /// key "A", machine "POS1", user "clerk" give "A", kc(), "POS1", kc(), "clerk".
        /// </summary>
        private static string BuildReceiptPrinterCacheKey(string machineName, string windowsUser)
        {
            return GetSchemaKey() + UiStrings.kc() + (machineName ?? string.Empty) + UiStrings.kc() + (windowsUser ?? string.Empty);
        }

        /// <summary>
        /// Returns null for a non-positive id or when no row is found; otherwise only the first row
        /// is mapped.
        /// </summary>
        public static PosTerminalInfo GetById(int posId)
        {
            if (posId <= 0)
                return null;

            EnsureSchema();

            using (var db = new DatabaseAccess())
            {
                var table = new DataTable();
                db.GetData(UiStrings.gWK(), new[] { new MySqlParameter(UiStrings.gVy(), posId) }, table);
                return table.Rows.Count == 0 ? null : MapRow(table.Rows[0]);
            }
        }

        /// <summary>
        /// Returns the raw result table for grid binding. includeInactive is sent as 1 or 0.
        /// </summary>
        public static DataTable SearchTerminals(string searchText = null, bool includeInactive = true)
        {
            EnsureSchema();

            string keyword = (searchText ?? string.Empty).Trim();
            // A blank search sends an empty string. Otherwise the trimmed keyword is wrapped in
            // UiStrings.lh() on both sides, so "pos" becomes lh() + "pos" + lh().
            string likeKeyword = string.IsNullOrWhiteSpace(keyword) ? string.Empty : UiStrings.lh() + keyword + UiStrings.lh();

            var table = new DataTable();
            using (var db = new DatabaseAccess())
            {
                db.GetData(UiStrings.gWk(), new[] {
                    new MySqlParameter(UiStrings.gWL(), includeInactive ? 1 : 0),
                    new MySqlParameter(UiStrings.gVY(), likeKeyword) }, table);
            }

            return table;
        }

        /// <summary>
        /// Overwrites the editable fields of an existing terminal. Blank display name, printer or
        /// notes are stored as NULL, and a cash box of zero or less clears the default.
        /// </summary>
        public static void UpdateTerminal(int posId, string displayName, int defaultCashBoxId, string printerName, bool isActive, string notes)
        {
            if (posId <= 0)
                throw new InvalidOperationException(UiStrings.gWl());

            // A positive cash box id must exist before anything is written; CashBoxExists accepts
            // non-positive ids.
            if (defaultCashBoxId > 0 && !CashBoxExists(defaultCashBoxId))
                throw new InvalidOperationException(UiStrings.gWM());

            EnsureSchema();

            using (var db = new DatabaseAccess())
            {
                db.RunSql(UiStrings.gWm(),
                    new MySqlParameter(UiStrings.CRh(), MySqlDbType.VarChar) { Value = (!string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : (object)DBNull.Value) },
                    new MySqlParameter(UiStrings.gWB(), MySqlDbType.Int32) { Value = defaultCashBoxId > 0 ? (object)defaultCashBoxId : DBNull.Value },
                    new MySqlParameter(UiStrings.gWN(), MySqlDbType.VarChar) { Value = (!string.IsNullOrWhiteSpace(printerName) ? printerName.Trim() : (object)DBNull.Value) },
                    new MySqlParameter(UiStrings.fpl(), MySqlDbType.Int16) { Value = isActive ? 1 : 0 },
                    new MySqlParameter(UiStrings.BZf(), MySqlDbType.VarChar) { Value = (!string.IsNullOrWhiteSpace(notes) ? notes.Trim() : (object)DBNull.Value) },
                    new MySqlParameter(UiStrings.gVy(), MySqlDbType.Int32) { Value = posId });
            }

            // The printer may have changed, so both caches are dropped.
            InvalidateReceiptPrinterCache();
        }

        /// <summary>
        /// Inserts a terminal for the given machine and user and returns its new id. The machine
        /// name is required, while an empty user name is allowed.
        /// </summary>
        public static int CreateTerminal(string machineName, string windowsUser, string displayName, int defaultCashBoxId, string printerName, bool isActive, string notes)
        {
            string normalizedMachine = (machineName ?? string.Empty).Trim();
            string normalizedUser = (windowsUser ?? string.Empty).Trim();
            if (normalizedMachine.Length == 0)
                throw new InvalidOperationException(UiStrings.gWn());

            if (defaultCashBoxId > 0 && !CashBoxExists(defaultCashBoxId))
                throw new InvalidOperationException(UiStrings.gWM());

            EnsureSchema();

            object existing;
            using (var db = new DatabaseAccess())
            {
                existing = db.ExecuteScalar(UiStrings.gWO(), new MySqlParameter(UiStrings.gWA(), MySqlDbType.VarChar) { Value = normalizedMachine },
                    new MySqlParameter(UiStrings.gWa(), MySqlDbType.VarChar) { Value = normalizedUser });
                // A positive existing id for the same machine and user rejects the insert, and
                // that id appears in the message.
                if (existing != null && existing != DBNull.Value && Convert.ToInt32(existing) > 0)
                    throw new InvalidOperationException(UiStrings.gWo() + Convert.ToInt32(existing) + UiStrings.gWP());

                long posId = db.ExecuteInsertGetId(UiStrings.gWp(),
                    new MySqlParameter(UiStrings.gWA(), MySqlDbType.VarChar) { Value = normalizedMachine },
                    new MySqlParameter(UiStrings.gWa(), MySqlDbType.VarChar) { Value = normalizedUser },
                    new MySqlParameter(UiStrings.CRh(), MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(displayName) ? normalizedMachine + UiStrings.qK() + normalizedUser : displayName.Trim() },
                    new MySqlParameter(UiStrings.gWB(), MySqlDbType.Int32) { Value = defaultCashBoxId > 0 ? (object)defaultCashBoxId : DBNull.Value },
                    new MySqlParameter(UiStrings.gWN(), MySqlDbType.VarChar) { Value = (!string.IsNullOrWhiteSpace(printerName) ? printerName.Trim() : (object)DBNull.Value) },
                    new MySqlParameter(UiStrings.fpl(), MySqlDbType.Int16) { Value = isActive ? 1 : 0 },
                    new MySqlParameter(UiStrings.BZf(), MySqlDbType.VarChar) { Value = (!string.IsNullOrWhiteSpace(notes) ? notes.Trim() : (object)DBNull.Value) });
                if (posId <= 0)
                    throw new InvalidOperationException(UiStrings.gWQ());
                InvalidateReceiptPrinterCache();
                return (int)posId;
            }
        }

        /// <summary>
        /// Refuses to delete a terminal that any invoice or batch refers to, reporting both counts;
        /// only an unreferenced row is removed.
        /// </summary>
        public static void DeleteTerminal(int posId)
        {
            if (posId <= 0)
                throw new InvalidOperationException(UiStrings.gWq());

            EnsureSchema();

            using (var db = new DatabaseAccess())
            {
                object invoiceCount = db.ExecuteScalar(UiStrings.gWR(), new MySqlParameter(UiStrings.gVy(), MySqlDbType.Int32) { Value = posId });
                object batchCount = db.ExecuteScalar(UiStrings.gWr(), new MySqlParameter(UiStrings.gVy(), MySqlDbType.Int32) { Value = posId });
                // NULL or missing counts are read as zero.
                int invoices = invoiceCount == null || invoiceCount == DBNull.Value ? 0 : Convert.ToInt32(invoiceCount);
                int batches = batchCount == null || batchCount == DBNull.Value ? 0 : Convert.ToInt32(batchCount);
                if (invoices > 0 || batches > 0)
                    throw new InvalidOperationException(UiStrings.gWS() + invoices.ToString() + UiStrings.gWs() + batches.ToString() + UiStrings.gWT());

                db.RunSql(UiStrings.gWt(), new MySqlParameter(UiStrings.gVy(), MySqlDbType.Int32) { Value = posId });
            }

            InvalidateReceiptPrinterCache();
        }

        /// <summary>
        /// Registers or resolves this machine without the active check and returns its id.
        /// </summary>
        public static int RegisterCurrentMachine(int currentUserId)
        {
            var info = ResolveCurrentTerminal(currentUserId, false);
            return info == null ? 0 : info.PosID;
        }

        /// <summary>
        /// Writes only the active flag and leaves the printer and paper mode caches as they are.
        /// </summary>
        public static void SetActive(int posId, bool active)
        {
            if (posId <= 0)
                throw new InvalidOperationException(UiStrings.gWU());

            EnsureSchema();
            using (var db = new DatabaseAccess())
            {
                db.RunSql(UiStrings.gWu(), new MySqlParameter(UiStrings.bYH(), active ? 1 : 0), new MySqlParameter(UiStrings.gVy(), posId));
            }
        }

        /// <summary>
        /// Non-positive ids count as existing so callers can pass 0 for "no cash box"; a NULL
        /// scalar becomes 0 and means the cash box does not exist.
        /// </summary>
        private static bool CashBoxExists(int cashBoxId)
        {
            if (cashBoxId <= 0) return true;
            using (var db = new DatabaseAccess())
                return Convert.ToInt32(db.ExecuteScalar(UiStrings.gWV(), new MySqlParameter(UiStrings.CPV(), MySqlDbType.Int32) { Value = cashBoxId }) ?? 0) > 0;
        }

        /// <summary>
        /// Returns 0 when no connection is given, the user id is zero or less, or the user has no
        /// cash box.
        /// </summary>
        private static int ReadDefaultCashBoxId(DatabaseAccess db, int currentUserId)
        {
            if (db == null || currentUserId <= 0)
                return 0;

            return SafeInt(db.ExecuteScalar(UiStrings.gWv(), new MySqlParameter(UiStrings.aDT(), MySqlDbType.Int32) { Value = currentUserId }));
        }

        /// <summary>
        /// Returns 0 for a non-positive id or when no cost center is set; it does not call
        /// EnsureSchema.
        /// </summary>
        public static int GetTerminalCostCenter(int posId)
        {
            if (posId <= 0) return 0;
            using (DatabaseAccess db = new DatabaseAccess())
                return SafeInt(db.ExecuteScalar(UiStrings.gWW(), new MySqlParameter(UiStrings.gVy(), MySqlDbType.Int32) { Value = posId }));
        }

        /// <summary>
        /// A cost center of zero or less is stored as NULL, which clears the assignment.
        /// </summary>
        public static void UpdateTerminalCostCenter(int posId, int costCenterId)
        {
            if (posId <= 0) throw new InvalidOperationException(UiStrings.gWU());
            using (DatabaseAccess db = new DatabaseAccess())
                db.RunSql(UiStrings.gWw(), new MySqlParameter(UiStrings.cTn(), MySqlDbType.Int32) { Value = costCenterId > 0 ? (object)costCenterId : DBNull.Value }, new MySqlParameter(UiStrings.gVy(), MySqlDbType.Int32) { Value = posId });
        }

        /// <summary>
        /// Resolves with the active check enforced, so an inactive terminal throws instead of
        /// returning a cash box; 0 means no default is set.
        /// </summary>
        public static int ResolveCurrentDefaultCashBoxId()
        {
            PosTerminalInfo terminal = ResolveCurrentTerminal(AppSettings2.Default.CurrentUserID, throwIfInactive: true);
            return terminal != null && terminal.DefaultCashBoxID > 0 ? terminal.DefaultCashBoxID : 0;
        }

        /// <summary>
        /// Every field goes through the Safe* helpers, so missing or NULL columns never throw.
        /// </summary>
        private static PosTerminalInfo MapRow(DataRow row)
        {
            if (row == null)
                return null;

            return new PosTerminalInfo
            {
                PosID = SafeInt(row, UiStrings.cFA()),
                MachineName = SafeString(row, UiStrings.gGl()),
                WindowsUser = SafeString(row, UiStrings.gvV()),
                DisplayName = SafeString(row, UiStrings.me()),
                DefaultCashBoxID = SafeInt(row, UiStrings.BAo()),
                DefaultCashBoxName = SafeString(row, UiStrings.gWX()),
                DefaultPrinterName = SafeString(row, UiStrings.gvv()),
                LastSeenAt = SafeDateTime(row, UiStrings.ELT()),
                LastUserID = SafeInt(row, UiStrings.gvW()),
                LastUserName = SafeString(row, UiStrings.gWx()),
                IsActive = SafeBool(row, UiStrings.tR(), true),
                Notes = SafeString(row, UiStrings.HA())
            };
        }

        /// <summary>
        /// Falls back to the gWY placeholder when the name is blank or cannot be read, so terminal
        /// lookups always receive a non-empty machine name.
        /// </summary>
        private static string GetMachineName()
        {
            try
            {
                string value = System.Environment.MachineName;
                return string.IsNullOrWhiteSpace(value) ? UiStrings.gWY() : value.Trim();
            }
            catch (Exception)
            {
                return UiStrings.gWY();
            }
        }

        /// <summary>
        /// Returns an empty string rather than null on failure, so callers can concatenate it
        /// directly.
        /// </summary>
        private static string GetWindowsUserName()
        {
            try
            {
                string value = System.Environment.UserName;
                return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// NULL, DBNull and values that do not convert all become 0; for example "abc", or a long
        /// above Int32.MaxValue, returns 0.
        /// </summary>
        private static int SafeInt(object value)
        {
            try { return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value); }
            catch (Exception) { return 0; }
        }

        private static int SafeInt(DataRow row, string column)
        {
            return row != null && row.Table.Columns.Contains(column) ? SafeInt(row[column]) : 0;
        }

        /// <summary>
        /// Numeric values convert as non-zero → true and 0 → false, but a string such as "1" throws
        /// in Convert.ToBoolean and returns the fallback.
        /// </summary>
        private static bool SafeBool(DataRow row, string column, bool fallback)
        {
            try
            {
                if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                    return fallback;
                return Convert.ToBoolean(row[column]);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Missing column, NULL or a conversion error all give an empty string, never null.
        /// </summary>
        private static string SafeString(DataRow row, string column)
        {
            try
            {
                if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                    return string.Empty;
                return Convert.ToString(row[column]) ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Missing column, NULL or an unconvertible value gives null rather than DateTime.MinValue.
        /// </summary>
        private static DateTime? SafeDateTime(DataRow row, string column)
        {
            try
            {
                if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                    return null;
                return Convert.ToDateTime(row[column]);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
