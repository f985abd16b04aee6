/*
 * Builds the quick-add action bar, loads import profiles and picker options, and re-evaluates the
 * imported item rows held in the `_rowsDt` DataTable against a catalog snapshot.
 * ApplyCatalogSnapshot stores the snapshot and a barcode allocator, then RefreshRows passes every
 * row to ApplyRowEvaluations. That method rebuilds the barcode sets, loads unit details in one
 * batch, prefills prices, evaluates each row through BulkQuickItemSaveService and writes the
 * result into the row's cells. It then rechecks in-batch duplicates, and UpdateRowStatus folds the
 * error, warning and note columns into one status per row. UpdateSummary counts those statuses to
 * drive the save button, filter buttons, status label and empty state. `_suppressRowEvents` is
 * raised around the bulk cell writes, and `_filter` is shared by the filter buttons and the row
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Items.BarcodePrinting;
using RalveDor.AppClasses.Items.QuickImport;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Items
{
    public sealed partial class ItemsQuickAddWpfSurface : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Lays out a two-column grid: the buttons sit in an auto-width horizontal stack on the
        /// left, and the status label takes the remaining star-sized column so long messages wrap
        /// beside the buttons.
        /// </summary>
        private System.Windows.FrameworkElement BuildActionBar()
        {
            var layout = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            layout.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            layout.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            var left = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Top };

            _btnSave = FormKit.ActionButton(RalveDor.Tr.S("هەڵگرتن", "Save"), FormKit.SuccessBrush(), System.Windows.Media.Brushes.White, 180);
            // Save starts disabled; UpdateSummary enables it once at least one ready or warning
            // row exists, a snapshot is loaded and the form is not busy.
            _btnSave.IsEnabled = false;
            _btnSave.Click += OnSaveClick;
            FormKit.Tooltip(_btnSave, RalveDor.Tr.S("هەڵگرتنی هەموو ڕیزی ڕاستەوخۆ", "Save all ready rows directly"));
            left.Children.Add(_btnSave);

            _btnDelete = FormKit.OutlineActionButton(RalveDor.Tr.S("سڕینەوەی هەڵبژێردراوان", "Delete selected"), 140, true);
            // Delete needs only add permission, while update-selected and skip below need both add
            // and edit permission.
            _btnDelete.IsEnabled = _canAdd;
            _btnDelete.Click += OnDeleteSelectedClick;
            left.Children.Add(_btnDelete);

            _btnUpdateSelected = FormKit.OutlineActionButton(RalveDor.Tr.S("نوێکردنەوەی هەڵبژێردراوان", "Update selected"), 160, false);
            _btnUpdateSelected.IsEnabled = _canAdd && _canEdit;
            _btnUpdateSelected.Click += OnUpdateSelectedClick;
            FormKit.Tooltip(_btnUpdateSelected, RalveDor.Tr.S("دواتر بەبێ داخستنی فۆڕم هەڵبژێردراوەکان بگەڕێنەوە (نوێکردنەوە و پاشان بارکۆد بچاپکە)", "Keep selected rows next time without closing the form (update then print barcodes)"));
            left.Children.Add(_btnUpdateSelected);

            _btnSkipSelected = FormKit.OutlineActionButton(RalveDor.Tr.S("پشتگوێخستن", "Skip"), 120, false);
            _btnSkipSelected.IsEnabled = _canAdd && _canEdit;
            _btnSkipSelected.Click += OnSkipSelectedClick;
            left.Children.Add(_btnSkipSelected);

            System.Windows.Controls.Grid.SetColumn(left, 0);
            layout.Children.Add(left);

            // MaxHeight 38 with character-ellipsis trimming caps the wrapped label at roughly two
            // lines so it never grows the bar's height.
            _lblStatus = new System.Windows.Controls.TextBlock
            {
                Text = RalveDor.Tr.S("گەلەکۆمەڵە هەڵبژێرە کۆمەڵی صەحیفە، وێنە،بارکۆد و دڵنیایی-سکریپت بارکۆد-فۆتۆگرافی-هەفتەی یەکەم", "Select a profile, paste spreadsheet data, or import an Excel/CSV file"),
                Foreground = FormKit.MutedBrush(),
                FontSize = 12.2,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                MaxHeight = 38,
                TextAlignment = System.Windows.TextAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(10, 0, 0, 0)
            };
            System.Windows.Controls.Grid.SetColumn(_lblStatus, 1);
            layout.Children.Add(_lblStatus);

            // Paints the filter buttons with zero counts; UpdateFilterButtons returns at once if
            // the filter strip has not been created yet.
            UpdateFilterButtons(0, 0, 0, 0);
            return layout;
        }

        private void ToggleEntryPanel()
        {
            // The new state is the opposite of the current one, so any state other than Visible
            // (Collapsed or Hidden) opens the panel.
            bool show = _entryPanel.Visibility != System.Windows.Visibility.Visible;
            _entryPanel.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _btnToggleEntry.Content = show ? RalveDor.Tr.S("داخستنی نووسین", "Close entry") : RalveDor.Tr.S("نووسینی دەستی", "Type manually");
            // Focus moves to the name box only when opening; closing leaves focus where it is.
            if (show) _txtName?.Focus();
        }

        private void FocusEntryOrImport()
        {
            // Typing takes priority: an open entry panel focuses the name box, otherwise the
            // import button gets focus if it is enabled, and in any other case focus is left
            // unchanged.
            if (_entryPanel != null && _entryPanel.Visibility == System.Windows.Visibility.Visible)
            {
                _txtName?.Focus();
                return;
            }
            if (_btnImport != null && _btnImport.IsEnabled) _btnImport.Focus();
        }

        /// <summary>
        /// Runs an action and turns any exception into a log entry plus an error dialog. The
        /// exception is not rethrown, so the caller continues as if the action had returned
        /// normally.
        /// </summary>
        private void RunGuarded(System.Action action, string source)
        {
            try
            {
                action();
            }
            catch (System.Exception ex)
            {
                // The `source` argument tags the log entry with the calling site under the
                // inventory error category at error severity.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    RalveDor.Models.DaqiqErrorCategory.Inventory,
                    source,
                    RalveDor.Tr.S("زیادکردنی خێرای کاڵا", "Quick item add"),
                    null,
                    RalveDor.Tr.S("کردارێک لە فۆڕمی زیادکردنی خێرا سەرکەوتوو نەبوو", "An action in the quick add form failed"),
                    null,
                    null,
                    null,
                    RalveDor.Models.DaqiqErrorSeverity.Error);
                RalveDor.AppForms.WpfNative.DaqiqDialogs.ErrorFromException(this,
                    RalveDor.Tr.S("هەڵە", "Error"),
                    RalveDor.Tr.S("کردارەکە سەرکەوتوو نەبوو", "The action failed"),
                    RalveDor.Tr.S("تکایە دووبارە هەوڵ بدەرەوە.", "Please try again."),
                    ex);
            }
        }

        private void ReloadProfiles()
        {
            // Does nothing until the profile combo has been built.
            if (_cboProfile == null) return;
            // The suppress flag is set while the items are cleared and refilled so the
            // profile-change handler can ignore these programmatic selection changes; the finally
            // block clears it even if loading throws.
            _suppressProfileEvent = true;
            try
            {
                _cboProfile.Items.Clear();
                // Each option stores the profile key in Code and always has Id 0, so profiles are
                // selected by key through SelectProfileByKey, not by SelectOptionById.
                foreach (var profile in QuickImportProfileService.ForCurrentBusinessType())
                    _cboProfile.Items.Add(new AccountPickerOption { Id = 0, Name = profile.Icon + " - " + profile.Title, Code = profile.Key });
                // The initial key comes from the profile service, not from the combo's previous
                // selection.
                _profileKey = QuickImportProfileService.ResolveInitialKey();
                SelectProfileByKey(_profileKey);
            }
            finally
            {
                _suppressProfileEvent = false;
            }
            // The handler is attached only after the initial selection has been made.
            _cboProfile.SelectionChanged += OnProfileSelectionChanged;
            // Passing false applies the profile's default item type and tooltip without replacing
            // the current status message.
            RefreshProfileDetails(false);
        }

        private void SelectProfileByKey(string key)
        {
            // Matches the key against each option's Code, ignoring case; the first match wins.
            foreach (object obj in _cboProfile.Items)
            {
                var option = obj as AccountPickerOption;
                if (option != null && string.Equals(option.Code, key, System.StringComparison.OrdinalIgnoreCase))
                {
                    _cboProfile.SelectedItem = option;
                    return;
                }
            }
            // An unknown or null key falls back to the first profile; an empty list leaves the
            // selection untouched.
            if (_cboProfile.Items.Count > 0) _cboProfile.SelectedIndex = 0;
        }

        private void RefreshProfileDetails(bool showStatus)
        {
            // ActiveProfile is dereferenced without a null check, so a profile must be resolvable
            // whenever this runs.
            QuickImportProfile profile = ActiveProfile;
            // With extra columns the hint lists their headers joined by commas, for example "Extra
            // columns: Size, Colour" followed by the ignored-columns note.
            string hint = profile.HasExtraColumns
                ? RalveDor.Tr.S("ستوونی زیاتر: ", "Extra columns: ") + string.Join(", ", profile.ExtraHeaders) + RalveDor.Tr.S("، بەتاڵی لەبەرئەوەی ستوون بوونی نییە لێرە فەرامۆشکراون.", ", ignored here because their columns are empty.")
                : RalveDor.Tr.S("ئەم جۆرە هیچ ستوونێکی زیادەی نییە.", "This profile has no extra columns.");
            // The tooltip always gets the hint; the status label gets it only when showStatus is
            // true and the label exists.
            _cboProfile.ToolTip = hint;
            if (showStatus && _lblStatus != null) _lblStatus.Text = hint;
            // Switching profiles resets the item-type combo to the profile's default type.
            SelectOptionById(_cboType, profile.DefaultItemType);
        }

        private void ApplyCatalogSnapshot(QuickItemCatalogSnapshot snapshot)
        {
            _snapshot = snapshot;
            // A null snapshot clears the allocator, so BuildEvaluationOptions then offers no
            // barcode allocation. Each new snapshot gets a fresh allocator that is given
            // HasGridBarcode to consult barcodes already present in the grid.
            _allocator = snapshot == null ? null : new BarcodeAllocator(snapshot, null, HasGridBarcode);
            // Re-evaluates every row against the new snapshot; with a null snapshot
            // ApplyRowEvaluations only refreshes the summary.
            RefreshRows();
        }

        /// <summary>Preselect the store cashbox marked as the default store.</summary>
        private void ApplyDefaultStore(System.Data.DataTable stores)
        {
            // A table without the default-flag column, or a null table, leaves the store selection
            // as it was.
            if (stores == null || !stores.Columns.Contains(RalveDor.CashBoxColumnNames.AIsDefault)) return;
            foreach (System.Data.DataRow row in stores.Rows)
            {
                // Deleted rows are skipped because their values cannot be read through the normal
                // row indexer.
                if (row.RowState == System.Data.DataRowState.Deleted) continue;
                if (!RalveDor.AppForms.WpfNative.FormKit.SafeBool(row, RalveDor.CashBoxColumnNames.AIsDefault, false)) continue;
                // Only the first row flagged as default is used; if no row is flagged, nothing is
                // selected.
                SelectOptionById(_cboStore, RalveDor.AppForms.WpfNative.FormKit.SafeInt(row, RalveDor.AppFormNames.cIID, 0));
                return;
            }
        }

        private static System.Collections.Generic.List<AccountPickerOption> BuildPickerOptions(System.Data.DataTable table, string idColumn, string nameColumn)
        {
            var list = new System.Collections.Generic.List<AccountPickerOption>();
            // A null table yields an empty list rather than null, so callers can bind the result
            // directly.
            if (table == null) return list;
            foreach (System.Data.DataRow row in table.Rows)
            {
                if (row.RowState == System.Data.DataRowState.Deleted) continue;
                // Missing values fall back to id 0 and the shared empty-value text for the name.
                list.Add(new AccountPickerOption { Id = RalveDor.AppForms.WpfNative.FormKit.SafeInt(row, idColumn, 0), Name = RalveDor.AppForms.WpfNative.FormKit.SafeStr(row, nameColumn, Localization2.UiStrings.EmptyValueText()) });
            }
            return list;
        }

        private static void SelectOptionById(System.Windows.Controls.ComboBox combo, int id)
        {
            if (combo == null) return;
            // Searches the bound ItemsSource when there is one, otherwise the Items collection. A
            // missing id leaves the previous selection in place.
            foreach (object item in combo.ItemsSource ?? combo.Items)
            {
                var option = item as AccountPickerOption;
                if (option != null && option.Id == id) { combo.SelectedItem = option; return; }
            }
        }

        private static void SelectOptionByName(System.Windows.Controls.ComboBox combo, string name)
        {
            // Unlike SelectOptionById, this works only on a bound ItemsSource and ignores a blank
            // name.
            if (combo?.ItemsSource == null || string.IsNullOrWhiteSpace(name)) return;
            foreach (object item in combo.ItemsSource)
            {
                var option = item as AccountPickerOption;
                // The first case-insensitive name match is selected.
                if (option != null && string.Equals(option.Name, name, System.StringComparison.OrdinalIgnoreCase)) { combo.SelectedItem = option; return; }
            }
        }

        private int GetSelectedId(System.Windows.Controls.ComboBox combo)
        {
            var option = combo?.SelectedItem as AccountPickerOption;
            // 0 stands for "nothing selected" here, which CanSave relies on through its `> 0`
            // checks.
            return option != null ? option.Id : 0;
        }

        private string GetSelectedName(System.Windows.Controls.ComboBox combo)
        {
            var option = combo?.SelectedItem as AccountPickerOption;
            return option?.Name ?? string.Empty;
        }

        private string GetOptionNameById(System.Collections.Generic.List<AccountPickerOption> options, int id)
        {
            // Returns the first option with the id, or an empty string if there is none; `options`
            // itself must not be null.
            var option = options.FirstOrDefault(o => o.Id == id);
            return option?.Name ?? string.Empty;
        }

        private bool CanSave()
        {
            // A store is required only when the business type shows inventory and warehouses;
            // otherwise the store check passes even with nothing selected.
            bool storeOk = !RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible() || GetSelectedId(_cboStore) > 0;
            // Category and unit must both have a positive id.
            return GetSelectedId(_cboCategory) > 0 && GetSelectedId(_cboUnit) > 0 && storeOk;
        }

        private bool CanBeginAction(string action)
        {
            // While busy the action is refused silently, with no toast, so repeated clicks during
            // a save are absorbed.
            if (_busy) return false;
            if (!_canAdd) { _toast.Show(RalveDor.Tr.S("مۆڵەتی زیادکردنت نییە بۆ ئەم کردارە", "You do not have permission to add this item"), false); return false; }
            // The action name is spliced into the toast so the message says which action needs a
            // loaded source first.
            if (_snapshot == null) { _toast.Show(RalveDor.Tr.S("پێشتر ", "Before ") + action + RalveDor.Tr.S("ی ئایتەم، سەرچاوە بار بکە.", ", load a source for item "), false); return false; }
            return true;
        }

        private BulkQuickItemSaveService.EvaluationOptions BuildEvaluationOptions()
        {
            // The allocator is copied to a local so the delegate stays bound to this allocator
            // instance even if `_allocator` is replaced by a later snapshot.
            BarcodeAllocator allocator = _allocator;
            return new BulkQuickItemSaveService.EvaluationOptions
            {
                ItemType = GetSelectedId(_cboType),
                CanEdit = _canEdit,
                CanChangePrice = _canChangePrice,
                CanViewCost = _canViewCost,
                AutoBarcodeEnabled = _chkAutoBarcode != null && _chkAutoBarcode.IsChecked == true,
                AllocateBarcode = allocator == null ? null : (System.Func<string>)allocator.Next,
                BarcodeTypedInBatch = HasTypedBarcode,
                Stages = ActiveProfile?.Stages,
                FillPercents = null
            };
        }

        /// <summary>
        /// Both sets are cleared first so barcodes from removed rows drop out. `_gridBarcodes`
        /// receives every non-empty trimmed barcode, while `_typedBarcodes` receives only those
        /// whose BarcodeSuggested flag is false, meaning the barcode was not allocated by the form.
        /// </summary>
        private void RebuildBarcodeLists()
        {
            _gridBarcodes.Clear();
            _typedBarcodes.Clear();
            foreach (System.Data.DataRow r in EnumerateRows())
            {
                string barcode = ((r[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Barcode] as string) ?? string.Empty).Trim();
                if (barcode.Length == 0) continue;
                _gridBarcodes.Add(barcode);
                // The cast assumes BarcodeSuggested is never DBNull in the grid table.
                if (!(bool)r[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.BarcodeSuggested])
                    _typedBarcodes.Add(barcode);
            }
        }

        private void RefreshRows()
        {
            if (_rowsDt == null) return;
            // Materialises the rows into a list so the two passes in ApplyRowEvaluations can share
            // indexes.
            ApplyRowEvaluations(EnumerateRows().ToList());
        }

        private void ApplyRowEvaluations(System.Collections.Generic.IList<System.Data.DataRow> rows)
        {
            if (_rowsDt == null) return;
            // Without a snapshot or without rows there is nothing to evaluate, but the summary is
            // still refreshed so counts and the empty state stay correct.
            if (_snapshot == null || rows == null || rows.Count == 0) { UpdateSummary(); return; }

            // More than 2000 rows unbinds the grid so each cell write does not refresh the view;
            // for example 2500 rows are unbound and 2000 stay bound. The finally block rebinds the
            // default view and reapplies the active row filter.
            bool suspendGridBinding = rows.Count > 2000;
            if (suspendGridBinding) _grid.ItemsSource = null;
            // Raised so row-change handlers ignore the cell writes made during this pass.
            _suppressRowEvents = true;
            try
            {
                // Rebuilt before evaluation so the barcode lookups see the grid as it stands now.
                RebuildBarcodeLists();
                BulkQuickItemSaveService.EvaluationOptions options = BuildEvaluationOptions();
                // First pass: one candidate unit id per row, at the same index as `rows`.
                // EnsureDetails then loads all positive ids in a single call, so GetDetail in
                // FillRowFromUnit finds them during the second pass.
                int[] unitIds = new int[rows.Count];
                for (int i = 0; i < rows.Count; i++)
                    unitIds[i] = BulkQuickItemSaveService.CandidateUnitId(_snapshot, ToRowInput(rows[i]));
                _snapshot.EnsureDetails(unitIds.Where(id => id > 0));

                for (int i = 0; i < rows.Count; i++)
                {
                    System.Data.DataRow row = rows[i];
                    // Rows deleted or detached after the list was taken are skipped, while
                    // `unitIds` stays aligned by index.
                    if (row.RowState == System.Data.DataRowState.Detached || row.RowState == System.Data.DataRowState.Deleted) continue;
                    // A matched unit prefills sale and cost cells from that unit; otherwise sale
                    // prices are derived from the row's base price.
                    if (unitIds[i] > 0)
                        FillRowFromUnit(_snapshot, row, unitIds[i], _canViewCost);
                    else
                        AutofillRowSalePrices(row, (decimal)row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.BasePrice]);

                    // The input is read again after the prefill so the evaluation sees the filled
                    // prices.
                    BulkQuickItemSaveService.RowInput input = ToRowInput(row);
                    BulkQuickItemSaveService.RowEvaluation evaluation = BulkQuickItemSaveService.EvaluateRow(_snapshot, input, options);
                    WriteRowEvaluation(row, evaluation, _canEdit);
                    // A freshly allocated barcode is added to the grid set, keeping that set in
                    // step with the barcode the row now holds.
                    if (!string.IsNullOrEmpty(evaluation.AllocatedBarcode)) _gridBarcodes.Add(evaluation.AllocatedBarcode);
                }

                // Duplicate detection runs over the whole table, but statuses are refreshed only
                // for these rows plus any row whose duplicate text changed.
                AnalyzeBatchDuplicates(rows);
            }
            finally
            {
                _suppressRowEvents = false;
                if (suspendGridBinding)
                {
                    _grid.ItemsSource = _rowsDt.DefaultView;
                    RalveDor.AppForms.WpfNative.FormKit.SafeRowFilter(_rowsDt, ToRowFilterExpression(_filter));
                }
            }
            // Runs after the finally block so counts are taken from final statuses with the grid
            // rebound.
            UpdateSummary();
        }

        private static BulkQuickItemSaveService.RowInput ToRowInput(System.Data.DataRow row)
        {
            // The index is taken from the table's Rows collection, not the filtered view, so it
            // stays stable whatever filter is active.
            return BulkQuickItemSaveService.ReadRowInput(row, row.Table.Rows.IndexOf(row), null);
        }

        /// <summary>
        /// Prefill genuinely-empty sale columns from the chosen unit's editable
        /// defaults. Manual edits are not overwritten.
        /// </summary>
        private static void FillRowFromUnit(QuickItemCatalogSnapshot snapshot, System.Data.DataRow row, int itemUnitId, bool allowPrice)
        {
            // Skips rows already linked to this unit through ExistingItemUnitId, so re-evaluating
            // a matched row never refills values the operator has since cleared.
            if (itemUnitId <= 0 || (int)row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingItemUnitId] == itemUnitId) return;
            QuickItemCatalogSnapshot.UnitDetail detail = snapshot.GetDetail(itemUnitId);
            if (detail == null) return;
            // Only non-positive cells are filled. For example, Sale1 = 0 and Sale2 = 1500 gives
            // Sale1 the unit's Sale1 value and keeps 1500 in Sale2.
            if ((decimal)row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExchangeSale1] <= 0m) row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExchangeSale1] = detail.Sale1;
            if ((decimal)row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExchangeSale2] <= 0m) row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExchangeSale2] = detail.Sale2;
            if ((decimal)row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExchangeSale3] <= 0m) row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExchangeSale3] = detail.Sale3;
            if ((decimal)row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExchangeSale4] <= 0m) row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExchangeSale4] = detail.Sale4;
            // Cost is filled from the unit's purchase price only when the caller allows it;
            // ApplyRowEvaluations passes the view-cost permission.
            if (allowPrice && (decimal)row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.BasePrice] <= 0m)
                row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.BasePrice] = detail.PurPrice;
        }

        private static void WriteRowEvaluation(System.Data.DataRow row, BulkQuickItemSaveService.RowEvaluation evaluation, bool canEdit)
        {
            // The allocated barcode is written first and marked as suggested, so
            // RebuildBarcodeLists later leaves it out of the typed set.
            if (!string.IsNullOrEmpty(evaluation.AllocatedBarcode))
            {
                SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Barcode, evaluation.AllocatedBarcode);
                SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.BarcodeSuggested, true);
            }

            if (evaluation.IsExisting)
            {
                BulkQuickItemSaveService.ExistingMatch match = evaluation.Match;
                // For a found item, its own display barcode overrides any allocated one and is
                // marked as not suggested.
                if (!string.IsNullOrEmpty(evaluation.DisplayBarcode))
                {
                    SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Barcode, evaluation.DisplayBarcode);
                    SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.BarcodeSuggested, false);
                }
                // Must be read before the next lines overwrite ExistingItemUnitId; afterwards the
                // comparison would always be equal.
                bool existingUnitChanged = (int)row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingItemUnitId] != match.ItemUnitId;
                SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingFound, true);
                SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingItemId, match.ItemId);
                SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingItemUnitId, match.ItemUnitId);
                SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingName, match.ItemName ?? string.Empty);
                // The existing-text cell combines how the match was made with the found item's
                // name.
                SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingText, RalveDor.Tr.S("دۆزراوە بە ", "Found by ") + match.MatchBy + RalveDor.Tr.S(": ", ": ") + match.ItemName + RalveDor.Tr.S("؛ ئەڤە نوێناکاتەوە ئەگەر تکای نوێکردنەوە بکەیت", "; selecting it will not update unless update is requested"));
                // Switching the selected unit invalidates any earlier update
                // request even while the checkbox state is retained in the grid.
                if (existingUnitChanged || !canEdit) SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Update, false);
            }
            else
            {
                // Rows with no match get every existing-item cell reset and the update request
                // cleared, so a row that loses its match cannot keep an old update flag.
                SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingFound, false);
                SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingItemId, 0);
                SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingItemUnitId, 0);
                SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingName, string.Empty);
                SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingText, string.Empty);
                SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Update, false);
            }

            SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.DiffText, evaluation.DiffText);
            // Errors, warnings and notes are each stored as distinct, non-blank lines joined by
            // newlines; UpdateRowStatus later merges them with the other error columns.
            SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ErrorText, JoinUnique(evaluation.Errors));
            SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.WarningText, JoinUnique(evaluation.Warnings));
            SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.NoteText, JoinUnique(evaluation.Notes));
        }

        /// <summary>
        /// Re-checks names/codes typed in this batch.
        /// </summary>
        private void AnalyzeBatchDuplicates(System.Collections.Generic.IEnumerable<System.Data.DataRow> affectedRows = null)
        {
            // A null scope means every row's status is refreshed; otherwise the given rows form
            // the scope.
            System.Collections.Generic.HashSet<System.Data.DataRow> scoped = affectedRows == null ? null : new System.Collections.Generic.HashSet<System.Data.DataRow>(affectedRows);
            System.Collections.Generic.List<System.Data.DataRow> rows = EnumerateRows().ToList();
            var inputs = new System.Collections.Generic.List<BulkQuickItemSaveService.RowInput>(rows.Count);
            var evaluations = new System.Collections.Generic.List<BulkQuickItemSaveService.RowEvaluation>(rows.Count);
            foreach (System.Data.DataRow row in rows)
            {
                // Inputs are rebuilt from the grid cells with a normalised name and trimmed
                // barcode and code, so the check reflects what the operator sees now.
                inputs.Add(new BulkQuickItemSaveService.RowInput
                {
                    Name = BulkQuickItemSaveService.NormalizeSpaces(row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Name] as string),
                    Barcode = ((row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Barcode] as string) ?? string.Empty).Trim(),
                    Code = ((row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Code] as string) ?? string.Empty).Trim(),
                    UpdateExisting = (bool)row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Update]
                });
                // The stub evaluations carry only the match taken from the grid's existing-item
                // cells, which is all the duplicate check is given besides the inputs.
                var stub = new BulkQuickItemSaveService.RowEvaluation();
                if ((bool)row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingFound])
                    stub.Match = new BulkQuickItemSaveService.ExistingMatch { ItemUnitId = (int)row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingItemUnitId], ItemName = row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingName] as string };
                evaluations.Add(stub);
            }

            // The result is keyed by position in `rows`, and only CanEdit is passed in the
            // options.
            var duplicates = BulkQuickItemSaveService.FindInBatchDuplicates(inputs, evaluations,
                new BulkQuickItemSaveService.EvaluationOptions { CanEdit = _canEdit });
            _suppressRowEvents = true;
            try
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    System.Collections.Generic.List<string> errors;
                    string joined = duplicates.TryGetValue(i, out errors) ? JoinUnique(errors) : string.Empty;
                    // The cell is written only when its joined text differs, to avoid needless row
                    // changes.
                    bool changed = !object.Equals(rows[i][RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.InBatchErrors], joined);
                    if (changed) rows[i][RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.InBatchErrors] = joined;
                    // A row outside the scope is still refreshed when its duplicate text changed;
                    // for example, removing one of two rows sharing a code clears the other row's
                    // error and updates its status.
                    if (scoped == null || changed || scoped.Contains(rows[i]))
                        UpdateRowStatus(rows[i]);
                }
            }
            finally
            {
                _suppressRowEvents = false;
            }
        }

        private void UpdateRowStatus(System.Data.DataRow row)
        {
            // Errors are gathered from column errors (converted to readable text), parse errors,
            // in-batch duplicates, evaluation errors and the skip reason; AddDistinctLines drops
            // repeated lines across these sources.
            var errors = new System.Collections.Generic.List<string>();
            AddDistinctLines(errors, ExtraHeadersToText(row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ColumnErrors] as string));
            AddDistinctLines(errors, row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ParseErrors] as string);
            AddDistinctLines(errors, row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.InBatchErrors] as string);
            AddDistinctLines(errors, row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ErrorText] as string);
            AddDistinctLines(errors, row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Skipped] as string);

            var warnings = new System.Collections.Generic.List<string>();
            AddDistinctLines(warnings, row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Duplicate] as string);
            AddDistinctLines(warnings, row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.WarningText] as string);

            var notes = new System.Collections.Generic.List<string>();
            AddDistinctLines(notes, row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.NoteText] as string);

            bool existing = (bool)row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingFound];
            bool willUpdate = (bool)row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Update];
            string diff = (row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.DiffText] as string) ?? string.Empty;

            string state;
            string stateDetail;
            var detailLines = new System.Collections.Generic.List<string>();
            // A found row is classed as found-not-updated when no update is ticked, editing is not
            // allowed or there is no difference. This check comes before errors, so such a row
            // never becomes HasErrors, and its errors are appended as detail instead.
            if (existing && (!willUpdate || !_canEdit || diff.Length == 0))
            {
                state = CellStatusFoundNotUpdated;
                string existingText = (row[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExistingText] as string) ?? string.Empty;
                if (!_canEdit) { stateDetail = RalveDor.Tr.S("دۆزراوە، بەڵام داخراوە بۆ گۆڕین.", "Found, left unchanged."); detailLines.Add(existingText + RalveDor.Tr.S("ئەم ڕیزە هیچ کاتێک نا نوێناکرێتەوە بەبێ نوێکردنەوەی ستۆری دەزگا؛ بۆ چالاککردنی دەگەڕێنرێتەوە.", "This row will never be changed without store-entry editing access; enable editing to update it.")); }
                else if (diff.Length == 0) { stateDetail = RalveDor.Tr.S("دۆزراوە و وەک خۆی هەیە.", "Found and already up to date."); detailLines.Add(existingText + RalveDor.Tr.S("هیچ گۆڕانکاری نییە؛ تەنیا ئامادەکردنی دۆزراوەکە.", "No changes; only the found item will be prepared.")); }
                else { stateDetail = RalveDor.Tr.S("دۆزراوە، بەڵام داخراوە بۆ گۆڕین.", "Found, left unchanged."); detailLines.Add(existingText + RalveDor.Tr.S("ئەم ڕیزە نوێ ناکرێتەوە تا جۆڕاوی نوێکردنەوەی هەبێت.", "This row will not be updated without an update choice.")); }
                if (errors.Count > 0) detailLines.Add(RalveDor.Tr.S("نوێکردنەوەی ڕیزی دۆزراوە هەڵەی زانیاری لانی کەم یەک هێڵ هەیە پێویستی بەچاککراوەیە.", "Found-row updates have one revise error at least.") + string.Join(Environment.NewLine, errors));
            }
            else if (errors.Count > 0)
            {
                // Rows that are new, or found rows set to update, fall through to errors, then
                // warnings, then ready. For example, a found row with update ticked, edit rights,
                // a non-empty diff and no errors ends as Ready.
                state = CellStatusHasErrors;
                stateDetail = RalveDor.Tr.S("هەڵەدارە", "Has errors");
                detailLines.AddRange(errors);
            }
            else if (warnings.Count > 0)
            {
                state = CellStatusWarnings;
                stateDetail = existing
                    ? RalveDor.Tr.S("دۆزراوە؛ نوێکردنەوە هەڵبژێردراوە.", "Found; update is selected.")
                    : RalveDor.Tr.S("ئامادەیە بەبێ ڕێگری، یان لانکەمی شێوازی هێڵەکە نووسراوە، بمکەیت کار بەچاندکاری.", "Ready without blocking issues; entry-mode only has minor warnings.");
            }
            else
            {
                state = CellStatusReady;
                stateDetail = existing
                    ? RalveDor.Tr.S("کاتی هەڵگرتن دیاریکراوەکان نوێ دەکرێنەوە.", "Selected fields will be updated on save.")
                    : RalveDor.Tr.S("ئامادەیە بەبێ ڕێگری، یان لانکەمی شێوازی هێڵەکە نووسراوە.", "Ready without blocking issues.");
            }
            // Warnings are left out only for a found-not-updated row that already lists errors;
            // notes are always added.
            if (state != CellStatusFoundNotUpdated || errors.Count == 0) detailLines.AddRange(warnings);
            detailLines.AddRange(notes);

            SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Status, state);
            SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.StatusShow, stateDetail);
            // The detail cell keeps only distinct, non-blank lines in their first-seen order.
            SetCellIfChanged(row, RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.StatusDetail, string.Join(Environment.NewLine, System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(detailLines, d => !string.IsNullOrWhiteSpace(d)))));
        }

        private static void AddDistinctLines(System.Collections.Generic.List<string> target, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // Splitting on '\n' and trimming also strips the '\r' from Windows line endings;
            // matching is exact and case-sensitive.
            foreach (string part in text.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string line = part.Trim();
                if (line.Length > 0 && !target.Contains(line)) target.Add(line);
            }
        }

        private static string JoinUnique(System.Collections.Generic.IEnumerable<string> lines)
        {
            // Null input gives an empty string; blank lines are dropped and repeats keep their
            // first position.
            return lines == null ? string.Empty : string.Join(Environment.NewLine, System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(lines, l => !string.IsNullOrWhiteSpace(l))));
        }

        private static void SetCellIfChanged(System.Data.DataRow row, string column, object value)
        {
            // Equal values are not written again, so unchanged cells do not raise further row
            // changes during re-evaluation.
            if (object.Equals(row[column], value)) return;
            // Null is stored as DBNull, the DataRow form of a missing value.
            row[column] = value == null ? System.DBNull.Value : value;
        }

        /// <summary>
        /// Turns the internal "field=message" stream into operator-facing
        /// statements.
        /// </summary>
        private static string ExtraHeadersToText(string text)
        {
            // Each line is expected as "field=message".
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var lines = new System.Collections.Generic.List<string>();
            foreach (string part in text.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = part.IndexOf('=');
                // Lines without '=' or starting with '=' are dropped. A line "X=bad value" becomes
                // "Column error [X]: bad value" followed by the AppFormNames.cWxZA value.
                if (separator <= 0) continue;
                string fieldName = ToDisplayHeader(part.Substring(0, separator));
                lines.Add(RalveDor.Tr.S("هەڵەی ستوونی [", "Column error [") + fieldName + RalveDor.Tr.S("]: ", "]: ") + part.Substring(separator + 1) + RalveDor.AppFormNames.cWxZA);
            }
            return string.Join(Environment.NewLine, lines);
        }

        private static string ToDisplayHeader(string value)
        {
            // Known grid column names map to localised headers by ordinal string equality; any
            // other name is returned unchanged.
            if (value == RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Quantity) return RalveDor.Tr.S("بڕ", "Quantity");
            if (value == RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.BasePrice) return RalveDor.Tr.S("نرخی کرین", "Cost");
            if (value == RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExchangeSale1) return RalveDor.Tr.S("فرۆشتنی ١", "Sale 1");
            if (value == RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExchangeSale2) return RalveDor.Tr.S("فرۆشتنی ٢", "Sale 2");
            if (value == RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExchangeSale3) return RalveDor.Tr.S("فرۆشتنی ٣", "Sale 3");
            if (value == RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.ExchangeSale4) return RalveDor.Tr.S("فرۆشتنی ٤", "Sale 4");
            return value;
        }

        private void UpdateSummary()
        {
            // Rows with any other status, including an empty one, count toward `total` only.
            int ready = 0, warnings = 0, errors = 0, foundNotUpdated = 0, total = 0;
            decimal totalQty = 0m;
            if (_rowsDt != null)
            {
                foreach (System.Data.DataRow r in EnumerateRows())
                {
                    total++;
                    // The cast assumes Quantity is never DBNull in the grid table.
                    totalQty += (decimal)r[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Quantity];
                    string status = r[RalveDor.AppClasses.Items.QuickImport.ImportGridColumns.Status] as string;
                    if (status == CellStatusReady) ready++;
                    else if (status == CellStatusWarnings) warnings++;
                    else if (status == CellStatusHasErrors) errors++;
                    else if (status == CellStatusFoundNotUpdated) foundNotUpdated++;
                }
            }
            // The notice button counts warnings plus found-not-updated rows, so found rows show
            // under Notice. For example, 6 ready, 2 warning, 1 found and 1 error row show Notice
            // (3).
            UpdateFilterButtons(total, ready, warnings + foundNotUpdated, errors);

            // Only ready and warning rows are saveable; with the same example the button reads
            // "Save (8)".
            int rowCount = ready + warnings;
            if (_btnSave != null)
            {
                _btnSave.Content = RalveDor.Tr.S("هەڵگرتن (", "Save (") + rowCount.ToString(CultureInfo.InvariantCulture) + ")";
                // Enabling also needs add permission, a loaded snapshot and no operation in
                // progress.
                _btnSave.IsEnabled = (!_busy && _canAdd && _snapshot != null && rowCount > 0);
            }

            // keep the ready-count summary visible while the operator is not
            // busy; never override an in-flight status message.
            if (!_busy && _lblStatus != null && total > 0 && _grid != null && _grid.SelectedItems.Count == 0)
                _lblStatus.Text = total.ToString(CultureInfo.InvariantCulture) + RalveDor.Tr.S(" ڕیز: ", " rows: ") + ready.ToString(CultureInfo.InvariantCulture) + RalveDor.Tr.S(" ئامادەیە  / ", " ready / ") + warnings.ToString(CultureInfo.InvariantCulture) + RalveDor.Tr.S(" بیرخستنەوە  / ", " with warnings / ") + foundNotUpdated.ToString(CultureInfo.InvariantCulture) + RalveDor.Tr.S(" دۆزراوە  / ", " found / ") + errors.ToString(CultureInfo.InvariantCulture) + RalveDor.Tr.S(" هەڵەدارە  / کۆی بڕ: ", " with errors / total quantity: ") + BulkQuickItemSaveService.FormatQty(totalQty);
            if (_emptyState != null && _grid != null)
            {
                // The grid and the empty-state panel swap on whether any row exists, and only when
                // both have been built.
                _grid.Visibility = total > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                _emptyState.Visibility = total > 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            // Runs after every summary refresh, so tracker state follows each change in counts.
            SyncTrackerState();
        }

        private void UpdateFilterButtons(int total, int ready, int warnings, int errors)
        {
            // All four filter buttons are assumed to be created together, so checking one is
            // enough.
            if (_btnFilterAll == null) return;
            _btnFilterAll.Content = RalveDor.Tr.S("هەموو (", "All (") + total.ToString(CultureInfo.InvariantCulture) + ")";
            _btnFilterReady.Content = RalveDor.Tr.S("✓ ئامادەیە (", "✓ Ready (") + ready.ToString(CultureInfo.InvariantCulture) + ")";
            _btnFilterWarn.Content = RalveDor.Tr.S("⚠ بیرخستنەوە (", "⚠ Notice (") + warnings.ToString(CultureInfo.InvariantCulture) + ")";
            _btnFilterError.Content = RalveDor.Tr.S("✗ هەڵەدارە (", "✗ Errors (") + errors.ToString(CultureInfo.InvariantCulture) + ")";

            // Readiness counts are useful even when the active filter hides the
            // matching rows.  Colouring each explicit classification makes the
            // strip work as an operational dashboard, while unselected buttons
            // stay white instead of taking over the grid's visual priority.
            _btnFilterReady.Foreground = ReadyText;
            _btnFilterWarn.Foreground = WarningText;
            _btnFilterError.Foreground = ErrorText;
            // An empty `_filter` means no filter, which highlights the All button.
            _btnFilterAll.Background = _filter.Length == 0 ? ActiveFilterBrush : System.Windows.Media.Brushes.White;
            _btnFilterReady.Background = _filter == CellStatusReady ? ActiveFilterBrush : System.Windows.Media.Brushes.White;
            _btnFilterWarn.Background = _filter == CellStatusWarnings ? ActiveFilterBrush : System.Windows.Media.Brushes.White;
            _btnFilterError.Background = _filter == CellStatusHasErrors ? ActiveFilterBrush : System.Windows.Media.Brushes.White;
        }

        private void ApplyFilter(string filter)
        {
            // Pending grid edits are committed first so the edited row is filtered and counted
            // with its final values.
            CommitGridEdits();
            // Null is treated as the empty token, which shows all rows.
            _filter = filter ?? string.Empty;
            RalveDor.AppForms.WpfNative.FormKit.SafeRowFilter(_rowsDt, ToRowFilterExpression(_filter));
            UpdateSummary();
        }

        private static string ToRowFilterExpression(string token)
        {
            // Any other token, including the empty one and the found-not-updated status, maps to
            // an empty expression, which removes the row filter.
            if (token == CellStatusReady) return ImportStatusColumn.Ready;
            if (token == CellStatusWarnings) return ImportStatusColumn.Warnings;
            if (token == CellStatusHasErrors) return ImportStatusColumn.Errors;
            return string.Empty;
        }
    }
}
