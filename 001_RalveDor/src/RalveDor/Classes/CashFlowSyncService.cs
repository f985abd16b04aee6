/*
 * Keeps manually set cash-flow classification metadata on a voucher's lines intact while the
 * automatic classifier rebuilds everything else. A sync first reads the manual lines, or takes a
 * snapshot captured earlier. RestoreManualOverrides then maps each manual line onto a current line
 * and records the match in TargetRegID. The head's metadata is deleted and rebuilt by the
 * classifier, which is told to skip the matched line ids. Finally
 * ReapplyManualMetaAfterAutoRebuild writes the saved values back onto those lines. The manual
 * lines must be read before DeleteMetaForRegHead runs, or there is nothing left to restore.
 */
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using q = RalveDor.Classes.CashFlowSyncSql;

namespace RalveDor.Classes
{
    public sealed class CashFlowSyncService : ClsStatic
    {
        public const string ManualRuleCodePrefix = "MANUAL_";

        /// <summary>
        /// One classifier instance serves every call on this service; deletion and rebuild of
        /// metadata are delegated to it.
        /// </summary>
        private readonly CashFlowClassifierService _classifier = new CashFlowClassifierService();

        /// <summary>
        /// Holds manual lines read before a save, so they can be handed to SyncAfterSaveOrUpdate
        /// after the head's lines have been rewritten. A null list becomes an empty one, so Count
        /// is 0 rather than throwing.
        /// </summary>
        public sealed class ManualOverrideSnapshot
        {
            internal ManualOverrideSnapshot(int regHeadId, List<SyncLine> items)
            {
                RegHeadID = regHeadId;
                Items = items ?? new List<SyncLine>();
            }

            public int RegHeadID { get; }
            internal List<SyncLine> Items { get; }
            public int Count
            {
                get { return Items.Count; }
            }
        }

        /// <summary>
        /// A manual metadata row as read from the database. TargetRegID is the only field not
        /// loaded; RestoreManualOverrides sets it, and 0 means no current line was matched.
        /// </summary>
        internal sealed class SyncLine
        {
            public long RegID;
            public int RegNo;
            public int AccountID;
            public string AccountCode;
            public string AccountName;
            public long TargetRegID;
            public int? Section;
            public string Bucket;
            public bool IsNonCash;
            public bool ExcludeFromCashFlow;
            public string SourceModule;
            public string SourceDocType;
            public long SourceDocID;
            public string AutoRuleCode;
            public string Notes;
        }

        /// <summary>
        /// One current line of the head, with just the fields the matching passes compare.
        /// </summary>
        private sealed class RegCandidate
        {
            public long RegID;
            public int RegNo;
            public int AccountID;
        }

        /// <summary>
        /// A non-positive head id yields an empty snapshot without a query, which later restores
        /// nothing.
        /// </summary>
        public ManualOverrideSnapshot CaptureManualOverrides(int regHeadId, MySqlTransaction transaction = null)
        {
            if (regHeadId <= 0)
            {
                return new ManualOverrideSnapshot(regHeadId, null);
            }

            return new ManualOverrideSnapshot(regHeadId, LoadManualLineSnapshots(regHeadId, transaction));
        }

        /// <summary>
        /// Runs in Enforce gate mode and discards the list of unclassified lines.
        /// </summary>
        public void SyncAfterSaveOrUpdate(int regHeadId, int regHeadType, string sourceModule, long sourceDocId = 0, MySqlTransaction transaction = null)
        {
            SyncAfterSaveOrUpdate(regHeadId, regHeadType, sourceModule, sourceDocId, transaction, null);
        }

        public void SyncAfterSaveOrUpdate(int regHeadId, int regHeadType, string sourceModule, long sourceDocId,
            MySqlTransaction transaction, ManualOverrideSnapshot preCapturedManual)
        {
            SyncAfterSaveOrUpdate(regHeadId, regHeadType, sourceModule, sourceDocId, transaction, preCapturedManual, CashFlowGateMode.Enforce);
        }

