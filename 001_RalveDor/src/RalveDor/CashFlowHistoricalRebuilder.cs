/*
 * Re-runs cash-flow classification over posted Register heads, either for a whole filtered scope
 * or for one head. RebuildAll requires a fiscal year and loads the matching heads first, outside
 * any transaction. Then, in one transaction, it optionally clears the scope's existing cash-flow
 * state and hands each head to the sync service in Collect mode. Any lines the sync service
 * returns as unclassified go into a CashFlowRebuildReport. Initialize must run before either
 * rebuild path, and both call it themselves. The rollback module passed with each head is derived
 * from the head's type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    /// <summary>
    /// Rebuilds the materialized cash-flow classification on historical entry lines by
    /// re-projecting every posted Register head through the sync service.
    /// </summary>
    public sealed class CashFlowHistoricalRebuilder : ClsStatic
    {
        private readonly CashFlowRuleRepository _ruleRepo = new CashFlowRuleRepository();
        private readonly CashFlowClassifierService _classifier = new CashFlowClassifierService();
        private readonly CashFlowSyncService _sync = new CashFlowSyncService();

        /// <summary>
        /// Ensures the rule repository's schema exists. Both rebuild entry points call this first,
        /// so a rebuild on a fresh database does not hit missing tables.
        /// </summary>
        public void Initialize()
        {
            _ruleRepo.EnsureSchema(null);
        }

        /// <summary>Rebuild every posted Register head (optionally filtered). Clears the existing cash-flow
        /// lines first (when <paramref name="clearExisting"/>), then re-projects each head through the
        /// sync service, all in one transaction.</summary>
        public CashFlowRebuildReport RebuildAll(
            Boolean clearExisting = true,
            DateTime? dateFrom = null,
            DateTime? dateTo = null,
            int? fiscalYearId = null,
            int? costCenterId = null)
        {
            // A null, zero or negative fiscal year fails before any database work, marked as
            // user-facing so the message can reach the user. Below this point fiscalYearId.Value
            // is known to be positive.
            if (!fiscalYearId.HasValue || fiscalYearId.Value <= 0)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(ClsMessages.cfcFiscalYearRequired));

            Initialize();
            // Heads are read before the transaction opens, so the list reflects the state before
            // the clear; the clear only removes cash-flow state and does not change which heads
            // qualify.
            var heads = LoadEligibleHeads(dateFrom, dateTo, fiscalYearId, costCenterId);
            var report = new CashFlowRebuildReport();

            // One transaction over the whole batch: the clear and every re-projection
            // commit as a unit or not at all.
            DatabaseAccess.InTransaction((connection, tx) =>
            {
                // The clear has to come before the loop: re-projecting into a scope that still
                // holds old lines would mix old and new classifications.
                if (clearExisting)
                    DeleteCashLinesForScope(dateFrom, dateTo, fiscalYearId.Value, costCenterId, tx);

                foreach (DataRow row in heads.Rows)
                {
                    var regHeadId = Convert.ToInt32(row[colReceivedID.colRegHeadID]);
                    var regHeadType = Convert.ToInt32(row[colReceivedID.colRegHeadType]);
                    // Collect mode returns the unclassified lines for the head instead of stopping
                    // the batch, so one bad head does not abort the rest. The call runs on the
                    // shared transaction tx.
                    var rejected = _sync.SyncAfterSaveOrUpdate(regHeadId, regHeadType,
                        RollbackModuleFor(regHeadType), 0L, tx, null, CashFlowGateMode.Collect);

                    // Counted whether or not lines were rejected, so RebuiltCount includes the
                    // heads listed in Rejected.
                    report.RebuiltCount++;

                    if (rejected != null && rejected.Count > 0)
                    {
                        // Only heads with at least one returned line are recorded. A DBNull code
                        // is turned into an empty string, and a DBNull created date becomes null,
                        // which Display later leaves out.
                        report.Rejected.Add(new CashFlowRebuildReport.RejectedHead
                        {
                            RegHeadID = regHeadId,
                            RegHeadType = regHeadType,
                            RegHeadCode = Convert.ToString(row[colReceivedID.colRegHeadCode]) ?? string.Empty,
                            CreatedDate = row[colReceivedID.colRegHeadCreatedDate] != DBNull.Value
                                ? Convert.ToDateTime(row[colReceivedID.colRegHeadCreatedDate]) : (DateTime?)null,
                            Lines = rejected
                        });
                    }
                }
            });

            return report;
        }

        /// <summary>Rebuild a single head, preserving its manual classifications.</summary>
        public void RebuildOne(Int32 regHeadId)
        {
            Initialize();
            // The probe returns the head's type as a scalar. No row, or a NULL type, means there
            // is nothing to rebuild, and the method returns silently without an error.
            var probe = DatabaseAccess.ExecuteScalar(
                sqlCommands.GetSql(sqlCommandIds.CashFlow_GetRegHeadProbe),
                new MySqlParameter(colReceivedID.colRegID, MySqlDbType.Int32) { Value = regHeadId });
            if (probe == null || probe == DBNull.Value)
                return;
            var regHeadType = Convert.ToInt32(probe);
            // Unlike RebuildAll, this path neither clears the scope nor collects rejections; it
            // delegates to the sync service's manual-preserving rebuild for this one head.
            _sync.RebuildPreservingManual(regHeadId, regHeadType, RollbackModuleFor(regHeadType));
        }

        private DataTable LoadEligibleHeads(DateTime? dateFrom, DateTime? dateTo, int? fiscalYearId, int? costCenterId)
        {
            // The posted-entries clause is added to the base query first, so every optional filter
            // below is joined with AND onto an existing WHERE.
            var sql = sqlCommands.GetSql(sqlCommandIds.CashFlow_GetRebuildHeads)
                + PostedEntriesSqlFilter.Clause(PostedEntriesHeadSqlFilter.RegisterHeadAlias);

            var parameters = new System.Collections.Generic.List<MySqlParameter>();
            if (dateFrom.HasValue)
            {
                sql += " AND h.RegHeadDate >= @DateFrom";
                parameters.Add(new MySqlParameter("@DateFrom", MySqlDbType.DateTime) { Value = dateFrom.Value.Date });
            }
            if (dateTo.HasValue)
            {
                sql += " AND h.RegHeadDate <= @DateTo";
                // The upper bound is pushed to the last tick of dateTo's day, so a dateTo of 3 PM
                // still includes heads stamped 11 PM that day. The time part of dateFrom is
                // dropped in the same way, to midnight.
                parameters.Add(new MySqlParameter("@DateTo", MySqlDbType.DateTime) { Value = dateTo.Value.Date.AddDays(1).AddTicks(-1) });
            }
            if (fiscalYearId.HasValue)
            {
                sql += " AND h.FiscalYearID = @FiscalYearID";
                parameters.Add(new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId.Value });
            }
            if (costCenterId.HasValue)
            {
                sql += " AND h.CostCenterID = @CostCenterID";
                parameters.Add(new MySqlParameter("@CostCenterID", MySqlDbType.Int32) { Value = costCenterId.Value });
            }
            // Ordering by date and then ID re-projects heads chronologically, and heads with the
            // same date always come in the same order.
            sql += " ORDER BY h.RegHeadDate, h.RegHeadID";

            var table = new DataTable();
            DatabaseAccess.GetData(sql, parameters.ToArray(), table);
            return table;
        }

        /// <summary>
        /// Advance adjustment and opening heads map to the advances-moves module. The six
        /// settlement-like types map to the advances module. Every other value, including an
        /// unknown or zero type, falls through to Gyod.
        /// </summary>
        private string RollbackModuleFor(int regHeadType)
        {
            if (regHeadType == (int)RegisterHeadType.AdvanceAdjustment
                || regHeadType == (int)RegisterHeadType.AdvanceOpening)
                return MaliyaModuleNames.AdvancesMoves;
            if (regHeadType == (int)RegisterHeadType.AdvanceLiquidation
                || regHeadType == (int)RegisterHeadType.AdvanceClosing
                || regHeadType == (int)RegisterHeadType.FinanceCharge
                || regHeadType == (int)RegisterHeadType.AdvanceRelease
                || regHeadType == (int)RegisterHeadType.AccountsPayableSettlement
                || regHeadType == (int)RegisterHeadType.AdvanceSettlement)
                return MaliyaModuleNames.Advances;
            return MaliyaModuleNames.Gyod;
        }

        /// <summary>Clears the cash-flow state (bridges + row flags) for the rebuild scope.</summary>
        private void DeleteCashLinesForScope(DateTime? fromDate, DateTime? toDate,
            int fiscalYearId, int? costCenterId, MySqlTransaction tx)
        {
            // The fiscal year filter is always bound, so a clear never spans several fiscal years.
            // The optional fragments below must use the same parameter names (@DateFrom, @DateTo,
            // @CostCenterID) that are added here.
            var sql = sqlCommands.GetSql(sqlCommandIds.CashFlow_ClearRebuildScopeBase);
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId }
            };

            if (fromDate.HasValue)
            {
                sql += sqlCommands.GetSql(sqlCommandIds.Common_AndHeadDateGE);
                parameters.Add(new MySqlParameter("@DateFrom", MySqlDbType.DateTime) { Value = fromDate.Value.Date });
            }
            if (toDate.HasValue)
            {
                sql += sqlCommands.GetSql(sqlCommandIds.Common_AndHeadDateLT);
                parameters.Add(new MySqlParameter("@DateTo", MySqlDbType.DateTime) { Value = toDate.Value.Date.AddDays(1).AddTicks(-1) });
            }
            if (costCenterId.HasValue)
            {
                sql += sqlCommands.GetSql(sqlCommandIds.Common_AndCostCenter);
                parameters.Add(new MySqlParameter("@CostCenterID", MySqlDbType.Int32) { Value = costCenterId.Value });
            }

            // The fiscal suffix is appended after all optional filters. The command runs on tx's
            // own connection and transaction, so the clear rolls back together with the
            // re-projections.
            using (var cmd = new MySqlCommand(sql + sqlCommands.GetSql(sqlCommandIds.CashFlow_ClearRebuildScopeFiscal), tx.Connection, tx))
            {
                // The timeout is in seconds (ten minutes), since a wide scope can touch many rows
                // in one statement.
                cmd.CommandTimeout = 600;                   // bulk clear of a large scope
                cmd.Parameters.AddRange(parameters.ToArray());
                cmd.ExecuteNonQuery();
            }
        }
    }
}
