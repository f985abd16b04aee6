/*
 * Reads and writes per-user and per-role permission rows and per-role numeric limits (the role
 * policy) in MySQL, through xClsDb and SQL text held in constants. Every permission load first
 * calls EnsurePermissionSchema, which validates the schema once per database key under a static
 * lock. Saves follow one pattern. The existing rows for the forms being saved are deleted and the
 * new rows upserted in one transaction. The shared permission revision is then bumped, and an
 * audit entry records the before/after delta. A role save also pushes the change to linked users
 * whose rows still equalled the old role row, and resetting a user reseeds that user from the
 * role. Role id 1 is the owner: its catalog rows and default policy get the widest grants.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace PermissionPersistence
{
    internal partial class PermissionRepository : RalveDor.Classes.Classes_General.ClsStatic
    {
        /// <summary>
        /// Role id handled as owner. Catalog rows built for it get every flag through GrantAll. Its
        /// default policy gets 100% limits, 365 backdate days and an edit lock of 0.
        /// </summary>
        private const int OwnerRoleId = 1;

        /// <summary>
        /// Boolean flag columns used in two places: PermissionRowMatches compares user and role
        /// rows on them, and the audit delta describer reports on them. BuildParameters lists its
        /// own parameters separately, so a new flag has to be added in both places.
        /// </summary>
        private static readonly string[] PermissionFlagColumns = new[]
        {
            ColCanView, ColCanAdd, ColCanEdit, ColCanDelete, ColCanChangePrice,
            ColCanPrint, ColCanReprint, ColCanExport, ColCanApprove, ColCanClosePeriod,
            ColCanSellCash, ColCanSellPartial, ColCanSellCredit, ColCanSellDelivery,
            ColCanBackdate, ColCanChangeInvoiceCode, ColCanDiscountHeader, ColCanDiscountLine,
            ColCanSetExpenses, ColCanSetAdditions, ColCanSetTax, ColCanAllocateExpenses,
            ColCanSellBelowCost, ColCanExceedCreditLimit, ColRequireSupervisorHighDisc,
            ColRequireSupervisorCreditOver, ColRequireSupervisorEdit, ColRequireSupervisorNavigate,
            ColRequireSupervisorChangePayType, ColRequireSupervisorChangeCustomer,
            ColRequireSupervisorBelowCost, ColRequireSupervisorChangePrice,
            ColCanSellNegativeStock, ColCanViewCost, ColCanViewProfit, ColCanDeleteInvoiceLine,
            ColCanChangePayTypeAfterSave, ColCanChangeCustomerAfterSave, ColCanGift,
            ColCanConvertQuotation, ColCanPost, ColCanUnpost, ColCanVoid, ColCanNavigate,
            ColCanChangeCashAccount, ColCanViewDashboardData,
            ColCanUseForeignCurrency, ColCanOverrideExchangeRate,
            ColCanOpenCashDrawer, ColCanChangeCostCenter
        };

        /// <summary>
        /// Static lock guarding EnsuredPermissionSchemas, so it is shared by every repository
        /// instance in the process.
        /// </summary>
        private static readonly object EnsureTablesSync = new object();

        /// <summary>
        /// Database keys already validated in this process. The set ignores case, so keys differing
        /// only in case share one entry.
        /// </summary>
        private static readonly HashSet<string> EnsuredPermissionSchemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static bool IsOwnerRoleId(int roleId)
        {
            return roleId == OwnerRoleId;
        }

        #region Runtime Initialization

        /// <summary>
        /// Verifies the required permission schema once per database and never creates ad-hoc tables/columns.
        /// </summary>
        public void EnsurePermissionSchema()
        {
            // The key comes from MelroliaDatabaseContext.CurrentKey and is read before taking the
            // lock. After a switch to another database, the first call validates that database
            // too.
            var schemaKey = GetCurrentSchemaKeyForCache();
            lock (EnsureTablesSync)
            {
                // The early return makes validation run once per key. The lock makes concurrent
                // callers wait instead of validating the same key twice.
                if (EnsuredPermissionSchemas.Contains(schemaKey))
                    return;

                // Columns required in both the role and the user permission tables. They are a
                // subset of PermissionFlagColumns.
                var requiredCols = new[]
                {
                    ColRequireSupervisorEdit, ColRequireSupervisorNavigate,
                    ColRequireSupervisorChangePayType, ColRequireSupervisorChangeCustomer,
                    ColRequireSupervisorBelowCost, ColRequireSupervisorChangePrice,
                    ColCanViewDashboardData, ColCanUseForeignCurrency, ColCanOverrideExchangeRate,
                    ColCanSetTax, ColCanOpenCashDrawer, ColCanChangeCostCenter
                };

                // Only validates, through MelroliaSchemaContract; nothing here creates tables or
                // columns.
                MelroliaSchemaContract.ValidateApplicationSchema(xClsDb, false);
                MelroliaSchemaContract.ValidateRequiredColumns(xClsDb, TableRolePermission, requiredCols);
                MelroliaSchemaContract.ValidateRequiredColumns(xClsDb, TableUserPermission, requiredCols);

                // The key is recorded only after all three validation calls have returned. A call
                // that throws leaves the key unrecorded, so the next call validates again.
                EnsuredPermissionSchemas.Add(schemaKey);
            }
        }

        private static string GetCurrentSchemaKeyForCache()
        {
            return MelroliaDatabaseContext.CurrentKey;
        }

        #endregion

        #region Load user permissions

        /// <summary>
        /// إجمالي السجلات في جدول الصلاحيات لمستخدم.
        /// </summary>
        public int QueryScalarInt(int userId)
        {
            // Counts the user's permission rows; a null or DBNull result gives 0.
            // AssignDefaultRole uses a count above zero to skip seeding.
            var cnt = xClsDb.ExecuteScalar(SqlPermBaseUserRowCount,
                new MySqlParameter[] {
                    new MySqlParameter(ParamUserId, MySqlDbType.Int32) { Value = userId }
                });
            if (cnt == null || cnt == DBNull.Value)
                return 0;
            return Convert.ToInt32(cnt);
        }

        public DataTable GetUserPermissions(int userId)
        {
            return LoadFromQuery(userId);
        }

        public DataTable GetAllUserPermissions()
        {
            return LoadFromQuery(null);
        }

        /// <summary>
        /// Shared loader for one user or for all users. It runs the schema check, then builds the
        /// SQL from a base text, an optional user filter and an ordering suffix.
        /// </summary>
        private DataTable LoadFromQuery(int? userId)
        {
            EnsurePermissionSchema();
            var dtUser = new DataTable();
            // Example: userId 7 gives base + user filter + order with one Int32 parameter. Null
            // gives base + order and no parameters.
            string sql = string.Concat(SqlPermLoadUserBase, userId.HasValue ? SqlPermUserFilterSuffix : string.Empty, SqlPermOrderSuffix);

            MySqlParameter[] parameters = userId.HasValue
                ? new[] { new MySqlParameter(ParamUserId, MySqlDbType.Int32) { Value = userId.Value } }
                : null;

            xClsDb.GetData(sql, parameters, dtUser);
            return dtUser;
        }

        #endregion

        #region Role permissions CRUD

        public DataTable GetRolePermissions(int roleId)
        {
            return LoadRoleFromQuery(roleId);
        }

        public DataTable GetAllRolePermissions()
        {
            return LoadRoleFromQuery(null);
        }

        /// <summary>
        /// Role counterpart of LoadFromQuery. A role id adds the role filter and its parameter;
        /// null loads every role's rows.
        /// </summary>
        private DataTable LoadRoleFromQuery(int? roleId)
        {
            EnsurePermissionSchema();

            var dt = new DataTable();
            string sql = string.Concat(SqlPermLoadRoleBase, roleId.HasValue ? SqlPermRoleFilterSuffix : string.Empty, SqlPermOrderSuffix);

            xClsDb.GetData(sql, roleId.HasValue
                ? new[] { new MySqlParameter(ParamRoleId, MySqlDbType.Int32) { Value = roleId.Value } }
                : null,
                dt);
            return dt;
        }

        /// <summary>
        /// Returns limits from the first row only, in this fixed order: line discount %, invoice
        /// discount %, price change %, expenses %, gift value %, backdate max days, edit lock
        /// minutes. No row gives seven nulls, and a DBNull column gives null in its slot.
        /// </summary>
        public (decimal?, decimal?, decimal?, decimal?, decimal?, int?, int?) GetRoleLimits(int roleId)
        {
            var dt = new DataTable();
            xClsDb.GetData(SqlPermSelectRoleLimits,
                new MySqlParameter[] {
                    new MySqlParameter(ParamLimitsRoleId, MySqlDbType.Int32) { Value = roleId }
                },
                dt);
            if (dt.Rows.Count == 0)
                return (null, null, null, null, null, null, null);

            DataRow row = dt.Rows[0];
            return (ReadLimitDecimal(ColMaxDiscountPctLine),
                ReadLimitDecimal(ColMaxDiscountPctInvoice),
                ReadLimitDecimal(ColMaxPriceChangePct),
                ReadLimitDecimal(ColMaxExpensesPct),
                ReadLimitDecimal(ColMaxGiftValuePct),
                ReadLimitInt(ColBackdateMaxDays),
                ReadLimitInt(ColEditLockMinutes));

            // Local functions capture row, so they can be declared after the return statement that
            // calls them.
            decimal? ReadLimitDecimal(string col) => row[col] != DBNull.Value ? Convert.ToDecimal(row[col]) : (decimal?)null;

            int? ReadLimitInt(string col) => row[col] != DBNull.Value ? Convert.ToInt32(row[col]) : (int?)null;
        }

        /// <summary>
        /// Upserts one user row. The owner id comes from perm.UserID, and BuildParameters
        /// normalizes the form name.
        /// </summary>
        public void SaveUserPermissionRecord(PermissionRecord perm)
        {
            xClsDb.RunSql(SqlPermUpsertUser, BuildParameters(perm, isUserRecord: true));
        }

        /// <summary>
        /// Upserts one role row. The role id is passed separately and becomes the key parameter;
        /// perm.UserID is not sent.
        /// </summary>
        public void SaveRolePermissionRecord(int roleId, PermissionRecord perm)
        {
            xClsDb.RunSql(SqlPermUpsertRolePerm, BuildParameters(perm, isUserRecord: false, roleId: roleId));
        }

        /// <summary>
        /// تسجيل تدقيق موحّد لعمليّات الصلاحيات.
        /// لا يُسقط العمليّة الأعمالية لو فشل سجلّ التدقيق (fire-and-forget).
        /// </summary>
        private void LogSecurityAudit(string eventType, string tableName, string recordId, string details)
        {
            // Stamps the entry with App.AppSettings2.Default.CurrentUserID. Any exception from
            // creating the service or writing the entry is reported under the Security category
            // through TryLogException and then dropped. The save that came before it stays as it
            // is.
            try
            {
                var service = new AuditTrailService(this.xClsDb);
                service.Log(eventType, tableName, recordId, details, App.AppSettings2.Default.CurrentUserID, null, null);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Security,
                    "PermissionChecker.LogSecurityAudit", null, "PermissionChecker.cs",
                    "Security audit log write failed (eventType=" + eventType + ")",
                    null, tableName, recordId, RalveDor.Models.DaqiqErrorSeverity.Error);
            }
        }

        private string DescribePermissionDelta(DataTable before, DataTable after)
        {
            // Compares the before and after tables on PermissionFlagColumns, matching rows by form
            // name through AppFormsCatalog.NormalizeKey.
            return PermissionDeltaDescriber.Describe(before, after, PermissionFlagColumns, AppFormsCatalog.NormalizeKey);
        }

        /// <summary>
        /// The result of MelroliaPermissionRevision.Bump is what SaveUserPermissions and
        /// SaveRolePermissions return to their callers.
        /// </summary>
        private static bool BumpPermissionRevision() => MelroliaPermissionRevision.Bump();

        /// <summary>
        /// Replaces the user's rows for the forms in the incoming list only; rows for forms not in
        /// the list are kept. Steps: snapshot, normalize, delete and upsert in one transaction,
        /// bump the revision, audit.
        /// </summary>
        public bool SaveUserPermissions(int userId, IEnumerable<PermissionRecord> permissions)
        {
            EnsurePermissionSchema();

            // The snapshot is taken before the transaction so the audit can describe what changed.
            var before = GetUserPermissions(userId);

            var normalizedList = PermissionSchema.NormalizeRows(permissions, userId).ToList();

            // The form names that drive the delete are trimmed of blanks and deduplicated ignoring
            // case. Every normalized row is still upserted afterwards, whether or not its name is
            // blank.
            var targetForms = normalizedList
                .Select(p => p.FormName)
                .Where(fn => !string.IsNullOrWhiteSpace(fn))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            xClsDb.InTransaction(delegate()
            {
                if (targetForms.Count > 0)
                {
                    // Batching keeps each IN list to 50 parameters. Example: 120 forms give
                    // batches of 50, 50 and 20, so three DELETE statements. Parameter names
                    // restart at suffix 0 in each batch because each statement has its own
                    // parameter list.
                    const int batchSize = 50; // Split into batches of 50
                    for (int i = 0; i < targetForms.Count; i += batchSize)
                    {
                        var batch = targetForms.Skip(i).Take(batchSize).ToList();
                        var dps = new List<MySqlParameter>
                        {
                            new MySqlParameter(ParamUserId, MySqlDbType.Int32) { Value = userId }
                        };

                        var paramNames = new List<string>();
                        for (int j = 0; j < batch.Count; j++)
                        {
                            string pName = ParamFormName + j.ToString();
                            paramNames.Add(pName);
                            dps.Add(new MySqlParameter(pName, MySqlDbType.VarChar) { Value = batch[j] });
                        }

                        // Only the generated parameter names go into the SQL text. Form names are
                        // bound as VarChar parameter values.
                        string sqlDelete = SqlPermDeleteUserBatchPrefix + string.Join(SqlPermParams, paramNames) + SqlPermDeleteBatchSuffix;

                        xClsDb.RunSql(sqlDelete, dps.ToArray());
                    }
                }

                // The upserts run after the deletes, inside the same InTransaction delegate.
                foreach (PermissionRecord perm in normalizedList)
                {
                    SaveUserPermissionRecord(perm);
                }
            });

            // The revision is bumped only after InTransaction has returned.
            bool busted = BumpPermissionRevision();

            // Re-reads the rows after the save, so the audit delta reflects what is stored, not
            // the incoming list.
            var userAfter = GetUserPermissions(userId);
            LogSecurityAudit(SecurityAuditPermissionChange, TableUserPermission, userId.ToString(),
                $"{AuditSavedUserPrefix}{userId}{Localization2.UiStrings.PayTypeSeparator()}{DescribePermissionDelta(before, userAfter)}");
            return busted;
        }

        /// <summary>
        /// Role counterpart of SaveUserPermissions. After the transaction it also mirrors the
        /// change into linked users, before bumping the revision and auditing.
        /// </summary>
        public bool SaveRolePermissions(int roleId, IEnumerable<PermissionRecord> permissions)
        {
            EnsurePermissionSchema();

            var before = GetRolePermissions(roleId);

            // Rows are normalized with user id 0, because role rows are keyed by role id instead.
            var normalizedList = PermissionSchema.NormalizeRows(permissions, 0).ToList();

            var targetForms = normalizedList
                .Select(p => p.FormName)
                .Where(fn => !string.IsNullOrWhiteSpace(fn))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            xClsDb.InTransaction(delegate()
            {
                if (targetForms.Count > 0)
                {
                    const int batchSize = 50;
                    for (int i = 0; i < targetForms.Count; i += batchSize)
                    {
                        var batch = targetForms.Skip(i).Take(batchSize).ToList();
                        var dps = new List<MySqlParameter>
                        {
                            new MySqlParameter(ParamRoleId, MySqlDbType.Int32) { Value = roleId }
                        };

                        var paramNames = new List<string>();
                        for (int j = 0; j < batch.Count; j++)
                        {
                            string pName = ParamFormName + j.ToString();
                            paramNames.Add(pName);
                            dps.Add(new MySqlParameter(pName, MySqlDbType.VarChar) { Value = batch[j] });
                        }

                        string sqlDelete = SqlPermDeleteRoleBatchPrefix + string.Join(SqlPermParams, paramNames) + SqlPermDeleteBatchSuffix;

                        xClsDb.RunSql(sqlDelete, dps.ToArray());
                    }
                }

                foreach (PermissionRecord perm in normalizedList)
                {
                    SaveRolePermissionRecord(roleId, perm);
                }
            });

            // Receives the pre-save role snapshot. That snapshot decides which users were still
            // following the old role values and so may be overwritten.
            SyncUsersForRoleFormsToMatchRole(roleId, before);

            bool busted = BumpPermissionRevision();

            var roleAfter = GetRolePermissions(roleId);
            LogSecurityAudit(SecurityAuditRolePermissionChange, TableRolePermission, roleId.ToString(),
                $"{AuditSavedRolePrefix}{GetRoleName(roleId)}{AuditRoleNameRoleIdSep}{roleId}{AuditDeltaSep}{DescribePermissionDelta(before, roleAfter)}");
            return busted;
        }

        /// <summary>
        /// Resets a user to role defaults. Ids of zero or below are ignored.
        /// </summary>
        public void DeleteUserPermissions(int userId)
        {
            if (userId <= 0)
                return;

            EnsurePermissionSchema();

            xClsDb.InTransaction(delegate()
            {
                // The delete must come first. AssignDefaultRole copies the role rows only when the
                // user has zero rows left.
                xClsDb.RunSql(SqlPermDeleteAllUserRows,
                    new MySqlParameter[] {
                        new MySqlParameter(ParamUserId, MySqlDbType.Int32) { Value = userId }
                    });
                // Runs in the same transaction as the delete and seeds the user from the role with
                // one SQL statement.
                AssignDefaultRole(userId);
            });

            // Runs outside the transaction and adds any role forms still missing after the bulk
            // copy, matched by normalized form key.
            AddMissingUserPermissions(userId);
            BumpPermissionRevision();

            LogSecurityAudit(SecurityAuditPermissionReset, TableUserPermission, userId.ToString(),
                AuditResetUserPrefix + userId.ToString() + AuditResetUserSuffix);
        }

        /// <summary>
        /// Mirror rule, for every linked user and every form the role now has. If the user lacks
        /// the form, the current role row is copied. If the user row equals the old role row on
        /// every flag, it is overwritten with the new role row. Otherwise the user row counts as
        /// customized and is kept. Example: role CanEdit goes false→true. A user with false gets
        /// true; a user who already had true while the role had false is left unchanged.
        /// </summary>
        private void SyncUsersForRoleFormsToMatchRole(int roleId, DataTable roleBefore)
        {
            // Role ids of zero or below are skipped entirely.
            if (roleId <= 0)
                return;

            var roleNow = GetRolePermissions(roleId);
            var roleBeforeByKey = BuildPermissionRowsByFormKey(roleBefore);
            var roleNowByKey = BuildPermissionRowsByFormKey(roleNow);

            // The user-id query runs lazily, when this foreach starts enumerating.
            foreach (int uid in EnumerateUserIdsLinkedToRoleForMirror(roleId))
            {
                var userData = GetUserPermissions(uid);
                var userPermsByKey = BuildPermissionRowsByFormKey(userData);

                foreach (var kvp in roleNowByKey)
                {
                    string key = kvp.Key;
                    DataRow roleNowRow = kvp.Value;

                    // No user row for this form: the user receives the current role row.
                    if (!userPermsByKey.TryGetValue(key, out DataRow userRow))
                    {
                        SaveUserPermissionRecord(BuildPermissionRecord(roleNowRow, uid));
                        continue;
                    }

                    // A form missing from the old role snapshot does not match here, so an
                    // existing user row for it is left untouched.
                    if (roleBeforeByKey.TryGetValue(key, out DataRow roleBeforeRow)
                        && PermissionRowMatches(userRow, roleBeforeRow))
                    {
                        SaveUserPermissionRecord(BuildPermissionRecord(roleNowRow, uid));
                    }
                }

                // Fills any form still missing for this user from the user's current role, as
                // looked up by GetUserRoleId.
                AddMissingUserPermissions(uid);
            }
        }

        /// <summary>
        /// Seeds a user from the role only when the user has a role id above zero and no permission
        /// rows at all. Otherwise it does nothing, so existing rows are never overwritten.
        /// </summary>
        public void AssignDefaultRole(int userId)
        {
            EnsurePermissionSchema();

            int roleId = GetUserRoleId(userId);
            if (roleId <= 0)
                return;

            if (QueryScalarInt(userId) > 0)
                return;

            xClsDb.RunSql(SqlPermAssignDefaultRolePermissions,
                new MySqlParameter[] {
                    new MySqlParameter(ParamUserId, MySqlDbType.Int32) { Value = userId },
                    new MySqlParameter(ParamRoleId, MySqlDbType.Int32) { Value = roleId }
                });
        }

        /// <summary>
        /// يضيف صفوف الصلاحيات الناقصة للمستخدم من صلاحيات دوره.
        /// </summary>
        public void AddMissingUserPermissions(int userId)
        {
            // The schema check runs before the userId guard.
            EnsurePermissionSchema();
            if (userId <= 0)
                return;

            int rid = GetUserRoleId(userId);
            if (rid <= 0)
                return;

            // Keys are normalized and compared ignoring case, so a role form already present under
            // a differently cased name is not added again.
            var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in GetUserPermissions(userId).Rows)
            {
                string key = AppFormsCatalog.NormalizeKey(row[ColFormName]?.ToString());
                if (!string.IsNullOrWhiteSpace(key))
                    existingKeys.Add(key);
            }

            foreach (DataRow rr in GetRolePermissions(rid).Rows)
            {
                string key = AppFormsCatalog.NormalizeKey(rr[ColFormName]?.ToString());
                if (string.IsNullOrWhiteSpace(key) || existingKeys.Contains(key))
                    continue;

                SaveUserPermissionRecord(BuildPermissionRecord(rr, userId));
                // Adding the key here stops duplicate role rows for the same form from inserting
                // twice.
                existingKeys.Add(key);
            }
        }

        /// <summary>
        /// Sets up a role from an optional source role. Steps: copy the source's permissions,
        /// record the override, fill the catalog rows, ensure a policy, audit. All of this is
        /// skipped for role ids of zero or below.
        /// </summary>
        public void SaveUserOverride(int roleId, string grantSourceRole, int? sourceRoleId)
        {
            if (roleId <= 0)
                return;

            EnsurePermissionSchema();

            // Copying happens only for a positive source id; null or non-positive goes straight to
            // the catalog fill.
            if (sourceRoleId.HasValue && sourceRoleId.Value > 0)
            {
                xClsDb.RunSql(SqlPermCopyRolePermissions,
                    new MySqlParameter[] {
                        new MySqlParameter(ParamRoleId, MySqlDbType.Int32) { Value = roleId },
                        new MySqlParameter(ParamSourceRoleId, MySqlDbType.Int32) { Value = sourceRoleId.Value }
                    });

                // A failure to insert the override record is logged and does not stop the method;
                // the permission copy above has already run. The empty inner catch also drops any
                // failure of the logging call.
                try
                {
                    xClsDb.RunSql(SqlPermInsertRoleOverride,
                        new MySqlParameter[] {
                            new MySqlParameter(ParamRoleId, MySqlDbType.Int32) { Value = roleId },
                            new MySqlParameter(ParamSourceRoleId, MySqlDbType.Int32) { Value = sourceRoleId.Value },
                            new MySqlParameter(ParamGrantSource, MySqlDbType.VarChar) { Value = grantSourceRole ?? string.Empty }
                        });
                }
                catch (Exception ex)
                {
                    try
                    {
                        RalveDor.Models.DaqiqErrorHandling.LogException(ex, RalveDor.Models.DaqiqErrorCategory.Security,
                            LogSourceSaveUserOverride, null, "PermissionChecker.cs",
                            LogSaveUserOverrideFailedPrefix + roleId.ToString() + LogSaveUserOverrideFailedSuffix,
                            null, TableRolePolicy, roleId.ToString(), RalveDor.Models.DaqiqErrorSeverity.Error);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Writes defaults from BuildCatalogEntryPermission for every catalog entry the role
            // still lacks. It then creates a default policy only if the role has none.
            EnsureCatalogPermissionRowsForRole(roleId, grantSourceRole, AppFormsCatalog.AllEntries);
            EnsureRolePolicy(roleId);

            // The audit text records the grant source and either the copied-from role id or the
            // no-source marker.
            LogSecurityAudit(SecurityAuditRoleOverride, TableRoles, roleId.ToString(),
                AuditOverrideRolePrefix + (grantSourceRole ?? string.Empty) + AuditOverrideSourceSep
                + (sourceRoleId.HasValue && sourceRoleId.Value > 0 ? AuditOverrideCopiedFromPrefix + sourceRoleId.Value.ToString() : AuditOverrideNoSource));
        }

        private void EnsureCatalogPermissionRowsForRole(int roleId, string grantSourceRole, IEnumerable<PermissionCatalogEntry> entries)
        {
            // Existing form names are normalized before being added to the set.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in GetRolePermissions(roleId).Rows)
            {
                string key = AppFormsCatalog.NormalizeKey(row[ColFormName]?.ToString());
                if (!string.IsNullOrWhiteSpace(key))
                    existing.Add(key);
            }

            foreach (var entry in entries)
            {
                // The catalog entry's FormName is added to the set as given. Add returning false
                // skips a form that is already present or repeated in entries.
                if (!existing.Add(entry.FormName))
                    continue;

                SaveRolePermissionRecord(roleId, BuildCatalogEntryPermission(roleId, grantSourceRole, entry));
            }

            // The revision is bumped on every call, even when no row was inserted.
            BumpPermissionRevision();
        }

        private string GetRoleName(int roleId)
        {
            // Returns an empty string when the lookup yields null or DBNull, or when it throws; a
            // thrown exception is logged first. The result feeds audit text, policy defaults and
            // GetRolePolicy's fallback.
            try
            {
                object val = xClsDb.ExecuteScalar("SELECT RoleName FROM dbo_approles WHERE RoleID = @RoleID",
                    new MySqlParameter[] {
                        new MySqlParameter(ParamPolicyRoleId, MySqlDbType.Int32) { Value = roleId }
                    });
                return val == null || val == DBNull.Value ? string.Empty : Convert.ToString(val);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Security,
                    "PermissionChecker.GetRoleName", null, "PermissionChecker.cs",
                    "Resolve role name failed (roleId=" + roleId.ToString() + ")",
                    null, TableRoles, roleId.ToString(), RalveDor.Models.DaqiqErrorSeverity.Error);
                return string.Empty;
            }
        }

        private PermissionRecord BuildCatalogEntryPermission(int roleId, string grantSourceRole, PermissionCatalogEntry entry)
        {
            // Defaults start from CreateRecord(0, entry). FormMyInvoiceMain always gets view. A
            // grant source equal to SecurityGrantSourceRoleUser (trimmed, ignoring case) adds view
            // and edit on FormSetting, and one equal to SecurityGrantSourceRoleReport adds view on
            // FormReportsMenu.
            bool isOwner = IsOwnerRoleId(roleId);
            bool userRoleNamed = string.Equals((grantSourceRole ?? string.Empty).Trim(),
                SecurityGrantSourceRoleUser, StringComparison.OrdinalIgnoreCase);
            bool reportRoleNamed = string.Equals((grantSourceRole ?? string.Empty).Trim(),
                SecurityGrantSourceRoleReport, StringComparison.OrdinalIgnoreCase);

            var perm = PermissionSchema.CreateRecord(0, entry);

            if (string.Equals(entry.FormName, FormMyInvoiceMain, StringComparison.OrdinalIgnoreCase))
            {
                perm.CanView = true;
            }

            if (userRoleNamed && string.Equals(entry.FormName, FormSetting, StringComparison.OrdinalIgnoreCase))
            {
                perm.CanView = true;
                perm.CanEdit = true;
            }

            if (reportRoleNamed && string.Equals(entry.FormName, FormReportsMenu, StringComparison.OrdinalIgnoreCase))
            {
                perm.CanView = true;
            }

            // GrantAll is applied last, so the owner role's record ends with every grant
            // regardless of the earlier adjustments.
            if (isOwner)
            {
                perm.GrantAll();
            }

            return perm;
        }

        /// <summary>
        /// Copies a role row into a user record. UserID is set again after ApplyDataRowToRecord, so
        /// a user id carried in the row cannot replace the target user.
        /// </summary>
        private PermissionRecord BuildPermissionRecord(DataRow roleRow, int userId)
        {
            PermissionRecord perm = PermissionSchema.CreateRecord(userId, roleRow[ColFormName]?.ToString());
            PermissionSchema.ApplyDataRowToRecord(roleRow, perm);
            perm.UserID = userId;

            return perm;
        }

        /// <summary>
        /// Indexes rows by normalized form name, ignoring case. The first row for a key wins, blank
        /// keys are skipped, and a null table gives an empty dictionary.
        /// </summary>
        private Dictionary<string, DataRow> BuildPermissionRowsByFormKey(DataTable permissions)
        {
            var result = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            if (permissions == null)
                return result;

            foreach (DataRow row in permissions.Rows)
            {
                var key = AppFormsCatalog.NormalizeKey(row[ColFormName]?.ToString());
                if (string.IsNullOrWhiteSpace(key) || result.ContainsKey(key))
                    continue;

                result[key] = row;
            }

            return result;
        }

        /// <summary>
        /// Yields the user ids linked to the role one at a time, skipping DBNull values.
        /// </summary>
        private IEnumerable<int> EnumerateUserIdsLinkedToRoleForMirror(int roleId)
        {
            const string sql = SqlPermSelectUserIdsByRole;

            DataTable dt = new DataTable();
            xClsDb.GetData(sql,
                new[]
                {
                    new MySqlParameter(ParamRoleId, MySqlDbType.Int32) { Value = roleId }
                },
                dt);

            foreach (DataRow row in dt.Rows)
            {
                if (row[ColUsr1UserID] == DBNull.Value)
                    continue;

                yield return Convert.ToInt32(row[ColUsr1UserID]);
            }
        }

        /// <summary>
        /// Compares only the PermissionFlagColumns. A missing column or DBNull counts as false, so
        /// "absent" and false compare equal. A null row never matches, so it never triggers an
        /// overwrite.
        /// </summary>
        private bool PermissionRowMatches(DataRow userRow, DataRow roleRow)
        {
            if (userRow == null || roleRow == null)
                return false;

            foreach (string col in PermissionFlagColumns)
            {
                bool userValue = userRow.Table.Columns.Contains(col) && userRow[col] != DBNull.Value && Convert.ToBoolean(userRow[col]);
                bool roleValue = roleRow.Table.Columns.Contains(col) && roleRow[col] != DBNull.Value && Convert.ToBoolean(roleRow[col]);
                if (userValue != roleValue)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns 0 when the user has no role value. Callers treat a result of zero or below as
        /// "no role" and stop.
        /// </summary>
        public int GetUserRoleId(int userId)
        {
            object val = xClsDb.ExecuteScalar(SqlPermSelectUserRoleId,
                new MySqlParameter[]
                {
                    new MySqlParameter(ParamUserId, MySqlDbType.Int32) { Value = userId }
                });
            if (val != null && val != DBNull.Value)
                return Convert.ToInt32(val);
            return 0;
        }

        /// <summary>
        /// Parameter order is the owner id, then the normalized form name, then one Bit per flag.
        /// The owner id is perm.UserID for user rows and roleId for role rows. Normalizing the name
        /// here keeps stored keys aligned with NormalizeKey lookups.
        /// </summary>
        private MySqlParameter[] BuildParameters(PermissionRecord perm, bool isUserRecord, int roleId = 0)
        {
            var parameters = new List<MySqlParameter>();
            if (isUserRecord)
                parameters.Add(new MySqlParameter(ParamUserId, MySqlDbType.Int32) { Value = perm.UserID });
            else
                parameters.Add(new MySqlParameter(ParamRoleId, MySqlDbType.Int32) { Value = roleId });

            parameters.Add(new MySqlParameter(ParamFormName, MySqlDbType.VarChar) { Value = AppFormsCatalog.NormalizeKey(perm.FormName) });
            parameters.AddRange(new[]
            {
                new MySqlParameter(ParamCanView, MySqlDbType.Bit) { Value = perm.CanView },
                new MySqlParameter(ParamCanAdd, MySqlDbType.Bit) { Value = perm.CanAdd },
                new MySqlParameter(ParamCanEdit, MySqlDbType.Bit) { Value = perm.CanEdit },
                new MySqlParameter(ParamCanDelete, MySqlDbType.Bit) { Value = perm.CanDelete },
                new MySqlParameter(ParamCanChangePrice, MySqlDbType.Bit) { Value = perm.CanChangePrice },
                new MySqlParameter(ParamCanPrint, MySqlDbType.Bit) { Value = perm.CanPrint },
                new MySqlParameter(ParamCanReprint, MySqlDbType.Bit) { Value = perm.CanReprint },
                new MySqlParameter(ParamCanExport, MySqlDbType.Bit) { Value = perm.CanExport },
                new MySqlParameter(ParamCanApprove, MySqlDbType.Bit) { Value = perm.CanApprove },
                new MySqlParameter(ParamCanClosePeriod, MySqlDbType.Bit) { Value = perm.CanClosePeriod },
                new MySqlParameter(ParamCanSellCash, MySqlDbType.Bit) { Value = perm.CanSellCash },
                new MySqlParameter(ParamCanSellPartial, MySqlDbType.Bit) { Value = perm.CanSellPartial },
                new MySqlParameter(ParamCanSellCredit, MySqlDbType.Bit) { Value = perm.CanSellCredit },
                new MySqlParameter(ParamCanSellDelivery, MySqlDbType.Bit) { Value = perm.CanSellDelivery },
                new MySqlParameter(ParamCanBackdate, MySqlDbType.Bit) { Value = perm.CanBackdate },
                new MySqlParameter(ParamCanChangeInvoiceCode, MySqlDbType.Bit) { Value = perm.CanChangeInvoiceCode },
                new MySqlParameter(ParamCanDiscountHeader, MySqlDbType.Bit) { Value = perm.CanDiscountHeader },
                new MySqlParameter(ParamCanDiscountLine, MySqlDbType.Bit) { Value = perm.CanDiscountLine },
                new MySqlParameter(ParamCanSetExpenses, MySqlDbType.Bit) { Value = perm.CanSetExpenses },
                new MySqlParameter(ParamCanSetAdditions, MySqlDbType.Bit) { Value = perm.CanSetAdditions },
                new MySqlParameter(ParamCanSetTax, MySqlDbType.Bit) { Value = perm.CanSetTax },
                new MySqlParameter(ParamCanAllocateExpenses, MySqlDbType.Bit) { Value = perm.CanAllocateExpenses },
                new MySqlParameter(ParamCanSellBelowCost, MySqlDbType.Bit) { Value = perm.CanSellBelowCost },
                new MySqlParameter(ParamCanExceedCreditLimit, MySqlDbType.Bit) { Value = perm.CanExceedCreditLimit },
                new MySqlParameter(ParamRequireSupervisorHighDisc, MySqlDbType.Bit) { Value = perm.RequireSupervisorHighDisc },
                new MySqlParameter(ParamRequireSupervisorCreditOver, MySqlDbType.Bit) { Value = perm.RequireSupervisorCreditOver },
                new MySqlParameter(ParamRequireSupervisorEdit, MySqlDbType.Bit) { Value = perm.RequireSupervisorEdit },
                new MySqlParameter(ParamRequireSupervisorNavigate, MySqlDbType.Bit) { Value = perm.RequireSupervisorNavigate },
                new MySqlParameter(ParamRequireSupervisorChangePayType, MySqlDbType.Bit) { Value = perm.RequireSupervisorChangePayType },
                new MySqlParameter(ParamRequireSupervisorChangeCustomer, MySqlDbType.Bit) { Value = perm.RequireSupervisorChangeCustomer },
                new MySqlParameter(ParamRequireSupervisorBelowCost, MySqlDbType.Bit) { Value = perm.RequireSupervisorBelowCost },
                new MySqlParameter(ParamRequireSupervisorChangePrice, MySqlDbType.Bit) { Value = perm.RequireSupervisorChangePrice },
                new MySqlParameter(ParamCanSellNegativeStock, MySqlDbType.Bit) { Value = perm.CanSellNegativeStock },
                new MySqlParameter(ParamCanViewCost, MySqlDbType.Bit) { Value = perm.CanViewCost },
                new MySqlParameter(ParamCanViewProfit, MySqlDbType.Bit) { Value = perm.CanViewProfit },
                new MySqlParameter(ParamCanDeleteInvoiceLine, MySqlDbType.Bit) { Value = perm.CanDeleteInvoiceLine },
                new MySqlParameter(ParamCanChangePayTypeAfterSave, MySqlDbType.Bit) { Value = perm.CanChangePayTypeAfterSave },
                new MySqlParameter(ParamCanChangeCustomerAfterSave, MySqlDbType.Bit) { Value = perm.CanChangeCustomerAfterSave },
                new MySqlParameter(ParamCanGift, MySqlDbType.Bit) { Value = perm.CanGift },
                new MySqlParameter(ParamCanConvertQuotation, MySqlDbType.Bit) { Value = perm.CanConvertQuotation },
                new MySqlParameter(ParamCanPost, MySqlDbType.Bit) { Value = perm.CanPost },
                new MySqlParameter(ParamCanUnpost, MySqlDbType.Bit) { Value = perm.CanUnpost },
                new MySqlParameter(ParamCanVoid, MySqlDbType.Bit) { Value = perm.CanVoid },
                new MySqlParameter(ParamCanNavigate, MySqlDbType.Bit) { Value = perm.CanNavigate },
                new MySqlParameter(ParamCanChangeCashAccount, MySqlDbType.Bit) { Value = perm.CanChangeCashAccount },
                new MySqlParameter(ParamCanViewDashboardData, MySqlDbType.Bit) { Value = perm.CanViewDashboardData },
                new MySqlParameter(ParamCanUseForeignCurrency, MySqlDbType.Bit) { Value = perm.CanUseForeignCurrency },
                new MySqlParameter(ParamCanOverrideExchangeRate, MySqlDbType.Bit) { Value = perm.CanOverrideExchangeRate },
                new MySqlParameter(ParamCanOpenCashDrawer, MySqlDbType.Bit) { Value = perm.CanOpenCashDrawer },
                new MySqlParameter(ParamCanChangeCostCenter, MySqlDbType.Bit) { Value = perm.CanChangeCostCenter }
            });
            return parameters.ToArray();
        }

        #endregion

        #region Role policies

        /// <summary>
        /// Never returns null. When no row exists, only RoleID and the name from GetRoleName are
        /// set and every limit stays null. A failure while reading is logged and rethrown wrapped
        /// in InvalidOperationException.
        /// </summary>
        public RolePolicy GetRolePolicy(int roleId)
        {
            var policy = new RolePolicy { RoleID = roleId };
            try
            {
                var dt = new DataTable();
                xClsDb.GetData(SqlPermSelectRolePolicy,
                    new MySqlParameter[] {
                        new MySqlParameter(ParamPolicyRoleId, MySqlDbType.Int32) { Value = roleId }
                    },
                    dt);
                if (dt.Rows.Count == 0)
                {
                    policy.RoleName = GetRoleName(roleId);
                    return policy;
                }

                DataRow row = dt.Rows[0];
                // RoleName is read only when the result has that column; otherwise it is empty.
                policy.RoleName = row.Table.Columns.Contains(ColRoleName)
                    ? row[ColRoleName]?.ToString() ?? string.Empty
                    : string.Empty;
                policy.MaxDiscountPctLine = ReadDecimal(row, ColMaxDiscountPctLine);
                policy.MaxDiscountPctInvoice = ReadDecimal(row, ColMaxDiscountPctInvoice);
                policy.MaxPriceChangePct = ReadDecimal(row, ColMaxPriceChangePct);
                policy.MaxExpensesPct = ReadDecimal(row, ColMaxExpensesPct);
                policy.MaxGiftValuePct = ReadDecimal(row, ColMaxGiftValuePct);
                policy.BackdateMaxDays = ReadInt(row, ColBackdateMaxDays);
                policy.EditLockMinutes = ReadInt(row, ColEditLockMinutes);
                return policy;
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Security,
                    LogSourceGetRolePolicy, null, "PermissionChecker.cs",
                    LogGetRolePolicyFailedPrefix + roleId.ToString() + LogGetRolePolicyFailedSuffix,
                    null, TableRolePolicy, roleId.ToString(), RalveDor.Models.DaqiqErrorSeverity.Error);
                throw new InvalidOperationException(ErrorLoadRolePolicyPrefix + roleId.ToString() + ErrorLoadRolePolicySuffix, ex);
            }
        }

        /// <summary>
        /// Tolerant reader. A missing column, null, DBNull, blank text or unparseable text all give
        /// null, and a decimal is returned directly. Any other value is parsed from its
        /// invariant-culture string with NumberStyles.Any. Example: a double 12.5 becomes "12.5"
        /// and then 12.5m.
        /// </summary>
        private static decimal? ReadDecimal(DataRow row, string column)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column))
                return null;

            object value = row[column];
            if (value == null || value == DBNull.Value)
                return null;

            if (value is decimal d)
                return d;

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
                return null;

            if (decimal.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsed))
                return parsed;

            return null;
        }

        /// <summary>
        /// Reads through ReadDecimal. A value outside the int range gives null; fractions are
        /// truncated toward zero, so 7.9 gives 7 and -2.5 gives -2.
        /// </summary>
        private static int? ReadInt(DataRow row, string column)
        {
            decimal? value = ReadDecimal(row, column);
            if (!value.HasValue)
                return null;

            if (value.Value > int.MaxValue || value.Value < int.MinValue)
                return null;

            return (int)decimal.Truncate(value.Value);
        }

        /// <summary>
        /// Null limits are stored as 0, so a policy saved with nulls reads back as zeros, and a
        /// null RoleName is stored as empty. In the audit text, null limits print as empty strings.
        /// </summary>
        public void SaveRolePolicy(RolePolicy policy)
        {
            string sql = SqlPermUpsertRolePolicy;
            xClsDb.RunSql(sql, new MySqlParameter[]
            {
                new MySqlParameter(ParamPolicyRoleId, MySqlDbType.Int32) { Value = policy.RoleID },
                new MySqlParameter(ParamRoleName, MySqlDbType.VarChar) { Value = policy.RoleName ?? string.Empty },
                new MySqlParameter(ParamMaxDiscountPctLine, MySqlDbType.Decimal) { Value = policy.MaxDiscountPctLine ?? 0m },
                new MySqlParameter(ParamMaxDiscountPctInvoice, MySqlDbType.Decimal) { Value = policy.MaxDiscountPctInvoice ?? 0m },
                new MySqlParameter(ParamMaxPriceChangePct, MySqlDbType.Decimal) { Value = policy.MaxPriceChangePct ?? 0m },
                new MySqlParameter(ParamMaxExpensesPct, MySqlDbType.Decimal) { Value = policy.MaxExpensesPct ?? 0m },
                new MySqlParameter(ParamMaxGiftValuePct, MySqlDbType.Decimal) { Value = policy.MaxGiftValuePct ?? 0m },
                new MySqlParameter(ParamBackdateMaxDays, MySqlDbType.Int32) { Value = policy.BackdateMaxDays ?? 0 },
                new MySqlParameter(ParamEditLockMinutes, MySqlDbType.Int32) { Value = policy.EditLockMinutes ?? 0 }
            });

            // The revision is bumped after the upsert so that cached permissions see the new
            // limits.
            BumpPermissionRevision();

            LogSecurityAudit(SecurityAuditRolePolicyChange, TableRolePolicy, policy.RoleID.ToString(),
                AuditRolePolicyPrefix + (policy.RoleName ?? string.Empty)
                + AuditMaxDiscountLineLabel + policy.MaxDiscountPctLine.ToString()
                + AuditMaxDiscountInvoiceLabel + policy.MaxDiscountPctInvoice.ToString()
                + AuditMaxPriceChangeLabel + policy.MaxPriceChangePct.ToString()
                + AuditMaxExpensesLabel + policy.MaxExpensesPct.ToString()
                + AuditMaxGiftLabel + policy.MaxGiftValuePct.ToString()
                + AuditBackdateLabel + policy.BackdateMaxDays.ToString()
                + AuditEditLockLabel + policy.EditLockMinutes.ToString());
        }

        /// <summary>
        /// Ensures a policy for every role id the query returns. A role without a policy gets
        /// defaults from BuildDefaultRolePolicy.
        /// </summary>
        public void EnsureAllRolePolicies()
        {
            var dt = new DataTable();
            xClsDb.GetData(SqlPermSelectAllRoleIds, null, dt);
            foreach (DataRow row in dt.Rows)
            {
                EnsureRolePolicy(Convert.ToInt32(row[ColRoleID]));
            }
        }

        /// <summary>
        /// A default is created only when the count query yields null, DBNull or 0; an existing
        /// policy is never overwritten.
        /// </summary>
        private void EnsureRolePolicy(int roleId)
        {
            object val = xClsDb.ExecuteScalar(SqlPermCountRolePolicy,
                new MySqlParameter[]
                {
                    new MySqlParameter(ParamPolicyRoleId, MySqlDbType.Int32) { Value = roleId }
                });
            if (val == null || val == DBNull.Value || Convert.ToInt32(val) == 0)
            {
                SaveRolePolicy(BuildDefaultRolePolicy(roleId));
            }
        }

        private RolePolicy BuildDefaultRolePolicy(int roleId)
        {
            var policy = new RolePolicy { RoleID = roleId, RoleName = GetRoleName(roleId) };
            if (IsOwnerRoleId(roleId))
            {
                policy.MaxDiscountPctLine = 100m;
                policy.MaxDiscountPctInvoice = 100m;
                policy.MaxPriceChangePct = 100m;
                policy.MaxExpensesPct = 100m;
                policy.MaxGiftValuePct = 100m;
                policy.BackdateMaxDays = 365;
                policy.EditLockMinutes = 0;
            }
            else
            {
                policy.MaxDiscountPctLine = 10m;
                policy.MaxDiscountPctInvoice = 5m;
                policy.MaxPriceChangePct = 5m;
                policy.MaxExpensesPct = 2m;
                policy.MaxGiftValuePct = 1m;
                policy.BackdateMaxDays = 0;
                policy.EditLockMinutes = 120;
            }
            return policy;
        }

        #endregion
    }
}
