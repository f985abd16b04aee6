/*
 * Lets a user review the posting rules returned by PostingAccountSettingsService and override each
 * rule's debit account and cost centre through lookup editors in a DevExpress grid, then save the
 * table back or reset every override. Construction builds the controls, ensures the schema, loads
 * the account and cost-centre lookups once, wires handlers, and then loads the rules table and
 * adds the derived ModuleName and IsChanged columns. Edits reach gvRules_CellValueChanged, which
 * copies the chosen account or cost-centre details into the row, resolves the effective values
 * against the defaults and recomputes IsChanged. That flag drives the red row styling, the count
 * label, the window title and the overrides-only filter. A permission record, read once per form,
 * gates saving, resetting and clearing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// Per-company editor for the account and cost centre each posting rule uses. The form stores
    /// the company's overrides and can reset them to the defaults.
    /// </summary>
    public class FrmPostingAccountRules : XtraForm
    {
        /// <summary>
        /// Rules table from the service. It is replaced on every LoadPage, so edits that were not
        /// saved are dropped by a reload. The grid and the row filter both work on this table.
        /// </summary>
        private DataTable _dtRules;
        private DataTable _dtAccounts;          // captured by _repAccounts' DataSource
        private DataTable _dtCostCenters;       // captured by _repCostCenters' DataSource
        /// <summary>
        /// Created once in LoadRepoSources and reassigned to the DebitAccountId column on every
        /// ConfigureGridColumns call.
        /// </summary>
        private RepositoryItemGridLookUpEdit _repAccounts;
        private GridView _repAccountsView;
        private RepositoryItemGridLookUpEdit _repCostCenters;
        private GridView _repCostCentersView;
        /// <summary>
        /// True only while LoadPage runs, so gvRules_CellValueChanged ignores changes made during a
        /// load. It is reset in a finally block, so a failed load does not leave the handler
        /// switched off.
        /// </summary>
        private bool _loading;

        // ---- page identity + permission snapshot ----
        private const string ThisFormKey = "FrmPostingAccountRules";
        /// <summary>
        /// Filled on the first read of PR and never refreshed for the life of the form.
        /// </summary>
        private RalveDor.Permission.PermissionRecord _pr;

        // Raw table name -> Arabic label, for the Module column. Keep the map local to this form.
        private static readonly System.Collections.Generic.Dictionary<string, string> ModuleNames =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "qat_save_temp", "هالك المشتريات" }, { "wst_processing", "هالك التصنيع" },
                { "qat_return_temp", "مرتجع الشراء" }, { "saller_return_temp", "مرتجع المبيعات" },
                { "damage_items_temp", "تلف مخزون" }, { "transfer_save_temp", "نقل بين المخازن" },
                { "acc_trans_header", "قيد يدوي" }, { "rentals_inv_header", "فاتورة إيجار B2B" },
                { "rentals_inv_header_b2c", "فاتورة إيجار B2C" }, { "... saller_inv_header", "فاتورة مبيعات" },
                { "qat_inv_header", "فاتورة مشتريات" }, { "saller_inv_header", "فاتورة مبيعات" },
                { "stp_inv_header", "فاتورة حركة مخزون" }, { "po_order_header", "أمر شراء" },
                { "send_order_header", "تحويل مخزون" }, { "production_prints", "طباعة إنتاج" }, { "payments", "دفعات عملاء" }, { "suppliers_payments", "دفعات موردين" },
            };

        /// <summary>
        /// InitializeComponent must run first because InitializePage uses the designer controls,
        /// such as gcRules and the buttons.
        /// </summary>
        public FrmPostingAccountRules()
        {
            InitializeComponent();
            InitializePage();
        }

        private void InitializePage()
        {
            // UpdateCount later replaces this title with the flagged-rule count whenever that
            // count is above zero.
            Text = MelroliaBrand.ShortName;
            StartPosition = FormStartPosition.CenterScreen;
            // Lets the form's KeyDown handler see Ctrl+S and F5 before the focused control does.
            KeyPreview = true;
            MinimizeBox = false;
            MaximizeBox = false;

            // The order matters: the schema is ensured before anything is read, the repository
            // editors exist before LoadPage's ConfigureGridColumns assigns them, and the handlers
            // are attached before the first filter runs. If any step throws, the later steps are
            // skipped and the form stays open without them.
            try
            {
                _service.EnsureSchema();
                LoadRepoSources();
                WireFormEvents();
                LoadPage();
            }
            catch (Exception ex)
            {
                // The failure is logged and then reported in a message box, and the constructor
                // returns normally.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting,
                    nameof(RalveDor.AppForms.Settings.FrmPostingAccountRules), nameof(RalveDor.AppForms.Settings.FrmPostingAccountRules),
                    null, "InitializePage", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(MelroliaBrand.DatabaseErrorAdvice, MelroliaBrand.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Account + cost-centre lookups, built once and lent to their repository editors.</summary>
        private void LoadRepoSources()
        {
            // Loaded only here. LoadPage does not call this method, so reloading the rules leaves
            // these lookups as they were when the form opened.
            _dtAccounts = _service.GetAccountsLookup(false, null);
            _dtCostCenters = _service.GetCostCentersLookup();

            if (_dtAccounts != null)
            {
                // The column is added only when the service table lacks it, so a DisplayText
                // column supplied by the service is overwritten in place.
                if (!_dtAccounts.Columns.Contains("DisplayText"))
                    _dtAccounts.Columns.Add("DisplayText", typeof(string));
                foreach (DataRow r in _dtAccounts.Rows)
                {
                    string code = Convert.ToString(r["Code"])?.Trim() ?? "";
                    string name = Convert.ToString(r["Name"])?.Trim() ?? "";
                    // Code "1101" with name "Cash" gives "1101 - Cash". A blank code gives "Cash",
                    // a blank name gives "1101", and both blank give an empty string.
                    r["DisplayText"] = !string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(name)
                        ? code + " - " + name
                        : (!string.IsNullOrWhiteSpace(name) ? name : code);
                }
            }

            _repAccounts = new RepositoryItemGridLookUpEdit();
            _repAccountsView = new GridView();
            _repAccounts.View = _repAccountsView;
            _repAccounts.DataSource = _dtAccounts;
            // The cell stores the account's Id, so DebitAccountId holds that Id and the text shown
            // comes from DisplayText or from gvRules_CustomColumnDisplayText.
            _repAccounts.ValueMember = "Id";
            _repAccounts.DisplayMember = "DisplayText";
            _repAccounts.NullText = string.Empty;
            _repAccounts.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            // Typing opens the popup at once and keeps only the rows that start with the typed
            // text.
            _repAccounts.ImmediatePopup = true;
            _repAccounts.PopupFilterMode = PopupFilterMode.StartsWith;
            _repAccountsView.OptionsView.ShowGroupPanel = false;
            _repAccountsView.OptionsSelection.EnableAppearanceFocusedCell = false;
            _repAccountsView.FocusRectStyle = DrawFocusRectStyle.CellFocus;
            // Clearing first means the popup shows only the columns added below, not every column
            // of the lookup table.
            _repAccountsView.Columns.Clear();
            _repAccountsView.Columns.AddVisible("Code", MelroliaBrand.CodeWord).Width = 120;
            _repAccountsView.Columns.AddVisible("Name", MelroliaBrand.NameWord).Width = 280;
            // The Classification column is shown only when the lookup table carries it.
            if (_dtAccounts != null && _dtAccounts.Columns.Contains("Classification"))
                _repAccountsView.Columns.AddVisible("Classification", MelroliaBrand.TypeLabel).Width = 110;

            _repCostCenters = new RepositoryItemGridLookUpEdit();
            _repCostCentersView = new GridView();
            _repCostCenters.View = _repCostCentersView;
            _repCostCenters.DataSource = _dtCostCenters;
            _repCostCenters.ValueMember = "Id";
            _repCostCenters.DisplayMember = "DisplayText";
            _repCostCenters.NullText = string.Empty;
            _repCostCenters.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            _repCostCenters.ImmediatePopup = true;
            _repCostCenters.PopupFilterMode = PopupFilterMode.StartsWith;
            _repCostCentersView.OptionsView.ShowGroupPanel = false;
            _repCostCentersView.OptionsSelection.EnableAppearanceFocusedCell = false;
            _repCostCentersView.Columns.Clear();
            _repCostCentersView.Columns.AddVisible("Code", MelroliaBrand.CodeWord).Width = 100;
            _repCostCentersView.Columns.AddVisible("Name", MelroliaBrand.NameWord).Width = 260;

            // Both editors are registered with the grid control so that the columns can use them
            // as their ColumnEdit.
            gcRules.RepositoryItems.Add(_repAccounts);
            gcRules.RepositoryItems.Add(_repCostCenters);
        }

        private PermissionRecord PR
        {
            // Lazy: PermissionService.For is called on the first access and its result is cached
            // in _pr, so later calls return the same record.
            get { return _pr ?? (_pr = PermissionService.For(ThisFormKey)); }
        }

        private bool CanEditRules
        {
            // A null permission record counts as no edit right.
            get { return PR != null && PR.CanEdit; }
        }

        /// <summary>
        /// Guard placed at the top of each write action. Without edit rights it shows a warning and
        /// returns false, so the caller stops.
        /// </summary>
        private bool RequireEditPermission()
        {
            if (CanEditRules) return true;
            MessageBox.Show(MelroliaBrand.RequiresEditPermission, MelroliaBrand.Notice, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        private void ApplyEditPermissionUi()
        {
            bool allow;
            // If reading the permission throws, editing is denied and the error is logged and
            // shown, instead of the exception escaping WireFormEvents.
            try { allow = CanEditRules; }
            catch (Exception ex)
            {
                allow = false;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security,
                    nameof(RalveDor.AppForms.Settings.FrmPostingAccountRules), nameof(RalveDor.AppForms.Settings.FrmPostingAccountRules),
                    null, "ApplyEditPermissionUi", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(MelroliaBrand.CantReadPermissions, MelroliaBrand.Notice, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Without edit permission the write buttons are disabled and the grid becomes read-only.
            if (btnSave != null) btnSave.Enabled = allow;
            // Each button is checked for null before it is changed, so a missing control does not
            // stop the rest.
            if (btnSeedDefaults != null) btnSeedDefaults.Enabled = allow;
            if (btnClearSelected != null) btnClearSelected.Enabled = allow;
            // These view-level flags are set only when editing is denied. ConfigureGridColumns
            // changes column options only, so these flags stay in force across reloads.
            if (!allow && gvRules != null)
            {
                gvRules.OptionsBehavior.Editable = false;
                gvRules.OptionsBehavior.ReadOnly = true;
            }
        }

        /// <summary>
        /// Called once from InitializePage. A second call would subscribe every handler again, and
        /// each event would then run its handler twice.
        /// </summary>
        private void WireFormEvents()
        {
            btnReload.Click += btnReload_Click;
            btnSeedDefaults.Click += btnSeedDefaults_Click;
            btnClearSelected.Click += btnClearSelected_Click;
            btnSave.Click += btnSave_Click;
            // Runs before the first LoadPage, so the buttons are already disabled when the rules
            // first appear.
            ApplyEditPermissionUi();

            // Search box and "overrides only" toggle both re-apply the row filter.
            txtSearch.EditValueChanged += txtSearch_EditValueChanged;
            chkOverridesOnly.CheckedChanged += chkOverridesOnly_CheckedChanged;

            // Entry point for the preview refresh after an edit, including values set from code
            // through SetFocusedRowCellValue.
            gvRules.CellValueChanged += gvRules_CellValueChanged;
            gvRules.KeyDown += gvRules_KeyDown;
            gvRules.RowCellStyle += gvRules_RowCellStyle;
            gvRules.CustomDrawCell += gvRules_CustomDrawCell;
            // Overrides the lookup editor's display text for the account column only.
            gvRules.CustomColumnDisplayText += gvRules_CustomColumnDisplayText;
            KeyDown += FrmPostingAccountRules_KeyDown;
        }

        /// <summary>Account cells display the account's name.</summary>
        private void gvRules_CustomColumnDisplayText(object sender, DevExpress.XtraGrid.Views.Base.CustomColumnDisplayTextEventArgs e)
        {
            // Every other column keeps its default text.
            if (e == null || e.Column == null) return;
            if (e.Column.FieldName != "DebitAccountId") return;
            // Blank override cells show nothing, as do all account cells when the account lookup
            // failed to load.
            if (e.Value == null || e.Value == DBNull.Value || _dtAccounts == null) { e.DisplayText = string.Empty; return; }

            int accountId;
            // A value that is not numeric, or is zero or negative, shows as blank. For example,
            // "57" parses to 57 and is looked up, while "0" shows blank.
            if (!int.TryParse(Convert.ToString(e.Value), out accountId) || accountId <= 0)
            {
                e.DisplayText = string.Empty;
                return;
            }

            // A linear search of the lookup table on each display request. An Id that is not in
            // the lookup shows as blank.
            var row = _dtAccounts.AsEnumerable().FirstOrDefault(r => GetInt(r, "Id") == accountId);
            e.DisplayText = row != null ? (Convert.ToString(row["Name"]) ?? string.Empty) : string.Empty;
        }

        private void FrmPostingAccountRules_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+S saves only after the edit-permission check.
            if (e.Control && e.KeyCode == Keys.S)
            {
                e.Handled = true;
                if (RequireEditPermission()) SaveChanges();
            }
            else if (e.KeyCode == Keys.F5)
            {
                e.Handled = true;
                // F5 reloads with no confirmation and needs no permission. Because _dtRules is
                // replaced, any edits that were not saved are discarded.
                LoadPage();
            }
        }

        /// <summary>Delete clears the account or cost-centre override of the focused row.</summary>
        private void gvRules_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Delete in one of the two override columns does anything. All other keys and
            // columns pass through.
            if (e.KeyCode != Keys.Delete || gvRules.FocusedColumn == null) return;
            // Setting DBNull through the grid raises CellValueChanged, so the row's previews and
            // flag refresh through the normal edit path.
            if (gvRules.FocusedColumn.FieldName == "DebitAccountId") gvRules.SetFocusedRowCellValue("DebitAccountId", DBNull.Value);
            else if (gvRules.FocusedColumn.FieldName == "DebitCostCenterId") gvRules.SetFocusedRowCellValue("DebitCostCenterId", DBNull.Value);
            else return;
            // The key is marked handled only when a cell was cleared.
            e.Handled = true;
        }

        private void gvRules_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Ignores changes while a load is in progress.
            if (_loading) return;
            DataRow row = gvRules.GetDataRow(e.RowHandle);
            if (row == null) return;

            // Only the lookup for the edited column is refreshed. Edits to NodeEnabled or Notes
            // skip both lookups.
            if (e.Column.FieldName == "DebitAccountId")
                RefreshRuleEnginePreview(row);
            else if (e.Column.FieldName == "DebitCostCenterId")
                RefreshValuationPreview(row);

            // Always runs, so a NodeEnabled toggle also recomputes IsChanged through
            // RefreshIsChanged.
            RefreshEffectivePreview(row);
        }

        // ---------------------------------------------------------------- data

        private void LoadPage()
        {
            // _loading is set before the DataSource is swapped.
            _loading = true;
            try
            {
                // Order: the derived columns are added before the table is bound so the grid can
                // see them, columns are configured after binding so they exist to be captioned and
                // hidden, and the filter runs last so the count matches the bound data.
                _dtRules = _service.GetRulesTable();
                BuildDerivedColumns();
                gcRules.DataSource = _dtRules;
                ConfigureGridColumns();
                ApplyFilter();
            }
            catch (Exception ex)
            {
                // On failure the grid is emptied and the count label carries the error text
                // instead of a count.
                gcRules.DataSource = null;
                lblCount.Text = MelroliaBrand.CannotReadPostingRules;
                MelroliaErrorHandling.ShowErrorAlert(ex, MelroliaBrand.CannotReadPostingRules, this,
                    MelroliaErrorCategory.Accounting, MelroliaBrand.DatabaseErrorAdvice);
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Raw table token -> Arabic label for the read-only Module column. Tokens outside the map show
        /// as <c>MelroliaBrand.GeneralLedger</c>.
        /// </summary>
        private static string ModuleLabel(object raw)
        {
            // A null or blank token gives an empty label. A non-empty token outside the map gives
            // MelroliaBrand.GeneralLedger.
            string token = Convert.ToString(raw)?.Trim() ?? "";
            // A null or all-space token trims to an empty string and gives an empty label.
            if (token.Length == 0) return string.Empty;
            // The lookup ignores case, so " QAT_SAVE_TEMP " trims and matches "qat_save_temp". A
            // token such as "foo" gives MelroliaBrand.GeneralLedger.
            return ModuleNames.TryGetValue(token, out string label) ? label : MelroliaBrand.GeneralLedger;
        }

        /// <summary>Adds the derived columns the grid features depend on. Nothing here is persisted.</summary>
        private void BuildDerivedColumns()
        {
            // No table means nothing to derive. This happens when the load failed before the table
            // was set.
            if (_dtRules == null) return;
            // Added only once per table. A freshly loaded table gets it each time.
            if (!_dtRules.Columns.Contains("IsChanged"))
                _dtRules.Columns.Add("IsChanged", typeof(bool));

            // The raw table token is kept unchanged; this adds the Arabic label the Module column shows.
            if (_dtRules.Columns.Contains("Block") && !_dtRules.Columns.Contains("ModuleName"))
            {
                // ModuleName is built only when the table has a Block column and lacks ModuleName.
                _dtRules.Columns.Add("ModuleName", typeof(string));
                foreach (DataRow r in _dtRules.Rows)
                    r["ModuleName"] = ModuleLabel(r["Block"]);
                // Commits the label writes, so filling the labels does not by itself leave rows
                // marked as modified. This runs only when ModuleName was just added.
                _dtRules.AcceptChanges();
            }

            // RuleEnabled counts as false when DBNull. NodeEnabled counts as true when DBNull, so
            // a missing node switch does not stop a rule from being flagged.
            foreach (DataRow r in _dtRules.Rows)
            {
                bool ruleEnabled = r["RuleEnabled"] != DBNull.Value
                                   && Convert.ToBoolean(r["RuleEnabled"]);
                bool isActive = r["NodeEnabled"] == DBNull.Value
                                || Convert.ToBoolean(r["NodeEnabled"]);
                // Flagged when the rule is enabled, its node is not disabled, it has no effective
                // account (a missing or DBNull EffectiveAccountId reads as 0) and
                // PostingRuleKeys.HasEngine accepts its EngineKey. Example: RuleEnabled true,
                // NodeEnabled DBNull, EffectiveAccountId DBNull and an accepted key give IsChanged
                // true.
                r["IsChanged"] = ruleEnabled & isActive
                                 && GetInt(r, "EffectiveAccountId") <= 0
                                 && PostingRuleKeys.HasEngine(r.Table.Columns.Contains("EngineKey") ? Convert.ToString(r["EngineKey"]) : null);
            }
        }

        /// <summary>Single flag predicate shared by markers, counts and the "overrides only" filter.</summary>
        private bool IsChanged(DataRow r)
        {
            // A missing column or a DBNull value counts as not flagged. The same predicate feeds
            // the count and the saved-rules total.
            return r != null && r.Table.Columns.Contains("IsChanged")
                && r["IsChanged"] != DBNull.Value
                && Convert.ToBoolean(r["IsChanged"]);
        }

        /// <summary>Recomputes <c>IsChanged</c> for one edited row.</summary>
        private void RefreshIsChanged(DataRow r)
        {
            // Same rule as in BuildDerivedColumns, but it checks for each column first: a missing
            // RuleEnabled column counts as false and a missing NodeEnabled column counts as true.
            if (r == null || r.Table == null || !r.Table.Columns.Contains("IsChanged")) return;
            bool ruleEnabled = r.Table.Columns.Contains("RuleEnabled")
                               && r["RuleEnabled"] != DBNull.Value && Convert.ToBoolean(r["RuleEnabled"]);
            bool isActive = !r.Table.Columns.Contains("NodeEnabled")
                            || r["NodeEnabled"] == DBNull.Value || Convert.ToBoolean(r["NodeEnabled"]);
            r["IsChanged"] = ruleEnabled & isActive
                             && GetInt(r, "EffectiveAccountId") <= 0
                             && PostingRuleKeys.HasEngine(r.Table.Columns.Contains("EngineKey") ? Convert.ToString(r["EngineKey"]) : null);
        }

        /// <summary>Shows the filtered row count next to the number of flagged rules.</summary>
        private void UpdateCount(int shown)
        {
            // The total counts flagged rows across the whole table, not just the rows the current
            // filter shows.
            int total = _dtRules == null ? 0
                : _dtRules.AsEnumerable().Count(IsChanged);
            // With 12 rows shown and 3 flagged overall, the label shows 12 and 3. With none
            // flagged, it shows only 12.
            lblCount.Text = total > 0
                ? string.Format("الصفوف المعروضة: {0} من أصل {1}", shown, total)
                : string.Format("الصفوف المعروضة: {0}", shown);
            // With no flagged rows the title goes back to the short brand name.
            Text = total > 0 ? string.Format("قواعد الترحيل — {0} تغيير على هذه الشركة", total) : MelroliaBrand.ShortName;
        }

        private void ConfigureGridColumns()
        {
            // One click on a cell opens its editor.
            gvRules.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.Click;
            gvRules.OptionsView.ShowGroupPanel = false;
            gvRules.OptionsView.ColumnAutoWidth = false;
            gvRules.OptionsNavigation.AutoFocusNewRow = false;
            gvRules.OptionsSelection.EnableAppearanceFocusedCell = true;
            gvRules.OptionsFind.AlwaysVisible = false;

            // Captions, widths, tooltips and hiding all go through helpers that skip any column
            // the table does not have.
            Caption("ModuleName", "الوحدة");
            Caption("RuleName", "الحركة");
            Caption("EngineKey", "المحرك");
            Caption("EntryKindName", "العملية");
            Caption("DefaultAccountCode", "رمز الحساب الافتراضي");
            Caption("DefaultAccountName", "الحساب الافتراضي");
            Caption("DebitAccountId", "حساب الحركة");
            Caption("EffectiveAccountCode", "رمز الحساب الفعلي");
            Caption("EffectiveAccountName", "الحساب الفعلي");
            Caption("DefaultCostCenterName", "مركز التكلفة الافتراضي");
            Caption("DebitCostCenterId", "مركز التكلفة");
            Caption("EffectiveCostCenterName", "مركز التكلفة الفعلي");
            Caption("RuleEnabled", "القاعدة مفعّلة");
            Caption("NodeEnabled", "مفعّل");
            Caption("Notes", "ملاحظات");

            Width("ModuleName", 110);
            Width("RuleName", 110);
            Width("EngineKey", 190);
            Width("EntryKindName", 260);
            Width("DefaultAccountCode", 100);
            Width("DefaultAccountName", 220);
            Width("DebitAccountId", 260);
            Width("EffectiveAccountCode", 100);
            Width("EffectiveAccountName", 220);
            Width("DefaultCostCenterName", 160);
            Width("DebitCostCenterId", 220);
            Width("EffectiveCostCenterName", 160);
            Width("RuleEnabled", 70);
            Width("NodeEnabled", 70);
            Width("Notes", 260);

            // Hidden columns stay in the table. Several of them, such as EffectiveAccountId and
            // DebitAccountName, are still written by the preview methods and read by the flag
            // logic.
            HideColumns(
                "FlowName", "DefaultAccountId", "RuleLabel", "DebitAccountNumber", "DebitAccountName",
                "EffectiveAccountId", "DefaultCostCenterId", "DebitCostCenterName",
                "EffectiveCostCenterId", "AccountRole", "Block", "IsChanged");

            // Gives ModuleName the visible position RuleName had. Math.Max turns a hidden
            // RuleName's -1 into 0.
            if (gvRules.Columns["ModuleName"] != null && gvRules.Columns["RuleName"] != null)
                gvRules.Columns["ModuleName"].VisibleIndex = Math.Max(0, gvRules.Columns["RuleName"].VisibleIndex);
            // The lookup editors are attached here rather than once, because this runs after every
            // LoadPage.
            if (gvRules.Columns["DebitAccountId"] != null)
                gvRules.Columns["DebitAccountId"].ColumnEdit = _repAccounts;
            if (gvRules.Columns["DebitCostCenterId"] != null)
                gvRules.Columns["DebitCostCenterId"].ColumnEdit = _repCostCenters;

            // Every column starts read-only; only the override columns below are editable.
            foreach (GridColumn c in gvRules.Columns)
            {
                // Resets every column, including any the service adds later, so that only the four
                // columns below can be edited.
                c.OptionsColumn.ReadOnly = true;
                c.OptionsColumn.AllowEdit = false;
            }

            // The four editable columns are the two overrides, the node switch and the notes.
            MakeEditable("DebitAccountId");
            MakeEditable("DebitCostCenterId");
            MakeEditable("NodeEnabled");
            MakeEditable("Notes");
            Tooltip("DebitAccountId", "اختر الحساب الحقيقي لهذا الحدث المحاسبي");
            Tooltip("DebitCostCenterId", "اختر مركز التكلفة داخل هذا الحدث المحاسبي");
            Tooltip("DefaultAccountName", "الحساب الافتراضي المستخدم عند عدم اختيار حساب");
        }

        private void MakeEditable(string field)
        {
            if (gvRules.Columns[field] == null) return;
            gvRules.Columns[field].OptionsColumn.ReadOnly = false;
            gvRules.Columns[field].OptionsColumn.AllowEdit = true;
        }

        /// <summary>
        /// Text search over the rule, engine and account columns, plus the "overrides only" toggle over
        /// the derived <c>IsChanged</c> column. The count is captured after the filter applies.
        /// </summary>
        private void ApplyFilter()
        {
            // Does nothing when no table is loaded, so the count label keeps its last text.
            if (_dtRules == null) return;

            // The typed text is trimmed and escaped before it is placed inside the quoted LIKE
            // patterns.
            string search = EscapeFilterText((txtSearch.Text ?? string.Empty).Trim());
            string filter = string.Empty;

            if (!string.IsNullOrWhiteSpace(search))
            {
                // The Module label clause is added only when ModuleName was derived for this
                // table.
                string moduleName = _dtRules.Columns.Contains("ModuleName")
                    ? " OR ModuleName LIKE '*" + search + "*'"
                    : string.Empty;
                // Each column is matched as "contains". For example, typing cash builds RuleName
                // LIKE '*cash*' OR EngineKey LIKE '*cash*' and so on through the effective
                // cost-centre name.
                filter = "RuleName LIKE '*" + search
                         + "*' OR EngineKey LIKE '*" + search
                         + "*' OR EntryKindName LIKE '*" + search + "*'"
                         + moduleName
                         + " OR EffectiveAccountName LIKE '*" + search
                         + "*' OR EffectiveAccountCode LIKE '*" + search
                         + "*' OR EffectiveCostCenterName LIKE '*" + search + "*'";
            }

            if (chkOverridesOnly.Checked)
            {
                // The toggle adds a clause on the derived flag column.
                string changed = "IsChanged = true";
                // The text clause is wrapped in brackets so that its ORs bind before the AND with
                // the flag clause.
                filter = string.IsNullOrWhiteSpace(filter) ? changed : "(" + filter + ") AND (" + changed + ")";
            }

            // A bound DataTable is shown through its DefaultView, so setting RowFilter here
            // filters the grid.
            DataView view = _dtRules.DefaultView;
            view.RowFilter = filter;
            // view.Count is read after the filter is applied, so it is the number of rows actually
            // shown.
            UpdateCount(view.Count);
        }

        /// <summary>Brackets, wildcards and quotes escaped so a typed value is a literal inside a LIKE pattern.</summary>
        internal static string EscapeFilterText(string s)
        {
            // Null or empty input gives an empty string, which the caller treats as no search.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new System.Text.StringBuilder(s.Length + 8);
            // Bracketing makes brackets, * and % literal inside a LIKE pattern, and a single quote
            // is doubled to stay inside the quoted string. For example, 50%'s becomes 50[%]''s.
            foreach (char c in s)
            {
                switch (c)
                {
                    case '[': sb.Append("[[]"); break;
                    case ']': sb.Append("[]]"); break;
                    case '*': sb.Append("[*]"); break;
                    case '%': sb.Append("[%]"); break;
                    case '\'': sb.Append("''"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------- actions

        private void btnReload_Click(object sender, EventArgs e)
        {
            // Reloads the rules only. The account and cost-centre lookups are left unchanged.
            LoadPage();
        }

        private void btnSeedDefaults_Click(object sender, EventArgs e)
        {
            // The permission check comes before the confirmation, so a user without rights never
            // sees the question.
            if (!RequireEditPermission()) return;
            if (MessageBox.Show(MelroliaBrand.AccountingProfileSaved,
                                MelroliaBrand.Confirm, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                // Resets every override on the service side, then reloads so the grid shows the
                // reset data. Edits in the grid that were not saved are discarded.
                _service.ResetAllOverridesToDefaults();
                LoadPage();
                MessageBox.Show(MelroliaBrand.AccountingProfileSaved,
                                MelroliaBrand.Done, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.ShowErrorAlert(ex, MelroliaBrand.AccountingProfileSaved, this,
                    MelroliaErrorCategory.Accounting, MelroliaBrand.DatabaseErrorAdvice);
            }
        }

        private void btnClearSelected_Click(object sender, EventArgs e)
        {
            if (!RequireEditPermission()) return;
            // Acts on the focused row only. With no focused row, nothing happens.
            DataRow row = gvRules.GetFocusedDataRow();
            if (row == null) return;

            // These writes go straight to the DataRow, so the three refresh calls below bring the
            // derived columns and the flag up to date.
            row["DebitAccountId"] = DBNull.Value;
            row["DebitCostCenterId"] = DBNull.Value;
            RefreshRuleEnginePreview(row);
            RefreshValuationPreview(row);
            RefreshEffectivePreview(row);
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            if (RequireEditPermission()) SaveChanges();
        }

        private void SaveChanges()
        {
            try
            {
                // Closing the editor and updating the current row push any value still being
                // edited into the DataRow. Without this, the cell being typed into would not be
                // saved.
                gvRules.CloseEditor();
                gvRules.UpdateCurrentRow();
                // The whole table is handed to the service, including the derived columns.
                _service.SaveRules(_dtRules);

                // The rules are reloaded before counting, so the message reports flags as stored,
                // not as edited.
                LoadPage();
                int flagged = _dtRules == null ? 0
                    : _dtRules.AsEnumerable().Count(IsChanged);
                // Any flagged rows after the save produce a formatted warning with their count.
                // Otherwise an information message is shown.
                MessageBox.Show(flagged > 0
                        ? string.Format(MelroliaBrand.PostingRulesSaved, flagged)
                        : MelroliaBrand.AccountingSaveDetailErrorName,
                    MelroliaBrand.SaveButton, MessageBoxButtons.OK,
                    flagged > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.ShowErrorAlert(ex, MelroliaBrand.PostingRulesSaved, this,
                    MelroliaErrorCategory.Accounting, MelroliaBrand.DatabaseErrorAdvice);
            }
        }

        // --------------------------------------------------------- cell labels

        /// <summary>Looks the selected account up in <c>_dtAccounts</c> and fills its code and name columns.</summary>
        private void RefreshRuleEnginePreview(DataRow r)
        {
            // No account lookup means the cached details are left untouched.
            if (r == null || _dtAccounts == null) return;
            int accountId = GetInt(r, "DebitAccountId");

            // A cleared or non-positive override blanks the cached code and name.
            if (accountId <= 0)
            {
                r["DebitAccountNumber"] = string.Empty;
                r["DebitAccountName"] = string.Empty;
                return;
            }

            // An Id that is not in the lookup also blanks the code and name rather than keeping
            // the old ones.
            DataRow hit = _dtAccounts.AsEnumerable().FirstOrDefault(x => GetInt(x, "Id") == accountId);
            r["DebitAccountNumber"] = hit == null ? "" : (Convert.ToString(hit["Code"]) ?? string.Empty);
            r["DebitAccountName"]   = hit == null ? "" : (Convert.ToString(hit["Name"]) ?? string.Empty);
        }

        /// <summary>Looks the selected cost centre up in <c>_dtCostCenters</c> and fills its name column.</summary>
        private void RefreshValuationPreview(DataRow r)
        {
            if (r == null || _dtCostCenters == null) return;
            int ccId = GetInt(r, "DebitCostCenterId");

            // The name is blanked first, so a cleared or unknown cost centre leaves it empty.
            r["DebitCostCenterName"] = "";
            if (ccId <= 0) return;

            DataRow hit = _dtCostCenters.AsEnumerable().FirstOrDefault(x => GetInt(x, "Id") == ccId);
            r["DebitCostCenterName"] = hit == null ? "" : (Convert.ToString(hit["Name"]) ?? string.Empty);
        }

        /// <summary>Resolves the effective account and cost centre: the override when set, else the default.</summary>
        private void RefreshEffectivePreview(DataRow r)
        {
            // Must run after the two lookup refreshes, because the override branch copies
            // DebitAccountNumber, DebitAccountName and DebitCostCenterName as they stand.
            if (r == null) return;
            // An override counts only when it is above zero. For example, DebitAccountId 57 makes
            // the effective columns take 57 and its cached code and name, while DBNull makes them
            // take the Default values.
            bool accountSet = GetInt(r, "DebitAccountId") > 0;
            r["EffectiveAccountId"] = accountSet
                ? r["DebitAccountId"]
                : r["DefaultAccountId"];
            r["EffectiveAccountCode"] = accountSet
                ? r["DebitAccountNumber"]
                : r["DefaultAccountCode"];
            r["EffectiveAccountName"] = accountSet
                ? r["DebitAccountName"]
                : r["DefaultAccountName"];

            // The cost centre is resolved the same way as the account, independently of it.
            bool costCentreSet = GetInt(r, "DebitCostCenterId") > 0;
            r["EffectiveCostCenterId"] = costCentreSet
                ? r["DebitCostCenterId"]
                : r["DefaultCostCenterId"];
            r["EffectiveCostCenterName"] = costCentreSet
                ? r["DebitCostCenterName"]
                : r["DefaultCostCenterName"];

            // The flag depends on EffectiveAccountId, so it is recomputed only after that value is
            // set.
            RefreshIsChanged(r);
        }

        // ------------------------------------------------------ preview painting

        /// <summary>Flagged rules get a highlighted background so they are obvious.</summary>
        private void gvRules_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            // Rows with no DataRow behind them get no styling.
            DataRow r = gvRules.GetDataRow(e.RowHandle);
            if (r == null) return;

            // Flagged rows get a light red background and dark red bold text in every cell.
            if (IsChanged(r))
            {
                e.Appearance.BackColor = Color.FromArgb(255, 241, 241);
                e.Appearance.ForeColor = Color.FromArgb(160, 30, 30);
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
            }

            // Rows whose Block is exactly this token, ignoring case, are bolded, and three of
            // their text columns are turned orange. This can override the flagged text colour.
            if (string.Equals(Convert.ToString(r["Block"]) ?? string.Empty, "... saller_inv_header",
                              StringComparison.OrdinalIgnoreCase))
            {
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
                if (e.Column.FieldName == "Block" || e.Column.FieldName == "RuleName"
                                                   || e.Column.FieldName == "EntryKindName")
                    e.Appearance.ForeColor = Color.FromArgb(180, 100, 20);
            }
        }

        /// <summary>Tints the override cells of item-engine rules.</summary>
        private void gvRules_CustomDrawCell(object sender, RowCellCustomDrawEventArgs e)
        {
            // Negative row handles are not data rows, and only the two override columns are
            // tinted.
            if (e.Column == null || e.RowHandle < 0) return;
            if (e.Column.FieldName != "DebitAccountId" && e.Column.FieldName != "DebitCostCenterId") return;
            DataRow r = gvRules.GetDataRow(e.RowHandle);
            if (r == null) return;
            // Only rules whose EngineKey starts with "ITEM.", ignoring case, get the tint. A
            // DBNull key becomes an empty string and is skipped.
            if (!(Convert.ToString(r["EngineKey"]) ?? string.Empty).StartsWith("ITEM.", StringComparison.OrdinalIgnoreCase))
                return;
            e.Appearance.BackColor = Color.FromArgb(255, 248, 235);
        }

        // --------------------------------------------------------------- helpers

        private static int GetInt(DataRow r, string column)
        {
            // A missing row, missing column or DBNull reads as 0, which every caller treats as
            // "not set".
            if (r == null || r.Table == null || !r.Table.Columns.Contains(column) || r[column] == DBNull.Value)
                return 0;
            // A value that is not numeric still throws here through Convert.ToInt32.
            return Convert.ToInt32(r[column]);
        }

        /// <summary>
        /// This helper and the three after it skip any field name the grid has no column for, so
        /// the lists in ConfigureGridColumns may name columns the service does not return.
        /// </summary>
        private void Caption(string field, string caption)
        {
            if (gvRules.Columns[field] != null) gvRules.Columns[field].Caption = caption;
        }

        private void Width(string field, int width)
        {
            if (gvRules.Columns[field] != null) gvRules.Columns[field].Width = width;
        }

        private void HideColumns(params string[] names)
        {
            foreach (string name in names)
                if (gvRules.Columns[name] != null) gvRules.Columns[name].Visible = false;
        }

        private void Tooltip(string field, string text)
        {
            if (gvRules.Columns[field] != null) gvRules.Columns[field].ToolTip = text;
        }

        /// <summary>
        /// Every keystroke in the search box, and every change of the toggle, rebuilds the whole
        /// filter and the count.
        /// </summary>
        private void txtSearch_EditValueChanged(object sender, EventArgs e) { ApplyFilter(); }
        private void chkOverridesOnly_CheckedChanged(object sender, EventArgs e) { ApplyFilter(); }

        protected override void Dispose(bool disposing)
        {
            // Releases the designer container along with the base form's resources.
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Designer layout only: a right-to-left layout control holds the four buttons, the search
        /// box, the toggle, the grid and the count label. No event handlers are attached here;
        /// WireFormEvents attaches them.
        /// </summary>
        private void InitializeComponent() {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.btnReload = new DevExpress.XtraEditors.SimpleButton();
            this.btnSeedDefaults = new DevExpress.XtraEditors.SimpleButton();
            this.btnClearSelected = new DevExpress.XtraEditors.SimpleButton();
            this.btnSave = new DevExpress.XtraEditors.SimpleButton();
            this.gcRules = new DevExpress.XtraGrid.GridControl();
            this.gvRules = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.txtSearch = new DevExpress.XtraEditors.TextEdit();
            this.chkOverridesOnly = new DevExpress.XtraEditors.CheckEdit();
            this.lblCount = new DevExpress.XtraEditors.LabelControl();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.lytGrid = new DevExpress.XtraLayout.LayoutControlItem();
            this.lytCount = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.lytSearch = new DevExpress.XtraLayout.LayoutControlItem();
            this.lytOverrides = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcRules)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvRules)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtSearch.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkOverridesOnly.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lytGrid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lytCount)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lytSearch)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lytOverrides)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.btnReload);
            this.layoutControl1.Controls.Add(this.btnSeedDefaults);
            this.layoutControl1.Controls.Add(this.btnClearSelected);
            this.layoutControl1.Controls.Add(this.btnSave);
            this.layoutControl1.Controls.Add(this.gcRules);
            this.layoutControl1.Controls.Add(this.txtSearch);
            this.layoutControl1.Controls.Add(this.chkOverridesOnly);
            this.layoutControl1.Controls.Add(this.lblCount);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1538, 718);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // btnReload
            // 
            this.btnReload.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnReload.Appearance.Font = new System.Drawing.Font(MelroliaBrand.ButtonFontName, 9F);
            this.btnReload.Appearance.Options.UseFont = true;
            this.btnReload.Location = new System.Drawing.Point(634, 16);
            this.btnReload.Name = "btnReload";
            this.btnReload.Size = new System.Drawing.Size(243, 38);
            this.btnReload.StyleController = this.layoutControl1;
            this.btnReload.TabIndex = 1;
            this.btnReload.Text = MelroliaBrand.ButtonRefreshData;
            // 
            // btnSeedDefaults
            // 
            this.btnSeedDefaults.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSeedDefaults.Appearance.Font = new System.Drawing.Font(MelroliaBrand.ButtonFontName, 9F);
            this.btnSeedDefaults.Appearance.Options.UseFont = true;
            this.btnSeedDefaults.Location = new System.Drawing.Point(411, 16);
            this.btnSeedDefaults.Name = "btnSeedDefaults";
            this.btnSeedDefaults.Size = new System.Drawing.Size(217, 38);
            this.btnSeedDefaults.StyleController = this.layoutControl1;
            this.btnSeedDefaults.TabIndex = 2;
            this.btnSeedDefaults.Text = MelroliaBrand.GridRestoreDefaultColumns;
            // 
            // btnClearSelected
            // 
            this.btnClearSelected.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClearSelected.Appearance.Font = new System.Drawing.Font(MelroliaBrand.ButtonFontName, 9F);
            this.btnClearSelected.Appearance.Options.UseFont = true;
            this.btnClearSelected.Location = new System.Drawing.Point(193, 16);
            this.btnClearSelected.Name = "btnClearSelected";
            this.btnClearSelected.Size = new System.Drawing.Size(212, 38);
            this.btnClearSelected.StyleController = this.layoutControl1;
            this.btnClearSelected.TabIndex = 3;
            this.btnClearSelected.Text = MelroliaBrand.GridClearColumnFilters;
            // 
            // btnSave
            // 
            this.btnSave.Appearance.Font = new System.Drawing.Font(MelroliaBrand.ButtonFontName, 9F);
            this.btnSave.Appearance.Options.UseFont = true;
            this.btnSave.Location = new System.Drawing.Point(16, 16);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(171, 38);
            this.btnSave.StyleController = this.layoutControl1;
            this.btnSave.TabIndex = 0;
            this.btnSave.Text = MelroliaBrand.SaveButton;
            // 
            // gcRules
            // 
            this.gcRules.Location = new System.Drawing.Point(16, 60);
            this.gcRules.MainView = this.gvRules;
            this.gcRules.Name = "gcRules";
            this.gcRules.Size = new System.Drawing.Size(1506, 612);
            this.gcRules.TabIndex = 4;
            this.gcRules.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gvRules});
            // 
            // gvRules
            // 
            this.gvRules.Appearance.HeaderPanel.Font = new System.Drawing.Font(MelroliaBrand.ButtonFontName, 9F);
            this.gvRules.Appearance.HeaderPanel.Options.UseFont = true;
            this.gvRules.Appearance.Row.Font = new System.Drawing.Font(MelroliaBrand.ButtonFontName, 9F);
            this.gvRules.Appearance.Row.Options.UseFont = true;
            this.gvRules.DetailHeight = 306;
            this.gvRules.GridControl = this.gcRules;
            this.gvRules.Name = "gvRules";
            this.gvRules.OptionsEditForm.PopupEditFormWidth = 700;
            this.gvRules.OptionsView.ShowGroupPanel = false;
            // 
            // txtSearch
            // 
            this.txtSearch.Location = new System.Drawing.Point(1050, 16);
            this.txtSearch.Name = "txtSearch";
            this.txtSearch.Properties.Appearance.Font = new System.Drawing.Font(MelroliaBrand.ButtonFontName, 9F);
            this.txtSearch.Properties.Appearance.Options.UseFont = true;
            this.txtSearch.Properties.NullValuePrompt = MelroliaBrand.FormSettingsSearchPlaceholder;
            this.txtSearch.Size = new System.Drawing.Size(435, 38);
            this.txtSearch.StyleController = this.layoutControl1;
            this.txtSearch.TabIndex = 1;
            // 
            // chkOverridesOnly
            // 
            this.chkOverridesOnly.Location = new System.Drawing.Point(883, 16);
            this.chkOverridesOnly.Name = "chkOverridesOnly";
            this.chkOverridesOnly.Properties.Appearance.Font = new System.Drawing.Font(MelroliaBrand.ButtonFontName, 9F);
            this.chkOverridesOnly.Properties.Appearance.Options.UseFont = true;
            this.chkOverridesOnly.Properties.Caption = MelroliaBrand.LabelModified;
            this.chkOverridesOnly.Size = new System.Drawing.Size(161, 27);
            this.chkOverridesOnly.StyleController = this.layoutControl1;
            this.chkOverridesOnly.TabIndex = 2;
            // 
            // lblCount
            // 
            this.lblCount.Appearance.Font = new System.Drawing.Font(MelroliaBrand.ButtonFontName, 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblCount.Appearance.Options.UseFont = true;
            this.lblCount.Location = new System.Drawing.Point(1450, 678);
            this.lblCount.Name = "lblCount";
            this.lblCount.Size = new System.Drawing.Size(72, 24);
            this.lblCount.StyleController = this.layoutControl1;
            this.lblCount.TabIndex = 5;
            this.lblCount.Text = "0";
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.lytGrid,
            this.lytCount,
            this.layoutControlItem1,
            this.layoutControlItem2,
            this.layoutControlItem3,
            this.layoutControlItem4,
            this.lytSearch,
            this.lytOverrides});
            this.Root.Name = "Root";
            this.Root.Size = new System.Drawing.Size(1538, 718);
            this.Root.TextVisible = false;
            // 
            // lytGrid
            // 
            this.lytGrid.Control = this.gcRules;
            this.lytGrid.Location = new System.Drawing.Point(0, 44);
            this.lytGrid.Name = "lytGrid";
            this.lytGrid.Size = new System.Drawing.Size(1512, 618);
            this.lytGrid.TextSize = new System.Drawing.Size(0, 0);
            this.lytGrid.TextVisible = false;
            // 
            // lytCount
            // 
            this.lytCount.Control = this.lblCount;
            this.lytCount.Location = new System.Drawing.Point(0, 662);
            this.lytCount.Name = "lytCount";
            this.lytCount.Size = new System.Drawing.Size(1512, 30);
            this.lytCount.TextSize = new System.Drawing.Size(0, 0);
            this.lytCount.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.btnSave;
            this.layoutControlItem1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem1.MinSize = new System.Drawing.Size(37, 36);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Size = new System.Drawing.Size(177, 44);
            this.layoutControlItem1.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.btnClearSelected;
            this.layoutControlItem2.Location = new System.Drawing.Point(177, 0);
            this.layoutControlItem2.MinSize = new System.Drawing.Size(107, 36);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Size = new System.Drawing.Size(218, 44);
            this.layoutControlItem2.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem2.TextVisible = false;
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.Control = this.btnSeedDefaults;
            this.layoutControlItem3.Location = new System.Drawing.Point(395, 0);
            this.layoutControlItem3.MinSize = new System.Drawing.Size(100, 36);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Size = new System.Drawing.Size(223, 44);
            this.layoutControlItem3.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem3.TextVisible = false;
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.Control = this.btnReload;
            this.layoutControlItem4.Location = new System.Drawing.Point(618, 0);
            this.layoutControlItem4.MinSize = new System.Drawing.Size(76, 36);
            this.layoutControlItem4.Name = "layoutControlItem4";
            this.layoutControlItem4.Size = new System.Drawing.Size(249, 44);
            this.layoutControlItem4.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem4.TextVisible = false;
            // 
            // lytSearch
            // 
            this.lytSearch.AppearanceItemCaption.Font = new System.Drawing.Font(MelroliaBrand.ButtonFontName, 9F);
            this.lytSearch.AppearanceItemCaption.Options.UseFont = true;
            this.lytSearch.Control = this.txtSearch;
            this.lytSearch.Location = new System.Drawing.Point(1034, 0);
            this.lytSearch.Name = "lytSearch";
            this.lytSearch.Size = new System.Drawing.Size(478, 44);
            this.lytSearch.Text = MelroliaBrand.DisplayViewSearch;
            this.lytSearch.TextLocation = DevExpress.Utils.Locations.Top;
            // 
            // lytOverrides
            // 
            this.lytOverrides.AppearanceItemCaption.Font = new System.Drawing.Font(MelroliaBrand.ButtonFontName, 9F);
            this.lytOverrides.AppearanceItemCaption.Options.UseFont = true;
            this.lytOverrides.Control = this.chkOverridesOnly;
            this.lytOverrides.Location = new System.Drawing.Point(867, 0);
            this.lytOverrides.MinSize = new System.Drawing.Size(121, 28);
            this.lytOverrides.Name = "lytOverrides";
            this.lytOverrides.Size = new System.Drawing.Size(167, 44);
            this.lytOverrides.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.lytOverrides.TextSize = new System.Drawing.Size(0, 0);
            this.lytOverrides.TextVisible = false;
            // 
            // FrmPostingAccountRules
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1538, 718);
            this.Controls.Add(this.layoutControl1);
            this.Name = "FrmPostingAccountRules";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.Text = MelroliaBrand.ShortName;
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcRules)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvRules)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtSearch.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkOverridesOnly.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lytGrid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lytCount)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lytSearch)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lytOverrides)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraGrid.GridControl gcRules;
        private DevExpress.XtraGrid.Views.Grid.GridView gvRules;
        private DevExpress.XtraEditors.SimpleButton btnClearSelected;
        private DevExpress.XtraEditors.SimpleButton btnSeedDefaults;
        private DevExpress.XtraEditors.SimpleButton btnReload;
        private DevExpress.XtraEditors.SimpleButton btnSave;
        private DevExpress.XtraEditors.TextEdit txtSearch;
        private DevExpress.XtraEditors.CheckEdit chkOverridesOnly;
        private DevExpress.XtraEditors.LabelControl lblCount;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlItem lytSearch;
        private DevExpress.XtraLayout.LayoutControlItem lytOverrides;
        private DevExpress.XtraLayout.LayoutControlItem lytGrid;
        private DevExpress.XtraLayout.LayoutControlItem lytCount;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;

        /// <summary>
        /// Field initializers run before the constructor body, so the service already exists when
        /// InitializePage calls EnsureSchema.
        /// </summary>
        private readonly PostingAccountSettingsService _service = new PostingAccountSettingsService();
    }
}
