/*
 * Blocks movements on a store while a stock-count session for it is open. Sessions are rows in
 * CompanyStockCountSessions whose Status text marks them open, posted or released. OpenSession
 * first releases expired open rows, then either extends the caller's existing session or inserts a
 * new one. CloseSession sets a closing status on the matching open rows. EnsureStoreWritable
 * throws the message built by BuildFrozenMessage whenever GetOpenSession finds an open row.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    public static class StockCountFreezeService
    {
        public const string StatusOpen = "مفتوحة";
        public const string StatusPosted = "معتمدة";
        public const string StatusReleased = "محررة";
        public const int DefaultSessionMinutes = 240;
        public const string AuditActionFreezeReleasedBySupervisor = "STOCK_COUNT_FREEZE_RELEASED";

        /// <summary>
        /// True only for the operation type codes 90 and 91.
        /// </summary>
        public static bool IsStockCountOpType(int opType)
        {
            return opType == 90
                || opType == 91;
        }

        /// <summary>
        /// Returns null for a null db, a store id of zero or less, or when no open row exists. The
        /// query ignores ExpiresAt, so an expired row still counts as open until its status
        /// changes. LIMIT 1 without ORDER BY reads just one row if several are open.
        /// </summary>
        public static StockCountSession GetOpenSession(DatabaseAccess db, int storeId)
        {
            if (db == null || storeId <= 0) return null;

            DataTable t = new DataTable();
            db.GetData(
                "SELECT SessionID, StoreID, StoreName, StartedAt, ExpiresAt, Status, StartedBy, StartedByName " +
                "FROM CompanyStockCountSessions WHERE StoreID = @p_store AND Status = @p_status LIMIT 1",
                new MySqlParameter[] { new MySqlParameter("p_store", MySqlDbType.Int32) { Value = storeId },
                                       new MySqlParameter("p_status", MySqlDbType.VarChar) { Value = StatusOpen } },
                t);
            if (t.Rows.Count == 0) return null;

            DataRow r = t.Rows[0];
            return new StockCountSession
            {
                SessionID = Convert.ToInt64(r["SessionID"]),
                StoreID = Convert.ToInt32(r["StoreID"]),
                StoreName = Convert.ToString(r["StoreName"]),
                StartedAt = Convert.ToDateTime(r["StartedAt"]),
                ExpiresAt = Convert.ToDateTime(r["ExpiresAt"]),
                StartedBy = Convert.ToInt32(r["StartedBy"]),
                StartedByName = Convert.ToString(r["StartedByName"])
            };
        }

        /// <summary>
        /// Throws when the store has an open stock-count session.
        /// </summary>
        public static void EnsureStoreWritable(DatabaseAccess db, int storeId)
        {
            // With a null db or an invalid store id, GetOpenSession returns null and the method
            // returns without throwing.
            StockCountSession s = GetOpenSession(db, storeId);
            if (s == null) return;
            throw new InvalidOperationException(BuildFrozenMessage(s));
        }

        public static string BuildFrozenMessage(StockCountSession s)
        {
            // s must not be null. A blank store name shows as "#" plus the id, and a blank starter
            // name drops the starter part. Lines are joined with "\r\n", and the last one shows
            // ExpiresAt.
            string storeName = string.IsNullOrWhiteSpace(s.StoreName) ? "#" + s.StoreID : s.StoreName;
            string who = string.IsNullOrWhiteSpace(s.StartedByName)
                ? string.Empty
                : "  —  بواسطة (" + s.StartedByName + ")";
            return "الجرد المستمر مفتوح في المخزن «" + storeName + "»" + who +
                "\r\nبدأ: " + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDateTime(s.StartedAt) +
                "\r\nأي حركة على هذا المخزن ممنوعة حتى اعتماد الجرد أو إغلاقه من مشرف." +
                "\r\nنتائج الجرد: " + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDateTime(s.ExpiresAt);
        }

        public static long OpenSession(DatabaseAccess db, int storeId, int userId, int minutes = DefaultSessionMinutes)
        {
            if (db == null) throw new ArgumentNullException("db");
            if (storeId <= 0) throw new InvalidOperationException("اختر مخزناً صحيحاً.");
            // Example: minutes 0 or −5 becomes DefaultSessionMinutes, 240.
            if (minutes <= 0) minutes = DefaultSessionMinutes;

            // Expired open rows are released first, using the same text as StatusReleased, so
            // another user's expired session does not block the lookup below.
            db.RunSql(
                "UPDATE CompanyStockCountSessions SET Status = 'محررة' " +
                "WHERE StoreID = @p_store AND Status = @p_status AND ExpiresAt < NOW()",
                new MySqlParameter[] {
                    new MySqlParameter("p_store", MySqlDbType.Int32) { Value = storeId },
                    new MySqlParameter("p_status", MySqlDbType.VarChar) { Value = StatusOpen } });

            StockCountSession existing = GetOpenSession(db, storeId);
            if (existing != null)
            {
                // Another user's session blocks only when both user ids are positive. The same
                // user, or an unknown id on either side, reuses the session and moves its expiry
                // to now plus minutes.
                if (existing.StartedBy != userId && existing.StartedBy > 0 && userId > 0)
                    throw new InvalidOperationException(BuildFrozenMessage(existing));

                db.RunSql("UPDATE CompanyStockCountSessions SET ExpiresAt = DATE_ADD(NOW(), INTERVAL @p_min MINUTE) WHERE SessionID = @p_sid",
                    new MySqlParameter[] { new MySqlParameter("p_min", MySqlDbType.Int32) { Value = minutes },
                                           new MySqlParameter("p_sid", MySqlDbType.Int64) { Value = existing.SessionID } });
                return existing.SessionID;
            }

            // With no open session left, inserts one expiring minutes from now and returns its id.
            return db.ExecuteInsertGetId(
                "INSERT INTO CompanyStockCountSessions (StoreID, ExpiresAt, StartedBy, Status) VALUES (@p_store, DATE_ADD(NOW(), INTERVAL @p_min MINUTE), @p_uid, @p_status)",
                new MySqlParameter[] {
                    new MySqlParameter("p_store", MySqlDbType.Int32) { Value = storeId },
                    new MySqlParameter("p_min", MySqlDbType.Int32) { Value = minutes },
                    new MySqlParameter("p_uid", MySqlDbType.Int32) { Value = userId },
                    new MySqlParameter("p_status", MySqlDbType.VarChar) { Value = StatusOpen } });
        }

        /// <summary>
        /// Close sessions for a store. If anyOwner, any supervisor closes; otherwise only the opener.
        /// </summary>
        public static int CloseSession(DatabaseAccess db, int storeId, string status, int userId, long? countId = null, bool anyOwner = false)
        {
            // Returns 0 without touching the database for a null db or a non-positive store id.
            // Otherwise one update closes every open row for the store that passes the owner rule.
            // A blank status becomes StatusReleased, and a null countId stores NULL in CountID.
            if (db == null || storeId <= 0) return 0;
            return db.ExecuteNonQuery(
                "UPDATE CompanyStockCountSessions SET Status = @p_st, ClosedAt = NOW(), ClosedBy = @p_uid, CountID = @p_cid " +
                "WHERE StoreID = @p_store AND Status = @p_status " +
                "AND (@p_any = 1 OR StartedBy = @p_uid)",
                new MySqlParameter[] {
                    new MySqlParameter("p_st", MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(status) ? StatusReleased : status },
                    new MySqlParameter("p_uid", MySqlDbType.Int32) { Value = userId },
                    new MySqlParameter("p_cid", MySqlDbType.Int64) { Value = countId.HasValue ? (object)countId.Value : DBNull.Value },
                    new MySqlParameter("p_store", MySqlDbType.Int32) { Value = storeId },
                    new MySqlParameter("p_status", MySqlDbType.VarChar) { Value = StatusOpen },
                    new MySqlParameter("p_any", MySqlDbType.Int32) { Value = anyOwner ? 1 : 0 } });
        }
    }
}
