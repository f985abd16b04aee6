/*
 * Handles the item-picking, document-opening and serial-editing flows of the store transfer entry
 * surface. Each flow captures `_session` before slow work runs on a thread-pool task, then
 * compares it again afterwards and drops the result if the number has changed. `OpenTransferAsync`
 * increments `_session`, so it invalidates results that are still loading from before the open.
 * `SetBusy` brackets the background loads, and `_busy` blocks opening a transfer and editing lines
 * while it is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Items;
using RalveDor.AppForms;
using RalveDor.AppForms.Invoice;
using RalveDor.Models;

namespace RalveDor.AppForms.Items
{
    public sealed partial class StoreTransferEntryWpfSurface : UserControl
    {
        /// <summary>
        /// The first usable pick fills `replaceLine` when that line is still in the grid, and the
        /// remaining picks go through `AddOrMergePickedItem`. For example, with picks A, B and C
        /// and a live `replaceLine`, A overwrites the line and B and C are added or merged. Without
        /// a `replaceLine`, all three are added or merged.
        /// </summary>
        private async Task ApplyPickedItemsAsync(List<FrmItemPicker.PickedItem> picked, StoreTransferEntryLine replaceLine)
        {
            // A null list, or picks whose item or unit id is not positive, leave `items` empty,
            // and then the method does nothing.
            List<FrmItemPicker.PickedItem> items = (((picked != null) ? picked.Where((FrmItemPicker.PickedItem x) => x.ItemID > 0 && x.ItemUnitID > 0) : null) ?? Enumerable.Empty<FrmItemPicker.PickedItem>()).ToList();
            if (items.Count != 0)
            {
                // These snapshots are used by the background work and by the staleness check that
                // follows it.
                int storeId = _currentStoreId;
                int session = _session;
                int kind = _kind;
                // Units are fetched only for convert kinds, so `data.Units` stays null otherwise
                // and target units are left untouched.
                bool needUnits = StoreTransferEntryRules.IsConvertKind(kind);
                // `Distinct` queries each item once, even when it was picked in several units.
                List<int> itemIds = items.Select((FrmItemPicker.PickedItem x) => x.ItemID).Distinct().ToList();
                SetBusy(true, Messages.MessageTexts.bE());
                ItemPickResult data;
                try
                {
                    data = await Task.Run(delegate
                    {
                        Dictionary<int, List<FrmStoreTransfer.ItemUnitComboItem>> units = (needUnits ? _service.GetUnitsByItem(itemIds) : null);
                        // The service lookups are passed in as delegates, so `PrepareItems` can
                        // call them on the worker thread.
                        return PrepareItems(storeId, kind, items, units, _service.GetAvailableQty, _service.GetUnitFactors);
                    });
                }
                catch (Exception ex3)
                {
                    // Busy is cleared here and again after the `try` block, because the failure
                    // path returns early.
                    SetBusy(false, null);
                    ReportError(ex3, Messages.MessageTexts.be(), Messages.MessageTexts.bF(), null);
                    return;
                }
                SetBusy(false, null);
                // Balances and quantities were computed for the captured store, so the result is
                // discarded silently if the store or the session changed meanwhile.
                if (session != _session || storeId != _currentStoreId)
                {
                    return;
                }
                if (data.Refusals.Count > 0)
                {
                    ShowWarning(string.Join(Environment.NewLine, data.Refusals.Distinct()));
                }
                if (data.Picks.Count == 0)
                {
                    return;
                }
                StoreTransferEntryLine lastAdded = null;
                int start = 0;
                // If `replaceLine` was removed during the load, every pick is added as a new line
                // instead.
                if (replaceLine != null && _lines.Contains(replaceLine))
                {
                    FrmItemPicker.PickedItem first = data.Picks[0].Key;
                    StoreTransferEntryRules.FillFromPicked(replaceLine, first, GetAvailableBalance(data, first.ItemUnitID, storeId), GetPackFactor(data, first.ItemUnitID));
                    // The quantity is set after `FillFromPicked` and before `UpdateLineTotal`, so
                    // the total is computed from the new quantity.
                    replaceLine.Qty = data.Picks[0].Value;
                    StoreTransferEntryRules.UpdateLineTotal(replaceLine);
                    StoreTransferEntryRules.AttachMeasure(replaceLine, GetMeasureInfo(data, first.ItemUnitID));
                    if (data.Units != null)
                    {
                        replaceLine.TargetUnits = StoreTransferEntryService.TargetUnitsFor(replaceLine, data.Units);
                    }
                    lastAdded = replaceLine;
                    start = 1;
                }
                // `lastAdded` ends up holding the line of the final pick, and that line is
                // selected and scrolled into view below.
                for (int i = start; i < data.Picks.Count; i++)
                {
                    lastAdded = AddOrMergePickedItem(data.Picks[i].Key, data.Picks[i].Value, data, storeId);
                }
                // Renumbering runs once after all inserts and merges, rather than once per line.
                RenumberLines();
                NoteUserEdit();
                RefreshTotals();
                RefreshControls();
                if (lastAdded != null)
                {
                    _grid.SelectedItem = lastAdded;
                    _grid.ScrollIntoView(lastAdded);
                }
                FocusSearch();
            }
        }

        /// <summary>
        /// Fills `TargetUnits` for every line that has a valid item and unit, using units fetched
        /// in one background call.
        /// </summary>
        private async Task StartPendingWorkAsync()
        {
            List<StoreTransferEntryLine> lines = _lines.Where((StoreTransferEntryLine x) => x.ItemID > 0 && x.ItemUnitID > 0).ToList();
            if (lines.Count == 0)
            {
                return;
            }
            int session = _session;
            List<int> itemIds = lines.Select((StoreTransferEntryLine x) => x.ItemID).Distinct().ToList();
            try
            {
                Dictionary<int, List<FrmStoreTransfer.ItemUnitComboItem>> units = await Task.Run(() => _service.GetUnitsByItem(itemIds));
                if (session == _session)
                {
                    // Only lines still in the grid are updated, and the whole update is skipped if
                    // the session changed during the fetch.
                    foreach (StoreTransferEntryLine item in lines.Where((StoreTransferEntryLine x) => _lines.Contains(x)))
                    {
                        item.TargetUnits = StoreTransferEntryService.TargetUnitsFor(item, units);
                    }
                }
            }
            catch (Exception ex)
            {
                ReportError(ex, Messages.MessageTexts.bf(), Messages.MessageTexts.bG(), null);
            }
        }

        /// <summary>
        /// A non-positive id, or a surface that is already busy, makes this call a no-op.
        /// </summary>
        private async Task OpenTransferAsync(int transferId)
        {
            if (transferId <= 0 || _busy)
            {
                return;
            }
            // Incrementing the session makes any earlier in-flight pick or unit load discard its
            // result when it finishes.
            int session = ++_session;
            _pendingTransferId = transferId;
            SetBusy(true, Messages.MessageTexts.bg());
            StoreTransferEntryDocument loaded = null;
            Exception loadError = null;
            try
            {
                loaded = await Task.Run(() => _service.LoadDocument(transferId));
            }
            catch (Exception ex)
            {
                loadError = ex;
            }
            finally
            {
                // `finally` clears the busy state whether the load succeeded or threw.
                SetBusy(false, null);
            }
            if (session != _session)
            {
                return;
            }
            // On failure or when no document is found, `_pendingTransferId` goes back to 0 before
            // the user is told.
            if (loadError != null)
            {
                _pendingTransferId = 0;
                ReportError(loadError, Messages.MessageTexts.bH(), Messages.MessageTexts.bh(), null);
                RefreshControls();
            }
            else if (loaded == null)
            {
                _pendingTransferId = 0;
                ShowWarning(Messages.MessageTexts.bI());
                RefreshControls();
            }
            else
            {
                ApplyDocument(loaded);
            }
        }



        /// <summary>
        /// This is `async void`, so every exception is caught inside and reported rather than
        /// escaping to the caller.
        /// </summary>
        private async void EditLineAsync(StoreTransferEntryLine line)
        {
            if (_busy || line == null || line.IsLocked)
            {
                return;
            }
            try
            {
                _grid.SelectedItem = line;
                // Committing the focused editor first means `line.Qty` includes any edit that is
                // still being typed.
                CommitFocusedEditor();
                if (!StoreTransfer.IsSerialOutgoingType(_kind))
                {
                    ShowWarning(Messages.MessageTexts.bl());
                    return;
                }
                if (line.ItemUnitID <= 0)
                {
                    return;
                }
                int itemUnitId = line.ItemUnitID;
                int session = _session;
                bool outShows = await Task.Run(() => _service.TracksSerial(itemUnitId));
                // The line or session may have changed while serial tracking was being checked.
                if (session != _session || !_lines.Contains(line))
                {
                    return;
                }
                if (!outShows)
                {
                    ShowInfo(Messages.MessageTexts.bM());
                    return;
                }
                decimal qty = line.Qty;
                // The picker takes an integer count, so the quantity must be a positive whole
                // number: 3 passes as 3, while 2.5 or 0 is rejected.
                if (qty <= 0m || qty != decimal.Truncate(qty))
                {
                    ShowWarning(Messages.MessageTexts.bm());
                    return;
                }
                if (_currentStoreId <= 0)
                {
                    ShowWarning(Messages.MessageTexts.bN());
                    return;
                }
                List<long> ids = StoreTransferEntryRules.ParseSerialIds(line.SerialIds);
                List<InvoiceSerialSelection> selected = await Task.Run(() => _service.GetSerialSelections(ids));
                // The quantity is rechecked as well, because the picker's count is fixed from the
                // value read earlier.
                if (session != _session || !_lines.Contains(line) || line.Qty != qty)
                {
                    return;
                }
                using (FrmInvoiceSerialPicker picker = new FrmInvoiceSerialPicker(itemUnitId, _currentStoreId, decimal.ToInt32(qty), InvoiceSerialPickerMode.Issue, selected, null))
                {
                    if (picker.ShowDialog(_host) != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }
                    // The chosen serial ids are joined with the separator string, and the status
                    // text is the count followed by a suffix.
                    line.SerialIds = string.Join(Localization2.UiStrings.ld(), picker.Result.Select((InvoiceSerialSelection x) => x.SerialID));
                    line.SerialStatus = picker.Result.Count.ToString() + Localization2.UiStrings.gzt();
                }
                // The edit is recorded only after the picker returns OK.
                NoteUserEdit();
            }
            catch (Exception ex)
            {
                ReportError(ex, Messages.MessageTexts.bn(), Messages.MessageTexts.bO(), null);
            }
        }
    }
}
