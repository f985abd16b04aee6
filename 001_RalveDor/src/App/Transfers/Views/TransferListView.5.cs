using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using RalveDor.AppForms.Items;
using RalveDor.Classes;
using RalveDor.Models;

namespace App.Transfers.Views
{
    internal sealed partial class TransferListView : System.Windows.Controls.UserControl
    {
        private async void OnEditorFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Forms.Form f)
                {
                    // Unhooks the handler so a closed editor causes only one refresh and is no
                    // longer kept in the hooked list.
                    f.FormClosed -= OnEditorFormClosed;
                    _hookedEditors.Remove(f);
                }

                if (_shutdown)
                    return;

                await RefreshAsync(false);
            }
            catch (System.Exception ex)
            {
                global::RalveDor.Classes.DaqiqUiGuard.Report(
                    ex,
                    Messages.MessageTexts.cj(),
                    Localization2.UiStrings.afV(),
                    null,
                    global::RalveDor.Models.DaqiqErrorCategory.Ui,
                    global::RalveDor.Models.DaqiqErrorSeverity.Error);
            }
        }
        private async void OnFilterChangedAsync(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Programmatic filter changes, such as a reset, and changes before initialisation must
            // not trigger a reload for each control.
            if (_suppressFilterEvents || !_initialized)
                return;

            try
            {
                await ReloadAsync();

                RestartFilterDebounce();
            }
            catch (System.Exception ex)
            {
                global::RalveDor.Classes.DaqiqUiGuard.Report(
                    ex,
                    Messages.MessageTexts.cK(),
                    Localization2.UiStrings.afV(),
                    null,
                    global::RalveDor.Models.DaqiqErrorCategory.Ui,
                    global::RalveDor.Models.DaqiqErrorSeverity.Error);
            }
        }
        private async void OnGridKeyDownAsync(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                if (e.Key == System.Windows.Input.Key.Return)
                {
                    e.Handled = true;
                    EditSelectedTransfer();

                    return;
                }

                if (e.Key == System.Windows.Input.Key.Delete)
                {
                    global::RalveDor.Permission.PermissionRecord p = global::App.Transfers.Views.TransferListView.GetCurrentPermission();

                    if (p != null && p.CanDelete)
                    {
                        e.Handled = true;

                        await ExportCsvAsync();
                    }
                }
            }
            catch (System.Exception ex)
            {
                global::RalveDor.Classes.DaqiqUiGuard.Report(
                    ex,
                    Messages.MessageTexts.ck(),
                    Localization2.UiStrings.afV(),
                    null,
                    global::RalveDor.Models.DaqiqErrorCategory.Ui,
                    global::RalveDor.Models.DaqiqErrorSeverity.Error);
            }
        }
        private async void OnKeyDownAsync(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Ignores keys already handled, such as Return in the grid, and any combination with a
            // modifier.
            if (e.Handled || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None)
                return;

            try
            {
                switch (e.Key)
                {
                    case System.Windows.Input.Key.F2:
                        e.Handled = true;

                        if (!_working && !_loading)
                            CreateNewTransfer();

                        break;

                    case System.Windows.Input.Key.F5:
                        e.Handled = true;

                        if (!_working)
                            await ReloadRowsAsync(true);

                        break;

                    case System.Windows.Input.Key.Escape:
                        e.Handled = true;

                        // The Close call is queued so the form does not close while it is still
                        // handling this key event.
                        if (_owner != null && !_owner.IsDisposed)
                            _owner.BeginInvoke(new System.Windows.Forms.MethodInvoker(_owner.Close));

                        break;
                }
            }
            catch (System.Exception ex)
            {
                global::RalveDor.Classes.DaqiqUiGuard.Report(
                    ex,
                    Messages.MessageTexts.cL(),
                    Localization2.UiStrings.afV(),
                    null,
                    global::RalveDor.Models.DaqiqErrorCategory.Ui,
                    global::RalveDor.Models.DaqiqErrorSeverity.Error);
            }
        }
        private async Task CreateNewTransfer()
        {
            if (_working)
                return;

            // Reads the Ctrl state now, before the picker and any awaits, so it reflects the
            // moment the command was given.
            bool wantPreview = MelroliaDocumentPrintSettings.IsControlHeld();

            global::RalveDor.Permission.PermissionRecord p = global::App.Transfers.Views.TransferListView.GetCurrentPermission();

            if (p == null || !p.CanPrint)
            {
                ShowToast(Localization2.UiStrings.ejz());
                return;
            }

            TransferListRow row = SelectedRow;

            if (row == null)
            {
                ShowToast(Localization2.UiStrings.fWX());
                return;
            }

            MelroliaDocumentPrintSettingsModel pickerModel = MelroliaDocumentPrintSettings.Resolve(
                _owner,
                MelroliaPrintScope.StoreDocument,
                wantPreview,
                false);

            // Null means the picker was closed without a choice, so nothing is printed.
            if (pickerModel == null)
                return;

            // The cost permission is captured up front and passed into the report, which decides
            // whether cost columns are shown.
            bool canViewCost = p.CanViewCost;

            SetWorking(true, Messages.MessageTexts.Cz());

            TransferPrintModel result;
            try
            {
                result = await System.Threading.Tasks.Task.Run(() =>
                {
                    var h = bb.G(row.TransferID);
                    System.Data.DataTable l = bb.H(row.TransferID);

                    // With a positive ID, a missing header or no lines gives null. With an ID of
                    // zero or less the model is still built, and the empty-lines check below
                    // rejects it.
                    if (row.TransferID > 0 && (h == null || l == null || l.Rows.Count == 0))
                        return null;

                    return new TransferPrintModel
                    {
                        Header = h,
                        Lines = l
                    };
                });
            }
            catch (System.Exception ex)
            {
                SetWorking(false, null);
                LogPrintError(ex);
                return;
            }

            SetWorking(false, null);

            // The view may have shut down while the data loaded. If so, no report is opened.
            if (_shutdown)
                return;

            if (result == null || result.Lines == null || result.Lines.Rows.Count == 0)
            {
                ShowToast(Messages.MessageTexts.cl());
                return;
            }

            try
            {
                // The report is disposed once PrintOrPreview returns.
                using (global::DevExpress.XtraReports.UI.XtraReport report = TransferReportBuilder.BuildTransferReport(
                    result.Header,
                    result.Lines,
                    canViewCost,
                    StoreDocumentPrintLayout.UseA5(pickerModel)))
                {
                    MelroliaPrintCenterService.PrintOrPreview(
                        report,
                        Localization2.UiStrings.BlL(),
                        StoreDocumentPrintLayout.Overrides(pickerModel, null));
                }
            }
            catch (System.Exception ex)
            {
                LogPrintError(ex);
            }
        }
        private async Task RefreshAsync(bool userInitiated)
        {
            if (_shutdown)
                return;

            global::RalveDor.Permission.PermissionRecord p = global::App.Transfers.Views.TransferListView.GetCurrentPermission();

            if (p == null || !p.CanView)
            {
                ShowToast(Localization2.UiStrings.gT());

                return;
            }

            var filter = BuildFilter();
            int selectedId = SelectedRow?.TransferID ?? 0;

            // Each refresh takes a new version number, and only the latest one may show rows,
            // report errors or clear the loading state. If refresh 5 is still running when refresh
            // 6 starts, refresh 5's results are dropped when it finishes.
            int version = System.Threading.Interlocked.Increment(ref _loadVersion);

            try
            {
                // Cancels the previous load. A source that has already been disposed is ignored.
                _loadCts?.Cancel();
            }
            catch (System.ObjectDisposedException) { }

            System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
            _loadCts = cts;

            SetLoading(true);
            try
            {
                // The token only stops the task from starting. A bb.B call that is already running
                // still finishes, so the version check below is what discards its rows.
                System.Collections.Generic.List<TransferListRow> rows =
                    await System.Threading.Tasks.Task.Run(
                        () => bb.B(filter),
                        cts.Token);

                if (version != _loadVersion || _shutdown)
                    return;

                HideError();
                ShowRows(rows, selectedId);

                // Only a user-requested refresh alerts on an empty result, so automatic refreshes
                // stay quiet.
                if (userInitiated && rows.Count == 0)
                    _main.ShowAlert(Localization2.UiStrings.fWO());
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (System.Exception ex)
            {
                if (version != _loadVersion || _shutdown)
                    return;

                global::App.Transfers.Views.TransferListView.LogError(ex, RalveDor.Models.DaqiqErrorCategory.Inventory, Messages.MessageTexts.cM(), Messages.MessageTexts.cm(), null);
                ShowError(Messages.MessageTexts.ce());
            }
            finally
            {
                // A superseded load leaves the loading indicator alone, so the newer load still
                // running controls it.
                if (version == _loadVersion)
                    SetLoading(false);
            }
        }
        private async System.Threading.Tasks.Task ReloadRowsAsync(bool userInitiated)
        {
            try
            {
                // Stops any pending debounce so it cannot fire a second refresh straight after
                // this one.
                _filterDebounce.Stop();

                await RefreshAsync(userInitiated);
            }
            catch (System.Exception ex)
            {
                global::RalveDor.Classes.DaqiqUiGuard.Report(
                    ex,
                    Messages.MessageTexts.cN(),
                    Localization2.UiStrings.afV(),
                    null,
                    global::RalveDor.Models.DaqiqErrorCategory.Ui,
                    global::RalveDor.Models.DaqiqErrorSeverity.Error);
            }
        }
        private async System.Threading.Tasks.Task ResetFiltersAsync()
        {
            _filterDebounce.Stop();

            // The flag is cleared in finally, so filter events are not left off for good if a
            // control update throws.
            _suppressFilterEvents = true;

            try
            {
                _txtNo.Text = string.Empty;
                _txtQuick.Text = string.Empty;

                _typeFilter = -1;
                _statusFilter = -1;

                global::App.Transfers.Views.TransferListView.UpdateChipStyles(_typeChips, _typeFilter);
                global::App.Transfers.Views.TransferListView.UpdateChipStyles(_statusChips, _statusFilter);
                global::App.Transfers.Views.TransferListView.SelectById(_cmbSource, 0);
                global::App.Transfers.Views.TransferListView.SelectById(_cmbDest, 0);
                global::App.Transfers.Views.TransferListView.SelectById(_cmbCreator, 0);

                IEnumerable<StoreListItem> lookup = _cmbFiscal.ItemsSource as IEnumerable<StoreListItem>;
                int active = global::App.Transfers.Views.TransferListView.GetActiveFiscalYearId();
                // Falls back to 0 when the active fiscal year is not among the loaded items, or
                // when the items are not StoreListItem.
                global::App.Transfers.Views.TransferListView.SelectById(_cmbFiscal, lookup != null && lookup.Any(x => x.ID == active) ? active : 0);
            }
            finally
            {
                _suppressFilterEvents = false;
            }

            // Reloads once after every filter control has been reset, because their change events
            // were suppressed.
            await ReloadAsync();

            // Stops the timer again so the refresh below is the only one caused by the reset.
            _filterDebounce.Stop();

            await RefreshAsync(false);
        }
    }
}
