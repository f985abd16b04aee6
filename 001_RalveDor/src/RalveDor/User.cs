/*
 * Loads, saves and deletes user rows through parameterized MySQL queries against vw_users_full,
 * copying each row into the object's properties and keeping the raw result in the DataTable
 * fields. Loaders differ in how they select the row and react to no match: some leave properties
 * unchanged, others throw. Insert and Update trim the login name, turn MySQL duplicate-key errors
 * naming the user into a user-facing exception, then adjust per-user permissions through
 * PermissionRepository and clear the permission cache. Supervisor password checks go through
 * MelroliaLoginThrottle under one shared key, so failures against any supervisor count together.
 * Delete refuses UserID 1 and removes permission rows and the user row inside one transaction.
 */
using BCrypt.Net;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using MySql.Data.MySqlClient;
using PermissionPersistence;

namespace RalveDor
{
    /// <summary>
    /// Business object for USERS table.
    /// </summary>
    public partial class User : ClsStatic
    {
        // ---- Properties ----
        [Key] public int UserID { get; set; }
        [Required, MaxLength(100)] public string UserName { get; set; }
        [MaxLength(150)] public string FullName { get; set; }
        /// <summary>
        /// Holds a bcrypt hash, written as-is by Insert and Update, so SetPassword must run before
        /// saving a changed password.
        /// </summary>
        [Required, MaxLength(255)] public string PasswordHash { get; set; }
        public bool IsActive { get; set; }
        [MaxLength(50)] public string RoleName { get; set; }
        public int? RoleID { get; set; }
        public byte[] Image { get; set; }

        /// <summary>المستخدم الفرعي مرتبط بحساب صندوق — يختار الحركة ممن يُصرف له / إلى من يُسدّد عليه بدل الاختيار اليدوي</summary>
        public int? CashBoxID { get; set; }

        /// <summary>مركز التكلفة الافتراضي المرتبط بالمستخدم (مطلوب لجميع المصروفات والإيرادات)</summary>
        public int? DefaultCostCenterID { get; set; }

        // ---- Data containers ----
        public System.Data.DataTable Dt_Get = new System.Data.DataTable();
        public System.Data.DataTable Dt_Get_WithID = new System.Data.DataTable();
        public System.Data.DataTable Dt_Get_Lkp = new System.Data.DataTable();
        /// <summary>
        /// Unlike the other tables, dtRoles is filled in place rather than replaced with a new
        /// instance.
        /// </summary>
        public System.Data.DataTable dtRoles = new System.Data.DataTable();

        // ---- CRUD & helpers ----
        public void Data_Get()
        {
            string sql = User_SQL_Get();
            Dt_Get = new DataTable();
            xClsDb.GetData(sql, null, Dt_Get);
            // RecordsCount is set from the row count of the freshly loaded table.
            RecordsCount = Dt_Get.Rows.Count;
        }

        public void Data_Get_Lkp()
        {
            string sql = User_SQL_Get_Lkp();
            Dt_Get_Lkp = new DataTable();
            xClsDb.GetData(sql, null, Dt_Get_Lkp);
        }

        public void Data_Get_Lkp_Rols()
        {
            string sql = Role_SQL_Get_Lkp();
            xClsDb.GetData(sql, null, dtRoles);
            // The current RoleID is passed to the filter, so set RoleID before calling this.
            MelroliaBusinessTypeService.FilterRolesDataTable(dtRoles, RoleID);
        }

