/*
 * Async handlers for the transfer list view. They refresh the list when an editor form closes,
 * reload the fiscal range and restart a debounce timer when a filter changes, map F2, F5 and
 * Escape to create, reload and close, and reset every filter. Shared flags (_shutdown,
 * _suppressFilterEvents, _initialized, _working, _loading) decide whether each handler acts. Each
 * async void handler catches its own exceptions and passes them to DaqiqUiGuard.Report, because an
 * exception leaving an async void method cannot be caught by whoever raised the event.
 */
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
                    // Unhooking the handler and dropping the form from _hookedEditors means a
                    // closed editor is neither kept in the list nor handled a second time.
                    f.FormClosed -= OnEditorFormClosed;
                    _hookedEditors.Remove(f);
                }

                // Once the view is shutting down, the form is still unhooked but no refresh is
                // started.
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
            // Programmatic changes made while _suppressFilterEvents is set, as in
            // ResetFiltersAsync, and changes before initialization do not start a reload for each
            // control touched.
            if (_suppressFilterEvents || !_initialized)
                return;

            try
            {
                // The fiscal range reload is awaited before the debounce timer is restarted.
                await ReloadFiscalRangeAsync();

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
        private async void OnKeyDownAsync(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Events already handled elsewhere and any key pressed with Ctrl, Shift or Alt are
            // left alone, so Ctrl+F5 does not trigger the reload below.
            if (e.Handled || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None)
                return;

            try
            {
                switch (e.Key)
                {
                    case System.Windows.Input.Key.F2:
                        // The key is marked handled even when the busy flags skip the action, so
                        // it does not reach other handlers.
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
        private async System.Threading.Tasks.Task ResetFiltersAsync()
        {
            // Stopping the timer first keeps a pending debounced refresh from firing while the
            // controls are being reset.
            _filterDebounce.Stop();

            _suppressFilterEvents = true;

            try
            {
                _txtNo.Text = string.Empty;
                _txtQuick.Text = string.Empty;

                // Both chip filters are set to -1, and the chip styles are then redrawn from these
                // values.
                _typeFilter = -1;
                _statusFilter = -1;

                global::App.Transfers.Views.TransferListView.UpdateChipStyles(_typeChips, _typeFilter);
                global::App.Transfers.Views.TransferListView.UpdateChipStyles(_statusChips, _statusFilter);
                global::App.Transfers.Views.TransferListView.SelectById(_cmbSource, 0);
                global::App.Transfers.Views.TransferListView.SelectById(_cmbDest, 0);
                global::App.Transfers.Views.TransferListView.SelectById(_cmbCreator, 0);

                // The combo selects the active fiscal year only when its items contain that id. If
                // active is 5 and no item has Id 5, id 0 is selected instead.
                IEnumerable<StoreListItem> lookup = _cmbFiscal.ItemsSource as IEnumerable<StoreListItem>;
                int active = global::App.Transfers.Views.TransferListView.GetActiveFiscalYearId();
                global::App.Transfers.Views.TransferListView.SelectById(_cmbFiscal, lookup != null && lookup.Any(x => x.Id == active) ? active : 0);
            }
            finally
            {
                // The finally block restores event handling even if a control setter throws.
                _suppressFilterEvents = false;
            }

            await ReloadFiscalRangeAsync();

            // Stopping again cancels any debounce restarted by filter events during the awaited
            // reload, so only the explicit refresh below runs.
            _filterDebounce.Stop();

            await RefreshAsync(false);
        }
    }
}
