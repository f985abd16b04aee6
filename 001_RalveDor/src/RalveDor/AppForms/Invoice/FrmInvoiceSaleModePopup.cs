/*
 * Shows a popup before an invoice is saved, where the user picks a sale mode (normal, delivery,
 * hall, take-away or service sale) and fills in only the fields that mode uses; the choice comes
 * back in Result. The constructor seeds Result from the passed context, then runs setup steps in
 * an order where each relies on the one before: controls exist, button tags and the adjusted
 * _selectedMode are set, editors are filled, and only then can the phone box be checked for an
 * incoming call. A delivery call reserved at startup is consumed or released in OnApprove, or
 * released in FormClosed on any other close. For numbered modes a daily order number preview is
 * read from the database, but nothing is written there.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Small popup used before anything is saved.
    /// It supports normal, delivery and restaurant sale modes.
    /// The daily number is reserved only when actual save happens.
    /// </summary>
    public class FrmInvoiceSaleModePopup : XtraForm
    {
        /// <summary>
        /// Together with _selectedServiceSale, this decides which mode button is highlighted and
        /// which fields show. A service sale is stored as Normal with the flag set to true.
        /// </summary>
        private InvoiceSaleMode _selectedMode;
        private bool _selectedServiceSale;
        /// <summary>
        /// Non-null means this form still holds a call reservation that it must consume or release
        /// before it goes away.
        /// </summary>
        private TelephonyIncomingCallInfo _pendingTelephonyCall;

        /// <summary>
        /// Filled by BindModeButtons. Normal and Service are always added, and Delivery and the two
        /// restaurant modes only when they are visible.
        /// </summary>
        private readonly Dictionary<string, SimpleButton> _modeButtons = new Dictionary<string, SimpleButton>();
        /// <summary>
        /// Makes a preview failure get logged only once for each form instance, while the label is
        /// still updated on every failure.
        /// </summary>
        private bool _autoNoPreviewFailed;

        private System.ComponentModel.IContainer components;
        private PanelControl pnlHeader;
        private LabelControl lblTitle;
        private LabelControl lblSub;
        private FlowLayoutPanel flpModes;
        private SimpleButton btnModeNormal;
        private SimpleButton btnModeDelivery;
        private SimpleButton btnModeHall;
        private SimpleButton btnModeTakeAway;
        private SimpleButton btnModeService;
        private PanelControl pnlBody;
        private TableLayoutPanel tableLayoutPanel1;
        private PanelControl hostAutoNo;
        private PanelControl hostTableNo;
        private PanelControl hostCustomer;
        private PanelControl hostPhone;
        private PanelControl hostAddress;
        private PanelControl hostNotes;
        private PanelControl hostHint;
        private LabelControl lblAutoNo;
        private SpinEdit spTableNo;
        private TextEdit txtCustomer;
        private TextEdit txtPhone;
        private MemoEdit memAddress;
        private MemoEdit memNotes;
        private LabelControl lblHint;
        private LabelControl lblAutoNoCaption;
        private LabelControl lblTableCaption;
        private LabelControl lblCustomerCaption;
        private LabelControl lblPhoneCaption;
        private LabelControl lblAddressCaption;
        private LabelControl lblNotesCaption;
        private LabelControl lblHintCaption;
        private PanelControl pnlActions;
        private SimpleButton btnApprove;
        private SimpleButton btnCancel;

        /// <summary>
        /// Until OnApprove replaces it, Context is the caller's own object when one was passed, so
        /// TryApplyPendingTelephonyCall writes straight into it.
        /// </summary>
        public InvoiceSaleModeDialogResult Result { get; private set; }

        /// <summary>
        /// A null context opens in Normal mode with a fresh, empty context.
        /// </summary>
        public FrmInvoiceSaleModePopup() : this(null)
        {
        }

        public FrmInvoiceSaleModePopup(InvoiceOrderContextData current, bool isServiceSale = false)
        {
            // For example, a context in Hall mode gives Result.SaleMode Hall, and a null context
            // gives Normal.
            Result = new InvoiceSaleModeDialogResult
            {
                SaleMode = current?.SaleMode ?? InvoiceSaleMode.Normal,
                IsServiceSale = isServiceSale,
                Context = current ?? new InvoiceOrderContextData()
            };

            _selectedMode = Result.SaleMode;
            _selectedServiceSale = isServiceSale;

            // The order matters: BindModeButtons needs the controls, LoadCurrentValues needs the
            // adjusted _selectedMode for its preview, the call lookup reads txtPhone, and
            // RefreshSelection needs the button tags.
            InitializeComponent();
            BindModeButtons();
            LoadCurrentValues();
            TryApplyPendingTelephonyCall();
            RefreshSelection();
            // Subscribed last, so the release in the FormClosed handler covers every way the form
            // can close.
            FormClosed += FrmInvoiceSaleModePopup_FormClosed;
        }

        /// <summary>
        /// Reserves the latest pending delivery call only when all of these hold: this is not a
        /// service sale, delivery is visible, the context has no call id above 0, the mode is
        /// Normal or Delivery, and both the context phone and the phone box are blank.
        /// </summary>
        private void TryApplyPendingTelephonyCall()
        {
            if (_selectedServiceSale)
            {
                return;
            }

            if (!RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsDeliverySaleModeVisible())
            {
                return;
            }

            if (Result == null || Result.Context == null)
            {
                return;
            }

            if (Result.Context.TelephonyCallID.HasValue &&
                Result.Context.TelephonyCallID.Value > 0)
            {
                return;
            }

            // For example, a context in Hall mode returns here, and so does a Delivery context
            // whose phone is already filled in.
            if ((Result.Context.SaleMode != InvoiceSaleMode.Normal &&
                Result.Context.SaleMode != InvoiceSaleMode.Delivery) ||
                (!string.IsNullOrWhiteSpace(Result.Context.Phone) ||
                 !string.IsNullOrWhiteSpace(txtPhone.Text)))
            {
                return;
            }

            TelephonyIncomingCallInfo call;

            // Any exception while acquiring the call is swallowed, and the form stays exactly as
            // LoadCurrentValues left it.
            try
            {
                if (!TelephonyIncomingCallService.TryAcquireLatestPendingDeliveryCall(
                        UiStrings.ake(),
                        out call,
                        120))
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            if (call == null)
            {
                return;
            }

            // From here this form holds a reserved call. It leaves only through MarkConsumed or
            // ReleaseReservation in OnApprove, or ReleaseReservation in FormClosed.
            _pendingTelephonyCall = call;

            // This switches the form to delivery and writes the call into the shared context, so
            // ResetAutoNoPreview and OnApprove see it.
            _selectedMode = InvoiceSaleMode.Delivery;
            _selectedServiceSale = false;

            Result.Context.SaleMode = InvoiceSaleMode.Delivery;
            Result.Context.TelephonyCallID = call.CallID;
            Result.Context.TelephonyCallerNumber = call.CallerNumber ?? string.Empty;

            Result.Context.Phone = call.DisplayPhone;

            txtPhone.Text = call.DisplayPhone;

            // An existing customer name is kept; the caller's name only fills an empty box.
            if (string.IsNullOrWhiteSpace(txtCustomer.Text) &&
                !string.IsNullOrWhiteSpace(call.CallerName))
            {
                txtCustomer.Text = call.CallerName.Trim();
            }

            string callNote = "تماس قپلومی: " + call.DisplayPhone;

            // Merging keeps the call note from being added twice when the notes already contain
            // it.
            memNotes.Text = MergeCallNote(memNotes.Text, callNote);

            lblSub.Text = "فاکتور فروش تحویل این تماس ساخته می‌شود. اگر تماس معتبر نباشد، دکمه لغو را بزنید تا تماس برای همه‌ی ویندوزها دوباره فعال شود.";
        }

        /// <summary>
        /// Returns the existing note trimmed, adding the call note on a new line unless it is
        /// already there (compared case-insensitively). For example, "Ring twice" plus "X" gives
        /// "Ring twice", a newline, then "X". Null or blank existing text gives just the call note,
        /// and a blank call note leaves the existing text unchanged.
        /// </summary>
        private static string MergeCallNote(string existingNote, string callNote)
        {
            existingNote = existingNote ?? string.Empty;
            callNote = (callNote ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(callNote))
            {
                return existingNote.Trim();
            }

            if (existingNote.IndexOf(callNote, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return existingNote.Trim();
            }

            if (string.IsNullOrWhiteSpace(existingNote))
            {
                return callNote;
            }

            return existingNote.Trim()
                + Environment.NewLine
                + callNote;
        }

        private void FrmInvoiceSaleModePopup_FormClosed(object sender, FormClosedEventArgs e)
        {
            // After an approve, the call has already been consumed or released, so there is
            // nothing to release.
            if (DialogResult == DialogResult.OK)
            {
                return;
            }

            // این مسیر هم برای Cancel هم برای ضربدر استفاده می‌شود.
            if (_pendingTelephonyCall != null && _pendingTelephonyCall.CallID > 0)
            {
                // Nulling the field afterwards keeps the same reservation from being released
                // twice.
                TelephonyIncomingCallService.ReleaseReservation(_pendingTelephonyCall.CallID, UiStrings.HBN());
                _pendingTelephonyCall = null;
            }
        }

        /// <summary>
        /// Tags each button with a (mode, isServiceSale) tuple, so Service and Normal share a mode
        /// and differ only in the flag. It hides disabled modes and moves _selectedMode back to
        /// Normal when the incoming mode is hidden; a Hall context without restaurant modes opens
        /// as Normal. Result.SaleMode is left unchanged here.
        /// </summary>
        private void BindModeButtons()
        {
            bool showRestaurantModes = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsRestaurantSaleModesVisible();
            bool showDeliveryMode = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsDeliverySaleModeVisible();

            btnModeNormal.Tag = Tuple.Create(InvoiceSaleMode.Normal, false);
            btnModeDelivery.Tag = Tuple.Create(InvoiceSaleMode.Delivery, false);
            btnModeHall.Tag = Tuple.Create(InvoiceSaleMode.Hall, false);
            btnModeTakeAway.Tag = Tuple.Create(InvoiceSaleMode.TakeAway, false);
            btnModeService.Tag = Tuple.Create(InvoiceSaleMode.Normal, true);

            btnModeHall.Visible = showRestaurantModes;
            btnModeTakeAway.Visible = showRestaurantModes;
            btnModeDelivery.Visible = showDeliveryMode;

            if (spTableNo != null)
            {
                // ApplyFieldsVisibility later sets this again, based on the selected mode.
                spTableNo.Visible = showRestaurantModes;
            }

            if (!showRestaurantModes)
            {
                if (_selectedMode == InvoiceSaleMode.Hall ||
                    _selectedMode == InvoiceSaleMode.TakeAway)
                {
                    _selectedMode = InvoiceSaleMode.Normal;
                }
            }

            if (!showDeliveryMode && _selectedMode == InvoiceSaleMode.Delivery)
            {
                _selectedMode = InvoiceSaleMode.Normal;
            }

            // The dictionary is cleared first so that calling this again does not throw on
            // duplicate keys.
            _modeButtons.Clear();
            _modeButtons.Add(UiStrings.EDQ(), btnModeNormal);
            if (showDeliveryMode)
            {
                _modeButtons.Add(UiStrings.EcZ(), btnModeDelivery);
            }
            if (showRestaurantModes)
            {
                _modeButtons.Add(UiStrings.BLS(), btnModeHall);
                _modeButtons.Add(UiStrings.HBn(), btnModeTakeAway);
            }
            _modeButtons.Add(UiStrings.HBO(), btnModeService);
        }

        /// <summary>
        /// Null context values become 0 or empty text. This has to run before
        /// TryApplyPendingTelephonyCall, which treats a non-empty phone box as a reason to skip the
        /// call lookup.
        /// </summary>
        private void LoadCurrentValues()
        {
            spTableNo.EditValue = Result.Context?.TableNo ?? 0;
            txtCustomer.Text = Result.Context?.CustomerName ?? string.Empty;
            txtPhone.Text = Result.Context?.Phone ?? string.Empty;
            memAddress.Text = Result.Context?.Address ?? string.Empty;
            memNotes.Text = Result.Context?.OrderNotes ?? string.Empty;
            ResetAutoNoPreview();
        }

        /// <summary>
        /// Builds a preview context from the current context and _selectedMode. Normal mode, which
        /// includes a service sale, shows fixed text without touching the database. Hall, take-away
        /// and delivery use the context's business day, or today's date with the time part dropped.
        /// </summary>
        private void ResetAutoNoPreview()
        {
            try
            {
                var current = Result?.Context;

                var preview = new InvoiceOrderContextData
                {
                    SaleMode = _selectedMode,
                    DailyOrderNo = current?.DailyOrderNo,

                    BusinessDay = current?.BusinessDay,

                    TableNo = current?.TableNo ?? 0,
                    CustomerName = current?.CustomerName ?? string.Empty,
                    Phone = current?.Phone ?? string.Empty,
                    Address = current?.Address ?? string.Empty,
                    OrderNotes = current?.OrderNotes ?? string.Empty,
                    TelephonyCallID = current?.TelephonyCallID,
                    TelephonyCallerNumber = current?.TelephonyCallerNumber ?? string.Empty
                };

                if (_selectedMode != InvoiceSaleMode.Hall &&
                    _selectedMode != InvoiceSaleMode.TakeAway &&
                    _selectedMode != InvoiceSaleMode.Delivery)
                {
                    lblAutoNo.Text = "با کلیک تایید، شماره فاکتور این روز به صورت خودکار ایجاد می‌شود.";
                    return;
                }

                var businessDay = preview.BusinessDay
                    ?? Result?.Context?.BusinessDay
                    ?? DateTime.Today;

                var previewOrderNo = ResolveDailyOrderNoForPreview(preview, businessDay.Date);

                // Only a positive number is shown. A null result, when the context needs no daily
                // number, falls through to the "calculating" text.
                lblAutoNo.Text = previewOrderNo.HasValue && previewOrderNo.Value > 0
                    ? string.Format("پیش‌نمایش شماره فاکتور این روز: {0}", previewOrderNo.Value)
                    : "در حال محاسبه شماره فاکتور این روز؛ با تایید، شماره تقویمی ثبت می‌شود.";
            }
            catch (Exception ex)
            {
                // A failed preview leaves the form usable; the label then shows the stored
                // DailyOrderNo if it is positive, or an error text otherwise.
                if (!_autoNoPreviewFailed)
                {
                    _autoNoPreviewFailed = true;

                    RalveDor.Models.DaqiqErrorHandling.TryLogException(
                        ex,
                        RalveDor.Models.DaqiqErrorCategory.Business,
                        "FrmInvoiceSaleModePopup.ResetAutoNoPreview",
                        UiStrings.ake(),
                        null,
                        "Preview invoice calendar order number failed",
                        null,
                        null,
                        null,
                        RalveDor.Models.DaqiqErrorSeverity.Error);
                }

                lblAutoNo.Text = Result?.Context?.DailyOrderNo.HasValue == true &&
                                 Result.Context.DailyOrderNo.Value > 0
                    ? string.Format("پیش‌نمایش شماره فاکتور این روز: {0}", Result.Context.DailyOrderNo.Value)
                    : "خطا در محاسبه شماره فاکتور این روز؛ لطفا دوباره تلاش کنید.";
            }
        }

        /// <summary>
        /// Returns null for a null context or one that does not need a daily number, and returns an
        /// existing positive DailyOrderNo without querying. Otherwise it reads one value for the
        /// business day and never returns less than 1. For example, no value or NULL gives 1, 0 or
        /// -3 gives 1, and 17 gives 17. This only reads; nothing is reserved.
        /// </summary>
        private int? ResolveDailyOrderNoForPreview(InvoiceOrderContextData context, DateTime businessDay)
        {
            if (context == null || !context.NeedsDailyOrderNo)
            {
                return null;
            }

            if (context.DailyOrderNo.HasValue && context.DailyOrderNo.Value > 0)
            {
                return context.DailyOrderNo.Value;
            }

            // The using block disposes the database access object once the scalar has been read.
            using (var db = new RalveDor.Classes.DatabaseAccess())
            {
                object nextObj = db.ExecuteScalar(
                    "SELECT COALESCE(fsfsc0fsc9, 1) FROM rfsc0c9 WHERE fsfscaa0 = @d",
                    new MySqlParameter("@d", businessDay));

                int nextValue = nextObj == null || nextObj == DBNull.Value
                    ? 1
                    : Convert.ToInt32(nextObj);

                return nextValue <= 0 ? 1 : nextValue;
            }
        }


        /// <summary>
        /// A button is highlighted only when both tuple items match, so selecting the service sale
        /// leaves the Normal button unhighlighted. Hidden buttons are recoloured as well, since
        /// they remain in flpModes.
        /// </summary>
        private void RefreshSelection()
        {
            foreach (Control ctrl in flpModes.Controls)
            {
                if (!(ctrl is SimpleButton button)) continue;
                var tag = button.Tag as Tuple<InvoiceSaleMode, bool>;
                if (tag == null) continue;

                bool isSelected = tag.Item1 == _selectedMode && tag.Item2 == _selectedServiceSale;
                button.Appearance.BackColor = isSelected ? System.Drawing.Color.FromArgb(37, 99, 235) : System.Drawing.Color.White;
                button.Appearance.ForeColor = isSelected ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(31, 41, 55);
                button.Appearance.BorderColor = isSelected ? System.Drawing.Color.FromArgb(37, 99, 235) : System.Drawing.Color.FromArgb(209, 213, 219);
                button.Appearance.Options.UseBackColor = true;
                button.Appearance.Options.UseForeColor = true;
                button.Appearance.Options.UseBorderColor = true;
            }

            ApplyFieldsVisibility();
        }

        /// <summary>
        /// Each mode flag needs its visibility switch on and no service sale. The order number row
        /// also needs restaurant modes, so in a delivery-only setup it stays hidden even for
        /// delivery. The preview, and so possibly a database query, is recomputed every time the
        /// row is shown.
        /// </summary>
        private void ApplyFieldsVisibility()
        {
            bool showRestaurantModes = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsRestaurantSaleModesVisible();
            bool showDeliveryMode = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsDeliverySaleModeVisible();

            bool isHall = showRestaurantModes && _selectedMode == InvoiceSaleMode.Hall && !_selectedServiceSale;
            bool isDelivery = showDeliveryMode && _selectedMode == InvoiceSaleMode.Delivery && !_selectedServiceSale;
            bool isTakeAway = showRestaurantModes && _selectedMode == InvoiceSaleMode.TakeAway && !_selectedServiceSale;
            bool showAutoNo = showRestaurantModes && (isHall || isDelivery || isTakeAway);

            lblAutoNoCaption.Visible = showAutoNo;
            hostAutoNo.Visible = showAutoNo;
            if (showAutoNo)
            {
                ResetAutoNoPreview();
            }

            lblTableCaption.Visible = isHall;
            hostTableNo.Visible = isHall;
            if (spTableNo != null)
            {
                spTableNo.Visible = isHall;
            }

            // Customer, phone and address rows appear only for delivery and take-away.
            bool showCustomer = isDelivery || isTakeAway;
            lblCustomerCaption.Visible = showCustomer;
            hostCustomer.Visible = showCustomer;
            lblPhoneCaption.Visible = showCustomer;
            hostPhone.Visible = showCustomer;
            lblAddressCaption.Visible = showCustomer;
            hostAddress.Visible = showCustomer;

            // Plain Normal mode hides the notes row; numbered modes, delivery and the service sale
            // show it.
            bool showNotes = showAutoNo || isDelivery || _selectedServiceSale;
            lblNotesCaption.Visible = showNotes;
            hostNotes.Visible = showNotes;

            lblHintCaption.Visible = true;
            hostHint.Visible = true;

            // The hint is chosen by the first match, in this order: service sale, hall, delivery,
            // take-away, then the default text.
            if (_selectedServiceSale)
            {
                lblHint.Text = UiStrings.HBs();
                return;
            }

            if (isHall)
            {
                lblHint.Text = UiStrings.HBT();
                return;
            }

            if (isDelivery)
            {
                lblHint.Text = showRestaurantModes ? UiStrings.HBU() : UiStrings.HBt();
                return;
            }

            if (isTakeAway)
            {
                lblHint.Text = UiStrings.HBu();
                return;
            }

            lblHint.Text = UiStrings.HBV();
        }

        /// <summary>
        /// Clicks from senders without a tuple tag are ignored.
        /// </summary>
        private void OnModeClicked(object sender, EventArgs e)
        {
            var button = sender as SimpleButton;
            if (button == null) return;

            var tag = button.Tag as Tuple<InvoiceSaleMode, bool>;
            if (tag == null) return;

            _selectedMode = tag.Item1;
            _selectedServiceSale = tag.Item2;
            RefreshSelection();
        }

        /// <summary>
        /// Hall mode needs a table number above 0. Without one the user is warned, the spinner gets
        /// focus and the form stays open with nothing changed.
        /// </summary>
        private void OnApprove(object sender, EventArgs e)
        {
            if (_selectedMode == InvoiceSaleMode.Hall)
            {
                var table = Convert.ToInt32(spTableNo.EditValue ?? 0);
                if (table <= 0)
                {
                    RalveDor.AppForms.WpfNative.DaqiqDialogs.Warn(this, "برای فاکتور سالن باید شماره میز مشخص باشد.", "داکیک", null);
                    spTableNo.Focus();
                    return;
                }
            }

            bool showRestaurantModes = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsRestaurantSaleModesVisible();

            // Every Result?.Context read inside this initializer sees the previous Result, because
            // the property is assigned only after the whole new object is built. Text values are
            // trimmed, so " 0912 " is stored as "0912".
            Result = new InvoiceSaleModeDialogResult
            {
                SaleMode = _selectedMode,
                IsServiceSale = _selectedServiceSale,
                Context = new InvoiceOrderContextData
                {
                    SaleMode = _selectedMode,

                    DailyOrderNo = showRestaurantModes
                        ? Result?.Context?.DailyOrderNo
                        : (int?)null,

                    BusinessDay = showRestaurantModes &&
                                  (_selectedMode == InvoiceSaleMode.Hall ||
                                   _selectedMode == InvoiceSaleMode.TakeAway ||
                                   _selectedMode == InvoiceSaleMode.Delivery)
                        ? (Result?.Context?.BusinessDay ?? DateTime.Today)
                        : (DateTime?)null,

                    TableNo = showRestaurantModes
                        ? Convert.ToInt32(spTableNo.EditValue ?? 0)
                        : 0,
                    CustomerName = (txtCustomer.Text ?? string.Empty).Trim(),
                    Phone = (txtPhone.Text ?? string.Empty).Trim(),
                    Address = (memAddress.Text ?? string.Empty).Trim(),
                    OrderNotes = (memNotes.Text ?? string.Empty).Trim(),
                    TelephonyCallID = Result?.Context?.TelephonyCallID,
                    TelephonyCallerNumber = Result?.Context?.TelephonyCallerNumber ?? string.Empty
                }
            };

            // The table number survives only for a hall sale.
            if (_selectedMode != InvoiceSaleMode.Hall || !showRestaurantModes)
            {
                Result.Context.TableNo = 0;
            }

            // DailyOrderNo and BusinessDay are kept only when restaurant modes are on and the new
            // context reports that it needs a daily number.
            if (!showRestaurantModes || !Result.Context.NeedsDailyOrderNo)
            {
                Result.Context.DailyOrderNo = null;
                Result.Context.BusinessDay = null;
            }

            // Leaving delivery drops the call link and releases any reservation. Delivery without
            // a reserved call keeps whatever call id the previous context already carried.
            if (_selectedMode != InvoiceSaleMode.Delivery)
            {
                Result.Context.TelephonyCallID = null;
                Result.Context.TelephonyCallerNumber = string.Empty;

                if (_pendingTelephonyCall != null && _pendingTelephonyCall.CallID > 0)
                {
                    TelephonyIncomingCallService.ReleaseReservation(_pendingTelephonyCall.CallID, UiStrings.HBN());
                    _pendingTelephonyCall = null;
                }
            }
            else if (_pendingTelephonyCall != null && _pendingTelephonyCall.CallID > 0)
            {
                Result.Context.TelephonyCallID = _pendingTelephonyCall.CallID;
                Result.Context.TelephonyCallerNumber = _pendingTelephonyCall.CallerNumber ?? string.Empty;

                // Consumes the reservation with the chosen mode; the second argument is passed as
                // null.
                TelephonyIncomingCallService.MarkConsumed(
                    _pendingTelephonyCall.CallID,
                    null,
                    _selectedMode,
                    UiStrings.HBw());

                _pendingTelephonyCall = null;
            }

            // DialogResult is set to OK before Close, so the FormClosed handler skips the release.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void OnCancel(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// KeyPreview is on, so the form sees keys before the editors do. Plain Enter approves even
        /// while typing in a memo box, while Enter with any modifier does not. When hall validation
        /// fails the key is still marked handled. Escape closes the same way OnCancel does.
        /// </summary>
        private void FrmInvoiceSaleModePopup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter && ModifierKeys == Keys.None)
            {
                OnApprove(sender, EventArgs.Empty);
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
        /// Lays out the borderless right-to-left form as header, mode buttons, body and action
        /// panels. The body is a seven-row table with editors in column 0 and captions in column 1.
        /// Every mode button is wired to OnModeClicked, the action buttons to OnApprove and
        /// OnCancel, and the form to the KeyDown handler.
        /// </summary>
        private void InitializeComponent()
        {
            pnlHeader = new PanelControl();
            lblSub = new LabelControl();
            lblTitle = new LabelControl();
            flpModes = new FlowLayoutPanel();
            btnModeService = new SimpleButton();
            btnModeTakeAway = new SimpleButton();
            btnModeHall = new SimpleButton();
            btnModeDelivery = new SimpleButton();
            btnModeNormal = new SimpleButton();
            pnlBody = new PanelControl();
            tableLayoutPanel1 = new TableLayoutPanel();
            hostHint = new PanelControl();
            lblHint = new LabelControl();
            lblHintCaption = new LabelControl();
            hostNotes = new PanelControl();
            memNotes = new MemoEdit();
            lblNotesCaption = new LabelControl();
            hostAddress = new PanelControl();
            memAddress = new MemoEdit();
            lblAddressCaption = new LabelControl();
            hostPhone = new PanelControl();
            txtPhone = new TextEdit();
            lblPhoneCaption = new LabelControl();
            hostCustomer = new PanelControl();
            txtCustomer = new TextEdit();
            lblCustomerCaption = new LabelControl();
            hostTableNo = new PanelControl();
            spTableNo = new SpinEdit();
            lblTableCaption = new LabelControl();
            hostAutoNo = new PanelControl();
            lblAutoNo = new LabelControl();
            lblAutoNoCaption = new LabelControl();
            pnlActions = new PanelControl();
            btnCancel = new SimpleButton();
            btnApprove = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)pnlHeader).BeginInit();
            pnlHeader.SuspendLayout();
            flpModes.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlBody).BeginInit();
            pnlBody.SuspendLayout();
            tableLayoutPanel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)hostHint).BeginInit();
            hostHint.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)hostNotes).BeginInit();
            hostNotes.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)memNotes.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)hostAddress).BeginInit();
            hostAddress.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)memAddress.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)hostPhone).BeginInit();
            hostPhone.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtPhone.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)hostCustomer).BeginInit();
            hostCustomer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtCustomer.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)hostTableNo).BeginInit();
            hostTableNo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)spTableNo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)hostAutoNo).BeginInit();
            hostAutoNo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlActions).BeginInit();
            pnlActions.SuspendLayout();
            SuspendLayout();
            // 
            // pnlHeader
            // 
            pnlHeader.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            pnlHeader.Appearance.Options.UseBackColor = true;
            pnlHeader.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlHeader.Controls.Add(lblSub);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Location = new System.Drawing.Point(0, 0);
            pnlHeader.Margin = new Padding(3, 2, 3, 2);
            pnlHeader.Name = UiStrings.JX();
            pnlHeader.Size = new System.Drawing.Size(749, 86);
            pnlHeader.TabIndex = 0;
            // 
            // lblSub
            // 
            lblSub.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9.25f);
            lblSub.Appearance.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            lblSub.Appearance.Options.UseFont = true;
            lblSub.Appearance.Options.UseForeColor = true;
            lblSub.Appearance.Options.UseTextOptions = true;
            lblSub.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            lblSub.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblSub.AutoSizeMode = LabelAutoSizeMode.None;
            lblSub.Dock = DockStyle.Fill;
            lblSub.Location = new System.Drawing.Point(0, 43);
            lblSub.Margin = new Padding(3, 2, 3, 2);
            lblSub.Name = UiStrings.Jx();
            lblSub.Padding = new Padding(14, 0, 14, 8);
            lblSub.Size = new System.Drawing.Size(749, 43);
            lblSub.TabIndex = 1;
            lblSub.Text = UiStrings.HBX();
            // 
            // lblTitle
            // 
            lblTitle.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 13f, System.Drawing.FontStyle.Bold);
            lblTitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            lblTitle.Appearance.Options.UseFont = true;
            lblTitle.Appearance.Options.UseForeColor = true;
            lblTitle.Appearance.Options.UseTextOptions = true;
            lblTitle.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            lblTitle.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblTitle.AutoSizeMode = LabelAutoSizeMode.None;
            lblTitle.Dock = DockStyle.Top;
            lblTitle.Location = new System.Drawing.Point(0, 0);
            lblTitle.Margin = new Padding(3, 2, 3, 2);
            lblTitle.Name = UiStrings.JY();
            lblTitle.Padding = new Padding(14, 8, 14, 0);
            lblTitle.Size = new System.Drawing.Size(749, 43);
            lblTitle.TabIndex = 0;
            lblTitle.Text = UiStrings.HBx();
            // 
            // flpModes
            // 
            flpModes.AutoScroll = true;
            flpModes.BackColor = System.Drawing.Color.White;
            flpModes.Controls.Add(btnModeService);
            flpModes.Controls.Add(btnModeTakeAway);
            flpModes.Controls.Add(btnModeHall);
            flpModes.Controls.Add(btnModeDelivery);
            flpModes.Controls.Add(btnModeNormal);
            flpModes.Dock = DockStyle.Top;
            flpModes.FlowDirection = FlowDirection.RightToLeft;
            flpModes.Location = new System.Drawing.Point(0, 86);
            flpModes.Margin = new Padding(3, 2, 3, 2);
            flpModes.Name = UiStrings.HBY();
            flpModes.Padding = new Padding(12, 8, 12, 8);
            flpModes.Size = new System.Drawing.Size(749, 88);
            flpModes.TabIndex = 1;
            flpModes.WrapContents = false;
            // 
            // btnModeService
            // 
            btnModeService.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            btnModeService.Appearance.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            btnModeService.Appearance.Options.UseFont = true;
            btnModeService.Appearance.Options.UseForeColor = true;
            btnModeService.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            btnModeService.Location = new System.Drawing.Point(18, 13);
            btnModeService.Margin = new Padding(6, 5, 6, 5);
            btnModeService.Name = UiStrings.HBy();
            btnModeService.Size = new System.Drawing.Size(132, 59);
            btnModeService.TabIndex = 0;
            btnModeService.Text = UiStrings.Mo();
            btnModeService.Click += OnModeClicked;
            // 
            // btnModeTakeAway
            // 
            btnModeTakeAway.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            btnModeTakeAway.Appearance.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            btnModeTakeAway.Appearance.Options.UseFont = true;
            btnModeTakeAway.Appearance.Options.UseForeColor = true;
            btnModeTakeAway.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            btnModeTakeAway.Location = new System.Drawing.Point(162, 13);
            btnModeTakeAway.Margin = new Padding(6, 5, 6, 5);
            btnModeTakeAway.Name = UiStrings.HBZ();
            btnModeTakeAway.Size = new System.Drawing.Size(132, 59);
            btnModeTakeAway.TabIndex = 1;
            btnModeTakeAway.Text = UiStrings.HBz();
            btnModeTakeAway.Click += OnModeClicked;
            // 
            // btnModeHall
            // 
            btnModeHall.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            btnModeHall.Appearance.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            btnModeHall.Appearance.Options.UseFont = true;
            btnModeHall.Appearance.Options.UseForeColor = true;
            btnModeHall.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            btnModeHall.Location = new System.Drawing.Point(306, 13);
            btnModeHall.Margin = new Padding(6, 5, 6, 5);
            btnModeHall.Name = UiStrings.HbA();
            btnModeHall.Size = new System.Drawing.Size(132, 59);
            btnModeHall.TabIndex = 2;
            btnModeHall.Text = UiStrings.Hba();
            btnModeHall.Click += OnModeClicked;
            // 
            // btnModeDelivery
            // 
            btnModeDelivery.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            btnModeDelivery.Appearance.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            btnModeDelivery.Appearance.Options.UseFont = true;
            btnModeDelivery.Appearance.Options.UseForeColor = true;
            btnModeDelivery.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            btnModeDelivery.Location = new System.Drawing.Point(450, 13);
            btnModeDelivery.Margin = new Padding(6, 5, 6, 5);
            btnModeDelivery.Name = UiStrings.HbB();
            btnModeDelivery.Size = new System.Drawing.Size(132, 59);
            btnModeDelivery.TabIndex = 3;
            btnModeDelivery.Text = UiStrings.Hbb();
            btnModeDelivery.Click += OnModeClicked;
            // 
            // btnModeNormal
            // 
            btnModeNormal.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            btnModeNormal.Appearance.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            btnModeNormal.Appearance.Options.UseFont = true;
            btnModeNormal.Appearance.Options.UseForeColor = true;
            btnModeNormal.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            btnModeNormal.Location = new System.Drawing.Point(594, 13);
            btnModeNormal.Margin = new Padding(6, 5, 6, 5);
            btnModeNormal.Name = UiStrings.HbC();
            btnModeNormal.Size = new System.Drawing.Size(132, 59);
            btnModeNormal.TabIndex = 4;
            btnModeNormal.Text = UiStrings.lS();
            btnModeNormal.Click += OnModeClicked;
            // 
            // pnlBody
            // 
            pnlBody.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlBody.Controls.Add(tableLayoutPanel1);
            pnlBody.Dock = DockStyle.Fill;
            pnlBody.Location = new System.Drawing.Point(0, 174);
            pnlBody.Margin = new Padding(3, 2, 3, 2);
            pnlBody.Name = UiStrings.Jy();
            pnlBody.Padding = new Padding(16, 7, 16, 7);
            pnlBody.Size = new System.Drawing.Size(749, 316);
            pnlBody.TabIndex = 2;
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155f));
            tableLayoutPanel1.Controls.Add(hostHint, 0, 6);
            tableLayoutPanel1.Controls.Add(lblHintCaption, 1, 6);
            tableLayoutPanel1.Controls.Add(hostNotes, 0, 5);
            tableLayoutPanel1.Controls.Add(lblNotesCaption, 1, 5);
            tableLayoutPanel1.Controls.Add(hostAddress, 0, 4);
            tableLayoutPanel1.Controls.Add(lblAddressCaption, 1, 4);
            tableLayoutPanel1.Controls.Add(hostPhone, 0, 3);
            tableLayoutPanel1.Controls.Add(lblPhoneCaption, 1, 3);
            tableLayoutPanel1.Controls.Add(hostCustomer, 0, 2);
            tableLayoutPanel1.Controls.Add(lblCustomerCaption, 1, 2);
            tableLayoutPanel1.Controls.Add(hostTableNo, 0, 1);
            tableLayoutPanel1.Controls.Add(lblTableCaption, 1, 1);
            tableLayoutPanel1.Controls.Add(hostAutoNo, 0, 0);
            tableLayoutPanel1.Controls.Add(lblAutoNoCaption, 1, 0);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new System.Drawing.Point(16, 7);
            tableLayoutPanel1.Margin = new Padding(3, 2, 3, 2);
            tableLayoutPanel1.Name = UiStrings.Hbc();
            tableLayoutPanel1.RightToLeft = RightToLeft.No;
            tableLayoutPanel1.RowCount = 7;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 43f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 43f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 43f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 43f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 43f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 43f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tableLayoutPanel1.Size = new System.Drawing.Size(717, 302);
            tableLayoutPanel1.TabIndex = 0;
            // 
            // hostHint
            // 
            hostHint.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            hostHint.Controls.Add(lblHint);
            hostHint.Dock = DockStyle.Fill;
            hostHint.Location = new System.Drawing.Point(3, 260);
            hostHint.Margin = new Padding(3, 2, 3, 2);
            hostHint.Name = UiStrings.HbD();
            hostHint.Padding = new Padding(0, 2, 0, 2);
            hostHint.Size = new System.Drawing.Size(556, 40);
            hostHint.TabIndex = 13;
            // 
            // lblHint
            // 
            lblHint.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9f);
            lblHint.Appearance.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            lblHint.Appearance.Options.UseFont = true;
            lblHint.Appearance.Options.UseForeColor = true;
            lblHint.Appearance.Options.UseTextOptions = true;
            lblHint.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblHint.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblHint.AutoSizeMode = LabelAutoSizeMode.None;
            lblHint.Dock = DockStyle.Fill;
            lblHint.Location = new System.Drawing.Point(0, 2);
            lblHint.Margin = new Padding(3, 2, 3, 2);
            lblHint.Name = UiStrings.fqc();
            lblHint.Padding = new Padding(6, 3, 6, 3);
            lblHint.Size = new System.Drawing.Size(556, 36);
            lblHint.TabIndex = 0;
            lblHint.Text = UiStrings.chY();
            // 
            // lblHintCaption
            // 
            lblHintCaption.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            lblHintCaption.Appearance.Options.UseFont = true;
            lblHintCaption.Appearance.Options.UseTextOptions = true;
            lblHintCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblHintCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblHintCaption.AutoSizeMode = LabelAutoSizeMode.None;
            lblHintCaption.Dock = DockStyle.Fill;
            lblHintCaption.Location = new System.Drawing.Point(565, 260);
            lblHintCaption.Margin = new Padding(3, 2, 3, 2);
            lblHintCaption.Name = UiStrings.Hbd();
            lblHintCaption.Size = new System.Drawing.Size(149, 40);
            lblHintCaption.TabIndex = 12;
            lblHintCaption.Text = UiStrings.chY();
            // 
            // hostNotes
            // 
            hostNotes.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            hostNotes.Controls.Add(memNotes);
            hostNotes.Dock = DockStyle.Fill;
            hostNotes.Location = new System.Drawing.Point(3, 217);
            hostNotes.Margin = new Padding(3, 2, 3, 2);
            hostNotes.Name = UiStrings.HAh();
            hostNotes.Padding = new Padding(0, 2, 0, 2);
            hostNotes.Size = new System.Drawing.Size(556, 39);
            hostNotes.TabIndex = 11;
            // 
            // memNotes
            // 
            memNotes.Dock = DockStyle.Fill;
            memNotes.EditValue = UiStrings.HbE();
            memNotes.Location = new System.Drawing.Point(0, 2);
            memNotes.Margin = new Padding(3, 2, 3, 2);
            memNotes.Name = UiStrings.HAI();
            memNotes.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9.75f);
            memNotes.Properties.Appearance.Options.UseFont = true;
            memNotes.RightToLeft = RightToLeft.Yes;
            memNotes.Size = new System.Drawing.Size(556, 35);
            memNotes.TabIndex = 0;
            // 
            // lblNotesCaption
            // 
            lblNotesCaption.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            lblNotesCaption.Appearance.Options.UseFont = true;
            lblNotesCaption.Appearance.Options.UseTextOptions = true;
            lblNotesCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblNotesCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblNotesCaption.AutoSizeMode = LabelAutoSizeMode.None;
            lblNotesCaption.Dock = DockStyle.Fill;
            lblNotesCaption.Location = new System.Drawing.Point(565, 217);
            lblNotesCaption.Margin = new Padding(3, 2, 3, 2);
            lblNotesCaption.Name = UiStrings.ECW();
            lblNotesCaption.Size = new System.Drawing.Size(149, 39);
            lblNotesCaption.TabIndex = 10;
            lblNotesCaption.Text = UiStrings.HAi();
            // 
            // hostAddress
            // 
            hostAddress.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            hostAddress.Controls.Add(memAddress);
            hostAddress.Dock = DockStyle.Fill;
            hostAddress.Location = new System.Drawing.Point(3, 174);
            hostAddress.Margin = new Padding(3, 2, 3, 2);
            hostAddress.Name = UiStrings.HAJ();
            hostAddress.Padding = new Padding(0, 2, 0, 2);
            hostAddress.Size = new System.Drawing.Size(556, 39);
            hostAddress.TabIndex = 9;
            // 
            // memAddress
            // 
            memAddress.Dock = DockStyle.Fill;
            memAddress.EditValue = UiStrings.Hbe();
            memAddress.Location = new System.Drawing.Point(0, 2);
            memAddress.Margin = new Padding(3, 2, 3, 2);
            memAddress.Name = UiStrings.HAj();
            memAddress.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9.75f);
            memAddress.Properties.Appearance.Options.UseFont = true;
            memAddress.RightToLeft = RightToLeft.Yes;
            memAddress.Size = new System.Drawing.Size(556, 35);
            memAddress.TabIndex = 0;
            // 
            // lblAddressCaption
            // 
            lblAddressCaption.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            lblAddressCaption.Appearance.Options.UseFont = true;
            lblAddressCaption.Appearance.Options.UseTextOptions = true;
            lblAddressCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblAddressCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblAddressCaption.AutoSizeMode = LabelAutoSizeMode.None;
            lblAddressCaption.Dock = DockStyle.Fill;
            lblAddressCaption.Location = new System.Drawing.Point(565, 174);
            lblAddressCaption.Margin = new Padding(3, 2, 3, 2);
            lblAddressCaption.Name = UiStrings.HAK();
            lblAddressCaption.Size = new System.Drawing.Size(149, 39);
            lblAddressCaption.TabIndex = 8;
            lblAddressCaption.Text = UiStrings.ib();
            // 
            // hostPhone
            // 
            hostPhone.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            hostPhone.Controls.Add(txtPhone);
            hostPhone.Dock = DockStyle.Fill;
            hostPhone.Location = new System.Drawing.Point(3, 131);
            hostPhone.Margin = new Padding(3, 2, 3, 2);
            hostPhone.Name = UiStrings.HAk();
            hostPhone.Padding = new Padding(0, 2, 0, 2);
            hostPhone.Size = new System.Drawing.Size(556, 39);
            hostPhone.TabIndex = 7;
            // 
            // txtPhone
            // 
            txtPhone.Dock = DockStyle.Fill;
            txtPhone.EditValue = UiStrings.RP();
            txtPhone.Location = new System.Drawing.Point(0, 2);
            txtPhone.Margin = new Padding(3, 2, 3, 2);
            txtPhone.Name = UiStrings.HAL();
            txtPhone.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            txtPhone.Properties.Appearance.Options.UseFont = true;
            txtPhone.RightToLeft = RightToLeft.Yes;
            txtPhone.Size = new System.Drawing.Size(556, 38);
            txtPhone.TabIndex = 0;
            // 
            // lblPhoneCaption
            // 
            lblPhoneCaption.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            lblPhoneCaption.Appearance.Options.UseFont = true;
            lblPhoneCaption.Appearance.Options.UseTextOptions = true;
            lblPhoneCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblPhoneCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblPhoneCaption.AutoSizeMode = LabelAutoSizeMode.None;
            lblPhoneCaption.Dock = DockStyle.Fill;
            lblPhoneCaption.Location = new System.Drawing.Point(565, 131);
            lblPhoneCaption.Margin = new Padding(3, 2, 3, 2);
            lblPhoneCaption.Name = UiStrings.HAl();
            lblPhoneCaption.Size = new System.Drawing.Size(149, 39);
            lblPhoneCaption.TabIndex = 6;
            lblPhoneCaption.Text = UiStrings.aD();
            // 
            // hostCustomer
            // 
            hostCustomer.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            hostCustomer.Controls.Add(txtCustomer);
            hostCustomer.Dock = DockStyle.Fill;
            hostCustomer.Location = new System.Drawing.Point(3, 88);
            hostCustomer.Margin = new Padding(3, 2, 3, 2);
            hostCustomer.Name = UiStrings.HAM();
            hostCustomer.Padding = new Padding(0, 2, 0, 2);
            hostCustomer.Size = new System.Drawing.Size(556, 39);
            hostCustomer.TabIndex = 5;
            // 
            // txtCustomer
            // 
            txtCustomer.Dock = DockStyle.Fill;
            txtCustomer.EditValue = UiStrings.RP();
            txtCustomer.Location = new System.Drawing.Point(0, 2);
            txtCustomer.Margin = new Padding(3, 2, 3, 2);
            txtCustomer.Name = UiStrings.HAm();
            txtCustomer.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            txtCustomer.Properties.Appearance.Options.UseFont = true;
            txtCustomer.RightToLeft = RightToLeft.Yes;
            txtCustomer.Size = new System.Drawing.Size(556, 38);
            txtCustomer.TabIndex = 0;
            // 
            // lblCustomerCaption
            // 
            lblCustomerCaption.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            lblCustomerCaption.Appearance.Options.UseFont = true;
            lblCustomerCaption.Appearance.Options.UseTextOptions = true;
            lblCustomerCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblCustomerCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblCustomerCaption.AutoSizeMode = LabelAutoSizeMode.None;
            lblCustomerCaption.Dock = DockStyle.Fill;
            lblCustomerCaption.Location = new System.Drawing.Point(565, 88);
            lblCustomerCaption.Margin = new Padding(3, 2, 3, 2);
            lblCustomerCaption.Name = UiStrings.HAN();
            lblCustomerCaption.Size = new System.Drawing.Size(149, 39);
            lblCustomerCaption.TabIndex = 4;
            lblCustomerCaption.Text = UiStrings.HAn();
            // 
            // hostTableNo
            // 
            hostTableNo.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            hostTableNo.Controls.Add(spTableNo);
            hostTableNo.Dock = DockStyle.Fill;
            hostTableNo.Location = new System.Drawing.Point(3, 45);
            hostTableNo.Margin = new Padding(3, 2, 3, 2);
            hostTableNo.Name = UiStrings.HAO();
            hostTableNo.Padding = new Padding(0, 2, 0, 2);
            hostTableNo.Size = new System.Drawing.Size(556, 39);
            hostTableNo.TabIndex = 3;
            // 
            // spTableNo
            // 
            spTableNo.Dock = DockStyle.Fill;
            spTableNo.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            spTableNo.Location = new System.Drawing.Point(0, 2);
            spTableNo.Margin = new Padding(3, 2, 3, 2);
            spTableNo.Name = UiStrings.HAo();
            spTableNo.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            spTableNo.Properties.Appearance.Options.UseFont = true;
            spTableNo.Properties.Appearance.Options.UseTextOptions = true;
            spTableNo.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            spTableNo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton()});
            spTableNo.Properties.IsFloatValue = false;
            spTableNo.Properties.MaskSettings.Set(UiStrings.HD(), UiStrings.wp());
            spTableNo.Properties.MaxValue = new decimal(new int[] { 9999, 0, 0, 0 });
            spTableNo.RightToLeft = RightToLeft.Yes;
            spTableNo.Size = new System.Drawing.Size(556, 38);
            spTableNo.TabIndex = 0;
            // 
            // lblTableCaption
            // 
            lblTableCaption.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            lblTableCaption.Appearance.Options.UseFont = true;
            lblTableCaption.Appearance.Options.UseTextOptions = true;
            lblTableCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblTableCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblTableCaption.AutoSizeMode = LabelAutoSizeMode.None;
            lblTableCaption.Dock = DockStyle.Fill;
            lblTableCaption.Location = new System.Drawing.Point(565, 45);
            lblTableCaption.Margin = new Padding(3, 2, 3, 2);
            lblTableCaption.Name = UiStrings.HAP();
            lblTableCaption.Size = new System.Drawing.Size(149, 39);
            lblTableCaption.TabIndex = 2;
            lblTableCaption.Text = UiStrings.HAp();
            // 
            // hostAutoNo
            // 
            hostAutoNo.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            hostAutoNo.Controls.Add(lblAutoNo);
            hostAutoNo.Dock = DockStyle.Fill;
            hostAutoNo.Location = new System.Drawing.Point(3, 2);
            hostAutoNo.Margin = new Padding(3, 2, 3, 2);
            hostAutoNo.Name = UiStrings.HbF();
            hostAutoNo.Padding = new Padding(0, 2, 0, 2);
            hostAutoNo.Size = new System.Drawing.Size(556, 39);
            hostAutoNo.TabIndex = 1;
            // 
            // lblAutoNo
            // 
            lblAutoNo.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            lblAutoNo.Appearance.ForeColor = System.Drawing.Color.FromArgb(37, 99, 235);
            lblAutoNo.Appearance.Options.UseFont = true;
            lblAutoNo.Appearance.Options.UseForeColor = true;
            lblAutoNo.Appearance.Options.UseTextOptions = true;
            lblAutoNo.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblAutoNo.AutoSizeMode = LabelAutoSizeMode.None;
            lblAutoNo.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            lblAutoNo.Dock = DockStyle.Fill;
            lblAutoNo.Location = new System.Drawing.Point(0, 2);
            lblAutoNo.Margin = new Padding(3, 2, 3, 2);
            lblAutoNo.Name = UiStrings.Hbf();
            lblAutoNo.Padding = new Padding(10, 5, 10, 5);
            lblAutoNo.Size = new System.Drawing.Size(556, 35);
            lblAutoNo.TabIndex = 0;
            lblAutoNo.Text = UiStrings.HbG();
            // 
            // lblAutoNoCaption
            // 
            lblAutoNoCaption.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            lblAutoNoCaption.Appearance.Options.UseFont = true;
            lblAutoNoCaption.Appearance.Options.UseTextOptions = true;
            lblAutoNoCaption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            lblAutoNoCaption.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblAutoNoCaption.AutoSizeMode = LabelAutoSizeMode.None;
            lblAutoNoCaption.Dock = DockStyle.Fill;
            lblAutoNoCaption.Location = new System.Drawing.Point(565, 2);
            lblAutoNoCaption.Margin = new Padding(3, 2, 3, 2);
            lblAutoNoCaption.Name = UiStrings.Hbg();
            lblAutoNoCaption.Size = new System.Drawing.Size(149, 39);
            lblAutoNoCaption.TabIndex = 0;
            lblAutoNoCaption.Text = UiStrings.HbH();
            // 
            // pnlActions
            // 
            pnlActions.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlActions.Controls.Add(btnCancel);
            pnlActions.Controls.Add(btnApprove);
            pnlActions.Dock = DockStyle.Bottom;
            pnlActions.Location = new System.Drawing.Point(0, 490);
            pnlActions.Margin = new Padding(3, 2, 3, 2);
            pnlActions.Name = UiStrings.Hbh();
            pnlActions.Padding = new Padding(16, 8, 16, 8);
            pnlActions.Size = new System.Drawing.Size(749, 53);
            pnlActions.TabIndex = 3;
            // 
            // btnCancel
            // 
            btnCancel.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10f, System.Drawing.FontStyle.Bold);
            btnCancel.Appearance.ForeColor = System.Drawing.Color.FromArgb(55, 65, 81);
            btnCancel.Appearance.Options.UseFont = true;
            btnCancel.Appearance.Options.UseForeColor = true;
            btnCancel.Dock = DockStyle.Right;
            btnCancel.Location = new System.Drawing.Point(432, 8);
            btnCancel.Margin = new Padding(3, 2, 3, 2);
            btnCancel.Name = UiStrings.EPe();
            btnCancel.Size = new System.Drawing.Size(149, 37);
            btnCancel.TabIndex = 1;
            btnCancel.Text = UiStrings.aI();
            btnCancel.Click += OnCancel;
            // 
            // btnApprove
            // 
            btnApprove.Appearance.BackColor = System.Drawing.Color.FromArgb(37, 99, 235);
            btnApprove.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 10.25f, System.Drawing.FontStyle.Bold);
            btnApprove.Appearance.ForeColor = System.Drawing.Color.White;
            btnApprove.Appearance.Options.UseBackColor = true;
            btnApprove.Appearance.Options.UseFont = true;
            btnApprove.Appearance.Options.UseForeColor = true;
            btnApprove.Dock = DockStyle.Right;
            btnApprove.Location = new System.Drawing.Point(581, 8);
            btnApprove.Margin = new Padding(3, 2, 3, 2);
            btnApprove.Name = UiStrings.gyh();
            btnApprove.Size = new System.Drawing.Size(152, 37);
            btnApprove.TabIndex = 0;
            btnApprove.Text = UiStrings.alC();
            btnApprove.Click += OnApprove;
            // 
            // FrmInvoiceSaleModePopup
            // 
            Appearance.BackColor = System.Drawing.Color.White;
            Appearance.Options.UseBackColor = true;
            AutoScaleDimensions = new System.Drawing.SizeF(7f, 14f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(749, 543);
            Controls.Add(pnlBody);
            Controls.Add(pnlActions);
            Controls.Add(flpModes);
            Controls.Add(pnlHeader);
            FormBorderStyle = FormBorderStyle.None;
            KeyPreview = true;
            Margin = new Padding(3, 2, 3, 2);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = UiStrings.ake();
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            Text = UiStrings.akm();
            KeyDown += FrmInvoiceSaleModePopup_KeyDown;
            ((System.ComponentModel.ISupportInitialize)pnlHeader).EndInit();
            pnlHeader.ResumeLayout(false);
            flpModes.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)pnlBody).EndInit();
            pnlBody.ResumeLayout(false);
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)hostHint).EndInit();
            hostHint.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)hostNotes).EndInit();
            hostNotes.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)memNotes.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)hostAddress).EndInit();
            hostAddress.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)memAddress.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)hostPhone).EndInit();
            hostPhone.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)txtPhone.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)hostCustomer).EndInit();
            hostCustomer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)txtCustomer.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)hostTableNo).EndInit();
            hostTableNo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)spTableNo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)hostAutoNo).EndInit();
            hostAutoNo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)pnlActions).EndInit();
            pnlActions.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
