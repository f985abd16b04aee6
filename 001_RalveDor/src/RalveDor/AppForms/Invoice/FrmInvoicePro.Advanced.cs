/*
 * Handles the extra work a saved invoice needs beyond its header and detail rows: serial-number
 * movements, warranty registrations, batch allocations, shift links and fixed-asset cards for
 * capital purchase lines, all done inside the caller's MySQL transaction. SaveInvoiceAndArtifacts
 * drives the save path: it validates, reverses earlier serial effects on an update, saves the
 * invoice and then runs each step in a fixed order. Warnings from these steps are gathered without
 * duplicates into xInvoice.AdvancedWarnings, which GetAdvancedWarningsText joins for display. When
 * an invoice is loaded, RefreshInvoiceLines restores line data and fills the serial cache
 * _pendingSerialsByLineNo. The rest keeps the account, store, cost-center and currency lookups
 * fresh, refreshing them only when their cache groups are dirty.
 */
using DevExpress.XtraEditors;
using RalveDor.AppClasses.Assets;
using RalveDor.AppClasses.Expiry;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Warranty;
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalveDor.BLL;
using RalveDor.DAL;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : XtraForm, IMelroliaGridLayoutOwner
    {
        /// <summary>
        /// Posts one serial movement per non-deleted detail line whose item unit tracks serials and
        /// has pending serials. The kind of movement depends on the invoice type. Sale returns and
        /// purchase returns are tested first, so they take their own paths whatever IsInbound
        /// reports for them. Other inbound types receive serials and every remaining type issues
        /// them.
        /// </summary>
        private void ApplySerialMovements(MySqlTransaction Tr)
        {
            // Without a details table there are no lines, so nothing is posted.
            if (xInvoice.Dt_Details == null) return;

            int invoiceType = SafeConvert.ToInt(xInvoice.InvoiceType);
            bool isInbound = MelroliaInvoiceKinds.IsInbound(invoiceType);

            foreach (DataRow row in xInvoice.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                int itemUnitID = ToIntOrZero(row[ClsFactory.FNItemUnitID]);
                var behavior = _invoiceBehaviorResolver.Resolve(itemUnitID);
                // Lines whose unit cannot be resolved, or whose unit does not track serials, are
                // skipped before any serials are read.
                if (behavior == null || !behavior.TracksSerial) continue;
                var serials = GetPendingSerials(row);
                if (serials.Count == 0) continue;

                // The store comes from the line when that column exists and holds a positive
                // value, then from the header store, and is 0 if neither is set.
                int storeId = row.Table.Columns.Contains(ClsFactory.FNStoreID) ? ToIntOrZero(row[ClsFactory.FNStoreID]) : 0;
                if (storeId <= 0) storeId = xInvoice.StoreID ?? 0;
                int detailId = row.Table.Columns.Contains(ClsFactory.FNDetailID) ? ToIntOrZero(row[ClsFactory.FNDetailID]) : 0;
                int lineNo = row.Table.Columns.Contains(ClsFactory.FNLineNo) ? ToIntOrZero(row[ClsFactory.FNLineNo]) : 0;
                // A missing column or DBNull cost gives 0. Only the receive path below uses this
                // cost.
                decimal unitCost = row.Table.Columns.Contains(ClsFactory.FNCostPrice) && row[ClsFactory.FNCostPrice] != DBNull.Value
                    ? Convert.ToDecimal(row[ClsFactory.FNCostPrice]) : 0m;

                if (invoiceType == InvoiceTypePolicy.SaleReturn)
                {
                    MelroliaSerialService.ReturnSoldSerials(
                        Tr,
                        xInvoice.InvoiceID,
                        detailId,
                        lineNo,
                        itemUnitID,
                        storeId,
                        serials.Select(s => s.SerialID),
                        xInvoice.InvoiceDate ?? DateTime.Today,
                        App.AppSettings2.Default.CurrentUserID,
                        xInvoice.CenterID);
                }
                else if (invoiceType == InvoiceTypePolicy.PurchaseReturn)
                {
                    MelroliaSerialService.ReturnToSupplierSerials(
                        Tr,
                        xInvoice.InvoiceID,
                        detailId,
                        lineNo,
                        itemUnitID,
                        storeId,
                        serials.Select(s => s.SerialID),
                        xInvoice.InvoiceDate ?? DateTime.Today,
                        App.AppSettings2.Default.CurrentUserID,
                        xInvoice.CenterID);
                }
                else if (isInbound)
                {
                    // Receiving passes serial number text rather than serial IDs, and links the
                    // movement to the inbound layer found for this invoice, unit and store, which
                    // may be null.
                    long? layerId = MelroliaSerialService.FindInboundLayerId(Tr, xInvoice.InvoiceID, itemUnitID, storeId);
                    MelroliaSerialService.ReceiveSerials(
                        Tr,
                        xInvoice.InvoiceID,
                        detailId,
                        lineNo,
                        itemUnitID,
                        storeId,
                        serials.Select(s => s.SerialNo),
                        unitCost,
                        layerId,
                        xInvoice.AccID,
                        xInvoice.InvoiceDate ?? DateTime.Today,
                        App.AppSettings2.Default.CurrentUserID,
                        xInvoice.CenterID);
                }
                else
                {
                    // Only the issue path passes the unit's WarrantyMonths; the return paths and
                    // the receive path do not.
                    MelroliaSerialService.IssueSerials(
                        Tr,
                        xInvoice.InvoiceID,
                        detailId,
                        lineNo,
                        itemUnitID,
                        storeId,
                        serials.Select(s => s.SerialID),
                        xInvoice.AccID,
                        xInvoice.InvoiceDate ?? DateTime.Today,
                        behavior.WarrantyMonths,
                        App.AppSettings2.Default.CurrentUserID,
                        xInvoice.CenterID);
                }
            }
        }

        /// <summary>
        /// Builds a warranty context from the header and one line entry per non-deleted detail row,
        /// including rows without serials, and passes them to
        /// WarrantyRegistrationService.SyncForInvoice. IsUpdate travels in the context so the
        /// service can tell a resave from a first save.
        /// </summary>
        private void SyncWarrantyRegistrations(MySqlTransaction Tr, bool IsUpdate)
        {
            if (xInvoice.Dt_Details == null)
                return;

            var ctx = new WarrantyInvoiceContext
            {
                InvoiceID = xInvoice.InvoiceID,
                InvoiceType = SafeConvert.ToInt(xInvoice.InvoiceType),
                InvoiceDate = xInvoice.InvoiceDate ?? DateTime.Today,
                CustomerAccID = xInvoice.AccID ?? 0,
                CustomerName = xInvoice.AccName,
                CustomerPhone = xInvoice.Phone,
                UserID = App.AppSettings2.Default.CurrentUserID,
                IsUpdate = IsUpdate
            };

            var lines = new List<WarrantyInvoiceLine>();
            foreach (DataRow row in xInvoice.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                var line = new WarrantyInvoiceLine
                {
                    InvoiceDetailID = row.Table.Columns.Contains(ClsFactory.FNDetailID) ? ToIntOrZero(row[ClsFactory.FNDetailID]) : 0,
                    LineNo = row.Table.Columns.Contains(ClsFactory.FNLineNo) ? ToIntOrZero(row[ClsFactory.FNLineNo]) : 0,
                    ItemUnitID = ToIntOrZero(row[ClsFactory.FNItemUnitID]),
                    Quantity = row.Table.Columns.Contains(ClsFactory.FNQuantity) ? SafeConvert.ToDecimal(row[ClsFactory.FNQuantity]) : 0m,
                    LineTotalBC = GetLineTotalBaseCurrency(row),
                    PolicyOverrideID = row.Table.Columns.Contains(ClsFactory.FNWarrantyPolicyOverrideID) ? ToIntOrZero(row[ClsFactory.FNWarrantyPolicyOverrideID]) : 0,
                    MonthsOverride = row.Table.Columns.Contains(ClsFactory.FNWarrantyMonthsOverride) ? ToIntOrZero(row[ClsFactory.FNWarrantyMonthsOverride]) : 0,
                    OriginDetailID = row.Table.Columns.Contains(ClsFactory.FNRefSourceDetailID) ? ToIntOrZero(row[ClsFactory.FNRefSourceDetailID]) : 0
                };

                // The serial IDs and numbers come from the same pending cache that
                // ApplySerialMovements reads.
                foreach (var sel in GetPendingSerials(row))
                {
                    line.Serials.Add(new WarrantySerialRef
                    {
                        SerialID = sel.SerialID,
                        SerialNo = sel.SerialNo
                    });
                }

                lines.Add(line);
            }

            var result = WarrantyRegistrationService.SyncForInvoice(Tr, ctx, lines);
            // Blank warnings and ones already in the list are dropped, and nothing is collected
            // when AdvancedWarnings is null.
            foreach (string warning in result.Warnings)
            {
                if (!string.IsNullOrWhiteSpace(warning) && xInvoice.AdvancedWarnings != null && !xInvoice.AdvancedWarnings.Contains(warning))
                    xInvoice.AdvancedWarnings.Add(warning);
            }
        }

        /// <summary>
        /// Prefers the base-currency total before VAT. It falls back to the transaction-currency
        /// total as is, with no exchange-rate conversion, and returns 0 when neither column has a
        /// value.
        /// </summary>
        private static decimal GetLineTotalBaseCurrency(DataRow row)
        {
            if (row.Table.Columns.Contains(ClsFactory.FNDTotalBefVATBC) && row[ClsFactory.FNDTotalBefVATBC] != DBNull.Value)
                return SafeConvert.ToDecimal(row[ClsFactory.FNDTotalBefVATBC]);
            if (row.Table.Columns.Contains(ClsFactory.FNDTotalBefVAT) && row[ClsFactory.FNDTotalBefVAT] != DBNull.Value)
                return SafeConvert.ToDecimal(row[ClsFactory.FNDTotalBefVAT]);
            return 0m;
        }

        /// <summary>
        /// Rebuilds _pendingSerialsByLineNo from the serials stored for the invoice, grouped by
        /// line number, then marks the matching detail rows. The cache is cleared first so serials
        /// from a previously loaded invoice do not remain. Serial rows with a line number of 0 or
        /// less are ignored.
        /// </summary>
        private void ApplySerialsToLines(int invoiceId, DataTable details)
        {
            _pendingSerialsByLineNo.Clear();
            DataTable serials = MelroliaSerialService.GetForInvoice(invoiceId);
            if (serials == null || serials.Rows.Count == 0)
                return;

            foreach (DataRow serialRow in serials.Rows)
            {
                int lineNo = ToIntOrZero(serialRow[ClsFactory.FNLineNo]);
                if (lineNo <= 0)
                    continue;

                if (!_pendingSerialsByLineNo.TryGetValue(lineNo, out var selections))
                    _pendingSerialsByLineNo[lineNo] = selections = new List<InvoiceSerialSelection>();

                selections.Add(new InvoiceSerialSelection
                {
                    SerialID = Convert.ToInt64(serialRow[ClsFactory.FNSerialID]),
                    SerialNo = Convert.ToString(serialRow[ClsFactory.FNSerialCode]),
                    UnitCost = serialRow[ClsFactory.FNUnitCost] == DBNull.Value ? 0m : Convert.ToDecimal(serialRow[ClsFactory.FNUnitCost]),
                    LayerID = serialRow.Table.Columns.Contains(ClsFactory.FNLayerID) && serialRow[ClsFactory.FNLayerID] != DBNull.Value
                        ? Convert.ToInt64(serialRow[ClsFactory.FNLayerID])
                        : (long?)null
                });
            }

            // The cache is filled even when details is null, so later saves can still use it.
            if (details == null)
                return;

            foreach (DataRow line in details.Rows)
            {
                int lineNo = line.Table.Columns.Contains(ClsFactory.FNLineNo) ? ToIntOrZero(line[ClsFactory.FNLineNo]) : 0;
                if (lineNo > 0 && _pendingSerialsByLineNo.TryGetValue(lineNo, out var selections))
                {
                    line[ClsFactory.FNHasSerials] = true;
                    line[ClsFactory.FNSerialSummary] = selections.Count.ToString() + ClsFactory.IstrSerialCountSuffix;
                    line[ClsFactory.FNSerialLayerIDs] = string.Join(
                        ClsFactory.IstrSerialSeparator,
                        selections.Where(s => s.LayerID.GetValueOrDefault() > 0).Select(s => s.LayerID.Value.ToString()));
                }
            }
        }

        /// <summary>
        /// Runs the whole advanced save inside Tr and returns false only when the core invoice save
        /// fails. Exceptions from any step propagate to the caller.
        /// </summary>
        private bool SaveInvoiceAndArtifacts(MySqlTransaction Tr, bool IsUpdate)
        {
            // Both validations run before anything is written, so a rejected selection leaves the
            // database untouched.
            ValidateBatchSelection();
            ValidateSerials();

            // On an update, earlier serial effects are reversed before resaving so that
            // ApplySerialMovements can post them again without counting them twice.
            if (IsUpdate && xInvoice.InvoiceID > 0)
            {
                MelroliaSerialService.ReverseInvoiceEffects(
                    Tr,
                    xInvoice.InvoiceID,
                    App.AppSettings2.Default.CurrentUserID,
                    xInvoice.CenterID);
            }

            xInvoice.SaleMode = (int)(_orderContext?.SaleMode ?? InvoiceSaleMode.Normal);
            if (!xInvoice.SaveInvoiceInTransaction(Tr, IsUpdate))
                return false;

            // An idempotent replay means the invoice was already stored, so the artifact steps are
            // skipped and the call reports success.
            if (xInvoice.WasIdempotentReplay)
                return true;

            if (xInvoice.Dt_Details == null)
                return true;

            // Inbound batch IDs are read before DeleteBatchArtifacts removes the records they come
            // from; afterwards they could not be found for the non-negative check below.
            List<int> inboundBatchesToRecalc = IsUpdate
                ? _invoiceAdvancedPersistence.GetInboundBatchIdsForInvoice(xInvoice.InvoiceID, xInvoice.InvoiceRef, Tr)
                : null;
            _invoiceAdvancedPersistence.DeleteBatchArtifacts(xInvoice.InvoiceID, xInvoice.InvoiceRef, Tr);
            _invoiceAdvancedPersistence.SaveHeaderExtras(xInvoice.InvoiceID, xInvoice.InvoiceDate, _orderContext, Tr);
            // Linking the invoice to a shift is best effort: any failure is logged as a warning
            // and the save continues.
            try
            {
                List<InvoicePaymentSplit> persistedSplits = InvoicePaymentSplitPostingContext.GetForInvoice(xInvoice.InvoiceID, xInvoice.InvoiceRef);
                // The first persisted split with a positive ShiftID supplies the shift; with no
                // splits, or none with a shift, the value is 0 and no update runs.
                long primaryShiftId = persistedSplits?.FirstOrDefault(s => s.ShiftID > 0)?.ShiftID ?? 0;
                if (primaryShiftId > 0)
                {
                    using (var cmd = Tr.Connection.CreateCommand())
                    {
                        cmd.Transaction = Tr;
                        cmd.CommandText = MelroliaSalesSyncSql.UpdateInvoiceShiftLink;
                        cmd.Parameters.Add(new MySqlParameter(ClsFactory.FNShiftID, MySqlDbType.Int64) { Value = primaryShiftId });
                        cmd.Parameters.Add(new MySqlParameter(ClsFactory.FNInvoiceID, MySqlDbType.Int32) { Value = xInvoice.InvoiceID });
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Database,
                    MelroliaSalesSyncSql.SyncShiftInvoiceLinksAfterSave,
                    ClsFactory.FNConnectionCLS,
                    null,
                    MelroliaSalesSyncSql.SyncShiftInvoiceLinksAfterSave,
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Warning);
            }

            // Only non-deleted rows are allocated, and GetPendingAllocations is passed as a
            // callback that supplies each row's pending allocations.
            _invoiceAdvancedPersistence.SaveBatchAllocations(
                xInvoice.InvoiceID,
                xInvoice.InvoiceRef,
                SafeConvert.ToInt(xInvoice.InvoiceType),
                xInvoice.InvoiceDate,
                App.AppSettings2.Default.CurrentUserID,
                xInvoice.CenterID,
                xInvoice.Dt_Details.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted),
                GetPendingAllocations,
                Tr);

            if (inboundBatchesToRecalc != null && inboundBatchesToRecalc.Count > 0)
            {
                // Runs only on updates that had inbound batches, after the new allocations are
                // saved.
                _invoiceAdvancedPersistence.EnsureBatchesNonNegativeInTransaction(inboundBatchesToRecalc, Tr);
            }

            // Serials, warranties and asset cards follow the batch work in this order; warranty
            // sync reads the same pending serials that were just posted.
            ApplySerialMovements(Tr);
            SyncWarrantyRegistrations(Tr, IsUpdate);
            CreatePurchaseAssetCards(Tr);
            // Batch warnings are merged with the same de-duplication as warranty warnings.
            foreach (string warning in _invoiceAdvancedPersistence.BatchWarnings)
            {
                if (!string.IsNullOrWhiteSpace(warning) && xInvoice.AdvancedWarnings != null && !xInvoice.AdvancedWarnings.Contains(warning))
                    xInvoice.AdvancedWarnings.Add(warning);
            }
            return true;
        }

        /// <summary>
        /// For purchase invoices, creates one asset card for each non-deleted line that carries a
        /// positive asset class ID. A failed card throws a user-facing InvalidOperationException,
        /// which ends the save inside the transaction.
        /// </summary>
        private void CreatePurchaseAssetCards(MySqlTransaction Tr)
        {
            if (xInvoice == null || xInvoice.Dt_Details == null || Tr == null)
                return;

            if (!MelroliaInvoiceKinds.IsPurchase(xInvoice.InvoiceType))
                return;

            var assetService = new PurchaseInvoiceAssetService();
            foreach (System.Data.DataRow row in xInvoice.Dt_Details.Rows)
            {
                if (row.RowState == System.Data.DataRowState.Deleted)
                    continue;

                int assetClassId = 0;
                // FNClassID is preferred. FNClassIDShort is read only when the first column is
                // absent or DBNull. Text that does not parse leaves 0, and such a line is skipped.
                if (row.Table.Columns.Contains(ClsFactory.FNClassID) && row[ClsFactory.FNClassID] != DBNull.Value)
                    int.TryParse(Convert.ToString(row[ClsFactory.FNClassID]), out assetClassId);
                else if (row.Table.Columns.Contains(ClsFactory.FNClassIDShort) && row[ClsFactory.FNClassIDShort] != DBNull.Value)
                    int.TryParse(Convert.ToString(row[ClsFactory.FNClassIDShort]), out assetClassId);
                if (assetClassId <= 0)
                    continue;

                decimal lineBaseCost = 0m;
                // An exchange rate of 0 or less is treated as 1.
                decimal exRate = xInvoice.ExchangeRate > 0 ? xInvoice.ExchangeRate : 1m;
                if (row.Table.Columns.Contains(ClsFactory.FNDTotalBefVATBC) && row[ClsFactory.FNDTotalBefVATBC] != DBNull.Value)
                    lineBaseCost = SafeConvert.ToDecimal(row[ClsFactory.FNDTotalBefVATBC]);
                // Example: when the base-currency total is missing or 0, a line total of 100 at a
                // rate of 3.75 gives 375. The result is rounded to three decimals, with midpoints
                // rounded away from zero, so 12.3455 gives 12.346.
                if (lineBaseCost <= 0m && row.Table.Columns.Contains(ClsFactory.FNDTotalBefVAT) && row[ClsFactory.FNDTotalBefVAT] != DBNull.Value)
                    lineBaseCost = Math.Round(SafeConvert.ToDecimal(row[ClsFactory.FNDTotalBefVAT]) * exRate, 3, MidpointRounding.AwayFromZero);

                string assetName = string.Empty;
                if (row.Table.Columns.Contains(ClsFactory.FNArabicName) && row[ClsFactory.FNArabicName] != DBNull.Value)
                    assetName = Convert.ToString(row[ClsFactory.FNArabicName]);
                else if (row.Table.Columns.Contains(ClsFactory.FNDesc) && row[ClsFactory.FNDesc] != DBNull.Value)
                    assetName = Convert.ToString(row[ClsFactory.FNDesc]);

                string serialNo = string.Empty;
                if (row.Table.Columns.Contains(ClsFactory.FNSerialNo) && row[ClsFactory.FNSerialNo] != DBNull.Value)
                    serialNo = Convert.ToString(row[ClsFactory.FNSerialNo]);

                int? regHeadId = null;
                // The registration header is looked up for each asset line when InvoiceRef is
                // positive. A failed lookup is logged at Info level and leaves RegHeadID null, so
                // card creation still goes ahead.
                if (xInvoice.InvoiceRef > 0)
                {
                    try
                    {
                        using (var cmd = new MySqlCommand(@"SELECT RegHeadID FROM PurchaseInvHead WHERE ID = @header LIMIT 1", Tr.Connection, Tr))
                        {
                            cmd.Parameters.AddWithValue("@header", xInvoice.InvoiceRef);
                            object val = cmd.ExecuteScalar();
                            if (val != null && val != DBNull.Value)
                                regHeadId = Convert.ToInt32(val);
                        }
                    }
                    catch (Exception ex)
                    {
                        MelroliaErrorHandling.LogNonCritical(
                            ex,
                            "FrmInvoicePro.SaveInvoiceAssetRows.ReadRegHeadID",
                            MelroliaErrorCategory.Accounting,
                            ClsFactory.FNConnectionCLS,
                            null,
                            MelroliaErrorSeverity.Info);
                    }
                }

                var lineReq = new PurchaseInvoiceAssetService.InvoiceAssetLineRequest
                {
                    InvoiceID = xInvoice.InvoiceID,
                    RegHeadID = regHeadId,
                    SupplierAccountID = xInvoice.AccID ?? 0,
                    CostCenterID = (xInvoice.CenterID ?? 0) > 0 ? xInvoice.CenterID : null,
                    InvoiceDate = xInvoice.InvoiceDate ?? DateTime.Today,
                    AssetClassID = assetClassId,
                    AssetName = assetName,
                    LineCost = lineBaseCost,
                    SerialNo = serialNo,
                    Notes = "فاتورة مشتريات رقم " + (xInvoice.InvoiceCode ?? xInvoice.InvoiceID.ToString())
                };

                var result = assetService.CreateCardFromInvoiceLine(lineReq, App.AppSettings2.Default.CurrentUserID, Tr.Connection, Tr);
                if (!result.Success)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                        string.IsNullOrWhiteSpace(result.Message)
                            ? "تعذر إنشاء بطاقة الأصل للبند الرأسمالي — تحقق من الأرصدة والحسابات."
                            : result.Message));
            }
        }

        /// <summary>
        /// Prepares a loaded invoice for editing. dt supplies the header row, with order context
        /// and invoice ID, and details supplies the lines. The line schema is ensured before the
        /// restore steps write into details. Restoring runs only for a positive invoice ID with
        /// details present. Batch visibility is refreshed in every case.
        /// </summary>
        private void RefreshInvoiceLines(DataTable dt, DataTable details)
        {
            EnsureAdvancedInvoiceReady();
            if (details != null)
                _invoiceAdvancedPersistence.EnsureAdvancedLineSchema(details);
            int invoiceId = 0;
            if (dt != null && dt.Rows.Count > 0)
            {
                LoadOrderContext(dt.Rows[0]);
                invoiceId = ToIntOrZero(dt.Rows[0][ClsFactory.FNInvoiceID]);
            }

            if (invoiceId > 0 && details != null)
            {
                _invoiceAdvancedPersistence.RestoreLineArtifacts(invoiceId, details);
                // Saved allocations load before serials, and ApplySerialsToLines replaces the
                // serial cache for this invoice.
                LoadSavedAllocations(invoiceId, details);
                ApplySerialsToLines(invoiceId, details);
            }

            RefreshBatchVisibility();
        }

        /// <summary>
        /// Returns the distinct warnings, one per line, or an empty string when there are none or
        /// the list is null.
        /// </summary>
        public string GetAdvancedWarningsText()
        {
            if (xInvoice?.AdvancedWarnings == null || xInvoice.AdvancedWarnings.Count == 0)
                return string.Empty;
            return string.Join(
                Environment.NewLine,
                xInvoice.AdvancedWarnings.Distinct());
        }

        /// <summary>
        /// Null and DBNull give 0. Other values go through Convert.ToInt32, which throws on
        /// non-numeric text.
        /// </summary>
        private static int ToIntOrZero(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Reads a database flag stored as a bool, an integer type or text. Example: "True" gives
        /// true, "1" fails bool parsing but parses as 1 and gives true, and "abc" gives false.
        /// </summary>
        private static bool ToBoolFlag(object value)
        {
            if (value == null || value == DBNull.Value) return false;
            if (value is bool b) return b;
            if (value is byte by) return by != 0;
            if (value is short s) return s != 0;
            if (value is int i) return i != 0;
            if (value is long l) return l != 0L;
            var raw = Convert.ToString(value);
            if (bool.TryParse(raw, out var parsed)) return parsed;
            return int.TryParse(raw, out int n) && n != 0;
        }

        /// <summary>
        /// dirtyGate is true when forced or when any of the seven cache groups is dirty, and every
        /// getter receives it. Currencies are fetched only when the currency feature is available,
        /// otherwise _dtCurrencies keeps its value.
        /// </summary>
        private void RefreshLookups(bool forceReload = false, string logOperation = null)
        {
            using (MelroliaPerformanceScope.Begin(logOperation ?? ClsFactory.IstrRefreshLkp, 700))
            {
                bool dirtyGate = forceReload
                    || MelroliaLookupCacheService.HasDirtyGroups(
                        MelroliaCacheGroups.AccountOptions,
                        MelroliaCacheGroups.StoreOptions,
                        MelroliaCacheGroups.CostCenterOptions,
                        MelroliaCacheGroups.ItemTaxRelated,
                        MelroliaCacheGroups.UnitOfMeasureOptions,
                        MelroliaCacheGroups.PriceTierOptions,
                        MelroliaCacheGroups.PriceListMaster);

                xAccount.Dt_Get_LkpAcc = InvoiceLookupRefreshService.GetAccounts(dirtyGate);
                xStores.Dt_Get_Lkp = InvoiceLookupRefreshService.GetStores(dirtyGate);
                xCostCenter.Dt_Get_Lkp = InvoiceLookupRefreshService.GetCostCenters(dirtyGate);
                if (_currencyUi != null && _currencyUi.IsCurrencyFeatureAvailable())
                    _dtCurrencies = InvoiceLookupRefreshService.GetCurrencies(dirtyGate);
            }
        }

        /// <summary>
        /// Refreshes lookups, binds them and hooks the popup events. Any exception is logged and
        /// not rethrown, so a failed refresh leaves the editors with their earlier data.
        /// </summary>
        private void LoadLookupsSafely()
        {
            try
            {
                RefreshLookups(false, ClsFactory.IstrRefreshLkp);

                RefreshHeaderLookups();
                if (_currencyUi != null && _currencyUi.IsCurrencyFeatureAvailable())
                {
                    _currencyUi.BindCurrencyLookup(LkpCurrency, viewCurrency, _dtCurrencies);
                }
                AttachLookupPopupEvents();
            }
            catch (Exception ex)
            {
                MelroliaPerformanceScope.LogException(ClsFactory.IstrRefreshLkpBindCache, ex);
            }
        }

        /// <summary>
        /// The flag is set before the handlers are attached, so the hooks are tried only once even
        /// if attaching throws. Removing each handler before adding it keeps any editor from
        /// holding two copies.
        /// </summary>
        private void AttachLookupPopupEvents()
        {
            if (_invoiceProLookupRefreshEventsAttached)
                return;
            _invoiceProLookupRefreshEventsAttached = true;
            try
            {
                if (accountLookup != null && accountLookup.Properties != null)
                {
                    accountLookup.Properties.QueryPopUp -= OnLookupQueryPopUp;
                    accountLookup.Properties.QueryPopUp += OnLookupQueryPopUp;
                }
                if (LkpStore != null && LkpStore.Properties != null)
                {
                    LkpStore.Properties.QueryPopUp -= OnLookupQueryPopUp;
                    LkpStore.Properties.QueryPopUp += OnLookupQueryPopUp;
                }
                if (LkpCostCenter != null && LkpCostCenter.Properties != null)
                {
                    LkpCostCenter.Properties.QueryPopUp -= OnLookupQueryPopUp;
                    LkpCostCenter.Properties.QueryPopUp += OnLookupQueryPopUp;
                }
            }
            catch (Exception ex)
            {
                MelroliaPerformanceScope.LogException("FrmInvoicePro.EnsureInvoiceLookupRefreshHooks", ex);
            }
        }

        /// <summary>
        /// Reloads all lookups when a popup opens, but only if one of these five groups is dirty.
        /// Store and unit-of-measure changes alone do not trigger a reload here.
        /// </summary>
        private void OnLookupQueryPopUp(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!MelroliaLookupCacheService.HasDirtyGroups(
                    MelroliaCacheGroups.AccountOptions,
                    MelroliaCacheGroups.CostCenterOptions,
                    MelroliaCacheGroups.ItemTaxRelated,
                    MelroliaCacheGroups.PriceListMaster,
                    MelroliaCacheGroups.PriceTierOptions))
            {
                return;
            }

            LoadLookupsSafely();
        }

        /// <summary>
        /// Errors while applying the performance profile are logged and ignored, so the form still
        /// opens.
        /// </summary>
        private void ApplyGridPerformance()
        {
            try
            {
                MelroliaUiPerformanceHelper.ApplyFormPerformanceProfile(this, true);
                if (gridView != null)
                {
                    MelroliaUiPerformanceHelper.ApplyFastGridDefaults(gridView);
                }
            }
            catch (Exception ex)
            {
                MelroliaPerformanceScope.LogException("FrmInvoicePro.ApplyInvoiceFormPerformanceProfile", ex);
            }
        }

        /// <summary>
        /// Preloads lookup caches on a background task, with no more than one run at a time across
        /// all instances through the static flag. The flag is set by CompareExchange and reset when
        /// no database is applied or when the task ends, even if a load throws.
        /// </summary>
        private static void WarmUpOpenPath()
        {
            if (Interlocked.CompareExchange(ref _openPathWarmupRunning, 1, 0) != 0)
                return;

            if (!DatabaseAccess.IsDatabaseApplied)
            {
                Interlocked.Exchange(ref _openPathWarmupRunning, 0);
                return;
            }
            // The task is not awaited, so callers go on while the caches load.
            Task.Run(() =>
            {
                try
                {
                    _ = MelroliaLookupCacheService.GetInvoiceAccounts();
                    _ = MelroliaLookupCacheService.GetStores();
                    _ = MelroliaLookupCacheService.GetCostCenters();
                    _ = MelroliaLookupCacheService.GetCurrencies();
                    _ = MelroliaLookupCacheService.GetItemLookup();
                }
                finally
                {
                    Interlocked.Exchange(ref _openPathWarmupRunning, 0);
                }
            });
        }

        /// <summary>
        /// Recomputed on each read through ResolveCachedAccount, which receives the setting key,
        /// the legacy ID and the backing field by reference.
        /// </summary>
        private int CashCustomerAccountId => ResolveCachedAccount(
            ref _resolvedCashCustomerAccountId,
            ClsFactory.SettingCashCustomerAccountID,
            LegacyCashCustomerAccountId,
            null,
            "FrmInvoicePro.ResolveCashCustomerAccountId");

        private int CashSupplierAccountId => ResolveCachedAccount(
            ref _resolvedCashSupplierAccountId,
            ClsFactory.SettingCashSupplierAccountID,
            LegacyCashSupplierAccountId,
            null,
            "FrmInvoicePro.ResolveCashSupplierAccountId");

        /// <summary>
        /// True only for opening goods and stock issue invoices.
        /// </summary>
        private static bool IsAdjustmentInvoiceType(int invoiceType)
        {
            return invoiceType == InvoiceTypePolicy.OpeningGoods || invoiceType == InvoiceTypePolicy.StockIssue;
        }
    }
}