        public void Data_Get_WithID()
        {
            string sql = User_SQL_Get_WithID();
            var p = new MySqlParameter[] { new MySqlParameter(nameof(UserID), MySqlDbType.Int32) { Value = UserID } };
            Dt_Get_WithID = new DataTable();
            xClsDb.GetData(sql, p, Dt_Get_WithID);

            // With no matching row the properties keep their previous values and no exception is
            // raised.
            if (Dt_Get_WithID.Rows.Count > 0)
            {
                DataRow rw = Dt_Get_WithID.Rows[0];
                UserName = rw[nameof(UserName)].ToString();
                FullName = rw[nameof(FullName)].ToString();
                PasswordHash = rw[nameof(PasswordHash)] == DBNull.Value ? null : rw[nameof(PasswordHash)].ToString();
                RoleID = rw[nameof(RoleID)] == DBNull.Value ? (int?)null : Convert.ToInt32(rw[nameof(RoleID)]);
                IsActive = Convert.ToBoolean(rw[nameof(IsActive)]);
                CashBoxID = rw[nameof(CashBoxID)] == DBNull.Value ? (int?)null : Convert.ToInt32(rw[nameof(CashBoxID)]);
                // Tolerates a result without a DefaultCostCenterID column, leaving the property
                // null.
                DefaultCostCenterID = Dt_Get_WithID.Columns.Contains("DefaultCostCenterID") && rw["DefaultCostCenterID"] != DBNull.Value ? Convert.ToInt32(rw["DefaultCostCenterID"]) : (int?)null;
                Image = rw[nameof(Image)] == DBNull.Value ? null : (byte[])rw[nameof(Image)];
            }
        }

        public void GetUserData(string username)
        {
            string sql =
                "SELECT UserID, UserName, FullName, PasswordHash, RoleID, RoleName, IsActive, Image, CashBoxID, DefaultCostCenterID " +
                "FROM vw_users_full WHERE UserName = ?UserName LIMIT 1;";

            var p = new MySqlParameter[]
            {
                new MySqlParameter("?UserName", MySqlDbType.VarChar) { Value = username ?? string.Empty }
            };

            Dt_Get = new System.Data.DataTable();
            xClsDb.GetData(sql, p, Dt_Get);

            // When no row matches and the trimmed, lower-cased name equals one of the two
            // bootstrap login names, the row with the lowest UserID is loaded instead.
            if (Dt_Get.Rows.Count == 0 && !string.IsNullOrWhiteSpace(username))
            {
                string key = username.Trim().ToLowerInvariant();
                if (key == MelroliaSecurityBootstrapDefaults.BootstrapUser ||
                    key == MelroliaSecurityBootstrapDefaults.LegacyDisplayLogin)
                {
                    string firstRow =
                        "SELECT UserID, UserName, FullName, PasswordHash, RoleID, RoleName, IsActive, Image " +
                        "FROM vw_users_full ORDER BY UserID LIMIT 1;";
                    xClsDb.GetData(firstRow, null, Dt_Get);
                }
            }

            // Zero rows leaves every property unchanged; unlike GetUserDataById, no exception is
            // thrown.
            if (Dt_Get.Rows.Count > 0)
            {
                DataRow rw = Dt_Get.Rows[0];
                this.UserID = Convert.ToInt32(rw["UserID"]);
                this.UserName = rw["UserName"].ToString();
                this.FullName = rw["FullName"].ToString();
                this.PasswordHash = rw["PasswordHash"] == DBNull.Value ? null : rw["PasswordHash"].ToString();
                this.RoleID = rw["RoleID"] == DBNull.Value ? (int?)null : Convert.ToInt32(rw["RoleID"]);
                this.RoleName = rw["RoleName"] == DBNull.Value ? null : rw["RoleName"].ToString();
                this.IsActive = Convert.ToBoolean(rw["IsActive"]);
                this.CashBoxID = rw["CashBoxID"] == DBNull.Value ? (int?)null : Convert.ToInt32(rw["CashBoxID"]);
                this.DefaultCostCenterID = rw["DefaultCostCenterID"] == DBNull.Value ? (int?)null : Convert.ToInt32(rw["DefaultCostCenterID"]);
                this.Image = rw["Image"] == DBNull.Value ? null : (byte[])rw["Image"];
            }
        }

        /// <summary>
        /// Picks the active supervisor with the lowest UserID and throws if none exists; the query
        /// has no CashBoxID or DefaultCostCenterID columns, so ApplySupervisorRowState leaves both
        /// null.
        /// </summary>
        public void GetSupervisorData()
        {
            string sql = "SELECT UserID, UserName, FullName, PasswordHash, RoleID, RoleName, IsActive, Image FROM vw_users_full WHERE UPPER(TRIM(RoleName)) IN ('SupervisorStock', 'SuperVisor', 'Supervisor') AND IsActive = 1 ORDER BY UserID LIMIT 1;";
            Dt_Get = new DataTable();
            xClsDb.GetData(sql, null, Dt_Get);

            if (Dt_Get.Rows.Count > 0)
            {
                DataRow rw = Dt_Get.Rows[0];
                ApplySupervisorRowState(rw);
                return;
            }
            throw new Exception("لا توجد بيانات للسوبرفايزر (SupervisorStock) في النظام.");
        }

