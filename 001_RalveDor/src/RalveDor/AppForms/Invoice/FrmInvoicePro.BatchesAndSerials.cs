/*
 * Assigns batches (lot and expiry data) and serial numbers to the lines of the invoice form.
 * Outbound lines get batches from a FEFO allocator or from a picker dialog. Chosen batches are
 * kept in _pendingBatchAllocationsByLineNo and chosen serials in _pendingSerialsByLineNo, both
 * keyed by the line's COL_LINE_NO value, so a line needs a positive number before its selections
 * can be stored or found. ApplyBatchAllocations copies an allocation list onto the row's batch
 * columns, LoadSavedAllocations rebuilds the batch dictionary from stored rows, TryAllocateBatches
 * checks or fills every outbound line in one pass, and ValidateSerials throws when serial counts
 * don't fit quantities.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Base.ViewInfo;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraLayout;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Customers;
using RalveDor.AppForms.Print;
using RalveDor.AppForms.Printer;
using RalveDor.AppClasses.Invoices;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Taxa;
using RalveDor.AppReports.Daqiq;
using RalveDor.AppReports.InvoiceDesignReport;
using RalveDor.Classes;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro
    {
        /// <summary>
        /// Returns true when the invoice isn't outbound, has no lines, or every line that needs a
        /// batch ends up with a valid allocation. It returns false after warning about the first
        /// line that neither its existing selection nor FEFO can cover. Lines handled before that
        /// one keep what was written to them.
        /// </summary>
        private bool TryAllocateBatches()
        {
            // The type lookup wins over the invoice object's stored type; with neither set the
            // type is 0, which goes through IsOutboundInvoice like any other value.
            int invoiceType = SafeConvert.ToInt(LkpType?.EditValue ?? xInvoice?.InvoiceType ?? 0);
            if (!IsOutboundInvoice(invoiceType))
                return true;

            // Prefers the grid-bound Lines table and falls back to the invoice's own details
            // table.
            DataTable detailsTable = Lines ?? xInvoice?.Dt_Details;
            if (detailsTable == null || detailsTable.Rows.Count == 0)
                return true;

            // Schema and line numbers are prepared before the loop because later steps read the
            // advanced columns and key the pending dictionary by line number.
            EnsureAdvancedInvoiceReady();
            _invoiceAdvancedPersistence.EnsureAdvancedLineSchema(detailsTable);
            _invoiceAdvancedPersistence.NormalizeLineNumbers(detailsTable);

            // An empty or DBNull date editor falls back to today; the time part is dropped so
            // expiry checks in IsBatchSelectionValid compare whole days.
            DateTime invoiceDate = deDate?.EditValue == null || deDate.EditValue == DBNull.Value
                ? DateTime.Today
                : Convert.ToDateTime(deDate.EditValue).Date;

            // Deleted rows are skipped because reading their current values would throw
            // DeletedRowInaccessibleException.
            foreach (DataRow row in detailsTable.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted))
            {
                int itemId = row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_ITEM_ID)
                    ? SafeConvert.ToInt(row[DaqiqInvoicePersistenceService.COL_ITEM_ID])
                    : 0;
                // Rows without an item id, or whose item behaviour can't be resolved, are left
                // untouched.
                if (itemId <= 0)
                    continue;

                var behavior = _invoiceBehaviorResolver.Resolve(itemId);
                if (behavior == null)
                    continue;

                // A line needs a batch if the item tracks expiry or the row already carries batch
                // data: sold flag set, a non-blank batch number, or an expiry date. So a
                // non-expiry item with a typed batch number is still allocated.
                bool needsBatch = behavior.TracksExpiry
                    || (row.Table.Columns.Contains("IS_SOLD") && SafeConvert.ToBoolean(row["IS_SOLD"]))
                    || (row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_BATCH_NO) && !string.IsNullOrWhiteSpace(Convert.ToString(row[DaqiqInvoicePersistenceService.COL_BATCH_NO])))
                    || (row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_EXPIRY_DATE) && row[DaqiqInvoicePersistenceService.COL_EXPIRY_DATE] != DBNull.Value);
                if (!needsBatch)
                    continue;

                // Marks the line as sold once it is known to need a batch.
                if (row.Table.Columns.Contains("IS_SOLD"))
                    row["IS_SOLD"] = true;

                // A missing or non-positive alert-days value is filled from the item default, or
                // 30 when that default is not positive; a default of 0 gives 30, and a default of
                // 14 gives 14.
                if (row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_ALERT_DAYS) && SafeConvert.ToInt(row[DaqiqInvoicePersistenceService.COL_ALERT_DAYS]) <= 0)
                    row[DaqiqInvoicePersistenceService.COL_ALERT_DAYS] = behavior.DefaultExpiryAlertDays > 0 ? behavior.DefaultExpiryAlertDays : 30;

                int storeId = row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_STORE_ID)
                    ? SafeConvert.ToInt(row[DaqiqInvoicePersistenceService.COL_STORE_ID])
                    : 0;
                // The default store is used and written back so later reads of the row see the
                // same store; if none resolves, storeId stays 0 and is passed to the allocator as
                // is.
                if (storeId <= 0)
                {
                    storeId = ResolveDefaultStoreId();
                    if (storeId > 0 && row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_STORE_ID))
                        row[DaqiqInvoicePersistenceService.COL_STORE_ID] = storeId;
                }

                decimal qty = row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_QUANTITY)
                    ? SafeConvert.ToDecimal(row[DaqiqInvoicePersistenceService.COL_QUANTITY])
                    : 0m;
                // Zero or negative quantities are skipped without error, so such lines keep
                // whatever batch fields they already had.
                if (qty <= 0)
                    continue;

                // The line needs a number here because lineNo is read next and used as the
                // dictionary key.
                AssignLineNumber(row);

                // A stored cost price on the row takes priority; only a DBNull value or a missing
                // column asks the resolver for the current cost.
                decimal unitCost = row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_COST_PRICE) && row[DaqiqInvoicePersistenceService.COL_COST_PRICE] != System.DBNull.Value
                    ? Convert.ToDecimal(row[DaqiqInvoicePersistenceService.COL_COST_PRICE])
                    : _invoiceBehaviorResolver.ResolveCurrentUnitCost(itemId, storeId);

                int lineNo = row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_LINE_NO) ? ToIntOrZero(row[DaqiqInvoicePersistenceService.COL_LINE_NO]) : 0;
                // Null entries are dropped; a line with lineNo 0 starts from an empty list, which
                // never passes validation.
                List<InvoiceBatchAllocation> existingAllocations = lineNo > 0 && _pendingBatchAllocationsByLineNo.ContainsKey(lineNo)
                    ? (_pendingBatchAllocationsByLineNo[lineNo] ?? new List<InvoiceBatchAllocation>()).Where(x => x != null).ToList()
                    : new List<InvoiceBatchAllocation>();

                // An earlier selection (from the picker, FEFO or a loaded invoice) is kept while
                // it still sums to the quantity and no batch has expired by the invoice date. The
                // cleaned list replaces the stored one and is re-applied to the row.
                if (IsBatchSelectionValid(existingAllocations, qty, invoiceDate))
                {
                    _pendingBatchAllocationsByLineNo[lineNo] = existingAllocations;
                    ApplyBatchAllocations(row, existingAllocations, false);
                    continue;
                }

                // Otherwise FEFO is asked to cover the full quantity; the last argument is true
                // only for purchase returns and stock issues.
                var fefoResult = _invoiceBatchFefoAllocator.AllocateSaleByFefo(
                    itemId,
                    storeId,
                    qty,
                    invoiceDate,
                    unitCost,
                    null,
                    invoiceType == InvoiceTypePolicy.PurchaseReturn || invoiceType == InvoiceTypePolicy.StockIssue);

                // Only a sufficient result with at least one allocation is accepted; a partial
                // allocation is not stored.
                if (fefoResult.IsSufficient && fefoResult.Allocations.Count > 0)
                {
                    _pendingBatchAllocationsByLineNo[lineNo] = fefoResult.Allocations;
                    ApplyBatchAllocations(row, fefoResult.Allocations, false);
                    continue;
                }

                // On failure the stale selection is dropped and the row's batch columns are
                // cleared, so the line doesn't show a batch that no longer covers it.
                if (lineNo > 0)
                    _pendingBatchAllocationsByLineNo.Remove(lineNo);

                ApplyBatchAllocations(row, new List<InvoiceBatchAllocation>(), false);

                // The warning uses the row's ITEM_NAME, then the behaviour's name, then a generic
                // label carrying the item id.
                string itemName = row.Table.Columns.Contains("ITEM_NAME") ? Convert.ToString(row["ITEM_NAME"]) : behavior.ItemName;
                if (string.IsNullOrWhiteSpace(itemName))
                    itemName = behavior.ItemName;
                if (string.IsNullOrWhiteSpace(itemName))
                    itemName = "الصنف رقم " + itemId.ToString();

                // The allocator's own blocking message wins; otherwise a generic shortage message
                // naming the item is shown.
                string validationMessage = !string.IsNullOrWhiteSpace(fefoResult.BlockingMessage)
                    ? fefoResult.BlockingMessage
                    : "لا توجد دفعات كافية للصنف «" + itemName + "» في هذا المستودع. حدد الكمية أو التشغيلة يدويًا ثم أعد المحاولة.";
                ShowWarningMessage(validationMessage);
                return false;
            }

            // Reached only when every line passed; visibility is refreshed once after the loop.
            RefreshBatchVisibility();
            return true;
        }

        /// <summary>
        /// The selection is valid with at least one allocation, a positive expected quantity, a
        /// total within 0.0001 of it, and every expiry date neither before the invoice date nor
        /// flagged expired. For example, 3 + 2 against 5 passes; 3 + 1.99 against 5 is off by 0.01
        /// and fails.
        /// </summary>
        private static bool IsBatchSelectionValid(List<InvoiceBatchAllocation> allocations, decimal expectedQty, DateTime invoiceDate)
        {
            List<InvoiceBatchAllocation> rows = (allocations ?? new List<InvoiceBatchAllocation>()).Where(x => x != null).ToList();
            if (rows.Count == 0 || expectedQty <= 0m)
                return false;

            decimal allocated = rows.Sum(x => x.Quantity);
            if (Math.Abs(allocated - expectedQty) > 0.0001m)
                return false;

            foreach (var allocation in rows)
            {
                // An allocation without an expiry date always fails, so such batches are never
                // kept from an earlier selection.
                if (!allocation.ExpiryDate.HasValue) return false;
                if (allocation.ExpiryDate.Value.Date < invoiceDate.Date) return false;
                if (allocation.IsExpired) return false;
            }

            return true;
        }

        /// <summary>
        /// Runs ValidateBatches with true as its first argument and discards the message it
        /// returns.
        /// </summary>
        private void ValidateBatchSelection()
        {
            string message;
            ValidateBatches(true, out message);
        }

        /// <summary>
        /// Handles one changed line: inbound invoices get expiry defaults, other kinds get FEFO,
        /// the picker, or both. A null row or behaviour does nothing.
        /// </summary>
        private void ApplyLineBatches(DataRow row, ResolvedInvoiceItemBehavior behavior)
        {
            if (row == null || behavior == null)
                return;

            // Unlike TryAllocateBatches, these columns are read without Contains checks, so the
            // row must have line number, store and quantity columns.
            int lineNo = ToIntOrZero(row[DaqiqInvoicePersistenceService.COL_LINE_NO]);
            // The item id passed on is the behaviour's ItemUnitID, not the row's item id column.
            int itemId = behavior.ItemUnitID;
            int storeId = ToIntOrZero(row[DaqiqInvoicePersistenceService.COL_STORE_ID]);
            int invoiceType = SafeConvert.ToInt(LkpType.EditValue ?? 0);

            decimal qty = row[DaqiqInvoicePersistenceService.COL_QUANTITY] == DBNull.Value
                ? 0m
                : Convert.ToDecimal(row[DaqiqInvoicePersistenceService.COL_QUANTITY]);

            decimal currentCost = row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_COST_PRICE) && row[DaqiqInvoicePersistenceService.COL_COST_PRICE] != System.DBNull.Value
                ? Convert.ToDecimal(row[DaqiqInvoicePersistenceService.COL_COST_PRICE])
                : _invoiceBehaviorResolver.ResolveCurrentUnitCost(itemId, storeId);

            // A missing or non-positive quantity becomes 1, so FEFO and the picker always receive
            // a positive amount.
            if (qty <= 0m)
                qty = 1m;

            // Inbound invoices bring stock in, so no existing batches are allocated; only default
            // expiry data is set on the row.
            if (IsInboundInvoice(invoiceType))
            {
                ApplyExpiryDefaults(row, behavior, itemId, storeId);
                return;
            }

            // Only kinds that are not returns are allocated by FEFO alone, and they never reach
            // the picker, even when FEFO fails. Type 2 tries FEFO first and opens the picker only
            // if that fails. The remaining return kind goes straight to the picker.
            bool autoAllocateOnly = !IsReturnKind(invoiceType);
            if (autoAllocateOnly || invoiceType == InvoiceTypePolicy.PurchaseReturn)
            {
                if (TryAllocateFefo(row, behavior, lineNo, itemId, storeId, qty, null))
                    return;
                if (autoAllocateOnly)
                    return;
            }

            // Sale returns open the picker in receive mode, seeded with a new batch built from the
            // cost and the invoice's reference and id. Other kinds choose from available batches
            // in sale-allocate mode.
            bool usePurchaseReceiveMode = invoiceType == InvoiceTypePolicy.SaleReturn;
            InvoiceBatchPickerMode mode = usePurchaseReceiveMode
                ? InvoiceBatchPickerMode.PurchaseReceive
                : InvoiceBatchPickerMode.SaleAllocate;

            DataTable workingBatches = usePurchaseReceiveMode
                ? _invoiceBehaviorResolver.CreatePurchaseBatchSeed(itemId, storeId, qty, currentCost, xInvoice.InvoiceRef, xInvoice.InvoiceID)
                : _invoiceBehaviorResolver.LoadAvailableBatches(itemId, storeId, true);

            using (FrmInvoiceBatchPicker picker = new FrmInvoiceBatchPicker(itemId, storeId, qty, workingBatches, mode, behavior.ItemName))
            {
                // Cancelling leaves the stored allocations and the row unchanged.
                if (picker.ShowDialog(this) != DialogResult.OK)
                    return;

                // A null picker result is stored as an empty list, which ApplyBatchAllocations
                // treats as clearing the batch columns. In receive mode the line cost also follows
                // the chosen batch.
                _pendingBatchAllocationsByLineNo[lineNo] = picker.Result ?? new List<InvoiceBatchAllocation>();
                ApplyBatchAllocations(row, _pendingBatchAllocationsByLineNo[lineNo], usePurchaseReceiveMode);
            }
        }

        /// <summary>
        /// Returns false without calling the allocator when the quantity, item or store is not
        /// positive. It returns true only when FEFO covers the whole quantity, after storing the
        /// result under lineNo and writing it to the row.
        /// </summary>
        private bool TryAllocateFefo(
            DataRow row,
            ResolvedInvoiceItemBehavior behavior,
            int lineNo,
            int itemId,
            int storeId,
            decimal qty,
            DataTable workingBatches)
        {
            if (qty <= 0m || itemId <= 0 || storeId <= 0)
                return false;

            decimal unitCost = row != null && row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_COST_PRICE) && row[DaqiqInvoicePersistenceService.COL_COST_PRICE] != System.DBNull.Value
                ? Convert.ToDecimal(row[DaqiqInvoicePersistenceService.COL_COST_PRICE])
                : _invoiceBehaviorResolver.ResolveCurrentUnitCost(itemId, storeId);

            // The type is read as in TryAllocateBatches, but the date comes from the invoice
            // object (today if null) rather than from the date editor.
            int invType = SafeConvert.ToInt(LkpType?.EditValue ?? xInvoice?.InvoiceType ?? 0);
            var fefoResult = _invoiceBatchFefoAllocator.AllocateSaleByFefo(
                itemId,
                storeId,
                qty,
                xInvoice?.InvoiceDate ?? DateTime.Today,
                unitCost,
                null,
                invType == InvoiceTypePolicy.PurchaseReturn || invType == InvoiceTypePolicy.StockIssue);

            if (!fefoResult.IsSufficient || fefoResult.Allocations.Count == 0)
                return false;

            _pendingBatchAllocationsByLineNo[lineNo] = fefoResult.Allocations;
            ApplyBatchAllocations(row, fefoResult.Allocations, false);
            return true;
        }

        // Writes the earliest-expiring allocation's batch fields onto the line; when
        // updateUnitCost is set and that batch carries a cost, the line cost follows it.
        private void ApplyBatchAllocations(DataRow row, List<InvoiceBatchAllocation> allocations, bool updateUnitCost)
        {
            if (row == null || row.Table == null)
                return;

            // Null entries are ignored; an empty list clears the batch number and both dates, then
            // updates the status.
            List<InvoiceBatchAllocation> list = (allocations ?? new List<InvoiceBatchAllocation>()).Where(x => x != null).ToList();
            if (list.Count == 0)
            {
                if (row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_BATCH_NO)) row[DaqiqInvoicePersistenceService.COL_BATCH_NO] = string.Empty;
                if (row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_PRODUCTION_DATE)) row[DaqiqInvoicePersistenceService.COL_PRODUCTION_DATE] = DBNull.Value;
                if (row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_EXPIRY_DATE)) row[DaqiqInvoicePersistenceService.COL_EXPIRY_DATE] = DBNull.Value;
                if (row.Table.Columns.Contains("BATCH_STATUS"))
                    _invoiceAdvancedPersistence.UpdateBatchStatus(row);
                RefreshBatchVisibility();
                return;
            }

            // Batches are ordered by earliest expiry, with undated ones placed last through
            // DateTime.MaxValue; ties are broken by batch number.
            InvoiceBatchAllocation first = list.OrderBy(x => x.ExpiryDate ?? DateTime.MaxValue).ThenBy(x => x.BatchNo).First();
            // Several allocations show a combined label with the first batch number and the count
            // of the others; three batches with B1 earliest give B1 and +2.
            string batchDisplay = list.Count == 1
                ? (first.BatchNo ?? string.Empty)
                : string.Format("تشغيلة مركبة ({0}) (+{1})", first.BatchNo, list.Count - 1);

            if (row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_BATCH_NO)) row[DaqiqInvoicePersistenceService.COL_BATCH_NO] = batchDisplay;
            if (row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_PRODUCTION_DATE)) row[DaqiqInvoicePersistenceService.COL_PRODUCTION_DATE] = first.ProductionDate.HasValue ? (object)first.ProductionDate.Value.Date : DBNull.Value;
            if (row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_EXPIRY_DATE))
                row[DaqiqInvoicePersistenceService.COL_EXPIRY_DATE] = first.ExpiryDate.HasValue ? (object)first.ExpiryDate.Value.Date : DBNull.Value;
            // Alert days and notes are only overwritten when the batch carries values; otherwise
            // the row keeps its own.
            if (row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_ALERT_DAYS) && first.ExpiryAlertDays > 0)
                row[DaqiqInvoicePersistenceService.COL_ALERT_DAYS] = first.ExpiryAlertDays;
            if (row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_BATCH_NOTES) && !string.IsNullOrWhiteSpace(first.Notes))
                row[DaqiqInvoicePersistenceService.COL_BATCH_NOTES] = first.Notes;
            if (row.Table.Columns.Contains("BATCH_STATUS"))
                _invoiceAdvancedPersistence.UpdateBatchStatus(row);
            RefreshBatchVisibility();

            // The cost is replaced only for a positive batch cost, and the line's currency values
            // are updated after it.
            if (updateUnitCost && row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_COST_PRICE) && first.UnitCost > 0m)
            {
                row[DaqiqInvoicePersistenceService.COL_COST_PRICE] = first.UnitCost;
                UpdateLineCurrencyValues(row);
            }
        }

        /// <summary>
        /// All pending allocations are cleared first, so an invoice id of 0 or a missing table
        /// leaves none.
        /// </summary>
        private void LoadSavedAllocations(int invoiceId, DataTable detailsTable)
        {
            _pendingBatchAllocationsByLineNo.Clear();
            if (invoiceId <= 0 || detailsTable == null)
                return;

            DataTable savedAllocations = _invoiceAdvancedPersistence.LoadSavedBatchAllocations(invoiceId);
            if (savedAllocations == null || savedAllocations.Rows.Count == 0)
                return;

            // Saved rows with a positive detail id are matched to lines by BID_ID; rows without
            // one are grouped by BAI_DETAIL_SEQ and matched to the line number. A line falls back
            // to the sequence only when its own id is missing or not found.
            Dictionary<int, List<DataRow>> savedByDetailId = savedAllocations.Rows.Cast<DataRow>()
                .Where(r => SafeConvert.ToInt(r["BAI_DETAIL_ID"]) > 0)
                .GroupBy(r => SafeConvert.ToInt(r["BAI_DETAIL_ID"]))
                .ToDictionary(g => g.Key, g => g.ToList());
            Dictionary<int, List<DataRow>> savedByLooseKey = savedAllocations.Rows.Cast<DataRow>()
                .Where(r => SafeConvert.ToInt(r["BAI_DETAIL_ID"]) <= 0)
                .GroupBy(r => SafeConvert.ToInt(r["BAI_DETAIL_SEQ"]))
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (DataRow detailRow in detailsTable.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted))
            {
                int lineNo = ToIntOrZero(detailRow[DaqiqInvoicePersistenceService.COL_LINE_NO]);
                if (lineNo <= 0)
                    continue;

                int detailId = ToIntOrZero(detailRow["BID_ID"]);
                List<DataRow> matchedRows = null;
                if (detailId > 0 && savedByDetailId.TryGetValue(detailId, out List<DataRow> byId))
                    matchedRows = byId;
                else if (savedByLooseKey.TryGetValue(lineNo, out List<DataRow> byLoose))
                    matchedRows = byLoose;

                if (matchedRows == null || matchedRows.Count == 0)
                    continue;

                // AvailableQty is set to the allocated quantity; rows with a blank batch number
                // are dropped, and a line left with none keeps its current batch fields.
                List<InvoiceBatchAllocation> allocations = matchedRows
                    .Select(r => new InvoiceBatchAllocation
                    {
                        BatchNo = SafeConvert.ToString(r["BAI_BATCH_NO"]),
                        ProductionDate = r["BAI_PRODUCTION_DATE"] == System.DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["BAI_PRODUCTION_DATE"]),
                        ExpiryDate = r["BAI_EXPIRY_DATE"] == System.DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["BAI_EXPIRY_DATE"]),
                        Quantity = SafeConvert.ToDecimal(r["BAI_ALLOCATE_QTY"]),
                        UnitCost = r["BAI_UNIT_COST"] == System.DBNull.Value ? 0m : Convert.ToDecimal(r["BAI_UNIT_COST"]),
                        AvailableQty = SafeConvert.ToDecimal(r["BAI_ALLOCATE_QTY"]),
                        ExpiryAlertDays = SafeConvert.ToInt(r[DaqiqInvoicePersistenceService.COL_ALERT_DAYS]),
                        Notes = SafeConvert.ToString(r["BAI_ALLOCATION_TEXT"])
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x.BatchNo))
                    .ToList();

                if (allocations.Count == 0)
                    continue;

                _pendingBatchAllocationsByLineNo[lineNo] = allocations;
                ApplyBatchAllocations(detailRow, allocations, false);
            }
        }

        /// <summary>
        /// Asks the persistence service which allocations apply to the row for this invoice type,
        /// given the pending list. The dictionary is then synced: a non-empty result replaces the
        /// stored list, and an empty one removes it.
        /// </summary>
        private List<InvoiceBatchAllocation> ResolveRowAllocations(DataRow row)
        {
            int lnoKey = row == null ? 0 : ToIntOrZero(row[DaqiqInvoicePersistenceService.COL_LINE_NO]);
            List<InvoiceBatchAllocation> pending = lnoKey > 0 && _pendingBatchAllocationsByLineNo.ContainsKey(lnoKey)
                ? _pendingBatchAllocationsByLineNo[lnoKey]
                : new List<InvoiceBatchAllocation>();

            // The type lookup is only read on the UI thread; when InvokeRequired is true the
            // invoice object's type is used, since WinForms controls belong to their creating
            // thread.
            object typeValue = !InvokeRequired
                ? LkpType.EditValue ?? (xInvoice?.InvoiceType ?? 0)
                : xInvoice?.InvoiceType ?? 0;
            int invoiceType = SafeConvert.ToInt(typeValue);

            List<InvoiceBatchAllocation> effective = _invoiceAdvancedPersistence.ResolveEffectiveBatchAllocationsForRow(
                row,
                invoiceType,
                pending,
                null);

            if (lnoKey > 0)
            {
                if (effective.Count > 0)
                    _pendingBatchAllocationsByLineNo[lnoKey] = effective;
                else if (_pendingBatchAllocationsByLineNo.ContainsKey(lnoKey))
                    _pendingBatchAllocationsByLineNo.Remove(lnoKey);
            }

            return effective;
        }

        /// <summary>
        /// Read-only counterpart of ResolveRowAllocations: it returns a copy without nulls and
        /// never changes the dictionary.
        /// </summary>
        private List<InvoiceBatchAllocation> GetPendingAllocations(DataRow row)
        {
            int lineNo = row == null ? 0 : ToIntOrZero(row[DaqiqInvoicePersistenceService.COL_LINE_NO]);
            if (lineNo <= 0 || !_pendingBatchAllocationsByLineNo.ContainsKey(lineNo))
                return new List<InvoiceBatchAllocation>();

            var list = _pendingBatchAllocationsByLineNo[lineNo];
            return list?.Where(x => x != null).ToList() ?? new List<InvoiceBatchAllocation>();
        }

        // Opens the serial-number selector for the focused detail row and stores the chosen
        // numbers on the row: assigned serials (purchases) or sold serials (sales).
        private void PickSerials()
        {
            // Uses the focused grid row; a group row or no focus gives null and a warning.
            DataRow row = gridView != null && gridView.IsDataRow(gridView.FocusedRowHandle)
                ? gridView.GetDataRow(gridView.FocusedRowHandle)
                : null;
            if (row == null)
            {
                ShowWarningMessage("اختر سطر صنف أولاً.");
                return;
            }

            int itemId = ToIntOrZero(row[DaqiqInvoicePersistenceService.COL_ITEM_ID]);
            ResolvedInvoiceItemBehavior behavior = _invoiceBehaviorResolver.Resolve(itemId);
            if (behavior == null || !behavior.TracksSerial)
            {
                ShowWarningMessage("هذا الصنف لا يتتبع الأرقام التسلسلية.");
                return;
            }

            // The sign is ignored through Math.Abs, so -3 counts as 3; fractional quantities such
            // as 2.5 are refused because each unit needs one serial.
            decimal qty = row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_QUANTITY) && row[DaqiqInvoicePersistenceService.COL_QUANTITY] != DBNull.Value
                ? Math.Abs(Convert.ToDecimal(row[DaqiqInvoicePersistenceService.COL_QUANTITY]))
                : 0m;
            if (qty <= 0m || qty != decimal.Truncate(qty))
            {
                ShowWarningMessage("حدد كمية صحيحة أولاً، ثم اختر الأرقام التسلسلية الخاصة بها.");
                return;
            }

            int lineNo = ToIntOrZero(row[DaqiqInvoicePersistenceService.COL_LINE_NO]);
            // A line without a number gets the next one, written to the row, because serials are
            // stored by line number.
            if (lineNo <= 0)
            {
                lineNo = NextLineNumber();
                row[DaqiqInvoicePersistenceService.COL_LINE_NO] = lineNo;
            }

            int storeId = row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_STORE_ID)
                ? ToIntOrZero(row[DaqiqInvoicePersistenceService.COL_STORE_ID])
                : 0;
            // The row's store is tried first, then the invoice's store; with neither, a warning
            // stops the picker.
            if (storeId <= 0)
                storeId = xInvoice.StoreID ?? 0;
            if (storeId <= 0)
            {
                ShowWarningMessage("حدد المستودع أولاً.");
                return;
            }

            int invoiceType = SafeConvert.ToInt(LkpType.EditValue ?? xInvoice.InvoiceType);
            bool isReturn = DaqiqInvoiceKinds.IsReturn(invoiceType);
            // Returns always use issue mode; other kinds use receive mode when inbound and issue
            // mode otherwise.
            InvoiceSerialPickerMode mode = isReturn
                ? InvoiceSerialPickerMode.Issue
                : DaqiqInvoiceKinds.IsInbound(invoiceType)
                    ? InvoiceSerialPickerMode.Receive
                    : InvoiceSerialPickerMode.Issue;

            List<InvoiceSerialSelection> current;
            if (!_pendingSerialsByLineNo.TryGetValue(lineNo, out current))
                current = new List<InvoiceSerialSelection>();

            List<InvoiceSerialSelection> soldSource = null;
            // A return needs the original sale line id from COL_BXW_ID, and the picker is limited
            // to the serials sold on that line.
            if (isReturn)
            {
                int originalDetailId = row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_BXW_ID)
                    ? ToIntOrZero(row[DaqiqInvoicePersistenceService.COL_BXW_ID])
                    : 0;
                if (originalDetailId <= 0)
                {
                    ShowWarningMessage("تعذر تحديد فاتورة البيع المرجعي للصنف المرتجع.");
                    return;
                }

                soldSource = DaqiqSerialService.GetForInvoiceDetail(originalDetailId);
                if (soldSource.Count == 0)
                {
                    ShowWarningMessage("لا توجد أرقام تسلسلية مباعة مرتبطة بهذا الصنف في فاتورة الأصل.");
                    return;
                }
            }

            using (FrmInvoiceSerialPicker picker = new FrmInvoiceSerialPicker(itemId, storeId, Convert.ToInt32(qty), mode, current, soldSource))
            {
                if (picker.ShowDialog(this) != DialogResult.OK)
                    return;

                // On OK the selection replaces the line's entry, and the row shows a count such as
                // 2/3 for two serials of three plus the joined serial numbers. The form is then
                // marked dirty.
                _pendingSerialsByLineNo[lineNo] = picker.Result ?? new List<InvoiceSerialSelection>();
                row[DaqiqInvoicePersistenceService.COL_FOCUS_SERIAL] = true;
                row[DaqiqInvoicePersistenceService.COL_SERIAL_STATUS] = _pendingSerialsByLineNo[lineNo].Count + "/" + Convert.ToInt32(qty);
                row[DaqiqInvoicePersistenceService.COL_SERIAL_TEXT] = string.Join("، ", _pendingSerialsByLineNo[lineNo].Where(x => x != null && !string.IsNullOrWhiteSpace(x.SerialNo)).Select(x => x.SerialNo));
                MarkDirty();
            }
        }

        /// <summary>
        /// Returns an empty list when the row lacks a line-number column or has no stored serials;
        /// nulls are removed from the returned copy.
        /// </summary>
        private List<InvoiceSerialSelection> GetPendingSerials(DataRow row)
        {
            int lineNo = row == null || !row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_LINE_NO) ? 0 : ToIntOrZero(row[DaqiqInvoicePersistenceService.COL_LINE_NO]);
            List<InvoiceSerialSelection> selections;
            if (lineNo <= 0 || !_pendingSerialsByLineNo.TryGetValue(lineNo, out selections))
                return new List<InvoiceSerialSelection>();

            return selections.Where(x => x != null).ToList();
        }

        // Serial-tracked lines must carry a whole quantity and, when serials are given or
        // required, exactly that many serial numbers; otherwise the save is aborted.
        private void ValidateSerials()
        {
            if (xInvoice.Dt_Details == null)
                return;

            // The inbound or outbound choice follows xInvoice.InvoiceType, not the type lookup.
            bool isInbound = DaqiqInvoiceKinds.IsInbound(SafeConvert.ToInt(xInvoice.InvoiceType));

            foreach (DataRow row in xInvoice.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                int itemId = ToIntOrZero(row[DaqiqInvoicePersistenceService.COL_ITEM_ID]);
                ResolvedInvoiceItemBehavior behavior = _invoiceBehaviorResolver.Resolve(itemId);
                if (behavior == null || !behavior.TracksSerial)
                    continue;

                decimal qty = row.Table.Columns.Contains(DaqiqInvoicePersistenceService.COL_QUANTITY) && row[DaqiqInvoicePersistenceService.COL_QUANTITY] != DBNull.Value
                    ? Math.Abs(Convert.ToDecimal(row[DaqiqInvoicePersistenceService.COL_QUANTITY]))
                    : 0m;

                // The whole-quantity rule applies to every serial-tracked line, even when serials
                // are optional.
                if (qty <= 0m || qty != decimal.Truncate(qty))
                {
                    throw new InvalidOperationException("الصنف «" + behavior.ItemName + "» يتطلب تحديد كمية صحيحة قبل حفظ الفاتورة.");
                }

                List<InvoiceSerialSelection> selections = GetPendingSerials(row);
                bool strictlyRequired = isInbound ? behavior.SerialRequiredOnIn : behavior.SerialRequiredOnOut;
                // Any selection given must match the quantity exactly; two serials for quantity 3
                // fails.
                if (selections.Count > 0 && selections.Count != Convert.ToInt32(qty))
                {
                    throw new InvalidOperationException("الصنف «" + behavior.ItemName + "» يجب أن يضبط عدد أرقامه التسلسلية مع كمية الفاتورة.");
                }
                // When the item requires serials for this direction, an empty selection fails too;
                // an optional item with no serials passes.
                if (strictlyRequired && selections.Count != Convert.ToInt32(qty))
                {
                    throw new InvalidOperationException("يجب تحديد " + Convert.ToInt32(qty).ToString() + " رقم/أرقام تسلسلية تمامًا للصنف «" + behavior.ItemName + "» لتطابق الكمية قبل الحفظ.");
                }
            }
        }
    }
}
