/*
 * Previews and posts a currency revaluation as of a chosen date. On load the form fetches its
 * permission record, closes if viewing is denied, then resolves the fiscal year and sets which
 * buttons and grid cells are usable. Preview resolves the fiscal year from the date, asks
 * CurrencyRevaluationService for a DataTable and binds it to a grid whose columns were built once
 * in ConfigureLookAndFeel. Post rechecks permission, remembers the ticked rows by account and
 * currency, rebuilds the preview, restores those ticks and hands the table to the service with the
 * notes and current user. After every bind the summary label recounts the ticked rows and their
 * net difference.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using RalveDor.Classes;

namespace RalveDor.AppForms.Settings
{
    public class FrmCurrencyRevaluation : MelroliaFormBase
    {
        private const string ThisForm = nameof(FrmCurrencyRevaluation);

        private readonly CurrencyRevaluationService _service;
        /// <summary>
        /// Loaded in the Load handler; while it is null, the preview button stays disabled because
        /// its check needs CanView to be true.
        /// </summary>
        private RalveDor.Permission.PermissionRecord _pr;
        /// <summary>
        /// Replaced wholesale on each LoadPreview, so any ticks not captured beforehand are lost.
        /// </summary>
        private DataTable _preview;
        /// <summary>
        /// Resolved from the date editor; zero or less means the date falls in no fiscal year,
        /// which blocks preview and post.
        /// </summary>
        private int _fiscalYearId;

        private System.ComponentModel.IContainer components;
        private PanelControl pnlRoot;
        private PanelControl pnlTop;
        private LabelControl lblDate;
        private LabelControl lblNotes;
        private DateEdit _dtAsOf;
        private MemoEdit _txtNotes;
        private LabelControl _lblSummary;
        private SimpleButton _btnPreview;
        private SimpleButton _btnPost;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;

        private bool CanPostRevaluationDirect => _pr?.CanPost == true || _pr?.CanApprove == true;
        /// <summary>
        /// Unlike a plain flag check, this goes through PermissionUI with the RequireSupervisorEdit
        /// flag as well as CanPost or CanApprove; it drives both the post button and grid editing.
        /// </summary>
        private bool CanPostRevaluation => RalveDor.Permission.PermissionUI.HasDirectOrSupervisor(_pr, x => x.CanPost || x.CanApprove, x => x.RequireSupervisorEdit);

        /// <summary>
        /// Called after every bind as well as on load, because the selection column only exists
        /// once ConfigureLookAndFeel has run and its editability must follow the post right.
        /// </summary>
        private void RefreshPermissionState()
        {
            if (_btnPreview != null) _btnPreview.Enabled = _pr?.CanView == true;
            if (_btnPost != null) _btnPost.Enabled = CanPostRevaluation;
            if (_view != null)
            {
                // Looking the column up by field name and skipping it when absent keeps this
                // callable before columns exist.
                var selectCol = _view.Columns.ColumnByFieldName("سطر انتخاب");
                if (selectCol != null)
                {
                    selectCol.OptionsColumn.AllowEdit = CanPostRevaluation;
                    selectCol.OptionsColumn.ReadOnly = !CanPostRevaluation;
                }
                _view.OptionsBehavior.ReadOnly = !CanPostRevaluation;
            }
        }
        /// <summary>
        /// Returns false when posting is refused; the refusal text reaches the user through the
        /// callback as a warning box owned by this form.
        /// </summary>
        private bool EnsurePostAllowed()
        {
            return RalveDor.Permission.PermissionUI.EnsureAllowed(_pr, x => x.CanPost || x.CanApprove, x => x.RequireSupervisorEdit,
                nameof(FrmCurrencyRevaluation), "تثبيت", this, msg =>
                {
                    MessageBox.Show(this, msg, "عرض", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
        }
        public FrmCurrencyRevaluation()
        {
            // Must run before ConfigureLookAndFeel, which configures _view and would fail on a
            // null view.
            InitializeComponent();
            _service = new CurrencyRevaluationService(null);
            ConfigureLookAndFeel();
        }

        private void FrmCurrencyRevaluation_Load(object sender, EventArgs e)
        {
            _pr = RalveDor.Permission.PermissionService.For(this.Name);
            // A missing record does not close the form; only an explicit lack of view right does.
            if (_pr != null && !_pr.CanView)
            {
                MessageBox.Show("لا تملك صلاحية عرض هذه الشاشة.", "عرض", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }
            UpdateResolvedFiscalYear();
            RefreshPermissionState();
            UpdateSummary();
        }

        private void _btnPreview_Click(object sender, EventArgs e)
        {
            try
            {
                LoadPreview(null);
            }
            catch (Exception ex)
            {
                HandleException(ex, Models.DaqiqErrorCategory.Currency, "Preview Currency Revaluation", "فشل تحضير إعادة التقييم.", null);
            }
        }

        /// <summary>
        /// Flow: permission gate, capture ticks, rebuild the preview so figures match the current
        /// date, restore ticks, require at least one ticked row, then post.
        /// </summary>
        private void _btnPost_Click(object sender, EventArgs e)
        {
            if (!EnsurePostAllowed()) return;
            try
            {
                var existingSelections = CaptureSelectionState();
                // False means no fiscal year was found; the warning was already shown inside
                // LoadPreview.
                if (!LoadPreview(existingSelections)) return;

                if (_preview == null || _preview.Rows.Count == 0)
                {
                    MessageBox.Show("لا توجد بيانات لاحتسابها.", "عرض", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Rows removed from the table are skipped so their values are not read.
                var selectedCount = _preview.AsEnumerable().Count(r => r.RowState != DataRowState.Deleted && IsChecked(r["سطر انتخاب"]));
                if (selectedCount <= 0)
                {
                    MessageBox.Show("قم باستثناء الصفر الزائد أولاً قبل التثبيت.", "عرض", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                UpdateResolvedFiscalYear();
                // The time part is dropped from the date, and blank notes are sent as null rather
                // than an empty string.
                var result = _service.Post(_dtAsOf.DateTime.Date, _fiscalYearId, null,
                    string.IsNullOrWhiteSpace(_txtNotes.Text) ? null : _txtNotes.Text.Trim(), _preview, global::App.AppSettings2.Default.CurrentUserID);

                MessageBox.Show(
                    $"تم تثبيت إعادة التقييم بنجاح.\nالرمز: {result.RunCode}\nالقيد: {result.RegHeadCode}\nعدد الحركات: {result.RowsCount}",
                    "عرض", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads without the captured ticks, so the grid shows whatever selection the
                // service returns for a fresh preview.
                LoadPreview(null);
            }
            catch (Exception ex)
            {
                HandleException(ex, Models.DaqiqErrorCategory.Currency, "Post Currency Revaluation", "فشل تثبيت إعادة التقييم.", null);
            }
        }

        private void UpdateResolvedFiscalYear()
        {
            _fiscalYearId = _service.ResolveFiscalYearId(_dtAsOf.DateTime.Date);
        }

        /// <summary>
        /// Returns false only when the date resolves to no fiscal year; otherwise the new table is
        /// built, earlier ticks reapplied, then bound.
        /// </summary>
        private bool LoadPreview(Dictionary<string, bool> existingSelections)
        {
            UpdateResolvedFiscalYear();

            if (_fiscalYearId <= 0)
            {
                MessageBox.Show("تاريخ التقييم لا يقع ضمن أي سنة مالية نشطة.", "عرض", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            _preview = _service.BuildPreview(_dtAsOf.DateTime.Date, _fiscalYearId, null);
            ApplySelectionState(existingSelections);
            BindPreview();
            return true;
        }

        /// <summary>
        /// The dictionary ignores case in its keys; an empty one is returned when nothing has been
        /// previewed yet.
        /// </summary>
        private Dictionary<string, bool> CaptureSelectionState()
        {
            var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (_preview == null)
                return result;

            foreach (DataRow row in _preview.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                result[GetRowKey(row)] = IsChecked(row["سطر انتخاب"]);
            }

            return result;
        }

        /// <summary>
        /// Rows whose key was not captured keep the selection value the service gave them.
        /// </summary>
        private void ApplySelectionState(Dictionary<string, bool> existingSelections)
        {
            if (_preview == null || existingSelections == null || existingSelections.Count == 0)
                return;

            foreach (DataRow row in _preview.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                if (existingSelections.TryGetValue(GetRowKey(row), out var selected))
                    row["سطر انتخاب"] = selected;
            }
        }

        /// <summary>
        /// Example: AccountID 15 and CurrencyID 2 give the key "15-2"; one key per account and
        /// currency pair.
        /// </summary>
        private static string GetRowKey(DataRow row)
        {
            return string.Format("{0}-{1}", AsInt(row["AccountID"]), AsInt(row["CurrencyID"]));
        }
        /// <summary>
        /// The ID and flag fields are hidden only if the view holds such columns; HideColumn
        /// ignores missing ones.
        /// </summary>
        private void BindPreview()
        {
            _grid.DataSource = _preview;
            HideColumn("AccountID");
            HideColumn("CurrencyID");
            HideColumn("RowFlag");
            MelroliaUiPerformanceHelper.SafeBestFitColumns(_view, "إعادة تقييم العملات", 100);
            RefreshPermissionState();
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            // The total counts every row in the table, while the ticked count and the net skip
            // deleted rows.
            int totalRows = _preview?.Rows.Count ?? 0;
            int selectedRows = _preview?.AsEnumerable().Count(r => r.RowState != DataRowState.Deleted && IsChecked(r["سطر انتخاب"])) ?? 0;
            // The net sums the revaluation difference of ticked rows only; with ticked rows of
            // 12.5 and -2.25 it shows 10.2500.
            decimal net = _preview?.AsEnumerable().Where(r => r.RowState != DataRowState.Deleted && IsChecked(r["سطر انتخاب"])).Sum(r => AsDecimal(r["فرق إعادة التقييم"])) ?? 0m;
            _lblSummary.Text = $"السنة المالية النشطة: {_fiscalYearId} | عدد الحسابات المقيّمة: {totalRows} | المحدد للتثبيت: {selectedRows} | صافي الفروقات: {net:N4}";
        }

        #region إعداد الشبكة
        /// <summary>
        /// Clears any designer columns and defines the visible grid layout; only the selection
        /// column is editable, and the balance and difference columns get a summed footer.
        /// </summary>
        private void ConfigureLookAndFeel()
        {
            _view.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            _view.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;

            _view.Columns.Clear();

            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ShowFooter = true;
            _view.OptionsView.ColumnAutoWidth = false;
            _view.OptionsBehavior.Editable = true;
            _view.OptionsSelection.MultiSelect = true;
            _view.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.RowSelect;

            AddVisibleColumn("سطر انتخاب", "تحديد", 70, DevExpress.Data.UnboundColumnType.Bound, true);
            AddVisibleColumn("AccountCode", "رمز الحساب", 120);
            AddVisibleColumn("AccountName", "اسم الحساب", 250);
            AddVisibleColumn("CurrencyCode", "العملة", 90);
            AddVisibleColumn("BalanceBase", "الرصيد", 130, DevExpress.Data.UnboundColumnType.Bound, false, DevExpress.Utils.FormatType.Numeric, "n4", true);
            AddVisibleColumn("BalanceCurrency", "الرصيد (عملة)", 150, DevExpress.Data.UnboundColumnType.Bound, false, DevExpress.Utils.FormatType.Numeric, "n4", true);
            AddVisibleColumn("NewRate", "سعر الصرف", 130, DevExpress.Data.UnboundColumnType.Bound, false, DevExpress.Utils.FormatType.Numeric, "n6", false);
            AddVisibleColumn("بعد التقييم", "التقييم (عملة)", 150, DevExpress.Data.UnboundColumnType.Bound, false, DevExpress.Utils.FormatType.Numeric, "n4", true);
            AddVisibleColumn("فرق إعادة التقييم", "فارق التقييم", 130, DevExpress.Data.UnboundColumnType.Bound, false, DevExpress.Utils.FormatType.Numeric, "n4", true);
            AddVisibleColumn("CurchangeBook", "نوع الحركة", 130, DevExpress.Data.UnboundColumnType.Bound, false);
        }

        /// <summary>
        /// Sets ReadOnly as the inverse of allowEdit so both flags always agree; a format string is
        /// applied only when a format type is given.
        /// </summary>
        private void AddVisibleColumn(string fieldName, string caption, int width,
            DevExpress.Data.UnboundColumnType unType = DevExpress.Data.UnboundColumnType.Bound,
            bool allowEdit = false,
            DevExpress.Utils.FormatType formatType = DevExpress.Utils.FormatType.None,
            string formatString = null,
            bool isSummary = false)
        {
            var col = _view.Columns.AddVisible(fieldName, caption);
            col.Width = width;
            col.OptionsColumn.AllowEdit = allowEdit;
            col.OptionsColumn.ReadOnly = !allowEdit;
            col.UnboundType = unType;

            if (formatType != DevExpress.Utils.FormatType.None)
            {
                col.DisplayFormat.FormatType = formatType;
                col.DisplayFormat.FormatString = formatString ?? string.Empty;
            }

            if (isSummary)
            {
                col.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
                col.SummaryItem.DisplayFormat = "{0:n4}";
            }
        }

        /// <summary>
        /// Does nothing when the field has no column in the view.
        /// </summary>
        private void HideColumn(string fieldName)
        {
            var col = _view.Columns.ColumnByFieldName(fieldName);
            if (col != null) col.Visible = false;
        }
        #endregion

        private static string AsString(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Accepts booleans, "true"/"false" text, or numbers where any nonzero value counts as
        /// ticked; "1" is true, "0.00" is false, and other text such as "yes" is false.
        /// </summary>
        private static bool IsChecked(object value)
        {
            if (value == null || value == DBNull.Value) return false;
            if (value is bool b) return b;
            var text = AsString(value);
            if (text.Length == 0) return false;
            if (bool.TryParse(text, out var parsedBool)) return parsedBool;
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var number)) return number != 0m;
            return false;
        }

        /// <summary>
        /// Null, DBNull, empty or unparsable values fall back, by default to zero; text is parsed
        /// with the invariant culture.
        /// </summary>
        private static decimal AsDecimal(object value, decimal fallback = 0m)
        {
            if (value == null || value == DBNull.Value) return fallback;
            if (value is decimal dec) return dec;
            var text = AsString(value);
            if (text.Length == 0) return fallback;
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Text such as "12.0" parses directly as an int; "12.5" fails that and goes through
        /// decimal, rounding to even, so 12.5 gives 12 and 13.5 gives 14.
        /// </summary>
        private static int AsInt(object value, int fallback = 0)
        {
            if (value == null || value == DBNull.Value) return fallback;
            if (value is int i) return i;
            var text = AsString(value);
            if (text.Length == 0) return fallback;
            if (int.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedInt)) return parsedInt;
            // The range check keeps the cast from overflowing; values outside int range return the
            // fallback.
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedDecimal) &&
                parsedDecimal >= int.MinValue && parsedDecimal <= int.MaxValue)
                return (int)decimal.Round(parsedDecimal, MidpointRounding.ToEven);
            return fallback;
        }

        /// <summary>
        /// Only the container's components are disposed here; the base class handles the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is added to the root panel first so it fills the area left after the top panel
        /// and the bottom summary label are docked; the form is laid out right to left and opens
        /// maximized.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlRoot = new PanelControl();
            this._grid = new DevExpress.XtraGrid.GridControl();
            this._view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this._lblSummary = new LabelControl();
            this.pnlTop = new PanelControl();
            this._btnPost = new SimpleButton();
            this._btnPreview = new SimpleButton();
            this.lblNotes = new LabelControl();
            this._txtNotes = new MemoEdit();
            this.lblDate = new LabelControl();
            this._dtAsOf = new DateEdit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlRoot)).BeginInit();
            this.pnlRoot.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlTop)).BeginInit();
            this.pnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._txtNotes.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtAsOf.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtAsOf.Properties.CalendarTimeProperties)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlRoot
            // 
            this.pnlRoot.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlRoot.Controls.Add(this._grid);
            this.pnlRoot.Controls.Add(this._lblSummary);
            this.pnlRoot.Controls.Add(this.pnlTop);
            this.pnlRoot.Dock = DockStyle.Fill;
            this.pnlRoot.Location = new Point(0, 0);
            this.pnlRoot.Name = "pnlRoot";
            this.pnlRoot.Size = new Size(1364, 768);
            this.pnlRoot.TabIndex = 0;
            // 
            // _grid
            // 
            this._grid.Dock = DockStyle.Fill;
            this._grid.Location = new Point(0, 126);
            this._grid.MainView = this._view;
            this._grid.Name = "_grid";
            this._grid.Size = new Size(1364, 616);
            this._grid.TabIndex = 1;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._view });
            // 
            // _view
            // 
            this._view.Appearance.HeaderPanel.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this._view.Appearance.HeaderPanel.Options.UseFont = true;
            this._view.Appearance.Row.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this._view.Appearance.Row.Options.UseFont = true;
            this._view.GridControl = this._grid;
            this._view.Name = "_view";
            this._view.OptionsView.ShowGroupPanel = false;
            // 
            // _lblSummary
            // 
            this._lblSummary.Appearance.Options.UseFont = true;
            this._lblSummary.Appearance.Options.UseTextOptions = true;
            this._lblSummary.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this._lblSummary.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this._lblSummary.AutoSizeMode = LabelAutoSizeMode.None;
            this._lblSummary.Dock = DockStyle.Bottom;
            this._lblSummary.Location = new Point(0, 742);
            this._lblSummary.Name = "_lblSummary";
            this._lblSummary.Padding = new Padding(10, 4, 10, 4);
            this._lblSummary.Size = new Size(1364, 26);
            this._lblSummary.TabIndex = 6;
            this._lblSummary.Text = string.Empty;
            // 
            // pnlTop
            // 
            this.pnlTop.Controls.Add(this._btnPost);
            this.pnlTop.Controls.Add(this._btnPreview);
            this.pnlTop.Controls.Add(this.lblNotes);
            this.pnlTop.Controls.Add(this._txtNotes);
            this.pnlTop.Controls.Add(this.lblDate);
            this.pnlTop.Controls.Add(this._dtAsOf);
            this.pnlTop.Dock = DockStyle.Top;
            this.pnlTop.Location = new Point(0, 0);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Size = new Size(1364, 126);
            this.pnlTop.TabIndex = 0;
            // 
            // _btnPost
            // 
            this._btnPost.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this._btnPost.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this._btnPost.Appearance.Options.UseFont = true;
            this._btnPost.Location = new Point(1208, 79);
            this._btnPost.Name = "_btnPost";
            this._btnPost.Size = new Size(117, 34);
            this._btnPost.TabIndex = 4;
            this._btnPost.Text = "تثبيت";
            this._btnPost.Click += new EventHandler(this._btnPost_Click);
            // 
            // _btnPreview
            // 
            this._btnPreview.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this._btnPreview.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this._btnPreview.Appearance.Options.UseFont = true;
            this._btnPreview.Location = new Point(1088, 79);
            this._btnPreview.Name = "_btnPreview";
            this._btnPreview.Size = new Size(114, 34);
            this._btnPreview.TabIndex = 3;
            this._btnPreview.Text = "معاينة";
            this._btnPreview.Click += new EventHandler(this._btnPreview_Click);
            // 
            // lblNotes
            // 
            this.lblNotes.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblNotes.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.lblNotes.Appearance.Options.UseFont = true;
            this.lblNotes.Appearance.Options.UseTextOptions = true;
            this.lblNotes.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.lblNotes.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblNotes.Location = new Point(515, 12);
            this.lblNotes.Name = "lblNotes";
            this.lblNotes.Size = new Size(553, 19);
            this.lblNotes.TabIndex = 2;
            this.lblNotes.Text = "ملاحظات";
            // 
            // _txtNotes
            // 
            this._txtNotes.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this._txtNotes.EditValue = string.Empty;
            this._txtNotes.Location = new Point(515, 35);
            this._txtNotes.Name = "_txtNotes";
            this._txtNotes.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this._txtNotes.Properties.Appearance.Options.UseFont = true;
            this._txtNotes.Size = new Size(553, 78);
            this._txtNotes.TabIndex = 2;
            // 
            // lblDate
            // 
            this.lblDate.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblDate.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.lblDate.Appearance.Options.UseFont = true;
            this.lblDate.Appearance.Options.UseTextOptions = true;
            this.lblDate.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.lblDate.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblDate.Location = new Point(1269, 12);
            this.lblDate.Name = "lblDate";
            this.lblDate.Size = new Size(56, 19);
            this.lblDate.TabIndex = 0;
            this.lblDate.Text = "التاريخ";
            // 
            // _dtAsOf
            // 
            this._dtAsOf.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this._dtAsOf.EditValue = null;
            this._dtAsOf.Location = new Point(1088, 36);
            this._dtAsOf.Name = "_dtAsOf";
            this._dtAsOf.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this._dtAsOf.Properties.Appearance.Options.UseFont = true;
            this._dtAsOf.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtAsOf.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtAsOf.Size = new Size(237, 38);
            this._dtAsOf.TabIndex = 1;
            // 
            // FrmCurrencyRevaluation
            // 
            this.Appearance.Options.UseFont = true;
            this.AutoScaleDimensions = new SizeF(7F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1364, 768);
            this.Controls.Add(this.pnlRoot);
            this.Font = new Font("Tahoma", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Name = "FrmCurrencyRevaluation";
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = string.Empty;
            this.WindowState = FormWindowState.Maximized;
            this.Load += new EventHandler(this.FrmCurrencyRevaluation_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pnlRoot)).EndInit();
            this.pnlRoot.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlTop)).EndInit();
            this.pnlTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._txtNotes.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtAsOf.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtAsOf.Properties)).EndInit();
            this.ResumeLayout(false);
        }

    }
}
