/*
 * Loads the item editor's lookup lists, wires type-to-filter behaviour into its combo boxes, pages
 * the item browser in the background, and copies a loaded or new item aggregate into the form's
 * controls. LoadLookupSources fills every combo and grid column from the database through
 * LoadLookupItems, which records failures instead of throwing, and ReportLookupFailures then logs
 * and shows them together. RefreshItemsList runs the page query off the UI thread, and a
 * generation counter drops any result that a newer request has overtaken. StartNewItem and
 * LoadItemForEditing both go through BindAggregateToForm, which sets the form while dirty tracking
 * is suppressed and resets the change tracker at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RalveDor;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Master;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace ItemEditor
{
    internal sealed partial class ItemEditorControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Builds every lookup list and hands it to its combo box or grid column, then reports all
        /// failed loads together. A failed query yields an empty list, so the form still opens with
        /// that lookup blank.
        /// </summary>
        private void LoadLookupSources()
        {
            // Clears failure state left by an earlier load so that only this pass is reported.
            _lookupLoadFailures.Clear();
            _lookupLoadFirstException = null;
            _categories = LoadLookupItems("SELECT category_id AS id, name FROM categories ORDER BY name", RalveDor.AppForms.WpfNative.MelroliaUiStrings.ItemEditorLookupCategories);
            _units = LoadLookupItems("SELECT unit_id AS id, name FROM units ORDER BY name", RalveDor.AppForms.WpfNative.MelroliaUiStrings.ItemEditorLookupUnits);
            _stores = LoadLookupItems("SELECT store_id AS id, name FROM stores ORDER BY name", RalveDor.AppForms.WpfNative.MelroliaUiStrings.ItemEditorLookupStores);
            // Computed once and appended to each chart query below. The revenue, expense and
            // inventory lists therefore all follow the same family visibility filter.
            var chartSql = GetVisibilityClause(MelroliaSchemaConstants.Column_ChartAccountFamily);
            // Only non-group chart rows whose code falls under the revenue root are listed, shown
            // as "code - name" and ordered by code.
            _revenueAccounts = LoadLookupItems(
                "SELECT chart_id AS id, CONCAT(code, ' - ', name) AS name FROM chart_accounts "
                + RalveDor.AppClasses.Accounts.Chart.UasChartMap.SqlPrefixCondition(
                    MelroliaSchemaConstants.Column_ChartCode,
                    UasChartMap.Roots.Revenues)
                + " AND is_group = 0"
                + chartSql
                + " ORDER BY code",
                MelroliaUiStrings.ItemEditorLookupRevenueAccounts);
            // Same query shape as the revenue list, but rooted at the expense branch of the chart.
            _expenseAccounts = LoadLookupItems(
                "SELECT chart_id AS id, CONCAT(code, ' - ', name) AS name FROM chart_accounts "
                + RalveDor.AppClasses.Accounts.Chart.UasChartMap.SqlPrefixCondition(
                    MelroliaSchemaConstants.Column_ChartCode,
                    UasChartMap.Roots.Expenses)
                + " AND is_group = 0"
                + chartSql
                + " ORDER BY code",
                MelroliaUiStrings.ItemEditorLookupExpenseAccounts);
            _costCenters = LoadLookupItems("SELECT center_id AS id, name FROM cost_centers ORDER BY name", MelroliaUiStrings.ItemEditorLookupCostCenters);
            _inventoryAccounts = LoadLookupItems(
                "SELECT chart_id AS id, CONCAT(code, ' - ', name) AS name FROM chart_accounts "
                + RalveDor.AppClasses.Accounts.Chart.UasChartMap.SqlPrefixCondition(
                    MelroliaSchemaConstants.Column_ChartCode,
                    UasChartMap.Position.Inventory)
                + " AND is_group = 0"
                + chartSql
                + " ORDER BY code",
                MelroliaUiStrings.ItemEditorLookupInventoryGroups);
            // Category has no blank entry, so a category must be picked. The account and
            // cost-centre combos get an Id 0 placeholder so that "none" can be chosen.
            _cmbCategory.ItemsSource = _categories;
            _cmbRevenueAcc.ItemsSource = PrependEmptyOption(_revenueAccounts);
            _cmbExpenseAcc.ItemsSource = PrependEmptyOption(_expenseAccounts);
            _cmbCostCenter.ItemsSource = PrependEmptyOption(_costCenters);
            _cmbRawMatInvAcc.ItemsSource = PrependEmptyOption(_inventoryAccounts);
            // The type combo is included even though its items are not set here. AttachComboSearch
            // only reads ItemsSource when text changes, so the order does not matter.
            foreach (var combo in new[] { _cmbCategory, _cmbType, _cmbRevenueAcc, _cmbExpenseAcc, _cmbCostCenter, _cmbRawMatInvAcc })
            {
                AttachComboSearch(combo);
            }
            // Every combo column in the units grid shares the same units list instance.
            foreach (var column in _unitsGrid.Columns.OfType<DataGridComboBoxColumn>())
            {
                column.ItemsSource = _units;
            }

            // Only the first combo column of the stores grid is bound to stores. If the grid has
            // no combo column, the step is skipped.
            var storeColumn = _storesGrid.Columns.OfType<DataGridComboBoxColumn>().FirstOrDefault();
            if (storeColumn != null)
            {
                storeColumn.ItemsSource = _stores;
            }

            // The scale-settings table is optional. When it is missing, no profile query is run
            // and the list stays empty.
            var scaleAvailable = CheckTableExists(MelroliaSchemaConstants.Table_ItemScaleSettings);
            _scaleProfiles = scaleAvailable ? LoadLookupItems(
                "SELECT scale_profile_id AS id, CONCAT(code, ' - ', name) AS name FROM item_scale_profiles WHERE is_active = 1 ORDER BY code",
                MelroliaUiStrings.ItemEditorLookupScaleProfiles) : new List<ItemEditorLookupItem>();
            // Skip(1) binds the second combo column of the scale grid, so the column order in the
            // grid matters here.
            var scaleProfileColumn = _scaleGrid.Columns.OfType<DataGridComboBoxColumn>().Skip(1).FirstOrDefault();
            if (scaleProfileColumn != null)
            {
                scaleProfileColumn.ItemsSource = _scaleProfiles;
            }

            // Three cases: table missing gives the unavailable hint, table present but no active
            // profiles gives the no-profiles hint, and otherwise the hint text is cleared.
            _scaleUnavailableHint.Text = scaleAvailable
                ? (_scaleProfiles.Count == 0
                    ? MelroliaUiStrings.ItemEditorScaleHintNoProfiles
                    : MelroliaUiStrings.CpEmpty)
                : MelroliaUiStrings.ItemEditorScaleHintUnavailable;
            // Must run last so that one banner lists every lookup that failed above.
            ReportLookupFailures();
        }

        /// <summary>
        /// Gives each combo column of the grid its own editing style: editable, with text search,
        /// and staying open while typing. Columns of any other type are left untouched.
        /// </summary>
        private static void ApplyComboEditorStyles(System.Windows.Controls.DataGrid grid)
        {
            foreach (var column in grid.Columns.OfType<DataGridComboBoxColumn>())
            {
                var style = new Style(typeof(System.Windows.Controls.ComboBox));
                style.Setters.Add(new Setter(System.Windows.Controls.ComboBox.IsEditableProperty, true));
                style.Setters.Add(new Setter(System.Windows.Controls.ComboBox.IsTextSearchEnabledProperty, true));
                style.Setters.Add(new Setter(System.Windows.Controls.ComboBox.StaysOpenOnEditProperty, true));
                column.EditingElementStyle = style;
            }
        }

        /// <summary>
        /// Turns a combo box into a filter-as-you-type box. A TextChanged handler narrows the rows
        /// and flags text with no match, and a DropDownClosed handler snaps the text to an exact
        /// match. Both handlers share the local isUpdatingText flag.
        /// </summary>
        private static void AttachComboSearch(System.Windows.Controls.ComboBox combo)
        {
            var c = combo;
            if (c == null)
            {
                return;
            }

            // Re-applied by every lookup load: keep the setup idempotent so handlers are not stacked.
            if (Equals(c.Tag, MelroliaUiStrings.CpDropdownMode))
            {
                return;
            }

            // The Tag marker is what the check above looks for. Overwriting Tag also replaces any
            // other value stored there.
            c.Tag = MelroliaUiStrings.CpDropdownMode;
            c.IsEditable = true;
            // Built-in text search is turned off because FormKit.FilterComboRows and
            // HighlightByCode do the matching instead.
            c.IsTextSearchEnabled = false;
            c.StaysOpenOnEdit = true;
            // Captured by both handlers. It is set while the code itself changes the text, so the
            // TextChanged handler ignores that echo instead of clearing the selection again.
            var isUpdatingText = false;
            c.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((sender, e) =>
            {
                if (isUpdatingText || c.ItemsSource == null)
                {
                    return;
                }

                isUpdatingText = true;
                try
                {
                    var typed = c.Text ?? string.Empty;
                    var local = FormKit.FindTextInputElement(c);
                    // If the user edits the text of a chosen item so that it no longer equals that
                    // item's display text, the selection is dropped. The text is cleared and
                    // filtering restarts from empty, so the old selection is never kept with
                    // mismatched text.
                    if (c.SelectedIndex >= 0)
                    {
                        var selected = FormKit.TextForCode(c.Items[c.SelectedIndex]);
                        if (!string.Equals(typed, selected, StringComparison.CurrentCulture))
                        {
                            c.SelectedIndex = -1;
                            typed = string.Empty;
                            FormKit.SetComboText(c, local, string.Empty);
                        }
                    }

                    // Text matches are not treated as errors while the list is open or while some
                    // row still matches. Only non-empty text with no match, typed while the list
                    // is closed, gets the conflict error.
                    var filtered = FormKit.FilterComboRows(c, typed);
                    if (c.IsDropDownOpen || (typed.Length > 0 && filtered.Count > 0))
                    {
                        FormKit.HighlightByCode(c, typed, false);
                        return;
                    }

                    // Empty text counts as a valid "nothing chosen" state and clears any earlier
                    // error.
                    if (typed.Length == 0)
                    {
                        FormKit.ClearFieldError(c);
                    }
                    else
                    {
                        FormKit.SetFieldError(c, MelroliaUiStrings.PharmacyAutocompleteConflict);
                    }
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex,
                        MelroliaErrorCategory.Inventory,
                        MelroliaUiStrings.CpDropdownTextChanged, sourceService: nameof(ItemEditorControl));
                }
                finally
                {
                    isUpdatingText = false;
                }
            }));
            // When the list closes and focus has left the combo, the typed text is resolved to an
            // exact match if one exists.
            c.DropDownClosed += (sender, e) =>
            {
                try
                {
                    // Focus still inside the combo means the user is still typing, so the text is
                    // not rewritten under them.
                    if (c.IsKeyboardFocusWithin)
                    {
                        return;
                    }

                    string typed;
                    bool editable;
                    if (c.IsEditable)
                    {
                        var local = FormKit.FindTextInputElement(c);
                        // An editable combo whose inner text box cannot be found is left as it is.
                        if (local == null)
                        {
                            return;
                        }

                        typed = local.Text ?? string.Empty;
                        editable = true;
                    }
                    else
                    {
                        typed = c.Text ?? string.Empty;
                        editable = false;
                    }

                    // Empty text on a non-editable combo is valid and clears the error. Editable
                    // combos go on to the match step even when empty.
                    if (!editable && typed.Length == 0)
                    {
                        FormKit.SetFieldError(c, null);
                        return;
                    }

                    // The true argument asks for an exact match. When one is found, the text is
                    // set to that item's canonical display text, and the flag keeps the
                    // TextChanged handler from reading this as a user edit.
                    var exact = FormKit.HighlightByCode(c, typed, true);
                    if (exact != null && !string.IsNullOrWhiteSpace(typed))
                    {
                        if (editable)
                        {
                            var onExit = FormKit.FindTextInputElement(c);
                            if (onExit != null)
                            {
                                isUpdatingText = true;
                                try
                                {
                                    FormKit.SetComboText(c, onExit, FormKit.TextForCode(exact));
                                }
                                finally
                                {
                                    isUpdatingText = false;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On failure the combo is restored through FormKit first, then the error is
                    // logged.
                    FormKit.RestoreOutOfBandCombo(c);
                    MelroliaErrorHandling.TryLogException(ex,
                        MelroliaErrorCategory.Inventory,
                        MelroliaUiStrings.CpDropdownDropDownClosed);
                }
            };
        }

        /// <summary>
        /// Makes sure a stored account id can be shown even when the visible chart query did not
        /// return it. If the id is missing, a labelled entry is appended to the combo's list.
        /// </summary>
        private void AddAccountOption(System.Windows.Controls.ComboBox combo, int accountId)
        {
            // Zero or negative ids mean "no account" and match the placeholder entry, so nothing
            // is added.
            if (accountId <= 0)
            {
                return;
            }

            // Only list sources built by PrependEmptyOption can be extended. Any other source type
            // is left alone.
            if (!(combo.ItemsSource is List<ItemEditorLookupItem> list))
            {
                return;
            }

            if (list.Any(x => x.Id == accountId))
            {
                return;
            }

            // Default label and suffix are kept if the lookup query fails or returns nothing.
            var name = MelroliaUiStrings.CpMissingChartRef;
            var familySuffix = MelroliaUiStrings.CpHiddenChartRef;
            try
            {
                var label = _db.ExecuteScalar(MelroliaUiStrings.AdminOrphanChartRow, new MySql.Data.MySqlClient.MySqlParameter(
                    MelroliaSchemaConstants.Param_AccountId, accountId));
                if (label != null && label != DBNull.Value)
                {
                    name = Convert.ToString(label);
                }

                // A row that exists but is filtered out by the family setting gets a different
                // suffix from a row that cannot be found.
                if (IsAccountHiddenByFamily(accountId))
                {
                    familySuffix = MelroliaUiStrings.CpOutOfTreeRef;
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory,
                    MelroliaUiStrings.CpEnsureChartSelect,
                    handlingAction: MelroliaUiStrings.AdminContextChartId + accountId + MelroliaUiStrings.AdminContextChartIdClose,
                    suggestedFix: MelroliaSchemaConstants.Column_ChartAccountFamily,
                    entityRef: accountId.ToString(CultureInfo.InvariantCulture));
                _toast.Show(MelroliaUiStrings.CpEnsureChartFail, false);
            }

            list.Add(new ItemEditorLookupItem { Id = accountId, Name = name + familySuffix });
            // The list is a plain List, so the combo has to be refreshed by hand to show the new
            // entry.
            combo.Items.Refresh();
        }

        /// <summary>
        /// Returns the SQL fragment that ChartFamilyService gives for the column. If that call
        /// returns null or throws, the fixed constant is returned instead.
        /// </summary>
        private static string GetVisibilityClause(string column)
        {
            try
            {
                return ChartFamilyService.SqlVisibilityClause(column) ?? MelroliaSchemaConstants.Column_ChartAccountFamily;
            }
            catch (System.Exception)
            {
                return MelroliaSchemaConstants.Column_ChartAccountFamily;
            }
        }

        /// <summary>
        /// Reports true only when a family filter is active and the account's family is read and
        /// found not visible. Non-positive ids, an unknown family and any exception all give false.
        /// </summary>
        private static bool IsAccountHiddenByFamily(int accountId)
        {
            try
            {
                if (accountId <= 0 || !ChartFamilyService.IsFilterActive)
                {
                    return false;
                }

                var families = ChartFamilyService.ReadFamilies(new[] { accountId });
                return families.TryGetValue(accountId, out var fam) && !ChartFamilyService.IsVisible(fam);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Asks MelroliaSchemaProbeCache whether a table exists, treating any probe error as
        /// "absent".
        /// </summary>
        private bool CheckTableExists(string tableName)
        {
            try
            {
                var hit = MelroliaSchemaProbeCache.TableExists(_db, tableName);
                // A successful probe re-arms logging. The next failure after a success is
                // therefore logged again, but repeated failures in a row are logged only once.
                _schemaProbeFailureLogged = false;
                return hit;
            }
            catch (System.Exception ex)
            {
                if (!_schemaProbeFailureLogged)
                {
                    _schemaProbeFailureLogged = true;
                    MelroliaErrorHandling.TryLogException(ex,
                        MelroliaErrorCategory.Database,
                        MelroliaUiStrings.CpProbeTable, null, MelroliaDocUrls.InfoSchemaColumns,
                        handlingAction: MelroliaUiStrings.AdminContextTableName + tableName + MelroliaUiStrings.AdminContextTableNameClose);
                }

                return false;
            }
        }

        /// <summary>
        /// Returns a new list with an Id 0 placeholder first and the source items after it. The
        /// source list itself is not changed, so the placeholder never reaches grid columns that
        /// share it.
        /// </summary>
        private static List<ItemEditorLookupItem> PrependEmptyOption(List<ItemEditorLookupItem> source)
        {
            var list = new List<ItemEditorLookupItem> { new ItemEditorLookupItem { Id = 0, Name = MelroliaUiStrings.ChooseCombo } };
            list.AddRange(source);
            return list;
        }

        /// <summary>
        /// Runs a query that returns id and name columns and maps each row to a lookup item. A null
        /// id becomes 0. On any error, the rows read so far are returned and the failure is queued
        /// for ReportLookupFailures.
        /// </summary>
        private List<ItemEditorLookupItem> LoadLookupItems(string sql, string context = null)
        {
            var result = new List<ItemEditorLookupItem>();
            try
            {
                var dt = new DataTable();
                _db.GetData(sql, null, dt);
                foreach (DataRow row in dt.Rows)
                {
                    result.Add(new ItemEditorLookupItem
                    {
                        Id = row[MelroliaSchemaConstants.Column_Id] == DBNull.Value ? 0 : Convert.ToInt32(row[MelroliaSchemaConstants.Column_Id]),
                        Name = Convert.ToString(row[MelroliaSchemaConstants.Column_Name]) ?? string.Empty
                    });
                }
            }
            catch (Exception ex)
            {
                // A missing context is recorded under a generic label. Only the first exception is
                // kept, for logging.
                _lookupLoadFailures.Add(string.IsNullOrWhiteSpace(context) ? "Lookup" : context);
                if (_lookupLoadFirstException == null)
                {
                    _lookupLoadFirstException = ex;
                }
            }

            return result;
        }

        /// <summary>
        /// Logs all queued lookup failures as one entry and shows a single banner naming them. Does
        /// nothing when the queue is empty.
        /// </summary>
        private void ReportLookupFailures()
        {
            if (_lookupLoadFailures.Count == 0)
            {
                return;
            }

            var failedSummary = string.Join(MelroliaUiStrings.ColonSpace, _lookupLoadFailures);
            // If no exception was captured, a synthetic one is built from the summary so that the
            // log call always has an exception.
            MelroliaErrorHandling.TryLogException(_lookupLoadFirstException ?? new InvalidOperationException(MelroliaUiStrings.ItemEditorLookupLoadPrefix + failedSummary),
                MelroliaErrorCategory.Inventory,
                MelroliaUiStrings.CpLookupLoad,
                handlingAction: MelroliaUiStrings.ItemEditorLookupFailureContextRaw + failedSummary + MelroliaUiStrings.ContextRawJsonSuffixWarning);
            ShowIssue(MelroliaUiStrings.ItemEditorLookupBannerPrefix + failedSummary + MelroliaUiStrings.ItemEditorLookupBannerSuffix);
            // Clearing the queue here means a later load does not report the same failures again.
            _lookupLoadFailures.Clear();
            _lookupLoadFirstException = null;
        }

        /// <summary>
        /// Loads the current page of the item browser for the search box text without blocking the
        /// UI. The query runs on a worker thread and results are applied back on the dispatcher.
        /// </summary>
        private void RefreshItemsList()
        {
            var term = (_searchBox.Text ?? string.Empty).Trim();
            var pageIndex = _itemsPageIndex;
            // Each call takes a new generation number. If searches 5 and 6 overlap, a result
            // carrying 5 arrives when the field holds 6 and is dropped, so only the latest request
            // updates the grid.
            var generation = ++_itemsQueryGeneration;
            // The table probe runs on the UI thread before the worker starts, because it uses _db
            // and the failure-log flag.
            var includeAltBarcodes = CheckTableExists(MelroliaSchemaConstants.Table_ItemUnitAltBarcodes);

            _statusText.Text = MelroliaUiStrings.ItemBrowserSearchPreparing;

            Task.Run(() =>
            {
                DatabaseModule.ItemEditorListPage page;
                try
                {
                    page = _query.ListMasterPage(term, pageIndex, ItemsPageSize, includeAltBarcodes);
                }
                catch (Exception ex)
                {
                    // The failure path is also marshalled to the UI thread and ignored if stale. A
                    // live failure empties the grid and disables both paging buttons.
                    Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        if (generation != _itemsQueryGeneration)
                        {
                            return;
                        }

                        MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory,
                            "دليل إدارة الأصناف", handlingAction: MelroliaUiStrings.AdminContextSearch + term + "\"}",
                            userMessage: "قائمة الأصناف: البحث/التصفح", suggestedFix: MelroliaDocUrls.MySqlSelect);
                        _itemsGrid.ItemsSource = null;
                        _statusText.Text = MelroliaUiStrings.CpSearchErrStatus;
                        _pageInfoText.Text = "—";
                        _btnPagePrev.IsEnabled = false;
                        _btnPageNext.IsEnabled = false;
                        ShowIssue(MelroliaErrorHandling.ToUserFriendlyMessage(ex, MelroliaStandardMessages.CannotLoadItems, MelroliaErrorCategory.Inventory));
                    }));
                    return;
                }

                Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    if (generation != _itemsQueryGeneration)
                    {
                        return;
                    }

                    // Columns are cleared before the new rows are bound, so the grid is rebuilt
                    // for each page.
                    _itemsTable = null;
                    _itemsGrid.Columns.Clear();
                    _itemsGrid.ItemsSource = page.Rows;

                    // The page index comes back from the query, not from the request, so later
                    // paging starts from the page the query actually returned.
                    _itemsPageIndex = page.PageIndex;
                    _itemsHasMoreRows = page.HasMoreRows;
                    // Pages are zero-based internally and shown one-based: PageIndex 0 is shown as
                    // page 1 and disables Previous.
                    _pageInfoText.Text = string.Format(MelroliaUiStrings.ItemBrowserPageFormat, page.PageIndex + 1);
                    _btnPagePrev.IsEnabled = page.PageIndex > 0;
                    _btnPageNext.IsEnabled = page.HasMoreRows;
                    var label = string.IsNullOrEmpty(term) ? MelroliaUiStrings.CpTermEmpty : term;
                    _statusText.Text = string.Format(page.Rows.Count == 0 ? MelroliaUiStrings.ItemBrowserSearchEmptyFormat : MelroliaUiStrings.ItemBrowserSearchDoneFormat,
                        label, page.PageIndex + 1, page.Rows.Count);
                }));
            });
        }

        /// <summary>
        /// Opens the highlighted browser row in the editor. Rows without a positive item id are
        /// ignored, and unsaved changes must be discarded first.
        /// </summary>
        private void EditSelectedItem()
        {
            if (!(_itemsGrid.SelectedItem is DataRowView view))
            {
                return;
            }

            var itemId = FormKit.SafeInt(view, MelroliaSchemaConstants.Column_ItemId);
            if (itemId <= 0)
            {
                return;
            }

            if (!CanDiscardChanges())
            {
                return;
            }

            LoadItemForEditing(itemId);
        }

        /// <summary>
        /// Resets the editor to a blank item after the discard check. Type defaults to 0 when
        /// inventory features are visible and 1 otherwise, and ShowInPos follows POS visibility.
        /// </summary>
        public void StartNewItem()
        {
            if (!CanDiscardChanges())
            {
                return;
            }

            var inventoryVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            var posVisible = MelroliaBusinessTypeService.IsPosVisible();
            var defaultType = inventoryVisible ? 0 : 1;
            _aggregate = new ItemEditorAggregate();
            _aggregate.Header.ItemType = defaultType;
            _aggregate.Header.IsActive = true;
            _aggregate.Header.ShowInPos = posVisible;
            _isNewItem = true;
            // Temporary ids restart at -1, so new unit rows get -1, -2 and so on until they are
            // saved.
            _tempIdCounter = -1;
            // Binding clears the unit rows, so the starting unit row can only be added after this
            // call.
            BindAggregateToForm();
            if (_editorTabs != null)
            {
                _editorTabs.SelectedIndex = 0;
            }
            _editorTitle.Text = MelroliaUiStrings.NewItemEditorTitle;
            AddUnitRow();
            UpdateSaveEnabled();
            // A second reset follows the binding's own reset, so the unit row added above does not
            // count as an unsaved change.
            _tracker.Reset();
            FormKit.FocusField(_txtName);
        }

        /// <summary>
        /// Loads the item aggregate by id and binds it. This method does not check for unsaved
        /// changes itself, so callers such as EditSelectedItem do that first. Any failure is logged
        /// and shown as an issue.
        /// </summary>
        public void LoadItemForEditing(int itemId)
        {
            try
            {
                _aggregate = _query.LoadAggregate(itemId);
                _isNewItem = false;
                _tempIdCounter = -1;

                BindAggregateToForm();
                _editorTitle.Text = MelroliaUiStrings.LoadedItemEditorTitlePrefix + global::RalveDor.Item.ResolveEffectiveItemName(
                        _aggregate.Header.Name,
                        _aggregate.Header.LatinName,
                        _aggregate.Header.UseLatinAsDefault);
                // The image is loaded after binding because binding clears the preview.
                LoadItemImage(itemId);
                UpdateSaveEnabled();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, MelroliaUiStrings.CpLoadItemInvoice,
                    handlingAction: MelroliaUiStrings.AdminContextItemId, entityRef: itemId.ToString(CultureInfo.InvariantCulture));
                ShowIssue(MelroliaUiStrings.CpLoadItemUserPrefix + MelroliaErrorHandling.ToUserFriendlyMessage(ex, MelroliaUiStrings.LoadItemFailed, MelroliaErrorCategory.Inventory));
            }
        }

        /// <summary>
        /// Copies _aggregate into every editor control and the row collections behind the grids.
        /// _suppressDirty is set for the whole copy, and the finally block always clears it, clears
        /// the name and category errors and resets the tracker, even if binding throws.
        /// </summary>
        private void BindAggregateToForm()
        {
            _suppressDirty = true;
            try
            {
                var h = _aggregate.Header;
                _txtName.Text = h.Name ?? MelroliaUiStrings.CpEmpty;
                _txtLatin.Text = h.LatinName ?? MelroliaUiStrings.CpEmpty;
                _chkUseLatin.IsChecked = h.UseLatinAsDefault;
                _txtCode.Text = h.Code ?? MelroliaUiStrings.CpEmpty;
                _cmbCategory.SelectedValue = h.CategoryId;
                var businessGoods = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
                var defaultItemType = businessGoods ? ItemTypePolicy.Stock : ItemTypePolicy.Service;
                // New items pass null here, and existing items pass their stored type.
                AddComposition(_isNewItem ? new int?() : new int?(h.ItemType));
                // A new item still on the Stock default while goods features are hidden is shown
                // as Service. Stored items keep their own type.
                var typeForUi = _isNewItem && !businessGoods && h.ItemType == ItemTypePolicy.Stock
                    ? defaultItemType
                    : h.ItemType;
                _cmbType.SelectedValue = typeForUi;
                // If the value is not in the type list, SelectedValue stays null and the default
                // type is used. SelectLookupId then makes the same choice by item.
                if (_cmbType.SelectedValue == null)
                {
                    _cmbType.SelectedValue = defaultItemType;
                }

                SelectLookupId(_cmbType, typeForUi);
                if (_cmbType.SelectedItem == null)
                {
                    SelectLookupId(_cmbType, defaultItemType);
                }
                _chkActive.IsChecked = h.IsActive;
                if (_chkShowInPos != null)
                {
                    _chkShowInPos.IsChecked = h.ShowInPos;
                }
                _chkVatExempt.IsChecked = h.VatExempt;
                // An unset VAT rate shows as empty instead of zero.
                _txtVatRate.Text = h.VatRatePercent.HasValue ? DaqiqDecimalPrecision.FormatSmart(h.VatRatePercent.Value) : MelroliaUiStrings.CpEmpty;

                _unitRows.Clear();
                _deletedUnitRows.Clear();
                foreach (var u in _aggregate.Units)
                {
                    var row = new ItemEditorUnitRow
                    {
                        ItemUnitId = u.ItemUnitId,
                        RowState = u.RowState,
                        UnitId = u.UnitId,
                        UnitName = u.UnitName,
                        PrimaryBarcode = u.PrimaryBarcode,
                        UnitFactor = u.UnitFactor,
                        PurPrice = u.PurPrice,
                        SalePrice1 = u.SalePrice1,
                        SalePrice2 = u.SalePrice2,
                        SalePrice3 = u.SalePrice3,
                        SalePrice4 = u.SalePrice4,
                        Color = u.Color,
                        Size = u.Size,
                        IsDefault = u.IsDefault,
                        Notes = u.Notes,
                        Alternates = u.AlternateBarcodes.Select(x => new ItemUnitAltBarcodeDto { Barcode = x.Barcode, Notes = x.Notes }).ToList()
                    };
                    row.LoadSerialPolicy(u.TracksSerial, u.SerialRequiredOnIn, u.SerialRequiredOnOut, u.WarrantyMonths);
                    // The serial policy is loaded first, then the row is told to accept the loaded
                    // state. This way the setup does not mark the row as edited.
                    row.AcceptLoadedState(u.RowState);
                    _unitRows.Add(row);
                }

                LoadUnitWarrantyPolicies(_aggregate.Header.ItemId);
                if (_chkPackagingMaterial != null)
                {
                    var catName = (_cmbCategory.SelectedItem as ItemEditorLookupItem)?.Name ?? MelroliaUiStrings.CpEmpty;
                    // Unit names are joined with " | ", for example "Box | Piece", and passed with
                    // the category name to the packaging-material check.
                    var unitName = string.Join(" | ", _unitRows.Select(x => x.UnitName ?? MelroliaUiStrings.CpEmpty));
                    _chkPackagingMaterial.IsChecked = ResolvedInvoiceItemBehavior.CheckIsPackagingMaterial(catName, unitName, null);
                }

                // The extra identity section opens if any of these optional fields holds a value,
                // so that it is not hidden on items that use it.
                var isAdvancedItem = !string.IsNullOrWhiteSpace(h.LatinName)
                    || h.UseLatinAsDefault
                    || h.VatExempt
                    || h.VatRatePercent.HasValue
                    || (_chkPackagingMaterial?.IsChecked == true);

                ApplyIdentityExtraExpanded(isAdvancedItem);
                _storeRows.Clear();
                _deletedStoreRows.Clear();
                foreach (var level in _aggregate.StoreLevels)
                {
                    _storeRows.Add(new ItemEditorStoreRow
                    {
                        StoreId = level.StoreId,
                        ItemUnitId = level.ItemUnitId,
                        RowState = level.RowState,
                        OpeningQty = level.OpeningQty,
                        OriginalOpeningQty = level.OriginalOpeningQty,
                        CurrentQty = level.CurrentQty,
                        MinQty = level.MinQty,
                        MaxQty = level.MaxQty,
                        ReorderQty = level.ReorderQty
                    });
                }

                var acc = _aggregate.OperationalAccounts ?? new ItemOperationalAccountsDto();
                // Older rows can carry chart ids filtered out of the visible family.
                AddAccountOption(_cmbRevenueAcc, acc.RevenueAccountId);
                AddAccountOption(_cmbExpenseAcc, acc.ExpenseAccountId);
                AddAccountOption(_cmbRawMatInvAcc, acc.RawMaterialInventoryAccountId);
                _cmbRevenueAcc.SelectedValue = acc.RevenueAccountId;
                _cmbExpenseAcc.SelectedValue = acc.ExpenseAccountId;
                _cmbCostCenter.SelectedValue = acc.CostCenterId;
                _cmbRawMatInvAcc.SelectedValue = acc.RawMaterialInventoryAccountId;
                // The accounts checkbox is ticked only when the record is active and at least one
                // account value is set.
                _chkAccActive.IsChecked = acc.IsActive && acc.HasAnyValue;
                UpdateDirectExpenseCheck();
                _txtAccNotes.Text = acc.Notes ?? MelroliaUiStrings.CpEmpty;

                _compositionVms.Clear();
                // Despite the name, this set gathers component item-unit ids from every
                // composition line. LoadComponentCosts uses it to fetch their costs.
                var parentsWithBundles = new HashSet<int>();
                foreach (var c in _aggregate.Compositions ?? new List<ItemCompositionDto>())
                {
                    // Null entries and entries with mode None are skipped and never reach the
                    // bundle or recipe views.
                    if (c == null || c.Mode == MelroliaItemCompositionModes.None)
                    {
                        continue;
                    }

                    var vm = new ItemEditorCompositionVm
                    {
                        CompositionId = c.CompositionId,
                        Mode = c.Mode,
                        ParentItemUnitId = c.ParentItemUnitId,
                        Name = c.Name,
                        OutputQty = c.OutputQty,
                        BundleSalePrice = c.BundleSalePrice,
                        IsActive = c.IsActive,
                        PickerCaption = c.PickerCaption,
                        SaleVariantCode = c.SaleVariantCode,
                        SaleVariantBarcode = c.SaleVariantBarcode,
                        HeaderNotes = c.Notes
                    };
                    foreach (var line in c.Lines)
                    {
                        parentsWithBundles.Add(line.ComponentItemUnitId);
                        vm.Lines.Add(new ItemEditorCompositionLineVm
                        {
                            ComponentItemUnitId = line.ComponentItemUnitId,
                            Qty = line.Qty,
                            WastePct = line.WastePct,
                            SortOrder = line.SortOrder,
                            PricingMode = line.PricingMode,
                            LineDiscountPct = line.LineDiscountPct,
                            LineDiscountValue = line.LineDiscountValue,
                            IsFree = line.IsFree,
                            Notes = line.Notes
                        });
                    }

                    HookCompositionVm(vm);
                    _compositionVms.Add(vm);
                }

                LoadComponentCosts(parentsWithBundles);
                _bundlesView?.Refresh();
                _recipesView?.Refresh();
                if (_bundleLinesGrid != null)
                {
                    _bundleLinesGrid.ItemsSource = null;
                }
                // The line grids are detached before the first bundle and recipe are selected, so
                // lines from the previously bound item are not left on screen.
                _compositionLinesGrid.ItemsSource = null;
                if (_bundlesGrid != null && _bundlesView != null && _bundlesView.Count > 0)
                {
                    _bundlesGrid.SelectedIndex = 0;
                }

                if (_compositionsGrid != null && _recipesView != null && _recipesView.Count > 0)
                {
                    _compositionsGrid.SelectedIndex = 0;
                }
                RefreshTabHeaders();
                RefreshBundleCostSummary();
                SyncRecipeCost(false, false);

                _scaleRows.Clear();
                _originalScaleKeys.Clear();
                foreach (var profile in _aggregate.ScaleSettings ?? new List<ItemScaleSettingDto>())
                {
                    // The original scale keys join the unit id and profile id, for example unit 12
                    // with profile 3 gives "12|3". They hold the settings as first loaded.
                    _originalScaleKeys.Add(profile.ItemUnitId + "|" + profile.ScaleProfileId);
                    _scaleRows.Add(new ItemEditorScaleRow
                    {
                        ItemUnitId = profile.ItemUnitId,
                        ScaleProfileId = profile.ScaleProfileId,
                        ScalePlu = profile.ScalePlu,
                        LabelPrintName = profile.LabelPrintName,
                        AcceptScaleLabel = profile.AcceptScaleLabel,
                        AllowManualSale = profile.AllowManualSale,
                        PreventMergeLines = profile.PreventMergeLines,
                        PriceSource = profile.PriceSource,
                        IsActive = profile.IsActive,
                        Notes = profile.Notes
                    });
                }

                var pharm = _aggregate.Pharmacy ?? new ItemPharmacyProfileDto();
                _phEnabled.IsChecked = pharm.IsEnabled;
                _phScientific.Text = pharm.ScientificName ?? MelroliaUiStrings.CpEmpty;
                _phIngredient.Text = pharm.ActiveIngredient ?? MelroliaUiStrings.CpEmpty;
                _phConcentration.Text = pharm.Concentration ?? MelroliaUiStrings.CpEmpty;
                _phAlternatives.Text = pharm.Alternatives ?? MelroliaUiStrings.CpEmpty;
                _phDosage.Text = pharm.Dosage ?? MelroliaUiStrings.CpEmpty;
                _phManufacturer.Text = pharm.Manufacturer ?? MelroliaUiStrings.CpEmpty;
                _phCompany.Text = pharm.PharmaCompany ?? MelroliaUiStrings.CpEmpty;
                _phForm.Text = pharm.PharmaForm ?? MelroliaUiStrings.CpEmpty;
                _phCategory.Text = pharm.PharmaCategory ?? MelroliaUiStrings.CpEmpty;
                _phStorage.Text = pharm.StorageConditions ?? MelroliaUiStrings.CpEmpty;
                _phNotes.Text = pharm.Notes ?? MelroliaUiStrings.CpEmpty;
                // Zero or negative alert days are shown as empty.
                _phAlertDays.Text = pharm.DefaultExpiryAlertDays > 0 ? pharm.DefaultExpiryAlertDays.ToString() : MelroliaUiStrings.CpEmpty;
                _phPrescription.IsChecked = pharm.PrescriptionRequired;
                _phControlled.IsChecked = pharm.ControlledDrug;
                _phCold.IsChecked = pharm.ColdStorage;
                // Pending media is reset for every bind. The preview is cleared here and filled
                // again only by LoadItemImage.
                _aggregate.Media = new PendingItemMediaDto();
                _imagePreview.Source = null;
                SyncUnitLookup();
                LoadFromAggregate();
                RefreshVisibility();
                HideIssues();
            }
            finally
            {
                _suppressDirty = false;
                FormKit.ClearFieldError(_txtName);
                FormKit.ClearFieldError(_cmbCategory);
                _tracker.Reset();
            }
        }

        /// <summary>
        /// Shows the saved image for the item if its file exists. IO, access, unsupported-format
        /// and file-format errors leave the preview empty, and any other exception reaches the
        /// caller.
        /// </summary>
        private void LoadItemImage(int itemId)
        {
            try
            {
                var path = MelroliaItemImageService.GetImagePath(itemId);
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    var b = new BitmapImage();
                    b.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the bitmap does not hold the
                    // file open afterwards.
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    b.UriSource = new Uri(path);
                    b.EndInit();
                    _imagePreview.Source = b;
                }
            }
            catch (System.IO.IOException)
            {
                _imagePreview.Source = null;
            }
            catch (System.UnauthorizedAccessException)
            {
                _imagePreview.Source = null;
            }
            catch (NotSupportedException)
            {
                _imagePreview.Source = null;
            }
            catch (FileFormatException)
            {
                _imagePreview.Source = null;
            }
        }

        /// <summary>
        /// Appends a new unit row with the next negative temporary id, factor 1 and both
        /// serial-required flags on. It is marked default only when it is the first row.
        /// </summary>
        private void AddUnitRow()
        {
            var row = new ItemEditorUnitRow
            {
                ItemUnitId = _tempIdCounter--,
                RowState = ItemEditRowState.Added,
                UnitFactor = 1m,
                SerialRequiredOnIn = true,
                SerialRequiredOnOut = true,
                IsDefault = _unitRows.Count == 0
            };
            _unitRows.Add(row);
            SyncUnitLookup();
        }

        /// <summary>
        /// Gives a unit row the next numeric barcode that no other row uses. The target row is the
        /// grid selection, or the single row when exactly one exists.
        /// </summary>
        private void GenerateUnitBarcode()
        {
            var row = (_unitsGrid.SelectedItem as ItemEditorUnitRow) ?? (_unitRows.Count == 1 ? _unitRows[0] : null);
            if (row == null)
            {
                ShowIssue(MelroliaUiStrings.ItemEditorSelectUnitRow);
                return;
            }

            // Replacing an existing barcode needs the user's confirmation. Declining leaves the
            // row unchanged.
            if (!string.IsNullOrWhiteSpace(row.PrimaryBarcode)
                && !MelroliaDialogs.Confirm(this, MelroliaUiStrings.ItemEditorRemoveUnitConfirmTitle,
                    MelroliaUiStrings.ItemEditorRemoveUnitConfirmMain + row.PrimaryBarcode + MelroliaUiStrings.MsgPeriod, MelroliaUiStrings.CpYesNo))
            {
                return;
            }

            try
            {
                var generator = new global::RalveDor.Item();
                var candidate = generator.GenerateNextNumericBarcode();
                // Used barcodes are compared trimmed and case-insensitively. The set holds the
                // primary barcodes of other rows and the alternates of every row, the target's
                // included.
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in _unitRows)
                {
                    if (!ReferenceEquals(r, row) && !string.IsNullOrWhiteSpace(r.PrimaryBarcode))
                    {
                        used.Add(r.PrimaryBarcode.Trim());
                    }

                    foreach (var alt in r.Alternates)
                    {
                        if (!string.IsNullOrWhiteSpace(alt.Barcode))
                        {
                            used.Add(alt.Barcode.Trim());
                        }
                    }
                }

                var guard = 0;
                // The candidate is stepped forward while it collides with a used barcode, for at
                // most 1000 increments. Whatever value it holds then is assigned.
                while (used.Contains(candidate) && guard++ < 1000)
                {
                    candidate = generator.IncrementNumericBarcode(candidate);
                }

                row.PrimaryBarcode = candidate;
                // The row is marked touched so the change is tracked and saved, and the unit
                // lookup is synced with the new barcode.
                row.MarkTouched();
                SyncUnitLookup();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, MelroliaUiStrings.CpRegenerateBarcode, handlingAction: MelroliaUiStrings.AdminContextBarcodeSeed);
                ShowIssue(MelroliaUiStrings.ItemEditorBarcodeGenerateFail);
            }
        }
    }
}
