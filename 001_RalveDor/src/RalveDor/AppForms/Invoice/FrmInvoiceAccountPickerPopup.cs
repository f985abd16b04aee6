/*
 * Shows a borderless modal grid of accounts copied from a caller's DataTable and returns the one
 * the user confirms as an InvoiceAccountPickerResult. The constructor copies the table and asks
 * InvoiceAccountNaturePolicy for a row filter that fits the invoice type. It then builds the
 * controls and grid before running the first filter. Each search edit or show-all toggle rebuilds
 * a single DataView.RowFilter, focuses the first row and refreshes the summary. Double-click, the
 * approve button or Enter confirm the focused row, possibly after a nature-mismatch warning, and
 * close with OK; Esc or cancel close with Cancel.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.Classes;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Modern account picker for invoice screens. Typing instantly filters the visible grid,
    /// double-click/Enter selects, Esc cancels.
    /// </summary>
    public sealed class FrmInvoiceAccountPickerPopup : XtraForm
    {
        /// <summary>
        /// Private copy of the caller's table, so filtering and any column added by the nature
        /// policy never touch the caller's data.
        /// </summary>
        private readonly DataTable _source;
        /// <summary>
        /// Single view bound to the grid; its RowFilter is rewritten in full by ApplyFilter each
        /// time, never appended to.
        /// </summary>
        private readonly DataView _view;
        private readonly string _title;
        private readonly string _hint;
        /// <summary>
        /// Account to focus when the form loads; null or any value of zero or less means no initial
        /// focus.
        /// </summary>
        private readonly int? _initialAccountId;

        /// <summary>نوع الفاتورة — لإظهار/استبعاد الحسابات حسب طبيعة كل نوع.</summary>
        private readonly int _invoiceType;
        /// <summary>فلتر طبيعة الحساب للعرض الحالي (مستخرج من InvoiceAccountNaturePolicy)، أو فراغ إن لم يُجدّ فلتر.</summary>
        private readonly string _natureFilter;
        /// <summary>هل المجموعة الطبيعية فارغة تلقائياً (لا حساب مطابق)؟ تحدد تفعيل «عرض الكل» افتراضياً.</summary>
        private readonly bool _naturalSetIsEmpty;
        /// <summary>
        /// Created only when a nature filter exists, so it stays null otherwise and every read goes
        /// through ShowAllAccounts.
        /// </summary>
        private CheckEdit chkShowAll;
        /// <summary>
        /// Raised while the checkbox gets its default state, so that assignment does not count as a
        /// user toggle.
        /// </summary>
        private bool _suppressShowAllEvent;

        private System.ComponentModel.IContainer components;
        private PanelControl pnlHeader;
        private LabelControl lblTitle;
        private LabelControl lblHint;
        private TextEdit txtSearch;
        private GridControl gc;
        private GridView gv;
        private PanelControl pnlFooter;
        private LabelControl lblSummary;
        private SimpleButton btnApprove;
        private SimpleButton btnCancel;

        /// <summary>
        /// Stays null unless ConfirmSelection finishes with OK; the mismatch path resets it to
        /// null.
        /// </summary>
        public InvoiceAccountPickerResult Result { get; private set; }

        public FrmInvoiceAccountPickerPopup() : this(null, null, null, null)
        {
        }

        /// <summary>
        /// Setup order matters: the nature column and filter must exist before BuildExtraControls
        /// decides whether to add the checkbox. InitializeComponent must create pnlFooter and the
        /// labels before they are used. ApplyFilter needs the grid bound and the checkbox state
        /// known.
        /// </summary>
        public FrmInvoiceAccountPickerPopup(DataTable source, string title, string hint, int? initialAccountId = null,
            int invoiceType = -1)
        {
            // A null source gives an empty table, so the grid opens with no rows instead of
            // failing.
            _source = source?.Copy() ?? new DataTable();
            _view = new DataView(_source);
            _title = string.IsNullOrWhiteSpace(title) ? "اختر الحساب" : title.Trim();
            _hint = string.IsNullOrWhiteSpace(hint) ? CApp_Invoice_StockAccount_CategoryMessages.AccountPopupHintDefault : hint.Trim();
            _initialAccountId = initialAccountId;

            // فلترة افتراضية حسب طبيعة نوع الفاتورة، مع قابلية العرض الكامل.
            _invoiceType = invoiceType;
            InvoiceAccountNaturePolicy.EnsureNatureColumn(_source);
            // Only a positive initial id is passed to the policy; null, 0 or -5 all become 0.
            int preferAccountId = initialAccountId.HasValue && initialAccountId.Value > 0 ? initialAccountId.Value : 0;
            _natureFilter = InvoiceAccountNaturePolicy.BuildDataViewRowFilter(invoiceType, preferAccountId);
            // True only when a nature filter exists and no row matches it. In that case the
            // show-all box starts checked, so the grid does not open empty.
            _naturalSetIsEmpty = _natureFilter.Length > 0 &&
                InvoiceAccountNaturePolicy.CountMatching(_source, invoiceType, preferAccountId) == 0;

            InitializeComponent();
            BuildExtraControls();
            ApplyBaseLayout();
            ConfigureGrid();
            ApplyFilter();
        }

        /// <summary>
        /// Static entry point; it only forwards every argument to InvoiceAccountPickerWindow.Pick
        /// and returns that result.
        /// </summary>
        public static InvoiceAccountPickerResult Pick(IWin32Window owner, DataTable source, string title, string hint,
            int? initialAccountId = null, int invoiceType = -1)
        {
            return InvoiceAccountPickerWindow.Pick(owner, source, title, hint, initialAccountId, invoiceType);
        }

        private void BuildExtraControls()
        {
            // Without a nature filter there is nothing to switch off, so no show-all checkbox is
            // created.
            if (_natureFilter.Length == 0) return;
            chkShowAll = new CheckEdit
            {
                Name = "chkInvoiceAccountPickerShowAll",
                Dock = DockStyle.Left,
                Width = 210,
                RightToLeft = RightToLeft.Yes,
                ToolTip = CApp_Invoice_StockAccount_CategoryMessages.AccountPickerShowAllTooltip
            };
            chkShowAll.Properties.Caption = CApp_Invoice_StockAccount_CategoryMessages.AccountPickerShowAllCaption;
            chkShowAll.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            chkShowAll.Properties.Appearance.Options.UseFont = true;
            _suppressShowAllEvent = true;
            // The box starts checked only in the empty-natural-set case. The handler is attached
            // after this, so the default alone never triggers a refilter.
            chkShowAll.Checked = _naturalSetIsEmpty;
            _suppressShowAllEvent = false;
            chkShowAll.CheckedChanged += ChkShowAll_CheckedChanged;
            pnlFooter.Controls.Add(chkShowAll);
        }

        /// <summary>
        /// False when the checkbox was never created, which makes ApplyFilter treat "no checkbox"
        /// the same as "unchecked".
        /// </summary>
        private bool ShowAllAccounts
        {
            get { return chkShowAll != null && chkShowAll.Checked; }
        }

        private void ApplyBaseLayout()
        {
            Text = _title;
            lblTitle.Text = _title;
            string hint = _hint;
            // The hint names the expected account nature. When nothing matched, it carries the
            // auto-fallback note; otherwise it carries the filter suffix.
            if (_natureFilter.Length > 0)
            {
                string expectedName = InvoiceAccountNaturePolicy.NatureName(
                    InvoiceAccountNaturePolicy.ExpectedFor(_invoiceType));
                hint = _naturalSetIsEmpty
                    ? hint + CApp_Invoice_StockAccount_CategoryMessages.AccountPickerAutoFallbackNote + expectedName
                      + CApp_Invoice_StockAccount_CategoryMessages.AccountPickerAutoFallbackNoteSuffix
                    : hint + CApp_Invoice_StockAccount_CategoryMessages.AccountPickerFilterSuffixPrefix + expectedName
                      + CApp_Invoice_StockAccount_CategoryMessages.AccountPickerFilterSuffixSuffix;
            }

            lblHint.Text = hint;
            // The search prompt keeps the plain hint without the nature suffix, while lblHint
            // shows the extended one.
            txtSearch.Properties.NullValuePrompt = _hint;
            txtSearch.Properties.NullValuePromptShowForEmptyValue = true;
            // Count before any filter runs; the ApplyFilter call that follows replaces this text.
            lblSummary.Text = string.Format(CApp_Invoice_StockAccount_CategoryMessages.AccountPickerSummaryFormat, _view.Count);
        }

        private void ConfigureGrid()
        {
            gc.DataSource = _view;

            gv.OptionsBehavior.Editable = false;
            gv.OptionsView.ShowGroupPanel = false;
            gv.OptionsView.ShowIndicator = false;
            gv.OptionsSelection.EnableAppearanceFocusedCell = false;
            gv.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            gv.OptionsFind.AlwaysVisible = false;
            // PopulateColumns creates one column per source field. All are hidden next, and only
            // the four passed to AddColumn can reappear.
            gv.PopulateColumns();

            foreach (GridColumn col in gv.Columns)
            {
                col.Visible = false;
            }

            AddColumn("Category", "التصنيف", 0, 130, HorzAlignment.Near);
            AddColumn("AccountName", "اسم الحساب", 1, 300, HorzAlignment.Near, null, true);
            AddColumn("Address", "العنوان", 2, 110, HorzAlignment.Center, null, true);
            // AccountID is kept hidden but still exists in the view, so the search filter and
            // ConfirmSelection can read it.
            AddColumn("AccountID", "رقم", 3, 0, HorzAlignment.Near, null, false);
            // Auto width is off so the fixed widths given above are kept as set.
            gv.OptionsView.ColumnAutoWidth = false;
            UpdateSummary();
        }

        private void AddColumn(string fieldName, string caption, int visibleIndex, int width,
            HorzAlignment alignment = HorzAlignment.Near, string displayFormat = null, bool visible = true)
        {
            // A field missing from the source is skipped silently, so tables without Category or
            // Address still load.
            var column = gv.Columns[fieldName];
            if (column == null) return;
            column.Visible = visible;
            // Hidden columns return before caption, width and alignment are set, so the width
            // passed for AccountID has no effect.
            if (!visible) return;

            column.VisibleIndex = visibleIndex;
            column.Caption = caption;
            column.Width = width;
            column.AppearanceCell.TextOptions.HAlignment = alignment;
            column.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;
            // Numeric formatting applies only when a format is given; none of the current calls
            // pass one.
            if (!string.IsNullOrWhiteSpace(displayFormat))
            {
                column.DisplayFormat.FormatType = FormatType.Numeric;
                column.DisplayFormat.FormatString = displayFormat;
            }
        }

        private void Frm_Load(object sender, EventArgs e)
        {
            // Scans the rows that are visible after the first filter and focuses the first row
            // whose AccountID equals the initial id. If that account is filtered out, the focus
            // ApplyFilter set on row 0 stays.
            if (_initialAccountId.HasValue && _initialAccountId.Value > 0)
            {
                for (int i = 0; i < gv.RowCount; i++)
                {
                    var row = gv.GetRow(i) as DataRowView;
                    if (row == null) continue;
                    int id = Convert.ToInt32(row["AccountID"] ?? 0);
                    if (id == _initialAccountId.Value)
                    {
                        gv.FocusedRowHandle = i;
                        break;
                    }
                }
            }

            // Focus moves to the search box with its text selected, so the user can start typing
            // over it at once.
            txtSearch.Focus();
            txtSearch.SelectAll();
            UpdateSummary();
        }

        private void txtSearch_EditValueChanged(object sender, EventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// Makes user text literal inside a quoted LIKE pattern. A quote is doubled and the
        /// wildcard or bracket characters are wrapped in brackets. For example, O'Neil becomes
        /// O''Neil and 50% becomes 50[%].
        /// </summary>
        private static string EscapeDataViewString(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\'':
                        sb.Append("''");
                        break;
                    case '[':
                    case ']':
                    case '%':
                    case '*':
                        sb.Append('[').Append(c).Append(']');
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private void ApplyFilter()
        {
            string q = (txtSearch.Text ?? string.Empty).Trim();
            string searchFilter = string.Empty;

            if (!string.IsNullOrWhiteSpace(q))
            {
                string escaped = EscapeDataViewString(q);
                // For q = "ab", with a Phone column present, the result is ([AccountName] LIKE
                // '%ab%' OR [AccountID] LIKE '%ab%' OR [Phone] LIKE '%ab%').
                searchFilter = "[AccountName] LIKE '%" + escaped + "%' OR [AccountID] LIKE '%" + escaped + "%'";
                if (_source.Columns.Contains("Phone"))
                {
                    searchFilter += " OR [Phone] LIKE '%" + escaped + "%'";
                }
                // The parentheses keep the OR terms together, so the later AND with the nature
                // filter applies to the whole search.
                searchFilter = "(" + searchFilter + ")";
            }

            // The nature filter is dropped when show-all is checked or when no filter exists.
            // Either part may then be empty, and an empty RowFilter shows every row.
            string naturalFilter = (ShowAllAccounts || _natureFilter.Length == 0) ? string.Empty : _natureFilter;
            if (naturalFilter.Length > 0 && searchFilter.Length > 0)
            {
                _view.RowFilter = naturalFilter + " AND " + searchFilter;
            }
            else
            {
                _view.RowFilter = naturalFilter.Length > 0 ? naturalFilter : searchFilter;
            }

            // After every refilter, focus goes to the first row so Enter always confirms a visible
            // row.
            if (gv.RowCount > 0) gv.FocusedRowHandle = 0;
            UpdateSummary();
        }

        private void ChkShowAll_CheckedChanged(object sender, EventArgs e)
        {
            // Ignores the change made while the checkbox default is being set.
            if (_suppressShowAllEvent) return;
            ApplyFilter();
        }

        private void Gv_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            UpdateSummary();
        }

        private void GridControl_DoubleClick(object sender, EventArgs e)
        {
            ConfirmSelection();
        }

        /// <summary>
        /// With no focused row, it shows the row count. Otherwise it shows the account name, and
        /// adds phone and address when either is non-blank.
        /// </summary>
        private void UpdateSummary()
        {
            var row = gv.GetFocusedRow() as DataRowView;
            if (row == null)
            {
                lblSummary.Text = string.Format(CApp_Invoice_StockAccount_CategoryMessages.AccountPickerSummaryFormat, _view.Count);
                return;
            }

            string name = Convert.ToString(row["AccountName"] ?? string.Empty);
            string phone = _source.Columns.Contains("Phone") ? Convert.ToString(row["Phone"] ?? string.Empty) : string.Empty;
            string address = _source.Columns.Contains("Address") ? Convert.ToString(row["Address"] ?? string.Empty) : string.Empty;

            lblSummary.Text = string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(address)
                ? CApp_Invoice_StockAccount_CategoryMessages.AccountPickerSelectedPrefix + name
                : CApp_Invoice_StockAccount_CategoryMessages.AccountPickerSelectedPrefix + name + CApp_Invoice_StockAccount_CategoryMessages.AccountPickerSelectedSeparator + phone + CApp_Invoice_StockAccount_CategoryMessages.AccountPickerSelectedDot + address;
        }

        private void BtnApprove_Click(object sender, EventArgs e)
        {
            ConfirmSelection();
        }

        /// <summary>
        /// A confirmation needs a focused row and a positive AccountID; either failure shows an
        /// alert and keeps the dialog open.
        /// </summary>
        private void ConfirmSelection()
        {
            var row = gv.GetFocusedRow() as DataRowView;
            if (row == null)
            {
                ClsMain.Instance.ShowValidationAlert(CApp_Invoice_StockAccount_CategoryMessages.AccountPickerMissingAccountAlert);
                return;
            }

            Result = new InvoiceAccountPickerResult
            {
                AccountID = Convert.ToInt32(row["AccountID"] ?? 0),
                AccountName = Convert.ToString(row["AccountName"] ?? string.Empty),
                Phone = _source.Columns.Contains("Phone") ? Convert.ToString(row["Phone"] ?? string.Empty) : string.Empty,
                Address = _source.Columns.Contains("Address") ? Convert.ToString(row["Address"] ?? string.Empty) : string.Empty,
                DefaultPriceTier = _source.Columns.Contains("PriceTier")
                    ? Math.Max(1, row["PriceTier"] is DBNull ? 1 : Convert.ToInt32(row["PriceTier"] ?? 1))
                    : 1
            };

            if (Result.AccountID <= 0)
            {
                ClsMain.Instance.ShowValidationAlert(CApp_Invoice_StockAccount_CategoryMessages.AccountPickerInvalidSelectionAlert);
                return;
            }

            // تحذير فقط عند اختيار حساب خارج طبيعة النوع الحالي.
            // لا يُمنع الاختيار: قد يكون القيد مقصوداً (مصروفات، مطلوبات، مقبوضات، أرصدة افتتاحية).
            string accountCategory = _source.Columns.Contains("Category") ? Convert.ToString(row["Category"] ?? string.Empty) : string.Empty;
            // A nature mismatch is only a warning. Yes accepts the account, and any other answer
            // clears Result and leaves the picker open.
            if (!InvoiceAccountNaturePolicy.IsCompatible(_invoiceType, accountCategory))
            {
                DialogResult dr = MessageBox.Show(this,
                    InvoiceAccountNaturePolicy.DescribeMismatch(_invoiceType, accountCategory, Result.AccountName),
                    CApp_Invoice_StockAccount_CategoryMessages.AccountPickerNatureDialogTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (dr != DialogResult.Yes)
                {
                    Result = null;
                    return;
                }
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void Frm_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview lets the form see Enter even while the search box has focus. Plain Enter
            // then confirms, but Enter with a modifier is ignored here.
            if (e.KeyCode == Keys.Enter && ModifierKeys == Keys.None)
            {
                ConfirmSelection();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                e.Handled = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is added before the docked panels. This lets the header and footer take their
        /// edges first, and the fill-docked grid gets the space between them.
        /// </summary>
        private void InitializeComponent()
        {
            pnlHeader = new PanelControl();
            txtSearch = new TextEdit();
            lblHint = new LabelControl();
            lblTitle = new LabelControl();
            gc = new GridControl();
            gv = new GridView();
            pnlFooter = new PanelControl();
            lblSummary = new LabelControl();
            btnCancel = new SimpleButton();
            btnApprove = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)pnlHeader).BeginInit();
            pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtSearch.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gc).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gv).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pnlFooter).BeginInit();
            pnlFooter.SuspendLayout();
            SuspendLayout();
            //
            // pnlHeader
            //
            pnlHeader.Appearance.BackColor = Color.FromArgb(248, 250, 252);
            pnlHeader.Appearance.Options.UseBackColor = true;
            pnlHeader.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlHeader.Controls.Add(txtSearch);
            pnlHeader.Controls.Add(lblHint);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Location = new Point(0, 0);
            pnlHeader.Margin = new Padding(3, 2, 3, 2);
            pnlHeader.Name = "pnlHeader";
            pnlHeader.Size = new Size(789, 86);
            pnlHeader.TabIndex = 0;
            //
            // txtSearch
            //
            txtSearch.Dock = DockStyle.Bottom;
            txtSearch.Location = new Point(0, 48);
            txtSearch.Margin = new Padding(3, 2, 3, 2);
            txtSearch.Name = "txtSearch";
            txtSearch.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10f, FontStyle.Bold);
            txtSearch.Properties.Appearance.Options.UseFont = true;
            txtSearch.Properties.NullValuePrompt = CApp_Invoice_StockAccount_CategoryMessages.AccountPopupHintDefault;
            txtSearch.Size = new Size(789, 38);
            txtSearch.TabIndex = 2;
            txtSearch.EditValueChanged += txtSearch_EditValueChanged;
            //
            // lblHint
            //
            lblHint.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            lblHint.Appearance.ForeColor = Color.FromArgb(107, 114, 128);
            lblHint.Appearance.Options.UseFont = true;
            lblHint.Appearance.Options.UseForeColor = true;
            lblHint.Appearance.Options.UseTextOptions = true;
            lblHint.Appearance.TextOptions.HAlignment = HorzAlignment.Near;
            lblHint.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            lblHint.AutoSizeMode = LabelAutoSizeMode.None;
            lblHint.Dock = DockStyle.Fill;
            lblHint.Location = new Point(0, 33);
            lblHint.Margin = new Padding(3, 2, 3, 2);
            lblHint.Name = "lblHint";
            lblHint.Padding = new Padding(14, 0, 14, 8);
            lblHint.Size = new Size(789, 53);
            lblHint.TabIndex = 1;
            lblHint.Text = CApp_Invoice_StockAccount_CategoryMessages.AccountPopupHintDefault;
            //
            // lblTitle
            //
            lblTitle.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 13f, FontStyle.Bold);
            lblTitle.Appearance.ForeColor = Color.FromArgb(31, 41, 55);
            lblTitle.Appearance.Options.UseFont = true;
            lblTitle.Appearance.Options.UseForeColor = true;
            lblTitle.Appearance.Options.UseTextOptions = true;
            lblTitle.Appearance.TextOptions.HAlignment = HorzAlignment.Near;
            lblTitle.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            lblTitle.AutoSizeMode = LabelAutoSizeMode.None;
            lblTitle.Dock = DockStyle.Top;
            lblTitle.Location = new Point(0, 0);
            lblTitle.Margin = new Padding(3, 2, 3, 2);
            lblTitle.Name = "lblTitle";
            lblTitle.Padding = new Padding(14, 8, 14, 0);
            lblTitle.Size = new Size(789, 33);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "اختر الحساب";
            //
            // gc
            //
            gc.Dock = DockStyle.Fill;
            gc.EmbeddedNavigator.Margin = new Padding(3, 2, 3, 2);
            gc.Location = new Point(0, 86);
            gc.MainView = gv;
            gc.Margin = new Padding(3, 2, 3, 2);
            gc.Name = "gc";
            gc.Size = new Size(789, 283);
            gc.TabIndex = 1;
            gc.ViewCollection.AddRange(new BaseView[] { gv });
            //
            // gv
            //
            gv.Appearance.HeaderPanel.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            gv.Appearance.HeaderPanel.Options.UseFont = true;
            gv.Appearance.Row.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8f);
            gv.Appearance.Row.Options.UseFont = true;
            gv.DetailHeight = 288;
            gv.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            gv.GridControl = gc;
            gv.Name = "gv";
            gv.OptionsBehavior.Editable = false;
            gv.OptionsSelection.EnableAppearanceFocusedCell = false;
            gv.OptionsView.ShowGroupPanel = false;
            gv.OptionsView.ShowIndicator = false;
            gv.FocusedRowChanged += Gv_FocusedRowChanged;
            gv.DoubleClick += GridControl_DoubleClick;
            //
            // pnlFooter
            //
            pnlFooter.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlFooter.Controls.Add(lblSummary);
            pnlFooter.Controls.Add(btnCancel);
            pnlFooter.Controls.Add(btnApprove);
            pnlFooter.Dock = DockStyle.Bottom;
            pnlFooter.Location = new Point(0, 369);
            pnlFooter.Margin = new Padding(3, 2, 3, 2);
            pnlFooter.Name = "pnlFooter";
            pnlFooter.Padding = new Padding(12, 8, 12, 8);
            pnlFooter.Size = new Size(789, 59);
            pnlFooter.TabIndex = 2;
            //
            // lblSummary
            //
            lblSummary.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9.25f);
            lblSummary.Appearance.ForeColor = Color.FromArgb(75, 85, 99);
            lblSummary.Appearance.Options.UseFont = true;
            lblSummary.Appearance.Options.UseForeColor = true;
            lblSummary.Appearance.Options.UseTextOptions = true;
            lblSummary.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            lblSummary.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            lblSummary.AutoSizeMode = LabelAutoSizeMode.None;
            lblSummary.Dock = DockStyle.Fill;
            lblSummary.Location = new Point(12, 8);
            lblSummary.Margin = new Padding(3, 2, 3, 2);
            lblSummary.Name = "lblSummary";
            lblSummary.Padding = new Padding(15, 0, 0, 0);
            lblSummary.Size = new Size(501, 43);
            lblSummary.TabIndex = 2;
            lblSummary.Text = string.Empty;
            //
            // btnCancel
            //
            btnCancel.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10f, FontStyle.Bold);
            btnCancel.Appearance.ForeColor = Color.FromArgb(55, 65, 81);
            btnCancel.Appearance.Options.UseFont = true;
            btnCancel.Appearance.Options.UseForeColor = true;
            btnCancel.Dock = DockStyle.Right;
            btnCancel.Location = new Point(513, 8);
            btnCancel.Margin = new Padding(3, 2, 3, 2);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(126, 43);
            btnCancel.TabIndex = 1;
            btnCancel.Text = "إلغاء";
            btnCancel.Click += BtnCancel_Click;
            //
            // btnApprove
            //
            btnApprove.Appearance.BackColor = Color.FromArgb(37, 99, 235);
            btnApprove.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10f, FontStyle.Bold);
            btnApprove.Appearance.ForeColor = Color.White;
            btnApprove.Appearance.Options.UseBackColor = true;
            btnApprove.Appearance.Options.UseFont = true;
            btnApprove.Appearance.Options.UseForeColor = true;
            btnApprove.Dock = DockStyle.Right;
            btnApprove.Location = new Point(639, 8);
            btnApprove.Margin = new Padding(3, 2, 3, 2);
            btnApprove.Name = "btnApprove";
            btnApprove.Size = new Size(138, 43);
            btnApprove.TabIndex = 0;
            btnApprove.Text = "اعتماد";
            btnApprove.Click += BtnApprove_Click;
            //
            // FrmInvoiceAccountPickerPopup
            //
            Appearance.BackColor = Color.White;
            Appearance.Options.UseBackColor = true;
            AutoScaleDimensions = new SizeF(7f, 14f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(789, 428);
            Controls.Add(gc);
            Controls.Add(pnlFooter);
            Controls.Add(pnlHeader);
            FormBorderStyle = FormBorderStyle.None;
            KeyPreview = true;
            Margin = new Padding(3, 2, 3, 2);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmInvoiceAccountPickerPopup";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            Text = "اختر الحساب";
            Load += Frm_Load;
            KeyDown += Frm_KeyDown;
            ((System.ComponentModel.ISupportInitialize)pnlHeader).EndInit();
            pnlHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)txtSearch.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gc).EndInit();
            ((System.ComponentModel.ISupportInitialize)gv).EndInit();
            ((System.ComponentModel.ISupportInitialize)pnlFooter).EndInit();
            pnlFooter.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