        /// <summary>منع تجربة كثيرة على كلمة مرور المشرف.</summary>
        public bool TryLoadSupervisorByPassword(string password)
        {
            // Same check, discarding the refusal message.
            return TryLoadSupervisorByPassword(password, out _);
        }

        /// <summary>عدد المحاولات الفاشلة في هذه الجلسة (1–5) بعد محاولة التحقق من كلمة المرور.</summary>
        public int LastSupervisorFailedAttempt { get; private set; }

        /// <summary>
        /// True only when the failure recorded by the latest call started a new lock.
        /// </summary>
        public bool LastSupervisorFailureLockedNow { get; private set; }

        public bool TryLoadSupervisorByPassword(string password, out string refusal)
        {
            refusal = null;
            // Both status properties are reset on every call, so they describe only the latest
            // attempt.
            LastSupervisorFailedAttempt = 0;
            LastSupervisorFailureLockedNow = false;
            // An empty password returns false without checking the lock or counting as a failure.
            if (string.IsNullOrEmpty(password))
                return false;

            // While locked, no query runs and no failure is counted; refusal carries the remaining
            // seconds.
            if (MelroliaLoginThrottle.IsLocked(MelroliaLoginThrottle.SupervisorKey, out int sec))
            {
                refusal = MelroliaLoginThrottle.LockedMessage(sec, "عملية التحقق");
                return false;
            }

            // Every active supervisor is loaded in UserID order and the password is tried against
            // each hash; the first match wins.
            string sql = "SELECT UserID, UserName, FullName, PasswordHash, RoleID, RoleName, IsActive, Image FROM vw_users_full WHERE UPPER(TRIM(RoleName)) IN ('SupervisorStock', 'SuperVisor', 'Supervisor') AND IsActive = 1 ORDER BY UserID";
            var dt = new System.Data.DataTable();
            xClsDb.GetData(sql, null, dt);

            foreach (System.Data.DataRow rw in dt.Rows)
            {
                string hash = Convert.ToString(rw["PasswordHash"]);
                if (string.IsNullOrWhiteSpace(hash)) continue;
                bool ok;
                try
                {
                    // A malformed stored hash throws here; catching it treats that row as a
                    // mismatch so the remaining supervisors are still checked.
                    ok = BCrypt.Net.BCrypt.Verify(password, hash, false, BCrypt.Net.HashType.SHA384);
                }
                catch
                {
                    ok = false;
                }
                if (!ok) continue;

                // Dt_Get receives the whole supervisor list, not only the matching row.
                Dt_Get = dt;
                ApplySupervisorRowState(rw);
                MelroliaLoginThrottle.RegisterSuccess(MelroliaLoginThrottle.SupervisorKey);
                return true;
            }

            // No match, including when no supervisor rows exist, counts one failure against the
            // shared key; the result is 1 to 5, and the fifth failure sets refusal.
            LastSupervisorFailedAttempt = MelroliaLoginThrottle.RegisterFailure(MelroliaLoginThrottle.SupervisorKey, out bool locked);
            LastSupervisorFailureLockedNow = locked;
            if (locked)
                refusal = MelroliaLoginThrottle.LockedNowMessage("عملية التحقق");
            return false;
        }

        /// <summary>
        /// Throws when the id has no row, so a successful return always means the properties were
        /// refreshed.
        /// </summary>
        public void GetUserDataById(int userId)
        {
            string sql = "SELECT UserID, UserName, FullName, PasswordHash, RoleID, RoleName, IsActive, Image, CashBoxID, DefaultCostCenterID FROM vw_users_full WHERE UserID = ?UserID";

            var p = new MySqlParameter[]
            {
                new MySqlParameter("?UserID", MySqlDbType.Int32) { Value = userId }
            };

            Dt_Get = new System.Data.DataTable();
            xClsDb.GetData(sql, p, Dt_Get);

            if (Dt_Get.Rows.Count > 0)
            {
                DataRow rw = Dt_Get.Rows[0];
                ApplySupervisorRowState(rw);
                return;
            }
            throw new Exception(string.Format("لا توجد بيانات للمستخدم رقم {0}.", userId));
        }