        /// <summary>
        /// Returns the classifier's unclassified lines, never null. A non-positive head id returns
        /// an empty list without touching the database.
        /// </summary>
        public List<CashFlowUnclassifiedLine> SyncAfterSaveOrUpdate(int regHeadId, int regHeadType, string sourceModule, long sourceDocId,
            MySqlTransaction transaction, ManualOverrideSnapshot preCapturedManual, CashFlowGateMode gateMode)
        {
            if (regHeadId <= 0)
            {
                return new List<CashFlowUnclassifiedLine>();
            }

            // A snapshot captured for a different head is ignored, and the manual lines are read
            // again instead.
            List<SyncLine> manual = preCapturedManual != null && preCapturedManual.RegHeadID == regHeadId
                ? preCapturedManual.Items
                : LoadManualLineSnapshots(regHeadId, transaction);

            RestoreManualOverrides(regHeadId, manual, transaction);

            // Only matched targets that fit in an int are passed as skip ids. A target of
            // 3000000000, for instance, is left out, so the classifier may classify that line, yet
            // its manual values are still written back afterwards.
            var manualRegIds = new HashSet<int>(manual.Where(x => x.TargetRegID > 0 && x.TargetRegID <= int.MaxValue).Select(x => (int)x.TargetRegID));

            _classifier.DeleteMetaForRegHead(regHeadId, transaction);
            var unclassified = _classifier.RebuildForRegHead(regHeadId, regHeadType, sourceModule, sourceDocId, transaction, gateMode, manualRegIds);

            // Runs after the rebuild, so manual values overwrite anything the rebuild wrote for
            // the same lines.
            ReapplyManualMetaAfterAutoRebuild(manual, transaction);
            return unclassified ?? new List<CashFlowUnclassifiedLine>();
        }

        /// <summary>
        /// Same sequence as SyncAfterSaveOrUpdate, but inside its own transaction from
        /// DatabaseAccess.InTransaction. It always uses Collect mode and source document 0, and it
        /// discards the unclassified result.
        /// </summary>
        public void RebuildPreservingManual(int regHeadId, int regHeadType, string sourceModule)
        {
            if (regHeadId <= 0)
            {
                return;
            }

            DatabaseAccess.InTransaction((connection, transaction) =>
            {
                var manual = LoadManualLineSnapshots(regHeadId, transaction);
                RestoreManualOverrides(regHeadId, manual, transaction);

                var manualRegIds = new HashSet<int>(manual.Where(x => x.TargetRegID > 0 && x.TargetRegID <= int.MaxValue).Select(x => (int)x.TargetRegID));

                _classifier.DeleteMetaForRegHead(regHeadId, transaction);
                _classifier.RebuildForRegHead(regHeadId, regHeadType, sourceModule, 0, transaction,
                    CashFlowGateMode.Collect, manualRegIds);

                ReapplyManualMetaAfterAutoRebuild(manual, transaction);
            });
        }

        /// <summary>
        /// Maps a head type to a source-module constant. Types 4 and 5 give cash treasury, the
        /// listed invoice and stock kinds give sales/purchase, and every other value falls to the
        /// general journal module.
        /// </summary>
        public static string ResolveSourceModule(int regHeadType)
        {
            switch (regHeadType)
            {
                case 4:
                case 5:
                    return CashFlowSourceModuleConstants.CashTreasury;
                case DaqiqRegHeadKinds.SaleInvoice:
                case DaqiqRegHeadKinds.SaleReturnInvoice:
                case DaqiqRegHeadKinds.PurchaseInvoice:
                case DaqiqRegHeadKinds.PurchaseReturnInvoice:
                case DaqiqRegHeadKinds.OpeningGoods:
                case DaqiqRegHeadKinds.StockIssue:
                    return CashFlowSourceModuleConstants.SalesPurchase;
                default:
                    return CashFlowSourceModuleConstants.GlJournalEntry;
            }
        }

        /// <summary>
        /// Only removes metadata; manual values are not captured, so they are lost along with the
        /// rest.
        /// </summary>
        public void SyncAfterDelete(int regHeadId, MySqlTransaction transaction = null)
        {
            if (regHeadId <= 0)
            {
                return;
            }

            _classifier.DeleteMetaForRegHead(regHeadId, transaction);
        }

