/*
 * Reads one batch, identified by a positive reference, from MySQL through DatabaseAccess.
 * BatchExists checks that it is present, LoadHeader maps the first header row into a BatchHeader,
 * and LoadLines returns the line rows as a raw DataTable. Each query passes the reference as a
 * single Int64 parameter. A reference of zero or less skips the database entirely, giving false, a
 * header with Exists false, or an empty table.
 */
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Items
{
    public sealed class OpeningBatchQueryService
    {
        /// <summary>
        /// Created in the constructor and used by all three queries.
        /// </summary>
        private readonly DatabaseAccess _db;

        public OpeningBatchQueryService()
        {
            _db = new DatabaseAccess();
        }

        /// <summary>
        /// Returns true as written, so the IsSupported check in BatchExists never causes an early
        /// false.
        /// </summary>
        public bool IsSupported()
        {
            return true;
        }

        /// <summary>
        /// Any scalar that is neither null nor DBNull counts as found. A MySqlException is caught
        /// and returned as false, so to callers a failed query looks like a missing batch.
        /// </summary>
        public bool BatchExists(long batchRef)
        {
            if (batchRef <= 0 || !IsSupported())
                return false;

            try
            {
                var result = _db.ExecuteScalar(
                    OpeningInboundConstants.Sql.CheckBatchExistsOutbound,
                    new[]
                    {
                        new MySqlParameter(OpeningInboundConstants.P.BatchRef, MySqlDbType.Int64) { Value = batchRef }
                    });

                return result != null && result != DBNull.Value;
            }
            catch (MySqlException)
            {
                return false;
            }
        }

        /// <summary>
        /// The returned header always carries the requested reference. Exists stays false and the
        /// other fields keep their defaults when the reference is not positive or the query returns
        /// no row. Only the first row is read.
        /// </summary>
        public BatchHeader LoadHeader(long batchRef)
        {
            var result = new BatchHeader
            {
                BatchRef = batchRef
            };

            if (batchRef <= 0)
                return result;

            var dt = new DataTable();

            _db.GetData(
                OpeningInboundConstants.Sql.GetBatchHeaderOutbound,
                new[]
                {
                    new MySqlParameter(OpeningInboundConstants.P.BatchRef, MySqlDbType.Int64) { Value = batchRef }
                },
                dt);

            if (dt.Rows.Count == 0)
                return result;

            var row = dt.Rows[0];

            result.Exists = true;
            result.CreatedAt = row[AccordConstants.Cols.BatchCreatedAton.ToString()] == DBNull.Value
                ? (DateTime?)null
                : Convert.ToDateTime(row[AccordConstants.Cols.BatchCreatedAton.ToString()]);
            // Convert.ToString turns DBNull into an empty string; the ?? only applies to a true
            // null.
            result.SourceLabel = Convert.ToString(row[SerialsConstants.Cols.sys_desc.ToString()] ?? string.Empty);
            result.UserName = Convert.ToString(row[AccordConstants.Cols.BatchCreatedUserName.ToString()] ?? string.Empty);
            // A DBNull count or total becomes zero, so a null amount column gives TotalAmount 0m.
            result.RowsCount = row[AccordConstants.Cols.BatchCreatedItemRecordCount.ToString()] == DBNull.Value ? 0 : Convert.ToInt32(row[AccordConstants.Cols.BatchCreatedItemRecordCount.ToString()]);
            result.SplitAt = row[MoveConstants.Cols.SplitAt.ToString()] == DBNull.Value
                ? (DateTime?)null
                : Convert.ToDateTime(row[MoveConstants.Cols.SplitAt.ToString()]);
            result.ItemsCount = Convert.ToInt32(row[CountBuilder.Count()] ?? 0);
            result.TotalAmount = row[AccordConstants.Cols.AmountLc.ToString()] == DBNull.Value ? 0m : Convert.ToDecimal(row[AccordConstants.Cols.AmountLc.ToString()]);
            result.TotalQuantity = row[replenConsNeedItemBalance.Sum()] == DBNull.Value ? 0m : Convert.ToDecimal(row[replenConsNeedItemBalance.Sum()]);

            return result;
        }

        /// <summary>
        /// Rows come back exactly as the lines query selects them. An empty table means either a
        /// non-positive reference or a batch with no lines.
        /// </summary>
        public DataTable LoadLines(long batchRef)
        {
            var dt = new DataTable();

            if (batchRef <= 0)
                return dt;

            _db.GetData(
                OpeningInboundConstants.Sql.GetBatchLinesOutbound,
                new[]
                {
            new MySqlParameter(OpeningInboundConstants.P.BatchRef, MySqlDbType.Int64) { Value = batchRef }
                },
                dt);

            return dt;
        }

        /// <summary>
        /// A header that is not found keeps null dates and strings, zero counts and totals, and
        /// Exists false.
        /// </summary>
        public sealed class BatchHeader
        {
            public long BatchRef { get; set; }
            public DateTime? CreatedAt { get; set; }
            public string SourceLabel { get; set; }
            public string UserName { get; set; }
            public int RowsCount { get; set; }
            public DateTime? SplitAt { get; set; }
            public int ItemsCount { get; set; }
            public decimal TotalAmount { get; set; }
            public decimal TotalQuantity { get; set; }
            public bool Exists { get; set; }
        }
    }
}
