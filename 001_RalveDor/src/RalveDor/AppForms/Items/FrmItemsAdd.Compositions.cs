/*
 * Drives the bundle and recipe composition tabs and the default account settings of the item form.
 * The data lives in the shared _advancedConfigData tables for account settings, composition
 * headers and composition lines. LoadAdvancedData fills those tables, RefreshAdvancedUi rebuilds
 * the lookup tables and binds them to editors, and RefreshCompositionPanel shows one composition
 * type through a filtered DataView over the line table. Type 1 drives the bundle editors and type
 * 2 the recipe editors. While _advancedUiBinding is set, SaveAccountSettings and
 * RefreshCompositionPanel return at once. ValidateCompositions posts pending grid edits,
 * recomputes lines and rejects the item when both types have data, or when a type with data lacks
 * a parent unit or positive-quantity lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.Classes;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {
        /// <summary>
        /// Builds an empty, typed schema for composition lines. It is the grid source when no
        /// composition is loaded or when fields are reset. Each call returns a new table, so the
        /// bundle grid and the recipe grid never share one.
        /// </summary>
        private DataTable CreateCompositionLineTable()
        {
            return new DataTable(Localization2.UiStrings.CompositionLinesTable())
            {
                Columns =
                {
                    { Localization2.UiStrings.CompositionLineIdField(), typeof(int) },
                    { Localization2.UiStrings.ParentItemUnitIdField(), typeof(int) },
                    { Localization2.UiStrings.CompositionTypeField(), typeof(int) },
                    { Localization2.UiStrings.ChildItemUnitIdField(), typeof(int) },
                    { Localization2.UiStrings.ChildItemCodeField(), typeof(string) },
                    { Localization2.UiStrings.QuantityAltField(), typeof(decimal) },
                    { Localization2.UiStrings.WastePercentField(), typeof(decimal) },
                    { Localization2.UiStrings.SortOrderField(), typeof(int) },
                    { Localization2.UiStrings.LineActiveField(), typeof(int) },
                    { Localization2.UiStrings.ConversionRateField(), typeof(decimal) },
                    { Localization2.UiStrings.CostAmountField(), typeof(decimal) },
                    { Localization2.UiStrings.CostLockedField(), typeof(bool) },
                    { Localization2.UiStrings.UnitFactorField(), typeof(decimal) },
                    { Localization2.UiStrings.NotesField(), typeof(string) }
                }
            };
        }

        /// <summary>
        /// Fetches fresh config tables and binds them without loading stored settings or
        /// compositions. LoadAdvancedData uses it when there is no saved item to read.
        /// </summary>
        private void InitAdvancedConfig()
        {
            _advancedConfigData = GetAdvancedConfigData();
            BindAdvancedConfigData(_advancedConfigData);
        }

        private void LoadAdvancedData()
        {
            // Runs while _advancedConfigData still holds the previous tables, before either branch
            // below replaces them.
            UpdateCurrentGridRows();

            // A null item, or an item id of zero or below, counts as unsaved. Only a positive id
            // is used to query stored settings and compositions.
            if (xItem == null || xItem.ItemID <= 0)
            {
                InitAdvancedConfig();
                return;
            }

            // Same fetch and bind as InitAdvancedConfig. The fresh tables must exist before the
            // two Load calls fill them with this item's stored account settings and compositions.
            _advancedConfigData = GetAdvancedConfigData();
            BindAdvancedConfigData(_advancedConfigData);
            LoadAccountSettings(xItem.ItemID, _advancedConfigData.AccountSettings);
            LoadCompositionData(xItem.ItemID, _advancedConfigData.Compositions, _advancedConfigData.CompositionLines);
        }

        /// <summary>
        /// Rebuilds the lookups and reloads every advanced editor from _advancedConfigData. Until
        /// _modernUiReady is set, calls to this method have no effect.
        /// </summary>
        private void RefreshAdvancedUi()
        {
            if (!_modernUiReady)
            {
                return;
            }

            UpdateCurrentGridRows();
            EnsureScaleSettings();
            // Lookup tables must be rebuilt before BindCompositionLookups attaches them. Binding
            // must come before LoadAccountSettingsToUi and the panel refreshes, which set
            // EditValue on those lookups.
            LoadAdvancedLookups();
            LoadScaleProfiles();
            BindCompositionLookups();
            BindScaleLookups();
            LoadAccountSettingsToUi();
            LoadScaleRow();
            // Both panels are refreshed without preselecting a default parent unit.
            RefreshCompositionPanel(1, false, false);
            RefreshCompositionPanel(2, false, false);
        }

        /// <summary>
        /// Puts the bundle and recipe header editors back to their defaults: empty name and notes,
        /// output quantity 1 and active checked. Each line grid gets a fresh empty table.
        /// Parent-unit lookups are cleared only when includeParents is true, and every control is
        /// null-checked before use.
        /// </summary>
        private void ResetCompositionFields(bool includeParents)
        {
            if (_lkpBundleParentUnit != null && includeParents)
            {
                _lkpBundleParentUnit.EditValue = null;
            }

            if (_lkpRecipeParentUnit != null && includeParents)
            {
                _lkpRecipeParentUnit.EditValue = null;
            }

            if (_txtBundleName != null)
            {
                _txtBundleName.EditValue = string.Empty;
            }

            if (_txtRecipeName != null)
            {
                _txtRecipeName.EditValue = string.Empty;
            }

            if (_spnBundleOutputQty != null)
            {
                _spnBundleOutputQty.EditValue = Decimal.One;
            }

            if (_spnRecipeOutputQty != null)
            {
                _spnRecipeOutputQty.EditValue = Decimal.One;
            }

            if (_chkBundleActive != null)
            {
                _chkBundleActive.Checked = true;
            }

            if (_chkRecipeActive != null)
            {
                _chkRecipeActive.Checked = true;
            }

            if (_memBundleNotes != null)
            {
                _memBundleNotes.EditValue = string.Empty;
            }

            if (_memRecipeNotes != null)
            {
                _memRecipeNotes.EditValue = string.Empty;
            }

            if (_gcBundleLines != null)
            {
                _gcBundleLines.DataSource = CreateCompositionLineTable().DefaultView;
            }

            // Formatting is applied after the data source swap; the recipe grid below follows the
            // same order.
            MelroliaGridDecimalFormatHelper.ApplySmartDecimalFormat(_gvBundleLines, null);

            if (_gcRecipeLines != null)
            {
                _gcRecipeLines.DataSource = CreateCompositionLineTable().DefaultView;
            }

            MelroliaGridDecimalFormatHelper.ApplySmartDecimalFormat(_gvRecipeLines, null);
        }

        /// <summary>
        /// Fills the cached lookup tables. These are the item's own units from the form, revenue
        /// and expense accounts limited to their chart roots plus the visibility clause, cost
        /// centers, and all item units from the database. The tables are only stored in fields
        /// here; BindCompositionLookups attaches them later.
        /// </summary>
        private void LoadAdvancedLookups()
        {
            _advLookupCurrentUnits = BuildCurrentUnitsTable();
            // The clause is built once and appended after the AND operator in both account
            // queries. The two queries differ only in the chart root passed to SqlPrefixCondition.
            string vsVisibilityClause = BuildAccountVisibilityClause();

            var dtRevenues = new DataTable();
            xItem.xClsDb.GetData(Localization2.UiStrings.AccountsSelectSql() + UasChartMap.SqlPrefixCondition(Localization2.UiStrings.AccountCodeField(), UasChartMap.Roots.Revenues) +
                Localization2.UiStrings.AndOperator() + vsVisibilityClause + Localization2.UiStrings.AccountsOrderSql(), null, dtRevenues);
            _advLookupRevenueAccounts = dtRevenues;

            var dtExpenses = new DataTable();
            xItem.xClsDb.GetData(Localization2.UiStrings.AccountsSelectSql() + UasChartMap.SqlPrefixCondition(Localization2.UiStrings.AccountCodeField(), UasChartMap.Roots.Expenses) +
                Localization2.UiStrings.AndOperator() + vsVisibilityClause + Localization2.UiStrings.AccountsOrderSql(), null, dtExpenses);
            _advLookupExpenseAccounts = dtExpenses;

            var dtCost = new DataTable();
            xItem.xClsDb.GetData(Localization2.UiStrings.CostCentersSelectSql(), null, dtCost);
            _advLookupCostCenters = dtCost;

            var dtUnits = new DataTable();
            // The unit query adds the item-type display case from ItemTypePolicy and binds the
            // current item id as its one parameter.
            xItem.xClsDb.GetData(Localization2.UiStrings.ItemUnitsSelectSql()
                + ItemTypePolicy.BuildSqlDisplayCase(Localization2.UiStrings.ItemTypeField())
                + Localization2.UiStrings.ItemUnitsFromSql(),
                new MySqlParameter[] { new MySqlParameter(Localization2.UiStrings.ItemIdParameter(), xItem?.ItemID ?? 0) }, dtUnits);
            _advLookupAllItemUnits = dtUnits;
        }

        /// <summary>
        /// Collects the default revenue and expense account ids of every live setting row and
        /// passes them, with the account id field, to
        /// ChartFamilyService.SqlVisibilityClauseKeeping. When that call returns null, or anything
        /// in here throws, the all-accounts clause is used so the account lookups still load.
        /// </summary>
        private string BuildAccountVisibilityClause()
        {
            try
            {
                var vrAncestorRoots = new List<int>();
                // On first load _advancedConfigData can still be null; the list then stays empty.
                DataTable dtAccountSettings = _advancedConfigData?.AccountSettings;

                if (dtAccountSettings != null)
                {
                    foreach (DataRow vrSetting in dtAccountSettings.Rows)
                    {
                        if (!IsLiveRow(vrSetting))
                        {
                            continue;
                        }

                        // Column presence is checked for each row. A table lacking one of the
                        // columns simply adds nothing for it.
                        if (dtAccountSettings.Columns.Contains(Localization2.UiStrings.DefaultRevenueAccountField()))
                        {
                            vrAncestorRoots.Add(ToIntOrDefault(vrSetting[Localization2.UiStrings.DefaultRevenueAccountField()], 0));
                        }

                        if (dtAccountSettings.Columns.Contains(Localization2.UiStrings.DefaultExpenseAccountField()))
                        {
                            vrAncestorRoots.Add(ToIntOrDefault(vrSetting[Localization2.UiStrings.DefaultExpenseAccountField()], 0));
                        }
                    }
                }

                return ChartFamilyService.SqlVisibilityClauseKeeping(Localization2.UiStrings.AccountIdField(), vrAncestorRoots)
                       ?? Localization2.UiStrings.AllAccountsClause();
            }
            catch (Exception)
            {
                return Localization2.UiStrings.AllAccountsClause();
            }
        }

        /// <summary>
        /// Builds the lookup of the item's own units from the form's Dt_Units table rather than
        /// from the database. Each output row holds the unit id, a label made of the item name and
        /// unit name, and the trimmed barcode. With no units table, an empty three-column table is
        /// returned.
        /// </summary>
        private DataTable BuildCurrentUnitsTable()
        {
            var dt = new DataTable();
            dt.Columns.Add(Localization2.UiStrings.UnitIdField(), typeof(int));
            dt.Columns.Add(Localization2.UiStrings.DisplayNameField(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.BarcodeField(), typeof(string));

            if (xItem?.Dt_Units == null)
            {
                return dt;
            }

            try
            {
                // Pending edits in the unit grid are committed first, so labels and barcodes
                // reflect what was typed. A disposed grid or an invalid operation is ignored, and
                // the rows are read as they are.
                if (GvUnit != null && GvUnit.GridControl != null && !GvUnit.GridControl.IsDisposed)
                {
                    GvUnit.CloseEditor();
                    GvUnit.UpdateCurrentRow();
                }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }

            string itemName = TxtItemName?.Text?.Trim() ?? string.Empty;

            // Iterates over a copied list of rows, so changes to Dt_Units during the loop do not
            // break enumeration.
            foreach (DataRow vrSourceRow in xItem.Dt_Units.Rows.Cast<DataRow>().ToList())
            {
                if (vrSourceRow == null)
                {
                    continue;
                }

                try
                {
                    // Deleted rows cannot be read and detached rows have no table, so both are
                    // skipped.
                    if (vrSourceRow.RowState == DataRowState.Deleted || vrSourceRow.RowState == DataRowState.Detached ||
                        vrSourceRow.Table == null)
                    {
                        continue;
                    }

                    int unitCode = vrSourceRow.Table.Columns.Contains(Localization2.UiStrings.UnitIdField()) ? ToIntOrDefault(vrSourceRow[Localization2.UiStrings.UnitIdField()], 0) : 0;
                    string unitName = vrSourceRow.Table.Columns.Contains(Localization2.UiStrings.ItemNameField())
                        ? Convert.ToString(vrSourceRow[Localization2.UiStrings.ItemNameField()])?.Trim() ?? string.Empty
                        : string.Empty;
                    string barcodeValue = vrSourceRow.Table.Columns.Contains(Localization2.UiStrings.BarcodeField())
                        ? Convert.ToString(vrSourceRow[Localization2.UiStrings.BarcodeField()])?.Trim() ?? string.Empty
                        : string.Empty;

                    // A row with neither a unit id nor a name carries nothing to show.
                    if (unitCode == 0 && string.IsNullOrWhiteSpace(unitName))
                    {
                        continue;
                    }

                    // Example: item name "Tea" and unit name "Box" give "Tea", the separator, then
                    // "Box". With an empty unit name the label is just "Tea"; with an empty item
                    // name it is just "Box".
                    string rowLabel = string.IsNullOrWhiteSpace(itemName)
                        ? unitName
                        : string.IsNullOrWhiteSpace(unitName)
                            ? itemName
                            : itemName + Localization2.UiStrings.NameSeparator() + unitName;

                    // Reached only when both names are blank, as for a row that has a unit id but
                    // no names. Such rows are left out.
                    if (string.IsNullOrWhiteSpace(rowLabel))
                    {
                        continue;
                    }

                    DataRow vrTarget = dt.NewRow();
                    vrTarget[Localization2.UiStrings.UnitIdField()] = unitCode;
                    vrTarget[Localization2.UiStrings.DisplayNameField()] = rowLabel;
                    vrTarget[Localization2.UiStrings.BarcodeField()] = barcodeValue;
                    dt.Rows.Add(vrTarget);
                }
                catch (RowNotInTableException) { }
                catch (DeletedRowInaccessibleException) { }
            }

            return dt;
        }

        /// <summary>
        /// Attaches the cached lookup tables to the account, cost center and parent unit editors
        /// and configures the component unit grid lookup. The binding flag stays raised throughout
        /// and is cleared in finally, even if binding throws. Must run after LoadAdvancedLookups
        /// has filled the tables.
        /// </summary>
        private void BindCompositionLookups()
        {
            _advancedUiBinding = true;
            try
            {
                BindLookUpWithColumns(_lkpDefaultRevenueAcc, _advLookupRevenueAccounts, Localization2.UiStrings.AccountValueField(), Localization2.UiStrings.DisplayNameField());
                BindLookUpWithColumns(_lkpDefaultExpenseAcc, _advLookupExpenseAccounts, Localization2.UiStrings.AccountValueField(), Localization2.UiStrings.DisplayNameField());
                BindLookUpWithColumns(_lkpDefaultCostCenter, _advLookupCostCenters, Localization2.UiStrings.CostCenterIdField(),
                    Localization2.UiStrings.DisplayNameField());
                BindItemLookUp(_lkpBundleParentUnit, _advLookupCurrentUnits);
                BindItemLookUp(_lkpRecipeParentUnit, _advLookupCurrentUnits);
                // Component lines choose from all item units loaded from the database. The parent
                // lookups above only offer the current item's own units.
                _repComponentUnits.DataSource = _advLookupAllItemUnits;
                _repComponentUnits.ValueMember = Localization2.UiStrings.UnitIdField();
                _repComponentUnits.DisplayMember = Localization2.UiStrings.DisplayNameField();
                _repComponentUnits.SearchMode = GridLookUpSearchMode.AutoSearch;
                _repComponentUnits.ImmediatePopup = true;

                // Columns are built by hand with auto-population off: a hidden id and a name
                // column filtered by "contains". Barcode, cost and price columns are added only
                // when the query result contains them.
                if (_repComponentUnits.PopupView is GridView popup)
                {
                    popup.OptionsView.ShowGroupPanel = false;
                    popup.OptionsView.ShowColumnHeaders = true;
                    popup.OptionsView.ShowAutoFilterRow = true;
                    popup.OptionsBehavior.AutoPopulateColumns = false;
                    popup.Columns.Clear();

                    GridColumn colId = popup.Columns.AddVisible(Localization2.UiStrings.UnitIdField());
                    colId.Visible = false;

                    GridColumn colName = popup.Columns.AddVisible(Localization2.UiStrings.DisplayNameField());
                    colName.Caption = Localization2.UiStrings.ItemCaption();
                    colName.OptionsFilter.AutoFilterCondition = AutoFilterCondition.Contains;
                    colName.Width = 280;

                    if (_advLookupAllItemUnits.Columns.Contains(Localization2.UiStrings.UnitBarcodeField()))
                    {
                        GridColumn colBarcode = popup.Columns.AddVisible(Localization2.UiStrings.UnitBarcodeField());
                        colBarcode.Caption = Localization2.UiStrings.BarcodeCaption();
                        colBarcode.Width = 110;
                    }

                    if (_advLookupAllItemUnits.Columns.Contains(Localization2.UiStrings.CostField()))
                    {
                        GridColumn colCost = popup.Columns.AddVisible(Localization2.UiStrings.CostField());
                        colCost.Caption = Localization2.UiStrings.CostCaption();
                        // Cost and price share the money column format.
                        colCost.DisplayFormat.FormatType = FormatType.Numeric;
                        colCost.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
                        colCost.Width = 95;
                    }

                    if (_advLookupAllItemUnits.Columns.Contains(Localization2.UiStrings.PriceField()))
                    {
                        GridColumn colPrice = popup.Columns.AddVisible(Localization2.UiStrings.PriceField());
                        colPrice.Caption = Localization2.UiStrings.PriceCaption();
                        colPrice.DisplayFormat.FormatType = FormatType.Numeric;
                        colPrice.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
                        colPrice.Width = 95;
                    }

                    // Best-fit runs after all columns are added, with 100 as the width argument.
                    MelroliaUiPerformanceHelper.SafeBestFitColumns(popup, Localization2.UiStrings.UnitNameColumn(), 100);
                }
            }
            finally
            {
                _advancedUiBinding = false;
            }
        }

        /// <summary>
        /// Copies the first editable account setting row into the account editors while the binding
        /// flag is set. When there is no such row, the editors are left untouched.
        /// ResolveUnitExclusivity is applied to the row first, so the values shown are the ones
        /// left after that step.
        /// </summary>
        private void LoadAccountSettingsToUi()
        {
            _advancedUiBinding = true;
            try
            {
                DataRow settingRow = _advancedConfigData.AccountSettings.Rows.Cast<DataRow>().FirstOrDefault(IsEditableRow);
                if (settingRow == null)
                {
                    return;
                }

                ResolveUnitExclusivity(settingRow);

                int revenueAccountId = ToIntOrDefault(settingRow[Localization2.UiStrings.DefaultRevenueAccountField()], 0);
                int expenseAccountId = ToIntOrDefault(settingRow[Localization2.UiStrings.DefaultExpenseAccountField()], 0);
                int costCenterId = ToIntOrDefault(settingRow[Localization2.UiStrings.DefaultCostCenterField()], 0);

                // Ids of zero or below are shown as an empty lookup.
                _lkpDefaultRevenueAcc.EditValue = revenueAccountId <= 0 ? null : (object)revenueAccountId;
                _lkpDefaultExpenseAcc.EditValue = expenseAccountId <= 0 ? null : (object)expenseAccountId;
                _lkpDefaultCostCenter.EditValue = costCenterId <= 0 ? null : (object)costCenterId;
                _memAccountNotes.EditValue = ToStringOrEmpty(settingRow[Localization2.UiStrings.NotesField()]);
                // Active is checked only when the column exists, holds a value and converts to
                // true, so DBNull leaves it unchecked. Composition headers do the opposite and
                // treat DBNull as active.
                _chkAccountActive.Checked = settingRow.Table.Columns.Contains(Localization2.UiStrings.IsActiveField()) &&
                                            settingRow[Localization2.UiStrings.IsActiveField()] != DBNull.Value && Convert.ToBoolean(settingRow[Localization2.UiStrings.IsActiveField()]);
            }
            finally
            {
                _advancedUiBinding = false;
            }
        }

        /// <summary>
        /// Writes the account editors back into the first active setting row. It does nothing while
        /// editors are being populated or when no active row exists.
        /// </summary>
        private void SaveAccountSettings()
        {
            if (_advancedUiBinding)
            {
                return;
            }

            UpdateCurrentGridRows();
            DataRow settingRow = _advancedConfigData.AccountSettings.Rows.Cast<DataRow>().FirstOrDefault(IsActiveRow);
            if (settingRow == null)
            {
                return;
            }

            // The row is tied to the current item id, or to 0 when there is no item.
            settingRow[Localization2.UiStrings.SettingItemIdField()] = xItem?.ItemID ?? 0;

            // Clear mode resets every default to 0, the notes to empty and the row to inactive. It
            // returns before any editor is read.
            if (_chkClearAccountData != null && _chkClearAccountData.Checked)
            {
                settingRow[Localization2.UiStrings.DefaultRevenueAccountField()] = 0;
                settingRow[Localization2.UiStrings.DefaultExpenseAccountField()] = 0;
                settingRow[Localization2.UiStrings.DefaultCostCenterField()] = 0;
                settingRow[Localization2.UiStrings.NotesField()] = string.Empty;
                settingRow[Localization2.UiStrings.IsActiveField()] = false;
                if (settingRow.Table.Columns.Contains(Localization2.UiStrings.ExpenseOnlyField()))
                {
                    settingRow[Localization2.UiStrings.ExpenseOnlyField()] = false;
                }

                return;
            }

            int revenueAccountId = GetLookupId(_lkpDefaultRevenueAcc);
            int expenseAccountId = GetLookupId(_lkpDefaultExpenseAcc);
            // Revenue and expense defaults exclude each other: if both are chosen, revenue is kept
            // and the expense lookup is cleared. Example: revenue 501 and expense 702 are saved as
            // 501 and 0.
            if (revenueAccountId > 0 && expenseAccountId > 0)
            {
                expenseAccountId = 0;
                ClearLookupSelection(_lkpDefaultExpenseAcc);
            }

            settingRow[Localization2.UiStrings.DefaultRevenueAccountField()] = revenueAccountId;
            settingRow[Localization2.UiStrings.DefaultExpenseAccountField()] = expenseAccountId;
            settingRow[Localization2.UiStrings.DefaultCostCenterField()] = GetLookupId(_lkpDefaultCostCenter);
            settingRow[Localization2.UiStrings.NotesField()] = Convert.ToString(_memAccountNotes.EditValue) ?? string.Empty;
            settingRow[Localization2.UiStrings.IsActiveField()] = _chkAccountActive != null && _chkAccountActive.Checked;
            if (settingRow.Table.Columns.Contains(Localization2.UiStrings.ExpenseOnlyField()))
            {
                // Expense-only is true only when an expense account is set and no revenue account
                // is. After the rule above, that is the same as expenseAccountId > 0.
                settingRow[Localization2.UiStrings.ExpenseOnlyField()] = expenseAccountId > 0 && !(revenueAccountId > 0);
            }

            // Applied again to the updated row, as it is when loading the editors.
            ResolveUnitExclusivity(settingRow);
        }

        /// <summary>
        /// Reports whether a composition type has any content. Content means a non-blank name or
        /// notes, an output quantity other than 1, or any live line of that type under any parent
        /// unit. A null editor value falls back to EmptyValueText before trimming.
        /// </summary>
        private bool IsCompositionDirty(int compositionType)
        {
            UpdateCurrentGridRows();

            TextEdit nameEditor = compositionType == 1 ? _txtBundleName : _txtRecipeName;
            SpinEdit outputQtyEditor = compositionType == 1 ? _spnBundleOutputQty : _spnRecipeOutputQty;
            BaseEdit notesMemo = compositionType == 1 ? (BaseEdit)_memBundleNotes : _memRecipeNotes;

            object nameVal = nameEditor?.EditValue ?? Localization2.UiStrings.EmptyValueText();
            string name = Convert.ToString(nameVal).Trim();

            object notesVal = notesMemo?.EditValue ?? Localization2.UiStrings.EmptyValueText();
            string notes = Convert.ToString(notesVal).Trim();

            // A missing or unparseable output quantity is read as 1, which counts as unchanged.
            decimal output = ParseDecimalOrDefault(outputQtyEditor?.EditValue, Decimal.One);

            bool hasHeader = !string.IsNullOrWhiteSpace(name) ||
                             !string.IsNullOrWhiteSpace(notes) ||
                             output != Decimal.One;

            // Lines count whatever their parent unit or quantity, unlike in HasParentUnitLines.
            bool hasLines = _advancedConfigData != null &&
                            _advancedConfigData.CompositionLines.Rows.Cast<DataRow>().Any(r =>
                                IsLiveRow(r) &&
                                ToIntOrDefault(r[Localization2.UiStrings.CompositionTypeField()], 0) == compositionType);

            return hasHeader || hasLines;
        }

        /// <summary>
        /// Takes the type chosen in the type lookup when it has a value, otherwise the stored item
        /// type, otherwise 0. ItemTypePolicy then decides whether that type is stock tracked.
        /// </summary>
        private bool IsStockTrackedType()
        {
            int selectedType = LkpType?.EditValue != null ? Convert.ToInt32(LkpType.EditValue) : xItem?.ItemType ?? 0;
            return ItemTypePolicy.IsStockTracked(selectedType);
        }

        /// <summary>
        /// True when any live line of the given type belongs to the parent unit; quantity is
        /// ignored. A parent id of zero or below, or a missing line table, gives false.
        /// </summary>
        private bool HasCompositionLines(int compositionType, int parentItemUnitId)
        {
            if (parentItemUnitId <= 0 || _advancedConfigData?.CompositionLines == null)
            {
                return false;
            }

            return _advancedConfigData.CompositionLines.Rows.Cast<DataRow>().Any(r =>
                IsLiveRow(r) &&
                ToIntOrDefault(r[Localization2.UiStrings.CompositionTypeField()], 0) == compositionType &&
                ToIntOrDefault(r[Localization2.UiStrings.ParentItemUnitIdField()], 0) == parentItemUnitId);
        }

        /// <summary>
        /// Like HasCompositionLines, but counts only lines whose quantity is above zero. A line
        /// with quantity 0 or a blank quantity does not satisfy validation.
        /// </summary>
        private bool HasParentUnitLines(int compositionType, int parentItemUnitId)
        {
            if (parentItemUnitId <= 0 || _advancedConfigData?.CompositionLines == null)
            {
                return false;
            }

            return _advancedConfigData.CompositionLines.Rows.Cast<DataRow>().Any(r =>
                IsLiveRow(r) &&
                ToIntOrDefault(r[Localization2.UiStrings.CompositionTypeField()], 0) == compositionType &&
                ToIntOrDefault(r[Localization2.UiStrings.ParentItemUnitIdField()], 0) == parentItemUnitId &&
                ParseDecimalOrDefault(r[Localization2.UiStrings.QuantityAltField()], Decimal.Zero) > Decimal.Zero);
        }

        /// <summary>
        /// Returns false on the first problem and moves the user to the failing tab and control.
        /// Pending edits in both line grids are closed, posted and committed first. Lines of both
        /// types are then validated and refreshed, so the dirty checks below see current data.
        /// </summary>
        private bool ValidateCompositions()
        {
            EnsureCompositionColumns();
            _gvBundleLines?.CloseEditor();
            _gvBundleLines?.PostEditor();
            _gvBundleLines?.UpdateCurrentRow();
            _gvRecipeLines?.CloseEditor();
            _gvRecipeLines?.PostEditor();
            _gvRecipeLines?.UpdateCurrentRow();

            ValidateCompositionLines(1);
            ValidateCompositionLines(2);
            RefreshCompositionLines(1);
            RefreshCompositionLines(2);

            bool needValidateBundle = IsCompositionDirty(1);
            bool needValidateRecipe = IsCompositionDirty(2);
            // Only one composition kind may hold data for an item. When both do, the bundle tab is
            // shown.
            if (needValidateBundle && needValidateRecipe)
            {
                xClsMain.ShowValidationAlert(Localization2.UiStrings.BundleRecipeConflictMessage());
                _mainTabs.SelectedTabPage = _pageBundles;
                return false;
            }

            if (needValidateBundle)
            {
                // Both values are read before the checks. A missing parent (id 0) is reported
                // before missing lines.
                int parentUnitId = GetLookupId(_lkpBundleParentUnit);
                bool hasLines = HasParentUnitLines(1, parentUnitId);

                if (parentUnitId == 0)
                {
                    xClsMain.ShowValidationAlert(Localization2.UiStrings.BundleParentRequiredMessage());
                    _mainTabs.SelectedTabPage = _pageBundles;
                    _lkpBundleParentUnit?.Focus();
                    return false;
                }

                // Lines must belong to the chosen parent unit and have a positive quantity. Lines
                // left under another parent do not count.
                if (!hasLines)
                {
                    xClsMain.ShowValidationAlert(Localization2.UiStrings.BundleLinesRequiredMessage());
                    _mainTabs.SelectedTabPage = _pageBundles;
                    _gvBundleLines?.Focus();
                    return false;
                }
            }

            // Same checks for the recipe. Because of the conflict check above, this runs with a
            // dirty recipe only when the bundle is clean.
            if (needValidateRecipe)
            {
                int parentUnitId = GetLookupId(_lkpRecipeParentUnit);
                bool hasLines = HasParentUnitLines(2, parentUnitId);

                if (parentUnitId == 0)
                {
                    xClsMain.ShowValidationAlert(Localization2.UiStrings.RecipeParentRequiredMessage());
                    _mainTabs.SelectedTabPage = _pageRecipes;
                    _lkpRecipeParentUnit?.Focus();
                    return false;
                }

                if (!hasLines)
                {
                    xClsMain.ShowValidationAlert(Localization2.UiStrings.RecipeLinesRequiredMessage());
                    _mainTabs.SelectedTabPage = _pageRecipes;
                    _gvRecipeLines?.Focus();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Shows one composition type: it finds the header, fills the header editors, recalculates
        /// lines and binds the grid to a view of that parent's lines. It returns at once while the
        /// binding flag is set. It also raises the flag itself, so a reentrant call made during its
        /// own editor writes returns early.
        /// </summary>
        private void RefreshCompositionPanel(int compositionType, bool focusFirstButton = false, bool readOnlyMode = false)
        {
            if (_advancedUiBinding)
            {
                return;
            }

            UpdateCurrentGridRows();

            GridLookUpEdit parentLookup = compositionType == 1 ? _lkpBundleParentUnit : _lkpRecipeParentUnit;
            TextEdit nameEditor = compositionType == 1 ? _txtBundleName : _txtRecipeName;
            SpinEdit outputQtyEditor = compositionType == 1 ? _spnBundleOutputQty : _spnRecipeOutputQty;
            CheckEdit activeEditor = compositionType == 1 ? _chkBundleActive : _chkRecipeActive;
            MemoEdit notesMemo = compositionType == 1 ? _memBundleNotes : _memRecipeNotes;
            GridControl gridControl = compositionType == 1 ? _gcBundleLines : _gcRecipeLines;
            _advancedUiBinding = true;
            try
            {
                int resolvedParentId = GetLookupId(parentLookup);
                DataRow header = null;
                int loadParentId = 0;

                // First choice is the header that matches both the selected parent unit and the
                // type.
                if (resolvedParentId > 0)
                {
                    loadParentId = resolvedParentId;
                    header = _advancedConfigData.Compositions.AsEnumerable().FirstOrDefault(r =>
                        ToIntOrDefault(r[Localization2.UiStrings.ParentItemUnitIdField()], 0) == resolvedParentId &&
                        ToIntOrDefault(r[Localization2.UiStrings.CompositionTypeField()], 0) == compositionType);
                }

                // Fallback is the first header of this type for any parent; that parent is then
                // pushed into the lookup so the lookup and the grid agree. Example: with the
                // lookup empty and type 2 headers for parents 12 and 15, whichever comes first in
                // table order is loaded and the lookup is set to its parent.
                if (header == null)
                {
                    header = _advancedConfigData.Compositions.AsEnumerable().FirstOrDefault(r =>
                        ToIntOrDefault(r[Localization2.UiStrings.CompositionTypeField()], 0) == compositionType);
                    if (header != null)
                    {
                        loadParentId = ToIntOrDefault(header[Localization2.UiStrings.ParentItemUnitIdField()], 0);
                        if (parentLookup != null && loadParentId > 0 && !Equals(parentLookup.EditValue, loadParentId))
                        {
                            parentLookup.EditValue = loadParentId;
                        }
                    }
                }

                // With no header at all and focusFirstButton set, the first of the item's own
                // units is preselected as parent.
                if (header == null && focusFirstButton && parentLookup != null && _advLookupCurrentUnits != null && _advLookupCurrentUnits.Rows.Count > 0)
                {
                    loadParentId = ToIntOrDefault(_advLookupCurrentUnits.Rows[0][Localization2.UiStrings.UnitIdField()], 0);
                    if (loadParentId > 0)
                    {
                        parentLookup.EditValue = loadParentId;
                    }
                }

                // With no header, the grid gets an empty table and the editors return to defaults.
                // The parent lookup is cleared only if no parent was found or preselected.
                if (header == null)
                {
                    gridControl.DataSource = CreateCompositionLineTable().DefaultView;

                    if (parentLookup != null && loadParentId <= 0)
                    {
                        parentLookup.EditValue = null;
                    }

                    nameEditor.EditValue = string.Empty;
                    outputQtyEditor.EditValue = Decimal.One;
                    activeEditor.Checked = true;
                    notesMemo.EditValue = string.Empty;
                    return;
                }

                nameEditor.EditValue = ToStringOrEmpty(header[Localization2.UiStrings.CompositionNameField()]);
                outputQtyEditor.EditValue = ParseDecimalOrDefault(header[Localization2.UiStrings.OutputQuantityField()], Decimal.One);
                // A DBNull active value is shown as checked.
                activeEditor.Checked = header[Localization2.UiStrings.IsActiveField()] == DBNull.Value || Convert.ToBoolean(header[Localization2.UiStrings.IsActiveField()]);
                notesMemo.EditValue = ToStringOrEmpty(header[Localization2.UiStrings.NotesField()]);

                // Every live line of both types is recalculated, not only the ones about to be
                // shown.
                RecalculateLines(_advancedConfigData.CompositionLines);

                // The filter format receives the parent id as its first argument and the type as
                // its second. The view stays live over the shared line table.
                System.Data.DataView dv = new DataView(_advancedConfigData.CompositionLines)
                {
                    RowFilter = string.Format(
                        Localization2.UiStrings.CompositionLinesFilter(),
                        loadParentId,
                        compositionType)
                };

                gridControl.DataSource = dv;
            }
            finally
            {
                _advancedUiBinding = false;
            }
        }

        /// <summary>
        /// Cost of a component unit, taken from the all-units lookup. It uses the price column,
        /// falling back to the alternate price when the first is missing, zero or negative. An
        /// unknown unit costs 0.
        /// </summary>
        private decimal GetUnitCost(int itemUnitId)
        {
            DataRow unitRow = FindItemUnitRow(itemUnitId);
            if (unitRow == null)
            {
                return Decimal.Zero;
            }

            decimal unitCost = unitRow.Table.Columns.Contains(Localization2.UiStrings.PriceField())
                ? ParseDecimalOrDefault(unitRow[Localization2.UiStrings.PriceField()], Decimal.Zero) : Decimal.Zero;
            if (unitCost <= Decimal.Zero && unitRow.Table.Columns.Contains(Localization2.UiStrings.AlternatePriceField()))
            {
                unitCost = ParseDecimalOrDefault(unitRow[Localization2.UiStrings.AlternatePriceField()], Decimal.Zero);
            }

            return unitCost;
        }

        /// <summary>
        /// Line amount is unit cost × quantity × (1 + waste percent / 100), rounded to 3 places
        /// away from zero, with a negative quantity or percent first clamped to 0. Example: cost
        /// 2.5, quantity 4 and waste 10 give 4 × 1.10 = 4.4, then 2.5 × 4.4 = 11.000.
        /// </summary>
        private void RecalculateLineAmount(DataRow row)
        {
            if (row == null)
            {
                return;
            }

            decimal requiredQty = ParseDecimalOrDefault(row[Localization2.UiStrings.QuantityAltField()], Decimal.Zero);
            decimal openPct = ParseDecimalOrDefault(row[Localization2.UiStrings.WastePercentField()], Decimal.Zero);

            if (requiredQty < Decimal.Zero)
            {
                requiredQty = Decimal.Zero;
            }

            if (openPct < Decimal.Zero)
            {
                openPct = Decimal.Zero;
            }

            // Without a unit cost column the amount comes out as 0.
            decimal unitCost = row.Table.Columns.Contains(Localization2.UiStrings.UnitCostField())
                ? ParseDecimalOrDefault(row[Localization2.UiStrings.UnitCostField()], Decimal.Zero) : Decimal.Zero;
            decimal estimatedAmount = requiredQty * (Decimal.One + openPct / 100m);
            row[Localization2.UiStrings.LineAmountField()] = Math.Round(unitCost * estimatedAmount, 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Refreshes the derived fields of every live line: child code, unit factor and unit cost
        /// from the lookups, then the amount. Each value is written only when its column exists,
        /// and EnsureCompositionColumns runs first.
        /// </summary>
        private void RecalculateLines(DataTable compositionLines)
        {
            if (compositionLines == null)
            {
                return;
            }

            EnsureCompositionColumns();

            foreach (DataRow row in compositionLines.Rows.Cast<DataRow>())
            {
                if (!IsLiveRow(row))
                {
                    continue;
                }

                int childItemUnitId = ToIntOrDefault(row[Localization2.UiStrings.ChildItemUnitIdField()], 0);
                row[Localization2.UiStrings.ChildItemCodeField()] = GetItemUnitCode(childItemUnitId);

                if (row.Table.Columns.Contains(Localization2.UiStrings.UnitFactorField()))
                {
                    row[Localization2.UiStrings.UnitFactorField()] = GetItemUnitFactor(childItemUnitId);
                }

                // Unit cost is written before the amount, because RecalculateLineAmount reads it
                // back from the row.
                if (row.Table.Columns.Contains(Localization2.UiStrings.UnitCostField()))
                {
                    row[Localization2.UiStrings.UnitCostField()] = GetUnitCost(childItemUnitId);
                }

                if (row.Table.Columns.Contains(Localization2.UiStrings.LineAmountField()))
                {
                    RecalculateLineAmount(row);
                }
            }
        }

        /// <summary>
        /// Linear search of the all-units lookup by unit id that returns the first match. A missing
        /// table or an id of zero or below gives null.
        /// </summary>
        private DataRow FindItemUnitRow(int itemUnitId)
        {
            if (_advLookupAllItemUnits == null || itemUnitId <= 0)
            {
                return null;
            }

            return _advLookupAllItemUnits.Rows.Cast<DataRow>().FirstOrDefault(r => ToIntOrDefault(r[Localization2.UiStrings.UnitIdField()], 0) == itemUnitId);
        }
    }
}
