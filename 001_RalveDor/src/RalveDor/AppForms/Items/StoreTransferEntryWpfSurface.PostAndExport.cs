/*
 * Handles the transfer screen's actions that reach beyond the grid: barcode search, loading
 * available stock for the lines, Excel export, posting, saving, and save-then-print. Search, stock
 * loading and posting read the current store and a session counter before awaiting, and drop the
 * result if either changed meanwhile. Most entry points return at once while _busy is set, and
 * SetBusy brackets the background work. Each async void method catches its own exceptions so none
 * escape to the UI dispatcher.
 */
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using RalveDor.AppForms.Sales;
using Messages;
using Localization2;

namespace RalveDor.AppForms.Items
{
    public sealed partial class StoreTransferEntryWpfSurface : UserControl
    {
        /// <summary>
        /// Empty text goes to AddItemFromSearchAsync with null, and text that IsLikelyBarcode
        /// rejects goes there as a text search. Otherwise the barcode is looked up off the UI
        /// thread, and a hit is added directly, while a miss falls back to the same text search.
        /// </summary>
        private async void SearchBarcode()
        {
            if (_busy) return;
            try
            {
                if (IsDocumentLocked) { ShowWarning(GetSaveTooltipText()); return; }
                if (_currentStoreId <= 0) { ShowWarning(MessageTexts.bi()); return; }
                string text = (_txtSearch.Text ?? string.Empty).Trim();
                if (text.Length == 0) { AddItemFromSearchAsync(null, null); return; }
                if (!StoreTransferEntryRules.IsLikelyBarcode(text))
                {
                    AddItemFromSearchAsync(text, null);
                    return;
                }
                // These values are captured before the await so the background lookup uses the
                // store active at the click, and the session check below can detect a reset.
                int storeId = _currentStoreId;
                int capturedSession = _session;
                FrmItemPicker.PickedItem picked = null;
                SetBusy(true, MessageTexts.bo());
                try
                {
                    picked = await Task.Run(() => _service.FindFirstByBarcode(text, storeId));
                }
                catch (Exception ex)
                {
                    // Busy is cleared before logging and warning so the screen is not left locked
                    // after a failed lookup.
                    SetBusy(false, null);
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, MessageTexts.bP(), UiStrings.afU(), null, MessageTexts.bp(), null, null, null, MelroliaErrorSeverity.Error);
                    ShowWarning(MessageTexts.bQ());
                    return;
                }
                SetBusy(false, null);
                // A changed session means the document was replaced during the lookup, so the
                // result is discarded.
                if (capturedSession != _session) return;
                // An item with ItemUnitID of zero or less counts as not found and takes the
                // text-search path.
                if (picked != null && picked.ItemUnitID > 0)
                {
                    _txtSearch.Text = string.Empty;
                    await ApplyPickedItemsAsync(new List<FrmItemPicker.PickedItem> { picked }, null);
                    return;
                }
                AddItemFromSearchAsync(text, null);
            }
            catch (Exception ex) { ReportError(ex, MessageTexts.bq(), MessageTexts.bR(), null); }
        }

        /// <summary>
        /// The item unit IDs are copied from _lines before the await, and the quantities are
        /// written back only if both the session and the store are unchanged.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAvailableQuantitiesAsync()
        {
            int storeId = _currentStoreId;
            int capturedSession = _session;
            var itemUnitIds = _lines.Select(line => line.ItemUnitID).ToList();
            try
            {
                var stock = await Task.Run(() => _service.GetAvailableQty(storeId, itemUnitIds));
                if (capturedSession != _session || storeId != _currentStoreId) return;
                foreach (StoreTransferEntryLine line in _lines)
                    line.AvailQty = stock.TryGetValue(line.ItemUnitID, out decimal q) ? q : 0m;
                RefreshTotals();
            }
            catch (Exception ex) { ReportError(ex, MessageTexts.br(), MessageTexts.bS(), null); }
        }

