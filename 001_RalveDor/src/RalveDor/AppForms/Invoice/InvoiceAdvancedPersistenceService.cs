/*
 * Keeps the extra per-line and per-invoice data of an invoice in step with the database. It shapes
 * the line DataTable, writes header order details and a per-day order number, and turns each
 * line's batch allocations into batch records, stock movements and line-to-batch links. It also
 * writes component usage rows and reads this data back into the grid. Calls that take a
 * MySqlTransaction go through ExecuteSql, ExecuteScalar or RunSql, which use that transaction when
 * given and DatabaseAccess otherwise. SaveBatchAllocations resets the warning list behind
 * BatchWarnings and the unit-factor cache, so both describe only the latest save.
 * EnsureAdvancedLineSchema has to run on a table before ApplyResolvedBehavior or the batch code
 * write to the columns it adds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// The warning list and the unit-factor cache live on the instance and are cleared at the start
    /// of each SaveBatchAllocations call, so BatchWarnings has to be read from the same instance
    /// after that call returns.
    /// </summary>
    public sealed class InvoiceAdvancedPersistenceService
    {
        /// <summary>
        /// Serves the calls made without a transaction, and the plain reads in LoadOrderContext,
        /// RestoreLineArtifacts and LoadSavedBatchAllocations.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();
        /// <summary>
        /// Used only by ResolveOutboundAllocationsByFefo, when an outbound line has no usable
        /// allocation of its own.
        /// </summary>
        private readonly InvoiceBatchFefoAllocationService _fefoAllocator = new InvoiceBatchFefoAllocationService();
        /// <summary>
        /// Collects non-blocking messages during SaveBatchAllocations. These are expired dates on
        /// inbound lines that are not plain or consumable purchases, expired batches on outbound
        /// lines that are not sales, and warnings passed back by the FEFO allocator. Blocking
        /// problems throw instead.
        /// </summary>
        private readonly List<string> _batchWarnings = new List<string>();

        /// <summary>
        /// Read-only view over the same list, so it reflects the latest SaveBatchAllocations call
        /// and is emptied when the next one starts.
        /// </summary>
        public IReadOnlyList<string> BatchWarnings => _batchWarnings;

        /// <summary>
        /// Maps an item unit id to its conversion factor from the Bya query; missing or
        /// non-positive factors are stored as 1. It is cleared at the start of each
        /// SaveBatchAllocations, so factor changes made between saves are picked up.
        /// </summary>
        private readonly Dictionary<int, decimal> _unitFactorCache = new Dictionary<int, decimal>();

        /// <summary>
        /// Adds every listed column that the table lacks with the shown default, then renumbers
        /// LineNo. Columns already present keep their type and default, so a table loaded from the
        /// database only gains the missing columns. The ExpiryAlertDays default of 30 matches the
        /// fallback used wherever a row holds a non-positive value.
        /// </summary>
        public void EnsureAdvancedLineSchema(DataTable lines)
        {
            // A null table is ignored rather than reported.
            if (lines == null) return;

            EnsureColumn(lines, "LineNo", typeof(int), 0);
            EnsureColumn(lines, "LineKind", typeof(int), 0);
            EnsureColumn(lines, Localization2.UiStrings.fMQ(), typeof(int), 0);
            EnsureColumn(lines, Localization2.UiStrings.cet(), typeof(int), 0);
            EnsureColumn(lines, Localization2.UiStrings.fMp(), typeof(int), 0);
            EnsureColumn(lines, "UsesExpiryTracking", typeof(bool), false);
            EnsureColumn(lines, "UsesSerialTracking", typeof(bool), false);
            EnsureColumn(lines, Localization2.UiStrings.ClX(), typeof(string), string.Empty);
            EnsureColumn(lines, Localization2.UiStrings.Hko(), typeof(string), string.Empty);
            EnsureColumn(lines, "IsBundleComponent", typeof(bool), false);
            EnsureColumn(lines, "IsRecipeComponent", typeof(bool), false);
            EnsureColumn(lines, "IsServiceComponent", typeof(bool), false);
            EnsureColumn(lines, "IsConsumablePurchaseComponent", typeof(bool), false);
            EnsureColumn(lines, "IsRawMaterialComponent", typeof(bool), false);
            EnsureColumn(lines, "ActiveRevenueAccID", typeof(int), 0);
            EnsureColumn(lines, "ActiveExpenseAccID", typeof(int), 0);
            EnsureColumn(lines, "ActiveCostCenterID", typeof(int), 0);
            EnsureColumn(lines, "ActiveDisplayAnalysisType", typeof(int), 0);
            EnsureColumn(lines, "ActiveIncomeTaxPct", typeof(decimal), 0m);
            EnsureColumn(lines, "ActiveIncomeTaxAccountID", typeof(int), 0);
            EnsureColumn(lines, Localization2.UiStrings.Bzf(), typeof(string), string.Empty);
            EnsureColumn(lines, "BatchNo", typeof(string), string.Empty);
            // Date columns get no default, so new rows start with DBNull and ToDateTime reads them
            // as null.
            EnsureColumn(lines, "ProductionDate", typeof(DateTime), DBNull.Value);
            EnsureColumn(lines, Localization2.UiStrings.cvL(), typeof(DateTime), DBNull.Value);
            EnsureColumn(lines, "ExpiryAlertDays", typeof(int), 30);
            EnsureColumn(lines, Localization2.UiStrings.Hkt(), typeof(string), string.Empty);
            EnsureColumn(lines, "BatchStatus", typeof(string), string.Empty);
            EnsureColumn(lines, "SerialNumbersText", typeof(string), string.Empty);
            EnsureColumn(lines, Localization2.UiStrings.My(), typeof(string), string.Empty);
            EnsureColumn(lines, Localization2.UiStrings.Bzp(), typeof(string), string.Empty);
            EnsureColumn(lines, "SaleVariantCode", typeof(string), string.Empty);
            EnsureColumn(lines, "SaleVariantBarcode", typeof(string), string.Empty);
            EnsureColumn(lines, "UnitCostPrice", typeof(int), 0);

            // Runs after the columns exist, because NormalizeLineNumbers does nothing when LineNo
            // is missing.
            NormalizeLineNumbers(lines);
        }

        /// <summary>
        /// Copies the resolved item behavior onto a line. The writes to LineKind and the flag
        /// columns fail if the table lacks them, so EnsureAdvancedLineSchema must have run first. A
        /// null row or null behavior leaves the row untouched.
        /// </summary>
        public void ApplyResolvedBehavior(DataRow row, ResolvedInvoiceItemBehavior behavior)
        {
            if (row == null || behavior == null) return;

            // The row's fMQ value is cast straight to InvoicePickerSelectionMode; a missing column
            // reads as 0.
            row["LineKind"] = (int)behavior.ResolveLineKind(0, (InvoicePickerSelectionMode)ToInt(row, Localization2.UiStrings.fMQ()));

            // Expiry tracking is an OR of the behavior and the row's current flag, so a flag the
            // user already set is kept even when the item itself does not track expiry. Serial
            // tracking, by contrast, is overwritten from the behavior.
            bool isExplicitExpiryByUser = ToBool(row, "UsesExpiryTracking", false);
            row["UsesExpiryTracking"] = behavior.TracksExpiry || isExplicitExpiryByUser;

            row["UsesSerialTracking"] = behavior.TracksSerial;

            // Only a non-positive alert-day value is replaced, and a behavior default of 0 or less
            // falls back to 30. For example, behavior 0 gives 30 and behavior 14 gives 14, while a
            // row already holding 7 keeps 7.
            if (row.Table.Columns.Contains("ExpiryAlertDays") && ToInt(row, "ExpiryAlertDays") <= 0)
            {
                row["ExpiryAlertDays"] = behavior.DefaultExpiryAlertDays <= 0 ? 30 : behavior.DefaultExpiryAlertDays;
            }

            // Status is recomputed after the expiry flag and alert days are settled, because
            // UpdateBatchStatus reads both.
            UpdateBatchStatus(row);
            row["IsBundleComponent"] = behavior.HasBundle;
            row["IsRecipeComponent"] = behavior.HasRecipe;
            row["IsServiceComponent"] = behavior.IsService;
            row["IsConsumablePurchaseComponent"] = behavior.IsConsumablePurchase;
            row["IsRawMaterialComponent"] = behavior.IsRawMaterial;

            // An account or cost-center id is filled only when the row has none (zero or less) and
            // the behavior offers a positive default. An id already chosen on the row is never
            // replaced here.
            if (ToInt(row, "ActiveRevenueAccID") <= 0 && behavior.DefaultRevenueAccID > 0)
                row["ActiveRevenueAccID"] = behavior.DefaultRevenueAccID;

            if (ToInt(row, "ActiveExpenseAccID") <= 0 && behavior.DefaultExpenseAccID > 0)
                row["ActiveExpenseAccID"] = behavior.DefaultExpenseAccID;

            if (ToInt(row, "ActiveCostCenterID") <= 0 && behavior.DefaultCostCenterID > 0)
                row["ActiveCostCenterID"] = behavior.DefaultCostCenterID;
        }

        /// <summary>
        /// Null-safe variant of ToInt used by the static reader. A null row, a row without a table
        /// or a missing column yields fallback; otherwise the value is parsed through AsInt.
        /// </summary>
        private static int ToIntOrDefault(DataRow row, string column, int fallback = 0)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column)) return fallback;
            return AsInt(row[column], fallback);
        }

        /// <summary>
        /// Renumbers LineNo from 1 in the table's row order, skipping rows marked Deleted because
        /// reading or writing a deleted row throws. For rows A, B (deleted), C the result is A=1,
        /// C=2. Nothing changes when the LineNo column is missing.
        /// </summary>
        public void NormalizeLineNumbers(DataTable lines)
        {
            if (lines == null || !lines.Columns.Contains("LineNo")) return;

            var rows = lines.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted);

            int lineNo = 1;
            foreach (var row in rows)
            {
                row["LineNo"] = lineNo++;
            }
        }

        /// <summary>
        /// Writes the order-context fields of a saved invoice in the given transaction and feeds
        /// the outcome back into ctx. The business day and daily order number are settled first
        /// because both are parameters of the update. ctx changes only after the statement has run,
        /// so a failure leaves ctx as it was. An invoice id of zero or less, or a null ctx, makes
        /// it do nothing.
        /// </summary>
        public void SaveHeaderExtras(int invoiceId, DateTime? invoiceDate, InvoiceOrderContextData ctx, MySqlTransaction transaction)
        {
            if (invoiceId <= 0 || ctx == null) return;

            // Both return null when ctx.NeedsDailyOrderNo is false, which sends DBNull for the
            // business-day and order-number parameters.
            var businessDay = DetermineBusinessDay(invoiceDate, ctx);
            var orderNo = AssignDailyOrderNoInternal(invoiceId, ctx, businessDay, transaction);

            // A table label is kept only in Hall mode; every other mode writes NULL. The RP value
            // counts as no table, and longer labels are cut to their first 50 characters, so a
            // 60-character label keeps characters 1 to 50.
            string table = (ctx.SaleMode == InvoiceSaleMode.Hall) ? (ctx.TableDisplay ?? string.Empty).Trim() : string.Empty;
            if (table == Localization2.UiStrings.RP()) table = string.Empty;
            if (table.Length > 50) table = table.Substring(0, 50);

            string sql = Localization2.UiStrings.Hkv();

            // Blank notes, names, phones and addresses are passed as DBNull rather than as empty
            // strings, and other text is trimmed; the invoice id is the key parameter.
            ExecuteSql(sql, new[]
            {
                new MySqlParameter(Localization2.UiStrings.gwn(), (int)ctx.SaleMode),
                new MySqlParameter(Localization2.UiStrings.HkW(), orderNo.HasValue ? (object)orderNo.Value : DBNull.Value),
                new MySqlParameter(Localization2.UiStrings.HBS(), businessDay.HasValue ? (object)businessDay.Value.Date : DBNull.Value),
                new MySqlParameter(Localization2.UiStrings.Hkw(), string.IsNullOrWhiteSpace(table) ? (object)DBNull.Value : table),
                new MySqlParameter(Localization2.UiStrings.HkX(), string.IsNullOrWhiteSpace(ctx.OrderNotes) ? (object)DBNull.Value : ctx.OrderNotes.Trim()),
                new MySqlParameter(Localization2.UiStrings.Hkx(), string.IsNullOrWhiteSpace(ctx.CustomerName) ? (object)DBNull.Value : ctx.CustomerName.Trim()),
                new MySqlParameter(Localization2.UiStrings.baD(), string.IsNullOrWhiteSpace(ctx.Phone) ? (object)DBNull.Value : ctx.Phone.Trim()),
                new MySqlParameter(Localization2.UiStrings.HkY(), string.IsNullOrWhiteSpace(ctx.Address) ? (object)DBNull.Value : ctx.Address.Trim()),
                new MySqlParameter(Localization2.UiStrings.adg(), invoiceId)
            }, transaction);

            // The context now holds the day and number that were written, so a later save with the
            // same ctx starts from them. TableDisplay is replaced only when a non-blank label was
            // written; otherwise the previous label stays.
            ctx.BusinessDay = businessDay;
            ctx.DailyOrderNo = orderNo;
            if (!string.IsNullOrWhiteSpace(table))
                ctx.TableDisplay = table;

            // Only Delivery orders with a positive call id reach this call, and it receives the
            // same transaction as the header update.
            if (ctx.SaleMode == InvoiceSaleMode.Delivery && ctx.TelephonyCallID.HasValue && ctx.TelephonyCallID.Value > 0)
            {
                TelephonyIncomingCallService.MarkConsumedInTransaction(ctx.TelephonyCallID, invoiceId, ctx.SaleMode, transaction);
            }
        }

        /// <summary>
        /// Reads the stored order context of an invoice outside any transaction. A non-positive id
        /// or no matching row gives a fresh InvoiceOrderContextData rather than null, and only the
        /// first returned row is used.
        /// </summary>
        public InvoiceOrderContextData LoadOrderContext(int invoiceId)
        {
            if (invoiceId <= 0)
                return new InvoiceOrderContextData();

            DataTable tbl = new DataTable();
            _db.GetData(Localization2.UiStrings.Hky(), new[] { new MySqlParameter(Localization2.UiStrings.adg(), invoiceId) }, tbl);

            if (tbl.Rows.Count <= 0)
                return new InvoiceOrderContextData();

            return ReadOrderContextFromInvoiceRow(tbl.Rows[0]);
        }

        /// <summary>
        /// Builds an order context from any row that carries the expected columns; absent columns
        /// leave the defaults. A null row, a row without a table or a deleted row gives an empty
        /// context.
        /// </summary>
        public static InvoiceOrderContextData ReadOrderContextFromInvoiceRow(DataRow row)
        {
            var ctx = new InvoiceOrderContextData();
            if (row == null || row.Table == null || row.RowState == DataRowState.Deleted)
                return ctx;

            // A saleMode value outside the InvoiceSaleMode enum, such as 99, is ignored, and the
            // context keeps its default mode rather than holding an undefined value.
            var saleModeValue = ToIntOrDefault(row, "saleMode", 0);
            if (Enum.IsDefined(typeof(InvoiceSaleMode), saleModeValue))
                ctx.SaleMode = (InvoiceSaleMode)saleModeValue;

            // DBNull, zero and negative numbers all leave DailyOrderNo unset, so only positive
            // numbers survive a reload.
            if (row.Table.Columns.Contains("DailyOrderNo") && row["DailyOrderNo"] != DBNull.Value)
            {
                var orderNo = AsInt(row["DailyOrderNo"], 0);
                if (orderNo > 0) ctx.DailyOrderNo = orderNo;
            }

            ctx.BusinessDay = ToDateTime(row, Localization2.UiStrings.HkZ());

            // Blank labels and the RP value are treated as no table, matching the same rule in
            // SaveHeaderExtras.
            var tableValue = AsString(row, "TableDisplay", string.Empty);
            if (!string.IsNullOrWhiteSpace(tableValue) && tableValue != Localization2.UiStrings.RP())
                ctx.TableDisplay = tableValue;

            // Text fields fall back to empty strings, never null, and AsString trims them.
            ctx.OrderNotes = AsString(row, "OrderNotes", string.Empty);
            ctx.CustomerName = AsString(row, "PartyName", string.Empty);
            ctx.Phone = AsString(row, "PartyPhone", string.Empty);
            ctx.Address = AsString(row, "PartyAddress", string.Empty);
            return ctx;
        }

        /// <summary>
        /// Runs the HLA statement for the invoice id. When a positive invoiceRef is known, it also
        /// runs BCP and HLa keyed by both invoiceRef and invoiceId, all in the caller's
        /// transaction. Unlike DeleteAdvancedArtifacts, it runs no HLD statement and no stock check
        /// afterwards.
        /// </summary>
        public void DeleteBatchArtifacts(int invoiceId, long invoiceRef, MySqlTransaction transaction)
        {
            if (invoiceId <= 0)
                return;

            ExecuteSql(
                Localization2.UiStrings.HLA(),
                new[] { new MySqlParameter(Localization2.UiStrings.adg(), invoiceId) },
                transaction);

            // Without a positive invoiceRef, the two statements keyed by the reference are skipped
            // entirely.
            if (invoiceRef > 0)
            {
                ExecuteSql(
                    Localization2.UiStrings.BCP(),
                    new[]
                    {
                        new MySqlParameter(Localization2.UiStrings.BCp(), invoiceRef),
                        new MySqlParameter(Localization2.UiStrings.BCQ(), invoiceId)
                    },
                    transaction);

                ExecuteSql(
                    Localization2.UiStrings.HLa(),
                    new[]
                    {
                        new MySqlParameter(Localization2.UiStrings.BCp(), invoiceRef),
                        new MySqlParameter(Localization2.UiStrings.BCQ(), invoiceId)
                    },
                    transaction);
            }
        }

        /// <summary>
        /// Returns the cFD ids from the HLB query for an invoice, dropping null and non-positive
        /// values. Both invoiceId and invoiceRef must be positive, otherwise the list is empty.
        /// Duplicates are kept here; EnsureBatchesNonNegativeInTransaction removes them.
        /// </summary>
        public List<int> GetInboundBatchIdsForInvoice(int invoiceId, long invoiceRef, MySqlTransaction transaction)
        {
            var ids = new List<int>();
            if (invoiceId <= 0 || invoiceRef <= 0) return ids;
            var tbl = new DataTable();
            // RunSql clears tbl first. With a transaction, it reads on the transaction's
            // connection, so rows written earlier in the same transaction are visible.
            RunSql(Localization2.UiStrings.HLB(),
                new[] { new MySqlParameter(Localization2.UiStrings.BCp(), invoiceRef), new MySqlParameter(Localization2.UiStrings.BCQ(), invoiceId) }, tbl, transaction);
            foreach (DataRow r in tbl.Rows)
            {
                int id = r[Localization2.UiStrings.cFD()] == DBNull.Value ? 0 : Convert.ToInt32(r[Localization2.UiStrings.cFD()]);
                if (id > 0)
                    ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Checks each positive batch id once, in ascending order, with the HLb scalar. It throws a
        /// user-facing error when a balance comes back below the tolerance; a null result counts as
        /// 0. A null sequence does nothing.
        /// </summary>
        public void EnsureBatchesNonNegativeInTransaction(IEnumerable<int> batchIds, MySqlTransaction transaction)
        {
            if (batchIds == null) return;
            foreach (var batchInventoryId in batchIds.Where(x => x > 0).Distinct().OrderBy(x => x))
            {
                var inventoryObj = ExecuteScalar(
                    Localization2.UiStrings.HLb(),
                    new[] { new MySqlParameter(Localization2.UiStrings.HLC(), batchInventoryId) },
                    transaction);
                // The -0.0001 tolerance absorbs decimal rounding: -0.00005 passes, -0.0002 throws.
                // The first failing id stops the loop, so later ids are not checked.
                var inventoryAfter = inventoryObj == null || inventoryObj == DBNull.Value ? 0m : Convert.ToDecimal(inventoryObj);
                if (inventoryAfter < -0.0001m)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(Localization2.UiStrings.HLc()));
            }
        }

        /// <summary>
        /// Runs the same statements as DeleteBatchArtifacts plus HLD. After BCP, it checks that the
        /// batches tied to this invoice have not gone negative. An exception from that check leaves
        /// the transaction for the caller to roll back.
        /// </summary>
        public void DeleteAdvancedArtifacts(int invoiceId, long invoiceRef, MySqlTransaction transaction)
        {
            if (invoiceId <= 0)
                return;

            // The batch ids are collected before any statement runs, so the list reflects the
            // state before these statements change it. A non-positive invoiceRef skips both the
            // lookup and the later check.
            var affectedBatchIds = invoiceRef > 0 ? GetInboundBatchIdsForInvoice(invoiceId, invoiceRef, transaction) : null;

            ExecuteSql(
                Localization2.UiStrings.HLA(),
                new[] { new MySqlParameter(Localization2.UiStrings.adg(), invoiceId) },
                transaction);

            ExecuteSql(
                Localization2.UiStrings.HLD(),
                new[] { new MySqlParameter(Localization2.UiStrings.adg(), invoiceId) },
                transaction);

            if (invoiceRef > 0)
            {
                ExecuteSql(
                    Localization2.UiStrings.BCP(),
                    new[]
                    {
                        new MySqlParameter(Localization2.UiStrings.BCp(), invoiceRef),
                        new MySqlParameter(Localization2.UiStrings.BCQ(), invoiceId)
                    },
                    transaction);

                // The check sits between BCP and HLa, so it sees stock as it stands after BCP; a
                // negative result aborts before HLa runs.
                EnsureBatchesNonNegativeInTransaction(affectedBatchIds, transaction);

                ExecuteSql(
                    Localization2.UiStrings.HLa(),
                    new[]
                    {
                        new MySqlParameter(Localization2.UiStrings.BCp(), invoiceRef),
                        new MySqlParameter(Localization2.UiStrings.BCQ(), invoiceId)
                    },
                    transaction);
            }
        }

        /// <summary>
        /// Turns each line's batch allocations into stored batch data in one transaction. For each
        /// row it validates ids, takes the caller's allocations or derives them, then for each
        /// allocation resolves a batch, posts a movement (1 inbound, 0 outbound), checks the
        /// batch's stock and links the detail to the batch. An exception stops the loop with
        /// earlier rows already written, so the caller must roll back. Rows without a positive
        /// LocalKey are rejected when they are batch lines with quantity; otherwise they produce
        /// nothing.
        /// </summary>
        public void SaveBatchAllocations(
            int invoiceId,
            long invoiceRef,
            int invoiceType,
            DateTime? invoiceDate,
            int userId,
            int? centerId,
            IEnumerable<DataRow> detailRows,
            Func<DataRow, List<InvoiceBatchAllocation>> allocationProvider,
            MySqlTransaction transaction)
        {
            if (invoiceId <= 0 || detailRows == null || allocationProvider == null)
                return;

            // Warnings and factors from an earlier call are dropped, so BatchWarnings reports only
            // this save.
            _batchWarnings.Clear();
            _unitFactorCache.Clear();

            bool isInbound = MelroliaInvoiceKinds.IsInbound(invoiceType);
            // A null invoice date falls back to the current time; the expiry comparisons below use
            // only its date part.
            var effectiveDate = invoiceDate ?? DateTime.Now;

            foreach (DataRow row in detailRows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                    continue;

                int detailId = ToInt(row, "LocalKey");
                int lineNo = ToInt(row, "LineNo");
                int itemUnitId = ToInt(row, "ItemUnitID");
                int storeId = ToInt(row, "StoreID");
                // The Hkt column takes precedence. When it is blank, the serial numbers text
                // becomes the fallback note for allocations without notes of their own.
                string snapshotBatchNoRaw = !string.IsNullOrWhiteSpace(ToStr(row, Localization2.UiStrings.Hkt())) ? ToStr(row, Localization2.UiStrings.Hkt()) : ToStr(row, "SerialNumbersText");
                int expiryAlertDays = ToInt(row, "ExpiryAlertDays");
                // Same 30-day fallback as elsewhere; an allocation's own positive alert days
                // override it.
                if (expiryAlertDays <= 0) expiryAlertDays = 30;

                var priceEx = ToDecimal(row, Localization2.UiStrings.IF());
                var qty = ToDecimal(row, "qty");

                // A row expects batch data when it tracks expiry or already has a batch number,
                // expiry date or production date. Such rows with a positive quantity must name a
                // detail, an item unit and a store, and fail here otherwise, before any statement
                // runs for the row.
                bool needsBatchMeta = DetailExpectsBatchMetadata(row);

                if (needsBatchMeta && qty > 0m)
                {
                    // The display name is resolved before the checks so the store message can name
                    // the item; this may cost a query when SelectedUnitName is blank.
                    string prodNameForError = ResolveItemDisplayName(row, itemUnitId, transaction);
                    if (detailId <= 0)
                        throw new InvalidOperationException(string.Format(Localization2.UiStrings.HLd(), lineNo));

                    if (itemUnitId <= 0)
                        throw new InvalidOperationException(string.Format(Localization2.UiStrings.HLE(), lineNo));

                    if (storeId <= 0)
                        throw new InvalidOperationException(Localization2.UiStrings.HLe() + prodNameForError + Localization2.UiStrings.HLF());
                }

                if (detailId > 0)
                {
                    // A null result from the provider counts as no allocations, and zero or
                    // negative quantities are dropped before normalising.
                    var allocations = allocationProvider(row) ?? new List<InvoiceBatchAllocation>();
                    allocations = allocations.Where(x => x != null && x.Quantity > 0m).ToList();
                    // Normalising is all-or-nothing. If any allocation names another store, a
                    // batch outside this unit and store, or an unrelated unit, the whole list is
                    // discarded and the line falls back to ResolveLineAllocations below.
                    allocations = NormalizeAllocationsToDocumentUnit(allocations, itemUnitId, storeId, isInbound, transaction);

                    if (allocations.Count > 0 && qty > 0m)
                    {
                        decimal sumAllocsAsDocUnit, totalBasicUnit;
                        // Both sides are compared in base units. With a document unit factor of 12
                        // and qty 2, totalBasicUnit is 24; allocations of 20 at factor 1 sum to
                        // 20, so the 0.0001 tolerance is exceeded.
                        sumAllocsAsDocUnit = CalculateSumOfAllocationsAsDocumentUnit(allocations, itemUnitId, qty, transaction, out totalBasicUnit);

                        // Inbound allocations that reach this point use the document's own unit or
                        // none, so a mismatch is a plain quantity difference. A single allocation
                        // is set to the line quantity, while several allocations throw with the
                        // name and both totals as format arguments. Outbound mismatches empty the
                        // caller's list, so a named batch or FEFO takes over.
                        if (Math.Abs(sumAllocsAsDocUnit - totalBasicUnit) > 0.0001m)
                        {
                            if (isInbound)
                            {
                                if (allocations.Count == 1)
                                    allocations[0].Quantity = qty;
                                else
                                {
                                    string prodName = ResolveItemDisplayName(row, itemUnitId, transaction);
                                    throw new InvalidOperationException(string.Format(Localization2.UiStrings.HLf(), prodName, totalBasicUnit, sumAllocsAsDocUnit));
                                }
                            }
                            else
                            {
                                allocations.Clear();
                            }
                        }
                    }

                    // Only invoice types 2 and 5 pass true, which is forwarded to the FEFO
                    // allocator as includeExpired.
                    var includeExpiredBatches = invoiceType == InvoiceTypePolicy.PurchaseReturn || invoiceType == InvoiceTypePolicy.StockIssue;
                    // Reached when the provider gave nothing usable or an outbound total did not
                    // match; includeExpiredBatches reaches the FEFO allocator through
                    // ResolveLineAllocations.
                    if (allocations.Count == 0)
                    {
                        allocations = ResolveLineAllocations(row, isInbound, itemUnitId, storeId, priceEx, effectiveDate, transaction, includeExpiredBatches);
                    }

                    // A batch-tracked line with quantity must end up with at least one allocation.
                    // Plain lines without batch data may end with none and are then skipped.
                    if (needsBatchMeta && qty > 0m && allocations.Count == 0)
                    {
                        string modeText = isInbound ? Localization2.UiStrings.HLG() : Localization2.UiStrings.FCy();
                        throw new InvalidOperationException(Localization2.UiStrings.HLg() + modeText + Localization2.UiStrings.HLH() + ResolveItemDisplayName(row, itemUnitId, transaction) + Localization2.UiStrings.HLh() + ResolveStoreDisplayName(storeId, transaction) + Localization2.UiStrings.HLI());
                    }

                    foreach (var allocation in allocations.Where(a => a != null && a.Quantity > 0m))
                    {
                        // Unit, store and cost fall back to the line's values when the allocation
                        // leaves them at zero or less.
                        int allocationItemUnitId = allocation.ItemUnitID > 0 ? allocation.ItemUnitID : itemUnitId;
                        int allocationStoreId = allocation.StoreID > 0 ? allocation.StoreID : storeId;
                        var allocPriceEx = allocation.UnitCost > 0m ? allocation.UnitCost : priceEx;

                        var allocNotes = string.IsNullOrWhiteSpace(allocation.Notes) ? snapshotBatchNoRaw : allocation.Notes.Trim();

                        int batchInventoryId = allocation.BatchID;
                        // Blank batch numbers become null, so the inbound path can generate one
                        // and the outbound path can search by expiry instead.
                        string batchNo = string.IsNullOrWhiteSpace(allocation.BatchNo) ? null : allocation.BatchNo.Trim();
                        // Dates are cut to midnight, so comparisons against the invoice date
                        // ignore the time of day.
                        var productionDate = allocation.ProductionDate?.Date;
                        var expiryDate = allocation.ExpiryDate?.Date;
                        var alertDays = allocation.ExpiryAlertDays > 0 ? allocation.ExpiryAlertDays : expiryAlertDays;
                        var prodName = ResolveItemDisplayName(row, allocationItemUnitId, transaction);
                        var storeName = ResolveStoreDisplayName(allocationStoreId, transaction);

                        // This is checked per allocation as well as in ResolveLineAllocations,
                        // because caller-supplied allocations never pass through that method.
                        if (isInbound && ToBool(row, "UsesExpiryTracking") && !expiryDate.HasValue)
                        {
                            throw new InvalidOperationException(Localization2.UiStrings.HLi() + prodName + Localization2.UiStrings.HLJ());
                        }

                        // An inbound expiry before the invoice date blocks purchases and
                        // consumable purchases but only adds a warning for other inbound types.
                        // With the invoice on day 10 and expiry on day 9, a purchase fails and
                        // other types warn; expiry on day 10 itself passes.
                        if (isInbound && expiryDate.HasValue && expiryDate.Value.Date < effectiveDate.Date)
                        {
                            if (invoiceType == InvoiceTypePolicy.Purchase || invoiceType == InvoiceTypePolicy.ConsumablePurchase)
                                throw new InvalidOperationException(string.Format(Localization2.UiStrings.HLj(), prodName, expiryDate.Value));
                            else
                                _batchWarnings.Add(string.Format(Localization2.UiStrings.HLK(), prodName, expiryDate.Value));
                        }

                        // A batch id from the allocation is kept only if its master record exists
                        // and its line matches the allocation's unit and store. Otherwise it is
                        // reset to 0, so the paths below look the batch up or create it instead.
                        if (batchInventoryId > 0 && !BatchMasterExists(batchInventoryId, transaction))
                            batchInventoryId = 0;
                        if (batchInventoryId > 0 && !BatchLineMatchesContext(batchInventoryId, allocationItemUnitId, allocationStoreId, transaction))
                            batchInventoryId = 0;

                        if (isInbound)
                        {
                            // ResolveOrCreateBatchForInbound reuses a batch found by number or
                            // expiry before inserting a new one, so repeated saves of the same lot
                            // add movements to one batch.
                            if (batchInventoryId <= 0)
                                batchInventoryId = ResolveOrCreateBatchForInbound(allocationItemUnitId, allocationStoreId, batchNo, productionDate, expiryDate, allocPriceEx, invoiceRef, invoiceId, allocNotes, transaction);

                            // Checked again because an insert that returned no id leaves
                            // batchInventoryId at 0.
                            if (batchInventoryId <= 0 || !BatchMasterExists(batchInventoryId, transaction))
                                throw new InvalidOperationException(Localization2.UiStrings.HLk() + prodName + Localization2.UiStrings.HLh() + storeName + Localization2.UiStrings.El());

                            if (string.IsNullOrWhiteSpace(batchNo))
                                batchNo = LoadBatchNoByBatchId(batchInventoryId, transaction);

                            // The alert days and the movement are written before the positivity
                            // check, so the check sees this invoice's quantity; a batch still at
                            // zero or below afterwards aborts the save.
                            UpdateBatchAlertDays(batchInventoryId, alertDays, transaction);
                            InsertBatchMovement(batchInventoryId, allocationItemUnitId, allocationStoreId, 1, allocation.Quantity, allocPriceEx, invoiceRef, invoiceId, effectiveDate, allocNotes, userId, centerId, transaction);
                            EnsureBatchInventoryPositive(batchInventoryId, allocationItemUnitId, allocationStoreId, transaction);
                        }
                        else
                        {
                            // Without a valid id, the outbound path looks up an existing batch by
                            // number, or by expiry when no number is given; it does not create
                            // one.
                            if (batchInventoryId <= 0)
                                batchInventoryId = TryFindBatchInventoryId(allocationItemUnitId, allocationStoreId, batchNo, expiryDate, transaction);

                            if (batchInventoryId <= 0 || !BatchMasterExists(batchInventoryId, transaction))
                                throw new InvalidOperationException(Localization2.UiStrings.HLL() + prodName + Localization2.UiStrings.HLh() + storeName + Localization2.UiStrings.El());

                            // Outbound lines need a batch with an expiry date. The mode text only
                            // shapes the messages: FCy for stock issues, FCZ for purchase returns
                            // and MN for every other type.
                            DateTime? referenceExpiry = GetBatchExpiryDateById(batchInventoryId, transaction);
                            bool isSale = MelroliaInvoiceKinds.IsSale(invoiceType);
                            var mode = invoiceType == InvoiceTypePolicy.StockIssue ? Localization2.UiStrings.FCy() : (invoiceType == InvoiceTypePolicy.PurchaseReturn ? Localization2.UiStrings.FCZ() : Localization2.UiStrings.MN());

                            if (!referenceExpiry.HasValue)
                                throw new InvalidOperationException(Localization2.UiStrings.BxQ() + mode + Localization2.UiStrings.HLl() + prodName + Localization2.UiStrings.HLM());

                            // An expired batch blocks sales; every other outbound type only gets a
                            // warning.
                            if (referenceExpiry.Value.Date < effectiveDate.Date)
                            {
                                if (isSale)
                                    throw new InvalidOperationException(string.Format(Localization2.UiStrings.HLm(), prodName, referenceExpiry.Value));
                                else
                                    _batchWarnings.Add(string.Format(Localization2.UiStrings.HLN(), prodName, mode, referenceExpiry.Value));
                            }

                            // The link row records the batch's own expiry when the allocation gave
                            // none.
                            if (!expiryDate.HasValue)
                                expiryDate = referenceExpiry.Value.Date;

                            // After the outgoing movement, the batch balance may drop as low as
                            // -0.0001 before the save is refused.
                            InsertBatchMovement(batchInventoryId, allocationItemUnitId, allocationStoreId, 0, allocation.Quantity, allocPriceEx, invoiceRef, invoiceId, effectiveDate, allocNotes, userId, centerId, transaction);
                            EnsureBatchInventoryNotNegative(batchInventoryId, allocationItemUnitId, allocationStoreId, prodName, storeName, transaction);
                        }

                        // Each posted allocation ends with a link row holding the detail, batch,
                        // quantity, cost and total; the batch number is read back when it is still
                        // blank.
                        if (batchInventoryId > 0)
                        {
                            if (string.IsNullOrWhiteSpace(batchNo))
                                batchNo = LoadBatchNoByBatchId(batchInventoryId, transaction);

                            LinkDetailToBatch(
                                invoiceId,
                                detailId,
                                lineNo,
                                allocationItemUnitId,
                                allocationStoreId,
                                batchInventoryId,
                                batchNo,
                                expiryDate,
                                allocNotes,
                                allocation.Quantity,
                                allocPriceEx,
                                transaction);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the component usage rows of an invoice. HLD runs first for the invoice id, then
        /// each positive-quantity usage of each live row with a positive LocalKey is inserted
        /// through MelroliaMultiRowInsert. HLD runs even when no usage rows follow. A non-positive
        /// invoice id, a null row set or a null provider returns before anything runs.
        /// </summary>
        public void SaveComponentUsages(
            int invoiceId,
            IEnumerable<DataRow> detailRows,
            Func<DataRow, List<InvoiceCompositionUsage>> usageProvider,
            MySqlTransaction transaction)
        {
            if (invoiceId <= 0 || detailRows == null || usageProvider == null)
                return;

            ExecuteSql(
                Localization2.UiStrings.HLD(),
                new[] { new MySqlParameter(Localization2.UiStrings.adg(), invoiceId) },
                transaction);

            // The 18 column names pair up by position with the 18 parameters built for each usage
            // below, so adding or moving a column means changing both lists in the same order.
            string[] compCols = { "InvoiceID", Localization2.UiStrings.cVi(), "LineNo", "LocalKey", Localization2.UiStrings.cet(), Localization2.UiStrings.fMp(), "HeaderItemUnitID", "ComponentItemUnitID", "StoreID", Localization2.UiStrings.QuantityAltField(), Localization2.UiStrings.IF(), "PricingMode", "LineDiscountPct", "LineDiscountValue", "IsFreeComponent", "Notes", "UnitPriceEx", "TotalPriceIn" };
            var compValues = new List<MySqlParameter[]>();

            foreach (DataRow row in detailRows.Where(r => r != null && r.RowState != DataRowState.Deleted))
            {
                int localKey = ToInt(row, "LocalKey");
                // Rows without a positive LocalKey cannot be tied back to their line, so their
                // usages are skipped.
                if (localKey <= 0) continue;
                int lineNo = ToInt(row, "LineNo");
                int storeId = ToInt(row, "StoreID");

                var usages = usageProvider(row) ?? new List<InvoiceCompositionUsage>();
                foreach (var usage in usages.Where(u => u != null && u.Quantity > 0m))
                {
                    // A negative unit cost is stored as 0 in both cost columns. The total is
                    // quantity times that cost, e.g. 3 × 2.5 = 7.5, or 0 when the cost was
                    // negative.
                    var usageUnitCost = usage.UnitCost < 0m ? 0m : usage.UnitCost;
                    compValues.Add(new[]
                    {
                        new MySqlParameter(Localization2.UiStrings.adg(), invoiceId),
                        new MySqlParameter(Localization2.UiStrings.HJw(), localKey),
                        new MySqlParameter(Localization2.UiStrings.HLP(), usage.LineNo > 0 ? usage.LineNo : lineNo),
                        new MySqlParameter(Localization2.UiStrings.BaI(), localKey),
                        new MySqlParameter(Localization2.UiStrings.HLp(), usage.CompositionID),
                        new MySqlParameter(Localization2.UiStrings.HLQ(), usage.CompositionType),
                        new MySqlParameter(Localization2.UiStrings.HLq(), usage.ParentItemUnitID),
                        new MySqlParameter(Localization2.UiStrings.HLR(), usage.ComponentItemUnitID),
                        new MySqlParameter(Localization2.UiStrings.BzO(), usage.StoreID > 0 ? usage.StoreID : storeId),
                        new MySqlParameter(Localization2.UiStrings.HLr(), usage.Quantity),
                        new MySqlParameter(Localization2.UiStrings.bZt(), usageUnitCost),
                        new MySqlParameter(Localization2.UiStrings.eQS(), usage.PricingMode),
                        new MySqlParameter(Localization2.UiStrings.HLS(), usage.LineDiscountPct),
                        new MySqlParameter(Localization2.UiStrings.HLs(), usage.LineDiscountValue),
                        new MySqlParameter(Localization2.UiStrings.HLT(), usage.IsFreeComponent),
                        new MySqlParameter(Localization2.UiStrings.BZf(), string.IsNullOrWhiteSpace(usage.Notes) ? (object)DBNull.Value : usage.Notes.Trim()),
                        new MySqlParameter(Localization2.UiStrings.cSN(), usageUnitCost),
                        new MySqlParameter(Localization2.UiStrings.cSm(), usage.Quantity * usageUnitCost),
                    });
                }
            }

            // All collected rows are handed over in one call, and each statement it builds runs
            // through ExecuteSql in the same transaction.
            MelroliaMultiRowInsert.Execute(
                Localization2.UiStrings.cDr(),
                compCols,
                compValues,
                (sql, values) => ExecuteSql(sql, values, transaction),
                100);
        }

        /// <summary>
        /// Refills a loaded line table from two saved result sets, the HLt composition mapping and
        /// the HLU batch allocation, both matched to rows by LocalKey. It first ensures the
        /// advanced columns exist so the writes below have their targets. Rows with no positive
        /// LocalKey or no match are left alone.
        /// </summary>
        public void RestoreLineArtifacts(int invoiceId, DataTable lines)
        {
            if (invoiceId <= 0 || lines == null) return;
            EnsureAdvancedLineSchema(lines);

            DataTable compTable = new DataTable();
            _db.GetData(Localization2.UiStrings.HLt(), new[] { new MySqlParameter(Localization2.UiStrings.adg(), invoiceId) }, compTable);
            // ToDictionary throws if the query returns two rows with the same positive LocalKey,
            // so it must return at most one mapping per line.
            var compByLocalKey = compTable.Rows.Cast<DataRow>()
                .Where(x => AsInt(x["LocalKey"]) > 0)
                .ToDictionary(x => AsInt(x["LocalKey"]));

            foreach (DataRow row in lines.Rows.Cast<DataRow>().Where(x => x.RowState != DataRowState.Deleted))
            {
                int localKey = ToInt(row, "LocalKey");
                if (localKey <= 0 || !compByLocalKey.TryGetValue(localKey, out DataRow mapping))
                    continue;

                // firstComponentType drives what follows: 1 marks a bundle and sets fMQ to 1.
                // Every other value sets fMQ to 2, and only 2 also marks a recipe.
                int firstComponentType = AsInt(mapping[Localization2.UiStrings.fMp()], 0);
                int compositionId = AsInt(mapping[Localization2.UiStrings.cet()], 0);

                row[Localization2.UiStrings.cet()] = compositionId;
                if (row.Table.Columns.Contains(Localization2.UiStrings.fMp())) row[Localization2.UiStrings.fMp()] = firstComponentType;
                row[Localization2.UiStrings.fMQ()] = firstComponentType == 1 ? 1 : 2;
                row["IsBundleComponent"] = firstComponentType == 1;
                row["IsRecipeComponent"] = firstComponentType == 2;

                var selectedText = ToStr(row, Localization2.UiStrings.Bzp());
                var persistedSaleBarcode = ToStr(row, "SaleVariantBarcode");
                var persistedSaleCode = ToStr(row, "SaleVariantCode");

                // A saved unit label is copied to SelectedUnitName only when it is not a generic
                // base-unit label; generic labels are replaced below by the composition header's
                // display name.
                bool isBaseUnitSelectedText = IsBaseUnitLabelLike(selectedText, firstComponentType);
                if (!string.IsNullOrWhiteSpace(selectedText) && !isBaseUnitSelectedText)
                {
                    if (row.Table.Columns.Contains("SelectedUnitName")) row["SelectedUnitName"] = selectedText;
                }

                // A saved barcode or code wins over the composition header, which fills them only
                // when nothing was saved.
                if (!string.IsNullOrWhiteSpace(persistedSaleBarcode) && row.Table.Columns.Contains("UnitBarcode"))
                    row["UnitBarcode"] = persistedSaleBarcode;

                if (!string.IsNullOrWhiteSpace(persistedSaleCode) && row.Table.Columns.Contains(Localization2.UiStrings.My()))
                    row[Localization2.UiStrings.My()] = persistedSaleCode;

                // A new resolver is built for each matched row. ResolveCompositionHeader receives
                // the row's item unit, the composition id and the type; a null result leaves the
                // row as set above.
                var resolver = new InvoiceItemBehaviorResolverService();
                var compHeader = resolver.ResolveCompositionHeader(ToInt(row, "ItemUnitID"), compositionId, firstComponentType, false);
                if (compHeader != null)
                {
                    // FirstNonBlank skips generic labels in both candidates, so the name may come
                    // out empty, in which case SelectedUnitName is not touched.
                    var displayName = FirstNonBlank(compHeader.DisplayName, selectedText, firstComponentType);
                    if (string.IsNullOrWhiteSpace(selectedText) || isBaseUnitSelectedText)
                    {
                        if (!string.IsNullOrWhiteSpace(displayName) && row.Table.Columns.Contains("SelectedUnitName"))
                            row["SelectedUnitName"] = displayName;
                    }
                    if (string.IsNullOrWhiteSpace(persistedSaleBarcode) && !string.IsNullOrWhiteSpace(compHeader.SaleVariantBarcode) && row.Table.Columns.Contains("UnitBarcode"))
                        row["UnitBarcode"] = compHeader.SaleVariantBarcode;

                    if (string.IsNullOrWhiteSpace(persistedSaleCode) && !string.IsNullOrWhiteSpace(compHeader.SaleVariantCode) && row.Table.Columns.Contains(Localization2.UiStrings.My()))
                        row[Localization2.UiStrings.My()] = compHeader.SaleVariantCode;
                }
            }

            string allocSql = Localization2.UiStrings.HLU();

            DataTable allocTable = new DataTable();
            _db.GetData(allocSql, new[] { new MySqlParameter(Localization2.UiStrings.adg(), invoiceId) }, allocTable);
            // Like the composition mapping, this dictionary needs at most one allocation row per
            // LocalKey.
            var allocByLocalKey = allocTable.Rows.Cast<DataRow>().Where(x => AsInt(x["LocalKey"]) > 0).ToDictionary(x => AsInt(x["LocalKey"]));

            foreach (DataRow row in lines.Rows.Cast<DataRow>().Where(x => x.RowState != DataRowState.Deleted))
            {
                int localKey = ToInt(row, "LocalKey");
                DataRow alloc;
                if (localKey > 0 && allocByLocalKey.TryGetValue(localKey, out alloc))
                {
                    // Values are trimmed; a missing batch text becomes EmptyValueText.
                    row["BatchNo"] = AsString(alloc["BatchNo"], Localization2.UiStrings.EmptyValueText());
                    row["ProductionDate"] = (alloc.Table.Columns.Contains("ProductionDate") && alloc["ProductionDate"] != DBNull.Value) ? (object)Convert.ToDateTime(alloc["ProductionDate"]) : DBNull.Value;
                    row[Localization2.UiStrings.cvL()] = alloc[Localization2.UiStrings.cvL()] == DBNull.Value ? DBNull.Value : (object)Convert.ToDateTime(alloc[Localization2.UiStrings.cvL()]);
                    // Alert days are raised to at least 1, so a stored 0 or NULL shows as 1 rather
                    // than the usual 30.
                    if (row.Table.Columns.Contains("ExpiryAlertDays")) row["ExpiryAlertDays"] = Math.Max(1, AsInt(alloc["ExpiryAlertDays"], 0));
                    if (row.Table.Columns.Contains(Localization2.UiStrings.Hkt())) row[Localization2.UiStrings.Hkt()] = AsString(alloc[Localization2.UiStrings.Hkt()], Localization2.UiStrings.EmptyValueText());
                    // Any row with a saved allocation is marked as expiry-tracked before its
                    // status is recomputed.
                    row["UsesExpiryTracking"] = true;
                    UpdateBatchStatus(row);
                }
            }
        }

        /// <summary>
        /// Treats the two listed label pairs as generic unit names after normalising. The first
        /// pair counts only for component types 0 and 2, the second only for 0 and 1, so the same
        /// word can be generic for one type and a real name for another. Blank input and other
        /// types, such as 3, give false.
        /// </summary>
        private static bool IsBaseUnitLabelLike(string selectedUnitName, int componentType)
        {
            string normalized = NormalizeArabicForCompare(selectedUnitName);
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            if (normalized == "وحده" || normalized == "الوحده")
                return componentType == 0 || componentType == 2;

            if (normalized == "قطعه" || normalized == "القطعه")
                return componentType == 0 || componentType == 1;

            return false;
        }

        /// <summary>
        /// Returns the first candidate that is neither blank nor generic for the component type,
        /// trimmed, or an empty string when both fail.
        /// </summary>
        private static string FirstNonBlank(string preferred, string fallback, int componentType)
        {
            string a = string.IsNullOrWhiteSpace(preferred) ? string.Empty : preferred.Trim();
            if (!string.IsNullOrWhiteSpace(a) && !IsBaseUnitLabelLike(a, componentType))
                return a;

            string b = (fallback ?? string.Empty).Trim();
            if (!IsBaseUnitLabelLike(b, componentType))
                return b;

            return string.Empty;
        }

        /// <summary>
        /// Folds Arabic spelling variants before comparing: alef with hamza or madda becomes bare
        /// alef, teh marbuta becomes heh and alef maksura becomes yeh. The text is also trimmed and
        /// lower-cased with the invariant culture. Null or blank text gives an empty string.
        /// </summary>
        private static string NormalizeArabicForCompare(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            return text.Trim()
                .Replace('أ', 'ا')
                .Replace('إ', 'ا')
                .Replace('آ', 'ا')
                .Replace('ة', 'ه')
                .Replace('ى', 'ي')
                .ToLowerInvariant();
        }

        /// <summary>
        /// Sets BatchStatus by checking in this order. Nothing at all gives an empty status;
        /// tracking without a date gives HLv; a date before today gives cvR. A date within
        /// alertDays of today gives cvq, or HLW without a batch number; otherwise it is cvr, or HLw
        /// without a number. Tables lacking BatchStatus are skipped.
        /// </summary>
        public void UpdateBatchStatus(DataRow row)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains("BatchStatus"))
                return;

            bool usesExpiry = ToBool(row, "UsesExpiryTracking", false);
            string batchNo = ToStr(row, "BatchNo");
            DateTime? exDate = ToDateTime(row, Localization2.UiStrings.cvL());
            int alertDays = ToInt(row, "ExpiryAlertDays");
            // With the default 30 days, a batch expiring in 10 days falls inside the alert window
            // and one expiring in 45 does not; an expiry exactly 30 days ahead still counts as
            // inside.
            if (alertDays <= 0) alertDays = 30;

            if (!usesExpiry && string.IsNullOrWhiteSpace(batchNo) && !exDate.HasValue)
            {
                row["BatchStatus"] = string.Empty;
                return;
            }

            if (usesExpiry && !exDate.HasValue)
            {
                row["BatchStatus"] = Localization2.UiStrings.HLv();
                return;
            }

            if (exDate.HasValue)
            {
                // Compared against the local machine date at call time, so a status computed
                // yesterday can differ from one computed today.
                if (exDate.Value.Date < DateTime.Today)
                {
                    row["BatchStatus"] = Localization2.UiStrings.cvR();
                    return;
                }
            }

            if (exDate.HasValue)
            {
                if (exDate.Value.Date <= DateTime.Today.AddDays(alertDays))
                {
                    row["BatchStatus"] = string.IsNullOrWhiteSpace(batchNo) ? Localization2.UiStrings.HLW() : Localization2.UiStrings.cvq();
                    return;
                }
            }

            row["BatchStatus"] = string.IsNullOrWhiteSpace(batchNo) ? Localization2.UiStrings.HLw() : Localization2.UiStrings.cvr();
        }

        /// <summary>
        /// Serves inbound and outbound lines; an inbound line gets one allocation built from
        /// the row. It returns an empty list when the row has no batch data, so plain stock lines
        /// produce no batch rows.
        /// </summary>
        private List<InvoiceBatchAllocation> ResolveLineAllocations(
            DataRow row,
            bool isInbound,
            int itemUnitId,
            int storeId,
            decimal priceEx,
            DateTime effectiveDate,
            MySqlTransaction transaction,
            bool includeExpired = false)
        {
            // The early exits return an empty list, which makes SaveBatchAllocations report a
            // missing allocation for batch lines.
            var allocations = new List<InvoiceBatchAllocation>();
            if (row == null || itemUnitId <= 0 || storeId <= 0)
                return allocations;

            var qty = ToDecimal(row, "qty");
            if (qty <= 0m)
                return allocations;

            var batchNoRaw = ToStr(row, "BatchNo");
            var productionDate = ToDateTime(row, "ProductionDate");
            var expiryDate = ToDateTime(row, Localization2.UiStrings.cvL());
            var expiryAlertDays = ToInt(row, "ExpiryAlertDays");
            if (expiryAlertDays <= 0) expiryAlertDays = 30;
            var snapshotBatchNoRaw = !string.IsNullOrWhiteSpace(ToStr(row, Localization2.UiStrings.Hkt())) ? ToStr(row, Localization2.UiStrings.Hkt()) : ToStr(row, "SerialNumbersText");
            // Same test as DetailExpectsBatchMetadata, repeated here because this method is also
            // reached from ResolveEffectiveBatchAllocationsForRow.
            bool hasExplicitBatch = ToBool(row, "UsesExpiryTracking", false) ||
                                    !string.IsNullOrWhiteSpace(batchNoRaw) ||
                                    expiryDate.HasValue ||
                                    productionDate.HasValue;

            if (!hasExplicitBatch)
            {
                return allocations;
            }

            // Inbound lines need no lookup: the row itself describes the incoming lot, and
            // SaveBatchAllocations resolves or creates the batch later.
            if (isInbound)
            {
                if (ToBool(row, "UsesExpiryTracking", false) && !expiryDate.HasValue)
                {
                    throw new InvalidOperationException(Localization2.UiStrings.HLi() + ResolveItemDisplayName(row, itemUnitId, transaction) + Localization2.UiStrings.HLJ());
                }

                allocations.Add(new InvoiceBatchAllocation
                {
                    ItemUnitID = itemUnitId,
                    StoreID = storeId,
                    BatchNo = batchNoRaw,
                    ProductionDate = productionDate,
                    ExpiryDate = expiryDate,
                    Quantity = qty,
                    UnitCost = priceEx,
                    ExpiryAlertDays = expiryAlertDays,
                    Notes = snapshotBatchNoRaw
                });
                return allocations;
            }

            // An outbound line naming a batch number or expiry takes its whole quantity from the
            // single batch found, with no stock check at this point. When nothing matches, it
            // falls through to FEFO.
            if (!string.IsNullOrWhiteSpace(batchNoRaw) || expiryDate.HasValue)
            {
                int singleBatchInventoryId = TryFindBatchInventoryId(
                    itemUnitId,
                    storeId,
                    batchNoRaw,
                    expiryDate,
                    transaction);

                if (singleBatchInventoryId > 0)
                {
                    allocations.Add(new InvoiceBatchAllocation
                    {
                        BatchID = singleBatchInventoryId,
                        ItemUnitID = itemUnitId,
                        StoreID = storeId,
                        BatchNo = batchNoRaw,
                        ProductionDate = productionDate,
                        ExpiryDate = expiryDate,
                        Quantity = qty,
                        UnitCost = priceEx,
                        ExpiryAlertDays = expiryAlertDays,
                        Notes = snapshotBatchNoRaw
                    });
                    return allocations;
                }
            }

            // With neither a batch number nor an expiry, or no matching batch, the FEFO allocator
            // splits the quantity across batches.
            return ResolveOutboundAllocationsByFefo(itemUnitId, storeId, qty, effectiveDate, priceEx, transaction, includeExpired);
        }

        /// <summary>
        /// True when the row tracks expiry or has any batch number, expiry date or production date;
        /// deleted rows count as plain.
        /// </summary>
        private bool DetailExpectsBatchMetadata(DataRow row)
        {
            if (row == null || row.RowState == DataRowState.Deleted)
                return false;

            if (!ToBool(row, "UsesExpiryTracking") &&
                string.IsNullOrWhiteSpace(ToStr(row, "BatchNo")) &&
                !ToDateTime(row, Localization2.UiStrings.cvL()).HasValue &&
                !ToDateTime(row, "ProductionDate").HasValue)
                return false;

            return true;
        }

        /// <summary>
        /// Keeps the caller's list only if every allocation fits the line. Inbound allocations must
        /// use exactly the line's unit; outbound ones may use any unit
        /// BatchItemSupportsDocumentUnit accepts. Zero store, unit or batch ids skip their checks.
        /// One failure, or a null entry, empties the whole result. On success the same list
        /// instance is returned.
        /// </summary>
        private List<InvoiceBatchAllocation> NormalizeAllocationsToDocumentUnit(
            List<InvoiceBatchAllocation> allocations,
            int documentItemUnitId,
            int documentStoreId,
            bool isInbound,
            MySqlTransaction transaction)
        {
            // A missing line unit or store also yields an empty list, since there is nothing to
            // validate against.
            if (allocations == null || allocations.Count == 0)
                return new List<InvoiceBatchAllocation>();

            if (documentItemUnitId <= 0 || documentStoreId <= 0)
                return new List<InvoiceBatchAllocation>();

            foreach (var allocation in allocations)
            {
                if (allocation == null)
                    return new List<InvoiceBatchAllocation>();

                if (allocation.StoreID > 0 && allocation.StoreID != documentStoreId)
                    return new List<InvoiceBatchAllocation>();

                if (allocation.BatchID > 0 && !BatchMatchesDocumentContext(allocation.BatchID, documentItemUnitId, documentStoreId, isInbound, transaction))
                    return new List<InvoiceBatchAllocation>();

                if (allocation.ItemUnitID > 0)
                {
                    bool sameItem = isInbound
                        ? allocation.ItemUnitID == documentItemUnitId
                        : BatchItemSupportsDocumentUnit(allocation.ItemUnitID, documentItemUnitId, transaction);

                    if (!sameItem)
                        return new List<InvoiceBatchAllocation>();
                }
            }

            return allocations;
        }

        /// <summary>
        /// Delegates to the FEFO allocator and merges its warnings into BatchWarnings without
        /// duplicates, so several lines drawing on the same batch report each message once.
        /// </summary>
        private List<InvoiceBatchAllocation> ResolveOutboundAllocationsByFefo(
            int itemUnitId,
            int storeId,
            decimal qty,
            DateTime effectiveDate,
            decimal priceEx,
            MySqlTransaction transaction,
            bool includeExpired = false)
        {
            var fefoResult = _fefoAllocator.AllocateSaleByFefo(itemUnitId, storeId, qty, effectiveDate, priceEx, transaction, includeExpired);
            foreach (var warning in fefoResult.Warnings)
            {
                if (!string.IsNullOrWhiteSpace(warning) && !_batchWarnings.Contains(warning))
                    _batchWarnings.Add(warning);
            }

            // Insufficient stock throws, preferring the allocator's own message and otherwise
            // building one from item and store names. The item name is looked up without a row, so
            // SelectedUnitName is not used.
            if (!fefoResult.IsSufficient)
            {
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(fefoResult.BlockingMessage)
                        ? Localization2.UiStrings.HLX() + ResolveItemDisplayName(null, itemUnitId, transaction) + Localization2.UiStrings.HLh() + ResolveStoreDisplayName(storeId, transaction) + Localization2.UiStrings.El()
                        : fefoResult.BlockingMessage);
            }

            return fefoResult.Allocations;
        }

        /// <summary>
        /// Returns a table with a fixed set of columns even when the invoice id is not positive or
        /// the query finds nothing, so callers always get the same columns to read.
        /// </summary>
        public DataTable LoadSavedBatchAllocations(int invoiceId)
        {
            var table = new DataTable(Localization2.UiStrings.HLx());
            table.Columns.Add("LocalKey", typeof(int));
            table.Columns.Add("LineNo", typeof(int));
            table.Columns.Add(Localization2.UiStrings.cFD(), typeof(int));
            table.Columns.Add("ItemUnitID", typeof(int));
            table.Columns.Add("StoreID", typeof(int));
            table.Columns.Add("BatchNo", typeof(string));
            table.Columns.Add("ProductionDate", typeof(DateTime));
            table.Columns.Add(Localization2.UiStrings.cvL(), typeof(DateTime));
            table.Columns.Add(Localization2.UiStrings.QuantityAltField(), typeof(decimal));
            table.Columns.Add("UnitPriceEx", typeof(decimal));
            table.Columns.Add("Notes", typeof(string));
            table.Columns.Add("ExpiryAlertDays", typeof(int));
            table.Columns.Add(Localization2.UiStrings.gZW(), typeof(bool));

            if (invoiceId <= 0)
                return table;

            string sql = Localization2.UiStrings.HLY();

            _db.GetData(
                sql,
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.adg(), invoiceId)
                },
                table);

            return table;
        }

        /// <summary>
        /// Builds the allocations to be used for a line, starting from copies of the cached ones so
        /// the caller's objects are not changed. Gaps are filled from the row, and the list is then
        /// reconciled with the row quantity. When the cache does not fit, allocations are rebuilt
        /// from the row as of today.
        /// </summary>
        public List<InvoiceBatchAllocation> ResolveEffectiveBatchAllocationsForRow(
            DataRow row,
            int invoiceType,
            List<InvoiceBatchAllocation> cachedAllocations,
            MySqlTransaction transaction)
        {
            // Nulls and non-positive quantities are dropped, and every field is copied into a new
            // object so the edits below stay local.
            var allocations = (cachedAllocations ?? new List<InvoiceBatchAllocation>())
                .Where(a => a != null && a.Quantity > 0m)
                .Select(a => new InvoiceBatchAllocation
                {
                    DetailID = a.DetailID,
                    BatchID = a.BatchID,
                    ItemUnitID = a.ItemUnitID,
                    StoreID = a.StoreID,
                    BatchNo = a.BatchNo,
                    ProductionDate = a.ProductionDate,
                    ExpiryDate = a.ExpiryDate,
                    Quantity = a.Quantity,
                    UnitCost = a.UnitCost,
                    ExpiryAlertDays = a.ExpiryAlertDays,
                    IsExpired = a.IsExpired,
                    Notes = a.Notes
                })
                .ToList();

            // Deleted rows and rows without a unit or store return the copies unchanged. A zero
            // quantity or a row without batch data returns an empty list instead.
            if (row == null || row.RowState == DataRowState.Deleted)
                return allocations;

            int itemUnitId = ToInt(row, "ItemUnitID");
            int storeId = ToInt(row, "StoreID");
            if (itemUnitId <= 0 || storeId <= 0)
                return allocations;

            var qty = ToDecimal(row, "qty");
            if (qty <= 0m)
                return new List<InvoiceBatchAllocation>();

            var priceEx = ToDecimal(row, Localization2.UiStrings.IF());
            var snapshotBatchNoRaw = !string.IsNullOrWhiteSpace(ToStr(row, Localization2.UiStrings.Hkt())) ? ToStr(row, Localization2.UiStrings.Hkt()) : ToStr(row, "SerialNumbersText");
            var batchNoRaw = ToStr(row, "BatchNo");
            var productionDate = ToDateTime(row, "ProductionDate");
            var expiryDate = ToDateTime(row, Localization2.UiStrings.cvL());
            var expiryAlertDays = ToInt(row, "ExpiryAlertDays");
            if (expiryAlertDays <= 0) expiryAlertDays = 30;
            bool hasExplicitBatch = ToBool(row, "UsesExpiryTracking", false) ||
                                    !string.IsNullOrWhiteSpace(batchNoRaw) ||
                                    expiryDate.HasValue ||
                                    productionDate.HasValue;

            bool isInbound = MelroliaInvoiceKinds.IsInbound(invoiceType);

            if (!hasExplicitBatch)
                return new List<InvoiceBatchAllocation>();

            // Zero or blank fields inherit the row's unit, store, price, alert days and note text.
            foreach (var alloc in allocations)
            {
                if (alloc.ItemUnitID <= 0) alloc.ItemUnitID = itemUnitId;
                if (alloc.StoreID <= 0) alloc.StoreID = storeId;
                if (alloc.UnitCost <= 0m) alloc.UnitCost = priceEx;
                if (alloc.ExpiryAlertDays <= 0) alloc.ExpiryAlertDays = expiryAlertDays;
                if (string.IsNullOrWhiteSpace(alloc.Notes)) alloc.Notes = snapshotBatchNoRaw;
            }

            if (isInbound)
            {
                if (allocations.Count == 0)
                {
                    return ResolveLineAllocations(row, true, itemUnitId, storeId, priceEx, System.DateTime.Today, transaction);
                }

                var sumAlloc = allocations.Sum(a => a.Quantity);
                // With one inbound allocation, the row is the source of truth. The quantity always
                // becomes the row's, and the row's batch number, dates, alert days and positive
                // price override the cached ones. For example, a cached 5 units with a row qty of
                // 8 gives one allocation of 8.
                if (allocations.Count == 1)
                {
                    allocations[0].Quantity = qty;
                    if (!string.IsNullOrWhiteSpace(batchNoRaw)) allocations[0].BatchNo = batchNoRaw;
                    if (productionDate.HasValue) allocations[0].ProductionDate = productionDate;
                    if (expiryDate.HasValue) allocations[0].ExpiryDate = expiryDate;
                    if (expiryAlertDays > 0) allocations[0].ExpiryAlertDays = expiryAlertDays;
                    if (priceEx > 0) allocations[0].UnitCost = priceEx;
                    if (string.IsNullOrWhiteSpace(allocations[0].Notes)) allocations[0].Notes = snapshotBatchNoRaw;
                    return allocations;
                }
                else if (Math.Abs(sumAlloc - qty) > 0.0001m)
                {
                    // Several inbound allocations must add up to the row quantity within 0.0001: 3
                    // + 4 against a qty of 8 throws, while 3 + 5 returns the list as is.
                    throw new InvalidOperationException(string.Format(Localization2.UiStrings.HLy(), ResolveItemDisplayName(row, itemUnitId, transaction), qty, sumAlloc));
                }
            }
            else
            {
                // On the outbound path, the cached list is kept only when it is non-empty and its
                // total matches the row quantity. Otherwise the line is resolved again, by named
                // batch or FEFO, as of today with includeExpired left false.
                var sum = allocations.Sum(a => a.Quantity);
                if (allocations.Count > 0 && Math.Abs(sum - qty) <= 0.0001m)
                    return allocations;

                return ResolveLineAllocations(row, false, itemUnitId, storeId, priceEx, System.DateTime.Today, transaction);
            }

            return allocations;
        }

        /// <summary>
        /// Fills targetTable from a query. Without a transaction it uses DatabaseAccess.GetData.
        /// With one, it runs on the transaction's connection with a 30-second timeout, so reads see
        /// that transaction's uncommitted writes. The table is cleared first, so old rows do not
        /// mix with new ones.
        /// </summary>
        private void RunSql(string sql, MySqlParameter[] parameters, DataTable targetTable, MySqlTransaction transaction)
        {
            targetTable?.Clear();

            if (transaction == null)
            {
                _db.GetData(sql, parameters, targetTable);
                return;
            }

            using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                cmd.CommandTimeout = 30;
                if (parameters != null) cmd.Parameters.AddRange(parameters);
                using (var adapter = new MySqlDataAdapter(cmd))
                {
                    adapter.Fill(targetTable);
                }
            }
        }

        /// <summary>
        /// Returns null for a null row, a missing column or DBNull; otherwise the value goes
        /// through Convert.ToDateTime, which throws on values it cannot convert.
        /// </summary>
        private static DateTime? ToDateTime(DataRow row, string column)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return null;

            return Convert.ToDateTime(row[column]);
        }

        /// <summary>
        /// Chooses a business day only for contexts that need a daily order number. An existing
        /// ctx.BusinessDay wins, then the invoice date, then now. The time is dropped, so an
        /// invoice at 23:40 counts for its own calendar day.
        /// </summary>
        private DateTime? DetermineBusinessDay(DateTime? invoiceDate, InvoiceOrderContextData ctx)
        {
            if (ctx == null || !ctx.NeedsDailyOrderNo)
                return null;

            var effective = ctx.BusinessDay ?? invoiceDate ?? DateTime.Now;
            return effective.Date;
        }

        /// <summary>
        /// Returns the daily order number for the invoice within the transaction. It runs Hld and
        /// then HlE, which must return a value or the save fails. An exact number requested by ctx
        /// is written through HLZ and returned unchanged. Otherwise, a number the invoice already
        /// holds for the same day is kept when the HlA check returns nothing. In every other case,
        /// a new number is taken from the stored maximum and counter and then probed for conflicts.
        /// </summary>
        private int? AssignDailyOrderNoInternal(int invoiceId, InvoiceOrderContextData ctx, DateTime? effectiveDate, MySqlTransaction transaction)
        {
            if (ctx == null || !ctx.NeedsDailyOrderNo || !effectiveDate.HasValue)
                return null;

            var day = effectiveDate.Value.Date;

            // A held number counts only if it is positive and either no business day is recorded
            // or the recorded day is the target day; a number from another day is replaced.
            bool alreadyHasNo = ctx.DailyOrderNo.HasValue && ctx.DailyOrderNo.Value > 0 &&
                                (!ctx.BusinessDay.HasValue || ctx.BusinessDay.Value.Date == day);

            // These run before any number is read, so the reads and counter writes below follow
            // Hld in the same transaction.
            EnsureDailyOrderWithLock(day, transaction);
            EnsureDailyOrderAllowed(day, transaction);

            // PreserveExactOrderNo skips the conflict probing below: the number is passed to HLZ
            // with the day and returned without further checks.
            if (ctx.PreserveExactOrderNo && ctx.DailyOrderNo.HasValue && ctx.DailyOrderNo.Value > 0)
            {
                ExecuteSql(
                    Localization2.UiStrings.HLZ(),
                    new[] { new MySqlParameter(Localization2.UiStrings.HBS(), day), new MySqlParameter(Localization2.UiStrings.HLz(), ctx.DailyOrderNo.Value) },
                    transaction);
                return ctx.DailyOrderNo.Value;
            }

            if (alreadyHasNo)
            {
                string verifySql = Localization2.UiStrings.HlA();
                var verifyObj = ExecuteScalar(verifySql, new[] {
                    new MySqlParameter(Localization2.UiStrings.HBS(), day),
                    new MySqlParameter(Localization2.UiStrings.adg(), invoiceId),
                    new MySqlParameter(Localization2.UiStrings.HkW(), ctx.DailyOrderNo.Value)
                }, transaction);

                int verifyId = verifyObj == null || verifyObj == DBNull.Value ? 0 : Convert.ToInt32(verifyObj);
                // A zero or missing result from HlA keeps the current number; a positive result
                // falls through to picking a new one.
                if (verifyId <= 0)
                {
                    return ctx.DailyOrderNo.Value;
                }
            }

            var existingObj = ExecuteScalar(
                Localization2.UiStrings.Hla(),
                new[] { new MySqlParameter(Localization2.UiStrings.HBS(), day), new MySqlParameter(Localization2.UiStrings.adg(), invoiceId) },
                transaction);

            // The starting point is the larger of the Hla result and the HlB counter, with
            // negatives treated as 0.
            int maxNo = existingObj == null || existingObj == DBNull.Value ? 0 : Convert.ToInt32(existingObj);
            if (maxNo < 0) maxNo = 0;

            // Any exception from the HlB query is caught and ignored, which leaves maxNo at the
            // Hla value.
            try
            {
                var counterObj = ExecuteScalar(
                    Localization2.UiStrings.HlB(),
                    new[] { new MySqlParameter(Localization2.UiStrings.HBS(), day) },
                    transaction);
                int maxCounter = counterObj == null || counterObj == DBNull.Value ? 0 : Convert.ToInt32(counterObj);
                if (maxCounter > maxNo)
                    maxNo = maxCounter;
            }
            catch
            {
            }

            // Hlb receives maxNo before Hlc is asked for the next candidate; a missing or
            // non-positive candidate becomes 1.
            ExecuteSql(
                Localization2.UiStrings.Hlb(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.HBS(), day),
                    new MySqlParameter(Localization2.UiStrings.HlC(), maxNo)
                },
                transaction);

            var nextNoObj = ExecuteScalar(
                Localization2.UiStrings.Hlc(),
                new[] { new MySqlParameter(Localization2.UiStrings.HBS(), day) },
                transaction);

            int nextNo = nextNoObj == null || nextNoObj == DBNull.Value ? 1 : Convert.ToInt32(nextNoObj);
            if (nextNo <= 0) nextNo = 1;

            // Probes up to 1000 candidates in order with HlD and returns the first for which it
            // reports nothing. For example, Hlc gives 7 and HlD finds 7 and 8 in use, so 9 is
            // returned. After 1000 rejected candidates the loop ends and the following number is
            // returned unchecked.
            for (int attempt = 0; attempt < 1000; attempt++)
            {
                var existsObj = ExecuteScalar(
                    Localization2.UiStrings.HlD(),
                    new[]
                    {
                        new MySqlParameter(Localization2.UiStrings.HBS(), day),
                        new MySqlParameter(Localization2.UiStrings.adg(), invoiceId),
                        new MySqlParameter(Localization2.UiStrings.HkW(), nextNo)
                    },
                    transaction);

                int exists = existsObj == null || existsObj == DBNull.Value ? 0 : Convert.ToInt32(existsObj);
                if (exists <= 0)
                {
                    return nextNo;
                }

                nextNo++;
            }

            return nextNo;
        }

        /// <summary>
        /// Runs Hld for the day in the transaction; AssignDailyOrderNoInternal calls it before
        /// reading any counter.
        /// </summary>
        private void EnsureDailyOrderWithLock(DateTime day, MySqlTransaction transaction)
        {
            ExecuteSql(
                Localization2.UiStrings.Hld(),
                new[] { new MySqlParameter(Localization2.UiStrings.HBS(), day) },
                transaction);
        }

        /// <summary>
        /// Throws when HlE returns null or DBNull for the day; any other value lets numbering
        /// continue.
        /// </summary>
        private void EnsureDailyOrderAllowed(DateTime day, MySqlTransaction transaction)
        {
            var counterObj = ExecuteScalar(
                Localization2.UiStrings.HlE(),
                new[] { new MySqlParameter(Localization2.UiStrings.HBS(), day) },
                transaction);

            if (counterObj == null || counterObj == DBNull.Value)
                throw new InvalidOperationException(Localization2.UiStrings.Hle());
        }

        /// <summary>
        /// Runs LockRelatedUnitBatches first, fills a blank batch number with a generated one, and
        /// then reuses or inserts the batch through AddManualBatchRecord. BuildSystemBatchNo and
        /// the lookup in AddManualBatchRecord therefore run after HlG in the same transaction.
        /// </summary>
        private int ResolveOrCreateBatchForInbound(
            int itemUnitId,
            int storeId,
            string batchNo,
            DateTime? productionDate,
            DateTime? expiryDate,
            decimal unitCost,
            long invoiceRef,
            int invoiceId,
            string notes,
            MySqlTransaction transaction)
        {
            LockRelatedUnitBatches(itemUnitId, storeId, transaction);

            if (string.IsNullOrWhiteSpace(batchNo))
                batchNo = BuildSystemBatchNo(itemUnitId, storeId, transaction);

            return AddManualBatchRecord(
                itemUnitId,
                storeId,
                batchNo,
                productionDate,
                expiryDate,
                unitCost,
                invoiceRef,
                invoiceId,
                notes,
                transaction);
        }

        /// <summary>
        /// Does nothing outside a transaction or without positive ids. It reads the unit's item
        /// through HlF and all unit ids of that item through Hlf, then runs HlG/Hlg for those units
        /// and the store. The rows that statement returns are not read afterwards.
        /// </summary>
        private void LockRelatedUnitBatches(int itemUnitId, int storeId, MySqlTransaction transaction)
        {
            if (transaction == null || itemUnitId <= 0 || storeId <= 0)
                return;

            var itemObj = ExecuteScalar(
                Localization2.UiStrings.HlF(),
                new[] { new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId) },
                transaction);

            int itemId = itemObj == null || itemObj == DBNull.Value ? 0 : Convert.ToInt32(itemObj);
            if (itemId <= 0)
                return;

            var unitTable = new DataTable();
            RunSql(Localization2.UiStrings.Hlf(), new[] { new MySqlParameter(Localization2.UiStrings.CvC(), itemId) }, unitTable, transaction);

            var unitIds = new List<int>();
            foreach (DataRow unitRow in unitTable.Rows)
            {
                int unitId = unitRow["ItemUnitID"] == DBNull.Value ? 0 : Convert.ToInt32(unitRow["ItemUnitID"]);
                if (unitId > 0 && !unitIds.Contains(unitId))
                    unitIds.Add(unitId);
            }

            if (unitIds.Count == 0)
                return;

            // The unit ids are built into the SQL text rather than passed as parameters. They are
            // integers formatted with the invariant culture and joined by the ld separator, so
            // only digits and minus signs reach the text.
            string unitIdList = string.Join(Localization2.UiStrings.ld(), unitIds.Select(x => x.ToString(CultureInfo.InvariantCulture)));
            var lockedTable = new DataTable();
            RunSql(
                Localization2.UiStrings.HlG() + unitIdList + Localization2.UiStrings.Hlg(),
                new[] { new MySqlParameter(Localization2.UiStrings.BzO(), storeId) },
                lockedTable,
                transaction);
        }

        /// <summary>
        /// Returns the id of a batch for the unit, store and number or expiry, inserting one when
        /// TryFindBatchInventoryId finds none. An existing batch whose stored expiry or production
        /// date differs by day from a given one throws; null dates are not compared. On reuse, cost
        /// and dates are written through HlJ, and null dates are sent as DBNull.
        /// </summary>
        private int AddManualBatchRecord(
            int itemUnitId,
            int storeId,
            string batchNo,
            DateTime? productionDate,
            DateTime? expiryDate,
            decimal unitCost,
            long invoiceRef,
            int invoiceId,
            string notes,
            MySqlTransaction transaction)
        {
            int existing = TryFindBatchInventoryId(itemUnitId, storeId, batchNo, expiryDate, transaction);
            if (existing > 0)
            {
                var (existingProdDate, existingExpDate) = LoadBatchDatesFromDetail(existing, transaction);
                if (expiryDate.HasValue && existingExpDate.HasValue && existingExpDate.Value.Date != expiryDate.Value.Date)
                    throw new InvalidOperationException(string.Format(Localization2.UiStrings.HlH(), batchNo, existingExpDate.Value, expiryDate.Value) + Environment.NewLine + Localization2.UiStrings.Hlh());
                if (productionDate.HasValue && existingProdDate.HasValue && existingProdDate.Value.Date != productionDate.Value.Date)
                    throw new InvalidOperationException(string.Format(Localization2.UiStrings.HlI(), batchNo, existingProdDate.Value, productionDate.Value) + Environment.NewLine + Localization2.UiStrings.Hli());

                ExecuteSql(
                    Localization2.UiStrings.HlJ(),
                    new[]
                    {
                        new MySqlParameter(Localization2.UiStrings.cSN(), unitCost),
                        new MySqlParameter(Localization2.UiStrings.Hlj(), productionDate.HasValue ? (object)productionDate.Value.Date : DBNull.Value),
                        new MySqlParameter(Localization2.UiStrings.HlK(), expiryDate.HasValue ? (object)expiryDate.Value.Date : DBNull.Value),
                        new MySqlParameter(Localization2.UiStrings.HLC(), existing)
                    },
                    transaction);

                return existing;
            }

            // Inserts through Hlk and takes the new id from its scalar result. A null result gives
            // 0, which SaveBatchAllocations then reports as a failure.
            var newId = ExecuteScalar(
                Localization2.UiStrings.Hlk(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId),
                    new MySqlParameter(Localization2.UiStrings.BzO(), storeId),
                    new MySqlParameter(Localization2.UiStrings.HlL(), string.IsNullOrWhiteSpace(batchNo) ? (object)DBNull.Value : batchNo.Trim()),
                    new MySqlParameter(Localization2.UiStrings.Hlj(), productionDate.HasValue ? (object)productionDate.Value.Date : DBNull.Value),
                    new MySqlParameter(Localization2.UiStrings.HlK(), expiryDate.HasValue ? (object)expiryDate.Value.Date : DBNull.Value),
                    new MySqlParameter(Localization2.UiStrings.cSN(), unitCost),
                    new MySqlParameter(Localization2.UiStrings.Hll(), invoiceRef > 0 ? (object)invoiceRef : DBNull.Value),
                    new MySqlParameter(Localization2.UiStrings.HlM(), invoiceId > 0 ? (object)invoiceId : DBNull.Value),
                    new MySqlParameter(Localization2.UiStrings.BZf(), string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes.Trim())
                },
                transaction);

            return Convert.ToInt32(newId ?? 0);
        }

        /// <summary>
        /// Writes one movement row through HlO. A zero id or non-positive quantity is skipped
        /// silently, while a batch id without a master record throws. Non-positive invoice, user
        /// and center ids are sent as DBNull.
        /// </summary>
        private void InsertBatchMovement(
            int batchInventoryId,
            int itemUnitId,
            int storeId,
            int movementType,
            decimal quantity,
            decimal unitCost,
            long invoiceRef,
            int invoiceId,
            DateTime movementDate,
            string notes,
            int userId,
            int? centerId,
            MySqlTransaction transaction)
        {
            if (batchInventoryId <= 0 || quantity <= 0m)
                return;

            if (!BatchMasterExists(batchInventoryId, transaction))
                throw new InvalidOperationException(string.Format(Localization2.UiStrings.Hln(), batchInventoryId));

            ExecuteSql(
                Localization2.UiStrings.HlO(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.HLC(), batchInventoryId),
                    new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId),
                    new MySqlParameter(Localization2.UiStrings.BzO(), storeId),
                    new MySqlParameter(Localization2.UiStrings.CLw(), movementType),
                    new MySqlParameter(Localization2.UiStrings.CLW(), quantity),
                    new MySqlParameter(Localization2.UiStrings.cSN(), unitCost),
                    new MySqlParameter(Localization2.UiStrings.BCp(), invoiceRef > 0 ? (object)invoiceRef : DBNull.Value),
                    new MySqlParameter(Localization2.UiStrings.BCQ(), invoiceId > 0 ? (object)invoiceId : DBNull.Value),
                    new MySqlParameter(Localization2.UiStrings.CLx(), movementDate),
                    new MySqlParameter(Localization2.UiStrings.BZf(), string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes.Trim()),
                    new MySqlParameter(Localization2.UiStrings.aDT(), userId > 0 ? (object)userId : DBNull.Value),
                    new MySqlParameter(Localization2.UiStrings.BCz(), centerId.HasValue && centerId.Value > 0 ? (object)centerId.Value : DBNull.Value)
                },
                transaction);
        }

        /// <summary>
        /// True only when HlP returns a positive number for the id; non-positive ids skip the
        /// query.
        /// </summary>
        private bool BatchMasterExists(int batchInventoryId, MySqlTransaction transaction)
        {
            if (batchInventoryId <= 0)
                return false;

            var exists = ExecuteScalar(
                Localization2.UiStrings.HlP(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.HLC(), batchInventoryId)
                },
                transaction);

            return exists != null && exists != DBNull.Value && Convert.ToInt32(exists) > 0;
        }

        /// <summary>
        /// True when Hlp returns a positive number for the batch, unit and store together; any
        /// non-positive argument gives false without a query.
        /// </summary>
        private bool BatchLineMatchesContext(int batchInventoryId, int itemUnitId, int storeId, MySqlTransaction transaction)
        {
            if (batchInventoryId <= 0 || itemUnitId <= 0 || storeId <= 0)
                return false;

            var exists = ExecuteScalar(Localization2.UiStrings.Hlp(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.HLC(), batchInventoryId),
                    new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId),
                    new MySqlParameter(Localization2.UiStrings.BzO(), storeId)
                }, transaction);

            return exists != null && exists != DBNull.Value && Convert.ToInt32(exists) > 0;
        }

        /// <summary>
        /// The condition fragment depends on direction, Hlq for inbound and HlQ for outbound, and
        /// is spliced between HlR and COQ. Only fixed fragments are concatenated; the ids travel as
        /// parameters.
        /// </summary>
        private bool BatchMatchesDocumentContext(int batchInventoryId, int itemUnitId, int storeId, bool isInbound, MySqlTransaction transaction)
        {
            if (batchInventoryId <= 0 || itemUnitId <= 0 || storeId <= 0)
                return false;

            string unitCondition = isInbound ? Localization2.UiStrings.Hlq() : Localization2.UiStrings.HlQ();

            var exists = ExecuteScalar(Localization2.UiStrings.HlR() + unitCondition + Localization2.UiStrings.COQ(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.HLC(), batchInventoryId),
                    new MySqlParameter(Localization2.UiStrings.Hlr(), itemUnitId),
                    new MySqlParameter(Localization2.UiStrings.HlS(), storeId)
                }, transaction);

            return exists != null && exists != DBNull.Value && Convert.ToInt32(exists) > 0;
        }

        /// <summary>
        /// Identical ids pass without a query; otherwise Hls decides whether the batch's unit and
        /// the document unit go together.
        /// </summary>
        private bool BatchItemSupportsDocumentUnit(int batchItemUnitId, int documentItemUnitId, MySqlTransaction transaction)
        {
            if (batchItemUnitId <= 0 || documentItemUnitId <= 0)
                return false;

            if (batchItemUnitId == documentItemUnitId)
                return true;

            var exists = ExecuteScalar(Localization2.UiStrings.Hls(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.ByB(), batchItemUnitId),
                    new MySqlParameter(Localization2.UiStrings.Hlr(), documentItemUnitId)
                }, transaction);

            return exists != null && exists != DBNull.Value && Convert.ToInt32(exists) > 0;
        }

        /// <summary>
        /// Used after an inbound movement. Zero ids throw, and a batch whose Hlt balance is zero,
        /// below zero or null aborts with its batch number, item and store in the message.
        /// </summary>
        private void EnsureBatchInventoryPositive(
            int batchInventoryId,
            int itemUnitId,
            int storeId,
            MySqlTransaction transaction)
        {
            if (batchInventoryId <= 0 || itemUnitId <= 0 || storeId <= 0)
                throw new InvalidOperationException(Localization2.UiStrings.HlT());

            var inventoryObj = ExecuteScalar(
                Localization2.UiStrings.Hlt(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.HLC(), batchInventoryId),
                    new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId),
                    new MySqlParameter(Localization2.UiStrings.BzO(), storeId)
                },
                transaction);

            decimal inventory = inventoryObj == null || inventoryObj == DBNull.Value ? 0m : Convert.ToDecimal(inventoryObj);
            if (inventory <= 0m)
                throw new InvalidOperationException(Localization2.UiStrings.HlU() + LoadBatchNoByBatchId(batchInventoryId, transaction) + Localization2.UiStrings.Hlu() + ResolveItemDisplayName(null, itemUnitId, transaction) + Localization2.UiStrings.HLh() + ResolveStoreDisplayName(storeId, transaction) + Localization2.UiStrings.HlV());
        }

        /// <summary>
        /// Used after an outbound movement: balances down to -0.0001 are accepted and anything
        /// lower throws. Names passed in are reused, and blank ones are looked up only when the
        /// error is raised.
        /// </summary>
        private void EnsureBatchInventoryNotNegative(
            int batchInventoryId,
            int itemUnitId,
            int storeId,
            string prodName,
            string storeName,
            MySqlTransaction transaction)
        {
            if (batchInventoryId <= 0 || itemUnitId <= 0 || storeId <= 0)
                throw new InvalidOperationException(Localization2.UiStrings.Hlv());

            var inventoryObj = ExecuteScalar(
                Localization2.UiStrings.Hlt(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.HLC(), batchInventoryId),
                    new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId),
                    new MySqlParameter(Localization2.UiStrings.BzO(), storeId)
                },
                transaction);

            decimal inventory = inventoryObj == null || inventoryObj == DBNull.Value ? 0m : Convert.ToDecimal(inventoryObj);
            if (inventory < -0.0001m)
            {
                string batchNo = LoadBatchNoByBatchId(batchInventoryId, transaction);
                if (string.IsNullOrWhiteSpace(prodName))
                    prodName = ResolveItemDisplayName(null, itemUnitId, transaction);
                if (string.IsNullOrWhiteSpace(storeName))
                    storeName = ResolveStoreDisplayName(storeId, transaction);

                throw new InvalidOperationException(Localization2.UiStrings.HlW() + batchNo + Localization2.UiStrings.Hlw() + prodName + Localization2.UiStrings.HLh() + storeName + Localization2.UiStrings.HlX());
            }
        }

        /// <summary>
        /// Returns the Hlx result as a date without time, or null when the id is non-positive or
        /// nothing is stored.
        /// </summary>
        private DateTime? GetBatchExpiryDateById(int batchInventoryId, MySqlTransaction transaction)
        {
            if (batchInventoryId <= 0)
                return null;

            var scalar = ExecuteScalar(
                Localization2.UiStrings.Hlx(),
                new[] { new MySqlParameter(Localization2.UiStrings.HLC(), batchInventoryId) },
                transaction);

            if (scalar == null || scalar == DBNull.Value)
                return null;

            return Convert.ToDateTime(scalar).Date;
        }

        /// <summary>
        /// Writes the line-to-batch link through Hlo, with the total computed here as quantity ×
        /// unit cost, e.g. 4 × 1.25 = 5. Non-positive line numbers and batch ids, and blank texts,
        /// are sent as DBNull.
        /// </summary>
        private void LinkDetailToBatch(int invoiceId, int detailId, int lineNo, int itemUnitId, int storeId, int batchInventoryId, string batchNo, DateTime? expiryDate, string notes, decimal quantity, decimal unitCost, MySqlTransaction transaction)
        {
            ExecuteSql(
                Localization2.UiStrings.Hlo(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.adg(), invoiceId),
                    new MySqlParameter(Localization2.UiStrings.BaI(), detailId),
                    new MySqlParameter(Localization2.UiStrings.HLP(), lineNo > 0 ? (object)lineNo : DBNull.Value),
                    new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId),
                    new MySqlParameter(Localization2.UiStrings.BzO(), storeId),
                    new MySqlParameter(Localization2.UiStrings.HLC(), batchInventoryId > 0 ? (object)batchInventoryId : DBNull.Value),
                    new MySqlParameter(Localization2.UiStrings.HlL(), string.IsNullOrWhiteSpace(batchNo) ? (object)DBNull.Value : batchNo.Trim()),
                    new MySqlParameter(Localization2.UiStrings.HlK(), expiryDate.HasValue ? (object)expiryDate.Value.Date : DBNull.Value),
                    new MySqlParameter(Localization2.UiStrings.BZf(), string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes.Trim()),
                    new MySqlParameter(Localization2.UiStrings.HLr(), quantity),
                    new MySqlParameter(Localization2.UiStrings.cSN(), unitCost),
                    new MySqlParameter(Localization2.UiStrings.cSm(), quantity * unitCost)
                },
                transaction);
        }

        /// <summary>
        /// Skips non-positive ids or days; otherwise writes the days for the batch through Hlm.
        /// </summary>
        private void UpdateBatchAlertDays(int batchInventoryId, int days, MySqlTransaction transaction)
        {
            if (batchInventoryId <= 0 || days <= 0) return;
            ExecuteSql(
                Localization2.UiStrings.Hlm(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.HlN(), days),
                    new MySqlParameter(Localization2.UiStrings.HLC(), batchInventoryId)
                },
                transaction);
        }

        /// <summary>
        /// Finds a batch for a unit and store by trimmed batch number when one is given, and by
        /// expiry date otherwise. With no number and no expiry, the date parameter is DBNull.
        /// Returns 0 when an id is not positive or nothing is found.
        /// </summary>
        private int TryFindBatchInventoryId(int itemUnitId, int storeId, string batchNo, DateTime? expiryDate, MySqlTransaction transaction)
        {
            if (itemUnitId <= 0 || storeId <= 0)
                return 0;

            object scalar;
            if (!string.IsNullOrWhiteSpace(batchNo))
            {
                scalar = ExecuteScalar(
                    Localization2.UiStrings.Hly(),
                    new[]
                    {
                        new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId),
                        new MySqlParameter(Localization2.UiStrings.BzO(), storeId),
                        new MySqlParameter(Localization2.UiStrings.HlL(), batchNo.Trim())
                    },
                    transaction);
            }
            else
            {
                scalar = ExecuteScalar(
                    Localization2.UiStrings.HlZ(),
                    new[]
                    {
                        new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId),
                        new MySqlParameter(Localization2.UiStrings.BzO(), storeId),
                        new MySqlParameter(Localization2.UiStrings.HlK(), expiryDate.HasValue ? (object)expiryDate.Value.Date : DBNull.Value)
                    },
                    transaction);
            }

            if (scalar != null && scalar != DBNull.Value)
                return Convert.ToInt32(scalar);

            return 0;
        }

        /// <summary>
        /// Reads the dates of the first Hlz row. No rows gives (null, null), and each DBNull column
        /// gives null on its own.
        /// </summary>
        private (DateTime? productionDate, DateTime? expiryDate) LoadBatchDatesFromDetail(int batchInventoryId, MySqlTransaction transaction)
        {
            DataTable dt = new DataTable();
            RunSql(
                Localization2.UiStrings.Hlz(),
                new[] { new MySqlParameter(Localization2.UiStrings.HLC(), batchInventoryId) },
                dt,
                transaction);

            if (dt.Rows.Count == 0)
                return (null, null);

            DateTime? prod = dt.Rows[0]["ProductionDate"] != DBNull.Value
                ? Convert.ToDateTime(dt.Rows[0]["ProductionDate"])
                : (DateTime?)null;

            DateTime? exp = dt.Rows[0][Localization2.UiStrings.cvL()] != DBNull.Value
                ? Convert.ToDateTime(dt.Rows[0][Localization2.UiStrings.cvL()])
                : (DateTime?)null;

            return (prod, exp);
        }

        /// <summary>
        /// Builds a batch number from the HMA prefix formatted with the unit id, followed by the
        /// next sequence from HMa for that prefix, unit and store. The sequence is 1 when the query
        /// returns nothing and is formatted with the CBV format string.
        /// </summary>
        private string BuildSystemBatchNo(int itemUnitId, int storeId, MySqlTransaction transaction)
        {
            string prefix = string.Format(Localization2.UiStrings.HMA(), itemUnitId);

            var scalar = ExecuteScalar(
                Localization2.UiStrings.HMa(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.bqK(), prefix),
                    new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId),
                    new MySqlParameter(Localization2.UiStrings.BzO(), storeId)
                },
                transaction);

            int nextSequence = scalar == null || scalar == DBNull.Value ? 1 : Convert.ToInt32(scalar);
            return prefix + nextSequence.ToString(Localization2.UiStrings.CBV());
        }

        /// <summary>
        /// Returns an empty string for non-positive ids or when HlY finds nothing.
        /// </summary>
        private string LoadBatchNoByBatchId(int batchInventoryId, MySqlTransaction transaction)
        {
            if (batchInventoryId <= 0)
                return string.Empty;

            var scalar = ExecuteScalar(
                Localization2.UiStrings.HlY(),
                new[] { new MySqlParameter(Localization2.UiStrings.HLC(), batchInventoryId) },
                transaction);

            return scalar == null || scalar == DBNull.Value ? string.Empty : Convert.ToString(scalar);
        }

        /// <summary>
        /// Gets a unit's conversion factor, from the cache when already seen in this save.
        /// Non-positive ids, missing rows and non-positive values all give 1, and that 1 is cached
        /// too.
        /// </summary>
        private decimal GetItemUnitFactor(int itemUnitId, MySqlTransaction transaction)
        {
            if (itemUnitId <= 0) return 1m;
            if (_unitFactorCache.TryGetValue(itemUnitId, out var cached))
                return cached;

            decimal factor = 1m;
            var scalar = ExecuteScalar(
                Localization2.UiStrings.Bya(),
                new[] { new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId) },
                transaction);

            if (scalar != null && scalar != DBNull.Value)
            {
                var value = Convert.ToDecimal(scalar);
                if (value > 0m)
                    factor = value;
            }

            _unitFactorCache[itemUnitId] = factor;
            return factor;
        }

        /// <summary>
        /// Converts both sides to base units. totalBasicUnit is the line quantity times the
        /// document unit's factor. The return value sums each allocation's quantity times its own
        /// unit's factor, using the document unit when the allocation has none. Both are rounded to
        /// 7 places away from zero. Example: factor 12 and qty 2 give 24; 1 at factor 12 plus 12 at
        /// factor 1 also give 24, so they match.
        /// </summary>
        private decimal CalculateSumOfAllocationsAsDocumentUnit(List<InvoiceBatchAllocation> allocations, int documentItemUnitId, decimal actualDocumentQty, MySqlTransaction transaction, out decimal totalBasicUnit)
        {
            var docFactor = GetItemUnitFactor(documentItemUnitId, transaction);
            totalBasicUnit = Math.Round(actualDocumentQty * docFactor, 7, MidpointRounding.AwayFromZero);

            decimal sumAlloc = 0;
            foreach (var alloc in allocations)
            {
                if (alloc == null || alloc.Quantity <= 0) continue;
                int allocItemUnitID = alloc.ItemUnitID > 0 ? alloc.ItemUnitID : documentItemUnitId;
                var allocFactor = GetItemUnitFactor(allocItemUnitID, transaction);
                sumAlloc += alloc.Quantity * allocFactor;
            }

            return Math.Round(sumAlloc, 7, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Prefers the row's SelectedUnitName. Without it, a non-positive id gives HMB; otherwise
        /// the HMb result is returned trimmed, or the HMC text formatted with the id when that
        /// result is blank.
        /// </summary>
        private string ResolveItemDisplayName(DataRow row, int itemUnitId, MySqlTransaction transaction)
        {
            var selectedUnitName = row != null && row.Table != null && row.Table.Columns.Contains("SelectedUnitName")
                ? AsString(row["SelectedUnitName"], Localization2.UiStrings.EmptyValueText())
                : string.Empty;

            if (!string.IsNullOrWhiteSpace(selectedUnitName))
                return selectedUnitName;

            if (itemUnitId <= 0)
                return Localization2.UiStrings.HMB();

            var scalar = ExecuteScalar(
                Localization2.UiStrings.HMb(),
                new[] { new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId) },
                transaction);

            var name = scalar == null || scalar == DBNull.Value ? string.Empty : Convert.ToString(scalar);
            return string.IsNullOrWhiteSpace(name) ? string.Format(Localization2.UiStrings.HMC(), itemUnitId) : name.Trim();
        }

        /// <summary>
        /// Non-positive ids give HMc. A found name is wrapped in HMd and CqF, and a missing one
        /// gives HME formatted with the id.
        /// </summary>
        private string ResolveStoreDisplayName(int storeId, MySqlTransaction transaction)
        {
            if (storeId <= 0)
                return Localization2.UiStrings.HMc();

            var scalar = ExecuteScalar(
                Localization2.UiStrings.HMD(),
                new[] { new MySqlParameter(Localization2.UiStrings.BzO(), storeId) },
                transaction);

            var name = scalar == null || scalar == DBNull.Value ? string.Empty : Convert.ToString(scalar);
            return string.IsNullOrWhiteSpace(name) ? string.Format(Localization2.UiStrings.HME(), storeId) : Localization2.UiStrings.HMd() + name.Trim() + Localization2.UiStrings.CqF();
        }

        /// <summary>
        /// With a transaction, the command runs on the transaction's connection as part of that
        /// transaction; without one, DatabaseAccess.RunSql runs it. On the transaction path,
        /// AddRange is called without a null check on parameters.
        /// </summary>
        private void ExecuteSql(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            if (transaction == null)
            {
                _db.RunSql(sql, parameters);
                return;
            }

            using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                cmd.Parameters.AddRange(parameters);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same routing as ExecuteSql. It returns the first column of the first row, or null when
        /// no row comes back.
        /// </summary>
        private object ExecuteScalar(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            if (transaction == null)
                return _db.ExecuteScalar(sql, parameters);

            using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                cmd.Parameters.AddRange(parameters);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Assumes a non-null row. A missing column or DBNull gives 0; other values go through
        /// Convert.ToInt32, which throws on text that is not an integer.
        /// </summary>
        private static int ToInt(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return 0;
            return Convert.ToInt32(row[column]);
        }

        /// <summary>
        /// Same rules as ToInt, with 0m as the default.
        /// </summary>
        private static decimal ToDecimal(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return 0m;
            return Convert.ToDecimal(row[column]);
        }

        /// <summary>
        /// Same rules as ToInt, with an empty string as the default; unlike AsString, the text is
        /// not trimmed.
        /// </summary>
        private static string ToStr(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return string.Empty;
            return Convert.ToString(row[column]) ?? string.Empty;
        }

        /// <summary>
        /// Accepts integer types directly, then integer text, then decimal text, parsed with the
        /// current culture. Convert.ToInt32 rounds a decimal tie to the even integer, so text 2.5
        /// gives 2 and 3.5 gives 4. Anything unparsable gives fallback.
        /// </summary>
        private static int AsInt(object value, int fallback = 0)
        {
            if (value == null || value == DBNull.Value)
                return fallback;

            if (value is int intValue)
                return intValue;

            if (value is long longValue)
                return (int)longValue;

            if (value is short shortValue)
                return shortValue;

            if (value is byte byteValue)
                return byteValue;

            if (int.TryParse(Convert.ToString(value), out var parsedInt))
                return parsedInt;

            if (decimal.TryParse(Convert.ToString(value), out var parsedDecimal))
                return Convert.ToInt32(parsedDecimal);

            return fallback;
        }

        private static decimal AsDecimal(object value, decimal def = 0m)
        {
            return MelroliaDecimalPrecision.ToDecimalOrDefault(value, def);
        }

        /// <summary>
        /// Null and DBNull give fallback; anything else is converted and trimmed.
        /// </summary>
        private static string AsString(object value, string fallback = "")
        {
            return value == null || value == DBNull.Value
                ? fallback
                : (Convert.ToString(value) ?? fallback).Trim();
        }

        private static string AsString(DataRow row, string column, string fallback = "")
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column))
                return fallback;

            return AsString(row[column], fallback);
        }

        /// <summary>
        /// A null row, a blank column name or a missing column gives fallback; otherwise the value
        /// is read through AsBool.
        /// </summary>
        private static bool ToBool(DataRow row, string column, bool fallback = false)
        {
            if (row == null || row.Table == null || string.IsNullOrWhiteSpace(column) || !row.Table.Columns.Contains(column))
                return fallback;

            return AsBool(row[column], fallback);
        }

        /// <summary>
        /// Numeric types are true when non-zero. Text is tried as a bool, then as a number, so 1
        /// and 0.5 are true and 0 is false. Last, it is compared case-insensitively with CZa, HAE
        /// and BIx. Blank text gives fallback; other unmatched text gives false.
        /// </summary>
        private static bool AsBool(object value, bool fallback = false)
        {
            if (value == null || value == DBNull.Value)
                return fallback;

            if (value is bool boolValue)
                return boolValue;

            if (value is byte byteValue)
                return byteValue != 0;

            if (value is short shortValue)
                return shortValue != 0;

            if (value is int intValue)
                return intValue != 0;

            if (value is long longValue)
                return longValue != 0;

            if (value is decimal decimalValue)
                return decimalValue != 0m;

            var text = Convert.ToString(value);
            if (string.IsNullOrWhiteSpace(text))
                return fallback;

            text = text.Trim();
            if (bool.TryParse(text, out var parsedBool))
                return parsedBool;

            if (decimal.TryParse(text, out var parsedDecimal))
                return parsedDecimal != 0m;

            return text.Equals(Localization2.UiStrings.CZa(), StringComparison.OrdinalIgnoreCase)
                   || text.Equals(Localization2.UiStrings.HAE(), StringComparison.OrdinalIgnoreCase)
                   || text.Equals(Localization2.UiStrings.BIx(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds the column only when it is missing, so an existing column keeps its own type and
        /// default. Passing DBNull.Value leaves the default unset.
        /// </summary>
        private void EnsureColumn(DataTable dt, string columnName, Type type, object defaultValue)
        {
            if (dt.Columns.Contains(columnName)) return;
            var column = dt.Columns.Add(columnName, type);
            if (defaultValue != DBNull.Value) column.DefaultValue = defaultValue;
        }
    }
}
