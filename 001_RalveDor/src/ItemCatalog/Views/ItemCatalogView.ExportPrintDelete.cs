/*
 * Applies KPI stock filters, deletes catalog items, and exports or prints catalog rows for the
 * item catalog view. Filter changes update the combos and view model, reset paging, reload, and
 * then show a toast. Deletion acts on all checked rows when any are checked, and otherwise on the
 * selected row. SaveExportAsync and ExportRangeAsync check access, find the owner window and pass
 * to ExportToOwnerAsync, which builds headers, fetches rows through GetExportRowsAsync and writes
 * them with ExportWriter. PrintRangeAsync builds a DataTable for the PDF service, and every
 * operation logs its exception and shows a failure toast instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;

namespace ItemCatalog.Views {

    internal sealed partial class ItemCatalogView : UserControl {
        private async Task ApplyStockFilterAsync(ItemCatalogStockFilter stockFilter, bool? activeFilter = null) {
            // The flag is raised only around the combo and view-model assignments and cleared in
            // finally, so it is reset even if one of those assignments throws.
            _suppressFilterEvents = true;
            try {
                if (_cmbStock != null) _cmbStock.SelectedValue = (int)stockFilter;
                viewModel.StockFilter = stockFilter;
                // HasStock is cleared each time, which leaves StockFilter as the only stock
                // criterion set by this method.
                viewModel.HasStock = null;
                // An explicit active filter is always applied. With no active filter and All, the
                // active combo is reset to -1 and IsActive to null. With no active filter and any
                // other stock filter, the active selection is left as it was.
                if (activeFilter.HasValue && _cmbActive != null) {
                    _cmbActive.SelectedValue = activeFilter.Value ? 1 : 0;
                    viewModel.IsActive = activeFilter.Value;
                } else if (stockFilter == ItemCatalogStockFilter.All && !activeFilter.HasValue && _cmbActive != null) {
                    _cmbActive.SelectedValue = -1;
                    viewModel.IsActive = null;
                }
            } finally {
                _suppressFilterEvents = false;
            }

            HighlightKpiCard(stockFilter, activeFilter);
            // Paging goes back to the first page so that the reload starts at the top of the newly
            // filtered result set.
            viewModel.PageIndex = 0;
            await ReloadCatalogAsync();
            // The stock filter picks the title first, and LowOrOutOfStock also depends on
            // HasExpiry. Only the remaining cases look at activeFilter. For example, All with
            // activeFilter false falls through to the default text.
            string title = stockFilter == ItemCatalogStockFilter.LowStock ? Messages.MessageTexts.akh() : stockFilter == ItemCatalogStockFilter.OutOfStock ? Messages.MessageTexts.akH() : stockFilter == ItemCatalogStockFilter.LowOrOutOfStock ? HasExpiry ? Messages.MessageTexts.akg() : Messages.MessageTexts.akG() : activeFilter == true ? Messages.MessageTexts.akf() : Localization2.UiStrings.aXy();
            _toast.Show(Messages.MessageTexts.akI() + title + Messages.MessageTexts.aki(), true);
        }

        private async Task DeleteChecked() {
            // Deletion needs a non-busy view model and a permission object whose CanDelete is
            // true. Otherwise nothing happens and no message is shown.
            if (viewModel.IsBusy || CurrentPermission == null || !CurrentPermission.CanDelete) return;
            // The dictionary maps unit ids to item ids, and several units can share one item. For
            // example, {10→5, 11→5, 12→0} yields [5], because duplicates collapse and non-positive
            // ids are dropped.
            List<int> ids = viewModel.CheckedUnitToItemId.Values.Where(id => id > 0).Distinct().ToList();
            if (ids.Count > 0) {
                if (!MelroliaDialogs.Confirm(this, Messages.MessageTexts.akJ(), string.Format(Messages.MessageTexts.akj(), ids.Count), Messages.MessageTexts.akK(), Localization2.UiStrings.aI(), false, true)) return;
                try {
                    BulkDeleteItemsResultDto result = await viewModel.DeleteItems(ids);
                    // The whole checked set is cleared once at least one item is deleted, even if
                    // other ids in the batch failed.
                    if (result.DeletedCount > 0) {
                        viewModel.CheckedUnitToItemId.Clear();
                        MelroliaCacheInvalidationService.MarkItemsDirty(Messages.MessageTexts.akk());
                    }
                    _toast.Show(result.SummaryMessage, result.DeletedCount > 0);
                    // The catalog reloads whether or not anything was deleted, so rows that were
                    // not deleted stay visible.
                    await ReloadCatalogAsync();
                } catch (Exception deleteException) {
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(deleteException, RalveDor.Models.DaqiqErrorCategory.Inventory, Messages.MessageTexts.akk(), Localization2.UiStrings.aGM(), null, Messages.MessageTexts.akL(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                    _toast.Show(Messages.MessageTexts.akl(), false);
                }
                // Returning here stops the bulk path from falling through to the single-row delete
                // below.
                return;
            }
            ItemCatalogRowVm row = SelectedRow;
            if (row is null || !MelroliaDialogs.Confirm(this, Localization2.UiStrings.EEf(), Messages.MessageTexts.akM() + row.ItemName + Messages.MessageTexts.akm(), Localization2.UiStrings.HY(), Localization2.UiStrings.aI(), false, true)) return;
            try {
                DeleteItemResultDto result = await viewModel.DeleteItem(row.Dto.ItemId);
                if (result.Success) {
                    // The checked dictionary is keyed by unit id, so the row's ItemUnitId is
                    // removed and not its ItemId.
                    viewModel.CheckedUnitToItemId.Remove(row.Dto.ItemUnitId);
                    _toast.Show(result.UserMessage, true);
                    MelroliaCacheInvalidationService.MarkItemsDirty(Messages.MessageTexts.akN());
                } else _toast.Show(result.UserMessage, false);
                await ReloadCatalogAsync();
            } catch (Exception deleteException) {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(deleteException, RalveDor.Models.DaqiqErrorCategory.Inventory, Messages.MessageTexts.akN(), Localization2.UiStrings.aGM(), null, Messages.MessageTexts.akn(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                _toast.Show(Messages.MessageTexts.aJt(), false);
            }
        }

        private async Task ExportToOwnerAsync(MelroliaExportRange range, System.Windows.Forms.IWin32Window owner, MelroliaExportFormat format) {
            // Export is allowed with either CanExport or CanView.
            if (viewModel.IsBusy || CurrentPermission == null || (!CurrentPermission.CanExport && !CurrentPermission.CanView)) return;
            ColumnVisibility visibility = default(ColumnVisibility);
            visibility.hasInv = HasInventory;
            // A store is required only when inventory is enabled. Without inventory, StoreId is
            // not checked.
            if (viewModel.StoreId <= 0 && visibility.hasInv) { _toast.Show(Messages.MessageTexts.akO(), false); return; }
            // Cost columns require both the cost permission and inventory.
            visibility.showCost = CurrentPermission.CanViewCost && visibility.hasInv;
            string label = (_cmbStore.SelectedItem as CatalogLookupItem)?.Name ?? Localization2.UiStrings.EmptyValueText();
            string suffix = range == MelroliaExportRange.Checked ? Messages.MessageTexts.ako() : range == MelroliaExportRange.AllMatches ? Messages.MessageTexts.aic() : Localization2.UiStrings.Ivz();
            // The store label goes into the subtitle only when inventory is on and the label is
            // not blank. Otherwise the subtitle holds just the prefix and the timestamp.
            string subtitle = visibility.hasInv && !string.IsNullOrWhiteSpace(label) ? Messages.MessageTexts.akP() + label + Localization2.UiStrings.PayTypeSeparator() + DateTime.Now.ToString(Localization2.UiStrings.hy()) + Localization2.UiStrings.BMi() : Messages.MessageTexts.akP() + DateTime.Now.ToString(Localization2.UiStrings.hy()) + Localization2.UiStrings.BMi();
            string path = ExportDialogs.ShowSaveFileDialog(owner, format, Messages.MessageTexts.aiD(), subtitle, Messages.MessageTexts.akp() + suffix + Localization2.UiStrings.EU());
            // A null path means the save dialog was cancelled, so nothing is fetched or written.
            if (path == null) return;
            // Headers are laid out as 5 base columns, 2 inventory columns, 1 cost column, 8 common
            // columns, 2 more cost columns and 2 trailing columns. With everything enabled that
            // makes 20 headers, and with inventory off it makes 15. The same two flags are passed
            // to BuildExportRow for every row.
            List<string> headers = new List<string> { Localization2.UiStrings.NoHeader(), Localization2.UiStrings.XI(), Localization2.UiStrings.aA(), Localization2.UiStrings.Xi(), Localization2.UiStrings.XJ() };
            if (visibility.hasInv) { headers.Add(Localization2.UiStrings.dxl()); headers.Add(Localization2.UiStrings.XK()); }
            if (visibility.showCost) headers.Add(Localization2.UiStrings.fkS());
            headers.AddRange(new[] { Localization2.UiStrings.fIS(), Localization2.UiStrings.fIs(), Localization2.UiStrings.Imc(), Localization2.UiStrings.ImD(), Localization2.UiStrings.fIU(), Localization2.UiStrings.eMh(), Localization2.UiStrings.aXP(), Localization2.UiStrings.bLN() });
            if (visibility.showCost) { headers.Add(Localization2.UiStrings.aXC()); headers.Add(Localization2.UiStrings.ftW()); }
            headers.Add(Localization2.UiStrings.bUC()); headers.Add(Localization2.UiStrings.Ha());

            _statusText.Text = Messages.MessageTexts.aie();
            try {
                // Rows are fetched inside the try block, so a failed fetch is logged and reported
                // like a failed write.
                List<ItemCatalogRowDto> exportRows = await GetExportRowsAsync(range);
                // The index doubles as a 1-based row number for each row and as the count reported
                // in the success toast.
                int index = 0;
                using (ExportWriter writer = ExportWriter.Create(path, format, CsvEscape, Localization2.UiStrings.aGm(), ExportNumericHeaders)) {
                    await writer.WriteRowAsync(headers, true);
                    foreach (ItemCatalogRowDto row in exportRows) {
                        index++;
                        await writer.WriteRowAsync(BuildExportRow(row, index, ref visibility.hasInv, ref visibility.showCost), true);
                    }
                    // Flushing happens before the writer's using block disposes it.
                    await writer.FlushAsync();
                }
                // The status text is cleared on both the success path and the failure path.
                _statusText.Text = Localization2.UiStrings.EmptyValueText();
                _toast.Show(Messages.MessageTexts.aif() + index.ToString(Localization2.UiStrings.FX()) + Messages.MessageTexts.akQ() + suffix + Messages.MessageTexts.aig() + Path.GetFileName(path), true);
            } catch (Exception exportException) {
                _statusText.Text = Localization2.UiStrings.EmptyValueText();
                RalveDor.Models.DaqiqErrorHandling.TryLogException(exportException, RalveDor.Models.DaqiqErrorCategory.Inventory, Messages.MessageTexts.akq(), Localization2.UiStrings.aGM(), null, Messages.MessageTexts.akR(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                _toast.Show(Messages.MessageTexts.aiI(), false);
            }
        }

        /// <summary>
        /// Both range and format are already known here, so an empty checked set is rejected before
        /// the save dialog opens. ExportToOwnerAsync repeats the permission and store checks
        /// itself.
        /// </summary>
        private async Task SaveExportAsync(MelroliaExportFormat format, MelroliaExportRange range) {
            if (viewModel.IsBusy || CurrentPermission == null || (!CurrentPermission.CanExport && !CurrentPermission.CanView)) return;
            if (viewModel.StoreId <= 0 && HasInventory) { _toast.Show(Messages.MessageTexts.akO(), false); return; }
            if (range == MelroliaExportRange.Checked && viewModel.CheckedUnitToItemId.Count == 0) { _toast.Show(Messages.MessageTexts.akr(), false); return; }
            System.Windows.Forms.IWin32Window owner = ExportDialogs.GetOwnerWindow(this);
            await ExportToOwnerAsync(range, owner, format);
        }

        /// <summary>
        /// Range and format are chosen by the user in a dialog. The offered ranges are derived from
        /// the checked count, and the clicked range and CurrentPage are passed to that dialog.
        /// </summary>
        private async Task ExportRangeAsync(MelroliaExportRange clicked) {
            if (viewModel.IsBusy || CurrentPermission == null || (!CurrentPermission.CanExport && !CurrentPermission.CanView)) return;
            if (viewModel.StoreId <= 0 && HasInventory) { _toast.Show(Messages.MessageTexts.akO(), false); return; }
            System.Windows.Forms.IWin32Window owner = ExportDialogs.GetOwnerWindow(this);
            MelroliaPrintChoiceResult choice = ExportDialogs.AskExportChoice(owner, Messages.MessageTexts.akS(), Localization2.UiStrings.aGm(), ExportDialogs.GetExportRanges(viewModel.CheckedUnitToItemId.Count), clicked, MelroliaExportRange.CurrentPage);
            // Cancelling the choice dialog ends the method without exporting anything.
            if (choice.IsCancelled) return;
            await ExportToOwnerAsync(choice.Range, owner, choice.Format);
        }

        private async Task PrintRangeAsync(MelroliaExportRange range) {
            if (viewModel.IsBusy || CurrentPermission == null || (!CurrentPermission.CanExport && !CurrentPermission.CanView)) return;
            if (viewModel.StoreId <= 0 && HasInventory) { _toast.Show(Messages.MessageTexts.akO(), false); return; }
            // Printing repeats the export entry checks, including the rejection of an empty
            // checked range.
            if (range == MelroliaExportRange.Checked && viewModel.CheckedUnitToItemId.Count == 0) { _toast.Show(Messages.MessageTexts.akr(), false); return; }
            try {
                _statusText.Text = Messages.MessageTexts.aks();
                List<ItemCatalogRowDto> exportRows = await GetExportRowsAsync(range);
                _statusText.Text = Localization2.UiStrings.EmptyValueText();
                // An empty result stops the method before any table is built or any dialog is
                // shown.
                if (exportRows.Count == 0) { _toast.Show(Messages.MessageTexts.akT(), false); return; }
                string suffix = range == MelroliaExportRange.Checked ? Messages.MessageTexts.ako() : range == MelroliaExportRange.AllMatches ? Messages.MessageTexts.akt() : Localization2.UiStrings.Ivz();
                List<StandardGridPrintExportService.GridColumnDefinition> columns;
                // The column definitions come out of the same call that fills the table. The cost
                // columns depend only on CanViewCost here, unlike the export, which also requires
                // inventory.
                DataTable printTable = BuildExportTable(exportRows, CurrentPermission.CanViewCost, out columns);
                StandardGridPrintExportService.ReportContext ctx = BuildReportContext(suffix);
                System.Windows.Forms.IWin32Window printOwner = ExportDialogs.GetOwnerWindow(this);
                new StandardGridPrintExportService().ExportToPdfWithDialog(printOwner, ctx, printTable, columns, null);
            } catch (Exception printException) {
                // The status is cleared again here because the fetch may throw after the status
                // text was set.
                _statusText.Text = Localization2.UiStrings.EmptyValueText();
                RalveDor.Models.DaqiqErrorHandling.TryLogException(printException, RalveDor.Models.DaqiqErrorCategory.Printing, Messages.MessageTexts.akU(), Localization2.UiStrings.aGM(), null, Messages.MessageTexts.aku(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                _toast.Show(Messages.MessageTexts.akV(), false);
            }
        }
    }
}
