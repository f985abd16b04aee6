/*
 * Collects an invoice's discount, amount paid and the split of that paid amount across payment
 * methods, then hands the outcome back to the caller through Result. The caller sets the
 * configuration properties before showing the dialog. The Load handler reads the active payment
 * methods into _paymentMethods, builds the _rows table that backs the grid, creates one quick-pick
 * card button per eligible method, and seeds the discount, paid amount and a first payment row.
 * Grid edits, spin edits, card clicks and Alt+digit hotkeys all rewrite rows in _rows and then
 * refresh the footer labels. CloseWithAction checks the rows against the capped paid amount and
 * builds the result; _loading suppresses footer refreshes while several values change at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.Classes;
using RalveDor.AppForms.Settings;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors.Repository;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Borderless modal dialog. Its layout is rearranged at run time into a scrolling body above a
    /// fixed bottom action bar the first time ClampAdvanceDialogToScreenEnsureBuild runs.
    /// </summary>
    public class FrmInvoiceAdvancedPaymentPopup : XtraForm
    {
        /// <summary>
        /// Created on the first layout pass; receives every pnlMain child that is not one of the
        /// seven bottom-bar controls.
        /// </summary>
        private Panel _pnlAdvScrollBody;
        /// <summary>
        /// Bottom-docked container for _tblAdvBottomActions; its height scales with DPI and never
        /// drops below 56 pixels.
        /// </summary>
        private Panel _pnlAdvBottomBar;
        /// <summary>
        /// One-row, seven-column right-to-left table; bottom control i sits in column i, so column
        /// 0 is the rightmost.
        /// </summary>
        private TableLayoutPanel _tblAdvBottomActions;
        /// <summary>
        /// Set on the first layout pass so controls are reparented only once, however many times
        /// the method runs later (Load, OnShown, DPI changes).
        /// </summary>
        private bool _advResponsiveBuilt;
        /// <summary>
        /// While true, UpdateFooterTotals returns at once, so spin-edit and row-count events fired
        /// during bulk changes do not recompute half-updated totals.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Split rows edited in the grid; rows deleted through the grid may remain with RowState
        /// Deleted, which is why readers skip or filter that state.
        /// </summary>
        private DataTable _rows;
        /// <summary>
        /// Active payment methods for InitialCashBoxId, with display-text columns added by
        /// LoadPaymentMethods; grid rows look methods up here by id.
        /// </summary>
        private DataTable _paymentMethods;

        private IContainer components;
        private PanelControl pnlMain;
        private LabelControl lblTitle;
        private LabelControl lblInvoiceInfo;
        private LabelControl lblTotalCaption;
        private LabelControl lblTotalValue;
        private LabelControl lblDiscountCaption;
        private SpinEdit spDiscount;
        private LabelControl lblPaidCaption;
        private SpinEdit spPaid;
        private SimpleButton btnCashAll;
        private LabelControl lblNetCaption;
        private LabelControl lblNetValue;
        private LabelControl lblSplitCaption;
        private LabelControl lblSplitTotalValue;
        private LabelControl lblDifferenceCaption;
        private LabelControl lblDifferenceValue;
        private GridControl gridPayments;
        private GridView gridViewPayments;
        private RepositoryItemLookUpEdit repPaymentMethod;
        private LabelControl lblPaymentCardsCaption;
        private PanelControl pnlPaymentCards;
        private FlowLayoutPanel paymentCardsHost;
        private SimpleButton btnManagePaymentCards;
        private SimpleButton btnAddRow;
        private SimpleButton btnDeleteRow;
        private SimpleButton btnApprove;
        private SimpleButton btnApprovePrint;
        private SimpleButton btnCancel;
        private CheckEdit chkLatinPrint;

        /// <summary>
        /// The permission check runs after the layout pass, so a refused user still sees the dialog
        /// briefly before it closes.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Runs again after Load because the form now has its final owner and screen, so the
            // clamp and repositioning use the right working area.
            ClampAdvanceDialogToScreenEnsureBuild(true);
            if (!PermissionUI.EnsureCanView(Localization2.UiStrings.AdvancedPaymentFormKey(), this))
            {
                // Close is queued with BeginInvoke rather than called directly, so it runs after
                // OnShown has returned.
                BeginInvoke(new Action(Close));
                return;
            }

            // Focus goes to the paid amount only once the form is shown and permitted.
            InitialFocus();
        }

        /// <summary>يعيد الارتفاع ضمن منطقة العمل ويعيد بناء الترتيب العمودي (مناسب لدقة 1366×768 ودعم DPI المتغير).</summary>
        private void ClampAdvanceDialogToScreenEnsureBuild(bool reposition)
        {
            // Returns if the form is disposed or not yet initialised, because DpiChanged can fire
            // at any time after the handler is attached.
            if (IsDisposed || Disposing || pnlMain == null)
                return;
            // The working area of the owner's screen is preferred so the dialog stays on the
            // monitor of the window that opened it.
            Rectangle work = (Owner != null ? Screen.FromControl(Owner) : Screen.FromControl(this)).WorkingArea;
            // Example: DeviceDpi 144 gives scale 1.5; a non-positive DPI falls back to 1.
            double scale = DeviceDpi > 0 ? DeviceDpi / 96.0 : 1d;

            // Everything inside this block runs once per form instance; later calls only re-sync
            // colours, column widths, size and position.
            if (!_advResponsiveBuilt)
            {
                _advResponsiveBuilt = true;
                // Re-clamps and repositions whenever the monitor DPI changes; attached once
                // because it sits inside the one-time block.
                DpiChanged += (s, e) => ClampAdvanceDialogToScreenEnsureBuild(true);

                // Layout is suspended while about twenty controls change parents, and resumed in
                // finally even if reparenting throws.
                pnlMain.SuspendLayout();
                try
                {
                    pnlMain.Padding = new Padding(12, 8, 12, 8);

                    // At 144 DPI the height is max(56, round(60 × 1.5)) = 90 pixels.
                    _pnlAdvBottomBar = new Panel
                    {
                        Name = "pnlAdvBottomActions",
                        Dock = DockStyle.Bottom,
                        Height = Math.Max(56, (int)Math.Round(60 * scale)),
                        Padding = new Padding(4, 6, 4, 2),
                        BackColor = pnlMain.BackColor
                    };
                    // RightToLeft makes column 0 the right-hand column, so the approve button
                    // lands on the right edge of the bar.
                    _tblAdvBottomActions = new TableLayoutPanel
                    {
                        Dock = DockStyle.Fill,
                        ColumnCount = 7,
                        RowCount = 1,
                        RightToLeft = RightToLeft.Yes,
                        BackColor = Color.Transparent
                    };
                    // The five percent columns add up to 100; the last two have fixed widths, for
                    // example max(118, 192) and max(96, 162) pixels at scale 1.5.
                    _tblAdvBottomActions.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                    _tblAdvBottomActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22f));
                    _tblAdvBottomActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22f));
                    _tblAdvBottomActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
                    _tblAdvBottomActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18f));
                    _tblAdvBottomActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18f));
                    // The two absolute columns keep their pixel width while the percent columns
                    // share whatever width is left.
                    _tblAdvBottomActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Math.Max(118, (int)Math.Round(128 * scale))));
                    _tblAdvBottomActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Math.Max(96, (int)Math.Round(108 * scale))));

                    // AutoScroll lets the content built for a 1040×700 client area stay reachable
                    // when the clamp makes the form smaller.
                    _pnlAdvScrollBody = new Panel
                    {
                        Name = "pnlAdvScrollBody",
                        Dock = DockStyle.Fill,
                        AutoScroll = true,
                        BackColor = pnlMain.BackColor
                    };

                    // Set used only to tell body controls apart from bar controls in the move loop
                    // below.
                    HashSet<Control> bottomControls = new HashSet<Control>
                    {
                        btnApprove,
                        btnApprovePrint,
                        chkLatinPrint,
                        btnAddRow,
                        btnDeleteRow,
                        btnManagePaymentCards,
                        btnCancel
                    };

                    // ToList snapshots the children first, because removing controls while
                    // enumerating pnlMain.Controls directly would change the collection mid-loop.
                    foreach (Control c in pnlMain.Controls.Cast<Control>().Where(c => !bottomControls.Contains(c)).ToList())
                    {
                        pnlMain.Controls.Remove(c);
                        _pnlAdvScrollBody.Controls.Add(c);
                    }

                    // Array order sets the column: approve in 0, approve-and-print in 1, the Latin
                    // check box in 2, then add row, delete row, manage cards, and cancel in 6.
                    Control[] bottomList =
                    {
                        btnApprove,
                        btnApprovePrint,
                        chkLatinPrint,
                        btnAddRow,
                        btnDeleteRow,
                        btnManagePaymentCards,
                        btnCancel
                    };
                    // The index i is the table column, so a null entry leaves its column empty
                    // instead of shifting later controls left.
                    for (int i = 0; i < bottomList.Length; i++)
                    {
                        Control c = bottomList[i];
                        if (c == null)
                            continue;
                        // Removing the control from pnlMain first is needed because a control can
                        // have only one parent.
                        pnlMain.Controls.Remove(c);
                        c.Dock = DockStyle.Fill;
                        c.Margin = new Padding(3, 2, 3, 2);
                        // Dock Fill makes each control take its whole cell, so button widths
                        // follow the column styles set here and below.
                        _tblAdvBottomActions.Controls.Add(c, i, 0);
                    }

                    // The bar is added before the body; then SendToBack and BringToFront fix the
                    // z-order that docking follows.
                    _pnlAdvBottomBar.Controls.Add(_tblAdvBottomActions);
                    pnlMain.Controls.Add(_pnlAdvBottomBar);
                    pnlMain.Controls.Add(_pnlAdvScrollBody);
                    // WinForms docks from the back of the z-order forward, so the bottom bar
                    // claims its strip first and the Fill body takes what remains.
                    _pnlAdvBottomBar.SendToBack();
                    _pnlAdvScrollBody.BringToFront();
                }
                finally
                {
                    // ResumeLayout(true) forces an immediate layout so the new docking applies
                    // before any size clamp below.
                    pnlMain.ResumeLayout(true);
                }
            }

            // شريط الإجراءات السفلي: موحد الخلفية
               if (_pnlAdvBottomBar != null)
            {
                // Re-synced on every call because ApplyTheme may have changed pnlMain's colour
                // after the panels were created.
                _pnlAdvBottomBar.BackColor = pnlMain.BackColor;
            }

            if (_pnlAdvScrollBody != null)
            {
                _pnlAdvScrollBody.BackColor = pnlMain.BackColor;
            }
            // The count check guards against this running before the seven-column table exists.
            if (_tblAdvBottomActions != null && _tblAdvBottomActions.ColumnStyles.Count >= 7)
            {
                // Approve-and-print is always hidden here; btnApprove itself saves and prints when
                // IsSaveAndPrintRequest is set.
                if (btnApprovePrint != null)
                    btnApprovePrint.Visible = false;

                if (chkLatinPrint != null)
                    chkLatinPrint.Visible = true;

                // After this change the percent columns are 36, 0, 28, 18 and 18, still summing to
                // 100, and column 1 has zero width so the hidden button takes no space.
                _tblAdvBottomActions.ColumnStyles[0] = new ColumnStyle(SizeType.Percent, 36f); // حفظ
                _tblAdvBottomActions.ColumnStyles[1] = new ColumnStyle(SizeType.Absolute, 0f); // إخفاء حفظ وطباعة
                _tblAdvBottomActions.ColumnStyles[2] = new ColumnStyle(SizeType.Percent, 28f);
            }

            // Leaves a 12-pixel margin on each side but never clamps below 640×420. Example: a
            // 1366×728 working area gives 1342×704, so the 1040×700 form is not shrunk.
            int maxW = Math.Max(640, work.Width - 24);
            int maxH = Math.Max(420, work.Height - 24);

            // Only shrinks; a form already smaller than the working area keeps its size.
            if (Width > maxW)
                Width = maxW;

            if (Height > maxH)
                Height = maxH;

            // The Load, OnShown and DPI paths all pass true, so every current caller repositions.
            if (reposition)
            {
                // Keeps the form 12 pixels inside the working area. Example: Right 1366 and Width
                // 1040 cap Left at 314; a Left of 500 becomes 314, and a negative Left becomes
                // work.Left + 12.
                int left = Math.Max(work.Left + 12, Math.Min(work.Right - Width - 12, Left));
                int top = Math.Max(work.Top + 12, Math.Min(work.Bottom - Height - 12, Top));
                Location = new Point(left, top);
            }
        }

        #region Configuration properties

        /// <summary>
        /// Read only by ApplyTheme during Load; changing it after the form has loaded has no
        /// effect.
        /// </summary>
        public bool IsDarkMode { get; set; }

        /// <summary>
        /// عند التفعيل يحفظ الزر الرئيسي ويطبع الفاتورة ويظهر خيار الطباعة اللاتينية.
        /// </summary>
        public bool IsSaveAndPrintRequest { get; set; }
        /// <summary>
        /// Gross invoice total; the base for ComputeNet, for a percent discount and for the header
        /// label.
        /// </summary>
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Shown as-is in the invoice info line; null shows as empty text.
        /// </summary>
        public string CustomerName { get; set; }
        /// <summary>
        /// A blank or whitespace code is replaced by a localized placeholder in the info line.
        /// </summary>
        public string InvoiceCode { get; set; }
        /// <summary>
        /// Passed to the repository when methods are loaded, and returned as SelectedCashBoxId when
        /// no split rows survive validation.
        /// </summary>
        public int InitialCashBoxId { get; set; }
        /// <summary>
        /// Used as the starting discount only when InitialDiscountPercent is null or not positive.
        /// </summary>
        public decimal InitialDiscount { get; set; }
        /// <summary>
        /// عند تحديد نسبة خصم أكبر من صفر تُحسب قيمة الخصم الابتدائية من الإجمالي.
        /// </summary>
        public decimal? InitialDiscountPercent { get; set; }

        /// <summary>
        /// When positive it seeds the paid spin edit; otherwise the paid amount starts at the
        /// computed net.
        /// </summary>
        public decimal InitialPaid { get; set; }

        /// <summary>مصاريف إضافية على الفاتورة تدخل في حساب الصافي.</summary>
        public decimal InitialExpenses { get; set; }
        /// <summary>
        /// معرف الجهة التي تتحمل المصاريف.
        /// </summary>
        public int InitialExpensesBearerId { get; set; }
        /// <summary>
        /// نوع الفاتورة الحالي.
        /// </summary>
        public int InvoiceType { get; set; } = 1;
        /// <summary>
        /// Passed through unchanged to ComputeNet and to Result.Additions.
        /// </summary>
        public decimal InitialAdditions { get; set; }
        /// <summary>
        /// Passed through unchanged to ComputeNet and to Result.TaxAmount.
        /// </summary>
        public decimal InitialTaxAmount { get; set; }

        /// <summary>
        /// Applied to spDiscount.Enabled during Load.
        /// </summary>
        public bool CanEditDiscount { get; set; } = true;
        /// <summary>
        /// Applied to spPaid.Enabled during Load; a disabled paid box also skips the initial focus.
        /// </summary>
        public bool CanEditPaid { get; set; } = true;
        /// <summary>
        /// Not read by any code shown here.
        /// </summary>
        public bool CanChangeCashBox { get; set; } = true;

        /// <summary>عملة الفاتورة لعرض المبالغ.</summary>
        public MelroliaInvoicePaymentCurrencyContext CurrencyContext
        {
            // The setter swaps null for a fresh context, so FormatMoney can read DocumentCaption
            // without a null check on the property value.
            get => _currency;
            set => _currency = value ?? new MelroliaInvoicePaymentCurrencyContext();
        }
        private MelroliaInvoicePaymentCurrencyContext _currency = new MelroliaInvoicePaymentCurrencyContext();

        /// <summary>
        /// Starts as a fresh result and is replaced only by CloseWithAction.
        /// </summary>
        public MelroliaInvoicePaymentDialogResult Result { get; private set; } = new MelroliaInvoicePaymentDialogResult();
        #endregion

        /// <summary>
        /// Handlers are attached here, but the data tables are built only in Load, so none of these
        /// handlers can run usefully before the form loads.
        /// </summary>
        public FrmInvoiceAdvancedPaymentPopup()
        {
            InitializeComponent();

            Load += FrmInvoiceAdvancedPaymentPopup_Load;

            spDiscount.EditValueChanged += (s, e) => UpdateFooterTotals();
            spPaid.EditValueChanged += (s, e) => UpdateFooterTotals();

            btnCashAll.Click += (s, e) => EnsureOnePaymentRow();
            btnAddRow.Click += (s, e) => AddRemainingAsRow();
            btnDeleteRow.Click += (s, e) => DeleteCurrentRow();

            btnApprove.Click += (s, e) => CloseWithAction(IsSaveAndPrintRequest ? MelroliaInvoicePaymentAction.SaveAndPrint : MelroliaInvoicePaymentAction.SaveOnly, GetSelectedAdvanceTemplateCode());
            btnApprovePrint.Click += (s, e) => CloseWithAction(MelroliaInvoicePaymentAction.SaveAndPrint, GetSelectedAdvanceTemplateCode());
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
            btnManagePaymentCards.Click += (s, e) => OpenPaymentCardsManager();

            gridViewPayments.CellValueChanged += gridViewPayments_CellValueChanged;
            gridViewPayments.RowCountChanged += (s, e) => UpdateFooterTotals();
        }

        /// <summary>
        /// Runs before the focused control sees the key, so these shortcuts work from any field.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Computed once because the Enter, Escape and hotkey checks below all depend on it.
            bool isPaymentGridFocused = IsPaymentGridFocused();
            // Plain Enter saves only outside the grid and when a button is not active, so Enter
            // still moves through grid cells and still clicks a focused button; Ctrl+Enter saves
            // from anywhere.
            bool saveToBalanceShortcut = (keyData == Keys.Return && !isPaymentGridFocused && !(ActiveControl is IButtonControl)) ||
                                          keyData == (Keys.Control | Keys.Return);

            // The save action follows IsSaveAndPrintRequest, the same as clicking btnApprove.
            if (saveToBalanceShortcut)
            {
                CloseWithAction(IsSaveAndPrintRequest ? MelroliaInvoicePaymentAction.SaveAndPrint : MelroliaInvoicePaymentAction.SaveOnly, GetSelectedAdvanceTemplateCode());
                return true;
            }

            // The F-key and Ctrl+S cases ignore IsSaveAndPrintRequest.
            switch (keyData)
            {
                // F3, F6 and Ctrl+S always save without printing and pass no template code.
                case Keys.F3:
                case Keys.F6:
                case Keys.Control | Keys.S:
                    CloseWithAction(MelroliaInvoicePaymentAction.SaveOnly);
                    return true;

                // F5 always requests save-and-print, using the template picked by the Latin-print
                // check box.
                case Keys.F5:
                    CloseWithAction(MelroliaInvoicePaymentAction.SaveAndPrint, GetSelectedAdvanceTemplateCode());
                    return true;

                // While a grid cell is being edited, Escape falls through to the base handler so
                // the grid can cancel the edit; in every other state it cancels the dialog.
                case Keys.Escape:
                    // Cancels when the grid is not focused, or when it is focused but no cell is
                    // in edit mode.
                    if (!isPaymentGridFocused || !gridViewPayments.IsEditing)
                    {
                        DialogResult = DialogResult.Cancel;
                        return true;
                    }
                    break;
            }

            // A negative index means the key is not an Alt+digit hotkey; an index with no matching
            // card also falls through to the base handler.
            int paymentMethodIndex = GetPaymentMethodHotkeyIndex(keyData);
            if (paymentMethodIndex >= 0 && ApplyPaymentMethodButton(paymentMethodIndex))
                return true;

            // Unhandled keys keep normal processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Skips focus when the dialog is already closing (DialogResult set) or the paid box is
        /// disabled.
        /// </summary>
        private void InitialFocus()
        {
            if (spPaid != null && !spPaid.IsDisposed && spPaid.Enabled && DialogResult == DialogResult.None)
            {
                spPaid.Focus();
                spPaid.SelectAll();
            }
        }

        /// <summary>
        /// Walks up from ActiveControl because the focused control is often an in-place editor
        /// nested inside the grid, not the grid itself.
        /// </summary>
        private bool IsPaymentGridFocused()
        {
            // Stops at the form so the walk cannot leave this dialog.
            for (Control current = ActiveControl; current != null && !ReferenceEquals(current, this); current = current.Parent)
            {
                if (ReferenceEquals(current, gridPayments))
                    return true;
            }

            return false;
        }

        #region Payment-card hotkeys

        /// <summary>
        /// Maps Alt+1…Alt+9, top-row or numpad, to a zero-based card index. Example: Alt+NumPad3
        /// gives 2, the third card; Ctrl+Alt+3 gives -1 because the modifiers must be exactly Alt.
        /// </summary>
        private static int GetPaymentMethodHotkeyIndex(Keys keyData)
        {
            // Masking with Keys.Modifiers and comparing for equality rejects Alt combined with
            // Shift or Ctrl.
            if ((keyData & Keys.Modifiers) != Keys.Alt)
                return -1;

            Keys key = keyData & Keys.KeyCode;
            // D1…D9 and NumPad1…NumPad9 are consecutive key codes, so subtracting the first code
            // gives the offset.
            if (key >= Keys.D1 && key <= Keys.D9)
                return (int)key - (int)Keys.D1;
            if (key >= Keys.NumPad1 && key <= Keys.NumPad9)
                return (int)key - (int)Keys.NumPad1;
            return -1;
        }

        /// <summary>
        /// Counts only SimpleButtons whose Tag is a DataRow, the same filter as the card builder,
        /// so index n selects the card whose tooltip shows hotkey n+1.
        /// </summary>
        private bool ApplyPaymentMethodButton(int buttonIndex)
        {
            if (paymentCardsHost == null || buttonIndex < 0)
                return false;

            // Incremented only for matching controls, so any other child of the host does not
            // shift the numbering.
            int currentIndex = 0;
            foreach (Control control in paymentCardsHost.Controls)
            {
                // Skips anything that is not a card.
                if (!(control is SimpleButton) || !(control.Tag is DataRow))
                    continue;

                // Post-increment compares the card's own zero-based position before moving on to
                // the next card.
                if (currentIndex++ != buttonIndex)
                    continue;

                ApplyPaymentMethodToActiveRow((DataRow)control.Tag);
                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Wrappers let the static helpers and handlers raise alerts through the shared application
        /// instance.
        /// </summary>
        private static void ShowValidationAlert(string message)
        {
            ClsMain.Instance.ShowValidationAlert(message);
        }

        private static void ShowErrorAlert(string message)
        {
            ClsMain.Instance.ShowErrorAlert(message);
        }

        /// <summary>
        /// Order matters: methods must load before the grid lookup and the cards bind to them, and
        /// the rows table must exist before ConfigureGrid configures its columns.
        /// </summary>
        private void FrmInvoiceAdvancedPaymentPopup_Load(object sender, EventArgs e)
        {
            try
            {
                // Set while the spin edits are seeded, since their EditValueChanged handlers call
                // UpdateFooterTotals.
                _loading = true;
                ApplyTheme();
                // Fills _paymentMethods, which EnsureOnePaymentRow, the lookup editor and the
                // cards all read.
                LoadPaymentMethods();
                BuildRowsTable();
                ConfigureGrid();
                BuildPaymentCards();

                lblInvoiceInfo.Text = string.Concat(
                    Localization2.UiStrings.InvoiceInfoPrefix(),
                    string.IsNullOrWhiteSpace(InvoiceCode) ? Localization2.UiStrings.NoInvoiceCodeText() : InvoiceCode,
                    Localization2.UiStrings.CustomerSeparator(),
                    CustomerName ?? string.Empty);
                lblTotalValue.Text = FormatMoney(TotalAmount);

                // A positive percent overrides InitialDiscount; see ComputeInitialDiscount.
                decimal discount = ComputeInitialDiscount();
                spDiscount.EditValue = discount;
                // Example: total 1000, discount 100, no additions, expenses or tax: paid starts at
                // the net from ComputeNet unless InitialPaid is above 0.
                spPaid.EditValue = InitialPaid > 0m ? InitialPaid : ComputeNet(discount);

                btnApprove.Text = Localization2.UiStrings.SaveButtonText();
                // btnApprove saves, and also prints when IsSaveAndPrintRequest is set, so the
                // separate print button stays hidden.
                btnApprovePrint.Visible = false;
                ApplyRequestedPrintOptions();

                spDiscount.Enabled = CanEditDiscount;
                spPaid.Enabled = CanEditPaid;

                // Builds the responsive layout while the form is still being loaded, before it is
                // first shown.
                ClampAdvanceDialogToScreenEnsureBuild(true);
                // Cleared before seeding the first row so that EnsureOnePaymentRow's own footer
                // refresh actually runs.
                _loading = false;

                // Replaces any rows with a single default cash row for the full net; it does
                // nothing if no payment methods were loaded.
                EnsureOnePaymentRow();
                UpdateFooterTotals();
            }
            catch (Exception ex)
            {
                // Reset here too, so that the footer logic is not left blocked if the form somehow
                // stays open.
                _loading = false;
                RalveDor.Models.DaqiqErrorHandling.ShowErrorAlert(ex, Localization2.UiStrings.LoadFormErrorMessage(), this, RalveDor.Models.DaqiqErrorCategory.Ui, Localization2.UiStrings.LoadFormErrorContext());
                DialogResult = DialogResult.Cancel;
                // Close is deferred with BeginInvoke so it happens after the Load handler returns.
                BeginInvoke(new MethodInvoker(Close));
            }
        }

        /// <summary>
        /// Colours are fixed at load; only the accent colour is the same in both modes.
        /// </summary>
        private void ApplyTheme()
        {
            Color formBack = IsDarkMode ? Color.FromArgb(18, 22, 25) : Color.FromArgb(244, 247, 250);
            Color panelBack = IsDarkMode ? Color.FromArgb(25, 30, 33) : Color.White;
            Color textColor = IsDarkMode ? Color.FromArgb(235, 239, 244) : Color.FromArgb(34, 40, 47);
            Color mutedColor = IsDarkMode ? Color.FromArgb(155, 164, 174) : Color.FromArgb(104, 116, 128);
            Color accentColor = Color.FromArgb(245, 158, 22);

            BackColor = formBack;
            pnlMain.BackColor = panelBack;

            foreach (LabelControl label in new[] { lblTitle, lblInvoiceInfo, lblDiscountCaption, lblPaidCaption, lblTotalCaption, lblNetCaption, lblSplitCaption, lblDifferenceCaption, lblPaymentCardsCaption })
            {
                // The title uses the main text colour; every other caption is muted.
                label.Appearance.ForeColor = ReferenceEquals(label, lblTitle) ? textColor : mutedColor;
                label.Appearance.Options.UseForeColor = true;
            }

            foreach (LabelControl label in new[] { lblTotalValue, lblNetValue, lblSplitTotalValue, lblDifferenceValue })
            {
                label.Appearance.ForeColor = accentColor;
                label.Appearance.Options.UseForeColor = true;
            }

            foreach (BaseEdit edit in new BaseEdit[] { spDiscount, spPaid })
            {
                edit.Properties.Appearance.BackColor = IsDarkMode ? Color.FromArgb(35, 40, 44) : Color.FromArgb(238, 242, 246);
                edit.Properties.Appearance.ForeColor = textColor;
                edit.Properties.Appearance.Options.UseBackColor = true;
                edit.Properties.Appearance.Options.UseForeColor = true;
            }

            chkLatinPrint.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f, FontStyle.Bold);
            chkLatinPrint.Properties.Appearance.ForeColor = textColor;
            chkLatinPrint.Properties.Appearance.Options.UseFont = true;
            chkLatinPrint.Properties.Appearance.Options.UseForeColor = true;

            foreach (SimpleButton button in new[] { btnCashAll, btnAddRow, btnDeleteRow, btnApprove, btnApprovePrint, btnCancel, btnManagePaymentCards })
            {
                // Approve and approve-and-print are styled as primary actions with the accent
                // background and white text.
                bool isPrimary = ReferenceEquals(button, btnApprove) || ReferenceEquals(button, btnApprovePrint);
                button.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f, FontStyle.Bold);
                button.Appearance.Options.UseFont = true;
                button.Appearance.BackColor = isPrimary ? accentColor : (IsDarkMode ? Color.FromArgb(44, 50, 55) : Color.FromArgb(234, 239, 245));
                button.Appearance.ForeColor = isPrimary ? Color.White : textColor;
                button.Appearance.Options.UseBackColor = true;
                button.Appearance.Options.UseForeColor = true;
            }

            pnlPaymentCards.BackColor = IsDarkMode ? Color.FromArgb(30, 36, 40) : Color.FromArgb(248, 250, 252);
            paymentCardsHost.BackColor = pnlPaymentCards.BackColor;

            gridViewPayments.Appearance.Row.BackColor = panelBack;
            gridViewPayments.Appearance.Row.ForeColor = textColor;
            gridViewPayments.Appearance.HeaderPanel.BackColor = IsDarkMode ? Color.FromArgb(35, 40, 44) : Color.FromArgb(238, 242, 246);
            gridViewPayments.Appearance.HeaderPanel.ForeColor = textColor;
            gridViewPayments.Appearance.Row.Options.UseBackColor = true;
            gridViewPayments.Appearance.Row.Options.UseForeColor = true;
            gridViewPayments.Appearance.HeaderPanel.Options.UseBackColor = true;
            gridViewPayments.Appearance.HeaderPanel.Options.UseForeColor = true;
        }

        /// <summary>
        /// Safe to call more than once: the display columns are added only if missing and their
        /// values are recomputed for every row.
        /// </summary>
        private void LoadPaymentMethods()
        {
            _paymentMethods = InvoicePaymentMethodRepository.LoadActiveMethodsTable(InitialCashBoxId);
            // A null result becomes an empty table, so later code sees zero methods instead of a
            // null reference.
            if (_paymentMethods == null)
                _paymentMethods = new DataTable();

            // Extra text column that the lookup shows in place of the raw method kind.
            if (!_paymentMethods.Columns.Contains(Localization2.UiStrings.MethodKindTextColumn()))
                _paymentMethods.Columns.Add(Localization2.UiStrings.MethodKindTextColumn(), typeof(string));

            // The yes/no text column is added only when the source has the boolean column, and
            // ConfigurePaymentMethodLookup shows it only in that case too.
            bool hasRequiresReference = _paymentMethods.Columns.Contains(Localization2.UiStrings.RequiresReferenceColumn());
            if (hasRequiresReference && !_paymentMethods.Columns.Contains(Localization2.UiStrings.RequiresReferenceTextColumn()))
                _paymentMethods.Columns.Add(Localization2.UiStrings.RequiresReferenceTextColumn(), typeof(string));

            foreach (DataRow method in _paymentMethods.Rows)
            {
                // Converts the stored kind code to readable text through the repository.
                method[Localization2.UiStrings.MethodKindTextColumn()] = InvoicePaymentMethodRepository.MethodKindText(TextOf(method, Localization2.UiStrings.MethodKindColumn()));
                if (hasRequiresReference)
                {
                    method[Localization2.UiStrings.RequiresReferenceTextColumn()] = BoolOf(method, Localization2.UiStrings.RequiresReferenceColumn())
                        ? Localization2.UiStrings.YesText()
                        : Localization2.UiStrings.NoText();
                }
            }
        }

        /// <summary>
        /// Column names must match those read by ApplyMethodToRow, RecalcRow and CloseWithAction;
        /// the table starts empty and is filled by EnsureOnePaymentRow.
        /// </summary>
        private void BuildRowsTable()
        {
            _rows = new DataTable();
            _rows.Columns.Add(Localization2.UiStrings.PaymentMethodIdColumn(), typeof(int));
            _rows.Columns.Add(Localization2.UiStrings.MethodKindColumn(), typeof(string));
            _rows.Columns.Add(Localization2.UiStrings.IsCashDrawerColumn(), typeof(bool));
            _rows.Columns.Add(Localization2.UiStrings.CashBoxIdColumn(), typeof(int));
            _rows.Columns.Add(Localization2.UiStrings.CashBoxNameColumn(), typeof(string));
            _rows.Columns.Add(Localization2.UiStrings.AmountColumn(), typeof(decimal));
            _rows.Columns.Add(Localization2.UiStrings.ReferenceNoColumn(), typeof(string));
            _rows.Columns.Add(Localization2.UiStrings.TerminalNoColumn(), typeof(string));
            _rows.Columns.Add(Localization2.UiStrings.FeeAmountColumn(), typeof(decimal));
            _rows.Columns.Add(Localization2.UiStrings.NetSettlementColumn(), typeof(decimal));
            _rows.Columns.Add(Localization2.UiStrings.NotesColumn(), typeof(string));
            // Binding the DataTable directly means grid edits, inserts and deletes change _rows
            // itself.
            gridPayments.DataSource = _rows;
        }

        /// <summary>
        /// Rebuilds the columns from scratch, so it can run again after the payment-cards manager
        /// reloads the methods.
        /// </summary>
        private void ConfigureGrid()
        {
            repPaymentMethod.DataSource = _paymentMethods;
            repPaymentMethod.DisplayMember = Localization2.UiStrings.MethodNameColumn();
            repPaymentMethod.ValueMember = Localization2.UiStrings.PaymentMethodIdColumn();
            repPaymentMethod.NullText = Localization2.UiStrings.ChoosePaymentMethodText();
            ConfigurePaymentMethodLookup();

            // Clearing first avoids duplicate columns when the method runs a second time.
            gridViewPayments.Columns.Clear();

            GridColumn methodColumn = gridViewPayments.Columns.AddVisible(Localization2.UiStrings.PaymentMethodIdColumn(), Localization2.UiStrings.PaymentMethodCaption());
            methodColumn.ColumnEdit = repPaymentMethod;
            methodColumn.Width = 170;

            GridColumn amountColumn = gridViewPayments.Columns.AddVisible(Localization2.UiStrings.AmountColumn(), Localization2.UiStrings.AmountCaption());
            amountColumn.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            amountColumn.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
            amountColumn.Width = 110;

            gridViewPayments.Columns.AddVisible(Localization2.UiStrings.ReferenceNoColumn(), Localization2.UiStrings.ReferenceNoCaption()).Width = 160;
            gridViewPayments.Columns.AddVisible(Localization2.UiStrings.TerminalNoColumn(), Localization2.UiStrings.TerminalNoCaption()).Width = 120;

            GridColumn feeColumn = gridViewPayments.Columns.AddVisible(Localization2.UiStrings.FeeAmountColumn(), Localization2.UiStrings.FeeCaption());
            feeColumn.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            feeColumn.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
            feeColumn.Width = 90;

            GridColumn netColumn = gridViewPayments.Columns.AddVisible(Localization2.UiStrings.NetSettlementColumn(), Localization2.UiStrings.NetCaption());
            netColumn.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            netColumn.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
            // The net and cash-box columns are read-only because RecalcRow and ApplyMethodToRow
            // compute them from amount, fee and the chosen method.
            netColumn.OptionsColumn.AllowEdit = false;
            netColumn.Width = 100;

            GridColumn cashBoxColumn = gridViewPayments.Columns.AddVisible(Localization2.UiStrings.CashBoxNameColumn(), Localization2.UiStrings.CashBoxCaption());
            cashBoxColumn.OptionsColumn.AllowEdit = false;
            cashBoxColumn.Width = 180;

            gridViewPayments.OptionsView.ShowGroupPanel = false;
            gridViewPayments.OptionsView.ShowIndicator = false;
            gridViewPayments.RowHeight = 34;
        }

        /// <summary>
        /// BeginUpdate/EndUpdate batch the column rebuild; EndUpdate runs in finally so the editor
        /// is not left in update mode.
        /// </summary>
        private void ConfigurePaymentMethodLookup()
        {
            if (repPaymentMethod == null)
                return;

            // The lookup's columns are what the drop-down shows; its value stays the method id set
            // in ConfigureGrid.
            repPaymentMethod.BeginUpdate();
            try
            {
                repPaymentMethod.Columns.Clear();
                repPaymentMethod.ShowHeader = true;
                repPaymentMethod.ShowFooter = false;
                repPaymentMethod.NullText = Localization2.UiStrings.ChoosePaymentMethodText();
                repPaymentMethod.SearchMode = SearchMode.AutoSuggest;
                repPaymentMethod.AutoSearchColumnIndex = 0;
                repPaymentMethod.PopupWidth = 540;
                repPaymentMethod.DropDownRows = 10;
                repPaymentMethod.TextEditStyle = TextEditStyles.Standard;
                repPaymentMethod.Columns.Add(new LookUpColumnInfo(Localization2.UiStrings.MethodNameColumn(), Localization2.UiStrings.PaymentMethodCaption(), 170));
                repPaymentMethod.Columns.Add(new LookUpColumnInfo(Localization2.UiStrings.CashBoxNameColumn(), Localization2.UiStrings.CashBoxCaption(), 220));
                repPaymentMethod.Columns.Add(new LookUpColumnInfo(Localization2.UiStrings.MethodKindTextColumn(), Localization2.UiStrings.MethodKindCaption(), 100));
                // Shown only when LoadPaymentMethods added the yes/no text column.
                if (_paymentMethods != null && _paymentMethods.Columns.Contains(Localization2.UiStrings.RequiresReferenceTextColumn()))
                    repPaymentMethod.Columns.Add(new LookUpColumnInfo(Localization2.UiStrings.RequiresReferenceTextColumn(), Localization2.UiStrings.RequiresReferenceCaption(), 90));
            }
            finally
            {
                repPaymentMethod.EndUpdate();
            }
        }

        /// <summary>
        /// Keeps a row's derived fields consistent after a user edit and refreshes the footer.
        /// </summary>
        private void gridViewPayments_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Negative handles are special rows such as the new-item row, which have no DataRow
            // yet.
            if (e.RowHandle < 0)
                return;

            DataRow row = gridViewPayments.GetDataRow(e.RowHandle);
            if (row == null)
                return;

            string fieldName = e.Column.FieldName;
            // A new method refreshes the cash box, kind and fee fields from that method before the
            // recalculation.
            if (fieldName == Localization2.UiStrings.PaymentMethodIdColumn())
                ApplyMethodToRow(row);

            // Changing the amount, the method or the fee recomputes the net settlement; changes to
            // the reference, terminal or notes only refresh the footer.
            if (fieldName == Localization2.UiStrings.AmountColumn() ||
                fieldName == Localization2.UiStrings.PaymentMethodIdColumn() ||
                fieldName == Localization2.UiStrings.FeeAmountColumn())
                RecalcRow(row);

            UpdateFooterTotals();
        }

        /// <summary>
        /// Backs the pay-all button and runs at the end of Load: discards every existing row and
        /// adds one for the default cash method.
        /// </summary>
        private void EnsureOnePaymentRow()
        {
            // With no methods there is nothing to assign, so existing rows are left as they are.
            if (_paymentMethods == null || _paymentMethods.Rows.Count == 0)
                return;

            // Clear removes the rows outright instead of marking them Deleted, so nothing stale
            // remains for SumSplits or CloseWithAction.
            _rows.Rows.Clear();
            DataRow cashMethod = GetDefaultCashMethod();
            DataRow row = _rows.NewRow();
            row[Localization2.UiStrings.PaymentMethodIdColumn()] = ToInt(cashMethod[Localization2.UiStrings.PaymentMethodIdColumn()]);
            // The amount is the full net, not the paid input. Example: net 900 and paid 500 make a
            // 900 row, which then differs from the capped paid amount of 500 by 400.
            row[Localization2.UiStrings.AmountColumn()] = ComputeNet(ToDecimal(spDiscount.EditValue));
            _rows.Rows.Add(row);
            ApplyMethodToRow(row);
            RecalcRow(row);
            UpdateFooterTotals();
        }

        /// <summary>
        /// Adds a row holding whatever part of the capped paid amount the current rows do not yet
        /// cover.
        /// </summary>
        private void AddRemainingAsRow()
        {
            // Example: paid 800, net 900, rows summing to 500 give min(800, 900) − 500 = 300; if
            // the rows already exceed the paid amount the result is floored to 0.
            decimal remaining = Math.Max(0m, Math.Min(ToDecimal(spPaid.EditValue), ComputeNet(ToDecimal(spDiscount.EditValue))) - SumSplits());
            DataRow cashMethod = GetDefaultCashMethod();
            DataRow row = _rows.NewRow();
            // With no methods loaded the row gets no method id and stays incomplete, which blocks
            // saving until the user picks one.
            if (cashMethod != null)
                row[Localization2.UiStrings.PaymentMethodIdColumn()] = ToInt(cashMethod[Localization2.UiStrings.PaymentMethodIdColumn()]);
            row[Localization2.UiStrings.AmountColumn()] = remaining;
            _rows.Rows.Add(row);
            if (cashMethod != null)
                ApplyMethodToRow(row);
            RecalcRow(row);
            UpdateFooterTotals();
        }

        /// <summary>
        /// Commits pending edits, then deletes the focused row; the footer refresh runs in finally
        /// whether the delete succeeds or fails.
        /// </summary>
        private void DeleteCurrentRow()
        {
            try
            {
                if (_rows == null || gridViewPayments.FocusedRowHandle < 0)
                    return;

                // Suppresses the footer refresh from RowCountChanged while the delete is in
                // progress; finally clears the flag and refreshes once.
                _loading = true;
                // Closing the editor and posting the row first keeps an in-progress edit from
                // being lost or applied to another row after the delete.
                gridViewPayments.CloseEditor();
                gridViewPayments.UpdateCurrentRow();
                int rowHandle = gridViewPayments.FocusedRowHandle;
                // Checked again because posting the edit can change the focused row.
                if (rowHandle < 0)
                    return;

                gridViewPayments.DeleteRow(rowHandle);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Business, Localization2.UiStrings.DeleteRowSource(), Localization2.UiStrings.AdvancedPaymentFormKey(), null, Localization2.UiStrings.DeleteRowOperation(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                ShowErrorAlert(Localization2.UiStrings.DeleteRowFailedMessage());
            }
            finally
            {
                // Runs on every path, including the early return, so _loading is never left true.
                _loading = false;
                gridViewPayments.RefreshData();
                UpdateFooterTotals();
            }
        }

        /// <summary>
        /// Rebuilds the card strip from _paymentMethods; it is also called after the manager dialog
        /// closes.
        /// </summary>
        private void BuildPaymentCards()
        {
            try
            {
                if (paymentCardsHost == null)
                    return;

                // Suspended before the clear, and the finally block resumes layout even when the
                // method returns early.
                paymentCardsHost.SuspendLayout();
                paymentCardsHost.Controls.Clear();
                // With no methods the strip is left empty after the clear.
                if (_paymentMethods == null || _paymentMethods.Rows.Count == 0)
                    return;

                // Counts only the cards actually created, so hotkey numbers match the order used
                // by ApplyPaymentMethodButton.
                int cardNumber = 0;
                foreach (DataRow method in _paymentMethods.Rows)
                {
                    if (!IsCardVisible(method))
                        continue;

                    SimpleButton card = new SimpleButton();
                    int methodId = IntOf(method, Localization2.UiStrings.PaymentMethodIdColumn());
                    card.Width = 150;
                    card.Height = 72;
                    card.Margin = new Padding(6);
                    card.Text = TextOf(method, Localization2.UiStrings.MethodNameColumn());
                    cardNumber++;
                    // Only the first nine cards show a hotkey hint, because Alt+1…Alt+9 are the
                    // only hotkeys.
                    card.ToolTip = TextOf(method, Localization2.UiStrings.CashBoxNameColumn()) +
                                   (cardNumber <= 9
                                       ? Localization2.UiStrings.HotkeyHintPrefix() + cardNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) + Localization2.UiStrings.HotkeyHintSuffix()
                                       : string.Empty);
                    card.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.5f, FontStyle.Bold);
                    card.Appearance.Options.UseFont = true;
                    // Thumbnail at 64×40, drawn above the text.
                    card.ImageOptions.Image = MelroliaPaymentCardImageService.GetThumbnailOrDefault(methodId, TextOf(method, Localization2.UiStrings.CardImageColumn()), new Size(64, 40));
                    card.ImageOptions.ImageToTextAlignment = ImageAlignToText.TopCenter;
                    // The Tag carries the method row, which the click handler and the hotkey path
                    // both apply.
                    card.Tag = method;
                    card.Click += PaymentCard_Click;
                    paymentCardsHost.Controls.Add(card);
                }
            }
            finally
            {
                if (paymentCardsHost != null)
                    paymentCardsHost.ResumeLayout();
            }
        }

        /// <summary>
        /// Cash-drawer methods and methods of the cash kind get no card, since the pay-all button
        /// already covers cash.
        /// </summary>
        private bool IsCardVisible(DataRow method)
        {
            if (method == null)
                return false;
            if (BoolOf(method, Localization2.UiStrings.IsCashDrawerColumn()))
                return false;
            if (string.Equals(TextOf(method, Localization2.UiStrings.MethodKindColumn()), Localization2.UiStrings.CashMethodKind(), StringComparison.OrdinalIgnoreCase))
                return false;
            // A method is shown when its show-as-card flag is true, or when the table has no such
            // column at all.
            return BoolOf(method, Localization2.UiStrings.ShowAsCardColumn()) || !method.Table.Columns.Contains(Localization2.UiStrings.ShowAsCardColumn());
        }

        /// <summary>
        /// Shared by card clicks and Alt+digit hotkeys: puts the method on the focused row, or on a
        /// new row when nothing is focused.
        /// </summary>
        private void ApplyPaymentMethodToActiveRow(DataRow method)
        {
            try
            {
                if (method == null)
                    return;

                // A method without a positive cash box id is refused, because CloseWithAction
                // would reject such a row anyway.
                if (IntOf(method, Localization2.UiStrings.CashBoxIdColumn()) <= 0)
                {
                    ShowValidationAlert(Localization2.UiStrings.MethodWithoutAccountMessage());
                    return;
                }

                // Due is the paid input capped at net. Example: paid 1200, net 1000 gives 1000.
                decimal due = Math.Min(ToDecimal(spPaid.EditValue), ComputeNet(ToDecimal(spDiscount.EditValue)));
                decimal amount = Math.Max(0m, due - SumSplits());
                // When nothing remains, the method gets the whole due. Example: due 1000 and one
                // focused row of 1000 give remaining 0, so the row is reassigned with 1000.
                if (amount <= 0m)
                    amount = due;

                DataRow target = null;
                // The focused row is overwritten rather than a new row being added, so clicking
                // cards in a row changes the method of one row.
                if (gridViewPayments.FocusedRowHandle >= 0)
                    target = gridViewPayments.GetDataRow(gridViewPayments.FocusedRowHandle);
                // No focused row means a new row is appended and filled.
                if (target == null)
                {
                    target = _rows.NewRow();
                    _rows.Rows.Add(target);
                }

                target[Localization2.UiStrings.PaymentMethodIdColumn()] = IntOf(method, Localization2.UiStrings.PaymentMethodIdColumn());
                target[Localization2.UiStrings.AmountColumn()] = amount;
                ApplyMethodToRow(target);
                RecalcRow(target);
                gridViewPayments.RefreshData();
                UpdateFooterTotals();
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Business, Localization2.UiStrings.ApplyMethodSource(), Localization2.UiStrings.AdvancedPaymentFormKey(), null, Localization2.UiStrings.ApplyMethodOperation(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                ShowErrorAlert(Localization2.UiStrings.ApplyMethodFailedMessage());
            }
        }

        /// <summary>
        /// After the manager dialog closes, methods, lookup and cards are reloaded so any added or
        /// changed methods appear without reopening this form.
        /// </summary>
        private void OpenPaymentCardsManager()
        {
            try
            {
                PermissionRecord permission = PermissionService.For(Localization2.UiStrings.PaymentCardsModuleKey());
                // A missing permission record is treated as allowed; only an explicit lack of view
                // rights blocks.
                if (permission != null && !permission.CanView)
                {
                    ShowValidationAlert(Localization2.UiStrings.PaymentCardsNoPermissionMessage());
                    return;
                }

                // Shown modally with this form as owner and disposed when it closes.
                using (FrmPaymentCardsWpfHost host = new FrmPaymentCardsWpfHost())
                {
                    host.ShowDialog(this);
                }

                // Existing grid rows keep their method ids; a row whose method disappears simply
                // no longer resolves through FindMethod.
                LoadPaymentMethods();
                ConfigureGrid();
                BuildPaymentCards();
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.ShowErrorAlert(ex, Localization2.UiStrings.OpenCardsManagerErrorMessage(), this, RalveDor.Models.DaqiqErrorCategory.Ui, Localization2.UiStrings.OpenCardsManagerContext());
            }
        }

        /// <summary>
        /// Returns the first cash-drawer or cash-kind method, else the first method, else null when
        /// there are no methods.
        /// </summary>
        private DataRow GetDefaultCashMethod()
        {
            if (_paymentMethods == null)
                return null;

            foreach (DataRow method in _paymentMethods.Rows)
            {
                if (BoolOf(method, Localization2.UiStrings.IsCashDrawerColumn()) ||
                    string.Equals(TextOf(method, Localization2.UiStrings.MethodKindColumn()), Localization2.UiStrings.CashMethodKind(), StringComparison.OrdinalIgnoreCase))
                    return method;
            }

            // Falls back to the first row so the pay-all row always gets some method when at least
            // one exists.
            return _paymentMethods.Rows.Count > 0 ? _paymentMethods.Rows[0] : null;
        }

        /// <summary>
        /// Linear search by id; used for every row recalculation and validation.
        /// </summary>
        private DataRow FindMethod(int methodId)
        {
            // Ids of zero or below, including DBNull converted by ToInt, never match.
            if (_paymentMethods == null || methodId <= 0)
                return null;

            foreach (DataRow method in _paymentMethods.Rows)
            {
                if (ToInt(method[Localization2.UiStrings.PaymentMethodIdColumn()]) == methodId)
                    return method;
            }

            return null;
        }

        /// <summary>
        /// Copies the cash box, kind and cash-drawer flag from the chosen method onto the row,
        /// overwriting earlier values, and computes the fee and net.
        /// </summary>
        private void ApplyMethodToRow(DataRow row)
        {
            DataRow method = FindMethod(ToInt(row[Localization2.UiStrings.PaymentMethodIdColumn()]));
            if (method == null)
                return;

            // Overwrites the cash box even if the row had one, so a change of method always moves
            // the row to that method's account.
            row[Localization2.UiStrings.CashBoxIdColumn()] = ToInt(method[Localization2.UiStrings.CashBoxIdColumn()]);
            row[Localization2.UiStrings.CashBoxNameColumn()] = TextOf(method, Localization2.UiStrings.CashBoxNameColumn());
            row[Localization2.UiStrings.MethodKindColumn()] = TextOf(method, Localization2.UiStrings.MethodKindColumn());
            row[Localization2.UiStrings.IsCashDrawerColumn()] = BoolOf(method, Localization2.UiStrings.IsCashDrawerColumn());

            decimal amount = ToDecimal(row[Localization2.UiStrings.AmountColumn()]);
            // The fee comes from the method's percent and fixed parts through
            // InvoicePaymentFeeCalculator; missing columns read as 0.
            decimal fee = InvoicePaymentFeeCalculator.ComputeFee(amount, DecimalOf(method, Localization2.UiStrings.FeePercentColumn()), DecimalOf(method, Localization2.UiStrings.FeeFixedColumn()));
            row[Localization2.UiStrings.FeeAmountColumn()] = fee;
            row[Localization2.UiStrings.NetSettlementColumn()] = InvoicePaymentFeeCalculator.ComputeNetSettlement(amount, fee);
        }

        /// <summary>
        /// Recomputes fee and net for a row; it fills the cash box only when the row lacks one,
        /// unlike ApplyMethodToRow.
        /// </summary>
        private void RecalcRow(DataRow row)
        {
            if (row == null)
                return;

            decimal amount = ToDecimal(row[Localization2.UiStrings.AmountColumn()]);
            DataRow method = FindMethod(ToInt(row[Localization2.UiStrings.PaymentMethodIdColumn()]));
            // For a row with an unknown method the fee already in the row is kept, so a typed fee
            // still affects the net.
            decimal fee = ToDecimal(row[Localization2.UiStrings.FeeAmountColumn()]);
            if (method != null)
            {
                fee = InvoicePaymentFeeCalculator.ComputeFee(amount, DecimalOf(method, Localization2.UiStrings.FeePercentColumn()), DecimalOf(method, Localization2.UiStrings.FeeFixedColumn()));
                row[Localization2.UiStrings.FeeAmountColumn()] = fee;
                // An existing positive cash box id is kept rather than replaced by the method's.
                if (IntOf(row, Localization2.UiStrings.CashBoxIdColumn()) <= 0)
                    row[Localization2.UiStrings.CashBoxIdColumn()] = ToInt(method[Localization2.UiStrings.CashBoxIdColumn()]);
                if (string.IsNullOrWhiteSpace(TextOf(row, Localization2.UiStrings.CashBoxNameColumn())))
                    row[Localization2.UiStrings.CashBoxNameColumn()] = TextOf(method, Localization2.UiStrings.CashBoxNameColumn());
                row[Localization2.UiStrings.MethodKindColumn()] = TextOf(method, Localization2.UiStrings.MethodKindColumn());
                row[Localization2.UiStrings.IsCashDrawerColumn()] = BoolOf(method, Localization2.UiStrings.IsCashDrawerColumn());
            }

            // Example: amount 100 and fee 2.5 give net 97.5; a fee of 120 gives 0, not −20.
            row[Localization2.UiStrings.NetSettlementColumn()] = Math.Max(0m, amount - fee);
        }

        /// <summary>
        /// A positive percent is turned into an amount of TotalAmount; otherwise the fixed initial
        /// discount is used.
        /// </summary>
        private decimal ComputeInitialDiscount()
        {
            // A percent of 0 or below falls through to InitialDiscount.
            if (InitialDiscountPercent.HasValue && InitialDiscountPercent.Value > 0m)
                return InvoiceHeaderDiscountPercent.AmountFromPercent(TotalAmount, InitialDiscountPercent.Value);

            return InitialDiscount;
        }

        /// <summary>
        /// Refreshes the net, split total and difference labels; it never touches the rows.
        /// </summary>
        private void UpdateFooterTotals()
        {
            // Skipped during Load and during row deletes; those paths call it once afterwards.
            if (_loading)
                return;

            // Closes the grid editor so a value being typed is posted before the rows are summed.
            gridViewPayments.CloseEditor();
            decimal discount = ToDecimal(spDiscount.EditValue);
            decimal paidInput = ToDecimal(spPaid.EditValue);
            decimal net = ComputeNet(discount);
            // Paid is capped at net. Example: net 1000, paid input 1200 gives 1000.
            decimal paid = paidInput > net ? net : paidInput;
            decimal splitTotal = SumSplits();
            // Positive when the rows cover less than the capped paid amount, negative when they
            // cover more; example: paid 1000 and rows 700 give 300.
            decimal difference = paid - splitTotal;

            lblNetValue.Text = FormatMoney(net);
            lblSplitTotalValue.Text = FormatMoney(splitTotal);
            lblDifferenceValue.Text = FormatMoney(difference);
        }

        /// <summary>
        /// Adds the amounts of the rows that are not deleted; an empty or missing table gives 0.
        /// </summary>
        private decimal SumSplits()
        {
            if (_rows == null || _rows.Rows.Count == 0)
                return 0m;

            decimal total = 0m;
            // The CurrentRows filter leaves out rows with RowState Deleted, whose values cannot be
            // read through the default row version.
            foreach (DataRow row in _rows.Select(null, null, DataViewRowState.CurrentRows))
                total += DecimalOf(row, Localization2.UiStrings.AmountColumn());

            return total;
        }

        /// <summary>
        /// Commits grid edits, checks every row, builds Result and sets DialogResult OK; any failed
        /// check shows an alert and leaves the dialog open.
        /// </summary>
        private void CloseWithAction(MelroliaInvoicePaymentAction action, string templateCode = null)
        {
            try
            {
                // Posts the cell being edited so its value is counted in the check below.
                gridViewPayments.CloseEditor();
                gridViewPayments.UpdateCurrentRow();

                decimal discount = ToDecimal(spDiscount.EditValue);
                decimal paidInput = ToDecimal(spPaid.EditValue);
                decimal net = ComputeNet(discount);
                // Uses the uncapped paid input, so overpaying makes this negative. Example: net
                // 1000, paid 1200 gives −200.
                decimal remaining = net - paidInput;
                // Capped copy used for the split check, Result.Paid and the pay-type choice.
                decimal paid = paidInput > net ? net : paidInput;
                decimal splitTotal = SumSplits();

                // Allows 0.01 of rounding. Example: paid 1000 and rows 999.995 pass; rows 999.98
                // fail. A zero paid amount skips the check.
                if (paid > 0m && Math.Abs(splitTotal - paid) > 0.01m)
                {
                    ShowValidationAlert(Localization2.UiStrings.SplitMismatchMessage());
                    return;
                }

                List<InvoicePaymentSplit> splits = new List<InvoicePaymentSplit>();
                // Enumerates all rows, so deleted ones must be skipped by hand before any column
                // is read.
                foreach (DataRow row in _rows.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                        continue;

                    int methodId = ToInt(row[Localization2.UiStrings.PaymentMethodIdColumn()]);
                    int cashBoxId = ToInt(row[Localization2.UiStrings.CashBoxIdColumn()]);
                    decimal amount = ToDecimal(row[Localization2.UiStrings.AmountColumn()]);
                    // Every remaining row needs a method, a cash box and a positive amount, even
                    // when the paid amount is zero.
                    if (methodId <= 0 || cashBoxId <= 0 || amount <= 0m)
                    {
                        ShowValidationAlert(Localization2.UiStrings.IncompleteRowMessage());
                        return;
                    }

                    DataRow method = FindMethod(methodId);
                    // Reference and terminal numbers are required only when the method's flags
                    // demand them; a row whose method no longer resolves skips both checks.
                    if (method != null && BoolOf(method, Localization2.UiStrings.RequiresReferenceColumn()) && string.IsNullOrWhiteSpace(TextOf(row, Localization2.UiStrings.ReferenceNoColumn())))
                    {
                        ShowValidationAlert(Localization2.UiStrings.MethodRequiresPrefix() + TextOf(method, Localization2.UiStrings.MethodNameColumn()) + Localization2.UiStrings.ReferenceRequiredSuffix());
                        return;
                    }

                    if (method != null && BoolOf(method, Localization2.UiStrings.RequiresTerminalColumn()) && string.IsNullOrWhiteSpace(TextOf(row, Localization2.UiStrings.TerminalNoColumn())))
                    {
                        ShowValidationAlert(Localization2.UiStrings.MethodRequiresPrefix() + TextOf(method, Localization2.UiStrings.MethodNameColumn()) + Localization2.UiStrings.TerminalRequiredSuffix());
                        return;
                    }

                    splits.Add(new InvoicePaymentSplit
                    {
                        PaymentMethodID = methodId,
                        CashBoxID = cashBoxId,
                        SettlementAccountID = cashBoxId,
                        CashBoxName = TextOf(row, Localization2.UiStrings.CashBoxNameColumn()),
                        Amount = amount,
                        PayMethod = method == null
                            ? InvoicePaymentMethodRepository.MethodKindText(TextOf(row, Localization2.UiStrings.MethodKindColumn()))
                            : TextOf(method, Localization2.UiStrings.MethodNameColumn()),
                        MethodKind = TextOf(row, Localization2.UiStrings.MethodKindColumn()),
                        IsCashDrawer = BoolOf(row, Localization2.UiStrings.IsCashDrawerColumn()),
                        ReferenceNo = TextOf(row, Localization2.UiStrings.ReferenceNoColumn()),
                        TerminalNo = TextOf(row, Localization2.UiStrings.TerminalNoColumn()),
                        FeeAmount = DecimalOf(row, Localization2.UiStrings.FeeAmountColumn()),
                        NetSettlementAmount = DecimalOf(row, Localization2.UiStrings.NetSettlementColumn()),
                        SettlementStatus = Localization2.UiStrings.PendingSettlementStatus(),
                        Notes = TextOf(row, Localization2.UiStrings.NotesColumn())
                    });
                }

                // Example of the pay-type choice: net 1000 with paid 1000 gives remaining 0 and id
                // 0; paid 400 gives 1; paid 0 gives 2.
                Result = new MelroliaInvoicePaymentDialogResult
                {
                    Accepted = true,
                    Action = action,
                    LevelUsed = MelroliaInvoiceTotalsLevel.AdvancedPaymentDetails,
                    SelectedCashBoxId = splits.Count > 0 ? splits[0].EffectiveSettlementAccountID : InitialCashBoxId,
                    SelectedPayTypeId = remaining <= 0m ? 0 : (paid <= 0m ? 2 : 1),
                    Discount = discount,
                    DiscountPercent = InvoiceHeaderDiscountPercent.PreservePercentIfUntouched(InitialDiscountPercent, TotalAmount, discount),
                    Expenses = InitialExpenses,
                    ExpensesBearerId = InitialExpensesBearerId,
                    Additions = InitialAdditions,
                    TaxAmount = InitialTaxAmount,
                    Paid = paid,
                    Net = net,
                    Remaining = remaining,
                    RequestedPrintTemplateCode = action == MelroliaInvoicePaymentAction.SaveAndPrint
                        ? RalveDor.Models.MelroliaPrintCenterService.NormalizeAnyInvoiceTemplateCode(templateCode, RalveDor.Models.MelroliaPrintCenterService.GetEffectiveArabicInvoiceTemplateCode(Localization2.UiStrings.DefaultInvoiceTemplateCode()))
                        : string.Empty,
                    PaymentSplits = splits
                };
                // Setting DialogResult on a modal form closes it; Result has already been
                // replaced.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Business, Localization2.UiStrings.SavePaymentSource(), Localization2.UiStrings.AdvancedPaymentFormKey(), null, Localization2.UiStrings.SavePaymentOperation(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                ShowErrorAlert(Localization2.UiStrings.SavePaymentFailedMessage());
            }
        }

        /// <summary>
        /// All adjustments except the discount come from the Initial* properties, so only the
        /// discount changes while the dialog is open.
        /// </summary>
        private decimal ComputeNet(decimal discount)
        {
            return InvoiceNetCalculator.Net(TotalAmount, discount, InitialAdditions, InitialExpenses, InitialTaxAmount,
                InvoiceNetCalculator.IncludeExpensesInCustomerAmount(InvoiceType, InitialExpensesBearerId, false));
        }

        /// <summary>
        /// A null currency context gives an empty caption.
        /// </summary>
        private string FormatMoney(decimal value)
        {
            string caption = _currency == null ? string.Empty : _currency.DocumentCaption;
            // Invariant culture keeps the number format independent of the user's locale; Trim
            // removes padding left when the caption is empty.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, Localization2.UiStrings.MoneyWithCurrencyFormat(), value, caption).Trim();
        }

        // المحولات التالية تقرأ قيم DataTable بأمان: تتجاوز DBNull بإرجاع
        // القيمة الافتراضية، وتُسند للأنواع الرقمية والمنطقية والنصية بدل
        // توقع النوع الدقيق.
        private static int ToInt(object value)
        {
            // Null and DBNull read as 0; an int is returned without conversion.
            if (value == null || value == DBNull.Value) return 0;
            if (value is int i) return i;
            decimal decimalValue = ToDecimal(value);
            // Out-of-range values clamp to the int limits instead of overflowing. Example: 3e10
            // becomes int.MaxValue.
            if (decimalValue >= int.MaxValue) return int.MaxValue;
            if (decimalValue <= int.MinValue) return int.MinValue;
            // Truncates toward zero: 2.9 gives 2 and −2.9 gives −2.
            return (int)decimal.Truncate(decimalValue);
        }

        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            if (value is decimal d) return d;
            // A bool reads as 1 or 0, so flag columns can feed numeric code.
            if (value is bool b) return b ? 1m : 0m;
            if (value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong)
                return Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
            // NaN, infinities and magnitudes above 7.9e28, about decimal's limit, read as 0
            // instead of throwing on the cast.
            if (value is double doubleValue)
                return (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue) || Math.Abs(doubleValue) > 7.9e28)
                    ? 0m
                    : (decimal)doubleValue;
            if (value is float floatValue)
                return (float.IsNaN(floatValue) || float.IsInfinity(floatValue) || Math.Abs(floatValue) > 7.9e28f)
                    ? 0m
                    : (decimal)floatValue;

            // Any other type goes through its string form.
            string text = ToStringSafe(value);
            if (text.Length == 0) return 0m;
            // Current culture is tried before invariant. Example: "1.5" under a culture with a
            // comma decimal separator may fail the first parse and then succeed as 1.5 under
            // invariant.
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out decimal parsed))
                return parsed;
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                return parsed;
            return 0m;
        }

        private static bool ToBool(object value)
        {
            if (value == null || value == DBNull.Value) return false;
            if (value is bool b) return b;
            // A byte array is true when its first byte is non-zero.
            if (value is byte[] bytes) return bytes.Length > 0 && bytes[0] != 0;
            if (value is string s)
            {
                string trimmed = s.Trim();
                if (trimmed.Length == 0) return false;
                // "true"/"false" are recognised in any case; any other text is true when it parses
                // to a non-zero number. Example: "0" is false and "2" is true.
                if (bool.TryParse(trimmed, out bool parsed)) return parsed;
                return ToDecimal(trimmed) != 0m;
            }
            return ToDecimal(value) != 0m;
        }

        /// <summary>
        /// Null and DBNull become an empty string; other values format with the current culture.
        /// </summary>
        private static string ToStringSafe(object value)
        {
            if (value == null || value == DBNull.Value) return string.Empty;
            if (value is string s) return s;
            return Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        }

        /// <summary>
        /// Reading a Deleted row or a missing column would throw, so the typed readers check here
        /// first and return defaults.
        /// </summary>
        private static bool HasReadableColumn(DataRow row, string columnName)
        {
            return row != null &&
                   row.RowState != DataRowState.Deleted &&
                   row.Table != null &&
                   !string.IsNullOrWhiteSpace(columnName) &&
                   row.Table.Columns.Contains(columnName);
        }

        /// <summary>
        /// This reader and the three below return 0, false or an empty string when the row or
        /// column is unreadable.
        /// </summary>
        private static int IntOf(DataRow row, string columnName)
        {
            return HasReadableColumn(row, columnName) ? ToInt(row[columnName]) : 0;
        }

        private static decimal DecimalOf(DataRow row, string columnName)
        {
            return HasReadableColumn(row, columnName) ? ToDecimal(row[columnName]) : 0m;
        }

        private static bool BoolOf(DataRow row, string columnName)
        {
            return HasReadableColumn(row, columnName) && ToBool(row[columnName]);
        }

        private static string TextOf(DataRow row, string columnName)
        {
            return HasReadableColumn(row, columnName) ? ToStringSafe(row[columnName]) : string.Empty;
        }

        /// <summary>
        /// Starts with Latin printing unchecked, so each opening defaults to the Arabic template.
        /// </summary>
        private void ApplyRequestedPrintOptions()
        {
            chkLatinPrint.Checked = false;
            chkLatinPrint.Visible = IsSaveAndPrintRequest;
        }

        /// <summary>
        /// قالب الطباعة المطلوب: القالب العربي الفعّال، أو القالب الأجنبي 80 عند اختيار الطباعة اللاتينية.
        /// </summary>
        private string GetSelectedAdvanceTemplateCode()
        {
            // Worked out first so it can serve as the result both when Latin printing is off and
            // when resolving the foreign template fails.
            string code = RalveDor.Models.MelroliaPrintCenterService.GetEffectiveArabicInvoiceTemplateCode(Localization2.UiStrings.DefaultInvoiceTemplateCode());
            // A null or unchecked box means the Arabic template.
            if (chkLatinPrint == null || !chkLatinPrint.Checked)
                return code;

            try
            {
                string foreign = MelroliaInvoicePrintTemplateService.ResolveForeign80TemplateCode();
                return RalveDor.Models.MelroliaPrintCenterService.GetEffectiveForeignInvoiceTemplateCode(foreign);
            }
            catch (Exception x)
            {
                // On failure the error is logged and shown, and printing still goes ahead with the
                // Arabic template.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(x, RalveDor.Models.DaqiqErrorCategory.Reporting, "GetSelectedAdvanceTemplateCode", Localization2.UiStrings.AdvancedPaymentFormKey(), null, "اختيار تعديل الترجمة", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                ShowErrorAlert("تعذر تجهيز تعديل الترجمة حالياً.");
                return code;
            }
        }

        /// <summary>
        /// The sender is always a card built by BuildPaymentCards, so its Tag is the method row.
        /// </summary>
        private void PaymentCard_Click(object sender, EventArgs e)
        {
            ApplyPaymentMethodToActiveRow((DataRow)((SimpleButton)sender).Tag);
        }

        /// <summary>
        /// Disposes the component container, then the base class releases the controls.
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
        /// Creates the controls at fixed pixel positions inside a 1040×700 client area; the first
        /// layout pass later moves them into the scroll body and bottom bar. The BeginInit/EndInit
        /// and Suspend/ResumeLayout pairs hold back property validation and layout until every
        /// control is configured.
        /// </summary>
        private void InitializeComponent()
        {
            pnlMain = new PanelControl();
            chkLatinPrint = new CheckEdit();
            lblTitle = new LabelControl();
            lblInvoiceInfo = new LabelControl();
            lblTotalCaption = new LabelControl();
            lblTotalValue = new LabelControl();
            lblDiscountCaption = new LabelControl();
            spDiscount = new SpinEdit();
            lblPaidCaption = new LabelControl();
            spPaid = new SpinEdit();
            btnCashAll = new SimpleButton();
            lblNetCaption = new LabelControl();
            lblNetValue = new LabelControl();
            lblSplitCaption = new LabelControl();
            lblSplitTotalValue = new LabelControl();
            lblDifferenceCaption = new LabelControl();
            lblDifferenceValue = new LabelControl();
            gridPayments = new GridControl();
            gridViewPayments = new GridView();
            repPaymentMethod = new RepositoryItemLookUpEdit();
            lblPaymentCardsCaption = new LabelControl();
            pnlPaymentCards = new PanelControl();
            paymentCardsHost = new FlowLayoutPanel();
            btnManagePaymentCards = new SimpleButton();
            btnAddRow = new SimpleButton();
            btnDeleteRow = new SimpleButton();
            btnApprove = new SimpleButton();
            btnApprovePrint = new SimpleButton();
            btnCancel = new SimpleButton();
            ((ISupportInitialize)pnlMain).BeginInit();
            pnlMain.SuspendLayout();
            ((ISupportInitialize)chkLatinPrint.Properties).BeginInit();
            ((ISupportInitialize)spDiscount.Properties).BeginInit();
            ((ISupportInitialize)spPaid.Properties).BeginInit();
            ((ISupportInitialize)gridPayments).BeginInit();
            ((ISupportInitialize)gridViewPayments).BeginInit();
            ((ISupportInitialize)repPaymentMethod).BeginInit();
            ((ISupportInitialize)pnlPaymentCards).BeginInit();
            pnlPaymentCards.SuspendLayout();
            SuspendLayout();
            // 
            // pnlMain
            // 
            pnlMain.BorderStyle = BorderStyles.NoBorder;
            pnlMain.Controls.Add(chkLatinPrint);
            pnlMain.Controls.Add(lblTitle);
            pnlMain.Controls.Add(lblInvoiceInfo);
            pnlMain.Controls.Add(lblTotalCaption);
            pnlMain.Controls.Add(lblTotalValue);
            pnlMain.Controls.Add(lblDiscountCaption);
            pnlMain.Controls.Add(spDiscount);
            pnlMain.Controls.Add(lblPaidCaption);
            pnlMain.Controls.Add(spPaid);
            pnlMain.Controls.Add(btnCashAll);
            pnlMain.Controls.Add(lblNetCaption);
            pnlMain.Controls.Add(lblNetValue);
            pnlMain.Controls.Add(lblSplitCaption);
            pnlMain.Controls.Add(lblSplitTotalValue);
            pnlMain.Controls.Add(lblDifferenceCaption);
            pnlMain.Controls.Add(lblDifferenceValue);
            pnlMain.Controls.Add(gridPayments);
            pnlMain.Controls.Add(lblPaymentCardsCaption);
            pnlMain.Controls.Add(pnlPaymentCards);
            pnlMain.Controls.Add(btnManagePaymentCards);
            pnlMain.Controls.Add(btnAddRow);
            pnlMain.Controls.Add(btnDeleteRow);
            pnlMain.Controls.Add(btnApprove);
            pnlMain.Controls.Add(btnApprovePrint);
            pnlMain.Controls.Add(btnCancel);
            pnlMain.Dock = DockStyle.Fill;
            pnlMain.Location = new Point(0, 0);
            pnlMain.Name = Localization2.UiStrings.MainPanelName();
            pnlMain.Padding = new Padding(18);
            pnlMain.Size = new Size(1040, 700);
            pnlMain.TabIndex = 0;
            // 
            // chkLatinPrint
            // 
            chkLatinPrint.Location = new Point(748, 629);
            chkLatinPrint.Name = Localization2.UiStrings.LatinPrintCheckName();
            chkLatinPrint.Properties.Appearance.Options.UseTextOptions = true;
            chkLatinPrint.Properties.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            chkLatinPrint.Properties.AutoHeight = false;
            chkLatinPrint.Properties.Caption = Localization2.UiStrings.LatinPrintCaption();
            chkLatinPrint.Size = new Size(250, 50);
            chkLatinPrint.TabIndex = 24;
            chkLatinPrint.ToolTip = Localization2.UiStrings.LatinPrintToolTip();
            // 
            // lblTitle
            // 
            lblTitle.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 15F, FontStyle.Bold);
            lblTitle.Appearance.Options.UseFont = true;
            lblTitle.Location = new Point(832, 12);
            lblTitle.Name = Localization2.UiStrings.TitleLabelName();
            lblTitle.Size = new Size(166, 37);
            lblTitle.TabIndex = 0;
            lblTitle.Text = Localization2.UiStrings.TitleText();
            // 
            // lblInvoiceInfo
            // 
            lblInvoiceInfo.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            lblInvoiceInfo.Appearance.Options.UseFont = true;
            lblInvoiceInfo.AutoSizeMode = LabelAutoSizeMode.None;
            lblInvoiceInfo.Location = new Point(24, 58);
            lblInvoiceInfo.Name = Localization2.UiStrings.InvoiceInfoLabelName();
            lblInvoiceInfo.Size = new Size(974, 28);
            lblInvoiceInfo.TabIndex = 1;
            lblInvoiceInfo.Text = Localization2.UiStrings.InvoiceInfoPlaceholder();
            // 
            // lblTotalCaption
            // 
            lblTotalCaption.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10F, FontStyle.Bold);
            lblTotalCaption.Appearance.Options.UseFont = true;
            lblTotalCaption.Location = new Point(920, 112);
            lblTotalCaption.Name = Localization2.UiStrings.TotalCaptionLabelName();
            lblTotalCaption.Size = new Size(53, 26);
            lblTotalCaption.TabIndex = 2;
            lblTotalCaption.Text = Localization2.UiStrings.ItemCodeHeader();
            // 
            // lblTotalValue
            // 
            lblTotalValue.Appearance.Font = new Font(Localization2.UiStrings.MoneyFontFamily(), 16F, FontStyle.Bold);
            lblTotalValue.Appearance.Options.UseFont = true;
            lblTotalValue.AutoSizeMode = LabelAutoSizeMode.None;
            lblTotalValue.Location = new Point(720, 99);
            lblTotalValue.Name = Localization2.UiStrings.TotalValueLabelName();
            lblTotalValue.Size = new Size(190, 46);
            lblTotalValue.TabIndex = 3;
            lblTotalValue.Text = Localization2.UiStrings.ZeroAmountText();
            // 
            // lblDiscountCaption
            // 
            lblDiscountCaption.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10F, FontStyle.Bold);
            lblDiscountCaption.Appearance.Options.UseFont = true;
            lblDiscountCaption.Location = new Point(920, 164);
            lblDiscountCaption.Name = Localization2.UiStrings.DiscountCaptionLabelName();
            lblDiscountCaption.Size = new Size(40, 26);
            lblDiscountCaption.TabIndex = 4;
            lblDiscountCaption.Text = Localization2.UiStrings.ItemNameHeader();
            // 
            // spDiscount
            // 
            spDiscount.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            spDiscount.Location = new Point(735, 158);
            spDiscount.Name = Localization2.UiStrings.DiscountEditName();
            spDiscount.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 11F, FontStyle.Bold);
            spDiscount.Properties.Appearance.Options.UseFont = true;
            spDiscount.Properties.Appearance.Options.UseTextOptions = true;
            spDiscount.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            spDiscount.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            spDiscount.Properties.Mask.UseMaskAsDisplayFormat = true;
            spDiscount.Properties.MaskSettings.Set(Localization2.UiStrings.NumericMaskKey(), Localization2.UiStrings.NumericMaskValue());
            spDiscount.Size = new Size(175, 44);
            spDiscount.TabIndex = 5;
            // 
            // lblPaidCaption
            // 
            lblPaidCaption.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10F, FontStyle.Bold);
            lblPaidCaption.Appearance.Options.UseFont = true;
            lblPaidCaption.Location = new Point(920, 216);
            lblPaidCaption.Name = Localization2.UiStrings.PaidCaptionLabelName();
            lblPaidCaption.Size = new Size(53, 26);
            lblPaidCaption.TabIndex = 6;
            lblPaidCaption.Text = Localization2.UiStrings.PaidCaption();
            // 
            // spPaid
            // 
            spPaid.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            spPaid.Location = new Point(735, 210);
            spPaid.Name = Localization2.UiStrings.PaidEditName();
            spPaid.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 11F, FontStyle.Bold);
            spPaid.Properties.Appearance.Options.UseFont = true;
            spPaid.Properties.Appearance.Options.UseTextOptions = true;
            spPaid.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            spPaid.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            spPaid.Properties.Mask.UseMaskAsDisplayFormat = true;
            spPaid.Properties.MaskSettings.Set(Localization2.UiStrings.NumericMaskKey(), Localization2.UiStrings.NumericMaskValue());
            spPaid.Size = new Size(175, 44);
            spPaid.TabIndex = 7;
            // 
            // btnCashAll
            // 
            btnCashAll.Location = new Point(748, 461);
            btnCashAll.Name = Localization2.UiStrings.CashAllButtonName();
            btnCashAll.Size = new Size(250, 50);
            btnCashAll.TabIndex = 8;
            btnCashAll.Text = Localization2.UiStrings.CashAllText();
            // 
            // lblNetCaption
            // 
            lblNetCaption.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10F, FontStyle.Bold);
            lblNetCaption.Appearance.Options.UseFont = true;
            lblNetCaption.Location = new Point(920, 268);
            lblNetCaption.Name = Localization2.UiStrings.NetCaptionLabelName();
            lblNetCaption.Size = new Size(47, 26);
            lblNetCaption.TabIndex = 9;
            lblNetCaption.Text = Localization2.UiStrings.NetCaption();
            // 
            // lblNetValue
            // 
            lblNetValue.Appearance.Font = new Font(Localization2.UiStrings.MoneyFontFamily(), 13F, FontStyle.Bold);
            lblNetValue.Appearance.Options.UseFont = true;
            lblNetValue.AutoSizeMode = LabelAutoSizeMode.None;
            lblNetValue.Location = new Point(720, 262);
            lblNetValue.Name = Localization2.UiStrings.NetValueLabelName();
            lblNetValue.Size = new Size(190, 36);
            lblNetValue.TabIndex = 10;
            lblNetValue.Text = Localization2.UiStrings.ZeroAmountText();
            // 
            // lblSplitCaption
            // 
            lblSplitCaption.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10F, FontStyle.Bold);
            lblSplitCaption.Appearance.Options.UseFont = true;
            lblSplitCaption.Location = new Point(920, 320);
            lblSplitCaption.Name = Localization2.UiStrings.SplitCaptionLabelName();
            lblSplitCaption.Size = new Size(84, 26);
            lblSplitCaption.TabIndex = 11;
            lblSplitCaption.Text = Localization2.UiStrings.SplitTotalCaption();
            // 
            // lblSplitTotalValue
            // 
            lblSplitTotalValue.Appearance.Font = new Font(Localization2.UiStrings.MoneyFontFamily(), 13F, FontStyle.Bold);
            lblSplitTotalValue.Appearance.Options.UseFont = true;
            lblSplitTotalValue.AutoSizeMode = LabelAutoSizeMode.None;
            lblSplitTotalValue.Location = new Point(720, 314);
            lblSplitTotalValue.Name = Localization2.UiStrings.SplitTotalLabelName();
            lblSplitTotalValue.Size = new Size(190, 36);
            lblSplitTotalValue.TabIndex = 12;
            lblSplitTotalValue.Text = Localization2.UiStrings.ZeroAmountText();
            // 
            // lblDifferenceCaption
            // 
            lblDifferenceCaption.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10F, FontStyle.Bold);
            lblDifferenceCaption.Appearance.Options.UseFont = true;
            lblDifferenceCaption.Location = new Point(920, 372);
            lblDifferenceCaption.Name = Localization2.UiStrings.DifferenceCaptionLabelName();
            lblDifferenceCaption.Size = new Size(37, 26);
            lblDifferenceCaption.TabIndex = 13;
            lblDifferenceCaption.Text = Localization2.UiStrings.DifferenceCaption();
            // 
            // lblDifferenceValue
            // 
            lblDifferenceValue.Appearance.Font = new Font(Localization2.UiStrings.MoneyFontFamily(), 13F, FontStyle.Bold);
            lblDifferenceValue.Appearance.Options.UseFont = true;
            lblDifferenceValue.AutoSizeMode = LabelAutoSizeMode.None;
            lblDifferenceValue.Location = new Point(720, 366);
            lblDifferenceValue.Name = Localization2.UiStrings.DifferenceValueLabelName();
            lblDifferenceValue.Size = new Size(190, 36);
            lblDifferenceValue.TabIndex = 14;
            lblDifferenceValue.Text = Localization2.UiStrings.ZeroAmountText();
            // 
            // gridPayments
            // 
            gridPayments.Location = new Point(24, 112);
            gridPayments.MainView = gridViewPayments;
            gridPayments.Name = Localization2.UiStrings.PaymentsGridName();
            gridPayments.RepositoryItems.AddRange(new RepositoryItem[] { repPaymentMethod });
            gridPayments.RightToLeft = RightToLeft.Yes;
            gridPayments.Size = new Size(680, 356);
            gridPayments.TabIndex = 15;
            gridPayments.ViewCollection.AddRange(new BaseView[] { gridViewPayments });
            // 
            // gridViewPayments
            // 
            gridViewPayments.GridControl = gridPayments;
            gridViewPayments.Name = Localization2.UiStrings.PaymentsGridViewName();
            gridViewPayments.OptionsView.ShowGroupPanel = false;
            // 
            // repPaymentMethod
            // 
            repPaymentMethod.AutoHeight = false;
            repPaymentMethod.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            repPaymentMethod.Name = Localization2.UiStrings.PaymentMethodRepositoryName();
            // 
            // lblPaymentCardsCaption
            // 
            lblPaymentCardsCaption.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10F, FontStyle.Bold);
            lblPaymentCardsCaption.Appearance.Options.UseFont = true;
            lblPaymentCardsCaption.Location = new Point(615, 480);
            lblPaymentCardsCaption.Name = Localization2.UiStrings.PaymentCardsCaptionLabelName();
            lblPaymentCardsCaption.Size = new Size(83, 26);
            lblPaymentCardsCaption.TabIndex = 21;
            lblPaymentCardsCaption.Text = Localization2.UiStrings.PaymentCardsCaption();
            // 
            // pnlPaymentCards
            // 
            pnlPaymentCards.BorderStyle = BorderStyles.Simple;
            pnlPaymentCards.Controls.Add(paymentCardsHost);
            pnlPaymentCards.Location = new Point(24, 512);
            pnlPaymentCards.Name = Localization2.UiStrings.PaymentCardsPanelName();
            pnlPaymentCards.Padding = new Padding(4);
            pnlPaymentCards.Size = new Size(680, 115);
            pnlPaymentCards.TabIndex = 22;
            // 
            // paymentCardsHost
            // 
            paymentCardsHost.AutoScroll = true;
            paymentCardsHost.Dock = DockStyle.Fill;
            paymentCardsHost.FlowDirection = FlowDirection.RightToLeft;
            paymentCardsHost.Location = new Point(6, 6);
            paymentCardsHost.Name = Localization2.UiStrings.PaymentCardsHostName();
            paymentCardsHost.RightToLeft = RightToLeft.Yes;
            paymentCardsHost.Size = new Size(668, 103);
            paymentCardsHost.TabIndex = 0;
            paymentCardsHost.WrapContents = false;
            // 
            // btnManagePaymentCards
            // 
            btnManagePaymentCards.Location = new Point(403, 633);
            btnManagePaymentCards.Name = Localization2.UiStrings.ManagePaymentCardsButtonName();
            btnManagePaymentCards.Size = new Size(149, 46);
            btnManagePaymentCards.TabIndex = 23;
            btnManagePaymentCards.Text = Localization2.UiStrings.ManagePaymentCardsText();
            // 
            // btnAddRow
            // 
            btnAddRow.Location = new Point(558, 633);
            btnAddRow.Name = Localization2.UiStrings.AddRowButtonName();
            btnAddRow.Size = new Size(146, 46);
            btnAddRow.TabIndex = 16;
            btnAddRow.Text = Localization2.UiStrings.AddRowText();
            // 
            // btnDeleteRow
            // 
            btnDeleteRow.Location = new Point(197, 633);
            btnDeleteRow.Name = Localization2.UiStrings.DeleteRowButtonName();
            btnDeleteRow.Size = new Size(140, 46);
            btnDeleteRow.TabIndex = 17;
            btnDeleteRow.Text = Localization2.UiStrings.DeleteRowText();
            // 
            // btnApprove
            // 
            btnApprove.Location = new Point(748, 517);
            btnApprove.Name = Localization2.UiStrings.ApproveButtonName();
            btnApprove.Size = new Size(250, 50);
            btnApprove.TabIndex = 18;
            btnApprove.Text = Localization2.UiStrings.ApproveText();
            // 
            // btnApprovePrint
            // 
            btnApprovePrint.Location = new Point(748, 573);
            btnApprovePrint.Name = Localization2.UiStrings.ApprovePrintButtonName();
            btnApprovePrint.Size = new Size(250, 50);
            btnApprovePrint.TabIndex = 19;
            btnApprovePrint.Text = Localization2.UiStrings.ApprovePrintText();
            // 
            // btnCancel
            // 
            btnCancel.Location = new Point(24, 633);
            btnCancel.Name = Localization2.UiStrings.CancelButtonName();
            btnCancel.Size = new Size(167, 46);
            btnCancel.TabIndex = 20;
            btnCancel.Text = Localization2.UiStrings.CancelText();
            // 
            // FrmInvoiceAdvancedPaymentPopup
            // 
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1040, 700);
            Controls.Add(pnlMain);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = Localization2.UiStrings.AdvancedPaymentFormKey();
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            Text = Localization2.UiStrings.TitleText();
            ((ISupportInitialize)pnlMain).EndInit();
            pnlMain.ResumeLayout(false);
            pnlMain.PerformLayout();
            ((ISupportInitialize)chkLatinPrint.Properties).EndInit();
            ((ISupportInitialize)spDiscount.Properties).EndInit();
            ((ISupportInitialize)spPaid.Properties).EndInit();
            ((ISupportInitialize)gridPayments).EndInit();
            ((ISupportInitialize)gridViewPayments).EndInit();
            ((ISupportInitialize)repPaymentMethod).EndInit();
            ((ISupportInitialize)pnlPaymentCards).EndInit();
            pnlPaymentCards.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
