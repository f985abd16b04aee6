/*
 * Lets the user enter opening debit and credit amounts for detail accounts of a fiscal year, then
 * either save them as a draft or post them as the target year's opening entry through
 * OpeningBalanceJournalService. LoadBalances fills the shared DataTable _dt, which
 * BuildAccountHierarchy, the grid filter, the cell handlers, the totals bar, paste and commit all
 * read and write. RefreshOpeningEntryStatus finds any existing opening entry and sets archive
 * mode, and every save, post, clear and paste action checks that mode first. Controls are built in
 * the constructor, the first load is deferred until after the Load event, and each successful
 * commit or clear reloads the data and the status.
 */
using App;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Accounts
{
    /// <summary>
    /// إدخال الأرصدة الافتتاحية اليدوية للحسابات التفصيلية (مدين/دائن لكل حساب)،
    /// مع حفظها كمسودة أو اعتمادها وترحيلها كقيد افتتاحي لسنة الاستهداف.
    /// </summary>
    public class FrmManualOpeningBalances : XtraForm
    {
        /// <summary>
        /// Holds the rows of the current load, one per account of the selected year and center,
        /// with the columns added by LoadBalances and BuildAccountHierarchy. The grid only ever
        /// shows a filtered DataView over it, while totals, validation and commit walk all of its
        /// rows. It is null until the first load and is replaced, not cleared, on each reload.
        /// </summary>
        private DataTable _dt;
        private int _currentCenterId;
        private PanelControl _pnlTotals;
        private LabelControl _lblTotalDebit, _lblTotalCredit, _lblDifference, _lblUnclassified, _lblOpeningStatus;
        private SimpleButton _btnGenerateOpening;
        /// <summary>
        /// Opening entry found for the target year by RefreshOpeningEntryStatus, or null. When set,
        /// it turns posting into an update, makes a draft save pass the capital totals, and blocks
        /// clearing the year. It is reset to null whenever the status cannot be determined.
        /// </summary>
        private OpeningBalanceJournalService.ExistingOpeningEntryInfo _existingOpeningEntry;

        /// <summary>
        /// Captions swapped by RefreshOpeningEntryStatus: the create text when the target year has
        /// no opening entry, the update text when one exists.
        /// </summary>
        private const string OpeningButtonCreateText = "اعتماد وترحيل القيد الافتتاحي";
        private const string OpeningButtonUpdateText = "اعتماد وتحديث القيد الافتتاحي";

        private const string ThisFormKey = "FrmManualOpeningBalances";

        private PermissionRecord _pr;
        /// <summary>
        /// Re-entry guard for View_CellValueChanged. It is set only while that handler writes
        /// netted amounts back into the row, so change events raised by those writes are ignored.
        /// </summary>
        private bool _isNettingOpeningCells;
        /// <summary>
        /// True when the form is read-only. SetArchiveMode sets it, and the editor, save, post,
        /// clear and paste paths check it. It starts false, so the form is editable until the first
        /// status refresh runs.
        /// </summary>
        private bool _archiveMode;
        /// <summary>
        /// Set by BuildChartFamilyFilterSuffix when a chart-family clause was added to the load
        /// SQL. BuildAccountHierarchy then treats rows whose parent was filtered out as roots.
        /// </summary>
        private bool _familyFilterApplied;

        /// <summary>
        /// Sentinel returned by GetSelectedChartTypeToken for the unclassified choice. It makes
        /// ApplyGridFilter use the fixed unclassified row filter instead of a type equality test.
        /// </summary>
        private const string UnclassifiedFilterToken = "__UNCLASSIFIED__";

        /// <summary>
        /// Amounts below this count as zero when deciding whether a row carries a value. For
        /// example, 0.0000005 is ignored, while 0.00001 on a main account row fails validation.
        /// </summary>
        private const decimal AmountTolerance = 0.000001m;
        /// <summary>
        /// Largest debit-minus-credit gap still accepted as balanced. A rounded difference of
        /// 0.0004 passes; 0.001 fails ValidateTotals and turns the difference label red.
        /// </summary>
        private const decimal BalanceTolerance = 0.0005m;

        private IContainer components;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private LookUpEdit LkpYear;
        private DateEdit DtAsOf;
        private SimpleButton BtnLoad;
        private SimpleButton BtnSave;
        private SimpleButton BtnClearYear;
        private SimpleButton BtnPaste;
        private GridControl Gc;
        private GridView Gv;
        private RepositoryItemSpinEdit repBalance;
        private DevExpress.XtraLayout.LayoutControlItem itemYear;
        private DevExpress.XtraLayout.LayoutControlItem itemLoad;
        private DevExpress.XtraLayout.LayoutControlItem itemGrid;
        private DevExpress.XtraLayout.LayoutControlItem itemAsOf;
        private DevExpress.XtraLayout.LayoutControlItem itemClear;
        private DevExpress.XtraLayout.LayoutControlItem itemSave;
        private DevExpress.XtraLayout.LayoutControlItem itemPaste;
        private CheckEdit ChkHideIsMain;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private ComboBoxEdit CmbAcc;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;

        /// <summary>
        /// The permission record is fetched once by form Name and then cached. Name is assigned
        /// inside InitializeComponent, so this must not be read before that. A null record denies
        /// both save and delete.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(Name));
        /// <summary>
        /// Saving covers draft save, posting and paste; either the add right or the edit right is
        /// enough.
        /// </summary>
        private bool CanSaveBalances => PR != null && (PR.CanAdd || PR.CanEdit);
        private bool CanDeleteBalances => PR != null && PR.CanDelete;

        private readonly ClsMain xClsMain = ClsMain.Instance;
        private readonly FiscalYear _fy = new FiscalYear();
        private readonly DatabaseAccess xClsDb = new DatabaseAccess();
        private readonly OpeningBalanceJournalService _openingService = new OpeningBalanceJournalService();
        private string _currentCenterName = Config.CenterNone;

        public FrmManualOpeningBalances()
        {
            // Order matters here. InitializeComponent must run first. LoadFiscalYears selects a
            // year, which can raise LkpYear_EditValueChanged; that handler's status refresh exits
            // early because BuildTotalsUi has not yet created the status label. Loading the data
            // waits for the Load event.
            InitializeComponent();
            Load += FrmManualOpeningBalances_Load;
            CmbAcc.EditValueChanged += CmbAcc_EditValueChanged;

            // Changing the value raises ChkHideIsMain_CheckedChanged. With _dt still null,
            // ApplyGridFilter only clears the grid data source.
            ChkHideIsMain.Checked = true;

            LoadContextFromSettings();
            LoadFiscalYears();
            ConfigureGrid();
            BuildTotalsUi();
            // Runs last so that the post button created by BuildTotalsUi is also covered by the
            // permission check.
            ApplyPermissions();
        }

        /// <summary>
        /// يطبّق صلاحيات الشاشة: الحفظ والاعتماد يتطلبان صلاحية الإضافة أو التعديل، والمسح يتطلب صلاحية الحذف.
        /// </summary>
        private void ApplyPermissions()
        {
            // Each control is null-checked because this also runs from SetArchiveMode(false).
            // Without the save right the grid is made read-only; with it, the grid's editable flag
            // is left as SetArchiveMode set it. Paste is not handled here, because BtnPaste_Click
            // checks the save right itself.
            bool canSave = CanSaveBalances;

            if (BtnSave != null)
                BtnSave.Enabled = canSave;
            if (_btnGenerateOpening != null)
                _btnGenerateOpening.Enabled = canSave;
            if (BtnClearYear != null)
                BtnClearYear.Enabled = CanDeleteBalances;

            if (!canSave && Gv != null)
            {
                Gv.OptionsBehavior.Editable = false;
                Gv.OptionsBehavior.ReadOnly = true;
            }
        }

        #region UI Elements
        /// <summary>
        /// Builds the bottom bar: total debit, total credit, difference, unclassified count, the
        /// post button and the posting status. The labels start with captions or empty text and get
        /// their real content from UpdateTotals and RefreshOpeningEntryStatus, both of which return
        /// early while these fields are null.
        /// </summary>
        private void BuildTotalsUi()
        {
            _pnlTotals = new PanelControl { Dock = DockStyle.Bottom, Height = 74, Padding = new Padding(6) };
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.Yes,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = System.Drawing.Color.Transparent
            };

            _lblTotalDebit = CreateTotalLabel(Config.TotalDebitCaption, System.Drawing.Color.FromArgb(27, 94, 32));
            _lblTotalCredit = CreateTotalLabel(Config.TotalCreditCaption, System.Drawing.Color.FromArgb(230, 81, 0));
            _lblDifference = CreateTotalLabel(Config.DifferenceCaption, System.Drawing.Color.Black);
            _lblUnclassified = CreateTotalLabel(UiStrings.EmptyValueText(), System.Drawing.Color.FromArgb(173, 20, 87));
            _lblOpeningStatus = CreateTotalLabel(UiStrings.EmptyValueText(), System.Drawing.Color.FromArgb(21, 101, 192));

            _btnGenerateOpening = new SimpleButton
            {
                Text = OpeningButtonCreateText,
                Width = 280,
                Height = 34,
                Margin = new Padding(14, 6, 14, 4)
            };
            _btnGenerateOpening.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f, System.Drawing.FontStyle.Bold);
            _btnGenerateOpening.Click += BtnGenerateOpening_Click;

            flow.Controls.Add(_lblTotalDebit);
            flow.Controls.Add(_lblTotalCredit);
            flow.Controls.Add(_lblDifference);
            flow.Controls.Add(_lblUnclassified);
            flow.Controls.Add(_btnGenerateOpening);
            flow.Controls.Add(_lblOpeningStatus);

            _pnlTotals.Controls.Add(flow);
            Controls.Add(_pnlTotals);
            // The panel is docked to the bottom and the layout control fills the form. Bringing
            // the fill control to the front makes docking place the panel first, so the grid area
            // ends above the bar instead of running under it.
            layoutControl1.BringToFront();
        }

        /// <summary>
        /// Shared label factory: bold 10pt text in the default UI font family, the given color and
        /// fixed margins. It is static and touches no instance state.
        /// </summary>
        internal static LabelControl CreateTotalLabel(string text, System.Drawing.Color color)
        {
            LabelControl label = new LabelControl { Text = text };
            label.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            label.Appearance.ForeColor = color;
            label.AutoSizeMode = LabelAutoSizeMode.Default;
            label.Margin = new Padding(14, 12, 14, 4);
            return label;
        }

        /// <summary>
        /// Three toast levels, all routed through ClsMain: information, validation and error.
        /// </summary>
        private void ShowToast(string message) => xClsMain.ShowAlert(message);

        private void ShowValidationToast(string message) => xClsMain.ShowValidationAlert(message);

        private void ShowErrorToast(string message) => xClsMain.ShowErrorAlert(message);

        /// <summary>
        /// تأكيد العمليات الحساسة (حفظ/حذف/اعتماد) بخياري نعم/لا.
        /// </summary>
        private DialogResult ConfirmSensitive(string message, string title = "تأكيد")
            => MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        #endregion

        #region Data Load
        private void FrmManualOpeningBalances_Load(object sender, EventArgs e)
        {
            // Columns are built here rather than in the constructor, and the type filter is filled
            // after them. The title includes the center name only when a positive center id is
            // set.
            SetupGridColumns();
            SetupAccountTypeFilter();
            Text = _currentCenterId > 0 ? Config.FormTitleWithCenterPrefix + _currentCenterName : Config.FormTitle;

            // تأجيل تحميل البيانات إلى الرسالة التالية بحيث يظهر النموذج أولاً.
            BeginInvoke(new Action(LoadAll));
        }

        /// <summary>
        /// Reads the cost center from settings. For a positive id, it looks up the center's name
        /// with a parameterised query. Any failure is logged, the name falls back to
        /// Config.CenterNone and an error toast is shown. The id itself is kept, so later loads
        /// still filter by that center.
        /// </summary>
        private void LoadContextFromSettings()
        {
            _currentCenterId = AppSettings2.Default.CurrentCostCenterID;
            _currentCenterName = Config.CenterNone;
            try
            {
                if (_currentCenterId > 0)
                {
                    DataTable dtCenter = new DataTable();
                    xClsDb.GetData(Config.SqlGetCenterName, new MySqlParameter[]
                    {
                        new MySqlParameter("@p_Id", MySqlDbType.Int32) { Value = _currentCenterId }
                    }, dtCenter);

                    if (dtCenter.Rows.Count > 0)
                    {
                        _currentCenterName = Convert.ToString(dtCenter.Rows[0][Config.ColAdminDesc1]) ?? Config.CenterNone;
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, Config.EventManualOpeningBalancesContextLoadFailed,
                    Name, null, Config.MsgCostCenterContextLoadFailed, null, Config.TableTblAdmin, _currentCenterId.ToString(),
                    MelroliaErrorSeverity.Error);
                _currentCenterName = Config.CenterNone;
                ShowErrorToast(Config.MsgCostCenterContextUnavailable);
            }
        }

        /// <summary>
        /// Rebuilds the view columns from scratch, bound to _dt field names. Id, parent, type and
        /// tree path are hidden and kept out of the customization form; IsMain and extra info are
        /// hidden but still offered there. Code, name and balance are read-only, so only debit and
        /// credit can be edited, both through repBalance with a footer sum. The footer sums only
        /// the rows the view shows after filtering, while the totals bar sums every non-main row in
        /// _dt.
        /// </summary>
        private void SetupGridColumns()
        {
            Gv.Columns.Clear();

            GridColumn colId = Gv.Columns.AddVisible(Config.RelAccountID, Config.CaptionAccountId);
            colId.Visible = false;
            colId.OptionsColumn.ShowInCustomizationForm = false;

            GridColumn colParent = Gv.Columns.AddVisible(Config.ColParentID, Config.CaptionParentId);
            colParent.Visible = false;
            colParent.OptionsColumn.ShowInCustomizationForm = false;

            GridColumn colType = Gv.Columns.AddVisible(Config.relatedRelated, Config.CaptionAccountType);
            colType.Visible = false;
            colType.OptionsColumn.ShowInCustomizationForm = false;

            Gv.Columns.AddVisible(Config.RelIsMainAccount, Config.CaptionIsMain).Visible = false;

            GridColumn colPath = Gv.Columns.AddVisible(Config.ColTreePath, Config.CaptionTreePath);
            colPath.Visible = false;
            colPath.OptionsColumn.ShowInCustomizationForm = false;

            GridColumn colCode = Gv.Columns.AddVisible(Config.ColAccountCode, Config.CaptionAccountCode);
            colCode.Width = 130;
            colCode.OptionsColumn.AllowEdit = false;

            GridColumn colName = Gv.Columns.AddVisible(Config.ColDisplayName, Config.CaptionAccountName);
            colName.Width = 380;
            colName.OptionsColumn.AllowEdit = false;

            Gv.Columns.AddVisible(Config.ColExtraInfo, Config.CaptionExtraInfo).Visible = false;

            GridColumn colDebit = Gv.Columns.AddVisible(Config.RelDebit, Config.CaptionDebit);
            colDebit.Width = 150;
            colDebit.ColumnEdit = repBalance;
            colDebit.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colDebit.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
            colDebit.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
            colDebit.SummaryItem.DisplayFormat = Config.FormatSummarySum + MelroliaMoneyPrint.BaseColumnFormat + Config.FormatSummaryHint;

            GridColumn colCredit = Gv.Columns.AddVisible(Config.RelCredit, Config.CaptionCredit);
            colCredit.Width = 150;
            colCredit.ColumnEdit = repBalance;
            colCredit.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colCredit.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
            colCredit.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
            colCredit.SummaryItem.DisplayFormat = Config.FormatSummarySum + MelroliaMoneyPrint.BaseColumnFormat + Config.FormatSummaryHint;

            GridColumn colBalance = Gv.Columns.AddVisible(Config.ColBalance, Config.CaptionBalance);
            colBalance.Width = 160;
            colBalance.OptionsColumn.AllowEdit = false;
            colBalance.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colBalance.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
        }

        private void ConfigureGrid()
        {
            // Works on Gc.MainView, which InitializeComponent sets to Gv. Row multi-select,
            // click-to-edit, the auto filter row and the footer are turned on. Every row
            // background is forced to white, so the only row colors come from View_RowStyle.
            GridView view = Gc.MainView as GridView;
            if (view == null) return;

            view.OptionsView.ShowGroupPanel = false;
            view.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.Click;
            view.OptionsSelection.MultiSelect = true;
            view.OptionsSelection.MultiSelectMode = GridMultiSelectMode.RowSelect;

            view.OptionsView.EnableAppearanceEvenRow = true;
            view.OptionsView.EnableAppearanceOddRow = true;
            view.OptionsView.RowAutoHeight = true;
            view.OptionsView.ShowIndicator = false;
            view.OptionsView.ShowAutoFilterRow = true;
            view.OptionsView.ShowFooter = true;

            view.Appearance.HeaderPanel.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            view.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Appearance.Row.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);

            view.Appearance.Row.BackColor = System.Drawing.Color.White;
            view.Appearance.Row.BackColor2 = System.Drawing.Color.White;
            view.Appearance.Empty.BackColor = System.Drawing.Color.White;
            view.Appearance.EvenRow.BackColor = System.Drawing.Color.White;
            view.Appearance.EvenRow.BackColor2 = System.Drawing.Color.White;
            view.Appearance.OddRow.BackColor = System.Drawing.Color.White;
            view.Appearance.OddRow.BackColor2 = System.Drawing.Color.White;
            view.Appearance.Row.Options.UseBackColor = true;
            view.Appearance.Empty.Options.UseBackColor = true;
            view.Appearance.EvenRow.Options.UseBackColor = true;
            view.Appearance.OddRow.Options.UseBackColor = true;

            view.OptionsClipboard.AllowCopy = DevExpress.Utils.DefaultBoolean.True;
            // Built-in grid paste is turned off. Clipboard import goes only through
            // BtnPaste_Click, which validates each line.
            view.OptionsClipboard.PasteMode = DevExpress.Export.PasteMode.None;

            // Each handler is removed before it is added, so calling ConfigureGrid again never
            // subscribes twice.
            view.RowStyle -= View_RowStyle;
            view.RowStyle += View_RowStyle;
            view.ShowingEditor -= View_ShowingEditor;
            view.ShowingEditor += View_ShowingEditor;
            view.CellValueChanged -= View_CellValueChanged;
            view.CellValueChanged += View_CellValueChanged;
        }

        private void View_RowStyle(object sender, RowStyleEventArgs e)
        {
            // Colors data rows by the account group value in the type column. Any value that
            // matches none of the six groups, including an empty one, gets the yellow default,
            // which makes unclassified accounts stand out. Main accounts are also drawn in bold.
            // Negative handles, such as the group and filter rows, are skipped.
            if (e.RowHandle < 0) return;
            GridView view = sender as GridView;
            if (view == null) return;

            DataRow row = view.GetDataRow(e.RowHandle);
            if (row == null) return;

            string type = row[Config.relatedRelated]?.ToString() ?? UiStrings.EmptyValueText();
            bool isMain = row[Config.RelIsMainAccount] != DBNull.Value && Convert.ToBoolean(row[Config.RelIsMainAccount]);

            switch (type)
            {
                case Config.GroupForeign:
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(232, 245, 233);
                    e.Appearance.ForeColor = System.Drawing.Color.FromArgb(27, 94, 32);
                    break;
                case Config.GroupLoiability:
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(255, 243, 224);
                    e.Appearance.ForeColor = System.Drawing.Color.FromArgb(230, 81, 0);
                    break;
                case Config.GroupCapital:
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(227, 242, 253);
                    e.Appearance.ForeColor = System.Drawing.Color.FromArgb(21, 101, 192);
                    break;
                case Config.GroupReservations:
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(252, 228, 236);
                    e.Appearance.ForeColor = System.Drawing.Color.FromArgb(173, 20, 87);
                    break;
                case Config.GroupExpenses:
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(243, 229, 245);
                    e.Appearance.ForeColor = System.Drawing.Color.FromArgb(106, 27, 154);
                    break;
                case Config.GroupInComeAndExpenses:
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(224, 247, 250);
                    e.Appearance.ForeColor = System.Drawing.Color.FromArgb(0, 96, 100);
                    break;
                default:
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(255, 249, 196);
                    e.Appearance.ForeColor = System.Drawing.Color.FromArgb(130, 90, 0);
                    break;
            }

            if (isMain)
            {
                e.Appearance.Font = new System.Drawing.Font(Config.FontNameBold, 10f, System.Drawing.FontStyle.Bold);
            }
        }

        private void View_ShowingEditor(object sender, CancelEventArgs e)
        {
            // In archive mode every editor is cancelled. Otherwise only the debit and credit cells
            // of main accounts are blocked; the other columns are read-only through AllowEdit in
            // SetupGridColumns, and detail rows stay editable.
            GridView view = sender as GridView;
            if (view == null) return;

            // وضع الأرشيف: لا تحرير مطلقاً.
            if (_archiveMode)
            {
                e.Cancel = true;
                return;
            }

            // Any column other than debit or credit falls through without cancelling the editor.
            if (view.FocusedColumn == null || (view.FocusedColumn.FieldName != Config.RelDebit &&
                                               (view.FocusedColumn.FieldName != Config.RelCredit)))
                return;

            DataRow row = view.GetDataRow(view.FocusedRowHandle);
            if (row == null) return;

            bool isMain = row[Config.RelIsMainAccount] != DBNull.Value && Convert.ToBoolean(row[Config.RelIsMainAccount]);
            if (isMain)
            {
                e.Cancel = true;
            }
        }

        private void View_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Runs after a debit or credit edit on a detail row. Negatives are reset to zero, and
            // a row holding both sides is passed to JournalLineNettingHelper with precision 7 and
            // takes back the returned amounts. The signed balance is then recomputed from the
            // account type and the totals bar is refreshed. For example, typing -50 as the debit
            // stores 0 and recomputes the balance from 0 and the credit.
            if (_isNettingOpeningCells) return;

            GridView view = sender as GridView;
            if (view == null || e.RowHandle < 0) return;
            if (e.Column == null || (e.Column.FieldName != Config.RelDebit && e.Column.FieldName != Config.RelCredit))
                return;

            DataRow row = view.GetDataRow(e.RowHandle);
            if (row == null) return;

            bool isMain = row[Config.RelIsMainAccount] != DBNull.Value && Convert.ToBoolean(row[Config.RelIsMainAccount]);
            if (isMain)
                return;

            // الحساب الذي يحمل مديناً ودائناً معاً يُصفّى تلقائياً إلى رصيد واحد.
            decimal debit = GetDec(row, Config.RelDebit);
            decimal credit = GetDec(row, Config.RelCredit);

            // The guard stays set while the row is written. The finally block clears it even if a
            // write throws, so later edits are never silently ignored.
            _isNettingOpeningCells = true;
            try
            {
                if (debit < 0m)
                {
                    debit = 0m;
                    row[Config.RelDebit] = 0m;
                }
                if (credit < 0m)
                {
                    credit = 0m;
                    row[Config.RelCredit] = 0m;
                }

                if (debit > 0m && credit > 0m)
                {
                    JournalLineNettingHelper.NormalizeDebitCredit(ref debit, ref credit, 7);
                    row[Config.RelDebit] = debit;
                    row[Config.RelCredit] = credit;
                }

                // The balance is derived, never typed: the service turns debit and credit into one
                // signed figure according to the account type.
                row[Config.ColBalance] = SignedFromDebitCredit(row, debit, credit);
            }
            finally
            {
                _isNettingOpeningCells = false;
            }

            UpdateTotals();
        }

        /// <summary>
        /// يعيد حساب إجماليات جدول البيانات الحالي ويحدّث شريط الإجماليات.
        /// </summary>
        private void UpdateTotals()
        {
            if (_lblTotalDebit == null) return; // لم يُبنَ شريط الإجماليات بعد (أثناء التهيئة)

            // Sums every non-main row of _dt, not just the visible ones, clamping negatives to
            // zero. A row counts as unclassified only when the service does not know its trimmed
            // type and it carries an amount above AmountTolerance. For example, a debit total of
            // 1000 and a credit total of 999 give a difference of 1, shown in red; equal totals
            // show green.
            decimal totalDebit = 0m;
            decimal totalCredit = 0m;
            int unclassifiedCount = 0;

            if (_dt != null)
            {
                foreach (DataRow row in _dt.Rows)
                {
                    bool isMain = row[Config.RelIsMainAccount] != DBNull.Value && Convert.ToBoolean(row[Config.RelIsMainAccount]);
                    if (isMain)
                        continue;

                    decimal debit = GetDec(row, Config.RelDebit);
                    decimal credit = GetDec(row, Config.RelCredit);

                    totalDebit += Math.Max(0m, debit);
                    totalCredit += Math.Max(0m, credit);

                    string type = (Convert.ToString(row[Config.relatedRelated]) ?? UiStrings.EmptyValueText()).Trim();
                    if (!OpeningBalanceJournalService.IsKnownAccountType(type))
                    {
                        if (Math.Abs(debit) > AmountTolerance || Math.Abs(credit) > AmountTolerance)
                        {
                            unclassifiedCount++;
                        }
                    }
                }
            }

            decimal diff = MelroliaDecimalPrecision.RoundToMoney(totalDebit - totalCredit);

            _lblTotalDebit.Text = $"{Config.TotalDebit}{MelroliaMoneyPrint.FormatBase(totalDebit)}";
            _lblTotalCredit.Text = $"{Config.TotalCredit}{MelroliaMoneyPrint.FormatBase(totalCredit)}";
            _lblDifference.Text = $"{Config.Difference}{MelroliaMoneyPrint.FormatBase(diff)}";
            _lblDifference.Appearance.ForeColor = Math.Abs(diff) > BalanceTolerance
                ? System.Drawing.Color.FromArgb(198, 40, 40)
                : System.Drawing.Color.FromArgb(27, 94, 32);

            // Empty text hides the warning when every row that carries a value has a known type.
            _lblUnclassified.Text = unclassifiedCount > 0 ? string.Format(Config.MsgAccountTypeUnsupportedWithCount, unclassifiedCount) : string.Empty;
        }
        #endregion

        #region Opening Entry (Posting) Status
        private void RefreshOpeningEntryStatus()
        {
            // Resolves the fiscal year the opening entry belongs to from the selected year, then
            // looks there for an existing opening entry of this center. It picks one of these
            // states: no year or unresolvable target (read-only); archived target without an entry
            // (read-only); no entry (create, editable); an entry locked by
            // ComputeOpeningEntryLockedDetail (read-only); or an editable entry (update). Any
            // exception is logged, clears the entry and forces read-only.
            if (_lblOpeningStatus == null) return;

            try
            {
                // Cleared first so that a failed or early-exit refresh never leaves a stale entry
                // that would turn a post into an update.
                _existingOpeningEntry = null;

                if (LkpYear.EditValue == null)
                {
                    _lblOpeningStatus.Text = string.Empty;
                    SetArchiveMode(true);
                    _btnGenerateOpening.Enabled = false;
                    return;
                }

                int currentYearId = Convert.ToInt32(LkpYear.EditValue);
                (int targetFiscalYearId, string targetFiscalYearDescription, DateTime startDate, bool isArchived)? target =
                    _openingService.ResolveTargetFiscalYear(currentYearId);
                if (!target.HasValue)
                {
                    _lblOpeningStatus.Text = Config.MsgOpeningPostingTargetUnresolvable;
                    SetArchiveMode(true);
                    _btnGenerateOpening.Enabled = false;
                    return;
                }

                var existing = _openingService.FindExistingOpeningEntry(target.Value.targetFiscalYearId, _currentCenterId);
                _existingOpeningEntry = existing;

                if (existing == null)
                {
                    if (target.Value.isArchived)
                    {
                        _lblOpeningStatus.Text = Config.MsgOpeningArchivedNoEntryPrefix + target.Value.targetFiscalYearDescription + Config.MsgOpeningArchivedNoEntrySuffix;
                        _btnGenerateOpening.Text = OpeningButtonCreateText;
                        SetArchiveMode(true);
                        _btnGenerateOpening.Enabled = false;
                        return;
                    }

                    _lblOpeningStatus.Text = Config.MsgOpeningNoEntryForTargetPrefix + target.Value.targetFiscalYearDescription + Config.MsgOpeningNoEntryForTargetSuffix;
                    _btnGenerateOpening.Text = OpeningButtonCreateText;
                    // SetArchiveMode(false) re-applies permissions, and that is what enables the
                    // post button in this branch.
                    SetArchiveMode(false);
                    return;
                }

                // The caption switches to the update text before the lock check, so a locked entry
                // still shows the update text on a disabled button.
                _btnGenerateOpening.Text = OpeningButtonUpdateText;
                string lockedDetail = ComputeOpeningEntryLockedDetail(target.Value, existing);
                if (lockedDetail != null)
                {
                    _lblOpeningStatus.Text = Config.MsgOpeningEntryExistsLockedPrefix + target.Value.targetFiscalYearDescription +
                                             Config.MsgOpeningEntryCodeSeparator + existing.RegHeadCode +
                                             UiStrings.PayTypeSeparator() + lockedDetail;
                    SetArchiveMode(true);
                    _btnGenerateOpening.Enabled = false;
                    return;
                }

                _lblOpeningStatus.Text = Config.MsgOpeningEntryExistsEditablePrefix + target.Value.targetFiscalYearDescription +
                                         Config.MsgOpeningEntryCodeSeparator + existing.RegHeadCode +
                                         Config.MsgOpeningEntryExistsEditableSuffix;
                SetArchiveMode(false);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, Config.EventOpeningEntryStatusRefreshFailed,
                    Name, null, Config.MsgOpeningStatusRefreshFailed, null, null, null, MelroliaErrorSeverity.Error);
                _lblOpeningStatus.Text = Config.MsgOpeningStatusUnavailable;
                if (_btnGenerateOpening != null)
                {
                    _btnGenerateOpening.Enabled = false;
                }
                _existingOpeningEntry = null;
                SetArchiveMode(true);
            }
        }

        /// <summary>
        /// سبب منع إعادة اعتماد القيد الافتتاحي الموجود لسنة الاستهداف، أو <c>null</c> إن كان قابلاً للتحديث.
        /// </summary>
        private string ComputeOpeningEntryLockedDetail(
            (int targetFiscalYearId, string targetFiscalYearDescription, DateTime startDate, bool isArchived) target,
            OpeningBalanceJournalService.ExistingOpeningEntryInfo existing)
        {
            // Checks in this order: archived target year; an entry not produced from manual
            // balances; a creation date on or before the posting lock date; a missing save right.
            // The first one that applies supplies the message; null means the entry may be posted
            // again.
            if (target.isArchived)
            {
                return Config.MsgOpeningArchiveReadOnly;
            }

            if (!existing.IsFromManualBalances)
            {
                return Config.MsgOpeningNotFromManualBalances;
            }

            // When no lock date is configured, this check never blocks.
            DateTime? periodLock = MelroliaPostingLockService.GetLockDate(null);
            // A default creation date falls back to the target year's start date. The comparison
            // uses dates only and is inclusive, so an entry created on the lock date itself counts
            // as locked.
            var createdDate = existing.CreatedDate == default(DateTime) ? target.startDate : existing.CreatedDate;
            if (periodLock.HasValue && createdDate.Date <= periodLock.Value.Date)
            {
                return string.Format(Config.MsgOpeningLockedByPeriodFormat, createdDate, periodLock.Value);
            }

            if (!CanSaveBalances)
            {
                return Config.MsgOpeningEditRequiresSavePermission;
            }

            return null;
        }

        /// <summary>
        /// يبدّل الشاشة بين وضع التحرير ووضع الأرشيف (قراءة فقط).
        /// </summary>
        private void SetArchiveMode(bool archived)
        {
            // Read-only mode turns off grid editing and the save, clear, paste and post buttons.
            // Leaving it turns grid editing and those buttons back on, then calls
            // ApplyPermissions, which disables save, post and clear again where the rights are
            // missing. Paste stays enabled and is checked on click.
            _archiveMode = archived;

            GridView view = Gc?.MainView as GridView;
            if (view != null)
            {
                view.OptionsBehavior.Editable = !archived;
            }

            if (BtnSave != null)
            {
                BtnSave.Enabled = !archived;
            }
            if (BtnClearYear != null)
            {
                BtnClearYear.Enabled = !archived;
            }
            if (BtnPaste != null)
            {
                BtnPaste.Enabled = !archived;
            }

            // انظر ApplyPermissions — زر الاعتماد الافتتاحي أيضاً محكوم بصلاحية الحفظ.
            if (archived && _btnGenerateOpening != null)
            {
                _btnGenerateOpening.Enabled = false;
            }
            else if (!archived)
            {
                ApplyPermissions();
            }
        }

        private void BtnGenerateOpening_Click(object sender, EventArgs e)
        {
            // Posting path. It checks the save right, archive mode, a selected year and loaded
            // rows, commits any open cell edit, then validates and balances the totals and asks
            // about unclassified rows. Finally it shows a summary from ComputeSummaryTotals and
            // commits with posted true and the asset and liability totals. The wording switches to
            // update when _existingOpeningEntry is set.
            if (!CanSaveBalances)
            {
                ShowValidationToast(Config.ErrNoOpeningAccessPermit);
                return;
            }

            if (_archiveMode)
            {
                // In archive mode, the status label text is reused as the reason when there is
                // one.
                ShowValidationToast(!string.IsNullOrWhiteSpace(_lblOpeningStatus?.Text)
                    ? _lblOpeningStatus.Text
                    : Config.MsgOpeningPostArchiveReadOnly);
                return;
            }

            if (LkpYear.EditValue == null)
            {
                ShowValidationToast(Config.MsgOpeningSelectFiscalYear);
                return;
            }

            if (_dt == null || _dt.Rows.Count == 0)
            {
                ShowValidationToast(Config.MsgOpeningNoLoadedData);
                return;
            }

            // The pending cell edit and the current row are committed first; otherwise the value
            // being typed would be missing from _dt when the totals are checked.
            Gv.CloseEditor();
            Gv.UpdateCurrentRow();

            // ValidateTotals also nets rows holding both sides in place, so the summary below sees
            // the netted amounts.
            var totalsCheck = ValidateTotals();
            if (!totalsCheck.ok)
            {
                ShowValidationToast(totalsCheck.message);
                return;
            }

            if (!ConfirmUnclassifiedRows())
                return;

            decimal assetsForCapital, liabilitiesForCapital;
            int openingAccountCount, unclassifiedCount;
            decimal unclassifiedNet;
            // Only rows of permanent account types feed the two capital totals that are shown and
            // passed on.
            ComputeSummaryTotals(out assetsForCapital, out liabilitiesForCapital, out openingAccountCount, out unclassifiedCount, out unclassifiedNet);

            bool isUpdate = _existingOpeningEntry != null;

            var sb = new StringBuilder();
            sb.AppendLine(isUpdate ? $"تحديث القيد الافتتاحي المرحّل سابقاً ({_existingOpeningEntry.RegHeadCode})؟" : Config.MsgOpeningConfirmNewPostIntro);
            sb.AppendLine();
            sb.AppendLine($"{Config.MsgOpeningTargetYearPrefix}{LkpYear.Text}");
            sb.AppendLine($"{Config.MsgOpeningCenterPrefix}{(_currentCenterId > 0 ? _currentCenterName : Config.CenterNone)}");
            sb.AppendLine();
            sb.AppendLine(string.Format(Config.MsgOpeningImportedAccountCount, openingAccountCount));
            sb.AppendLine($"{Config.TotalDebit}{MelroliaMoneyPrint.FormatBase(assetsForCapital)}");
            sb.AppendLine($"{Config.TotalCredit}{MelroliaMoneyPrint.FormatBase(liabilitiesForCapital)}");
            if (unclassifiedCount > 0)
            {
                sb.AppendLine();
                sb.AppendLine(string.Format(Config.MsgOpeningUnclassifiedCountAndNetFormat, unclassifiedCount, unclassifiedNet));
                sb.AppendLine(Config.MsgOpeningUnclassifiedExcludedHint);
            }
            sb.AppendLine();
            sb.AppendLine(Config.MsgOpeningPostHierarchyHint);
            sb.AppendLine();
            sb.AppendLine(isUpdate ? Config.MsgOpeningPostConfirmUpdateFollowUp : Config.MsgOpeningPostConfirmFollowUpNew);
            if (ConfirmSensitive(sb.ToString(), isUpdate ? Config.ConfirmOpeningUpdateTitle : Config.ConfirmOpeningPostTitle) != DialogResult.Yes)
                return;

            CommitOpeningBalances(posted: true, assetsForCapital, liabilitiesForCapital);
        }

        private void ComputeSummaryTotals(out decimal assetsForCapital, out decimal liabilitiesForCapital,
            out int openingAccountCount, out int unclassifiedCount, out decimal unclassifiedNet)
        {
            // Skips main rows, and rows whose amounts are both below AmountTolerance after
            // rounding to 7 places away from zero. Permanent types add their positive debit and
            // credit to the two totals and to the account count. Rows of a known but non-permanent
            // type add to the unclassified count and to a net of credit minus debit; rows of an
            // unknown type are counted nowhere. For example, a permanent row with debit 200 plus a
            // known non-permanent row with debit 30 give assets 200, count 1, unclassified count 1
            // and net -30.
            assetsForCapital = 0m;
            liabilitiesForCapital = 0m;
            openingAccountCount = 0;
            unclassifiedCount = 0;
            unclassifiedNet = 0m;

            if (_dt == null) return;

            foreach (DataRow row in _dt.Rows)
            {
                bool isMain = row[Config.RelIsMainAccount] != DBNull.Value && Convert.ToBoolean(row[Config.RelIsMainAccount]);
                if (isMain)
                    continue;

                decimal debit = Math.Round(GetDec(row, Config.RelDebit), 7, MidpointRounding.AwayFromZero);
                decimal credit = Math.Round(GetDec(row, Config.RelCredit), 7, MidpointRounding.AwayFromZero);

                if (Math.Abs(debit) < AmountTolerance && Math.Abs(credit) < AmountTolerance)
                    continue;

                string type = GetAccountType(row);
                if (OpeningBalanceJournalService.IsPermanentAccountType(type))
                {
                    assetsForCapital += Math.Max(0m, debit);
                    liabilitiesForCapital += Math.Max(0m, credit);
                    openingAccountCount++;
                }
                else if (OpeningBalanceJournalService.IsKnownAccountType(type))
                {
                    unclassifiedCount++;
                    unclassifiedNet += (credit - debit);
                }
            }
        }

        private List<OpeningBalanceJournalService.ManualBalanceInput> CollectBalanceInputs()
        {
            // Every row of _dt goes to the service, including main accounts and zero rows, each
            // flagged with its main-account state and its raw debit and credit. A null account id
            // is sent as 0. No row is filtered out here.
            var list = new List<OpeningBalanceJournalService.ManualBalanceInput>();
            if (_dt == null) return list;

            foreach (DataRow row in _dt.Rows)
            {
                list.Add(new OpeningBalanceJournalService.ManualBalanceInput
                {
                    AccountID = row[Config.RelAccountID] == DBNull.Value ? 0 : Convert.ToInt32(row[Config.RelAccountID]),
                    AccountCode = Convert.ToString(row[Config.ColAccountCode]) ?? string.Empty,
                    AccountType = GetAccountType(row),
                    IsMainAccount = row[Config.RelIsMainAccount] != DBNull.Value && Convert.ToBoolean(row[Config.RelIsMainAccount]),
                    Debit = GetDec(row, Config.RelDebit),
                    Credit = GetDec(row, Config.RelCredit)
                });
            }
            return list;
        }

        private bool ConfirmUnclassifiedRows()
        {
            // Returns true without asking when no valued detail row has an unknown type. Otherwise
            // it lists up to five codes, adds the ellipsis when there are more, and only a Yes
            // answer lets the caller continue.
            List<string> unsupported = GetUnclassifiedAccountRows();
            if (unsupported.Count == 0)
                return true;

            string msg = Config.HintExemptedAccountTypesCaption + Environment.NewLine +
                         string.Join(Config.ConstSeparatorCommaSpace, unsupported.Take(5)) +
                         (unsupported.Count > 5 ? Config.ConstEllipsis : UiStrings.EmptyValueText()) + Environment.NewLine +
                         Config.MsgOpeningUnclassifiedWillBeExcluded + Environment.NewLine + Config.MsgDoYouWantToProceed;

            return ConfirmSensitive(msg, Config.ConfirmImportOpeningBalancesWithUnclassifiedTitle) == DialogResult.Yes;
        }

        /// <summary>
        /// يبني شجرة الحسابات داخل الجدول: مسار كل حساب ومستواه واسمه المُزاح حسب العمق.
        /// </summary>
        private void BuildAccountHierarchy()
        {
            // Adds the tree columns, and debit and credit, if they are missing. It then walks the
            // parent links depth-first from each root, writing to every reachable row its code
            // path, its depth and its name indented four spaces per level. Children and roots are
            // ordered by code as strings, so code 10 sorts before 9. For example, root code 1 gets
            // level 0 and path 1; its child 11 gets level 1, the path 1 plus the separator plus
            // 11, and a name indented by four spaces.
            if (_dt == null || _dt.Rows.Count == 0)
                return;

            if (!_dt.Columns.Contains(Config.ColDisplayName))
                _dt.Columns.Add(Config.ColDisplayName, typeof(string));
            if (!_dt.Columns.Contains(Config.ColTreePath))
                _dt.Columns.Add(Config.ColTreePath, typeof(string));
            if (!_dt.Columns.Contains(Config.ColTreeLevel))
                _dt.Columns.Add(Config.ColTreeLevel, typeof(int));
            if (!_dt.Columns.Contains(Config.RelDebit))
                _dt.Columns.Add(Config.RelDebit, typeof(decimal));
            if (!_dt.Columns.Contains(Config.RelCredit))
                _dt.Columns.Add(Config.RelCredit, typeof(decimal));

            List<DataRow> rows = _dt.AsEnumerable().ToList();
            // Children grouped by parent id. Rows without a parent land under the null key.
            ILookup<int?, DataRow> childrenLookup = rows.ToLookup(r =>
                r[Config.ColParentID] != DBNull.Value ? (int?)Convert.ToInt32(r[Config.ColParentID]) : null);
            // Ids present in this load, used to tell a parent that exists apart from one dropped
            // by the chart-family filter.
            HashSet<int> loadedIds = new HashSet<int>(rows.Select(r => Convert.ToInt32(r[Config.RelAccountID])));

            void AppendTreeRows(DataRow row, int level, string parentPath)
            {
                string code = row[Config.ColAccountCode]?.ToString() ?? UiStrings.EmptyValueText();
                string name = row[Config.ColAccountName]?.ToString() ?? UiStrings.EmptyValueText();
                string path = string.IsNullOrWhiteSpace(parentPath) ? code : parentPath + Config.TreePathSeparator + code;

                row[Config.ColTreePath] = path;
                row[Config.ColTreeLevel] = level;
                row[Config.ColDisplayName] = new string(' ', level * 4) + name;

                int id = Convert.ToInt32(row[Config.RelAccountID]);
                foreach (DataRow child in childrenLookup[id].OrderBy(c => c[Config.ColAccountCode]?.ToString()))
                {
                    AppendTreeRows(child, level + 1, path);
                }
            }

            // A row is a root when it has no parent or, with the family filter on, when its parent
            // was not loaded. Without the filter, rows whose parent is missing are reached from no
            // root and keep empty tree columns.
            List<DataRow> roots = rows
                .Where(r => r[Config.ColParentID] == DBNull.Value ||
                            (_familyFilterApplied && !loadedIds.Contains(Convert.ToInt32(r[Config.ColParentID]))))
                .OrderBy(r => r[Config.ColAccountCode]?.ToString())
                .ToList();

            foreach (DataRow root in roots)
            {
                AppendTreeRows(root, 0, UiStrings.EmptyValueText());
            }

            // Debit and credit are always rebuilt from the stored balance after loading,
            // overwriting whatever the query returned in those columns.
            FillDebitCreditFromBalance();
        }

        private void ApplyGridFilter()
        {
            // Rebinds the grid to a fresh DataView over _dt. It applies an optional account-type
            // filter and, when the checkbox is on, a filter that hides main accounts, joined by
            // the configured AND. A single quote in the type value is escaped before it goes into
            // the expression. With no filters, RowFilter is empty and every row shows. It ends by
            // refreshing the totals bar.
            if (_dt == null)
            {
                Gc.DataSource = null;
                return;
            }

            DataView dv = new DataView(_dt);
            List<string> filters = new List<string>();

            string currentSelected = GetSelectedChartTypeToken();
            if (currentSelected == UnclassifiedFilterToken)
                filters.Add(BuildUnclassifiedFilter());
            else if (!string.IsNullOrWhiteSpace(currentSelected))
                filters.Add(Config.RowFilterRelatedPrefix + currentSelected.Replace(Config.ConstSingleQuote, Config.ConstSingleQuoteEscaped) + Config.ConstSingleQuote);

            if (ChkHideIsMain.Checked)
                filters.Add(Config.SqlRelIsMainAccountFalseGridWhere);

            dv.RowFilter = string.Join(Config.LogicalAnd, filters);
            dv.Sort = Config.SqlOrderByRelAccountCodeAsc;

            Gc.DataSource = dv;
            MelroliaUiPerformanceHelper.SafeBestFitColumns(Gv, Config.MsgOpeningBalancesGridFitFailed, 100);
            UpdateTotals();
        }

        private void BtnLoad_Click(object sender, EventArgs e)
        {
            LoadBalances();
        }

        /// <summary>
        /// يعيد مقطع SQL يقيّد الحسابات بعائلات الشجرة المرئية للمستخدم، أو سلسلة فارغة عندما يكون النطاق «الكل».
        /// </summary>
        private string BuildChartFamilyFilterSuffix()
        {
            // The flag is reset first so each load starts unfiltered; it becomes true only when a
            // real clause is returned. Any exception yields an empty suffix, so the load falls
            // back to all families.
            _familyFilterApplied = false;
            try
            {
                string clause = ChartFamilyService.SqlVisibilityClause(Config.ChartFamilyAlias);
                if (string.IsNullOrWhiteSpace(clause) || clause == ChartFamilyService.SqlVisibilityAll)
                {
                    return string.Empty;
                }

                _familyFilterApplied = true;
                return Config.ChartFamilyFilterPrefix + clause + Config.ChartFamilyFilterSuffix;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private void LoadBalances()
        {
            // Builds the load SQL from the base text, the center filter, the chart-family suffix
            // and the tail. @p_YearID is always bound; @p_CenterID only for a positive center. The
            // result replaces _dt, and missing as-of date and center id columns are added, with
            // their null cells filled from the chosen date and the current center. The hierarchy
            // is then built, the grid rebound and the posting status refreshed, in that order,
            // because each step reads what the previous one wrote.
            if (LkpYear.EditValue == null)
            {
                ShowValidationToast(Config.MsgSelectFiscalYearFirst);
                return;
            }

            int yearId = Convert.ToInt32(LkpYear.EditValue);
            // The as-of date comes from the date editor, which LkpYear_EditValueChanged sets to
            // the selected year's end date.
            DateTime asOfDate = DtAsOf.DateTime.Date;
            string centerFilter = _currentCenterId > 0 ? Config.SqlCenterFilterByCenter : Config.SqlCenterFilterAll;
            // Must run before BuildAccountHierarchy, which reads the _familyFilterApplied flag
            // this call sets.
            string familyFilter = BuildChartFamilyFilterSuffix();
            string sql = Config.SqlLoadOpeningBalances + centerFilter + Config.NewLine + familyFilter + Config.SqlLoadOpeningBalancesTail;

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@p_YearID", MySqlDbType.Int32) { Value = yearId }
            };

            if (_currentCenterId > 0)
            {
                parameters.Add(new MySqlParameter("@p_CenterID", MySqlDbType.Int32) { Value = _currentCenterId });
            }

            _dt = new DataTable();
            xClsDb.GetData(sql, parameters.ToArray(), _dt);

            if (!_dt.Columns.Contains(Config.ColAsOfDate))
                _dt.Columns.Add(Config.ColAsOfDate, typeof(DateTime));
            if (!_dt.Columns.Contains(Config.ColCenterID))
                _dt.Columns.Add(Config.ColCenterID, typeof(int));

            foreach (DataRow row in _dt.Rows)
            {
                if (row[Config.ColAsOfDate] == DBNull.Value)
                    row[Config.ColAsOfDate] = asOfDate;
                if (row[Config.ColCenterID] == DBNull.Value)
                    row[Config.ColCenterID] = _currentCenterId;
            }

            BuildAccountHierarchy();
            ApplyGridFilter();
            RefreshOpeningEntryStatus();
        }

        private void FillDebitCreditFromBalance()
        {
            // For each row, asks the service to split the signed balance into debit and credit by
            // account type. A missing or unparsable balance counts as zero.
            if (_dt == null) return;

            foreach (DataRow row in _dt.Rows)
            {
                decimal balance = GetDec(row, Config.ColBalance);
                decimal debit, credit;
                OpeningBalanceJournalService.ManualBalanceToDebitCredit(GetAccountType(row), balance, out debit, out credit);
                row[Config.RelDebit] = debit;
                row[Config.RelCredit] = credit;
            }
        }

        private void LoadAll()
        {
            // نموذج مغلق قبل تنفيذ الاستدعاء المؤجل لا يلمس أي عنصر تحكم.
            if (IsDisposed || Disposing)
            {
                return;
            }

            // Nothing loads when no fiscal year is selected. Load errors are logged and shown as a
            // friendly toast instead of escaping the deferred call.
            try
            {
                if (LkpYear.EditValue == null) return;

                Cursor = Cursors.WaitCursor;
                LoadBalances();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, Config.EventOpeningBalancesLoadFailed,
                    Name, null, Config.MsgOpeningBalancesLoadFailed, null, null, null, MelroliaErrorSeverity.Error);
                ShowErrorToast(MelroliaErrorHandling.ToUserFriendlyMessage(ex, Config.MsgBalancesLoadFailed, MelroliaErrorCategory.Accounting));
            }
            finally
            {
                // The cursor is reset only while the form still exists, because the deferred load
                // may finish after the form was closed.
                if (!IsDisposed)
                {
                    Cursor = Cursors.Default;
                }
            }
        }
        #endregion

        #region Bulk Fill
        private void BtnSave_Click(object sender, EventArgs e)
        {
            SaveDraft();
        }

        private bool SaveDraft()
        {
            // Draft save. Like posting, it checks rights, archive mode, pending edits, data, year,
            // totals and unclassified rows. When an opening entry already exists, the user must
            // confirm a warning that shows the current capital totals, and those totals are passed
            // to the commit; otherwise the commit gets null totals. Returns true only after a
            // successful commit.
            if (!CanSaveBalances)
            {
                ShowValidationToast(Config.ErrNoOpeningSavePermit);
                return false;
            }

            if (_archiveMode)
            {
                ShowValidationToast(!string.IsNullOrWhiteSpace(_lblOpeningStatus?.Text)
                    ? _lblOpeningStatus.Text
                    : Config.MsgBalancesArchiveReadOnly);
                return false;
            }

            // The open editor is committed before the empty check, so the latest cell value is in
            // _dt.
            Gv.CloseEditor();
            Gv.UpdateCurrentRow();

            if (_dt == null || _dt.Rows.Count == 0)
            {
                ShowValidationToast(Config.MsgOpeningNoDataToSave);
                return false;
            }

            if (LkpYear.EditValue == null)
            {
                ShowValidationToast(Config.MsgSelectFiscalYearFirst);
                return false;
            }

            var totalsCheck = ValidateTotals();
            if (!totalsCheck.ok)
            {
                ShowValidationToast(totalsCheck.message);
                return false;
            }

            if (!ConfirmUnclassifiedRows())
                return false;

            if (_existingOpeningEntry != null)
            {
                decimal assetsForCapital, liabilitiesForCapital;
                int openingAccountCount, unclassifiedCount;
                decimal unclassifiedNet;
                ComputeSummaryTotals(out assetsForCapital, out liabilitiesForCapital, out openingAccountCount, out unclassifiedCount, out unclassifiedNet);

                string msg =
                    Config.MsgOpeningSaveDraftHasEntryIntro + _existingOpeningEntry.RegHeadCode + Config.MsgOpeningSaveDraftHasEntrySuffix + Environment.NewLine +
                    Config.MsgOpeningSaveDraftHasEntryNoChange + Environment.NewLine + Environment.NewLine +
                    Config.MsgOpeningCurrentEntryAssetsSide + MelroliaMoneyPrint.FormatBase(assetsForCapital) + Environment.NewLine +
                    Config.MsgOpeningCurrentEntryLiabilitiesSide + MelroliaMoneyPrint.FormatBase(liabilitiesForCapital) + Environment.NewLine + Environment.NewLine +
                    Config.MsgOpeningSaveDraftLiveEntryWarning;

                if (ConfirmSensitive(msg, Config.ConfirmOpeningUpdateTitle) != DialogResult.Yes)
                    return false;

                return CommitOpeningBalances(posted: false, assetsForCapital, liabilitiesForCapital);
            }

            return CommitOpeningBalances(posted: false, null, null);
        }

        private bool CommitOpeningBalances(bool posted, decimal? capitalAssets, decimal? capitalLiabilities)
        {
            // Read before the try so the catch block can log the year id.
            int sourceFiscalYearId = Convert.ToInt32(LkpYear.EditValue);
            try
            {
                if (!xClsDb.CheckConn())
                {
                    throw new Exception(Config.ConnectionFailed);
                }

                // Sends all rows, together with the year, center, as-of date and user, to the
                // service. A blocked or failed result shows the service message and refreshes the
                // status. Any exception, including the failed connection check above or an error
                // during the reload below, is logged, shown in a message box and followed by a
                // status refresh.
                OpeningBalanceJournalService.OpeningBalancesCommitResult result = _openingService.CommitManualBalances(
                    sourceFiscalYearId,
                    _currentCenterId,
                    DtAsOf.DateTime.Date,
                    AppSettings2.Default.CurrentUserID,
                    CollectBalanceInputs(),
                    posted,
                    capitalAssets,
                    capitalLiabilities);

                if (result.Blocked || !result.Success)
                {
                    ShowValidationToast(result.Message ?? Config.MsgOpeningCommitOpeningFailed);
                    RefreshOpeningEntryStatus();
                    return false;
                }

                // Logged as a warning against the source fiscal year id, with the saved and
                // removed counts and the entry action text.
                xClsMain.LogAction(Config.EventOpeningBalancesCommitted, string.Format(Config.ActionOpeningBalancesCommittedFormat, result.SavedCount, result.RemovedCount) + Config.ConstPipeSep + DescribeOpeningEntryAction(result),
                    SystemRecord.RecordLevel.Warning, Config.TableTrFiscalYear, Config.keyId, sourceFiscalYearId.ToString());

                LoadBalances(); // إعادة تحميل مصدر البيانات والأرقام
                ShowToast(result.Message);
                return true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, Config.EventOpeningBalancesSaveFailed,
                    Name, null, Config.MsgBalancesSaveFailed, null, Config.keyId, sourceFiscalYearId.ToString(), MelroliaErrorSeverity.Error);
                MessageBox.Show(Config.MsgBalancesSaveFailedPrefix + Environment.NewLine + FriendlyMessage(ex), Config.ErrTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                RefreshOpeningEntryStatus();
                return false;
            }
        }

        private static string DescribeOpeningEntryAction(OpeningBalanceJournalService.OpeningBalancesCommitResult result)
        {
            // Log text for the entry outcome. Created and updated include the entry code; any
            // other action value falls back to the no-change text.
            switch (result.EntryAction)
            {
                case OpeningBalanceJournalService.OpeningEntryAction.Created:
                    return Config.LogOpeningEntryCreatedPrefix + result.RegHeadCode + Config.ConstClosingParen;
                case OpeningBalanceJournalService.OpeningEntryAction.Updated:
                    return Config.LogOpeningEntryUpdatedPrefix + result.RegHeadCode + Config.LogOpeningEntryUpdatedSuffix;
                default:
                    return Config.LogOpeningEntryNoChange;
            }
        }

        private static string FriendlyMessage(Exception ex)
        {
            // Looks for a MySqlException in the exception itself and in its direct inner
            // exception. Error 1644 with a message shows the server text as is; error 1452 maps to
            // the fixed missing-fiscal-year message. Exceptions the helper marks as user-facing
            // validation show their own message, and everything else gets a generic friendly
            // message.
            MySqlException sqlEx = ex as MySqlException ?? ex.InnerException as MySqlException;
            if (sqlEx != null)
            {
                if (sqlEx.Number == 1644 && !string.IsNullOrWhiteSpace(sqlEx.Message))
                {
                    return sqlEx.Message;
                }

                if (sqlEx.Number == 1452)
                {
                    return Config.MsgOpeningMissingFiscalYearRef;
                }
            }

            if (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                return ex.Message;
            }

            return MelroliaErrorHandling.ToUserFriendlyMessage(ex, Config.MsgOpeningCommitGenericFailure, MelroliaErrorCategory.Accounting);
        }

        private List<string> GetUnclassifiedAccountRows()
        {
            // Collects, in table order, the codes of detail rows that carry an amount at or above
            // AmountTolerance and whose trimmed type the service does not know.
            var list = new List<string>();
            if (_dt == null) return list;

            foreach (DataRow row in _dt.Rows)
            {
                bool isMain = row[Config.RelIsMainAccount] != DBNull.Value && Convert.ToBoolean(row[Config.RelIsMainAccount]);
                if (isMain) continue;

                decimal debit = GetDec(row, Config.RelDebit);
                decimal credit = GetDec(row, Config.RelCredit);
                if (Math.Abs(debit) < AmountTolerance && Math.Abs(credit) < AmountTolerance) continue;

                string type = (Convert.ToString(row[Config.relatedRelated]) ?? UiStrings.EmptyValueText()).Trim();
                if (!OpeningBalanceJournalService.IsKnownAccountType(type))
                {
                    list.Add(Convert.ToString(row[Config.ColAccountCode]) ?? UiStrings.EmptyValueText());
                }
            }
            return list;
        }

        private (bool ok, string message) ValidateTotals()
        {
            // Checks every row. A main account with an amount, or any negative amount, is an
            // issue. A detail row holding both sides is netted and written back with a new
            // balance, which changes _dt even when validation fails later. Up to five issues are
            // returned together; otherwise the rounded difference of the positive totals must stay
            // within BalanceTolerance. For example, debits of 1000 and credits of 990 return the
            // not-balanced text with both totals and a difference of 10.
            if (_dt == null)
                return (false, Config.MsgNoLoadedData);

            decimal totalDebit = 0m;
            decimal totalCredit = 0m;
            List<string> issues = new List<string>();

            foreach (DataRow row in _dt.Rows)
            {
                bool isMain = row[Config.RelIsMainAccount] != DBNull.Value && Convert.ToBoolean(row[Config.RelIsMainAccount]);
                string code = Convert.ToString(row[Config.ColAccountCode]) ?? UiStrings.EmptyValueText();
                decimal debit = GetDec(row, Config.RelDebit);
                decimal credit = GetDec(row, Config.RelCredit);

                if (isMain && (Math.Abs(debit) > AmountTolerance || Math.Abs(credit) > AmountTolerance))
                {
                    issues.Add(code + Config.MsgOpeningMainAccountHasValueSuffix);
                    // Main rows with a value are left out of the totals so that they are reported
                    // once, as an issue.
                    continue;
                }

                if (debit < 0m || credit < 0m)
                {
                    issues.Add(code + Config.MsgOpeningNegativeValueSuffix);
                }
                else if (debit > 0m && credit > 0m)
                {
                    JournalLineNettingHelper.NormalizeDebitCredit(ref debit, ref credit, 7);
                    row[Config.RelDebit] = debit;
                    row[Config.RelCredit] = credit;
                    row[Config.ColBalance] = SignedFromDebitCredit(row, debit, credit);
                }

                // Negative amounts add nothing here, though the row has already been reported as
                // an issue.
                totalDebit += Math.Max(0m, debit);
                totalCredit += Math.Max(0m, credit);
            }

            if (issues.Count > 0)
                return (false, string.Join(Environment.NewLine, issues.Take(5)));

            decimal diff = MelroliaDecimalPrecision.RoundToMoney(totalDebit - totalCredit);

            if (Math.Abs(diff) > BalanceTolerance)
            {
                return (false, Config.MsgOpeningTotalsNotBalanced + Environment.NewLine +
                               $"{Config.TotalDebit}{MelroliaMoneyPrint.FormatBase(totalDebit)}{Environment.NewLine}" +
                               $"{Config.TotalCredit}{MelroliaMoneyPrint.FormatBase(totalCredit)}{Environment.NewLine}" +
                               $"{Config.Difference}{MelroliaMoneyPrint.FormatBase(diff)}");
            }

            return (true, UiStrings.EmptyValueText());
        }

        private void BtnClearYear_Click(object sender, EventArgs e)
        {
            // Deletes the stored opening balances of the selected year, for the current center or
            // for all when no center is set. It first checks the delete right, archive mode and
            // any existing posted entry, then asks the user to confirm. Success reloads the grid,
            // which replaces any unsaved grid edits; failure is logged and shown.
            if (!CanDeleteBalances)
            {
                ShowValidationToast(Config.ErrNoOpeningDeletePermit);
                return;
            }

            if (_archiveMode)
            {
                ShowValidationToast(Config.MsgBalancesClearArchiveReadOnly);
                return;
            }

            if (_existingOpeningEntry != null)
            {
                ShowValidationToast(Config.MsgOpeningClearBlockedByPostedEntryIntro + _existingOpeningEntry.RegHeadCode + Config.MsgOpeningClearBlockedByPostedEntrySuffix + Environment.NewLine +
                              Config.MsgOpeningClearBlockedNeedUnpost + Environment.NewLine +
                              Config.MsgOpeningClearBlockedNoDbChange);
                return;
            }

            // With no year selected, it ends silently, without a message.
            if (LkpYear.EditValue == null) return;
            int yearId = Convert.ToInt32(LkpYear.EditValue);
            int centerId = _currentCenterId;

            string msg = centerId > 0
                ? Config.MsgOpeningConfirmClearFormatCentered + _currentCenterName + Config.MsgOpeningConfirmClearFormatSuffix
                : Config.MsgOpeningConfirmClearFormatAll;
            if (ConfirmSensitive(msg, Config.ConfirmYesNoTitle) != DialogResult.Yes)
                return;

            try
            {
                string sql = centerId > 0
                    ? Config.SqlDeleteOpeningBalancesByYearAndCenter
                    : Config.SqlDeleteOpeningBalancesByYearAll;

                var parameters = new List<MySqlParameter>
                {
                    new MySqlParameter("@p_YearID", MySqlDbType.Int32) { Value = yearId }
                };

                if (centerId > 0)
                {
                    parameters.Add(new MySqlParameter("@p_CenterID", MySqlDbType.Int32) { Value = centerId });
                }

                xClsDb.RunSql(sql, parameters.ToArray());

                LoadBalances();
                ShowToast(Config.MsgOpeningClearSuccess);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, Config.EventOpeningBalancesClearFailed,
                    Name, null, Config.MsgOpeningClearFailed, null, Config.keyId, yearId.ToString(), MelroliaErrorSeverity.Error);
                ShowErrorToast(MelroliaErrorHandling.ToUserFriendlyMessage(ex, Config.MsgOpeningClearFormFriendly, MelroliaErrorCategory.Accounting));
            }
        }
        #endregion

        #region Clipboard
        private void BtnPaste_Click(object sender, EventArgs e)
        {
            // Imports tab-separated clipboard lines into rows matched by exact account code across
            // all of _dt, whatever the grid filter shows. Three or more columns mean code, debit
            // and credit, with extra columns ignored; two mean code and a signed net balance split
            // by account type. Lines with a blank code are skipped. Unknown codes, main accounts,
            // bad numbers, negatives, both sides filled, or a single column are listed as
            // problems. Nothing is saved: the rows change in memory and the grid is rebound.
            if (_archiveMode)
            {
                ShowValidationToast(!string.IsNullOrWhiteSpace(_lblOpeningStatus?.Text)
                    ? _lblOpeningStatus.Text
                    : Config.MsgOpeningPasteArchiveReadOnly);
                return;
            }

            if (!CanSaveBalances)
            {
                ShowValidationToast(Config.MsgOpeningPasteBlockedNoPermission);
                return;
            }

            if (_dt == null || _dt.Rows.Count == 0)
            {
                ShowValidationToast(Config.MsgOpeningLoadFirst);
                return;
            }

            string clipText = Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(clipText)) return;

            // Splitting on both separators with empty entries removed handles both CRLF and LF
            // clipboard text and drops blank lines.
            string[] lines = clipText.Split(new[] { Config.NewLine, Config.Lf }, StringSplitOptions.RemoveEmptyEntries);
            int imported = 0;
            List<string> notFoundCodes = new List<string>();

            foreach (string line in lines)
            {
                string[] parts = line.Split('\t');
                string code = parts.Length > 0 ? parts[0].Trim() : string.Empty;

                if (string.IsNullOrEmpty(code)) continue;

                // Uses the first row whose code equals the trimmed clipboard code. A code repeated
                // in the clipboard is applied again each time; the last line wins and each one
                // counts as imported.
                DataRow row = _dt.AsEnumerable().FirstOrDefault(r => (r[Config.ColAccountCode]?.ToString() ?? UiStrings.EmptyValueText()) == code);
                if (row == null)
                {
                    notFoundCodes.Add(code + Config.PasteAccountCodeNotFoundSuffix);
                    continue;
                }

                bool isMain = row[Config.RelIsMainAccount] != DBNull.Value && Convert.ToBoolean(row[Config.RelIsMainAccount]);
                if (isMain)
                {
                    notFoundCodes.Add(code + Config.PasteAccountIsControlSuffix);
                    continue;
                }

                // Example: "1101\t500\t" splits into three parts. The empty credit parses as 0, so
                // debit 500 and credit 0 are stored and the balance is derived from them.
                if (parts.Length >= 3)
                {
                    bool debitOk = TryParseMoneyInput(parts[1], out decimal newDebit);
                    bool creditOk = TryParseMoneyInput(parts[2], out decimal newCredit);

                    if (!debitOk || !creditOk)
                    {
                        notFoundCodes.Add(code + Config.ImportInvalidMoneyValueSuffix);
                        continue;
                    }

                    if (newDebit < 0m || newCredit < 0m)
                    {
                        notFoundCodes.Add(code + Config.MsgOpeningPasteAccountNegative);
                        continue;
                    }
                    // Unlike a typed edit, which nets both sides, a pasted line with both sides
                    // positive is rejected.
                    if (newDebit > 0m && newCredit > 0m)
                    {
                        notFoundCodes.Add(code + Config.MsgOpeningPasteAccountConflictingBothSides);
                        continue;
                    }

                    row[Config.RelDebit] = newDebit;
                    row[Config.RelCredit] = newCredit;
                    row[Config.ColBalance] = SignedFromDebitCredit(row, newDebit, newCredit);
                    imported++;
                }
                else if (parts.Length == 2)
                {
                    // صيغة العمودين: الرمز ثم الرصيد الصافي، ويُوزَّع على المدين/الدائن حسب طبيعة الحساب.
                    if (!TryParseMoneyInput(parts[1], out decimal netBalance))
                    {
                        notFoundCodes.Add(code + Config.ImportInvalidMoneyValueSuffix);
                        continue;
                    }

                    // The signed value is stored as the balance and split by
                    // RecalculateDebitCreditFromBalance; this path does no sign check.
                    row[Config.ColBalance] = netBalance;
                    RecalculateDebitCreditFromBalance(row);
                    imported++;
                }
                else
                {
                    notFoundCodes.Add(code + Config.MsgFormatInvalidSuffix);
                }
            }

            // Rebinding also refreshes the totals bar after the direct row writes.
            ApplyGridFilter();

            if (notFoundCodes.Count == 0)
            {
                ShowToast(string.Format(Config.MsgOpeningPasteResultSuccess, imported));
                return;
            }

            // At most six problem lines are listed, with the more-suffix when there are others.
            ShowValidationToast(string.Format(Config.MsgOpeningPasteResultWithIssues, imported, notFoundCodes.Count) +
                Environment.NewLine +
                string.Join(Environment.NewLine, notFoundCodes.Take(6)) +
                (notFoundCodes.Count > 6 ? Environment.NewLine + Config.PasteAccountsSampleMoreSuffix : string.Empty));
        }

        private static bool TryParseMoneyInput(string raw, out decimal value)
        {
            // Blank or null input is a valid zero, so an empty debit or credit cell is accepted;
            // anything else goes through FormKit.TryParseUserDecimal.
            string t = (raw ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                value = 0m;
                return true;
            }

            return FormKit.TryParseUserDecimal(t, out value);
        }

        private void RecalculateDebitCreditFromBalance(DataRow row)
        {
            // Same split as FillDebitCreditFromBalance, for a single row; a null row is ignored.
            if (row == null) return;
            decimal balance = GetDec(row, Config.ColBalance);
            decimal debit, credit;
            OpeningBalanceJournalService.ManualBalanceToDebitCredit(GetAccountType(row), balance, out debit, out credit);
            row[Config.RelDebit] = debit;
            row[Config.RelCredit] = credit;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// يحوّل المدين/الدائن إلى الرصيد الموجّه وفق طبيعة الحساب.
        /// </summary>
        private decimal SignedFromDebitCredit(DataRow row, decimal debit, decimal credit)
        {
            return OpeningBalanceJournalService.ManualBalanceFromDebitCredit(GetAccountType(row), debit, credit);
        }

        private static string GetAccountType(DataRow row)
        {
            // Returns the raw type value, or empty when the row is null, the column is absent or
            // the cell is null. The value is not trimmed.
            return (row != null && row.Table.Columns.Contains(Config.relatedRelated) && row[Config.relatedRelated] != DBNull.Value)
                ? Convert.ToString(row[Config.relatedRelated]) ?? string.Empty
                : string.Empty;
        }

        private decimal GetDec(DataRow r, string col)
        {
            // Reads any cell as a decimal by formatting it as text and parsing it with the current
            // culture. A null row, a missing column, a DB null or unparsable text all give 0, so
            // bad data reads as zero instead of throwing.
            if (r == null)
                return 0m;

            if (!r.Table.Columns.Contains(col))
                return 0m;

            if (r[col] == DBNull.Value)
                return 0m;

            if (decimal.TryParse(Convert.ToString(r[col]), out decimal v))
                return v;

            return 0m;
        }

        private void LkpYear_EditValueChanged(object sender, EventArgs e)
        {
            // Copies the selected year's end date into the as-of date when the year table has id
            // and end-date columns and the row is found, then refreshes the posting status. The
            // grid keeps the rows from the last load until LoadBalances runs again.
            DataTable dtYears = LkpYear.Properties.DataSource as DataTable;

            if (dtYears != null && LkpYear.EditValue != null && LkpYear.EditValue != DBNull.Value &&
                dtYears.Columns.Contains(Config.colID) && dtYears.Columns.Contains(Config.colDateEnd))
            {
                int yearId;
                if (int.TryParse(Convert.ToString(LkpYear.EditValue), out yearId))
                {
                    DataRow cRow = dtYears.AsEnumerable().FirstOrDefault(r => r[Config.colID] != DBNull.Value && Convert.ToInt32(r[Config.colID]) == yearId);
                    if (cRow != null && cRow[Config.colDateEnd] != DBNull.Value)
                    {
                        DtAsOf.DateTime = Convert.ToDateTime(cRow[Config.colDateEnd]).Date;
                    }
                }
            }

            RefreshOpeningEntryStatus();
        }

        private void ChkHideIsMain_CheckedChanged(object sender, EventArgs e)
        {
            // A filter change only rebinds the view; _dt is not reloaded.
            ApplyGridFilter();
        }

        private void CmbAcc_EditValueChanged(object sender, EventArgs e)
        {
            ApplyGridFilter();
        }

        private void LoadFiscalYears()
        {
            // Binds the year lookup to all fiscal years, showing the description and storing the
            // id. The default is the year just before the active one, found by end date, with the
            // as-of date set to its end; if none is found, the first row of the table is used.
            // Setting EditValue can raise LkpYear_EditValueChanged, which sets the same as-of
            // date.
            var lkpYearEdit = (RepositoryItemLookUpEdit)LkpYear.Properties;
            DataTable dtYears = _fy.GetAll();

            LkpYear.Properties.Columns.Clear();
            LkpYear.Properties.Columns.Add(new LookUpColumnInfo(Config.colDescription, Config.ColCaptionFiscalYear, 220));
            lkpYearEdit.DataSource = dtYears;
            lkpYearEdit.DisplayMember = Config.colDescription;
            lkpYearEdit.ValueMember = Config.colID;
            LkpYear.Properties.ShowHeader = false;
            lkpYearEdit.ShowFooter = false;

            int activeId = AppSettings2.Default.ActiveFiscalYearID;
            if (activeId > 0 && dtYears.Rows.Count > 0)
            {
                DataRow activeRow = dtYears.AsEnumerable().FirstOrDefault(r => Convert.ToInt32(r[Config.colID]) == activeId);
                if (activeRow != null)
                {
                    DateTime currentEnd = Convert.ToDateTime(activeRow[Config.colDateEnd]).Date;
                    int prevId = FindPrevFiscalYearIdByDateAdjacency(dtYears, currentEnd);
                    if (prevId > 0)
                    {
                        LkpYear.EditValue = prevId;
                        DataRow prevRow = dtYears.AsEnumerable().FirstOrDefault(r => Convert.ToInt32(r[Config.colID]) == prevId);
                        if (prevRow != null)
                        {
                            DtAsOf.DateTime = Convert.ToDateTime(prevRow[Config.colDateEnd]).Date;
                        }
                    }
                }
            }

            if (LkpYear.EditValue == null && dtYears.Rows.Count > 0)
            {
                LkpYear.EditValue = dtYears.Rows[0][Config.colID];
                DtAsOf.DateTime = Convert.ToDateTime(dtYears.Rows[0][Config.colDateEnd]).Date;
            }
        }

        private int FindPrevFiscalYearIdByDateAdjacency(DataTable dt, DateTime currentEnd)
        {
            // Picks the year with the latest end date strictly before the given one, ignoring rows
            // without an end date. It returns 0 when there is no earlier year or a column is
            // missing. For example, with end dates in three successive years and the active year
            // last, the middle year is returned.
            if (dt == null || !dt.Columns.Contains(Config.colDateEnd) || !dt.Columns.Contains(Config.colID)) return 0;
            DataRow prev = dt.AsEnumerable()
                .Where(r => r[Config.colDateEnd] != DBNull.Value && Convert.ToDateTime(r[Config.colDateEnd]).Date < currentEnd.Date)
                .OrderByDescending(r => Convert.ToDateTime(r[Config.colDateEnd]).Date)
                .FirstOrDefault();
            return (prev != null && prev[Config.colID] != DBNull.Value) ? Convert.ToInt32(prev[Config.colID]) : 0;
        }

        private void SetupAccountTypeFilter()
        {
            // Fills the type filter with an all item, six account groups and unclassified.
            // Selecting index 0 makes GetSelectedChartTypeToken return empty, so no type filter
            // applies at first.
            CmbAcc.Properties.Items.Clear();
            CmbAcc.Properties.Items.Add(Config.TypeAll);
            CmbAcc.Properties.Items.Add(Config.TypeForeign);
            CmbAcc.Properties.Items.Add(Config.TypeLoiability);
            CmbAcc.Properties.Items.Add(Config.TypeExpenses);
            CmbAcc.Properties.Items.Add(Config.TypeReservations);
            CmbAcc.Properties.Items.Add(Config.TypeCapital);
            CmbAcc.Properties.Items.Add(Config.TypeInComeAndExpenses);
            CmbAcc.Properties.Items.Add(Config.TypeUnclassified);
            CmbAcc.SelectedIndex = 0;
        }

        /// <summary>
        /// يحوّل النوع المختار في قائمة الأنواع إلى قيمة مجموعة الحسابات المستعملة في التصفية.
        /// </summary>
        private string GetSelectedChartTypeToken()
        {
            // Matches on the displayed text. The all item, and any text not listed, fall to the
            // default and mean no type filter.
            string selText = CmbAcc.Text?.Trim() ?? UiStrings.EmptyValueText();
            switch (selText)
            {
                case Config.TypeForeign:
                    return Config.GroupForeign;
                case Config.TypeLoiability:
                    return Config.GroupLoiability;
                case Config.TypeExpenses:
                    return Config.GroupExpenses;
                case Config.TypeReservations:
                    return Config.GroupReservations;
                case Config.TypeCapital:
                    return Config.GroupCapital;
                case Config.TypeInComeAndExpenses:
                    return Config.GroupInComeAndExpenses;
                case Config.TypeUnclassified:
                    return UnclassifiedFilterToken;
                default:
                    return UiStrings.EmptyValueText();
            }
        }

        private static string BuildUnclassifiedFilter()
        {
            return Config.UnclassifiedRowFilter;
        }
        #endregion

        #region Designer
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer component container when disposing, then disposes the base
            // form.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style layout: a fill layout control holding the year, the as-of date, the type
        /// filter, the checkbox, four action buttons and the grid, with right-to-left mirroring.
        /// The year, load, save, clear, paste and checkbox handlers are wired here; the form Load
        /// and type-filter handlers are wired in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            LkpYear = new LookUpEdit();
            DtAsOf = new DateEdit();
            BtnLoad = new SimpleButton();
            BtnSave = new SimpleButton();
            BtnClearYear = new SimpleButton();
            BtnPaste = new SimpleButton();
            Gc = new GridControl();
            Gv = new GridView();
            repBalance = new RepositoryItemSpinEdit();
            ChkHideIsMain = new CheckEdit();
            CmbAcc = new ComboBoxEdit();
            layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            itemLoad = new DevExpress.XtraLayout.LayoutControlItem();
            itemGrid = new DevExpress.XtraLayout.LayoutControlItem();
            itemClear = new DevExpress.XtraLayout.LayoutControlItem();
            itemSave = new DevExpress.XtraLayout.LayoutControlItem();
            itemPaste = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            itemAsOf = new DevExpress.XtraLayout.LayoutControlItem();
            itemYear = new DevExpress.XtraLayout.LayoutControlItem();
            ((ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((ISupportInitialize)LkpYear.Properties).BeginInit();
            ((ISupportInitialize)DtAsOf.Properties).BeginInit();
            ((ISupportInitialize)DtAsOf.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)Gc).BeginInit();
            ((ISupportInitialize)Gv).BeginInit();
            ((ISupportInitialize)repBalance).BeginInit();
            ((ISupportInitialize)ChkHideIsMain.Properties).BeginInit();
            ((ISupportInitialize)CmbAcc.Properties).BeginInit();
            ((ISupportInitialize)layoutControlGroup1).BeginInit();
            ((ISupportInitialize)itemLoad).BeginInit();
            ((ISupportInitialize)itemGrid).BeginInit();
            ((ISupportInitialize)itemClear).BeginInit();
            ((ISupportInitialize)itemSave).BeginInit();
            ((ISupportInitialize)itemPaste).BeginInit();
            ((ISupportInitialize)layoutControlItem1).BeginInit();
            ((ISupportInitialize)layoutControlItem2).BeginInit();
            ((ISupportInitialize)itemAsOf).BeginInit();
            ((ISupportInitialize)itemYear).BeginInit();
            SuspendLayout();
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(LkpYear);
            layoutControl1.Controls.Add(DtAsOf);
            layoutControl1.Controls.Add(BtnLoad);
            layoutControl1.Controls.Add(BtnSave);
            layoutControl1.Controls.Add(BtnClearYear);
            layoutControl1.Controls.Add(BtnPaste);
            layoutControl1.Controls.Add(Gc);
            layoutControl1.Controls.Add(ChkHideIsMain);
            layoutControl1.Controls.Add(CmbAcc);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new System.Drawing.Point(0, 0);
            layoutControl1.Name = Config.NameLayoutControl;
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = layoutControlGroup1;
            layoutControl1.Size = new System.Drawing.Size(1100, 700);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = Config.NameLayoutControl;
            // 
            // LkpYear
            // 
            LkpYear.Location = new System.Drawing.Point(817, 16);
            LkpYear.Name = Config.NameLkpYear;
            LkpYear.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            LkpYear.Properties.Appearance.Options.UseFont = true;
            LkpYear.Properties.NullText = UiStrings.EmptyValueText();
            LkpYear.Properties.ShowHeader = false;
            LkpYear.Size = new System.Drawing.Size(220, 38);
            LkpYear.StyleController = layoutControl1;
            LkpYear.TabIndex = 4;
            LkpYear.EditValueChanged += LkpYear_EditValueChanged;
            // 
            // DtAsOf
            // 
            DtAsOf.EditValue = new DateTime(2026, 2, 22, 0, 0, 0, 0);
            DtAsOf.Location = new System.Drawing.Point(571, 16);
            DtAsOf.Name = Config.NameDtAsOf;
            DtAsOf.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            DtAsOf.Properties.Appearance.Options.UseFont = true;
            DtAsOf.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            DtAsOf.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            DtAsOf.Size = new System.Drawing.Size(185, 38);
            DtAsOf.StyleController = layoutControl1;
            DtAsOf.TabIndex = 5;
            // 
            // BtnLoad
            // 
            BtnLoad.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            BtnLoad.Appearance.Options.UseFont = true;
            BtnLoad.Location = new System.Drawing.Point(817, 60);
            BtnLoad.Name = Config.NameBtnLoad;
            BtnLoad.Size = new System.Drawing.Size(267, 30);
            BtnLoad.StyleController = layoutControl1;
            BtnLoad.TabIndex = 6;
            BtnLoad.Text = Config.TextBtnLoad;
            BtnLoad.Click += BtnLoad_Click;
            // 
            // BtnSave
            // 
            BtnSave.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            BtnSave.Appearance.Options.UseFont = true;
            BtnSave.Location = new System.Drawing.Point(571, 60);
            BtnSave.Name = Config.NameBtnSave;
            BtnSave.Size = new System.Drawing.Size(240, 30);
            BtnSave.StyleController = layoutControl1;
            BtnSave.TabIndex = 7;
            BtnSave.Text = Config.TextBtnSave;
            BtnSave.Click += BtnSave_Click;
            // 
            // BtnClearYear
            // 
            BtnClearYear.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            BtnClearYear.Appearance.Options.UseFont = true;
            BtnClearYear.Location = new System.Drawing.Point(16, 60);
            BtnClearYear.Name = Config.NameBtnClearYear;
            BtnClearYear.Size = new System.Drawing.Size(272, 30);
            BtnClearYear.StyleController = layoutControl1;
            BtnClearYear.TabIndex = 9;
            BtnClearYear.Text = Config.TextBtnClearYear;
            BtnClearYear.Click += BtnClearYear_Click;
            // 
            // BtnPaste
            // 
            BtnPaste.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            BtnPaste.Appearance.Options.UseFont = true;
            BtnPaste.Location = new System.Drawing.Point(294, 60);
            BtnPaste.Name = Config.NameBtnPaste;
            BtnPaste.Size = new System.Drawing.Size(271, 30);
            BtnPaste.StyleController = layoutControl1;
            BtnPaste.TabIndex = 8;
            BtnPaste.Text = Config.TextBtnPaste;
            BtnPaste.Click += BtnPaste_Click;
            // 
            // Gc
            // 
            Gc.Location = new System.Drawing.Point(16, 96);
            Gc.MainView = Gv;
            Gc.Name = Config.NameGc;
            Gc.RepositoryItems.AddRange(new RepositoryItem[] { repBalance });
            Gc.Size = new System.Drawing.Size(1068, 588);
            Gc.TabIndex = 10;
            Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { Gv });
            // 
            // Gv
            // 
            Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            Gv.Appearance.HeaderPanel.Options.UseFont = true;
            Gv.Appearance.Row.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            Gv.Appearance.Row.Options.UseFont = true;
            Gv.GridControl = Gc;
            Gv.Name = Config.NameGv;
            Gv.OptionsView.ColumnAutoWidth = false;
            Gv.OptionsView.ShowGroupPanel = false;
            // 
            // repBalance
            // 
            repBalance.AutoHeight = false;
            repBalance.Mask.EditMask = Config.MoneyEditMask;
            repBalance.MaxValue = new decimal(new int[] { -1, -1, -1, 0 });
            repBalance.MinValue = new decimal(new int[] { -1, -1, -1, int.MinValue });
            repBalance.Name = Config.NameRepBalance;
            // 
            // ChkHideIsMain
            // 
            ChkHideIsMain.Location = new System.Drawing.Point(16, 16);
            ChkHideIsMain.Name = Config.NameChkHideIsMain;
            ChkHideIsMain.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            ChkHideIsMain.Properties.Appearance.Options.UseFont = true;
            ChkHideIsMain.Properties.Caption = Config.CaptionChkHideIsMain;
            ChkHideIsMain.Size = new System.Drawing.Size(272, 27);
            ChkHideIsMain.StyleController = layoutControl1;
            ChkHideIsMain.TabIndex = 11;
            ChkHideIsMain.CheckedChanged += ChkHideIsMain_CheckedChanged;
            // 
            // CmbAcc
            // 
            CmbAcc.Location = new System.Drawing.Point(294, 16);
            CmbAcc.Name = Config.NameCmbAcc;
            CmbAcc.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            CmbAcc.Properties.Appearance.Options.UseFont = true;
            CmbAcc.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            CmbAcc.Size = new System.Drawing.Size(224, 38);
            CmbAcc.StyleController = layoutControl1;
            CmbAcc.TabIndex = 12;
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            layoutControlGroup1.GroupBordersVisible = false;
            layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[]
            {
                itemLoad,
                itemGrid,
                itemClear,
                itemSave,
                itemPaste,
                layoutControlItem1,
                layoutControlItem2,
                itemAsOf,
                itemYear
            });
            layoutControlGroup1.Name = Config.NameLayoutGroupRoot;
            layoutControlGroup1.Size = new System.Drawing.Size(1100, 700);
            // 
            // itemLoad
            // 
            itemLoad.Control = BtnLoad;
            itemLoad.Location = new System.Drawing.Point(801, 44);
            itemLoad.Name = Config.NameItemLoad;
            itemLoad.Size = new System.Drawing.Size(273, 36);
            itemLoad.TextVisible = false;
            // 
            // itemGrid
            // 
            itemGrid.Control = Gc;
            itemGrid.Location = new System.Drawing.Point(0, 80);
            itemGrid.Name = Config.NameItemGrid;
            itemGrid.Size = new System.Drawing.Size(1074, 594);
            itemGrid.TextVisible = false;
            // 
            // itemClear
            // 
            itemClear.Control = BtnClearYear;
            itemClear.Location = new System.Drawing.Point(0, 44);
            itemClear.Name = Config.NameItemClear;
            itemClear.Size = new System.Drawing.Size(278, 36);
            itemClear.TextVisible = false;
            // 
            // itemSave
            // 
            itemSave.Control = BtnSave;
            itemSave.Location = new System.Drawing.Point(555, 44);
            itemSave.Name = Config.NameItemSave;
            itemSave.Size = new System.Drawing.Size(246, 36);
            itemSave.TextVisible = false;
            // 
            // itemPaste
            // 
            itemPaste.Control = BtnPaste;
            itemPaste.Location = new System.Drawing.Point(278, 44);
            itemPaste.Name = Config.NameItemPaste;
            itemPaste.Size = new System.Drawing.Size(277, 36);
            itemPaste.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            layoutControlItem1.Control = ChkHideIsMain;
            layoutControlItem1.Location = new System.Drawing.Point(0, 0);
            layoutControlItem1.MinSize = new System.Drawing.Size(94, 28);
            layoutControlItem1.Name = Config.NameLayoutItem1;
            layoutControlItem1.Size = new System.Drawing.Size(278, 44);
            layoutControlItem1.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem2
            // 
            layoutControlItem2.AppearanceItemCaption.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            layoutControlItem2.AppearanceItemCaption.Options.UseFont = true;
            layoutControlItem2.Control = CmbAcc;
            layoutControlItem2.Location = new System.Drawing.Point(278, 0);
            layoutControlItem2.Name = Config.NameLayoutItem2;
            layoutControlItem2.Size = new System.Drawing.Size(277, 44);
            layoutControlItem2.Text = Config.TextLayoutItemAccountType;
            // 
            // itemAsOf
            // 
            itemAsOf.AppearanceItemCaption.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            itemAsOf.AppearanceItemCaption.Options.UseFont = true;
            itemAsOf.Control = DtAsOf;
            itemAsOf.Location = new System.Drawing.Point(555, 0);
            itemAsOf.Name = Config.NameItemAsOf;
            itemAsOf.Size = new System.Drawing.Size(246, 44);
            itemAsOf.Text = Config.TextItemAsOf;
            itemAsOf.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            itemAsOf.TextToControlDistance = 5;
            // 
            // itemYear
            // 
            itemYear.AppearanceItemCaption.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            itemYear.AppearanceItemCaption.Options.UseFont = true;
            itemYear.Control = LkpYear;
            itemYear.Location = new System.Drawing.Point(801, 0);
            itemYear.Name = Config.NameItemYear;
            itemYear.Size = new System.Drawing.Size(273, 44);
            itemYear.Text = Config.TextItemYear;
            // 
            // FrmManualOpeningBalances
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7f, 14f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1100, 700);
            Controls.Add(layoutControl1);
            Name = Config.FormNameManualOpeningBalances;
            RightToLeft = RightToLeft.Yes;
            Text = Config.FormTitleDesigner;
            ((ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)LkpYear.Properties).EndInit();
            ((ISupportInitialize)DtAsOf.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)DtAsOf.Properties).EndInit();
            ((ISupportInitialize)Gc).EndInit();
            ((ISupportInitialize)Gv).EndInit();
            ((ISupportInitialize)repBalance).EndInit();
            ((ISupportInitialize)ChkHideIsMain.Properties).EndInit();
            ((ISupportInitialize)CmbAcc.Properties).EndInit();
            ((ISupportInitialize)layoutControlGroup1).EndInit();
            ((ISupportInitialize)itemLoad).EndInit();
            ((ISupportInitialize)itemGrid).EndInit();
            ((ISupportInitialize)itemClear).EndInit();
            ((ISupportInitialize)itemSave).EndInit();
            ((ISupportInitialize)itemPaste).EndInit();
            ((ISupportInitialize)layoutControlItem1).EndInit();
            ((ISupportInitialize)layoutControlItem2).EndInit();
            ((ISupportInitialize)itemAsOf).EndInit();
            ((ISupportInitialize)itemYear).EndInit();
            ResumeLayout(false);
        }
        #endregion
    }
}
