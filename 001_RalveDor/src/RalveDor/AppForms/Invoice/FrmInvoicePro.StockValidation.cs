/*
 * Turns invoice grid rows into per-unit, per-store stock lines and checks a draft invoice against
 * available stock. It also runs the delete flow and holds small context classes for saving inside
 * a transaction, checking columns, prefilling opening cash and confirming a party change.
 * ValidateStock walks a copy of the lines table and calls EnumerateLines for each row, which
 * expands bundles and recipes into component lines. It then sums quantities per (item unit, store)
 * and compares them with loaded availability, net of the originally saved quantities. A shortage
 * can still pass if the whole item, counted in base units across its equivalent units, has enough
 * stock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using ItemEditor;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro
    {
        /// <summary>
        /// يستخرج الأسطر المنطقية من صف الفاتورة (صنف مباشر، أو بندل، أو وصفة).
        /// </summary>
        private IEnumerable<InvoiceLine> EnumerateLines(DataRow row, int defaultStoreId)
        {
            // Deleted or null rows produce no lines; reading fields of a deleted DataRow throws,
            // so this check must come before any column access.
            if (row == null || row.RowState == DataRowState.Deleted)
                yield break;

            // The row's own store wins; the default store is used only when the row has none, and
            // with no positive store at all the row yields nothing.
            int storeId = row.Table.Columns.Contains(ColStoreID) ? SafeConvert.ToInt(row[ColStoreID]) : 0;
            if (storeId <= 0) storeId = defaultStoreId;
            if (storeId <= 0)
                yield break;

            // Rows with a zero or negative quantity yield no stock lines.
            decimal qty = row.Table.Columns.Contains(UiStrings.QuantityField()) ? SafeConvert.ToDecimal(row[UiStrings.QuantityField()]) : 0m;
            if (qty <= 0)
                yield break;

            int itemUnitId = row.Table.Columns.Contains(UiStrings.UnitIdField()) ? SafeConvert.ToInt(row[UiStrings.UnitIdField()]) : 0;
            if (itemUnitId <= 0)
                yield break;

            // With no resolver, a new behavior object with only ItemUnitID set stands in, so the
            // flags read below come from that object's defaults.
            var beh = _invoiceBehaviorResolver?.Resolve(itemUnitId) ?? new ResolvedInvoiceItemBehavior { ItemUnitID = itemUnitId };
            int compositionType = row.Table.Columns.Contains(ColCompositionType) ? SafeConvert.ToInt(row[ColCompositionType]) : 0;
            bool bundlePack = row.Table.Columns.Contains(ColIsBundlePack) && SafeConvert.ToBoolean(row[ColIsBundlePack]);
            bool recipePack = row.Table.Columns.Contains(ColIsRecipePack) && SafeConvert.ToBoolean(row[ColIsRecipePack]);
            // An expiry column on the row overrides the resolved behavior; without it the behavior
            // decides.
            bool trackExpiry = row.Table.Columns.Contains(ColTracksExpiry)
                ? SafeConvert.ToBoolean(row[ColTracksExpiry]) : beh.TracksExpiry;
            // A batch counts only when the batch text is non-blank.
            bool hasBatch = row.Table.Columns.Contains(ColBatchNumber)
                && !string.IsNullOrWhiteSpace(Convert.ToString(row[ColBatchNumber]));
            object typeIdEdObj = LkpType.EditValue;
            int typeIdEd = typeIdEdObj != null ? SafeConvert.ToInt(typeIdEdObj) : 0;
            // A stored line kind on the row wins; otherwise the kind is resolved from the behavior
            // using the invoice type currently selected in LkpType.
            InvoiceLineKind kind = row.Table.Columns.Contains(ColLineKind)
                ? (InvoiceLineKind)SafeConvert.ToInt(row[ColLineKind])
                : beh.ResolveLineKind(typeIdEd);
            // Service, consumable-purchase and operational-only lines, or units whose behavior is
            // a service or consumable purchase, are left out of the stock check entirely.
            if (kind is InvoiceLineKind.Service or InvoiceLineKind.ConsumablePurchase or InvoiceLineKind.OperationalOnly ||
                beh.IsService || beh.IsConsumablePurchase)
                yield break;
            bool serviceWithBundleNoRecipeExplosion = beh.IsService && beh.HasBundle && !beh.HasRecipe;

            // Composition type 1 is treated as a bundle and 2 as a recipe, matching the inference
            // a few lines below.
            bool isPackAlloc =
                kind is InvoiceLineKind.Bundle or InvoiceLineKind.Recipe ||
                bundlePack || recipePack ||
                compositionType is 1 or 2;

            if (isPackAlloc || bundlePack || recipePack || beh.HasRecipe || serviceWithBundleNoRecipeExplosion)
            {
                // When the row does not carry a composition type, bundle signals give 1 and recipe
                // signals give 2; if neither applies the value stays at or below zero.
                if (compositionType <= 0)
                {
                    if (kind == InvoiceLineKind.Bundle || bundlePack || serviceWithBundleNoRecipeExplosion)
                        compositionType = 1;
                    else if (kind == InvoiceLineKind.Recipe || recipePack || beh.HasRecipe)
                        compositionType = 2;
                }

                // The row's invoice item id, or 0 when absent or DBNull, is passed to the
                // composition loader along with the unit and type.
                int childHeaderIdForComposition = row.Table != null
                    && row.Table.Columns.Contains(ColInvoiceItemID)
                    && row[ColInvoiceItemID] != null && row[ColInvoiceItemID] != DBNull.Value
                    ? ToIntOrZero(row[ColInvoiceItemID])
                    : 0;

                List<ResolvedCompositionLine> lines =
                    _invoiceBehaviorResolver?.LoadCompositionLines(itemUnitId, compositionType, childHeaderIdForComposition)
                    ?? new List<ResolvedCompositionLine>();
                // The batch size comes from the first composition line when it is positive, else
                // 1; with no lines it is loaded separately, falling back to 1.
                decimal outputQty = lines.Count > 0
                    ? (lines[0].OutputQty > 0 ? lines[0].OutputQty : 1m)
                    : _invoiceBehaviorResolver?.LoadCompositionOutputQty(itemUnitId, compositionType) ?? 1m;

                if (compositionType == 1)
                {
                    // A bundle also yields a line for the pack unit itself, counted in packs:
                    // selling 6 with an output of 3 gives a pack quantity of 2.
                    decimal packQty = outputQty > 0 ? qty / outputQty : qty;
                    if (packQty > 0)
                    {
                        // Pack lines never carry a batch, and may be covered by equivalent units
                        // unless the unit tracks expiry.
                        yield return new InvoiceLine
                        {
                            ItemUnitID = itemUnitId,
                            StoreID = storeId,
                            Quantity = packQty,
                            DisplayName = GetRowCode(row),
                            TracksExpiry = beh.TracksExpiry,
                            HasBatch = false,
                            AllowEquivalentUnits = !beh.TracksExpiry
                        };
                    }
                }

                // Once composition lines exist, only components are emitted and the parent row
                // itself is not; with no lines, control falls through to the plain line below.
                if (lines.Count > 0)
                {
                    foreach (var l in lines)
                    {
                        // Components with no unit, or a zero or negative per-batch quantity, are
                        // skipped.
                        if (l == null || l.ComponentItemUnitID <= 0 || l.Qty <= 0m) continue;
                        decimal oq = l.OutputQty > 0 ? l.OutputQty : 1m;
                        // Component quantity scales by the row quantity per batch: row qty 4,
                        // component qty 0.5, output 2 gives 4 × 0.5 / 2 = 1.
                        decimal compPosted = qty * l.Qty / oq;
                        if (compPosted <= 0m) continue;
                        // Each component resolves its own behavior so its expiry tracking, not the
                        // parent's, decides whether equivalent units may cover it.
                        var behC = _invoiceBehaviorResolver?.Resolve(l.ComponentItemUnitID) ?? new ResolvedInvoiceItemBehavior { ItemUnitID = l.ComponentItemUnitID };
                        yield return new InvoiceLine
                        {
                            ItemUnitID = l.ComponentItemUnitID,
                            StoreID = storeId,
                            Quantity = compPosted,
                            DisplayName = !string.IsNullOrWhiteSpace(l.ComponentDisplay) ? l.ComponentDisplay : GetRowCode(row),
                            TracksExpiry = behC.TracksExpiry,
                            HasBatch = false,
                            AllowEquivalentUnits = !behC.TracksExpiry
                        };
                    }
                    yield break;
                }
            }

            {
                // A plain line may use equivalent units only when it tracks neither expiry nor a
                // batch.
                string disp = GetRowCode(row);
                yield return new InvoiceLine
                {
                    ItemUnitID = itemUnitId,
                    StoreID = storeId,
                    Quantity = qty,
                    DisplayName = disp,
                    TracksExpiry = trackExpiry,
                    HasBatch = hasBatch,
                    AllowEquivalentUnits = !trackExpiry && !hasBatch
                };
            }
        }

        /// <summary>
        /// Exceptions escaping an async void method are raised on the UI synchronization context,
        /// so opening the attachment is wrapped here and failures are reported instead.
        /// </summary>
        private async void InitializeAttachmentsSafe()
        {
            try
            {
                await OpenInvoiceAttachmentAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "FrmInvoicePro.bL", "فتح الفاتورة الموحدة", null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        // The bottom bar's delete button.
        private async void OnDeleteClick(object sender, EventArgs e)
        {
            await DeleteInvoiceAsync();
        }

        /// <summary>
        /// The guards run in order: closed fiscal year, delete permission, a loaded saved invoice,
        /// then user confirmation, and each exits before any deletion work starts.
        /// </summary>
        private async Task DeleteInvoiceAsync()
        {
            var context = new DeleteInvoiceContext();
            context.Form = this;
            try
            {
                if (_isFiscalYearClosed)
                {
                    ShowWarningMessage(MessageTexts.FiscalYearClosedMessage());
                    return;
                }
                // Comparing with true makes a missing permission record count as no permission.
                if (_permissionRecord?.CanDelete != true)
                {
                    ShowWarningMessage(UiStrings.NoPermissionMessage());
                    return;
                }
                if (!_isEditMode || _currentInvoiceId <= 0)
                {
                    ShowWarningMessage(MessageTexts.NoInvoiceToDeleteMessage());
                    return;
                }
                if (!ShowConfirmDialog(MessageTexts.ConfirmDeleteMessage(), UiStrings.ConfirmDeleteTitle()))
                    return;

                // Id and reference are copied into the context before DeleteInvoiceRecord runs on
                // a thread-pool thread through Task.Run.
                context.invId = _currentInvoiceId;
                context.invRef = xInvoice?.InvoiceRef ?? 0L;
                UseWaitCursor = true;
                await Task.Run(new Action(context.DeleteInvoiceRecord));

                // These steps run after the await, back on the UI context, and only when the
                // delete did not throw: log, notify, clear drafts, reset the form, refresh the
                // button.
                LogInvoiceAction(UiStrings.DeleteActionName(), string.Format(MessageTexts.InvoiceDeletedLogFormat(), context.invId, context.invRef));
                ShowPlainMessage(MessageTexts.InvoiceDeletedMessage());
                DeleteAllDrafts();
                ResetInvoiceForNew();
                UpdateDeleteButtonState();
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException is shown as a friendly warning without logging; any
                // other exception is logged and a generic failure message shown.
                ShowWarningMessage(MelroliaErrorHandling.ToUserFriendlyMessage(ex, MessageTexts.DeleteFailedFallback(), MelroliaErrorCategory.Business));
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, MessageTexts.DeleteOperationName(), UiStrings.ModuleName(), null, MessageTexts.DeleteErrorContext(), null, null, null, MelroliaErrorSeverity.Error);
                ShowInfoMessage(MessageTexts.DeleteFailedMessage());
            }
            finally
            {
                // The wait cursor is cleared on every path, including the early returns taken
                // before it was set.
                UseWaitCursor = false;
            }
        }

        private sealed partial class InvoiceDraftState
        {
            /// <summary>
            /// Returns success with an empty text, or failure with a message describing the first
            /// shortage found.
            /// </summary>
            internal (bool, string) ValidateStock()
            {
                var lines = new List<InvoiceLine>();
                foreach (DataRow row in linesCopy.Rows)
                {
                    if (row.RowState != DataRowState.Deleted)
                        lines.AddRange(Form.EnumerateLines(row, defaultStoreId));
                }
                // With nothing to check the invoice passes.
                if (lines.Count == 0)
                    return (true, UiStrings.EmptyValueText());

                // Snapshot keys are added so availability is also loaded for units and stores that
                // held quantities when the invoice was loaded.
                List<(int, int)> pairs = lines.Select(x => (x.ItemUnitID, x.StoreID))
                    .Concat(originalQtySnapshot.Keys.Select(key => (key.Item1, key.Item2)))
                    .Distinct()
                    .ToList();
                Dictionary<(int, int), decimal> available = Form.LoadAmountsByPair(pairs);

                // Conversions are needed for both current and original units so both sides can be
                // expressed in the item's base unit.
                var itemUnitIds = new HashSet<int>(lines.Select(x => x.ItemUnitID)
                    .Concat(originalQtySnapshot.Keys.Select(key => key.Item1))
                    .Where(id => id > 0));
                Dictionary<int, ItemUnitConversion> conversions = Form.LoadUnitConversions(itemUnitIds);

                // requested sums quantities per (item unit, store); requestedByItem and
                // originalByItem sum base-unit quantities per (item, store).
                var requested = new Dictionary<(int, int), decimal>();
                var requestedByItem = new Dictionary<(int, int), decimal>();
                var originalByItem = new Dictionary<(int, int), decimal>();
                var itemIds = new HashSet<int>();
                var storeIds = new HashSet<int>();

                foreach (InvoiceLine line in lines)
                {
                    if (line.ItemUnitID <= 0 || line.StoreID <= 0 || line.Quantity <= 0m)
                        continue;

                    var key = (line.ItemUnitID, line.StoreID);
                    requested[key] = requested.TryGetValue(key, out decimal prevQty) ? prevQty + line.Quantity : line.Quantity;

                    // Only lines that allow equivalent units add to the base totals; 2 boxes with
                    // a unit factor of 12 add 24 base units.
                    if (line.AllowEquivalentUnits && conversions.TryGetValue(line.ItemUnitID, out ItemUnitConversion conv) && conv.ItemID > 0)
                    {
                        var itemKey = (conv.ItemID, line.StoreID);
                        decimal baseQty = line.Quantity * conv.UnitFactory;
                        requestedByItem[itemKey] = requestedByItem.TryGetValue(itemKey, out decimal prevBase) ? prevBase + baseQty : baseQty;
                        itemIds.Add(conv.ItemID);
                        storeIds.Add(line.StoreID);
                    }
                }

                // Original quantities are converted for every snapshot entry with a known item,
                // whatever the line's expiry or batch flags.
                foreach (KeyValuePair<(int, int), decimal> entry in originalQtySnapshot)
                {
                    if (conversions.TryGetValue(entry.Key.Item1, out ItemUnitConversion origConv) && origConv.ItemID > 0)
                    {
                        var itemKey = (origConv.ItemID, entry.Key.Item2);
                        decimal baseQty = entry.Value * origConv.UnitFactory;
                        originalByItem[itemKey] = originalByItem.TryGetValue(itemKey, out decimal prevOrig) ? prevOrig + baseQty : baseQty;
                        itemIds.Add(origConv.ItemID);
                        storeIds.Add(entry.Key.Item2);
                    }
                }

                Dictionary<(int, int), decimal> itemStock = Form.LoadStockQuantities(itemIds, storeIds);

                foreach (KeyValuePair<(int, int), decimal> entry in requested)
                {
                    int itemUnitId = entry.Key.Item1;
                    int storeId = entry.Key.Item2;
                    decimal qty = entry.Value;

                    // On update only the increase over the saved quantity must be covered: saved
                    // 5, now 8 gives a need of 3, while now 4 needs nothing and is skipped.
                    decimal original = isUpdate && originalQtySnapshot.TryGetValue((itemUnitId, storeId), out decimal snapQty) ? snapQty : 0m;
                    decimal needed = qty - original;
                    if (needed <= 0m)
                        continue;

                    decimal stock = available.TryGetValue((itemUnitId, storeId), out decimal availQty) ? availQty : 0m;
                    // The 0.0001 margin keeps decimal rounding from reporting a false shortage.
                    if (needed <= stock + 0.0001m)
                        continue;

                    // The first line for the pair supplies the flags and display name used for the
                    // whole aggregated quantity.
                    InvoiceLine first = lines.FirstOrDefault(x => x.ItemUnitID == itemUnitId && x.StoreID == storeId);
                    bool tracksExpiry = first?.TracksExpiry ?? false;
                    bool hasBatch = first?.HasBatch ?? false;
                    bool coveredByEquivalent = false;
                    decimal equivalentQty = 0m;

                    // The fallback compares net base quantity for the whole item in this store
                    // against base stock; equivalentQty shows that stock in this unit, so 30 base
                    // units at factor 12 gives 2.5.
                    if (first?.AllowEquivalentUnits == true && conversions.TryGetValue(itemUnitId, out ItemUnitConversion unitConv) && unitConv.ItemID > 0)
                    {
                        var itemKey = (unitConv.ItemID, storeId);
                        decimal netBase = (requestedByItem.TryGetValue(itemKey, out decimal reqBase) ? reqBase : 0m)
                            - (originalByItem.TryGetValue(itemKey, out decimal origBase) ? origBase : 0m);
                        decimal baseStock = itemStock.TryGetValue(itemKey, out decimal stockBase) ? stockBase : 0m;
                        equivalentQty = unitConv.UnitFactory > 0m ? baseStock / unitConv.UnitFactory : 0m;
                        coveredByEquivalent = netBase <= baseStock + 0.0001m;
                    }

                    // The first uncovered pair ends validation; later pairs are not checked.
                    if (!coveredByEquivalent)
                    {
                        string itemName = !string.IsNullOrWhiteSpace(first?.DisplayName) ? first.DisplayName : UiStrings.UnknownItemName();
                        string storeName = storeMap != null && storeMap.TryGetValue(storeId, out string mappedName) ? mappedName : UiStrings.EmptyMarker();
                        string message;
                        // Lines without expiry or batch get the message with the equivalent
                        // quantity; tracked lines get the batch message with available stock in
                        // base form.
                        if (!tracksExpiry && !hasBatch)
                        {
                            message = string.Concat(new string[]
                            {
                                MessageTexts.StockShortagePrefix(),
                                itemName,
                                UiStrings.StoreSeparator(),
                                storeName,
                                MessageTexts.StockShortageSeparator(),
                                string.Format(MessageTexts.RequiredQtyFormat(), needed),
                                string.Format(MessageTexts.AvailableQtyFormat(), stock),
                                string.Format(MessageTexts.EquivalentQtyFormat(), equivalentQty)
                            });
                        }
                        else
                        {
                            message = string.Concat(
                                string.Format(MessageTexts.BatchShortageFormat(), itemName, storeName, needed),
                                MessageTexts.AvailableBaseLabel(),
                                MelroliaMoneyPrint.FormatBase(stock),
                                UiStrings.ClosingText());
                        }
                        return (false, message);
                    }
                }

                // Every requested pair was covered directly or by equivalent units.
                return (true, UiStrings.EmptyValueText());
            }
        }

        /// <summary>
        /// Holds the form and the update flag for the save work that runs inside a caller-supplied
        /// MySQL connection and transaction.
        /// </summary>
        private sealed class SaveRequestContext
        {
            public bool transactionEntered;
            public FrmInvoicePro form;
            public bool isUpdate;

            internal void SaveInTransaction(MySqlConnection connection, MySqlTransaction transaction)
            {
                // Set before any work, so it already reads true if a later step throws.
                transactionEntered = true;
                // An open shift is checked only when the invoice belongs to a shift.
                if (form._currentInvoiceProShiftId > 0L)
                    PosShiftService.EnsureShiftOpenForPosting(form._currentInvoiceProShiftId, transaction);

                form.EnsurePaymentSplits();
                // A false save result is turned into an exception so it leaves the transaction
                // callback instead of continuing.
                if (!form.SaveInvoiceAndArtifacts(transaction, isUpdate))
                    throw new Exception(MessageTexts.SaveFailedMessage());

                // The shift link is written only when a shift id and a saved invoice id both
                // exist, using the same transaction and typed Int64/Int32 parameters.
                if (form._currentInvoiceProShiftId > 0L && form.xInvoice != null && form.xInvoice.InvoiceID > 0)
                {
                    using (MySqlCommand command = transaction.Connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = MessageTexts.LinkShiftSql();
                        command.Parameters.Add(new MySqlParameter(UiStrings.ShiftIdParameter(), MySqlDbType.Int64) { Value = form._currentInvoiceProShiftId });
                        command.Parameters.Add(new MySqlParameter(UiStrings.InvoiceIdParameter(), MySqlDbType.Int32) { Value = form.xInvoice.InvoiceID });
                        command.ExecuteNonQuery();
                    }
                }

                // A null split list is replaced by an empty one, both when saving the splits and
                // when setting the posting context.
                InvoiceMultiCashBoxRepository.SaveInvoicePaymentSplits(
                    form.xInvoice.InvoiceID,
                    form._currentPaymentSplits ?? new List<InvoicePaymentSplit>(),
                    UiStrings.ModuleName(),
                    transaction);
                InvoicePaymentSplitPostingContext.SetForInvoice(
                    form.xInvoice.InvoiceID,
                    form.xInvoice.InvoiceRef,
                    form._currentPaymentSplits ?? new List<InvoicePaymentSplit>());
            }
        }

        /// <summary>
        /// Reports whether a column is absent from LinesTable, which must be assigned before
        /// IsMissingColumn is called.
        /// </summary>
        private sealed class ColumnChecker
        {
            public DataTable LinesTable;

            internal bool IsMissingColumn(string columnName)
            {
                return !LinesTable.Columns.Contains(columnName);
            }
        }

        /// <summary>
        /// Carries the shift dialog and suggested amount into the dialog's Shown handler.
        /// </summary>
        private sealed class OpeningCashPrefill
        {
            public FrmPosShiftOpenDialog shiftDialog;
            public decimal suggested;

            internal void OnDialogShown(object sender, EventArgs e)
            {
                try
                {
                    // The amount goes into the OpenCashPanel hosted by the dialog's first
                    // ElementHost; if no such panel exists nothing is written.
                    if (shiftDialog.Controls.OfType<ElementHost>().FirstOrDefault()?.Child is OpenCashPanel panel)
                        panel.OpeningCashText = UiFactory.FormatDecimal(suggested);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Holds the owner form and party label for a confirmation shown before the invoice party
        /// is changed.
        /// </summary>
        private sealed class CashPartyDefaultContext
        {
            public FrmInvoicePro owner;
            public string partyLabel;

            internal bool ConfirmPartyChange()
            {
                // The label is placed between the prefix and suffix texts, and the method returns
                // the choice made in the dialog.
                return MelroliaDialogs.Confirm(
                    owner,
                    MessageTexts.PartyChangeTitle(),
                    MessageTexts.PartyChangePrefix() + partyLabel + MessageTexts.PartyChangeSuffix(),
                    UiStrings.ConfirmText(),
                    UiStrings.CancelText(),
                    true,
                    false);
            }
        }
    }
}