        /// <summary>كل ما يجب من نفس صفّ المستخدم (كلمة المرور + الدور + الصورة) في كائن واحد.</summary>
        private void ApplySupervisorRowState(System.Data.DataRow rw)
        {
            UserID = Convert.ToInt32(rw["UserID"]);
            UserName = rw["UserName"].ToString();
            FullName = rw["FullName"].ToString();
            PasswordHash = rw["PasswordHash"] == DBNull.Value ? null : rw["PasswordHash"].ToString();
            RoleID = rw["RoleID"] == DBNull.Value ? (int?)null : Convert.ToInt32(rw["RoleID"]);
            RoleName = rw["RoleName"] == DBNull.Value ? null : rw["RoleName"].ToString();
            IsActive = Convert.ToBoolean(rw["IsActive"]);
            CashBoxID = rw.Table.Columns.Contains("CashBoxID") && rw["CashBoxID"] != DBNull.Value ? Convert.ToInt32(rw["CashBoxID"]) : (int?)null;
            DefaultCostCenterID = rw.Table.Columns.Contains("DefaultCostCenterID") && rw["DefaultCostCenterID"] != DBNull.Value ? Convert.ToInt32(rw["DefaultCostCenterID"]) : (int?)null;
            Image = rw["Image"] == DBNull.Value ? null : (byte[])rw["Image"];
        }

        public void Insert()
        {
            // Trimming happens before validation and is stored back, so the saved name has no
            // surrounding spaces.
            UserName = NormalizeLoginKey(UserName);
            if (string.IsNullOrWhiteSpace(UserName))
            {
                throw new System.ArgumentException(
                    "اسم المستخدم (الدخول) لا يمكن أن يترك فارغاً أو يحتوي مسافات جانبية فحسب.",
                    nameof(UserName));
            }

            string sql = User_SQL_Insert();
            var par = new MySqlParameter[]
            {
                new MySqlParameter("?UserName",     MySqlDbType.VarChar) { Value = UserName ?? (object)DBNull.Value },
                new MySqlParameter("?FullName",     MySqlDbType.VarChar) { Value = FullName ?? (object)DBNull.Value },
                new MySqlParameter("?PasswordHash", MySqlDbType.VarChar) { Value = PasswordHash ?? (object)DBNull.Value },
                new MySqlParameter("?RoleID",       MySqlDbType.Int32)   { Value = RoleID.HasValue ? RoleID.Value : (object)DBNull.Value },
                new MySqlParameter("?IsActive",     MySqlDbType.Bit)     { Value = IsActive },
                new MySqlParameter("?Image",        MySqlDbType.LongBlob){ Value = (object)Image ?? DBNull.Value },
                new MySqlParameter("?CashBoxID",    MySqlDbType.Int32)   { Value = CashBoxID.HasValue ? CashBoxID.Value : (object)DBNull.Value },
                new MySqlParameter("?DefaultCostCenterID", MySqlDbType.Int32) { Value = DefaultCostCenterID.HasValue ? DefaultCostCenterID.Value : (object)DBNull.Value }
            };
            // Only duplicate-username MySQL errors are translated; any other exception propagates
            // unchanged.
            ExecuteWrapped(() =>
            {
                long id = xClsDb.ExecuteInsertGetId(sql, par);
                // UserID is updated only when the insert reports a positive id.
                if (id > 0) UserID = Convert.ToInt32(id);
            }, "فشل حفظ المستخدم. قد يكون اسم المستخدم مكرراً.");

            // Permission cleanup runs only for a saved user with a positive RoleID.
            if (UserID > 0 && RoleID != null && RoleID > 0)
            {
                PermissionRepository repository = new PermissionRepository();
                repository.DeleteUserPermissions(UserID);
            }

            // Invalidate cache
            PermissionService.InvalidateCache();
        }

