/*
 * Builds and wires the item form's tabbed layout and keeps the composition data for bundles (type
 * 1) and recipes (type 2) in step with the editors. EnsureModernLayout runs the setup in a fixed
 * order once. After that, editor and grid events send each change into the composition helpers,
 * which read and write the Compositions and CompositionLines tables of _advancedConfigData and
 * look up units in _advLookupAllItemUnits. The _advancedUiBinding flag makes the parent-unit and
 * clear-data handlers ignore changes made while values are being bound. InitializeForm runs the
 * refresh, cleanup and save calls in one fixed sequence.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {
        /// <summary>
        /// Attaches handlers to the account, bundle and recipe editors. Each handler is removed
        /// before it is added, so a handler can never be attached twice. Editors that are still
        /// null are skipped.
        /// </summary>
        private void WireAdvancedUiEvents()
        {
            if (_designedAdvancedUiEventsWired)
            {
                return;
            }
            if (_lkpDefaultRevenueAcc != null) { _lkpDefaultRevenueAcc.EditValueChanged -= OnDefaultRevenueAccountChanged; _lkpDefaultRevenueAcc.EditValueChanged += OnDefaultRevenueAccountChanged; }
            if (_lkpDefaultExpenseAcc != null) { _lkpDefaultExpenseAcc.EditValueChanged -= OnDefaultExpenseAccountChanged; _lkpDefaultExpenseAcc.EditValueChanged += OnDefaultExpenseAccountChanged; }
            if (_lkpDefaultCostCenter != null) { _lkpDefaultCostCenter.EditValueChanged -= OnCostCenterChanged; _lkpDefaultCostCenter.EditValueChanged += OnCostCenterChanged; }
            if (_memAccountNotes != null) { _memAccountNotes.EditValueChanged -= OnAccountNotesChanged; _memAccountNotes.EditValueChanged += OnAccountNotesChanged; }
            if (_chkAccountActive != null) { _chkAccountActive.CheckedChanged -= OnAccountActiveChanged; _chkAccountActive.CheckedChanged += OnAccountActiveChanged; }
            if (_chkClearAccountData != null) { _chkClearAccountData.CheckedChanged -= OnClearAccountDataChanged; _chkClearAccountData.CheckedChanged += OnClearAccountDataChanged; }
            if (_lkpBundleParentUnit != null) { _lkpBundleParentUnit.EditValueChanged -= OnBundleParentUnitChanged; _lkpBundleParentUnit.EditValueChanged += OnBundleParentUnitChanged; }
            if (_txtBundleName != null) { _txtBundleName.EditValueChanged -= OnBundleFieldChanged; _txtBundleName.EditValueChanged += OnBundleFieldChanged; }
            if (_spnBundleOutputQty != null) { _spnBundleOutputQty.EditValueChanged -= OnBundleFieldChanged; _spnBundleOutputQty.EditValueChanged += OnBundleFieldChanged; }
            if (_chkBundleActive != null) { _chkBundleActive.CheckedChanged -= OnBundleActiveChanged; _chkBundleActive.CheckedChanged += OnBundleActiveChanged; }
            if (_memBundleNotes != null) { _memBundleNotes.EditValueChanged -= OnBundleFieldChanged; _memBundleNotes.EditValueChanged += OnBundleFieldChanged; }
            if (_chkClearBundleData != null) { _chkClearBundleData.CheckedChanged -= OnClearBundleDataChanged; _chkClearBundleData.CheckedChanged += OnClearBundleDataChanged; }
            // The bundle grid gets two handlers. InitNewRow fills a new line with default values,
            // and CellValueChanged re-syncs a line after its component unit changes.
            if (_gvBundleLines != null) { _gvBundleLines.InitNewRow -= OnBundleLineInitNewRow; _gvBundleLines.InitNewRow += OnBundleLineInitNewRow; _gvBundleLines.CellValueChanged -= OnBundleLineCellValueChanged; _gvBundleLines.CellValueChanged += OnBundleLineCellValueChanged; }
            if (_lkpRecipeParentUnit != null) { _lkpRecipeParentUnit.EditValueChanged -= OnRecipeParentUnitChanged; _lkpRecipeParentUnit.EditValueChanged += OnRecipeParentUnitChanged; }
            if (_txtRecipeName != null) { _txtRecipeName.EditValueChanged -= OnRecipeFieldChanged; _txtRecipeName.EditValueChanged += OnRecipeFieldChanged; }
            if (_spnRecipeOutputQty != null) { _spnRecipeOutputQty.EditValueChanged -= OnRecipeFieldChanged; _spnRecipeOutputQty.EditValueChanged += OnRecipeFieldChanged; }
            if (_chkRecipeActive != null) { _chkRecipeActive.CheckedChanged -= OnRecipeActiveChanged; _chkRecipeActive.CheckedChanged += OnRecipeActiveChanged; }
            if (_memRecipeNotes != null) { _memRecipeNotes.EditValueChanged -= OnRecipeFieldChanged; _memRecipeNotes.EditValueChanged += OnRecipeFieldChanged; }
            if (_chkClearRecipeData != null) { _chkClearRecipeData.CheckedChanged -= OnClearRecipeDataChanged; _chkClearRecipeData.CheckedChanged += OnClearRecipeDataChanged; }
            if (_gvRecipeLines != null) { _gvRecipeLines.InitNewRow -= OnRecipeLineInitNewRow; _gvRecipeLines.InitNewRow += OnRecipeLineInitNewRow; _gvRecipeLines.CellValueChanged -= OnRecipeLineCellValueChanged; _gvRecipeLines.CellValueChanged += OnRecipeLineCellValueChanged; }
            // The flag is set even if some editors were null at this point. A later call then
            // returns early and does not wire editors that were created afterwards.
            _designedAdvancedUiEventsWired = true;
        }

        /// <summary>
        /// The four account handlers call SaveAccountSettings without checking _advancedUiBinding,
        /// so they also run when these editors are changed from code.
        /// </summary>
        private void OnCostCenterChanged(object sender, EventArgs e)
        {
            SaveAccountSettings();
        }

        private void OnAccountNotesChanged(object sender, EventArgs e)
        {
            SaveAccountSettings();
        }

        private void OnAccountActiveChanged(object sender, EventArgs e)
        {
            SaveAccountSettings();
        }

        private void OnClearAccountDataChanged(object sender, EventArgs e)
        {
            SaveAccountSettings();
        }

        /// <summary>
        /// Changes made while _advancedUiBinding is set are ignored. Otherwise the bundle panel is
        /// refreshed twice: first with the default arguments and then with (false, true).
        /// </summary>
        private void OnBundleParentUnitChanged(object sender, EventArgs e)
        {
            if (_advancedUiBinding)
            {
                return;
            }
            RefreshCompositionPanel(1);
            RefreshCompositionPanel(1, false, true);
        }

        /// <summary>
        /// Shared by the bundle name, output quantity and notes editors.
        /// </summary>
        private void OnBundleFieldChanged(object sender, EventArgs e)
        {
            RefreshCompositionPanel(1);
        }

        private void OnBundleActiveChanged(object sender, EventArgs e)
        {
            RefreshCompositionPanel(1);
        }

        /// <summary>
        /// Acts only when the box becomes checked. If the user declines, the box is unchecked
        /// again. That raises this handler once more, but it returns at the first check because
        /// Checked is now false, so the prompt is not shown twice.
        /// </summary>
        private void OnClearBundleDataChanged(object sender, EventArgs e)
        {
            if (_advancedUiBinding || _chkClearBundleData == null || !_chkClearBundleData.Checked)
            {
                return;
            }
            // The data is reset only after the user answers Yes.
            if (MessageBox.Show(this, UiStrings.ConfirmClearBundleData(), UiStrings.ConfirmCaption(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                _chkClearBundleData.Checked = false;
                return;
            }
            ResetBundleOrRecipe(1, true);
        }

        /// <summary>
        /// Uses the shared new-line logic with composition type 1, which takes its parent from the
        /// bundle parent-unit lookup.
        /// </summary>
        private void OnBundleLineInitNewRow(object sender, InitNewRowEventArgs e)
        {
            HandleNewCompositionRow(sender, e, 1);
        }

        private void OnBundleLineCellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            HandleCompositionCellChanged(sender, e, 1);
        }

        /// <summary>
        /// Works like the bundle version but for type 2. It is skipped during binding, and the
        /// recipe panel is refreshed twice.
        /// </summary>
        private void OnRecipeParentUnitChanged(object sender, EventArgs e)
        {
            if (_advancedUiBinding)
            {
                return;
            }
            RefreshCompositionPanel(2);
            RefreshCompositionPanel(2, false, true);
        }

        private void OnRecipeFieldChanged(object sender, EventArgs e)
        {
            RefreshCompositionPanel(2);
        }

        private void OnRecipeActiveChanged(object sender, EventArgs e)
        {
            RefreshCompositionPanel(2);
        }

        /// <summary>
        /// Works like the bundle clear handler. Unchecking does nothing, and declining unchecks the
        /// box without re-prompting.
        /// </summary>
        private void OnClearRecipeDataChanged(object sender, EventArgs e)
        {
            if (_advancedUiBinding || _chkClearRecipeData == null || !_chkClearRecipeData.Checked)
            {
                return;
            }
            if (MessageBox.Show(this, UiStrings.ConfirmClearRecipeData(), UiStrings.ConfirmCaption(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                _chkClearRecipeData.Checked = false;
                return;
            }
            ResetBundleOrRecipe(2, true);
        }

        private void OnRecipeLineInitNewRow(object sender, InitNewRowEventArgs e)
        {
            HandleNewCompositionRow(sender, e, 2);
        }

        private void OnRecipeLineCellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            HandleCompositionCellChanged(sender, e, 2);
        }

        /// <summary>
        /// Runs only once per form instance and not after disposal. _modernUiReady is set only
        /// after the last step, so if a step throws, the next call repeats the whole sequence.
        /// Designer controls are bound first because the later steps use them. Events are wired
        /// before the config data is loaded and the UI refreshed. Fonts are applied last so that
        /// they reach controls added by the earlier steps.
        /// </summary>
        private void EnsureModernLayout()
        {
            if (_modernUiReady || IsDisposed || PnlMain == null)
            {
                return;
            }

            BindDesignerControls();
            ConfigureLookupEditors();
            EnsureScaleTab();
            ShowModernLayout();
            ApplyPanelLayout();
            InitializeAdvancedUi();
            WireLookupClearActions();
            BindUnitGridEvents();
            WireAdvancedUiEvents();
            EnsureAdvancedConfigData();
            RefreshAdvancedUi();
            ApplyFontRecursive(this);
            _modernUiReady = true;
        }

        /// <summary>
        /// Checks the control tree itself rather than _modernUiReady. It is true only when the root
        /// panel, the tab control and all five pages exist, the root panel sits directly in
        /// PnlMain, and layoutControl2 sits directly in the root panel.
        /// </summary>
        private bool IsModernLayoutReady()
        {
            return _modernRootPanel != null && _mainTabs != null && _pageUnitPrices != null && _pageStoreLimits != null && _pageBundles != null && _pageRecipes != null && _pageAccounts != null && ReferenceEquals(_modernRootPanel.Parent, PnlMain) && layoutControl2 != null && ReferenceEquals(layoutControl2.Parent, _modernRootPanel);
        }

        /// <summary>
        /// Hides the old layoutControl1 and fills the area with the root panel. It also binds the
        /// designer controls and ensures the scale tab itself, so it can be called on its own.
        /// Inside EnsureModernLayout those two steps therefore run twice.
        /// </summary>
        private void ShowModernLayout()
        {
            BindDesignerControls();
            if (layoutControl1 != null)
            {
                layoutControl1.Visible = false;
            }
            if (_modernRootPanel != null)
            {
                _modernRootPanel.Dock = DockStyle.Fill;
                _modernRootPanel.BringToFront();
            }
            if (layoutControl2 != null)
            {
                layoutControl2.Dock = DockStyle.Fill;
            }
            EnsureScaleTab();
        }

        private void BuildSearchPanel()
        {
            // Because the table is RightToLeft, column 0 (the stretching search side) is placed on
            // the right and column 1 (fixed at 430 px) on the left.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RightToLeft = RightToLeft.Yes, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F), new ColumnStyle(SizeType.Absolute, 430F) } };
            PanelControl left = new PanelControl { Dock = DockStyle.Fill, Padding = new Padding(10), BorderStyle = BorderStyles.NoBorder };
            PanelControl right = new PanelControl { Dock = DockStyle.Fill, Padding = new Padding(10), BorderStyle = BorderStyles.NoBorder };
            root.Controls.Add(left, 0, 0);
            root.Controls.Add(right, 1, 0);

            LabelControl itemCodeTitle = new LabelControl { Dock = DockStyle.Top, Height = 28, Text = UiStrings.ItemSearchTitle() };
            itemCodeTitle.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 10.5F, FontStyle.Bold);
            LabelControl itemCodeLabel = itemCodeTitle;
            left.Controls.Add(itemCodeLabel);
            // The existing search box is re-parented into the left panel and keeps its own events
            // and value.
            MoveControl(TxtSearch, left);
            TxtSearch.Dock = DockStyle.Top;
            TxtSearch.Properties.NullValuePrompt = UiStrings.ItemSearchPrompt();
            TxtSearch.Properties.NullValuePromptShowForEmptyValue = true;
            TxtSearch.Margin = new Padding(0, 8, 0, 0);

            // Four fixed 32 px rows: code, name, category, and a combined type/active/auto-code
            // row. Column 1 is a fixed 125 px label column.
            TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, RightToLeft = RightToLeft.Yes };

            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125F));
            for (int i = 0; i < 4; i++) fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            right.Controls.Add(fields);
            AddLabeledRow(fields, 0, TxtItemCode, UiStrings.ItemCodeLabel());
            AddLabeledRow(fields, 1, TxtItemName, UiStrings.ItemNameLabel());
            AddLabeledRow(fields, 2, LkpCatItem, UiStrings.CategoryLabel());

            // Type, active and auto-code share one cell, docked Right with fixed widths of 165, 80
            // and 135 px (380 px in total). This fits within the width the 430 px outer column
            // leaves for it.
            PanelControl typeActivePanel = new PanelControl { Dock = DockStyle.Fill, BorderStyle = BorderStyles.NoBorder, Padding = new Padding(0) };
            MoveControl(LkpType, typeActivePanel);
            MoveControl(ChkActive, typeActivePanel);
            MoveControl(CkAutoCode, typeActivePanel);
            LkpType.Dock = DockStyle.Right;
            LkpType.Width = 165;
            ChkActive.Dock = DockStyle.Right;
            ChkActive.Width = 80;
            CkAutoCode.Dock = DockStyle.Right;
            CkAutoCode.Width = 135;
            AddLabeledRow(fields, 3, typeActivePanel, UiStrings.ItemTypeLabel());
            TxtItemCode.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            TxtItemName.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            LkpCatItem.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            LkpType.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
        }

        /// <summary>
        /// Puts the control, wrapped in a borderless filling panel, in column 0 of the given row,
        /// and a bold label aligned to the far side in column 1. A null control leaves an empty
        /// panel in that cell.
        /// </summary>
        private void AddLabeledRow(TableLayoutPanel parent, int row, Control control, string label)
        {
            LabelControl l = new LabelControl { Dock = DockStyle.Fill, AutoSizeMode = LabelAutoSizeMode.None, Text = label };
            l.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9.5F, FontStyle.Bold);
            l.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            l.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            PanelControl c = new PanelControl { Dock = DockStyle.Fill, BorderStyle = BorderStyles.NoBorder, Padding = new Padding(0) };
            if (control != null)
            {
                MoveControl(control, c);
                control.Dock = DockStyle.Fill;
            }
            parent.Controls.Add(c, 0, row);
            parent.Controls.Add(l, 1, row);
        }

        private void BuildActionButtons()
        {
            // The buttons are placed right to left in call order. They do not wrap, and the panel
            // scrolls when they overflow.
            FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoScroll = true, Padding = new Padding(0, 4, 0, 0) };
            StyleActionButton(BtnPercentSet, flow, UiStrings.PercentSetCaption());
            StyleActionButton(BtnManageUnitBarcodes, flow, UiStrings.ManageUnitBarcodesCaption());
            StyleActionButton(BtnMakeBarcode, flow, UiStrings.MakeBarcodeCaption());
            StyleActionButton(BtnAddItemQuick, flow, UiStrings.AddItemQuickCaption());
            StyleActionButton(BtnItem, flow, UiStrings.ItemCaption());
        }

        /// <summary>
        /// A null button is skipped. A blank caption keeps the button's current text. Every button
        /// gets the same 150×34 size and a 6 px left margin.
        /// </summary>
        private void StyleActionButton(SimpleButton button, FlowLayoutPanel flow, string text = null)
        {
            if (button == null)
            {
                return;
            }
            MoveControl(button, flow);
            button.Text = string.IsNullOrWhiteSpace(text) ? button.Text : text;
            button.Width = 150;
            button.Height = 34;
            button.Margin = new Padding(6, 0, 0, 0);

            button.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F, FontStyle.Bold);
            button.Appearance.Options.UseFont = true;
        }

        /// <summary>
        /// Maps each parent unit id to the distinct component unit ids of its live composition
        /// lines. Lines are skipped when either id is not positive, when the parent is
        /// excludedItemUnitId, or when the quantity is zero or negative. Example with excluded =
        /// 11: lines (10,20,qty 2), (10,20,qty 1), (10,30,qty 0) and (11,20,qty 1) give {10: [20]}.
        /// Missing config data gives an empty map.
        /// </summary>
        private Dictionary<int, List<int>> BuildChildItemMap(int excludedItemUnitId)
        {
            Dictionary<int, List<int>> dictionary = new Dictionary<int, List<int>>();
            if (_advancedConfigData == null || _advancedConfigData.CompositionLines == null)
            {
                return dictionary;
            }
            foreach (DataRow row in _advancedConfigData.CompositionLines.Rows.Cast<DataRow>().Where(IsLiveRow))
            {
                int parentItemUnitId = ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0);
                int componentItemUnitId = ToIntOrDefault(row[UiStrings.ComponentItemUnitIdField()], 0);
                if (parentItemUnitId <= 0 || componentItemUnitId <= 0 || parentItemUnitId == excludedItemUnitId || ParseDecimalOrDefault(row[UiStrings.QuantityAltField()], decimal.Zero) <= decimal.Zero)
                {
                    continue;
                }
                List<int> list;
                if (!dictionary.TryGetValue(parentItemUnitId, out list))
                {
                    list = new List<int>();
                    dictionary[parentItemUnitId] = list;
                }
                if (!list.Contains(componentItemUnitId))
                {
                    list.Add(componentItemUnitId);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Finds the lookup row whose unit-id column equals itemUnitId and returns its label. It
        /// returns an empty string if the lookup table, the id, the id column, the row or the label
        /// column is missing.
        /// </summary>
        private string GetItemUnitLabel(int itemUnitId)
        {
            if (_advLookupAllItemUnits == null || itemUnitId <= 0 || !_advLookupAllItemUnits.Columns.Contains(UiStrings.UnitIdField()))
            {
                return string.Empty;
            }
            DataRow row = _advLookupAllItemUnits.AsEnumerable().FirstOrDefault(r => ToIntOrDefault(r[UiStrings.UnitIdField()], 0) == itemUnitId);
            if (row == null)
            {
                return string.Empty;
            }
            if (row.Table.Columns.Contains(UiStrings.ItemUnitLabelField()))
            {
                return Convert.ToString(row[UiStrings.ItemUnitLabelField()]) ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Composition headers are keyed by the pair (parent unit, type). When no header exists, a
        /// new one is added with id 0 (not yet stored), output quantity 1, active, and empty text
        /// fields. _advancedConfigData and its Compositions table must already exist, because they
        /// are not checked here.
        /// </summary>
        private DataRow GetOrAddComposition(int compositionType, int parentItemUnitId)
        {
            DataRow row = _advancedConfigData.Compositions.Rows.Cast<DataRow>().FirstOrDefault(r => ToIntOrDefault(r[UiStrings.ParentItemUnitIdField()], 0) == parentItemUnitId && ToIntOrDefault(r[UiStrings.CompositionTypeField()], 0) == compositionType);
            if (row != null)
            {
                return row;
            }
            row = _advancedConfigData.Compositions.NewRow();
            row[UiStrings.CompositionIdField()] = 0;
            row[UiStrings.ParentItemUnitIdField()] = parentItemUnitId;
            row[UiStrings.CompositionTypeField()] = compositionType;
            row[UiStrings.CompositionTextField1()] = string.Empty;
            row[UiStrings.CompositionTextField2()] = string.Empty;
            row[UiStrings.CompositionTextField3()] = string.Empty;
            row[UiStrings.CompositionTextField4()] = string.Empty;
            row[UiStrings.OutputQuantityField()] = 1m;
            row[UiStrings.IsActiveField()] = true;
            row[UiStrings.NotesField()] = string.Empty;
            _advancedConfigData.Compositions.Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Seeds a new grid line. The parent comes from the bundle lookup for type 1 and from the
        /// recipe lookup otherwise. Quantity starts at 1, cost and options at 0 or false, and the
        /// line number continues the sequence for that parent and type.
        /// </summary>
        private void HandleNewCompositionRow(object sender, InitNewRowEventArgs e, int compositionType)
        {
            DataRow row = (sender as GridView)?.GetDataRow(e.RowHandle);
            if (row == null)
            {
                return;
            }
            int parentItemUnitId = compositionType == 1 ? ParseIntOrZero(_lkpBundleParentUnit?.EditValue) : ParseIntOrZero(_lkpRecipeParentUnit?.EditValue);
            row[UiStrings.CompositionLineIdField()] = 0;
            row[UiStrings.ParentItemUnitIdField()] = parentItemUnitId;
            row[UiStrings.CompositionTypeField()] = compositionType;
            row[UiStrings.QuantityAltField()] = 1m;
            row[UiStrings.LineCostField()] = 0m;
            row[UiStrings.LineNumberField()] = GetNextCompositionLineNumber(parentItemUnitId, compositionType);
            row[UiStrings.LineIntOptionField()] = 0;
            row[UiStrings.LineDecimalOption1Field()] = 0m;
            row[UiStrings.LineDecimalOption2Field()] = 0m;
            row[UiStrings.LineFlagField()] = false;
            row[UiStrings.UnitFactorField()] = 0m;
            row[UiStrings.NotesField()] = string.Empty;
        }

        /// <summary>
        /// Numbers lines per (parent, type) pair: the highest existing number plus one, or 1 when
        /// there are none. Example: existing numbers 1, 2 and 5 give 6. Missing numbers count as 0.
        /// </summary>
        private int GetNextCompositionLineNumber(int parentItemUnitId, int compositionType)
        {
            IEnumerable<DataRow> rows = _advancedConfigData.CompositionLines.Rows.Cast<DataRow>().Where(r => ToIntOrDefault(r[UiStrings.ParentItemUnitIdField()], 0) == parentItemUnitId && ToIntOrDefault(r[UiStrings.CompositionTypeField()], 0) == compositionType);
            if (!rows.Any())
            {
                return 1;
            }
            return rows.Max(r => ToIntOrDefault(r[UiStrings.LineNumberField()], 0)) + 1;
        }

        /// <summary>
        /// Loads the config data first. It then adds the five optional line columns with their
        /// defaults, so that the row indexers used by SyncCompositionRow and
        /// HandleNewCompositionRow find them.
        /// </summary>
        private void EnsureCompositionColumns()
        {
            EnsureAdvancedConfigData();
            if (_advancedConfigData?.CompositionLines == null)
            {
                return;
            }
            EnsureLinesColumn(UiStrings.LineIntOptionField(), typeof(int), 0);
            EnsureLinesColumn(UiStrings.LineDecimalOption1Field(), typeof(decimal), decimal.Zero);
            EnsureLinesColumn(UiStrings.LineDecimalOption2Field(), typeof(decimal), decimal.Zero);
            EnsureLinesColumn(UiStrings.LineFlagField(), typeof(bool), false);
            EnsureLinesColumn(UiStrings.UnitFactorField(), typeof(decimal), decimal.Zero);
        }

        /// <summary>
        /// Reacts only to edits of the component-unit column in rows with a non-negative handle.
        /// Edits in rows with negative handles, such as the grid's new-item row, are left to
        /// InitNewRow.
        /// </summary>
        private void HandleCompositionCellChanged(object sender, CellValueChangedEventArgs e, int compositionType)
        {
            if (e.RowHandle < 0 || e.Column == null)
            {
                return;
            }
            if (e.Column.FieldName != UiStrings.ComponentItemUnitIdField())
            {
                return;
            }
            DataRow row = (sender as GridView)?.GetDataRow(e.RowHandle);
            if (row == null)
            {
                return;
            }
            SyncCompositionRow(row, compositionType);
        }

        /// <summary>
        /// Rebuilds the values derived for one line. The parent comes from the matching lookup's
        /// current selection. The unit code and factor are copied from the unit lookup table, and
        /// any DBNull option fields get defaults. Example: a component whose lookup row has factor
        /// 12 gets UnitFactor 12. An unknown id gives an empty code and factor 0.
        /// </summary>
        private void SyncCompositionRow(DataRow row, int compositionType)
        {
            if (row == null)
            {
                return;
            }
            EnsureCompositionColumns();
            int componentItemUnitId = ToIntOrDefault(row[UiStrings.ComponentItemUnitIdField()], 0);
            row[UiStrings.ParentItemUnitIdField()] = compositionType == 1 ? GetLookupId(_lkpBundleParentUnit) : GetLookupId(_lkpRecipeParentUnit);
            row[UiStrings.CompositionTypeField()] = compositionType;
            row[UiStrings.ItemUnitCodeField()] = GetItemUnitCode(componentItemUnitId);
            row[UiStrings.UnitFactorField()] = GetItemUnitFactor(componentItemUnitId);
            if (row[UiStrings.LineIntOptionField()] == System.DBNull.Value) row[UiStrings.LineIntOptionField()] = 0;
            if (row[UiStrings.LineDecimalOption1Field()] == System.DBNull.Value) row[UiStrings.LineDecimalOption1Field()] = 0m;
            if (row[UiStrings.LineDecimalOption2Field()] == System.DBNull.Value) row[UiStrings.LineDecimalOption2Field()] = 0m;
            if (row[UiStrings.LineFlagField()] == System.DBNull.Value) row[UiStrings.LineFlagField()] = false;
        }

        private string GetItemUnitCode(int itemUnitId)
        {
            // Zero or negative ids and a missing lookup table give an empty code without
            // searching.
            if (itemUnitId <= 0 || _advLookupAllItemUnits == null) return string.Empty;
            DataRow row = _advLookupAllItemUnits.AsEnumerable().FirstOrDefault(r => ToIntOrDefault(r[UiStrings.UnitIdField()], 0) == itemUnitId);
            if (row == null) return string.Empty;
            return Convert.ToString(row[UiStrings.CodeField()]) ?? string.Empty;
        }

        private decimal GetItemUnitFactor(int itemUnitId)
        {
            // Returns 0 when the id is not positive, the row is not found, or the lookup has no
            // factor column. An unparsable factor also gives 0 through ParseDecimalOrDefault.
            if (itemUnitId <= 0 || _advLookupAllItemUnits == null) return 0m;
            DataRow row = _advLookupAllItemUnits.AsEnumerable().FirstOrDefault(r => ToIntOrDefault(r[UiStrings.UnitIdField()], 0) == itemUnitId);
            if (row != null && _advLookupAllItemUnits.Columns.Contains(UiStrings.FactorField()))
            {
                return ParseDecimalOrDefault(row[UiStrings.FactorField()], 0m);
            }
            return 0m;
        }

        /// <summary>
        /// Does nothing until a parent unit is selected for this type. Lines of this type with no
        /// parent are then given the selected parent. Lines of that parent that have a component
        /// are then re-synced. Lines of other parents are left untouched.
        /// </summary>
        private void RefreshCompositionLines(int compositionType)
        {
            EnsureCompositionColumns();
            int parentItemUnitId = compositionType == 1 ? GetLookupId(_lkpBundleParentUnit) : GetLookupId(_lkpRecipeParentUnit);
            if (parentItemUnitId <= 0 || _advancedConfigData?.CompositionLines == null)
            {
                return;
            }
            // The matching rows are copied to a list before the loop writes to them.
            foreach (DataRow row in _advancedConfigData.CompositionLines.Rows.Cast<DataRow>().Where(r => ToIntOrDefault(r[UiStrings.CompositionTypeField()], 0) == compositionType).ToList())
            {
                if (ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0) <= 0)
                {
                    row[UiStrings.ParentItemUnitIdField()] = parentItemUnitId;
                }
                if (ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0) == parentItemUnitId && ToIntOrDefault(row[UiStrings.ComponentItemUnitIdField()], 0) > 0)
                {
                    SyncCompositionRow(row, compositionType);
                }
            }
        }

        /// <summary>
        /// Both composition types must pass. Because of &amp;&amp;, type 2 is not validated when
        /// type 1 fails.
        /// </summary>
        private bool AreCompositionsValid()
        {
            EnsureAdvancedConfigData();
            EnsureCompositionColumns();
            return ValidateComposition(1) && ValidateComposition(2);
        }

        /// <summary>
        /// Parses the value's text with decimal.TryParse in the current culture. Null, DBNull and
        /// text that does not parse all give the fallback, so "2.5" gives 2.5 and "abc" gives the
        /// fallback.
        /// </summary>
        private decimal ParseDecimalOrDefault(object value, decimal fallback)
        {
            if (value == null || value == System.DBNull.Value)
            {
                return fallback;
            }
            if (!decimal.TryParse(value.ToString(), out decimal result))
            {
                return fallback;
            }
            return result;
        }

        /// <summary>
        /// Moves both the live header rows and the live line rows from the old parent id to the new
        /// one. Only an old id of 0 is rejected, so a negative old id such as -3 can be moved to
        /// 15, but the new id must be positive. Equal ids and missing config data do nothing.
        /// </summary>
        private void ReassignParentItemUnit(int oldItemUnitId, int newItemUnitId)
        {
            if (oldItemUnitId == 0 || newItemUnitId <= 0 || oldItemUnitId == newItemUnitId || _advancedConfigData == null)
            {
                return;
            }
            foreach (DataRow row in _advancedConfigData.Compositions.Rows)
            {
                if (IsLiveRow(row) && ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0) == oldItemUnitId)
                {
                    row[UiStrings.ParentItemUnitIdField()] = newItemUnitId;
                }
            }
            foreach (DataRow row in _advancedConfigData.CompositionLines.Rows)
            {
                if (IsLiveRow(row) && ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0) == oldItemUnitId)
                {
                    row[UiStrings.ParentItemUnitIdField()] = newItemUnitId;
                }
            }
        }

        /// <summary>
        /// The order of these calls matters. Data and scale settings are ensured first, and account
        /// and scale values are captured from the UI before both composition panels are refreshed.
        /// Unlinked compositions and scale settings are removed before SaveInTransaction, which is
        /// followed by SaveScaleSettings and SaveCompositions.
        /// </summary>
        private void InitializeForm()
        {
            EnsureAdvancedConfigData();
            EnsureScaleSettings();
            SaveAccountSettings();
            CaptureScaleSettingsFromUi();
            RefreshCompositionPanel(1);
            RefreshCompositionPanel(2);
            DeleteUnlinkedCompositions();
            DeleteUnlinkedScaleSettings();
            SaveInTransaction();
            SaveScaleSettings();
            SaveCompositions();
        }
    }
}