        private async void ExportStoreDocument()
        {
            if (_busy) return;
            try
            {
                CommitFocusedEditor();
                if (!_canExport)
                {
                    ShowWarning(MessageTexts.bs());
                    return;
                }
                if (_lines.Count == 0)
                {
                    ShowWarning(UiStrings.dOn());
                    return;
                }
                if (!TryReadDateTime(out var fromValidation, out var errMsg))
                {
                    ShowWarning(errMsg);
                    return;
                }
                // The snapshot is built on the UI thread before the dialog, so the background
                // export never reads the live lines.
                var snapshot = BuildPrintSnapshot(fromValidation);
                MelroliaDocumentPrintSettingsModel printSettings = MelroliaDocumentPrintSettings.Load(MelroliaPrintScope.StoreDocument);
                bool showAfterExport = StoreDocumentPrintLayout.UseA5(printSettings);
                // With saved print settings no paper scope is opened. Otherwise the scope uses A5
                // when UseA5 returns true.
                bool preservePaper = printSettings?.IsSet == true;
                string savePath;
                using (var sfd = new System.Windows.Forms.SaveFileDialog
                {
                    Filter = UiStrings.cZb(),
                    Title = UiStrings.cZC(),
                    FileName = $"{StoreTransferEntryRules.FileNameStem(_kind)}{UiStrings.pF()}{DateTime.Now.ToString(MessageTexts.bT(), CultureInfo.InvariantCulture)}{UiStrings.BMH()}"
                })
                {
                    // Cancelling the dialog returns before SetBusy, so there is no busy state to
                    // undo.
                    if (sfd.ShowDialog(_host) != System.Windows.Forms.DialogResult.OK) return;
                    savePath = sfd.FileName;
                }
                SetBusy(true, MessageTexts.bt());
                try
                {
                    await Task.Run(() =>
                    {
                        // A null resource in a using statement is allowed and disposes nothing.
                        using (preservePaper ? null : StoreTransferEntryRules.ExportExcelPaperScope(showAfterExport))
                            StoreTransferEntryRules.ExportReceiptExcel(snapshot, savePath);
                    });
                }
                finally { SetBusy(false, null); }
                ShowSuccess(UiStrings.lmt() + savePath);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, MessageTexts.bU(), UiStrings.afU(), null, MessageTexts.bu(), null, null, null, MelroliaErrorSeverity.Error);
                ShowWarning(MessageTexts.bV());
            }
        }

        private async void PostTransfer()
        {
            if (_busy) return;
            try
            {
                CommitFocusedEditor();
                // The previous issue is cleared and the info bar redrawn before validation, so a
                // new warning does not sit beside an old one.
                _lastIssue = null;
                RefreshInfoBar();
                if (!_canPost) { ShowWarning(UiStrings.fUx()); return; }
                if (_isEditMode && _status != 0) { ShowWarning(UiStrings.fVt()); return; }
                if (_fiscalYearClosed) { ShowWarning(UiStrings.fuC()); return; }
                if (!TryReadDateTime(out DateTime postDate, out string valMsg))
                {
                    ShowWarning(valMsg);
                    return;
                }

                try
                {
                    SetBusy(true, MessageTexts.bv());
                    // Only PostingPeriodLockedException is turned into a warning here. Other
                    // failures reach the outer catch, and finally clears busy in every case.
                    await Task.Run(() => DaqiqPostingLockService.EnsureDateNotLocked(postDate));
                }
                catch (PostingPeriodLockedException ex)
                {
                    ShowWarning(ex.Message.Replace(Environment.NewLine, UiStrings.FieldSeparator()));
                    return;
                }
                finally
                {
                    SetBusy(false, null);
                }

                // A new document is saved first only if it has lines, and an existing one only if
                // the tracker reports changes. A new document with no lines skips the save and
                // stops at the next check because its ID is still zero or less.
                if (_currentTransferId <= 0 ? _lines.Count > 0 : _tracker.IsDirty)
                {
                    string reason = _currentTransferId <= 0 ? MessageTexts.bw() : MessageTexts.bW();
                    if (!ConfirmPrompt(reason, MessageTexts.bX()))
                        return;
                    // A declined prompt or a failed save ends posting without posting anything.
                    if (!await SaveDocumentAsync()) return;
                }
                if (_currentTransferId <= 0) { ShowWarning(UiStrings.fVT()); return; }
                if (!_isEditMode) { ShowWarning(MessageTexts.bx()); return; }
                if (_host == null) return;

                // The ID, number and session are captured so the audit entry names the transfer
                // that was actually posted.
                int capturedTransferId = _currentTransferId;
                string capturedTransferNo = _transferNo;
                int capturedSession = _session;

                SetBusy(true, MessageTexts.bY());
                bool ok;
                try { ok = await _host.PostTransferAsync(capturedTransferId); }
                finally { SetBusy(false, null); }

                // On failure, or if the session changed while posting, only the controls are
                // refreshed and the document is kept.
                if (!ok || capturedSession != _session)
                {
                    RefreshControls();
                    return;
                }
                QueueAuditEntry(UiStrings.cGr(), $"{MessageTexts.BV()}{capturedTransferNo}", 1);
                ResetToNewDocument();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, MessageTexts.by(), UiStrings.afU(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// The save result is ignored, since this entry point only needs errors reported.
        /// </summary>
        private async void SaveDocument()
        {
            try { await SaveDocumentAsync(); }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, MessageTexts.bZ(), UiStrings.afU(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error); }
        }

        private async void SaveAndPrint()
        {
            try
            {
                if (_busy) return;
                // A locked document is printed as it is. Otherwise a new or changed document is
                // saved first, and a failed save prevents printing.
                if (!IsDocumentLocked && (_currentTransferId <= 0 || _tracker.IsDirty))
                {
                    if (!await SaveDocumentAsync()) return;
                }
                PrintDocument();
            }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, MessageTexts.bz(), UiStrings.afU(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error); }
        }
    }
}
