/*
 * Manages workshop workers and drivers stored in the workshop_workers table: listing them, linking
 * each to a system user and a wage accrual account, saving their details, and setting or checking
 * a login PIN. Every method goes through the one DatabaseAccess instance, and writes that succeed
 * are recorded through AuditTrailService on that same instance. SaveWorker either updates a row in
 * place or inserts a new one with a generated WRK- code under a MySQL named lock. PINs are stored
 * as a random salt plus a SHA-256 hash, so SetPin and VerifyPin must trim and hash input the same
 * way through ComputePinHash.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using RalveDor.AppForms.Projects;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    // خدمة العاملين داخل الورشة (عمال + سائقين).
    public sealed class WorkshopWorkerService
    {
        /// <summary>
        /// The single connection helper shared by every query in this class; it is also handed to
        /// AuditTrailService so audit rows go through the same access layer.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>The worker-name column of GetWorkers.</summary>
        public string NameField => "display_name";

        /// <summary>
        /// Outcome of a save or PIN call; Success stays false unless a path sets it, and Message
        /// carries user-facing text for both failure and success.
        /// </summary>
        public sealed class SaveResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int WorkerId { get; set; }
            public string WorkerCode { get; set; }
        }

        public static void EnsureSchema()
        {
        }

        /// <summary>
        /// Includes has_pin as 0/1 instead of the hash itself, and COALESCEs the joined user and
        /// account names to empty strings so callers get '' rather than DBNull when a link is
        /// missing. Active workers sort first, then by display_name; with includeInactive false the
        /// WHERE clause drops inactive rows entirely.
        /// </summary>
        public DataTable GetWorkers(bool includeInactive)
        {
            EnsureSchema();
            var dt = new DataTable();
            _db.GetData(@"SELECT w.worker_id, w.worker_code, w.display_name, w.phone,
                    w.role_title, w.is_driver, w.daily_rate, w.national_id, w.notes,
                    w.is_active, w.user_id,
                    COALESCE(u.username, '') AS user_name, COALESCE(u.fullname, '') AS user_fullname,
                    CASE WHEN w.pin_hash IS NULL THEN 0 ELSE 1 END AS has_pin,
                    COALESCE(w.wage_account_id, 0) AS wage_account_id,
                    COALESCE(a.name, '') AS wage_account_name
                FROM workshop_workers w
                LEFT JOIN users u ON u.user_id = w.user_id
                LEFT JOIN accounts a ON a.id = w.wage_account_id
                " + (includeInactive ? string.Empty : "WHERE w.is_active = 1") + @"
                ORDER BY w.is_active DESC, w.display_name;", null, dt);
            return dt;
        }

        /// <summary>
        /// Columns are aliased to id, code and name for list binding; is_active is not part of the
        /// filter, so inactive drivers appear as well.
        /// </summary>
        public DataTable GetDrivers()
        {
            EnsureSchema();
            var dt = new DataTable();
            // Only workers flagged as drivers are returned.
            _db.GetData(@"SELECT worker_id AS id, worker_code AS code, display_name AS name
                FROM workshop_workers WHERE is_driver = 1 ORDER BY display_name;", null, dt);
            return dt;
        }

        // ينشئ خطة حسابات المستحقات المنفصلة للعامل إن لم تكن مرتبطة، ويعيدها.
        public int EnsureWorkerAccrualAccount(int workerId, string workerName, int currentUserId)
        {
            // Returns the linked accrual account id, creating and linking one only when the worker
            // has none. A null scalar means no row exists, so it throws; DBNull or a value of 0
            // both count as unlinked and fall through to creation.
            EnsureSchema();
            if (workerId <= 0)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("اختر عاملًا أو سائقًا أولًا."));
            }

            // Either of the two permissions is enough to create the account.
            if (!(PermissionService.Has("quickAccounts.Manage", PermAction.Add)
                  || PermissionService.Has("accountTree.Manage", PermAction.Add)))
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا تملك صلاحية إنشاء حساب مستحقات."));
            }

            var existing = _db.ExecuteScalar(
                "SELECT wage_account_id FROM workshop_workers WHERE worker_id = @id LIMIT 1;",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = workerId });
            if (existing == null)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("العامل غير موجود."));
            }

            if (existing != DBNull.Value)
            {
                var current = Convert.ToInt32(existing);
                if (current > 0)
                {
                    return current;
                }
            }

            var acctSvc = new ProjectOperationsService();
            // The account name falls back to the numeric id when no name is given, e.g. worker 7
            // with a blank name gives the suffix "7".
            var acctName = "حساب مستحقات: " + (string.IsNullOrWhiteSpace(workerName) ? workerId.ToString() : workerName.Trim());
            var newId = acctSvc.CreateAccruedWagesAccount(acctName);
            // The worker row is only updated when creation returned a positive id; otherwise that
            // non-positive value is returned as is and the worker stays unlinked.
            if (newId > 0)
            {
                _db.RunSql("UPDATE workshop_workers SET wage_account_id = @acc WHERE worker_id = @id;",
                    new MySqlParameter("@acc", MySqlDbType.Int32) { Value = newId },
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = workerId });
            }
            return newId;
        }

        // ── الربط مع النظام ────────────────────────────────────────────────────────
        public DataRow GetWorkerByUserId(int userId)
        {
            EnsureSchema();
            // Non-positive ids return null without a query; a user linked only to an inactive
            // worker also yields null, since only active rows are matched.
            if (userId <= 0) return null;
            var dt = new DataTable();
            _db.GetData(@"SELECT * FROM workshop_workers WHERE user_id = @uid AND is_active = 1 LIMIT 1;",
                new[] { new MySqlParameter("@uid", MySqlDbType.Int32) { Value = userId } }, dt);
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        // المستخدمون غير المرتبطين بأي عامل (لاختيار ربط الواجهة).
        public DataTable GetLinkableUsers(int currentWorkerId)
        {
            EnsureSchema();
            var dt = new DataTable();
            // The IS NOT NULL filter matters: a NULL inside a NOT IN list would make the condition
            // unknown for every user and return nothing. Users linked to currentWorkerId stay in
            // the list so the current link can still be shown; passing 0 for a new worker hides
            // every user already linked.
            _db.GetData(@"SELECT u.user_id, u.username, u.fullname
                FROM users u
                WHERE u.user_id NOT IN (SELECT user_id FROM workshop_workers WHERE user_id IS NOT NULL AND worker_id <> @wid)
                ORDER BY u.username;",
                new[] { new MySqlParameter("@wid", MySqlDbType.Int32) { Value = currentWorkerId } }, dt);
            return dt;
        }

        public SaveResult SaveWorker(int workerId, string displayName, bool isActive, int? userId, int? accountId,
            int currentUserId)
        {
            // Short form that passes null texts, isDriver false and a rate of 0. Because the
            // update path writes every column, calling it with an existing workerId clears phone,
            // role, national id and notes to NULL and sets is_driver and daily_rate to 0.
            return SaveWorker(workerId, displayName, isActive, userId, accountId,
                null, null, false, 0m, null, null, currentUserId);
        }

        public SaveResult SaveWorker(int workerId, string displayName, bool isActive, int? userId, int? accountId,
            string phone, string roleTitle, bool isDriver, decimal dailyRate, string nationalId, string notes,
            int currentUserId)
        {
            EnsureSchema();

            var result = new SaveResult { WorkerId = workerId };
            // Null texts become empty and are trimmed; further down, empty values are stored as
            // NULL rather than ''.
            displayName = (displayName ?? string.Empty).Trim();
            phone = (phone ?? string.Empty).Trim();
            roleTitle = (roleTitle ?? string.Empty).Trim();
            nationalId = (nationalId ?? string.Empty).Trim();
            notes = (notes ?? string.Empty).Trim();
            if (displayName.Length == 0)
            {
                result.Message = "ادخل اسم العامل أو السائق.";
                return result;
            }
            // Length is checked after trimming, so 150 characters of real text is the upper bound.
            if (displayName.Length > 150)
            {
                result.Message = "اسم العامل أو السائق أطول من 150 حرفًا.";
                return result;
            }

            try
            {
                // Rejects linking one system user to two workers. For a new worker @wid is 0, so
                // any existing link to this user counts as a conflict.
                if (userId.HasValue && userId.Value > 0)
                {
                    var conflict = _db.ExecuteScalar(
                        "SELECT display_name FROM workshop_workers WHERE user_id = @uid AND worker_id <> @wid LIMIT 1;",
                        new MySqlParameter("@uid", MySqlDbType.Int32) { Value = userId.Value },
                        new MySqlParameter("@wid", MySqlDbType.Int32) { Value = workerId });
                    if (conflict != null && !Convert.IsDBNull(conflict))
                    {
                        result.Message = "مستخدم النظام هذا مرتبط بالفعل بعامل آخر: " + Convert.ToString(conflict) + ".";
                        return result;
                    }
                }

                if (workerId > 0)
                {
                    // Ids of zero or less for user and account are written as NULL, which unlinks
                    // them.
                    _db.RunSql(@"UPDATE workshop_workers SET display_name = @n, is_active = @act,
                            user_id = @uid, wage_account_id = @acc,
                            phone = @ph, role_title = @role, is_driver = @drv, daily_rate = @rate,
                            national_id = @nid, notes = @note
                        WHERE worker_id = @id;",
                        new MySqlParameter("@n", MySqlDbType.VarChar) { Value = displayName },
                        new MySqlParameter("@act", MySqlDbType.Int32) { Value = isActive ? 1 : 0 },
                        new MySqlParameter("@uid", MySqlDbType.Int32)
                            { Value = userId.HasValue && userId.Value > 0 ? (object)userId.Value : DBNull.Value },
                        new MySqlParameter("@acc", MySqlDbType.Int32)
                            { Value = accountId.HasValue && accountId.Value > 0 ? (object)accountId.Value : DBNull.Value },
                        new MySqlParameter("@ph", MySqlDbType.VarChar) { Value = string.IsNullOrEmpty(phone) ? (object)DBNull.Value : phone },
                        new MySqlParameter("@role", MySqlDbType.VarChar) { Value = string.IsNullOrEmpty(roleTitle) ? (object)DBNull.Value : roleTitle },
                        new MySqlParameter("@drv", MySqlDbType.Int32) { Value = isDriver ? 1 : 0 },
                        new MySqlParameter("@rate", MySqlDbType.Decimal) { Value = dailyRate },
                        new MySqlParameter("@nid", MySqlDbType.VarChar) { Value = string.IsNullOrEmpty(nationalId) ? (object)DBNull.Value : nationalId },
                        new MySqlParameter("@note", MySqlDbType.VarChar) { Value = string.IsNullOrEmpty(notes) ? (object)DBNull.Value : notes },
                        new MySqlParameter("@id", MySqlDbType.Int32) { Value = workerId });

                    // The code is not editable here, so it is read back from the row to fill the
                    // result and the audit text.
                    result.WorkerCode = Convert.ToString(_db.ExecuteScalar(
                        "SELECT worker_code FROM workshop_workers WHERE worker_id = @id;",
                        new MySqlParameter("@id", MySqlDbType.Int32) { Value = workerId }));
                    result.Success = true;
                    result.Message = "تم تحديث بيانات العامل \"" + displayName + "\".";
                }
                else
                {
                    // EXCLUSIVE FOR UPDATE لا يمنع القراءة العادية؛ قفل اسم صريح
                    // يمنع ولادة رمزين متماثلين عند تسجيل عاملين في الوقت نفسه.
                    _db.InConnection(new Action(() =>
                    {
                        // MySQL GET_LOCK returns 1 when the named lock is taken, 0 after the
                        // 30-second wait runs out, and NULL on error; anything but 1 ends this
                        // path with Success still false.
                        var lockResult = _db.ExecuteScalar("SELECT GET_LOCK('daqiq:worker_code', 30);");
                        if (lockResult == null || lockResult == DBNull.Value || Convert.ToInt32(lockResult) != 1)
                        {
                            result.Message = "تعذر الحصول على قفل توليد رمز العامل. أعد المحاولة.";
                            return;
                        }
                        try
                        {
                            // The next code comes from the highest worker_id plus one, read FOR
                            // UPDATE inside the transaction, so the lock and the transaction
                            // together keep concurrent inserts from picking the same number.
                            _db.InTransaction((c, t) =>
                            {
                                var maxId = _db.ExecuteScalar(
                                    "SELECT COALESCE(MAX(worker_id), 0) FROM workshop_workers FOR UPDATE;");
                                var newId = (maxId == null || maxId == DBNull.Value ? 0 : Convert.ToInt32(maxId)) + 1;
                                // The format pads to at least three digits: a max id of 41 gives
                                // newId 42 and "WRK-042", while 1234 gives "WRK-1234".
                                var code = string.Format("WRK-{0:000}", newId);
                                _db.RunSql(@"INSERT INTO workshop_workers (worker_code, display_name, is_active, user_id, wage_account_id,
                                            phone, role_title, is_driver, daily_rate, national_id, notes, created_by)
                                        VALUES (@code, @n, @act, @uid, @acc, @ph, @role, @drv, @rate, @nid, @note, @user);",
                                    new MySqlParameter("@code", MySqlDbType.VarChar) { Value = code },
                                    new MySqlParameter("@n", MySqlDbType.VarChar) { Value = displayName },
                                    new MySqlParameter("@act", MySqlDbType.Int32) { Value = isActive ? 1 : 0 },
                                    new MySqlParameter("@uid", MySqlDbType.Int32)
                                        { Value = userId.HasValue && userId.Value > 0 ? (object)userId.Value : DBNull.Value },
                                    new MySqlParameter("@acc", MySqlDbType.Int32)
                                        { Value = accountId.HasValue && accountId.Value > 0 ? (object)accountId.Value : DBNull.Value },
                                    new MySqlParameter("@ph", MySqlDbType.VarChar) { Value = string.IsNullOrEmpty(phone) ? (object)DBNull.Value : phone },
                                    new MySqlParameter("@role", MySqlDbType.VarChar) { Value = string.IsNullOrEmpty(roleTitle) ? (object)DBNull.Value : roleTitle },
                                    new MySqlParameter("@drv", MySqlDbType.Int32) { Value = isDriver ? 1 : 0 },
                                    new MySqlParameter("@rate", MySqlDbType.Decimal) { Value = dailyRate },
                                    new MySqlParameter("@nid", MySqlDbType.VarChar) { Value = string.IsNullOrEmpty(nationalId) ? (object)DBNull.Value : nationalId },
                                    new MySqlParameter("@note", MySqlDbType.VarChar) { Value = string.IsNullOrEmpty(notes) ? (object)DBNull.Value : notes },
                                    new MySqlParameter("@user", MySqlDbType.Int32)
                                        { Value = currentUserId > 0 ? (object)currentUserId : DBNull.Value });

                                // WorkerId is taken from LAST_INSERT_ID while the code comes from
                                // the MAX-based number, so the two are separate values.
                                result.WorkerId = Convert.ToInt32(_db.ExecuteScalar("SELECT LAST_INSERT_ID();"));
                                result.WorkerCode = code;
                                result.Success = true;
                                result.Message = "تم تسجيل العامل \"" + displayName + "\" برقم " + code + ".";
                            });
                        }
                        finally
                        {
                            // RELEASE_LOCK runs in finally so the named lock is freed even when
                            // the transaction throws; a failure to release is only logged, letting
                            // the original exception or result stand.
                            try { _db.ExecuteScalar("SELECT RELEASE_LOCK('daqiq:worker_code');"); }
                            catch (Exception releaseErr)
                            {
                                DaqiqErrorHandling.TryLogException(releaseErr, DaqiqErrorCategory.Concurrency, "WorkshopWorkerService.SaveWorker.releaseCodeLock", null, nameof(WorkshopWorkerService), "releaseCodeLock", null, null, null, DaqiqErrorSeverity.Error);
                            }
                        }
                    }));
                }

                // Only successful saves are audited. For example, an active driver with rate 12.5
                // and user 3 produces a line listing the code, name, active state, driver, "12.5"
                // and user 3.
                if (result.Success)
                {
                    new AuditTrailService(_db).Log(
                        "HR", "WorkshopWorker", Convert.ToString(result.WorkerId),
                        "رمز " + result.WorkerCode + ", " + displayName + ", "
                        + (isActive ? "نشط" : "موقوف") + (isDriver ? ", سائق" : string.Empty)
                        + (dailyRate > 0 ? string.Format(", أجر يومي {0:0.##}", dailyRate) : string.Empty)
                        + (userId.HasValue && userId.Value > 0 ? string.Format(", مستخدم {0}", userId.Value) : string.Empty)
                        + (accountId.HasValue && accountId.Value > 0 ? string.Format(", حساب مستحقات {0}", accountId.Value) : string.Empty),
                        currentUserId);
                }
                return result;
            }
            catch (MySqlException ex) when (ex.Number == 1062)
            {
                // MySQL error 1062 is a duplicate-key violation; it is reported as a code clash so
                // the user can simply retry.
                result.Message = "يوجد عامل مسجل بنفس الرمز. أعد المحاولة.";
                return result;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and turned into a generic message instead of being
                // rethrown.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business,
                    "WorkshopWorkerService.SaveWorker", null, nameof(WorkshopWorkerService),
                    "SaveWorker", null, null, null, DaqiqErrorSeverity.Error);
                result.Message = "تعذر حفظ بيانات العامل.";
                return result;
            }
        }

        // ضبط PIN الدخول (SHA-256 مع salt عشوائي) لعامل داخل الورشة.
        public SaveResult SetPin(int workerId, string pin, int currentUserId)
        {
            var result = new SaveResult { WorkerId = workerId };
            pin = (pin ?? string.Empty).Trim();
            // Only the trimmed length is checked (4 to 12 characters); the characters themselves
            // are not limited to digits.
            if (pin.Length < 4 || pin.Length > 12)
            {
                result.Message = "اختر PIN من 4 إلى 12 خانة.";
                return result;
            }

            try
            {
                // A fresh 32-character hex salt on every call, so setting the same PIN twice
                // stores different hashes.
                var salt = Guid.NewGuid().ToString("N");
                var hash = ComputePinHash(salt, pin);
                // Hash and salt are written together; VerifyPin needs both to recompute the hash.
                _db.RunSql("UPDATE workshop_workers SET pin_hash = @h, pin_salt = @s WHERE worker_id = @id;",
                    new MySqlParameter("@h", MySqlDbType.VarChar) { Value = hash },
                    new MySqlParameter("@s", MySqlDbType.VarChar) { Value = salt },
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = workerId });

                new AuditTrailService(_db).Log("HR", "WorkshopWorker", Convert.ToString(workerId),
                    "ضبط PIN دخول داخل الورشة", currentUserId);

                result.Success = true;
                result.Message = "تم ضبط PIN للعامل.";
                return result;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business,
                    "WorkshopWorkerService.SetPin", null, nameof(WorkshopWorkerService),
                    "SetPin", null, null, null, DaqiqErrorSeverity.Error);
                result.Message = "تعذر ضبط الـ PIN.";
                return result;
            }
        }

        public SaveResult ClearPin(int workerId, int currentUserId)
        {
            var result = new SaveResult { WorkerId = workerId };
            try
            {
                // Setting pin_hash to NULL is what makes GetWorkers report has_pin as 0 and
                // VerifyPin return false.
                _db.RunSql("UPDATE workshop_workers SET pin_hash = NULL, pin_salt = NULL WHERE worker_id = @id;",
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = workerId });

                new AuditTrailService(_db).Log("HR", "WorkshopWorker", Convert.ToString(workerId),
                    "إزالة PIN دخول داخل الورشة", currentUserId);

                result.Success = true;
                result.Message = "تم إلغاء تفعيل PIN للعامل.";
                return result;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business,
                    "WorkshopWorkerService.ClearPin", null, nameof(WorkshopWorkerService),
                    "ClearPin", null, null, null, DaqiqErrorSeverity.Error);
                result.Message = "تعذر إزالة الـ PIN.";
                return result;
            }
        }

        // التحقق من PIN داخل الورشة.
        public bool VerifyPin(int workerId, string pin)
        {
            try
            {
                var dt = new DataTable();
                _db.GetData("SELECT pin_hash, pin_salt FROM workshop_workers WHERE worker_id = @id LIMIT 1;",
                    new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = workerId } }, dt);
                // An unknown worker fails verification rather than throwing.
                if (dt.Rows.Count == 0) return false;
                // Convert.ToString turns DBNull into an empty string, so a cleared PIN gives an
                // empty hash and the check below rejects it.
                var storedHash = Convert.ToString(dt.Rows[0]["pin_hash"]);
                var storedSalt = Convert.ToString(dt.Rows[0]["pin_salt"]);
                if (string.IsNullOrEmpty(storedHash)) return false;
                // The input is trimmed exactly as in SetPin, otherwise surrounding spaces would
                // produce a different hash; the hex comparison ignores case.
                return string.Equals(storedHash, ComputePinHash(storedSalt, (pin ?? string.Empty).Trim()),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Errors are logged and treated as a failed check, so callers only ever see true
                // or false.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business,
                    "WorkshopWorkerService.VerifyPin", null, nameof(WorkshopWorkerService),
                    "VerifyPin", null, null, null, DaqiqErrorSeverity.Error);
                return false;
            }
        }

        private static string ComputePinHash(string salt, string pin)
        {
            using (var sha = SHA256.Create())
            {
                // The salt is placed before the PIN and both are UTF-8 encoded; changing this
                // order or encoding would make every stored hash stop matching.
                var bytes = Encoding.UTF8.GetBytes((salt ?? string.Empty) + (pin ?? string.Empty));
                // BitConverter gives uppercase byte pairs split by dashes; removing the dashes
                // leaves 64 hex characters for the 32-byte SHA-256 digest.
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
            }
        }
    }
}
