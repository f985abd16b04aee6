/*
 * Supports the item-editing form's unit, account, bundle and recipe panels: it looks up unit rows
 * in xItem.Dt_Units by barcode, by UnitIdField value or by boR value, and fills in missing
 * barcodes. It also builds and configures the account lookups and links the designer-created
 * editors to the working fields. Lookup-driven handlers share the _advancedUiBinding flag: code
 * that writes editor values sets it so that the EditValueChanged handlers return early instead of
 * saving. InitializeAdvancedUi must run before any handler, because it binds the designer controls
 * and configures the lookups. Unit searches use only rows that pass IsLiveRow, and the first match
 * wins when values repeat.
 */
using DevExpress.Data;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.DXErrorProvider;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Layout;
using DevExpress.XtraReports.UI;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using DevExpress.XtraTreeList.Nodes;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars.Docking;
using DevExpress.XtraBars.Localization;
using DevExpress.XtraBars.Ribbon;
using DevExpress.XtraBars.Ribbon.ViewInfo;
using DevExpress.XtraBars.Helpers;
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraPrinting;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.ViewInfo;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {
        #region Interface helpers : Functions ---

        /// <summary>
        /// Prefers the grid's focused row when it passes IsLiveRow; otherwise it falls back to the
        /// first live row in Dt_Units. With focusGrid set, it also moves the grid focus to that
        /// fallback row.
        /// </summary>
        private DataRow SelectUnitRow(bool focusGrid)
        {
            DataRow currentRow = GvUnit?.GetFocusedDataRow();

            if (IsLiveRow(currentRow))
                return currentRow;

            if (xItem?.Dt_Units == null)
                return null;

            DataRow activeRow = xItem.Dt_Units.Rows
                .Cast<DataRow>()
                .FirstOrDefault(IsLiveRow);

            if (activeRow == null)
                return null;

            // Focus is moved only when the grid is still alive and bound to this same table, so a
            // table index can be mapped to a row handle of this view.
            if (focusGrid && GvUnit != null && GvUnit.GridControl != null && !GvUnit.GridControl.IsDisposed &&
                ReferenceEquals(GvUnit.GridControl.DataSource, xItem.Dt_Units))
            {
                try
                {
                    // Converts the row's position in the table into a view row handle. A negative
                    // handle leaves the focus unchanged, and the row is still returned.
                    int rowHandle = GvUnit.GetRowHandle(xItem.Dt_Units.Rows.IndexOf(activeRow));

                    if (rowHandle >= 0)
                        GvUnit.FocusedRowHandle = rowHandle;
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            return activeRow;
        }

        private void ApplyPanelLayout()
        {
            // Nothing is changed until both tab pages exist.
            if (_pageUnitPrices == null || _pageStoreLimits == null)
                return;

            if (_unitSplit != null)
            {
                // Shows only the first split panel, so the unit grid takes the whole split area.
                _unitSplit.PanelVisibility = DevExpress.XtraEditors.SplitPanelVisibility.Panel1;
                _unitSplit.CollapsePanel = DevExpress.XtraEditors.SplitCollapsePanel.Panel2;
            }

            if (GcUnit != null)
                GcUnit.Dock = DockStyle.Fill;

            if (GcStore != null)
                GcStore.Dock = DockStyle.Fill;

            if (_unitExtraBarcodesHost != null)
                _unitExtraBarcodesHost.Dock = DockStyle.Fill;
        }

        private void InitializeAdvancedUi()
        {
            // Designer controls are bound first, because the configuration and event wiring that
            // follow use the working fields that this step fills.
            BindDesignerControls();
            EnsureScaleTab();
            ConfigureLookupEditors();
            // Events are wired last, after every editor has been created and configured.
            WireAdvancedUiEvents();
        }

        private void BuildAccountsPanel()
        {
            // A two-column label/editor grid. Only two column styles are added: a stretching first
            // column and a fixed 200-pixel second column.
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 6,
                RightToLeft = System.Windows.Forms.RightToLeft.No,
                Padding = new Padding(10)
            };

            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200F));

            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            // Row 3 takes all remaining height, so the notes memo grows with the page while the
            // other rows stay 45 pixels high.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));

            _pageAccounts.Controls.Add(layout);

            // These calls replace any editors that BindDesignerControls placed in the same fields.
            _lkpDefaultRevenueAcc = CreateAccountLookUp();
            _lkpDefaultExpenseAcc = CreateAccountLookUp();
            _lkpDefaultCostCenter = CreateAccountLookUp();
            _memAccountNotes = new MemoEdit { Dock = DockStyle.Fill };
            _chkAccountActive = new CheckEdit { Text = Localization2.UiStrings.lYe(), Dock = DockStyle.Fill };
            _chkClearAccountData = new CheckEdit { Text = Localization2.UiStrings.lYF(), Dock = DockStyle.Fill };

            // All three account lookups get the same setup: the popup opens on typing, it searches
            // automatically, and free text can be typed.
            _lkpDefaultRevenueAcc.Properties.ImmediatePopup = true;
            _lkpDefaultRevenueAcc.Properties.SearchMode = DevExpress.XtraEditors.Repository.GridLookUpSearchMode.AutoSearch;
            _lkpDefaultRevenueAcc.Properties.TextEditStyle = TextEditStyles.Standard;
            _lkpDefaultExpenseAcc.Properties.ImmediatePopup = true;
            _lkpDefaultExpenseAcc.Properties.SearchMode = DevExpress.XtraEditors.Repository.GridLookUpSearchMode.AutoSearch;
            _lkpDefaultExpenseAcc.Properties.TextEditStyle = TextEditStyles.Standard;
            _lkpDefaultCostCenter.Properties.ImmediatePopup = true;
            _lkpDefaultCostCenter.Properties.SearchMode = DevExpress.XtraEditors.Repository.GridLookUpSearchMode.AutoSearch;
            _lkpDefaultCostCenter.Properties.TextEditStyle = TextEditStyles.Standard;

            AddLabeledPanelRow(layout, 0, _lkpDefaultRevenueAcc, Localization2.UiStrings.lYf());
            AddLabeledPanelRow(layout, 1, _lkpDefaultExpenseAcc, Localization2.UiStrings.lYG());
            AddLabeledPanelRow(layout, 2, _lkpDefaultCostCenter, Localization2.UiStrings.GNA());
            AddLabeledPanelRow(layout, 3, _memAccountNotes, Localization2.UiStrings.Ha());
            AddLabeledPanelRow(layout, 4, _chkAccountActive, Localization2.UiStrings.EmptyValueText());
            AddLabeledPanelRow(layout, 5, _chkClearAccountData, Localization2.UiStrings.lxM());

            // Each handler is expected to check _advancedUiBinding, so values written through
            // ClearLookupSelection or LoadAccountActiveState do not trigger saves.
            _lkpDefaultRevenueAcc.EditValueChanged += OnDefaultRevenueAccountChanged;
            _lkpDefaultExpenseAcc.EditValueChanged += OnDefaultExpenseAccountChanged;
            _lkpDefaultCostCenter.EditValueChanged += OnCostCenterEditValueChanged;
            _memAccountNotes.EditValueChanged += OnAccountNotesEditValueChanged;
            _chkAccountActive.CheckedChanged += OnAccountActiveCheckedChanged;
            _chkClearAccountData.CheckedChanged += OnClearAccountDataCheckedChanged;
        }

        private void ClearLookupSelection(GridLookUpEdit lookup)
        {
            if (lookup == null)
                return;

            // Raising the flag stops the lookup's EditValueChanged handler from reacting to this
            // programmatic clear. The finally block lowers it even if closing the popup throws.
            _advancedUiBinding = true;
            try
            {
                lookup.EditValue = null;
                lookup.Text = string.Empty;
                lookup.ClosePopup();
            }
            finally
            {
                _advancedUiBinding = false;
            }
        }

        /// <summary>
        /// Keeps at most one of the two account ids on a unit row, using the fMR column to decide
        /// which one wins. For example, revenueId 5, expenseId 7 and fMR true give 0, 7 and fMR
        /// true. With fMR false, missing or DBNull, the same ids give 5, 0 and fMR false.
        /// </summary>
        private void ResolveUnitExclusivity(DataRow row)
        {
            if (row == null)
                return;

            // Null or DBNull values read as 0 and are written back as 0 below.
            int revenueId = ToIntOrDefault(row[Localization2.UiStrings.gsa()]);
            int expenseId = ToIntOrDefault(row[Localization2.UiStrings.gsb()]);

            if (revenueId > 0 && expenseId > 0)
            {
                bool preferExpense = row.Table.Columns.Contains(Localization2.UiStrings.fMR()) &&
                                     row[Localization2.UiStrings.fMR()] != DBNull.Value &&
                                     Convert.ToBoolean(row[Localization2.UiStrings.fMR()]);

                if (preferExpense)
                    revenueId = 0;
                else
                    expenseId = 0;
            }
            row[Localization2.UiStrings.gsa()] = revenueId;
            row[Localization2.UiStrings.gsb()] = expenseId;

            if (row.Table.Columns.Contains(Localization2.UiStrings.fMR()))
                row[Localization2.UiStrings.fMR()] = expenseId > 0 && !(revenueId > 0);
        }

        private void OnDefaultRevenueAccountChanged(object sender, EventArgs e)
        {
            // Skips changes made programmatically while editors are being filled or cleared.
            if (_advancedUiBinding)
                return;

            int revenueId = GetLookupId(_lkpDefaultRevenueAcc);
            int expenseId = GetLookupId(_lkpDefaultExpenseAcc);

            // A revenue choice clears a coexisting expense choice. That clear runs under the
            // binding flag, so the expense handler does not fire a second save.
            if (revenueId > 0 && expenseId > 0)
            {
                ClearLookupSelection(_lkpDefaultExpenseAcc);
            }
            // Checked is set while the binding flag is off, so any CheckedChanged handler runs
            // normally before the save below.
            if (revenueId > 0 && _chkAccountActive != null)
                _chkAccountActive.Checked = true;
            SaveAccountSettings();
        }

        private void OnAutoCodeChanged(object sender, EventArgs e)
        {
            // Only turning auto-code on assigns barcodes. Turning it off leaves every barcode
            // already assigned in place.
            if (CkAutoCode == null || !CkAutoCode.Checked)
                return;

            AssignMissingBarcodes();
        }

        private void AssignMissingBarcodes()
        {
            // Commits any pending cell edit first, so a barcode the user is still typing counts as
            // present and is not overwritten.
            if (!IsDisposed && !Disposing && GvUnit != null)
            {
                try
                {
                    GvUnit.CloseEditor();
                    GvUnit.UpdateCurrentRow();
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            if (xItem?.Dt_Units == null)
                return;

            // The seed persists in a field between calls, so repeated runs continue the same
            // sequence instead of restarting.
            if (string.IsNullOrWhiteSpace(_nextBarcodeSeed))
                _nextBarcodeSeed = GenerateNewBarcode();

            // Loops over a copied list of the rows, not the live collection, while cells are
            // written.
            foreach (DataRow unitRow in xItem.Dt_Units.Rows.Cast<DataRow>().ToList())
            {
                if (unitRow == null)
                    continue;

                if (unitRow.RowState == DataRowState.Deleted || unitRow.RowState == DataRowState.Detached || unitRow.Table == null)
                    continue;

                string status = unitRow.Table.Columns.Contains(Localization2.UiStrings.MZ())
                    ? (unitRow[Localization2.UiStrings.MZ()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim()
                    : Localization2.UiStrings.EmptyValueText();

                int unitId = unitRow.Table.Columns.Contains(Localization2.UiStrings.boR()) ? ToIntOrDefault(unitRow[Localization2.UiStrings.boR()]) : 0;
                string unitName = unitRow.Table.Columns.Contains(Localization2.UiStrings.ItemNameField()) ? (unitRow[Localization2.UiStrings.ItemNameField()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim() : Localization2.UiStrings.EmptyValueText();

                // A row with no unit id, no name and no barcode is treated as blank and is
                // skipped.
                if (unitId <= 0 && string.IsNullOrWhiteSpace(unitName) && string.IsNullOrWhiteSpace(status))
                    continue;

                // Rows that already have a barcode keep it. Only live, non-blank rows with an
                // empty MZ value get one.
                if (!string.IsNullOrWhiteSpace(status))
                    continue;

                // Gives the current seed to this row and advances the seed. With seed S and two
                // eligible rows, the first gets S, the second gets NextBarcode(S), and the seed is
                // left one step beyond that.
                unitRow[Localization2.UiStrings.MZ()] = _nextBarcodeSeed;
                _nextBarcodeSeed = NextBarcode(_nextBarcodeSeed);
            }

            if (!IsDisposed && !Disposing)
            {
                try
                {
                    // The grid and the unit lookup are refreshed so that they show the new
                    // barcodes. A disposed or busy control is ignored here.
                    GvUnit?.RefreshData();
                    RefreshUnitLookUp();
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        private void LoadAccountActiveState()
        {
            // Makes sure _advancedConfigData is loaded before its AccountSettings table is read.
            EnsureAdvancedConfigData();

            // Picks the first settings row whose bCp value is 0. Null and DBNull also count as 0
            // through ToIntOrDefault.
            DataRow row = _advancedConfigData.AccountSettings.Rows
                .Cast<DataRow>()
                .FirstOrDefault(r => ToIntOrDefault(r[Localization2.UiStrings.bCp()]) == 0);

            if (row == null || _chkAccountActive == null)
                return;

            // A missing tR column or a DBNull value means inactive.
            bool isActive = row.Table.Columns.Contains(Localization2.UiStrings.tR()) &&
                            row[Localization2.UiStrings.tR()] != DBNull.Value &&
                            Convert.ToBoolean(row[Localization2.UiStrings.tR()]);

            // Both EditValue and Checked are set under the binding flag, so loading the state does
            // not trigger a save through CheckedChanged.
            _advancedUiBinding = true;
            try
            {
                _chkAccountActive.EditValue = isActive;
                _chkAccountActive.Checked = isActive;
                _chkAccountActive.Refresh();
                _chkAccountActive.Update();
            }
            finally
            {
                _advancedUiBinding = false;
            }
        }
        /// <summary>
        /// Returns 0 for a missing lookup, an empty value or a value that does not parse as an
        /// integer. Callers read any id of 0 or less as "nothing selected".
        /// </summary>
        private int GetLookupId(GridLookUpEdit lookup)
        {
            if (lookup == null)
                return 0;

            if (lookup.EditValue == null || lookup.EditValue == DBNull.Value)
                return 0;

            return ParseIntOrZero(lookup.EditValue);
        }

        /// <summary>
        /// Attaches three clear triggers to the lookup. Each call adds new handlers, so binding the
        /// same lookup twice runs both actions in the order they were bound.
        /// </summary>
        private void BindLookupClear(GridLookUpEdit lookup, Action clearAction)
        {
            if (lookup == null)
                return;

            lookup.KeyDown += (sender, e) =>
            {
                // Backspace and Delete run the action on every press, even when the lookup still
                // holds a selection.
                if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
                    clearAction();
            };

            lookup.Leave += (sender, e) =>
            {
                // Leaving the editor or closing its popup clears only when no positive id is
                // selected.
                if (GetLookupId(lookup) <= 0)
                    clearAction();
            };

            lookup.Closed += (sender, e) =>
            {
                if (GetLookupId(lookup) <= 0)
                    clearAction();
            };
        }

        /// <summary>
        /// Each account lookup is bound twice. Its two actions run in subscription order, so
        /// ResetAccountSettings runs before the matching settings save.
        /// </summary>
        private void WireLookupClearActions()
        {
            BindLookupClear(_lkpDefaultRevenueAcc, ResetAccountSettings);
            BindLookupClear(_lkpDefaultExpenseAcc, ResetAccountSettings);
            BindLookupClear(_lkpDefaultCostCenter, ResetAccountSettings);

            BindLookupClear(_lkpDefaultRevenueAcc, SaveAfterRevenueAccountCleared);
            BindLookupClear(_lkpDefaultExpenseAcc, SaveAfterExpenseAccountCleared);
            BindLookupClear(_lkpDefaultCostCenter, SaveAfterCostCenterCleared);
            // The two parent-unit lookups are bound once each, with only their reset action.
            BindLookupClear(_lkpBundleParentUnit, ResetBundle);
            BindLookupClear(_lkpRecipeParentUnit, ResetRecipe);
        }

        private static bool IsTransientConnectionError(MySqlException ex)
        {
            // Returns true only when ex.Number is one of these six fixed codes, 0 included.
            int[] safeErrors = { 0, 1042, 1045, 2002, 2013, 1049 };
            return safeErrors.Contains(ex.Number);
        }

        /// <summary>
        /// Null and DBNull give defaultValue. Any other value goes through Convert.ToInt32, which
        /// throws on text that is not a number rather than returning the default.
        /// </summary>
        private static int ToIntOrDefault(object value, int defaultValue = 0)
        {
            if (value == null || value == DBNull.Value)
                return defaultValue;

            return Convert.ToInt32(value);
        }

        /// <summary>
        /// DBNull.Value is not null, so it goes through its own ToString and is not replaced by
        /// EmptyValueText. Only a true null gets the placeholder.
        /// </summary>
        private static string ToStringOrEmpty(object value)
        {
            return value?.ToString() ?? Localization2.UiStrings.EmptyValueText();
        }

        private static bool IsNullOrDbNull(object value)
        {
            return value == null || value == DBNull.Value;
        }

        /// <summary>
        /// Unlike ToStringOrEmpty, DBNull is treated like null here, and real values are trimmed.
        /// </summary>
        private static string ToTrimmedString(object value)
        {
            if (!IsNullOrDbNull(value))
                return value.ToString().Trim();

            return Localization2.UiStrings.EmptyValueText();
        }

        /// <summary>
        /// Never throws on bad input: TryParse leaves result at 0 when it fails. For example, "12"
        /// gives 12, while "1.5" and "abc" give 0.
        /// </summary>
        private static int ParseIntOrZero(object value)
        {
            if (IsNullOrDbNull(value))
                return 0;

            int result;
            int.TryParse(value.ToString(), out result);
            return result;
        }

        /// <summary>
        /// Maps a boR value to the UnitIdField value of the first live unit row that holds it. It
        /// returns 0 when no row matches.
        /// </summary>
        private int GetItemUnitIdByUnitId(int unitId)
        {
            DataRow existingRow = xItem.Dt_Units.AsEnumerable().Where(IsLiveRow).FirstOrDefault(r => ToIntOrDefault(r[Localization2.UiStrings.boR()]) == unitId
            );

            if (existingRow != null)
                return ToIntOrDefault(existingRow[Localization2.UiStrings.UnitIdField()]);

            return 0;
        }

        /// <summary>
        /// Works out a unit's UnitIdField value for a line row in three steps. First it matches the
        /// row's flb barcode against unit MZ values, then it uses the row's own positive
        /// UnitIdField value, and last it maps its positive boR value. For example, a blank flb
        /// with UnitIdField 0 and boR 4 returns the UnitIdField of the live unit whose boR is 4.
        /// </summary>
        private int ResolveUnitIdForRow(DataRow sourceRow)
        {
            if (sourceRow == null || xItem?.Dt_Units == null)
                return 0;

            string barcode = sourceRow.Table.Columns.Contains(Localization2.UiStrings.flb())
                ? (sourceRow[Localization2.UiStrings.flb()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim()
                : Localization2.UiStrings.EmptyValueText();

            // A matching barcode takes precedence over any id stored on the line row itself.
            if (!string.IsNullOrWhiteSpace(barcode))
            {
                DataRow barcodeMatch = xItem.Dt_Units.AsEnumerable()
                    .Where(IsLiveRow)
                    .FirstOrDefault(r => (r[Localization2.UiStrings.MZ()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim() == barcode);

                if (barcodeMatch != null)
                    return ToIntOrDefault(barcodeMatch[Localization2.UiStrings.UnitIdField()]);
            }

            int parentArrangeBy = sourceRow.Table.Columns.Contains(Localization2.UiStrings.UnitIdField()) ?
                ToIntOrDefault(sourceRow[Localization2.UiStrings.UnitIdField()]) : 0;

            // Only a positive stored value is trusted. A value of 0 or less falls through to the
            // boR lookup.
            if (parentArrangeBy > 0)
                return parentArrangeBy;

            int parentUnitId = sourceRow.Table.Columns.Contains(Localization2.UiStrings.boR()) ? ToIntOrDefault(sourceRow[Localization2.UiStrings.boR()]) : 0;

            if (parentUnitId > 0)
            {
                DataRow unitMatch = xItem.Dt_Units.AsEnumerable().Where(IsLiveRow).FirstOrDefault(
                    r => ToIntOrDefault(r[Localization2.UiStrings.boR()]) == parentUnitId
                );

                if (unitMatch != null)
                    return ToIntOrDefault(unitMatch[Localization2.UiStrings.UnitIdField()]);
            }

            return 0;
        }

        private DataRow FindUnitRowByBarcode(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode) || xItem?.Dt_Units == null)
                return null;

            // Both sides are trimmed. The comparison is then an exact, case-sensitive string
            // match.
            string trimmedBarcode = barcode.Trim();

            return xItem.Dt_Units.AsEnumerable().Where(IsLiveRow).FirstOrDefault(
                row => (row[Localization2.UiStrings.MZ()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim() == trimmedBarcode
            );
        }

        /// <summary>
        /// Returns the line's own typed flb barcode when there is one. Otherwise it returns the MZ
        /// barcode of the unit found by UnitIdField and then by boR, or EmptyValueText when nothing
        /// matches.
        /// </summary>
        private string GetUnitBarcodeForRow(DataRow lineRow)
        {
            if (lineRow == null)
                return Localization2.UiStrings.EmptyValueText();

            if (lineRow.Table.Columns.Contains(Localization2.UiStrings.flb()))
            {
                string typedBarcode = (lineRow[Localization2.UiStrings.flb()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim();

                if (!string.IsNullOrWhiteSpace(typedBarcode))
                    return typedBarcode;
            }

            if (xItem?.Dt_Units != null)
            {
                if (lineRow.Table.Columns.Contains(Localization2.UiStrings.UnitIdField()))
                {
                    int arrangeBy = ToIntOrDefault(lineRow[Localization2.UiStrings.UnitIdField()]);
                    // Any non-zero UnitIdField value is looked up here, negatives included, while
                    // the boR step below accepts only positive values.
                    if (arrangeBy != 0)
                    {
                        DataRow existingRow = xItem.Dt_Units.AsEnumerable()
                            .Where(IsLiveRow)
                            .FirstOrDefault(r => ToIntOrDefault(r[Localization2.UiStrings.UnitIdField()]) == arrangeBy);

                        if (existingRow != null)
                            return (existingRow[Localization2.UiStrings.MZ()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim();
                    }
                }

                if (lineRow.Table.Columns.Contains(Localization2.UiStrings.boR()))
                {
                    int unitId = ToIntOrDefault(lineRow[Localization2.UiStrings.boR()]);
                    if (unitId > 0)
                    {
                        DataRow existingRow = xItem.Dt_Units.AsEnumerable()
                            .Where(IsLiveRow)
                            .FirstOrDefault(r => ToIntOrDefault(r[Localization2.UiStrings.boR()]) == unitId);

                        if (existingRow != null)
                            return (existingRow[Localization2.UiStrings.MZ()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim();
                    }
                }
            }

            return Localization2.UiStrings.EmptyValueText();
        }

        private DataRow FindUnitRowByItemUnitId(int arrangeBy)
        {
            if (xItem?.Dt_Units == null)
                return null;

            // Zero means no unit is referenced, so no search is made.
            if (arrangeBy == 0)
                return null;

            if (!xItem.Dt_Units.Columns.Contains(Localization2.UiStrings.UnitIdField()))
                return null;

            return xItem.Dt_Units.AsEnumerable().Where(IsLiveRow).FirstOrDefault(
                r => ToIntOrDefault(r[Localization2.UiStrings.UnitIdField()]) == arrangeBy
            );
        }

        /// <summary>
        /// Resolves the barcode for a grid row during an edit. For the column being changed it uses
        /// changedValue instead of reading the cell, so the result follows the incoming value
        /// rather than what the cell holds now.
        /// </summary>
        private string GetUnitBarcodeFromGridCell(GridView gridView, int rowHandle, string columnField, object changedValue)
        {
            if (gridView == null)
                return Localization2.UiStrings.EmptyValueText();

            // For example, editing boR to 9 on a row whose UnitIdField cell is 0 skips the
            // UnitIdField step. It then returns the MZ value of the live unit whose boR is 9.
            int changedUnitId = columnField == Localization2.UiStrings.boR() ?
                ToIntOrDefault(changedValue) : ToIntOrDefault(gridView.GetRowCellValue(rowHandle, Localization2.UiStrings.boR()));

            int changedArrangeBy = columnField == Localization2.UiStrings.UnitIdField() ?
                ToIntOrDefault(changedValue) : ToIntOrDefault(gridView.GetRowCellValue(rowHandle, Localization2.UiStrings.UnitIdField()));

            DataTable dt = xItem?.Dt_Units;

            if (dt == null || !dt.Columns.Contains(Localization2.UiStrings.MZ()))
                return Localization2.UiStrings.EmptyValueText();

            // A non-zero UnitIdField value is tried before boR, the same priority as
            // GetUnitBarcodeForRow.
            if (changedArrangeBy != 0)
            {
                DataRow byType = FindUnitRowByItemUnitId(changedArrangeBy);

                if (byType != null)
                    return (byType[Localization2.UiStrings.MZ()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim();
            }

            // The boR fallback runs only when the UnitIdField lookup found nothing and the table
            // has a boR column.
            if (changedUnitId > 0 && dt.Columns.Contains(Localization2.UiStrings.boR()))
            {
                DataRow byUnit = dt.AsEnumerable().Where(IsLiveRow).FirstOrDefault(
                    r => ToIntOrDefault(r[Localization2.UiStrings.boR()]) == changedUnitId);

                if (byUnit != null)
                    return (byUnit[Localization2.UiStrings.MZ()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim();
            }

            return Localization2.UiStrings.EmptyValueText();
        }


        #endregion Interface helpers : Functions ---

        #region Interface helpers : Events ---

        /// <summary>
        /// Points the working editor fields at the designer-created controls, so the rest of the
        /// form uses a single set of fields. Setting the same references again changes nothing, so
        /// calling it twice is harmless.
        /// </summary>
        private void BindDesignerControls()
        {
            _lkpDefaultRevenueAcc = _accountsDesignerRevenue;
            _lkpDefaultExpenseAcc = _accountsDesignerExpense;
            _lkpDefaultCostCenter = _accountsDesignerCostCenter;
            _memAccountNotes = _accountsDesignerNotes;
            _chkAccountActive = _accountsDesignerActive;
            _chkClearAccountData = _accountsDesignerClear;

            _lkpBundleParentUnit = _bundlesDesignerParentUnit;
            _txtBundleName = _bundlesDesignerName;
            _spnBundleOutputQty = _bundlesDesignerQty;
            _chkBundleActive = _bundlesDesignerActive;
            _chkClearBundleData = _bundlesDesignerClear;
            _memBundleNotes = _bundlesDesignerNotes;
            _gcBundleLines = _bundlesDesignerGrid;
            _gvBundleLines = _bundlesDesignerView;

            _lkpRecipeParentUnit = _recipesDesignerParentUnit;
            _txtRecipeName = _recipesDesignerName;
            _spnRecipeOutputQty = _recipesDesignerQty;
            _chkRecipeActive = _recipesDesignerActive;
            _chkClearRecipeData = _recipesDesignerClear;
            _memRecipeNotes = _recipesDesignerNotes;
            _gcRecipeLines = _recipesDesignerGrid;
            _gvRecipeLines = _recipesDesignerView;

            // The panel fills the form and is brought in front, while layoutControl1 is hidden
            // below.
            if (_modernRootPanel != null)
            {
                _modernRootPanel.Dock = DockStyle.Fill;
                _modernRootPanel.BringToFront();
            }

            if (layoutControl1 != null)
                layoutControl1.Visible = false;

            if (layoutControl2 != null)
                layoutControl2.Dock = DockStyle.Fill;

            if (_mainTabs != null)
            {
                // Hides the tab header buttons and uses the default close-button behavior.
                _mainTabs.ClosePageButtonShowMode = ClosePageButtonShowMode.Default;
                _mainTabs.HeaderButtons = TabButtons.None;
                _mainTabs.HeaderButtonsShowMode = TabButtonShowMode.WhenNeeded;
            }
        }

        private void ConfigureLookupEditors()
        {
            // Runs once. The flag is set only at the end, so an exception part-way through leaves
            // it false and lets a later call retry.
            if (_designedAdvancedUiConfigured)
                return;

            // Rebinds here too, so the method also works when called without InitializeAdvancedUi.
            BindDesignerControls();

            if (_gcBundleLines != null && _gvBundleLines != null)
                SetupUnitGrid(_gvBundleLines, _gcBundleLines);

            if (_gcRecipeLines != null && _gvRecipeLines != null)
                SetupUnitGrid(_gvRecipeLines, _gcRecipeLines);

            if (_lkpDefaultRevenueAcc != null)
            {
                _lkpDefaultRevenueAcc.Properties.ImmediatePopup = true;
                _lkpDefaultRevenueAcc.Properties.SearchMode = DevExpress.XtraEditors.Repository.GridLookUpSearchMode.AutoSearch;
                _lkpDefaultRevenueAcc.Properties.TextEditStyle = TextEditStyles.Standard;
            }

            if (_lkpDefaultExpenseAcc != null)
            {
                _lkpDefaultExpenseAcc.Properties.ImmediatePopup = true;
                _lkpDefaultExpenseAcc.Properties.SearchMode = DevExpress.XtraEditors.Repository.GridLookUpSearchMode.AutoSearch;
                _lkpDefaultExpenseAcc.Properties.TextEditStyle = TextEditStyles.Standard;
            }

            if (_lkpDefaultCostCenter != null)
            {
                _lkpDefaultCostCenter.Properties.ImmediatePopup = true;
                _lkpDefaultCostCenter.Properties.SearchMode = DevExpress.XtraEditors.Repository.GridLookUpSearchMode.AutoSearch;
                _lkpDefaultCostCenter.Properties.TextEditStyle = TextEditStyles.Standard;
            }

            if (_lkpBundleParentUnit != null)
            {
                // Parent-unit lookups accept an empty value and show placeholder text. Clearing
                // them therefore leaves a null EditValue, which GetLookupId reads as 0.
                _lkpBundleParentUnit.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
                _lkpBundleParentUnit.Properties.NullText = Localization2.UiStrings.lYg();
                _lkpBundleParentUnit.Properties.ImmediatePopup = true;
                _lkpBundleParentUnit.Properties.SearchMode = DevExpress.XtraEditors.Repository.GridLookUpSearchMode.AutoSearch;
                _lkpBundleParentUnit.Properties.TextEditStyle = TextEditStyles.Standard;
            }

            if (_lkpRecipeParentUnit != null)
            {
                _lkpRecipeParentUnit.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
                _lkpRecipeParentUnit.Properties.NullText = Localization2.UiStrings.lYg();
                _lkpRecipeParentUnit.Properties.ImmediatePopup = true;
                _lkpRecipeParentUnit.Properties.SearchMode = DevExpress.XtraEditors.Repository.GridLookUpSearchMode.AutoSearch;
                _lkpRecipeParentUnit.Properties.TextEditStyle = TextEditStyles.Standard;
            }

            _designedAdvancedUiConfigured = true;
        }

        #endregion Interface helpers : Events ---
    }
}
