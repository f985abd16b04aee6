/*
 * Loads workshop orders registered on or after a date, for one worker or for all, joined with
 * status, product and worker names.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// بورد کارگاه — لیست کارهای بازتولید/تعمیر با فیلتر کارگر
    /// </summary>
    public sealed class WorkshopBoardService
    {
        private readonly DatabaseAccess _db = new DatabaseAccess();

        public DataTable GetOrders(int workerId, DateTime fromDate, int limit = 500)
        {
            var dt = new DataTable();
            // MySQL FIELD returns 0 for values not in its list, so rows whose priority is not one
            // of the three listed sort before 'high'.
            string sql = @"SELECT r.Id, r.Number, r.RegDate, r.DueDate, r.SuccessionDate,
       r.WorkerId, r.Priority, r.ProcessType, r.AmountEstimate,
       COALESCE(r.ProductNameSnapshot, p.Name) AS ProductName,
       r.ExcelItemCode,
       COALESCE(r.BatchCode, '') AS BatchCode,
       st.Name AS StatusName, w.Name AS WorkerName
FROM RepairBillMaster r
INNER JOIN Status st ON st.Id = r.Status
LEFT JOIN Product p ON p.Id = r.ProductId
LEFT JOIN UserManager w ON w.Id = r.WorkerId
WHERE IsDeleted = 0 AND r.RegDate >= @D
  AND (@W = -1 OR r.WorkerId = @W)
ORDER BY FIELD(r.Priority,'high','normal','low'), r.RegDate ASC
LIMIT " + Math.Max(1, limit) + ";";
            // A workerId of zero or less is sent as -1, which the WHERE clause treats as no worker
            // filter; fromDate is cut to its date part, and limit was clamped to at least 1 before
            // being joined into the SQL text.
            _db.GetData(sql, new[] { new MySqlParameter("@W", MySqlDbType.Int32) { Value = workerId > 0 ? workerId : -1 }, new MySqlParameter("@D", MySqlDbType.Date) { Value = fromDate.Date } }, dt);
            return dt;
        }
    }
}
