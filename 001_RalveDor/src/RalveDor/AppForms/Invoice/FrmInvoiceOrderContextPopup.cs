/*
 * Runs one borderless dialog in two modes fixed by the constructor: an order-context editor that
 * fills an InvoiceOrderContextData, and a read-only batch view of stock rows with expiry colouring
 * and a summary line. Both constructors run InitializeComponent, then SetupModeControls, then
 * their own setup method, so designer defaults are always overwritten by localized text. In order
 * mode the sale-mode combo and the parallel _comboModes list are rebuilt together, and
 * UpdateVisibility shows or clears the fields for the selected mode. ApplyResultFromControls
 * writes the controls back into Result only when the user confirms. The batch mode works on its
 * own copy of the table and returns nothing.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.AppClasses.SystemTools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Invoice
{
    public sealed partial class FrmInvoiceOrderContextPopup : XtraForm
    {
        /// <summary>
        /// Maps each combo index to its sale mode; AddMode appends to this list and to the combo
        /// items together, so index i in one always matches index i in the other.
        /// </summary>
        private readonly List<InvoiceSaleMode> _comboModes = new List<InvoiceSaleMode>();
        private readonly PopupMode _mode;
        private readonly bool _allowModeSelection;

        /// <summary>
        /// When a caller passes an existing object, this is that same instance, so confirming
        /// writes the edits into the caller's object; cancelling leaves it untouched.
        /// </summary>
        public InvoiceOrderContextData Result { get; private set; }

        public FrmInvoiceOrderContextPopup()
            : this(null)
        {
        }

        /// <summary>
        /// FindModeIndex in ApplyInitialState needs the mode list that LocalizeUi builds, so these
        /// calls must keep this order.
        /// </summary>
        public FrmInvoiceOrderContextPopup(InvoiceOrderContextData current, bool allowModeSelection = false)
        {
            Result = current ?? new InvoiceOrderContextData();
            _allowModeSelection = allowModeSelection;
            _mode = PopupMode.OrderContext;
            _batchItemName = string.Empty;
            _batchTable = new DataTable();
            _batchRequiredQty = 0m;
            _currentBatchAllocations = new List<InvoiceBatchAllocation>();
            InitializeComponent();
            SetupModeControls();
            LocalizeUi();
            ApplyInitialState();
        }

        private readonly string _batchItemName;
        private readonly System.Data.DataTable _batchTable;
        private readonly decimal _batchRequiredQty;
        private readonly System.Collections.Generic.List<InvoiceBatchAllocation> _currentBatchAllocations;

        /// <summary>
        /// Reached only through ShowBatchInsight; the table is copied so grid binding never shares
        /// the caller's DataTable, and allocations that are null or have zero or negative quantity
        /// are dropped before they are summed.
        /// </summary>
        private FrmInvoiceOrderContextPopup(string batchItemName, System.Data.DataTable batchTable, decimal batchRequiredQty, System.Collections.Generic.List<InvoiceBatchAllocation> currentBatchAllocations)
        {
            Result = new InvoiceOrderContextData();
            _allowModeSelection = false;
            _mode = PopupMode.BatchInsight;
            _batchItemName = string.IsNullOrWhiteSpace(batchItemName) ? UiStrings.UnavailableValue() : batchItemName.Trim();
            _batchTable = batchTable?.Copy() ?? new DataTable();
            _batchRequiredQty = batchRequiredQty;
            _currentBatchAllocations = currentBatchAllocations?.Where(x => x != null && x.Quantity > 0m).ToList() ?? new List<InvoiceBatchAllocation>();
            InitializeComponent();
            SetupModeControls();
            LocalizeBatchUi();
        }

        /// <summary>
        /// Opens the batch view modally and disposes it afterwards; nothing is returned, since this
        /// mode edits no data.
        /// </summary>
        public static void ShowBatchInsight(
            IWin32Window owner,
            string itemName,
            DataTable batchTable,
            decimal requiredQty,
            List<InvoiceBatchAllocation> currentAllocations = null)
        {
            using (var form = new FrmInvoiceOrderContextPopup(itemName, batchTable, requiredQty, currentAllocations))
            {
                form.ShowDialog(owner);
            }
        }

        private enum PopupMode : int
        {
            OrderContext = 0,
            BatchInsight = 1
        }

        private void SetupModeControls()
        {
            // Without mode selection the combo hides its text box, so a mode can be picked from
            // the list but not typed.
            cboMode.Properties.TextEditStyle = _allowModeSelection ? TextEditStyles.Standard : TextEditStyles.HideTextEditor;
            spDailyNo.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            spDailyNo.Properties.NullText = UiStrings.NotSpecified();
            gvBatch.Appearance.HeaderPanel.Font = new Font("BHoma", 9.75f, FontStyle.Bold);
            gvBatch.Appearance.HeaderPanel.Options.UseFont = true;
            gvBatch.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            gvBatch.Appearance.Row.Font = new Font("BHoma", 9.25f, FontStyle.Bold);
            gvBatch.Appearance.Row.Options.UseFont = true;
            gvBatch.Appearance.FocusedRow.BackColor = Color.FromArgb(219, 234, 254);
            gvBatch.Appearance.FocusedRow.ForeColor = Color.FromArgb(17, 24, 39);
            gvBatch.Appearance.FocusedRow.Options.UseBackColor = true;
            gvBatch.Appearance.FocusedRow.Options.UseForeColor = true;
            gvBatch.RowHeight = 34;
        }

        /// <summary>
        /// Replaces the designer's fixed combo items, so the available modes depend on the two
        /// visibility checks. For example, with restaurant modes visible and delivery hidden the
        /// list is Normal, Hall, TakeAway, Quotation, PurchaseOrder, and index 3 maps to Quotation.
        /// </summary>
        private void LocalizeUi()
        {
            Text = UiStrings.OrderContextTitle();
            lblTitle.Text = UiStrings.OrderContextTitle();
            lblSub.Text = UiStrings.OrderContextSubtitle();
            lblFooterHint.Text = UiStrings.OrderContextGeneralFooterHint();
            pnlOrderBody.Visible = true;
            pnlBatchBody.Visible = false;
            btnOk.Visible = true;
            btnOk.Text = UiStrings.Confirm();
            btnCancel.Text = UiStrings.Cancel();
            bool hallSaleVisible = MelroliaBusinessTypeService.IsRestaurantSaleModesVisible();
            bool deliverySaleVisible = MelroliaBusinessTypeService.IsDeliverySaleModeVisible();
            // Both lists are cleared together so the index mapping starts empty and stays in step.
            _comboModes.Clear();
            cboMode.Properties.Items.Clear();
            AddMode(InvoiceSaleMode.Normal, UiStrings.SaleTypeNormal());
            if (hallSaleVisible)
            {
                AddMode(InvoiceSaleMode.Hall, UiStrings.SaleTypeHall());
                AddMode(InvoiceSaleMode.TakeAway, UiStrings.SaleTypeTakeAway());
            }
            if (deliverySaleVisible)
                AddMode(InvoiceSaleMode.Delivery, UiStrings.SaleTypeDelivery());
            AddMode(InvoiceSaleMode.Quotation, UiStrings.SaleTypeQuotation());
            AddMode(InvoiceSaleMode.PurchaseOrder, UiStrings.SaleTypePurchaseOrder());
            if (spTableNo != null)
                spTableNo.Visible = hallSaleVisible;
        }

        private void LocalizeBatchUi()
        {
            Text = UiStrings.BatchInsightTitle();
            lblTitle.Text = UiStrings.BatchInsightTitle();
            lblSub.Text = UiStrings.BatchInsightSubtitle();
            lblFooterHint.Text = UiStrings.BatchInsightHint();
            pnlOrderBody.Visible = false;
            pnlBatchBody.Visible = true;
            btnOk.Visible = false;
            btnCancel.Text = UiStrings.Close();

            lblBatchItemTitle.Text = UiStrings.BatchItem() + _batchItemName;
            lblBatchStats.Text = BuildBatchSummaryText();

            // PopulateColumns builds grid columns from the bound table, and SetupBatchColumn looks
            // columns up by field name, so binding and populating must come first.
            gcBatch.DataSource = _batchTable;
            gvBatch.OptionsBehavior.Editable = false;
            gvBatch.OptionsView.ShowGroupPanel = false;
            gvBatch.OptionsView.ShowIndicator = false;
            gvBatch.OptionsView.ColumnAutoWidth = false;
            gvBatch.OptionsSelection.EnableAppearanceFocusedCell = false;
            gvBatch.PopulateColumns();

            SetupBatchColumn(UiStrings.BatchColumnBatchNo(), UiStrings.ColumnBatchNo(), 180);
            SetupBatchColumn(UiStrings.BatchColumnProductionDate(), UiStrings.ColumnProductionDate(), 110, UiStrings.FormatDateOnly());
            SetupBatchColumn(UiStrings.BatchColumnExpires(), UiStrings.ColumnExpiryDate(), 110, UiStrings.FormatDateOnly());
            SetupBatchColumn(UiStrings.BatchColumnOnHandQty(), UiStrings.ColumnQuantity(), 110, UiStrings.FormatNumber2());
            SetupBatchColumn(UiStrings.BatchColumnReservedQty(), UiStrings.ColumnReservedQty(), 110, UiStrings.FormatNumber2());
            SetupBatchColumn(UiStrings.BatchColumnAvailableQty(), UiStrings.ColumnAvailableQty(), 110, UiStrings.FormatNumber2());
            SetupBatchColumn(UiStrings.BatchColumnNotes(), UiStrings.ColumnBatchNotes(), 200);
            HideBatchColumn(UiStrings.BatchColumnLocationName());
            HideBatchColumn(UiStrings.BatchColumnLocationType());

            // Removing before adding keeps the handler attached exactly once if this method ever
            // runs again.
            gvBatch.RowStyle -= GvBatch_RowStyle;
            gvBatch.RowStyle += GvBatch_RowStyle;
        }

        /// <summary>
        /// Available quantity sums the on-hand column over rows not yet expired, and rows without
        /// an expiry date count as not expired. Example: on-hand 10 expiring tomorrow, 5 expired
        /// yesterday, 3 with no date gives available 13, one expiring-soon row and one expired row
        /// with stock; with 12 required the status is the FEFO-ready text, with 14 it is the stock
        /// warning.
        /// </summary>
        private string BuildBatchSummaryText()
        {
            decimal availableQty = _batchTable.Rows.Cast<DataRow>()
                .Where(r => !IsDateExpired(GetDateValue(r, UiStrings.BatchColumnExpires())))
                .Sum(r => GetQtyValue(r, UiStrings.BatchColumnOnHandQty()));
            decimal selectedQty = _currentBatchAllocations.Sum(x => x.Quantity);
            int expiringSoonCount = _batchTable.Rows.Cast<DataRow>().Count(r => IsDateExpiringSoon(GetDateValue(r, UiStrings.BatchColumnExpires())));
            int expiredWithStockCount = _batchTable.Rows.Cast<DataRow>().Count(r => IsDateExpired(GetDateValue(r, UiStrings.BatchColumnExpires())) && GetQtyValue(r, UiStrings.BatchColumnOnHandQty()) > 0m);
            string status = availableQty >= _batchRequiredQty ? UiStrings.FEFOReady() : UiStrings.StockWarning();
            return string.Format(UiStrings.BatchInsightSummaryFormat(), _batchRequiredQty, selectedQty, availableQty, expiringSoonCount, expiredWithStockCount, status);
        }

        /// <summary>
        /// A field name not present in the table is skipped without error. The format type is
        /// DateTime when the format string contains the date marker, otherwise Numeric.
        /// </summary>
        private void SetupBatchColumn(string fieldName, string caption, int width, string formatString = null)
        {
            DevExpress.XtraGrid.Columns.GridColumn col = gvBatch.Columns[fieldName];
            if (col == null)
                return;

            col.Caption = caption;
            col.Visible = true;
            col.Width = width;
            col.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            if (!string.IsNullOrWhiteSpace(formatString))
            {
                col.DisplayFormat.FormatType = formatString.Contains(UiStrings.DateFormatMarker()) ? DevExpress.Utils.FormatType.DateTime : DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = formatString;
            }
        }

        private void HideBatchColumn(string fieldName)
        {
            DevExpress.XtraGrid.Columns.GridColumn col = gvBatch.Columns[fieldName];
            if (col != null)
                col.Visible = false;
        }

        private void FrmInvoiceOrderContextPopup_Load(object sender, EventArgs e)
        {
            if (_mode == PopupMode.OrderContext)
                cboMode.Focus();
        }

        /// <summary>
        /// Runs only in order mode. A daily number of zero or less, or none, leaves the spin empty
        /// so its null text shows.
        /// </summary>
        private void ApplyInitialState()
        {
            if (_mode != PopupMode.OrderContext)
                return;

            cboMode.SelectedIndex = FindModeIndex(Result.SaleMode);
            spDailyNo.EditValue = Result.DailyOrderNo.HasValue && Result.DailyOrderNo.Value > 0
                ? (object)Result.DailyOrderNo.Value
                : null;
            spTableNo.EditValue = Result.TableNo;
            txtCustomer.Text = Result.CustomerName ?? string.Empty;
            txtPhone.Text = Result.Phone ?? string.Empty;
            memAddress.Text = Result.Address ?? string.Empty;
            memNotes.Text = Result.OrderNotes ?? string.Empty;
            // Applies the visibility rules for the loaded mode; fields hidden for that mode are
            // cleared here, so their loaded values become empty and are saved as empty on confirm.
            UpdateVisibility();
        }

        /// <summary>
        /// Falls back to Normal when nothing is selected (index -1) or the index is outside the
        /// mode list.
        /// </summary>
        private InvoiceSaleMode GetSelectedMode()
        {
            int idx = cboMode.SelectedIndex;
            if (idx < 0 || idx >= _comboModes.Count)
                return InvoiceSaleMode.Normal;
            return _comboModes[idx];
        }

        /// <summary>
        /// Reads the restaurant-modes check again at confirm time, so hall-related values depend on
        /// the current setting, not the one at load.
        /// </summary>
        private void ApplyResultFromControls()
        {
            if (_mode != PopupMode.OrderContext)
                return;

            bool hallOrderModeEnabled = MelroliaBusinessTypeService.IsRestaurantSaleModesVisible();
            Result.SaleMode = GetSelectedMode();
            // Zero or negative becomes null, so a stored daily number is always positive. Example:
            // spin 7 gives 7, spin 0 gives null, an empty spin gives null.
            Result.DailyOrderNo = hallOrderModeEnabled && spDailyNo.EditValue != null ? Math.Max(0, Convert.ToInt32(spDailyNo.Value)) : (int?)null;
            if (Result.DailyOrderNo.HasValue && Result.DailyOrderNo.Value <= 0)
                Result.DailyOrderNo = null;
            // Table number is kept only for Hall with restaurant modes on; every other case stores
            // 0.
            Result.TableNo = hallOrderModeEnabled && Result.SaleMode == InvoiceSaleMode.Hall ? Convert.ToInt32(spTableNo.Value) : 0;
            // Text fields are trimmed, and a null text is stored as an empty string.
            Result.CustomerName = (txtCustomer.Text ?? string.Empty).Trim();
            Result.Phone = (txtPhone.Text ?? string.Empty).Trim();
            Result.Address = (memAddress.Text ?? string.Empty).Trim();
            Result.OrderNotes = (memNotes.Text ?? string.Empty).Trim();
            Result.BusinessDay = hallOrderModeEnabled && Result.NeedsDailyOrderNo ? DateTime.Today : (DateTime?)null;
        }

        /// <summary>
        /// Decides three field groups from the two service checks and the selected mode. Example:
        /// Delivery with delivery visible but restaurant modes hidden shows the customer, phone and
        /// address fields but not the daily number or table; TakeAway with restaurant modes on
        /// shows the daily number and customer fields but not the table.
        /// </summary>
        private void UpdateVisibility()
        {
            if (_mode != PopupMode.OrderContext)
                return;

            bool showHallMode = MelroliaBusinessTypeService.IsRestaurantSaleModesVisible();
            bool showDelivery = MelroliaBusinessTypeService.IsDeliverySaleModeVisible();
            InvoiceSaleMode mode = GetSelectedMode();
            bool showNoOnly = showHallMode && (mode == InvoiceSaleMode.Hall || mode == InvoiceSaleMode.TakeAway || mode == InvoiceSaleMode.Delivery);
            bool showTableNo = showHallMode && mode == InvoiceSaleMode.Hall;
            bool showCustomerInfo = (showDelivery && mode == InvoiceSaleMode.Delivery) || (showHallMode && mode == InvoiceSaleMode.TakeAway);

            lblDailyNoCaption.Visible = showNoOnly;
            hostDailyNo.Visible = showNoOnly;
            // Hidden fields are reset so values from a previous mode cannot reach Result.
            if (!showNoOnly)
                spDailyNo.EditValue = null;

            lblTableCaption.Visible = showTableNo;
            hostTableNo.Visible = showTableNo;
            if (spTableNo != null)
                spTableNo.Visible = showTableNo;
            if (!showTableNo)
                spTableNo.EditValue = 0;

            lblCustomerCaption.Visible = showCustomerInfo;
            hostCustomer.Visible = showCustomerInfo;
            lblPhoneCaption.Visible = showCustomerInfo;
            hostPhone.Visible = showCustomerInfo;
            lblAddressCaption.Visible = showCustomerInfo;
            hostAddress.Visible = showCustomerInfo;
            if (!showCustomerInfo)
            {
                txtCustomer.Text = string.Empty;
                txtPhone.Text = string.Empty;
                memAddress.Text = string.Empty;
            }

            // Notes stay visible in every mode and are never cleared here.
            lblNotesCaption.Visible = true;
            hostNotes.Visible = true;

            switch (mode)
            {
                case InvoiceSaleMode.Hall:
                    lblFooterHint.Text = UiStrings.OrderContextHallFooterHint();
                    break;
                case InvoiceSaleMode.Delivery:
                    lblFooterHint.Text = UiStrings.OrderContextDeliveryFooterHint();
                    break;
                case InvoiceSaleMode.TakeAway:
                    lblFooterHint.Text = UiStrings.OrderContextTakeAwayFooterHint();
                    break;
                default:
                    lblFooterHint.Text = UiStrings.OrderContextGeneralFooterHint();
                    break;
            }
        }

        /// <summary>
        /// A mode missing from the current list (for example Hall when restaurant modes are hidden)
        /// maps to index 0, which AddMode always fills with Normal.
        /// </summary>
        private int FindModeIndex(InvoiceSaleMode mode)
        {
            int idx = _comboModes.IndexOf(mode);
            if (idx < 0 || idx >= cboMode.Properties.Items.Count)
                return 0;
            return idx;
        }

        private void OnModeChanged(object sender, EventArgs e)
        {
            UpdateVisibility();
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            if (_mode == PopupMode.OrderContext)
            {
                ApplyResultFromControls();
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Only the order mode reports Cancel explicitly; the batch mode has no result to
            // report.
            DialogResult = _mode == PopupMode.OrderContext ? DialogResult.Cancel : DialogResult.None;
            Close();
        }

        private void FrmInvoiceOrderContextPopup_KeyDown(object sender, KeyEventArgs e)
        {
            // The designer sets KeyPreview, so the form sees Enter and Escape before the focused
            // editor. Enter with any modifier, or in batch mode, is not handled here, leaving the
            // key to the control; Escape closes in both modes.
            if (e.KeyCode == Keys.Return && ModifierKeys == Keys.None)
            {
                if (_mode == PopupMode.OrderContext)
                {
                    BtnOk_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                }
            }
            else if (e.KeyCode == Keys.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Negative handles are not data rows and are skipped. An expired row is coloured red and
        /// skips the expiring-soon check, so a row never gets both styles.
        /// </summary>
        private void GvBatch_RowStyle(object sender, RowStyleEventArgs e)
        {
            if (e.RowHandle < 0)
                return;

            DataRow row = gvBatch.GetDataRow(e.RowHandle);
            if (row == null)
                return;

            DateTime? expires = GetDateValue(row, UiStrings.BatchColumnExpires());
            if (IsDateExpired(expires))
            {
                e.Appearance.ForeColor = Color.FromArgb(160, 33, 33);
                e.Appearance.BackColor = Color.FromArgb(255, 241, 241);
            }
            else if (IsDateExpiringSoon(expires))
            {
                e.Appearance.ForeColor = Color.FromArgb(122, 81, 0);
                e.Appearance.BackColor = Color.FromArgb(255, 249, 230);
            }
        }

        /// <summary>
        /// A missing column, a null row or a DBNull cell counts as zero so sums and comparisons
        /// never fail on sparse tables.
        /// </summary>
        private static decimal GetQtyValue(DataRow row, string fieldName)
        {
            if (row == null || !row.Table.Columns.Contains(fieldName) || row[fieldName] == DBNull.Value)
                return 0m;
            return SafeConvert.ToDecimal(row[fieldName]);
        }

        /// <summary>
        /// DateTime.MinValue from the conversion is treated as no date, and the time part is
        /// dropped so comparisons with Today work per day.
        /// </summary>
        private static DateTime? GetDateValue(DataRow row, string fieldName)
        {
            if (row == null || !row.Table.Columns.Contains(fieldName) || row[fieldName] == DBNull.Value)
                return null;

            var val = SafeConvert.ToDateTime(row[fieldName]);
            return val == DateTime.MinValue ? (DateTime?)null : val.Date;
        }

        private static bool IsDateExpired(DateTime? value)
        {
            return value.HasValue && value.Value.Date < DateTime.Today;
        }

        /// <summary>
        /// Inclusive window from today to 30 days ahead: a date 30 days out counts, 31 days out
        /// does not, and today counts here rather than as expired.
        /// </summary>
        private static bool IsDateExpiringSoon(DateTime? value)
        {
            return value.HasValue && value.Value.Date >= DateTime.Today && value.Value.Date <= DateTime.Today.AddDays(30);
        }

        private void AddMode(InvoiceSaleMode mode, string label)
        {
            _comboModes.Add(mode);
            cboMode.Properties.Items.Add(label);
        }
    }
}
