/*
 * Handles a quick-import row's batch number, expiry date and production date columns as a stage
 * built on QuickRowStageBase. Validate runs the shared field check into the context's error and
 * warning lists. AfterCorePosted runs the same check again inside the save transaction, throws on
 * the first error, and records an opening batch through InventoryBatchLedgerService. Only rows
 * with a positive quantity take part in either step. ReverseOpeningArtifacts reads stored
 * references back for an item unit, store and item, and reverses each one through the same ledger
 * service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.Models;

namespace RalveDor.AppClasses.Items.QuickImport
{
    // =========================================================
    //  Batch/Expiry stage — the opening expiry layer
    // =========================================================
    public sealed class BatchStage : QuickRowStageBase
    {
        public const string FieldBatchNo = "BatchNo";
        public const string FieldExpiry = "ExpiryDate";
        public const string FieldProduction = "ProductionDate";

        public override string Name { get { return Messages.MessageTexts.Sy(); } }

        /// <summary>
        /// Each Header and Field pair here is the same key pair that ValidateBatchFields reads, so
        /// changing a key on one side alone stops that column from being read.
        /// </summary>
        public static QuickImportColumn[] Columns()
        {
            return new[]
            {
                new QuickImportColumn{ Header = Localization2.UiStrings.awq(), LegacyHeader = Localization2.UiStrings.awQ(), Field = Localization2.UiStrings.awQ(), HelpText = Messages.MessageTexts.BKU()},
                new QuickImportColumn{ Header = Localization2.UiStrings.fjT(), LegacyHeader = Localization2.UiStrings.cvL(), Field = Localization2.UiStrings.cvL(), HelpText = Messages.MessageTexts.BKu()},
                new QuickImportColumn{ Header = Localization2.UiStrings.fHU(), LegacyHeader = Localization2.UiStrings.cvk(), Field = Localization2.UiStrings.cvk(), HelpText = Messages.MessageTexts.BKV()},
            };
        }

        public override void PrepareUnitRow(DataRow unitRow, DataRow sourceRow)
        {
            // A missing table, or a table without the flag column, leaves the unit row untouched.
            // Otherwise the flag is set to true whatever the source row holds.
            if (unitRow == null || unitRow.Table == null) return;
            if (unitRow.Table.Columns.Contains(Localization2.UiStrings.flE())) unitRow[Localization2.UiStrings.flE()] = true;
        }

        public override void Validate(QuickRowCheckContext ctx)
        {
            // Rows with zero or negative quantity skip all batch checks, so their batch fields are
            // neither validated nor posted. The out values are discarded here because only the
            // lists matter before saving.
            if (ctx == null || ctx.Quantity <= 0) return;
            string batchNo; DateTime? expiry, production;
            ValidateBatchFields(ctx.SourceRow, ctx.ItemName, ctx.EffectiveItemType, ctx.Errors, ctx.Warnings,
                out batchNo, out expiry, out production);
        }

        public override void AfterCorePosted(QuickRowSaveContext ctx)
        {
            if (ctx == null || ctx.Quantity <= 0) return;

            // This runs before the batch fields are read. It therefore executes for every row with
            // a positive quantity, including rows that give no batch or expiry.
            MarkManageExpiryIfNeeded(ctx);

            string batchNo; DateTime? expiry, production;
            // Local lists are used because the save context takes warnings through AddWarning,
            // while any error must stop the stage. Only the first error becomes the exception
            // message.
            List<string> localErrors = new List<string>(), localWarnings = new List<string>();
            ValidateBatchFields(ctx.SourceRow, ctx.ItemName, ctx.EffectiveItemType, localErrors, localWarnings,
                out batchNo, out expiry, out production);
            if (localErrors.Count > 0) throw new InvalidOperationException(localErrors[0]);
            foreach (string warning in localWarnings) ctx.AddWarning(warning);
            // There is nothing to record without a batch number or an expiry. For an ExpiryStock
            // item this case was already an error and threw above, so only other item types return
            // here.
            if (batchNo.Length == 0 && !expiry.HasValue) return;

            DateTime openingAt = ReadOpeningMovementDate(ctx);
            InventoryBatchLedgerService.ReceiveOpeningBatch(
                ctx.Transaction, ctx.ItemUnitId, ctx.StoreId, ctx.Quantity, ctx.UnitCost,
                batchNo, production, expiry, openingAt, ctx.ItemUnitRef, ctx.ItemId,
                Messages.MessageTexts.BKv(), Messages.MessageTexts.BKW());
        }

        // Per-row validation, shared by Validate and AfterCorePosted.
        private static void ValidateBatchFields(
            DataRow sourceRow, string itemName, int effectiveItemType, List<string> errors, List<string> warnings,
            out string batchNo, out DateTime? expiry, out DateTime? production)
        {
            batchNo = QuickRowStageBase.ReadText(sourceRow, Localization2.UiStrings.awQ());
            // Expiry is read with monthOnlyMeansEndOfMonth true, so a month-only value counts as
            // the last day of that month. Production passes false, so its month-only value is not
            // moved to month end.
            string expiryError = QuickRowStageBase.TryReadDateStrict(sourceRow, Localization2.UiStrings.cvL(), Localization2.UiStrings.fjT(), itemName, monthOnlyMeansEndOfMonth: true, value: out expiry);
            string productionError = QuickRowStageBase.TryReadDateStrict(sourceRow, Localization2.UiStrings.cvk(), Localization2.UiStrings.fHU(), itemName, monthOnlyMeansEndOfMonth: false, value: out production);
            if (expiryError != null) errors.Add(expiryError);
            if (productionError != null) errors.Add(productionError);
            // In Validate this list is ctx.Errors, shared with other checks. Any error already in
            // it, not only a date error from this method, skips the comparisons below.
            if (errors.Count > 0) return; // the sub-checks below need valid dates to compare

            if (batchNo.Length == 0 && !expiry.HasValue)
            {
                if (effectiveItemType == ItemTypePolicy.ExpiryStock)
                {
                    errors.Add(Messages.MessageTexts.aSv() + itemName + Messages.MessageTexts.BKw() + Environment.NewLine + Messages.MessageTexts.BKX());
                }
                else
                {
                    warnings.Add(Messages.MessageTexts.aSv() + itemName + Messages.MessageTexts.BKx());
                }
                return;
            }
            // Expiry before production is an error. The past-expiry warning is only checked when
            // that error did not fire. The check uses a strict less-than on the date part, so an
            // expiry of today gives no warning.
            if (expiry.HasValue && production.HasValue && expiry.Value < production.Value)
                errors.Add(Messages.MessageTexts.aSv() + itemName + Messages.MessageTexts.BKY());
            else if (expiry.HasValue && expiry.Value.Date < DateTime.Today)
                warnings.Add(Messages.MessageTexts.aSv() + itemName + Messages.MessageTexts.BKy() + expiry.Value.ToString(Localization2.UiStrings.hy()) + Messages.MessageTexts.BKZ());
        }

        private static void MarkManageExpiryIfNeeded(QuickRowSaveContext ctx)
        {
            try
            {
                // Runs inside the save transaction against the item unit id. Only MySqlException
                // is wrapped, with the item name added; other exceptions pass through unchanged.
                using (MySqlCommand sql = new MySqlCommand(Messages.MessageTexts.BKz(), ctx.Transaction.Connection, ctx.Transaction))
                {
                    sql.Parameters.Add(new MySqlParameter(Localization2.UiStrings.ID(), MySqlDbType.Int32) { Value = ctx.ItemUnitId });
                    sql.ExecuteNonQuery();
                }
            }
            catch (MySqlException innerException)
            {
                throw new InvalidOperationException(Messages.MessageTexts.aSv() + ctx.ItemName + Messages.MessageTexts.BkA(), innerException);
            }
        }

        public override void ReverseOpeningArtifacts(MySqlTransaction transaction, int itemId, int itemUnitId, int storeId)
        {
            // The store id is not checked, so zero or negative store ids reach the query as given.
            if (transaction == null || itemId <= 0 || itemUnitId <= 0) return;
            try
            {
                using (MySqlCommand sql = new MySqlCommand(Messages.MessageTexts.Bka(), transaction.Connection, transaction))
                {
                    sql.Parameters.Add(new MySqlParameter(Localization2.UiStrings.mb(), MySqlDbType.Int32) { Value = itemUnitId });
                    sql.Parameters.Add(new MySqlParameter(Localization2.UiStrings.BCS(), MySqlDbType.Int32) { Value = storeId });
                    sql.Parameters.Add(new MySqlParameter(Localization2.UiStrings.CVt(), MySqlDbType.Int32) { Value = itemId });
                    // All references are read into a list first so the reader is closed before
                    // ReverseByRef issues its own commands on the same connection. Null values are
                    // skipped.
                    List<long> refs = new List<long>();
                    using (MySqlDataReader reader = sql.ExecuteReader())
                    {
                        while (reader.Read()) { if (!reader.IsDBNull(0)) refs.Add(reader.GetInt64(0)); }
                    }
                    foreach (long reference in refs)
                        InventoryBatchLedgerService.ReverseByRef(transaction, reference, itemId);
                }
            }
            catch (MySqlException innerException)
            {
                // MySqlExceptions raised by ReverseByRef are also caught and wrapped here, because
                // those calls sit inside the try.
                throw new InvalidOperationException(Messages.MessageTexts.BkB(), innerException);
            }
        }
    }

}