        public void Update()
        {
            // Empty or whitespace-only names are rejected before any database call.
            UserName = NormalizeLoginKey(UserName);
            if (string.IsNullOrWhiteSpace(UserName))
            {
                throw new System.ArgumentException(
                    "اسم المستخدم (الدخول) لا يمكن أن يترك فارغاً أو يحتوي مسافات جانبية فحسب.",
                    nameof(UserName));
            }

            // Old Role ID
            string roleSql = "SELECT RoleID FROM vw_users_full WHERE UserID = ?UserID";
            int? oldRoleId = null;
            // The stored RoleID is read before the update so the old and new roles can be compared
            // afterwards.
            object roleObj = xClsDb.ExecuteScalar(roleSql, new[] { new MySqlParameter("?UserID", MySqlDbType.Int32) { Value = UserID } });
            if (roleObj != null && roleObj != DBNull.Value) oldRoleId = Convert.ToInt32(roleObj);

            // Update Users Table
            string sql = User_SQL_Update();
            var par = new MySqlParameter[]
            {
                new MySqlParameter("?UserName",     MySqlDbType.VarChar) { Value = UserName ?? (object)DBNull.Value },
                new MySqlParameter("?FullName",     MySqlDbType.VarChar) { Value = FullName ?? (object)DBNull.Value },
                new MySqlParameter("?PasswordHash", MySqlDbType.VarChar) { Value = PasswordHash ?? (object)DBNull.Value },
                new MySqlParameter("?RoleID",       MySqlDbType.Int32)   { Value = RoleID.HasValue ? RoleID.Value : (object)DBNull.Value },
                new MySqlParameter("?IsActive",     MySqlDbType.Bit)     { Value = IsActive },
                new MySqlParameter("?Image",        MySqlDbType.LongBlob){ Value = (object)Image ?? DBNull.Value },
                new MySqlParameter("?CashBoxID",    MySqlDbType.Int32)   { Value = CashBoxID.HasValue ? CashBoxID.Value : (object)DBNull.Value },
                new MySqlParameter("?DefaultCostCenterID", MySqlDbType.Int32) { Value = DefaultCostCenterID.HasValue ? DefaultCostCenterID.Value : (object)DBNull.Value },
                new MySqlParameter("?UserID",       MySqlDbType.Int32)   { Value = UserID }
            };
            ExecuteWrapped(() => xClsDb.RunSql(sql, par), "فشل تحديث بيانات المستخدم. قد يكون اسم المستخدم مكرراً.");

            PermissionRepository repository = new PermissionRepository();
            if (UserID > 0)
            {
                // Nullable comparison treats null versus a value as a change: old 3 and new 5, or
                // old null and new 3, call DeleteUserPermissions, while old 3 and new 3 call
                // AddMissingUserPermissions.
                if (oldRoleId != RoleID)
                    repository.DeleteUserPermissions(UserID);
                else
                    repository.AddMissingUserPermissions(UserID);
            }

            // Invalidate cache
            PermissionService.InvalidateCache();
        }

        public bool Delete()
        {
            // UserID 1 is refused before any database work.
            if (UserID == 1)
            {
                throw new InvalidOperationException(
                    "حساب المطوّر (Admin) مرجع مؤسسي للصلاحيات وقاعدة الروابط — لا يُسمح بحذفه من النظام. " +
                    "يمكن تغيير كلمة مروره واسمه المعروض من قاعدة البيانات إن لزم.");
            }

            // Delete user + all related rows in ONE transaction (referential integrity)
            xClsDb.InTransaction(DeleteUserWork);

            // also bust cache
            PermissionService.InvalidateCache();

            // Returns true whenever no exception was thrown.
            return true;
        }

        public void SetPassword(string plain)
        {
            // Whitespace-only input is rejected as well as null or empty.
            if (string.IsNullOrWhiteSpace(plain)) throw new ArgumentException("كلمة المرور مطلوبة", nameof(plain));
            // Hashes with work factor 11, so the hash embeds its own salt and cost.
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(plain, 11, false);
        }

        public bool VerifyPassword(string plain)
        {
            // Returns false when no hash is loaded; a malformed hash is not caught here, unlike in
            // the supervisor check.
            if (string.IsNullOrEmpty(PasswordHash)) return false;
            return BCrypt.Net.BCrypt.Verify(plain, PasswordHash, false, HashType.SHA384);
        }

