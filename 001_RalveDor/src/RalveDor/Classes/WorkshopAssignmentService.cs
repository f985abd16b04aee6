/*
 * Reads and replaces the set of workers linked to a production order, with every query going
 * through one DatabaseAccess instance held by the service. The two lookups fill a DataTable
 * through GetData, using the order id as a parameter. SaveAssignments first confirms that the
 * order exists and that its status is in ProductionOrderService.PlannedStatuses. It then runs, in
 * one InTransaction callback, a delete built from the wanted worker ids, followed by
 * InsertWorkerAssignments. Last, it writes an audit entry. Failures are logged and returned as a
 * SaveResult message instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>
    /// Assigns workshop workers to a production order.
    /// </summary>
    public sealed class WorkshopAssignmentService
    {
        /// <summary>
        /// Created per service instance; the lookups, the status check, the transaction and the
        /// audit logger all share it.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>Active workers for the picker.</summary>
        public DataTable GetActiveWorkersLookup()
        {
            var table = new DataTable();
            _db.GetData(OrdersSql.ActiveWorkersLookup, null, table);
            return table;
        }

        /// <summary>Worker ids already on a production order (used to pre-fill the picker).</summary>
        public List<int> GetOrderWorkerIds(long orderId)
        {
            var workerIds = new List<int>();
            var table = new DataTable();
            _db.GetData(
                OrdersSql.SelectProductionOrderWorkerIds,
                new[] { new MySqlParameter("@PROD_ORDER_ID", MySqlDbType.Int64) { Value = orderId } },
                table);

            // Ids are returned in the order the query yields its rows, one id per row.
            foreach (DataRow row in table.Rows)
                workerIds.Add(Convert.ToInt32(row[OrdersRowSemantics.ProductionOrderWorkerColWorkerID]));
            return workerIds;
        }

        /// <summary>Joined worker full names attached to the order.</summary>
        public string GetOrderWorkerNames(long orderId)
        {
            var table = new DataTable();
            _db.GetData(
                OrdersSql.SelectProductionOrderWorkerNames,
                new[] { new MySqlParameter("@PROD_ORDER_ID", MySqlDbType.Int64) { Value = orderId } },
                table);

            // Names are joined in row order; an order with no worker rows yields an empty string,
            // since string.Join over no items returns "".
            return string.Join(OrderWorkflowMessages.WorkerNamesSeparator, table.AsEnumerable().Select(r => Convert.ToString(r["FullName"])));
        }

        /// <summary>
        /// Success stays false unless the save completes; every return path in SaveAssignments sets
        /// Message.
        /// </summary>
        public sealed class SaveResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Replaces the worker set on a production order. Refuses once the order has left
        /// the planned statuses so an in-flight job is not silently reassigned.
        /// </summary>
        public SaveResult SaveAssignments(long orderId, IReadOnlyList<int> workerIds, int assignedByUserId)
        {
            var result = new SaveResult();
            // Non-positive ids are rejected before any database call is made.
            if (orderId <= 0)
            {
                result.Message = OrderWorkflowMessages.AssignWorkersOrderIdInvalid;
                return result;
            }

            try
            {
                object statusResult = _db.ExecuteScalar(
                    OrdersSql.SelectProductionOrderStatus,
                    new[] { new MySqlParameter("@ID", MySqlDbType.Int64) { Value = orderId } });

                // Null means the query returned no row and DBNull means the status column was
                // null; both are reported as order not found.
                if (statusResult == null || statusResult == DBNull.Value)
                {
                    result.Message = OrderWorkflowMessages.OrderNotFoundMessage;
                    return result;
                }

                string currentStatus = Convert.ToString(statusResult);
                // Array.IndexOf compares strings with Equals, so the match is exact and
                // case-sensitive. When it fails, the message is the prefix, then the raw status,
                // then a period.
                if (Array.IndexOf(ProductionOrderService.PlannedStatuses, currentStatus) < 0)
                {
                    result.Message = $"{OrderWorkflowMessages.NoAssignersCannotAssignWorkers}{currentStatus}.";
                    return result;
                }

                // A null list becomes empty, and non-positive and repeated ids are dropped while
                // first-seen order is kept: [3, 0, 3, -1, 7] becomes [3, 7].
                var wanted = (workerIds ?? new List<int>()).Where(id => id > 0).Distinct().ToList();

                _db.InTransaction((conn, tx) =>
                {
                    // With no wanted workers, every worker row for the order is deleted.
                    if (wanted.Count == 0)
                    {
                        _db.RunSql(OrdersSql.DeleteProductionOrderWorkersForOrder,
                            new[] { new MySqlParameter("@PROD_ORDER_ID", MySqlDbType.Int64) { Value = orderId } });
                    }
                    else
                    {
                        var parameters = new List<MySqlParameter>
                        {
                            new MySqlParameter("@PROD_ORDER_ID", MySqlDbType.Int64) { Value = orderId }
                        };

                        var parameterNames = new List<string>();
                        // Each id gets its own numbered parameter, so only the generated names are
                        // placed in the SQL text. For [3, 7] the text between the base statement
                        // and ClosingParen is "@workerId0, @workerId1".
                        for (int i = 0; i < wanted.Count; i++)
                        {
                            var parameterName = "@workerId" + i.ToString();
                            parameterNames.Add(parameterName);
                            parameters.Add(new MySqlParameter(parameterName, MySqlDbType.Int32) { Value = wanted[i] });
                        }

                        _db.RunSql(
                            OrdersSql.DeleteProductionOrderWorkersBase +
                            string.Join(", ", parameterNames) +
                            OrdersSql.ClosingParen,
                            parameters.ToArray());
                    }

                    // Runs after either delete branch; with an empty list it writes nothing, so
                    // the order ends with no workers.
                    InsertWorkerAssignments(_db, orderId, wanted, assignedByUserId);
                });

                // Runs after the transaction callback returns. The summary pairs the count with
                // names read back through GetOrderWorkerNames, so it shows the rows as stored
                // rather than the ids that were passed in.
                new AuditTrailService(_db).Log(
                    DaqiqSystem.ModuleProductionOrders,
                    DaqiqAuditAction.OrderWorkersAssign,
                    Convert.ToString(orderId),
                    wanted.Count == 0 ? OrderWorkflowMessages.AssignedSummaryClearedNoWorkers : string.Format(OrderWorkflowMessages.AssignedSummaryCountFormat, wanted.Count) + GetOrderWorkerNames(orderId),
                    assignedByUserId);

                result.Success = true;
                result.Message = wanted.Count == 0
                    ? OrderWorkflowMessages.WorkersClearedSuccess
                    : string.Format(OrderWorkflowMessages.WorkersUpdatedSuccessFormat, wanted.Count);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown; the caller only receives the generic
                // failure message.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Business,
                    DaqiqSystem.ModuleProductionOrders,
                    null,
                    OrderWorkflowMessages.UnableSaveWorkerAssignmentsForOrderPrefix,
                    OrderWorkflowMessages.SaveWorkerAssignmentsOperation,
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);

                result.Message = OrderWorkflowMessages.WorkerAssignmentSaveFailedMessage;
            }

            return result;
        }

        /// <summary>
        /// Filters ids again (positive, distinct), so callers passing a raw list get the same
        /// cleanup; a null list writes nothing. Each id is one upsert call, and AssignedBy is
        /// stored as NULL when the user id is not positive.
        /// </summary>
        internal static void InsertWorkerAssignments(DatabaseAccess db, long orderId, IReadOnlyList<int> workerIds, int assignedByUserId)
        {
            if (workerIds == null)
                return;

            foreach (int workerId in workerIds.Where(id => id > 0).Distinct())
            {
                db.RunSql(
                    OrdersSql.UpsertProductionOrderWorkerLine,
                    new[]
                    {
                        new MySqlParameter("@PROD_ORDER_ID", MySqlDbType.Int64) { Value = orderId },
                        new MySqlParameter("@WorkerID", MySqlDbType.Int32) { Value = workerId },
                        new MySqlParameter("@AssignedBy", MySqlDbType.Int32) { Value = assignedByUserId > 0 ? assignedByUserId : (object)DBNull.Value }
                    });
            }
        }
    }
}
