/*
 * Builds and drives the advanced tabs of the item form: account defaults, bundle and recipe
 * compositions, and scale PLU checks, all kept in the `_advancedConfigData` tables. Editors are
 * created in code, stored in form fields and wired to handlers. The reset methods then reach those
 * editors through the same fields. Whenever code writes to an editor itself, it raises
 * `_advancedUiBinding` in a try/finally so that change handlers which check the flag ignore the
 * write. Validation follows one pattern: copy the editor values into the data row, check the row,
 * then on failure switch to the right tab and show an alert.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using RalveDor.Classes;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {
        /// <summary>
        /// Clears the account tab in two phases: first the editors, then the stored settings row.
        /// Nothing is deleted; the row stays and its ids are set to 0, which the rest of this code
        /// reads as "no account".
        /// </summary>
        private void ResetAccountSettings()
        {
            // The flag stops OnDefaultExpenseAccountChanged from saving half-cleared editor values
            // back into the settings row while each lookup is emptied.
            _advancedUiBinding = true;
            try
            {
                if (_lkpDefaultRevenueAcc != null) _lkpDefaultRevenueAcc.EditValue = null;
                if (_lkpDefaultExpenseAcc != null) _lkpDefaultExpenseAcc.EditValue = null;
                if (_lkpDefaultCostCenter != null) _lkpDefaultCostCenter.EditValue = null;
                if (_memAccountNotes != null) _memAccountNotes.EditValue = string.Empty;
                if (_chkAccountActive != null) _chkAccountActive.Checked = false;
            }
            finally
            {
                _advancedUiBinding = false;
            }

            // Runs after the flag is lowered, so the row is cleared directly here rather than
            // through the change handler.
            EnsureAdvancedConfigData();
            // Only the first row that IsVisibleRow accepts is cleared; if none is found, only the
            // editors are reset.
            DataRow accSettings = _advancedConfigData.AccountSettings.Rows
                .Cast<DataRow>()
                .FirstOrDefault(IsVisibleRow);
            if (accSettings != null)
            {
                accSettings["debited_item_acc_id"] = 0;
                accSettings["credited_item_acc_id"] = 0;
                accSettings["item_cost_center_id"] = 0;
                accSettings["item_acc_notes"] = string.Empty;
                accSettings["is_active"] = false;
                // This column is optional in the settings table, so it is written only when the
                // table has it.
                if (accSettings.Table.Columns.Contains("item_acc_is_client_required"))
                    accSettings["item_acc_is_client_required"] = false;
            }
        }

        /// <summary>
        /// `kind` 1 means bundle and any other value means recipe; BuildItemTab passes 1 or 2. If
        /// no parent is selected (id &lt;= 0), every live row of that kind is deleted. Otherwise
        /// only rows whose parent_item_id matches are deleted. With clearSelection false, the
        /// parent lookup keeps its value so the user stays on the same item.
        /// </summary>
        private void ResetBundleOrRecipe(int kind, bool clearSelection)
        {
            EnsureAdvancedConfigData();
            GridLookUpEdit lkpParent = kind == 1 ? _lkpBundleParentUnit : _lkpRecipeParentUnit;
            TextEdit txtName = kind == 1 ? _txtBundleName : _txtRecipeName;
            SpinEdit spnOutput = kind == 1 ? _spnBundleOutputQty : _spnRecipeOutputQty;
            CheckEdit chkActive = kind == 1 ? _chkBundleActive : _chkRecipeActive;
            MemoEdit memNotes = kind == 1 ? _memBundleNotes : _memRecipeNotes;
            GridControl grid = kind == 1 ? _gcBundleLines : _gcRecipeLines;
            int parentId = GetLookupId(lkpParent);

            // ToList takes a snapshot first. DataRow.Delete on a newly added row removes it from
            // the table, which would break a loop over the live Rows collection. Line rows are
            // deleted before their composition rows.
            foreach (DataRow line in _advancedConfigData.CompositionLines.Rows.Cast<DataRow>().ToList())
            {
                if (IsLiveRow(line) && ToIntOrDefault(line["item_kind"], 0) == kind)
                {
                    if (parentId <= 0 || ToIntOrDefault(line["parent_item_id"], 0) == parentId)
                        line.Delete();
                }
            }

            foreach (DataRow comp in _advancedConfigData.Compositions.Rows.Cast<DataRow>().ToList())
            {
                if (IsLiveRow(comp) && ToIntOrDefault(comp["item_kind"], 0) == kind)
                {
                    if (parentId <= 0 || ToIntOrDefault(comp["parent_item_id"], 0) == parentId)
                        comp.Delete();
                }
            }

            // The flag covers every editor write below, so change handlers that check it do not
            // mark the composition as edited while it is being reset.
            _advancedUiBinding = true;
            try
            {
                if (clearSelection && lkpParent != null) lkpParent.EditValue = null;
                if (txtName != null) txtName.EditValue = string.Empty;
                if (spnOutput != null) spnOutput.EditValue = 1m;
                if (chkActive != null) chkActive.Checked = true;
                if (memNotes != null) memNotes.EditValue = string.Empty;
                // The grid gets a fresh, empty line table and is no longer bound to the shared
                // CompositionLines view.
                if (grid != null) grid.DataSource = CreateCompositionLineTable().DefaultView;
            }
            finally
            {
                _advancedUiBinding = false;
            }
        }

        /// <summary>
        /// A null row counts as not live, so callers may pass the result of FirstOrDefault straight
        /// in.
        /// </summary>
        private bool IsLiveRow(DataRow row)
        {
            return row != null && row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached;
        }

        /// <summary>
        /// Gives an unsaved unit row a placeholder id, so other rows can refer to it before the
        /// database assigns a real one. An existing non-zero id is returned unchanged. Otherwise
        /// the row takes the current seed and the seed steps down by one: with a seed of -3, the
        /// row gets -3 and the next call hands out -4. Returns 0 for a null, deleted or detached
        /// row.
        /// </summary>
        private int EnsureTempItemUnitId(DataRow unitRow)
        {
            if (IsLiveRow(unitRow))
            {
                int existing = ToIntOrDefault(unitRow["item_unit_id"], 0);
                if (existing != 0) return existing;
                unitRow["item_unit_id"] = _tempItemUnitIdSeed;
                int assigned = _tempItemUnitIdSeed;
                _tempItemUnitIdSeed -= 1;
                return assigned;
            }
            return 0;
        }

        /// <summary>
        /// Picks a profile in this order: the row whose scale_profile_id equals preferredProfileId
        /// when that id is positive, then the first row flagged is_default, then the first row. It
        /// returns null only when the lookup table is missing or empty.
        /// </summary>
        private DataRow FindScaleProfile(int preferredProfileId)
        {
            if (_scaleProfilesLookup == null || _scaleProfilesLookup.Rows.Count == 0) return null;
            if (preferredProfileId > 0)
            {
                DataRow exact = _scaleProfilesLookup.Rows.Cast<DataRow>().FirstOrDefault(r => ToIntOrDefault(r["scale_profile_id"], 0) == preferredProfileId);
                if (exact != null) return exact;
            }
            return _scaleProfilesLookup.Rows.Cast<DataRow>().FirstOrDefault(r => IsTruthy(r["is_default"])) ?? _scaleProfilesLookup.Rows[0];
        }

        /// <summary>
        /// Aligns PLU length with the selected profile (strips non-digits like thousands separators).
        /// </summary>
        private bool ValidateScalePlu(int profileId, string rawValue, out string normalizedCode, out string validationMessage)
        {
            // Both outputs are set before any return, so callers can read them on every path.
            normalizedCode = string.Empty;
            validationMessage = null;

            string digits = string.IsNullOrWhiteSpace(rawValue)
                ? string.Empty
                : new string(rawValue.Where(char.IsDigit).ToArray());

            // An empty PLU (no digits at all) is accepted with an empty normalized code, which
            // makes the field optional.
            if (string.IsNullOrWhiteSpace(digits))
                return true;

            // With no profile to check against, any digit string passes unchanged.
            DataRow profile = FindScaleProfile(profileId);
            if (profile == null)
            {
                normalizedCode = digits;
                return true;
            }

            // Every column except receipt_code_length is read only when the profile table has it.
            // When missing, a column falls back to 0 or empty, which turns off the related check.
            int receiptLen = ToIntOrDefault(profile["receipt_code_length"], 0);
            int itemNoLen = profile.Table.Columns.Contains("item_no_length") ? ToIntOrDefault(profile["item_no_length"], 0) : 0;
            int receiptOffset = profile.Table.Columns.Contains("receipt_code_offset") ? ToIntOrDefault(profile["receipt_code_offset"], 0) : 0;
            string prefix = profile.Table.Columns.Contains("item_code_prefix") ? ToStringOrEmpty(profile["item_code_prefix"]).Trim() : string.Empty;
            string profileName = profile.Table.Columns.Contains("profile_name") ? ToStringOrEmpty(profile["profile_name"]) : "Scale profile";

            // If the profile sets no item-number length, the code cannot be measured, so the
            // digits are accepted as they are.
            if (itemNoLen <= 0)
            {
                normalizedCode = digits;
                return true;
            }

            if (digits.Length == itemNoLen)
            {
                normalizedCode = digits;
                return true;
            }

            // A full receipt line is accepted only with the matching prefix (when a prefix is set)
            // and exactly receiptLen digits. receiptOffset is 1-based. Example: item length 5,
            // receipt length 13, offset 3, prefix "2", input "2001234500019" gives start 2 and
            // normalized code "01234". An offset of 0 turns off this path.
            bool prefixOk = string.IsNullOrWhiteSpace(prefix) || digits.StartsWith(prefix, StringComparison.Ordinal);
            if (prefixOk && receiptLen > 0 && digits.Length == receiptLen)
            {
                int start = Math.Max(0, receiptOffset - 1);
                if (receiptOffset > 0 && start + itemNoLen <= digits.Length)
                {
                    normalizedCode = digits.Substring(start, itemNoLen);
                    return true;
                }
            }

            // Every other length is rejected. The message reports the expected lengths and the
            // digits after stripping, not the raw text.
            string prefixPart = string.IsNullOrWhiteSpace(prefix)
                ? string.Empty
                : " With prefix " + prefix;
            validationMessage = string.Format(
                "Scale PLU must match profile \"{0}\": full item number={1} digits, or a full receipt line of {2} digits.{3} You entered {4}.",
                profileName,
                itemNoLen,
                receiptLen,
                prefixPart,
                digits);
            return false;
        }

        /// <summary>
        /// Checks one scale row and normalizes its PLU in place. Returns false on the first
        /// failure. Alerts are shown and the scale tab selected only when showAlert is true, so the
        /// same check can also run without any UI.
        /// </summary>
        private bool ValidateScaleRow(DataRow scaleRow, bool showAlert)
        {
            // A missing or deleted row has nothing to check and passes.
            if (scaleRow == null || scaleRow.RowState == DataRowState.Deleted) return true;

            int scaleProfileId = ToIntOrDefault(scaleRow["scale_profile_id"], 0);
            bool isActive = IsTruthy(scaleRow["is_active"]);
            bool sendToScale = IsTruthy(scaleRow["send_to_scale"]);
            string rawItemCode = ToStringOrEmpty(scaleRow["scale_item_code"]);

            // A profile is needed only if the row is active or set to send to the scale; an
            // inactive row that is not sent may have no profile.
            if ((isActive || sendToScale) && scaleProfileId <= 0)
            {
                if (showAlert)
                {
                    _mainTabs.SelectedTabPage = _pageScale;
                    xClsMain.ShowValidationAlert("Select a scale profile for this item.");
                }
                return false;
            }

            string normalizedCode;
            string validationMessage;
            if (!ValidateScalePlu(scaleProfileId, rawItemCode, out normalizedCode, out validationMessage))
            {
                if (showAlert)
                {
                    _mainTabs.SelectedTabPage = _pageScale;
                    xClsMain.ShowValidationAlert(validationMessage);
                }
                return false;
            }

            // Writes the normalized code back only when it differs, which avoids marking an
            // unchanged row as modified.
            if (!string.Equals(rawItemCode, normalizedCode, StringComparison.Ordinal))
            {
                scaleRow["scale_item_code"] = normalizedCode;
                // The PLU editor shows the scale row of one unit at a time, so it is updated only
                // when this row's item_unit_id is the one currently bound. Other rows change only
                // in the data.
                if (_txtScalePlu != null && ToIntOrDefault(scaleRow["item_unit_id"], 0) == _currentScaleItemUnitIdBound)
                {
                    _advancedUiBinding = true;
                    try { _txtScalePlu.EditValue = normalizedCode; }
                    finally { _advancedUiBinding = false; }
                }
            }

            return true;
        }

        /// <summary>
        /// Handles edits to the default account lookups. The debit and credit accounts are treated
        /// as exclusive: once an expense account is chosen, any revenue selection is cleared and
        /// the account settings are switched to active. The result is saved on every user edit.
        /// Editor writes made by code are skipped through `_advancedUiBinding`.
        /// </summary>
        private void OnDefaultExpenseAccountChanged(object sender, EventArgs e)
        {
            if (_advancedUiBinding) return;
            int revenue = GetLookupId(_lkpDefaultRevenueAcc);
            int expense = GetLookupId(_lkpDefaultExpenseAcc);
            if (expense > 0 && revenue > 0)
            {
                ClearLookupSelection(_lkpDefaultRevenueAcc);
            }
            if (expense > 0 && _chkAccountActive != null)
            {
                _chkAccountActive.Checked = true;
            }
            SaveAccountSettings();
        }

        /// <summary>
        /// Saves first so that the row reflects what the editors show. Unlike ResetAccountSettings,
        /// it looks for the first row that IsLiveRow accepts. It fails if both the debited and
        /// credited account ids are set.
        /// </summary>
        private bool ValidateAccountSettings()
        {
            SaveAccountSettings();
            EnsureAdvancedConfigData();
            DataRow accSettings = _advancedConfigData.AccountSettings.Rows
                .Cast<DataRow>()
                .FirstOrDefault(r => IsLiveRow(r));
            // With no settings row there is nothing to conflict, so validation passes.
            if (accSettings == null) return true;

            int revenue = ToIntOrDefault(accSettings["debited_item_acc_id"], 0);
            int expense = ToIntOrDefault(accSettings["credited_item_acc_id"], 0);
            if (revenue > 0 && expense > 0)
            {
                xClsMain.ShowValidationAlert("Please choose only the item debit account.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike AddItemTabLabeledRow, this uses a 9.5 pt label, leaves 8 px on the editor's right and
        /// makes the editor right-to-left.
        /// </summary>
        private void AddLabeledPanelRow(TableLayoutPanel root, int row, Control control, string labelText)
        {
            // The right padding keeps the editor 8 px from the label column.
            PanelControl cell = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder,
                Padding = new Padding(0, 0, 8, 0)
            };
            if (control != null)
            {
                cell.Controls.Add(control);
                control.Dock = DockStyle.Fill;
                control.RightToLeft = RightToLeft.Yes;
            }
            LabelControl label = new LabelControl
            {
                Dock = DockStyle.Fill,
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Text = labelText
            };
            label.Appearance.Font = new System.Drawing.Font("Sakkal Majalla", 9.5f, System.Drawing.FontStyle.Bold);
            label.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            label.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            label.RightToLeft = RightToLeft.Yes;
            // The editor goes in column 0 and the label in column 1, so in a left-to-right table
            // the label sits on the right.
            root.Controls.Add(cell, 0, row);
            root.Controls.Add(label, 1, row);
        }

        /// <summary>
        /// Builds one composition tab; isBundle picks which set of form fields receives the new
        /// editors. ResetBundleOrRecipe and other code reach these controls only through those
        /// fields, so this must run before them. The grid handlers receive kind 1 for a bundle and
        /// 2 for a recipe.
        /// </summary>
        private void BuildItemTab(XtraTabPage page, bool isBundle)
        {
            // Reuses the account lookup factory, then overrides its defaults: placeholder text and
            // a right-to-left editor.
            GridLookUpEdit lkpParent = CreateAccountLookUp();
            lkpParent.Properties.AllowNullInput = DefaultBoolean.True;
            lkpParent.Properties.NullText = "Not selected";
            lkpParent.Properties.NullValuePrompt = "Not selected";
            lkpParent.Properties.ImmediatePopup = true;
            lkpParent.Properties.SearchMode = GridLookUpSearchMode.AutoSearch;
            lkpParent.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            lkpParent.RightToLeft = RightToLeft.Yes;

            TextEdit txtName = new TextEdit { Dock = DockStyle.Fill };
            SpinEdit spnOutput = new SpinEdit { Dock = DockStyle.Fill };
            spnOutput.Properties.IsFloatValue = true;
            spnOutput.Properties.EditMask = "F3";
            // A minimum of 0 allows an output quantity of zero; the reset code puts the value back
            // to 1.
            spnOutput.Properties.MinValue = 0;
            spnOutput.EditValue = 1m;
            spnOutput.RightToLeft = RightToLeft.Yes;
            CheckEdit chkActive = new CheckEdit { Text = "Active", Dock = DockStyle.Right, Width = 140 };
            CheckEdit chkClear = new CheckEdit { Text = isBundle ? "Leave no bundle row after save" : "Leave no recipe row after save", Dock = DockStyle.Fill };
            MemoEdit memNotes = new MemoEdit { Dock = DockStyle.Fill };
            GridControl grid = new GridControl { Dock = DockStyle.Fill, UseEmbeddedNavigator = true };
            GridView view = new GridView(grid);
            grid.MainView = view;
            grid.ViewCollection.Add(view);
            SetupUnitGrid(view, grid);

            if (isBundle)
            {
                _lkpBundleParentUnit = lkpParent;
                _txtBundleName = txtName;
                _spnBundleOutputQty = spnOutput;
                _chkBundleActive = chkActive;
                _chkClearBundleData = chkClear;
                _memBundleNotes = memNotes;
                _gcBundleLines = grid;
                _gvBundleLines = view;
            }
            else
            {
                _lkpRecipeParentUnit = lkpParent;
                _txtRecipeName = txtName;
                _spnRecipeOutputQty = spnOutput;
                _chkRecipeActive = chkActive;
                _chkClearRecipeData = chkClear;
                _memRecipeNotes = memNotes;
                _gcRecipeLines = grid;
                _gvRecipeLines = view;
            }

            // Panel1 keeps a fixed 380 px width for the header fields, and the lines grid fills
            // the rest of the width.
            SplitContainerControl split = new SplitContainerControl
            {
                Dock = DockStyle.Fill,
                Horizontal = true,
                SplitterPosition = 380,
                FixedPanel = DevExpress.XtraEditors.SplitFixedPanel.Panel1
            };
            page.Controls.Add(split);

            TableLayoutPanel form = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 6,
                RightToLeft = RightToLeft.No
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
            // Five fixed 34 px rows hold the single-line fields; the sixth row takes the remaining
            // height.
            for (int i = 0; i < 5; i++) form.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            form.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            split.Panel1.Controls.Add(form);
            split.Panel2.Controls.Add(grid);

            AddItemTabLabeledRow(form, 0, lkpParent, "Parent item");
            AddItemTabLabeledRow(form, 1, txtName, "Name");
            AddItemTabLabeledRow(form, 2, spnOutput, "Output quantity");
            AddItemTabLabeledRow(form, 3, chkActive, "Status");
            AddItemTabLabeledRow(form, 4, memNotes, "Notes");
            AddItemTabLabeledRow(form, 5, chkClear, "Clear line fields after save");

            // Choosing a parent loads that item's composition and removes any row filter on the
            // shared lines view. The bundle and recipe tabs share that view, so a filter left by
            // one tab would hide lines on the other.
            lkpParent.EditValueChanged += delegate(object sender2, EventArgs e2) { LoadCompositionTemplate(isBundle); _advancedConfigData.CompositionLines.DefaultView.RowFilter = null; EnsureEditableCompositionLines(); };
            // Header edits are reported against the parent lookup; MarkRowChanged decides which
            // composition row that means.
            txtName.EditValueChanged += delegate(object sender2, EventArgs e2) { MarkRowChanged(lkpParent); };
            spnOutput.EditValueChanged += delegate(object sender2, EventArgs e2) { MarkRowChanged(lkpParent); };
            chkActive.CheckedChanged += delegate(object sender2, EventArgs e2) { MarkRowChanged(lkpParent); };
            memNotes.EditValueChanged += delegate(object sender2, EventArgs e2) { MarkRowChanged(lkpParent); };
            chkClear.CheckedChanged += ClearCompositionCheck_CheckedChanged;
            // The kind is captured per tab, so new and edited grid lines are tagged as bundle (1)
            // or recipe (2).
            view.InitNewRow += delegate(object sender2, InitNewRowEventArgs e2) { HandleNewCompositionRow(sender2, e2, isBundle ? 1 : 2); };
            view.CellValueChanged += delegate(object sender2, CellValueChangedEventArgs e2) { HandleCompositionCellChanged(sender2, e2, isBundle ? 1 : 2); };
        }

        /// <summary>
        /// Same layout as AddLabeledPanelRow, but with a 9 pt label, no padding, and the editor's
        /// RightToLeft left as it is.
        /// </summary>
        private void AddItemTabLabeledRow(TableLayoutPanel root, int row, Control control, string labelText)
        {
            LabelControl label = new LabelControl
            {
                Dock = DockStyle.Fill,
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Text = labelText
            };
            label.Appearance.Font = new System.Drawing.Font("Sakkal Majalla", 9F, System.Drawing.FontStyle.Bold);
            label.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            label.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            PanelControl cell = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder
            };
            if (control != null)
            {
                cell.Controls.Add(control);
                control.Dock = DockStyle.Fill;
            }
            root.Controls.Add(cell, 0, row);
            root.Controls.Add(label, 1, row);
        }

        /// <summary>
        /// Builds an unbound lookup whose popup filters by prefix and has an auto-filter row. A
        /// caller must still set DataSource and the value and display members, for example with
        /// BindLookUpWithColumns or BindItemLookUp.
        /// </summary>
        private GridLookUpEdit CreateAccountLookUp()
        {
            GridLookUpEdit lookup = new GridLookUpEdit
            {
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.No
            };
            lookup.Properties.NullText = string.Empty;
            lookup.Properties.ImmediatePopup = true;
            lookup.Properties.SearchMode = GridLookUpSearchMode.AutoSearch;
            lookup.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            lookup.Properties.AllowNullInput = DefaultBoolean.True;
            lookup.Properties.PopupFilterMode = PopupFilterMode.StartsWith;

            GridView popupView = new GridView();
            popupView.OptionsView.ShowGroupPanel = false;
            popupView.OptionsView.ShowColumnHeaders = true;
            popupView.OptionsView.ShowAutoFilterRow = true;
            popupView.FocusRectStyle = DrawFocusRectStyle.CellFocus;
            lookup.Properties.PopupView = popupView;
            return lookup;
        }

        /// <summary>
        /// Binds a lookup and picks the popup columns from the table's schema. Auto-population is
        /// off and the columns are cleared, so only the columns chosen here appear. Calling it
        /// again on the same lookup rebuilds the columns instead of adding to them. A null lookup
        /// or table leaves the control unchanged.
        /// </summary>
        private void BindLookUpWithColumns(GridLookUpEdit lookup, DataTable table, string valueMember, string displayMember)
        {
            if (lookup == null || table == null) return;
            lookup.Properties.DataSource = table;
            lookup.Properties.ValueMember = valueMember;
            lookup.Properties.DisplayMember = displayMember;
            lookup.Properties.NullText = "Not selected";
            lookup.Properties.ImmediatePopup = true;
            lookup.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            lookup.Properties.SearchMode = GridLookUpSearchMode.AutoSearch;
            lookup.RightToLeft = RightToLeft.Yes;
            GridView popup = lookup.Properties.PopupView as GridView;
            if (popup != null)
            {
                // A unit table (unit_id, unit_code and buy_price all present) gets a fixed layout
                // and a fixed popup size. It returns early, so best-fit is never applied to it.
                bool hasDisplayText = table.Columns.Contains("unit_id")
                    && table.Columns.Contains("unit_code")
                    && table.Columns.Contains("buy_price");
                popup.OptionsView.ShowGroupPanel = false;
                popup.OptionsView.ShowColumnHeaders = true;
                popup.OptionsView.ShowAutoFilterRow = true;
                popup.OptionsBehavior.AutoPopulateColumns = false;
                popup.Columns.Clear();

                if (hasDisplayText)
                {
                    popup.Columns.AddVisible("unit_id").Visible = false;
                    GridColumn unitColumn = popup.Columns.AddVisible("unit_code");
                    unitColumn.Caption = "Unit";
                    unitColumn.Width = 130;
                    GridColumn priceColumn = popup.Columns.AddVisible("buy_price");
                    priceColumn.Caption = "Price";
                    priceColumn.Width = 320;
                    priceColumn.OptionsFilter.AutoFilterCondition = AutoFilterCondition.Contains;
                    lookup.Properties.PopupFormSize = new System.Drawing.Size(520, 340);
                    return;
                }

                foreach (DataColumn column in table.Columns)
                {
                    // In every other table, text_desc and columns ending in _desc or _code are
                    // shown with localized captions. The value member is added hidden so the popup
                    // can still resolve it. Other columns are not shown. A value member ending in
                    // _code matches the first test and is shown.
                    if (column.ColumnName == "text_desc" || column.ColumnName.EndsWith("_desc") || column.ColumnName.EndsWith("_code"))
                    {
                        GridColumn gridColumn = popup.Columns.AddVisible(column.ColumnName);
                        gridColumn.Caption = LocalizeCaptionKey(column.ColumnName);
                        gridColumn.Visible = true;
                    }
                    else if (column.ColumnName == valueMember)
                    {
                        popup.Columns.AddVisible(column.ColumnName).Visible = false;
                    }
                }

                // Substring search goes on text_desc when present, otherwise on the first column
                // added; any other columns keep their default filter condition.
                if (popup.Columns["text_desc"] != null)
                {
                    popup.Columns["text_desc"].OptionsFilter.AutoFilterCondition = AutoFilterCondition.Contains;
                }
                else if (popup.Columns.Count > 0)
                {
                    popup.Columns[0].OptionsFilter.AutoFilterCondition = AutoFilterCondition.Contains;
                }

                MelroliaUiPerformanceHelper.SafeBestFitColumns(popup, "BindCompositionLookup.BestFit", 100);
            }
        }

        /// <summary>
        /// Binds an item-unit lookup with a fixed layout: values come from item_unit_id, the popup
        /// shows text_desc, and a barcode column is added only when the table has one. Both visible
        /// columns use substring search, so typing part of a barcode finds the unit.
        /// </summary>
        private void BindItemLookUp(GridLookUpEdit lookup, DataTable table)
        {
            if (lookup == null || table == null) return;
            lookup.Properties.DataSource = table;
            lookup.Properties.ValueMember = "item_unit_id";
            lookup.Properties.DisplayMember = "text_desc";
            lookup.Properties.NullText = "Not selected";
            lookup.Properties.ImmediatePopup = true;
            lookup.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            lookup.Properties.SearchMode = GridLookUpSearchMode.AutoSearch;
            lookup.RightToLeft = RightToLeft.Yes;
            GridView popup = lookup.Properties.PopupView as GridView;
            if (popup != null)
            {
                popup.OptionsView.ShowGroupPanel = false;
                popup.OptionsView.ShowColumnHeaders = true;
                popup.OptionsView.ShowAutoFilterRow = true;
                popup.OptionsBehavior.AutoPopulateColumns = false;
                popup.Columns.Clear();
                popup.Columns.AddVisible("item_unit_id").Visible = false;
                GridColumn textColumn = popup.Columns.AddVisible("text_desc");
                textColumn.Caption = "Price";
                textColumn.OptionsFilter.AutoFilterCondition = AutoFilterCondition.Contains;
                textColumn.Width = 260;
                if (table.Columns.Contains("barcode"))
                {
                    GridColumn barcodeColumn = popup.Columns.AddVisible("barcode");
                    barcodeColumn.Caption = "Barcode";
                    barcodeColumn.OptionsFilter.AutoFilterCondition = AutoFilterCondition.Contains;
                    barcodeColumn.Width = 140;
                }
                MelroliaUiPerformanceHelper.SafeBestFitColumns(popup, "BindCompositionLookup.BestFit", 100);
            }
        }
    }
}