        private static string NormalizeLoginKey(string s)
        {
            return (s ?? string.Empty).Trim();
        }

        private static bool IsDuplicateUsernameMySqlException(MySqlException my)
        {
            // MySQL error 1062 is a duplicate-entry violation; other error numbers are rejected
            // immediately.
            if (my == null || my.Number != 1062)
                return false;
            string m = my.Message ?? string.Empty;
            // Among 1062 errors, only those whose message names the unique index, the UserName
            // column, the troubleshooting routine or the Arabic field label count as duplicate
            // names.
            return m.IndexOf("UX_USERS_AUTHKEY", StringComparison.OrdinalIgnoreCase) >= 0
                   || m.IndexOf("UserName", StringComparison.OrdinalIgnoreCase) >= 0
                   || m.IndexOf("troubleshoot_login_duplicates", StringComparison.OrdinalIgnoreCase) >= 0
                   || m.IndexOf("اسم المستخدم", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsDuplicateUserNameException(Exception ex)
        {
            Exception cur = ex;
            // Walks the InnerException chain so a duplicate error wrapped by other layers is still
            // recognized.
            while (cur != null)
            {
                if (cur is MySqlException my && IsDuplicateUsernameMySqlException(my))
                    return true;
                cur = cur.InnerException;
            }
            return false;
        }

        private void ExecuteWrapped(Action work, string fallbackUserMessage)
        {
            // A null action does nothing.
            if (work == null) return;
            try
            {
                work();
            }
            catch (MySqlException my) when (IsDuplicateUsernameMySqlException(my))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "اسم المستخدم مُسجَّل مسبقاً (مع تجاهل حالة الأحرف الكبيرة والصغيرة). اختر اسماً آخر أو جرّب تشغيل في قاعدة البيانات: troubleshoot_login_duplicates.",
                    my));
            }
        }

        /// <summary>استعلام خفيف قبل فتح النموذج الجديد (اختياري).</summary>
        public bool IsDuplicateForInsert()
        {
            string key = NormalizeLoginKey(UserName);
            // Compares trimmed names under utf8mb4_general_ci, so " Ali " and "ali" count as the
            // same name.
            string sql = "SELECT COUNT(*) FROM vw_users_full WHERE TRIM(UserName) COLLATE utf8mb4_general_ci = TRIM(?UserName) COLLATE utf8mb4_general_ci;";
            var par = new[] { new MySqlParameter("?UserName", MySqlDbType.VarChar) { Value = key } };
            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, par)) > 0;
        }

        public bool IsDuplicateForUpdate()
        {
            string key = NormalizeLoginKey(UserName);
            // Excludes the user's own row so keeping an unchanged name is not reported as a
            // duplicate.
            string sql = "SELECT COUNT(*) FROM vw_users_full WHERE TRIM(UserName) COLLATE utf8mb4_general_ci = TRIM(?UserName) COLLATE utf8mb4_general_ci AND UserID <> ?UserID;";
            var par = new[]
            {
                new MySqlParameter("?UserName", MySqlDbType.VarChar) { Value = key },
                new MySqlParameter(nameof(UserID), MySqlDbType.Int32) { Value = UserID }
            };
            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, par)) > 0;
        }

        private void DeleteUserWork(MySqlConnection conn, MySqlTransaction trans)
        {
            // Permission rows are removed before the user row, inside the caller's transaction.
            using (var cmd = new MySqlCommand("DELETE FROM vw_user_permissions WHERE UserID = ?UserID;", conn, trans))
            {
                cmd.Parameters.Add(new MySqlParameter(nameof(UserID), MySqlDbType.Int32) { Value = UserID });
                cmd.ExecuteNonQuery();
            }

            using (var cmd = new MySqlCommand("DELETE FROM vw_users_full WHERE UserID = ?UserID;", conn, trans))
            {
                cmd.Parameters.Add(new MySqlParameter(nameof(UserID), MySqlDbType.Int32) { Value = UserID });
                cmd.ExecuteNonQuery();
            }
        }
    }
}