        /// <summary>
        /// Returns null when the query yields no value or DB NULL, or when the given transaction
        /// has no connection. Without a transaction, the query goes through DatabaseAccess instead.
        /// </summary>
        public int? TryGetRegHeadIdByRef(long regHeadRef, MySqlTransaction transaction = null)
        {
            object value = null;

            if (transaction != null)
            {
                if (transaction.Connection == null)
                {
                    return null;
                }

                using (MySqlCommand command = new MySqlCommand(q.CashFlow_GetRegHeadIdByRefSql, transaction.Connection, transaction))
                {
                    command.CommandTimeout = 30;
                    command.Parameters.Add(new MySqlParameter(q.CashFlow_ParamHeadRef, MySqlDbType.Int64) { Value = regHeadRef });
                    value = command.ExecuteScalar();
                }
            }
            else
            {
                value = DatabaseAccess.ExecuteScalar(q.CashFlow_GetRegHeadIdByRefSql, new MySqlParameter(q.CashFlow_ParamHeadRef, MySqlDbType.Int64) { Value = regHeadRef });
            }

            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            // Convert.ToInt32 throws if the stored id exceeds the int range.
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// With a transaction, the query runs on that transaction's connection, so rows written
        /// earlier in the same transaction are seen. Convert.ToString turns DB NULL text columns
        /// into empty strings, and Section keeps NULL as a null int.
        /// </summary>
        private List<SyncLine> LoadManualLineSnapshots(int regHeadId, MySqlTransaction transaction)
        {
            DataTable table = new DataTable();

            if (transaction != null)
            {
                using (MySqlCommand command = new MySqlCommand(q.CashFlow_SelectManualLinesSql, transaction.Connection, transaction))
                {
                    command.CommandTimeout = 60;
                    command.Parameters.Add(new MySqlParameter(q.CashFlow_ParamRegHeadId, MySqlDbType.Int32) { Value = regHeadId });
                    using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
                    {
                        adapter.Fill(table);
                    }
                }
            }
            else
            {
                DatabaseAccess.GetData(q.CashFlow_SelectManualLinesSql, new MySqlParameter[]
                {
                    new MySqlParameter(q.CashFlow_ParamRegHeadId, MySqlDbType.Int32){ Value = regHeadId }
                }, table);
            }

            var result = new List<SyncLine>(table.Rows.Count);

            foreach (DataRow row in table.Rows)
            {
                result.Add(new SyncLine
                {
                    RegID = Convert.ToInt64(row[q.CashFlow_ColRegId]),
                    RegNo = Convert.ToInt32(row[q.CashFlow_ColRegNo]),
                    AccountID = Convert.ToInt32(row[q.CashFlow_ColAccountId]),
                    AccountCode = Convert.ToString(row[q.CashFlow_ColAccountCode]),
                    AccountName = Convert.ToString(row[q.CashFlow_ColAccountName]),
                    Section = row[q.CashFlow_ColSection] == DBNull.Value ? (int?)null : Convert.ToInt32(row[q.CashFlow_ColSection]),
                    Bucket = Convert.ToString(row[q.CashFlow_ColBucket]),
                    IsNonCash = Convert.ToInt32(row[q.CashFlow_ColIsNonCash]) == 1,
                    ExcludeFromCashFlow = Convert.ToInt32(row[q.CashFlow_ColExcludeFromCashFlow]) == 1,
                    SourceModule = Convert.ToString(row[q.CashFlow_ColSourceModule]),
                    SourceDocType = Convert.ToString(row[q.CashFlow_ColSourceDocType]),
                    SourceDocID = Convert.ToInt64(row[q.CashFlow_ColSourceDocId]),
                    AutoRuleCode = Convert.ToString(row[q.CashFlow_ColAutoRuleCode]),
                    Notes = Convert.ToString(row[q.CashFlow_ColNotes])
                });
            }

            return result;
        }

        /// <summary>
        /// Matches each manual line to an unused current line in three passes: same RegID, then
        /// same RegNo and AccountID, then the single remaining line on the same account. The used
        /// set stops two manual lines from claiming one line, and manual lines are served in list
        /// order.
        /// </summary>
        private void RestoreManualOverrides(int regHeadId, List<SyncLine> manualLines, MySqlTransaction transaction)
        {
            if (manualLines == null || manualLines.Count == 0)
            {
                return;
            }

            List<RegCandidate> candidates = LoadRegHeadLineCandidates(regHeadId, transaction);
            var used = new HashSet<long>();

            foreach (SyncLine manualLine in manualLines)
            {
                // Cleared first because a reused snapshot may still carry a target from an earlier
                // call; an unmatched line must end at 0 so the reapply step skips it.
                manualLine.TargetRegID = 0;

                // First pass: the line id survived the save. An AccountID of 0 or less skips the
                // account check here, but it blocks the next two passes.
                RegCandidate match = candidates.FirstOrDefault(candidate =>
                    candidate.RegID == manualLine.RegID
                    && !used.Contains(candidate.RegID)
                    && (manualLine.AccountID <= 0 || candidate.AccountID == manualLine.AccountID));

                if (match != null)
                {
                    manualLine.TargetRegID = match.RegID;
                    used.Add(match.RegID);
                    continue;
                }

                match = candidates.FirstOrDefault(candidate =>
                    !used.Contains(candidate.RegID)
                    && candidate.RegNo == manualLine.RegNo
                    && candidate.AccountID == manualLine.AccountID
                    && manualLine.AccountID > 0);

                if (match != null)
                {
                    manualLine.TargetRegID = match.RegID;
                    used.Add(match.RegID);
                    continue;
                }

                // Third pass only accepts an unambiguous match. If two unused lines on account 12
                // remain and neither shares the RegNo, nothing is chosen and a warning is logged.
                List<RegCandidate> accountFallback = candidates
                    .Where(candidate => !used.Contains(candidate.RegID) && candidate.AccountID == manualLine.AccountID && manualLine.AccountID > 0)
                    .ToList();

                if (accountFallback.Count == 1)
                {
                    manualLine.TargetRegID = accountFallback[0].RegID;
                    used.Add(accountFallback[0].RegID);
                    continue;
                }

                // An unmatched manual line is only logged; the sync continues and that line's
                // manual metadata is not written back.
                MelroliaErrorHandling.LogWarning(
                    CashFlowHardeningConstants.ManualRestoreUnmatchedMessagePrefix + regHeadId + CashFlowHardeningConstants.ManualRestoreUnmatchedMessageMiddle + manualLine.RegNo
                    + CashFlowHardeningConstants.ManualRestoreUnmatchedMessageMiddle2 + manualLine.AccountID
                    + CashFlowHardeningConstants.ManualRestoreUnmatchedMessageMiddle3 + manualLine.Bucket + CashFlowHardeningConstants.ManualRestoreUnmatchedMessageMiddle4
                    + manualLine.AutoRuleCode,
                    MelroliaErrorCategory.Accounting,
                    CashFlowHardeningConstants.ManualRestoreUnmatchedFunctionName,
                    null,
                    CashFlowHardeningConstants.ManualRestoreUnmatchedActionTaken,
                    CashFlowHardeningConstants.ManualRestoreUnmatchedDetailsPrefix + manualLine.AccountCode + Localization2.UiStrings.PayTypeSeparator() + manualLine.AccountName + q.CashFlow_MessageClosingQuote,
                    CashFlowHardeningConstants.ManualRestoreUnmatchedImpact,
                    CashFlowHardeningConstants.ManualRestoreUnmatchedNextStep,
                    regHeadId.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Reads the head's current lines, using the same transaction-or-DatabaseAccess split as
        /// LoadManualLineSnapshots.
        /// </summary>
        private List<RegCandidate> LoadRegHeadLineCandidates(int regHeadId, MySqlTransaction transaction)
        {
            DataTable table = new DataTable();

            if (transaction != null)
            {
                using (MySqlCommand command = new MySqlCommand(q.CashFlow_SelectRegHeadLineCandidatesSql, transaction.Connection, transaction))
                {
                    command.CommandTimeout = 60;
                    command.Parameters.Add(new MySqlParameter(q.CashFlow_ParamRegHeadId, MySqlDbType.Int32) { Value = regHeadId });
                    using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
                    {
                        adapter.Fill(table);
                    }
                }
            }
            else
            {
                DatabaseAccess.GetData(q.CashFlow_SelectRegHeadLineCandidatesSql, new MySqlParameter[]
                {
                    new MySqlParameter(q.CashFlow_ParamRegHeadId, MySqlDbType.Int32){ Value = regHeadId }
                }, table);
            }

            var result = new List<RegCandidate>(table.Rows.Count);
            foreach (DataRow row in table.Rows)
            {
                result.Add(new RegCandidate
                {
                    RegID = Convert.ToInt64(row[q.CashFlow_ColRegId]),
                    RegNo = Convert.ToInt32(row[q.CashFlow_ColRegNo]),
                    AccountID = Convert.ToInt32(row[q.CashFlow_ColAccountId])
                });
            }

            return result;
        }

        /// <summary>
        /// Issues one update per matched manual line; lines with TargetRegID 0 are skipped. Blank
        /// text values are written as NULL, except AutoRuleCode, which is passed as it stands.
        /// </summary>
        private void ReapplyManualMetaAfterAutoRebuild(List<SyncLine> manualLines, MySqlTransaction transaction)
        {
            if (manualLines == null || manualLines.Count == 0)
            {
                return;
            }

            foreach (SyncLine manualLine in manualLines)
            {
                if (manualLine.TargetRegID <= 0)
                {
                    continue;
                }

                // Section keeps NULL when it was NULL in the snapshot, and SourceDocID is written
                // unchanged, including 0.
                MySqlParameter[] parameters = new[]
                {
                    new MySqlParameter(q.CashFlow_ParamHeadRegId, MySqlDbType.Int64){ Value = manualLine.TargetRegID },
                    new MySqlParameter(q.CashFlow_ParamSectionId, MySqlDbType.Int32){ Value = manualLine.Section.HasValue ? (object)manualLine.Section.Value : DBNull.Value },
                    new MySqlParameter(q.CashFlow_ParamBucket, MySqlDbType.VarChar){ Value = string.IsNullOrWhiteSpace(manualLine.Bucket) ? (object)DBNull.Value : manualLine.Bucket },
                    new MySqlParameter(q.CashFlow_ParamIsNonCash, MySqlDbType.Bit){ Value = manualLine.IsNonCash },
                    new MySqlParameter(q.CashFlow_ParamExclude, MySqlDbType.Bit){ Value = manualLine.ExcludeFromCashFlow },
                    new MySqlParameter(q.CashFlow_ParamSourceModule, MySqlDbType.VarChar){ Value = string.IsNullOrWhiteSpace(manualLine.SourceModule) ? (object)DBNull.Value : manualLine.SourceModule },
                    new MySqlParameter(q.CashFlow_ParamSourceDocType, MySqlDbType.VarChar){ Value = string.IsNullOrWhiteSpace(manualLine.SourceDocType) ? (object)DBNull.Value : manualLine.SourceDocType },
                    new MySqlParameter(q.CashFlow_ParamSourceDocId, MySqlDbType.Int64){ Value = manualLine.SourceDocID },
                    new MySqlParameter(q.CashFlow_ParamAutoRuleCode, MySqlDbType.VarChar){ Value = manualLine.AutoRuleCode },
                    new MySqlParameter(q.CashFlow_ParamNotes, MySqlDbType.VarChar){ Value = string.IsNullOrWhiteSpace(manualLine.Notes) ? (object)DBNull.Value : manualLine.Notes }
                };

                // Inside a transaction the update joins it, so the write commits or rolls back
                // with the rebuild.
                if (transaction != null)
                {
                    using (MySqlCommand command = new MySqlCommand(q.CashFlow_UpdateManualLineMetaSql, transaction.Connection, transaction))
                    {
                        command.CommandTimeout = 60;
                        command.Parameters.AddRange(parameters);
                        command.ExecuteNonQuery();
                    }
                }
                else
                {
                    DatabaseAccess.RunSql(q.CashFlow_UpdateManualLineMetaSql, parameters);
                }
            }
        }
    }
}
