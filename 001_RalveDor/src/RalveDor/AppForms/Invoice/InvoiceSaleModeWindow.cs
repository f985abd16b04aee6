/*
 * Shows a modal WPF dialog where the user picks how a sale is made (normal, delivery, hall,
 * take-away, service sale or quotation) and edits the order context: table number, phone,
 * customer, address and notes. Ask runs the steps in a fixed order: the constructor seeds the
 * selection from the current context, Build creates the controls, FillFromResult copies the
 * context into the text boxes, TryTelephonyAutofillForDelivery may reserve an incoming call and
 * switch to Delivery, and UpdateButtons sets highlights and field visibility. Mode buttons change
 * only `_selectedMode` and `_selectedServiceSale`. Phone edits start a debounced directory lookup
 * that can fill the name, address and notes. Ok_Click validates the fields, builds the returned
 * result, and then either consumes or releases any reserved call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor.AppClasses.Invoice;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>Choose sale mode + optional context — modern WPF dialog (Melrolia design system).</summary>
    public sealed class InvoiceSaleModeWindow
    {
        /// <summary>
        /// Palette chosen once in the constructor from dark-mode detection; every builder method
        /// below reads its brushes.
        /// </summary>
        private readonly ItemEditor.ThemePalette _p;

        /// <summary>
        /// Returns the new result only when the dialog closed with true and Ok_Click set
        /// `_approved`; otherwise returns null. `isServiceSale` preselects the service-sale button
        /// instead of the plain mode button.
        /// </summary>
        public static InvoiceSaleModeDialogResult Ask(System.Windows.Forms.IWin32Window owner, InvoiceOrderContextData current, bool isServiceSale = false)
        {
            var win = new InvoiceSaleModeWindow(owner, current, isServiceSale);
            win.Build();
            win.FillFromResult();
            win.TryTelephonyAutofillForDelivery();
            win.UpdateButtons();

            // ShowOwnedDialog yields a nullable bool, so a window closed without a DialogResult
            // counts as not confirmed.
            var ok = ItemEditor.DialogFactory.ShowOwnedDialog(win._w, owner) == true;
            if (ok && win._approved)
                return win._result;
            // Reached on cancel or close. A call reserved by the autofill would otherwise stay
            // held by this dialog, so its reservation is released here. Ok_Click clears
            // `_pendingTelephonyCall` itself, so after approval nothing is left to release.
            if (win._pendingTelephonyCall != null && win._pendingTelephonyCall.CallID > 0)
            {
                TelephonyIncomingCallService.ReleaseReservation(win._pendingTelephonyCall.CallID, MelroliaNativaStore.CurrentUserIdForAudit());
                win._pendingTelephonyCall = null;
            }

            return null;
        }

        /// <summary>
        /// True when the owner form is FrmInvoicePro. It decides which user-id accessor the
        /// permission checks use, and it gates the quotation option.
        /// </summary>
        private readonly bool _isInvoiceProOwner;
        /// <summary>
        /// Quotation is offered only when both the owner type and the ConvertQuotation permission
        /// allow it.
        /// </summary>
        private readonly bool _canConvertQuotation;

        private InvoiceSaleModeWindow(System.Windows.Forms.IWin32Window owner, InvoiceOrderContextData current, bool isServiceSale)
        {
            // Dark mode is detected from the currently active WinForms form, not from `owner`.
            _p = ItemEditor.ThemePalette.ForMode(RalveDor.Classes.MelroliaInvoiceThemeService.DetectDarkMode(System.Windows.Forms.Form.ActiveForm, true));
            _isInvoiceProOwner = owner is FrmInvoicePro;
            _canConvertQuotation = _isInvoiceProOwner
                && PermissionService.Has(MelroliaNativaStore.CurrentUserIdForAudit(), PermAction.ConvertQuotation);

            // A null context starts in Normal mode with an empty context object, so later code
            // always has a Context to read and write.
            _initialMode = current?.SaleMode ?? InvoiceSaleMode.Normal;
            _result = new InvoiceSaleModeDialogResult
            {
                SaleMode = _initialMode,
                IsServiceSale = isServiceSale,
                Context = current ?? new InvoiceOrderContextData()
            };
            // `_selectedMode` and `_selectedServiceSale` hold the live selection. `_result` is
            // rebuilt from them only in Ok_Click.
            _selectedMode = _result.SaleMode;
            _selectedServiceSale = isServiceSale;
        }

        /// <summary>
        /// Keeps a mode's button visible even when the business configuration hides that mode, so
        /// an order already in that mode can still show as selected.
        /// </summary>
        private readonly InvoiceSaleMode _initialMode;

        private InvoiceSaleMode _selectedMode;
        private bool _selectedServiceSale;
        /// <summary>
        /// Call reserved by TryTelephonyAutofillForDelivery. Before the dialog ends it must be
        /// either marked consumed (Delivery in Ok_Click) or released (other modes, or cancel in
        /// Ask).
        /// </summary>
        private TelephonyIncomingCallInfo _pendingTelephonyCall;
        /// <summary>
        /// Makes a failing order-number preview log only once per dialog instead of on every mode
        /// click.
        /// </summary>
        private bool _autoNoPreviewFailed;
        private InvoiceSaleModeDialogResult _result;
        /// <summary>
        /// Set only by Ok_Click after validation passes; Ask checks it together with the dialog
        /// result.
        /// </summary>
        private bool _approved;

        private Window _w;
        private TextBlock _subtitle;
        private TextBlock _autoNo;
        private TextBlock _hint;
        private TextBlock _tableError;
        private TextBlock _phoneMatchText;
        private Border _noCard;
        private Border _phoneMatchBanner;
        private Button _btnUseAltAddress;
        private TextBox _table;
        private TextBox _customer;
        private TextBox _phone;
        private TextBox _address;
        private TextBox _notes;
        private FrameworkElement _rowTable;
        private FrameworkElement _rowCustomer;
        private FrameworkElement _rowPhone;
        private FrameworkElement _rowAddress;
        private FrameworkElement _rowNotes;
        /// <summary>
        /// Each button is paired with its (mode, serviceSale) tag. The service-sale button is
        /// tagged (Normal, true), so a button is identified by the whole pair, not by the mode
        /// alone.
        /// </summary>
        private readonly List<KeyValuePair<Button, Tuple<InvoiceSaleMode, bool>>> _modeButtons = new List<KeyValuePair<Button, Tuple<InvoiceSaleMode, bool>>>();
        private DispatcherTimer _phoneLookupTimer;
        /// <summary>
        /// Normalized phone of the last lookup. Lookups repeated for the same number are skipped
        /// unless forced.
        /// </summary>
        private string _lastLookedUpPhone = string.Empty;
        /// <summary>
        /// Values last written by autofill. A field that still holds them may be replaced by a
        /// newer match; text the user typed is kept.
        /// </summary>
        private string _lastAutoFilledName = string.Empty;
        private string _lastAutoFilledAddress = string.Empty;
        /// <summary>
        /// Secondary address from the last match. After a swap it holds the address that was
        /// displayed before.
        /// </summary>
        private string _matchedSecondaryAddress = string.Empty;

        private void Build()
        {
            var wa = SystemParameters.WorkArea;
            // Maximum height is 92% of the work area, floored, with a minimum of 320. For example,
            // a 1040-pixel work area gives floor(956.8) = 956. A zero-height work area falls back
            // to 640.
            var maxH = wa.Height > 0 ? Math.Max(320, Math.Floor(wa.Height * 0.92)) : 640;

            Grid body;
            DockPanel bottom;
            _w = ItemEditor.DialogFactory.CreateDialogWindow(
                "اختيار نوع الطلب",
                780,
                Math.Min(640, maxH),
                _p,
                out _subtitle,
                out body,
                out bottom);
            // With SizeToContent.Height the window grows and shrinks as UpdateButtons collapses
            // rows, within these bounds. The ScrollViewer handles any overflow.
            _w.MaxHeight = maxH;
            _w.MinHeight = Math.Min(340, maxH);
            _w.SizeToContent = SizeToContent.Height;

            var showRestaurant = AppClasses.SystemTools.MelroliaBusinessTypeService.IsRestaurantSaleModesVisible();
            var showDelivery = AppClasses.SystemTools.MelroliaBusinessTypeService.IsDeliverySaleModeVisible();
            // Delivery also needs the SellDelivery permission. The user id comes from a different
            // accessor depending on whether the owner is FrmInvoicePro.
            if (showDelivery)
            {
                try
                {
                    if (!PermissionService.Has(_isInvoiceProOwner ? MelroliaNativaStore.CurrentUserIdForAudit() : MelroliaNativaStore.GetCurrentUserRawId(),
                        PermAction.SellDelivery))
                        showDelivery = false;
                }
                catch
                {
                    // fail-open: keep visibility config unchanged when user/permission cannot be resolved here
                }
            }
            // Subtitle precedence: restaurant modes first, then delivery, then quotation
            // permission, else the normal-only text.
            _subtitle.Text = showRestaurant
                ? "اختر طريقة التقديم (قاعة / سفري / توصيل) وعدّل بيانات الطلب عند الحاجة"
                : showDelivery
                    ? "يمكنك اختيار توصيل ثم تعديل العنوان والملاحظات قبل المتابعة"
                    : _isInvoiceProOwner && _canConvertQuotation
                        ? "نوع بيع عادي أو عرض سعر — بدون متابعة للسليب"
                        : "نوع بيع عادي — لا غير (بدون توصيل أو طاولة أو سفري)";

            var modes = new StackPanel();
            var modeGrid = new UniformGrid { Margin = new Thickness(0, 0, 0, 14) };

            AddOptionVisual(modeGrid, "عادي", ItemEditor.UiFactory.IconBuy, InvoiceSaleMode.Normal, false);

            // Each optional mode gets a button when configuration shows it or when it is the
            // initial mode.
            if (showDelivery || _initialMode == InvoiceSaleMode.Delivery)
                AddOptionVisual(modeGrid, "توصيل", ItemEditor.UiFactory.IconCarDelivery, InvoiceSaleMode.Delivery, false);
            if (showRestaurant || _initialMode == InvoiceSaleMode.Hall)
                AddOptionVisual(modeGrid, "قاعة", ItemEditor.UiFactory.IconTable, InvoiceSaleMode.Hall, false);
            if (showRestaurant || _initialMode == InvoiceSaleMode.TakeAway)
                AddOptionVisual(modeGrid, "سفري", ItemEditor.UiFactory.IconBag, InvoiceSaleMode.TakeAway, false);
            // The service-sale button is always added. Its caption comes from the service catalog.
            AddOptionVisual(modeGrid,
                AppClasses.ServiceProvisioning.ServiceManagementCatalog.SaleModeCaption(),
                ItemEditor.UiFactory.IconService,
                InvoiceSaleMode.Normal,
                true);
            if ((_isInvoiceProOwner && _canConvertQuotation) || _initialMode == InvoiceSaleMode.Quotation)
                AddOptionVisual(modeGrid, "عرض سعر", ItemEditor.UiFactory.IconVoucher, InvoiceSaleMode.Quotation, false);

            // Up to five buttons fit one row, with at least two columns; six buttons use three
            // columns in two rows. Examples: Normal plus service gives 2 columns, four buttons
            // give 4, all six give a 3×2 grid.
            modeGrid.Columns = _modeButtons.Count <= 5 ? Math.Max(2, _modeButtons.Count) : 3;
            modes.Children.Add(modeGrid);

            // Card that previews the daily order number. UpdateButtons decides when it is visible
            // and RefreshAutoNoPreview sets its text.
            _noCard = new Border
            {
                Background = _p.IsDark ? _p.Field : ItemEditor.DialogFactory.CreateFrozenBrush(239, 246, 255),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(0, 0, 0, 12)
            };
            _autoNo = new TextBlock
            {
                Foreground = _p.Primary,
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                TextAlignment = TextAlignment.Center
            };
            _noCard.Child = _autoNo;
            modes.Children.Add(_noCard);

            _table = AddField("رقم الطاولة", out _rowTable, modes, "مثال: 12");
            // Rejects typed characters that are not digits. Ok_Click still parses with TryParse
            // and treats any failure as 0.
            _table.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);

            // Shown only by Ok_Click when Hall has no positive table number. UpdateButtons hides
            // it again when the user leaves Hall.
            _tableError = new TextBlock
            {
                Foreground = _p.Danger,
                FontSize = 12.5,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, -6, 0, 8),
                TextAlignment = TextAlignment.Left
            };
            modes.Children.Add(_tableError);

            // Two equal star columns with a 12-pixel gutter. Phone goes in column 0 and customer
            // in column 2.
            var cpRow = new Grid();
            cpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            cpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var cpLeft = new StackPanel();
            var cpRight = new StackPanel();
            Grid.SetColumn(cpRight, 2);
            cpRow.Children.Add(cpLeft);
            cpRow.Children.Add(cpRight);
            _phone = AddField("رقم الهاتف", out _rowPhone, cpLeft, "0599... أو 05...");
            _customer = AddField("اسم العميل", out _rowCustomer, cpRight, "اسم العميل (اختياري)");
            modes.Children.Add(cpRow);

            // Match banner: result text in a stretching column, with the alternate-address button
            // in an auto-width column.
            var phoneMatchRow = new Grid();
            phoneMatchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            phoneMatchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _phoneMatchText = new TextBlock
            {
                Foreground = _p.IsDark ? ItemEditor.DialogFactory.CreateFrozenBrush(134, 239, 172) : ItemEditor.DialogFactory.CreateFrozenBrush(21, 128, 61),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            phoneMatchRow.Children.Add(_phoneMatchText);
            _btnUseAltAddress = FormKit.OutlineActionButton("عنوان مكرر", 170, false);
            _btnUseAltAddress.Height = 28;
            _btnUseAltAddress.FontSize = 11.5;
            _btnUseAltAddress.Margin = new Thickness(8, 0, 0, 0);
            _btnUseAltAddress.Visibility = Visibility.Collapsed;
            // Swaps the two addresses by storing the displayed one back into
            // `_matchedSecondaryAddress`. With address A and secondary B, one click shows B and
            // keeps A; a second click restores A. It does nothing when no secondary address
            // exists.
            _btnUseAltAddress.Click += (_, __) =>
            {
                if (string.IsNullOrWhiteSpace(_matchedSecondaryAddress)) return;
                var current = _address.Text;
                _address.Text = _matchedSecondaryAddress;
                _matchedSecondaryAddress = current;
            };
            Grid.SetColumn(_btnUseAltAddress, 1);
            phoneMatchRow.Children.Add(_btnUseAltAddress);
            _phoneMatchBanner = new Border
            {
                Background = _p.IsDark ? ItemEditor.DialogFactory.CreateFrozenBrush(20, 48, 34) : ItemEditor.DialogFactory.CreateFrozenBrush(240, 253, 244),
                BorderBrush = _p.IsDark ? ItemEditor.DialogFactory.CreateFrozenBrush(34, 108, 66) : ItemEditor.DialogFactory.CreateFrozenBrush(187, 247, 208),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, -2, 0, 10),
                Visibility = Visibility.Collapsed,
                Child = phoneMatchRow
            };
            modes.Children.Add(_phoneMatchBanner);

            // Debounce. Every phone edit stops the timer and restarts it, so the lookup runs only
            // after 220 ms without typing. Tick stops the timer first, so each pause triggers one
            // lookup.
            _phoneLookupTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            _phoneLookupTimer.Tick += (_, __) =>
            {
                _phoneLookupTimer.Stop();
                ApplyPhoneIdentityMatch();
            };
            _phone.TextChanged += (_, __) =>
            {
                _phoneLookupTimer.Stop();
                // Numbers shorter than seven normalized characters never start a lookup; they hide
                // the banner instead.
                if (CustomerPhoneDirectoryService.NormalizePhone(_phone.Text).Length >= 7)
                    _phoneLookupTimer.Start();
                else if (_phoneMatchBanner != null)
                    _phoneMatchBanner.Visibility = Visibility.Collapsed;
            };
            // Leaving the field runs the match at once. If the timer already looked up the same
            // number, the `_lastLookedUpPhone` check makes this call return early.
            _phone.LostFocus += (_, __) => ApplyPhoneIdentityMatch();
            // Stops a pending tick so no lookup runs after the window has closed.
            _w.Closed += (_, __) => _phoneLookupTimer?.Stop();

            _address = AddField("العنوان", out _rowAddress, modes, "العنوان بالتفصيل");
            // Notes placeholder text depends on whether restaurant modes are enabled.
            _notes = AddField("ملاحظات الطلب", out _rowNotes, modes, showRestaurant ? "حساسية، ترتيب خاص، إلخ" : "ملاحظات عامة");

            _hint = new TextBlock
            {
                Foreground = _p.Muted,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
                TextAlignment = TextAlignment.Left
            };
            modes.Children.Add(_hint);

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = modes
            };
            body.Children.Add(scroll);

            // Cancel sets DialogResult to false, which closes the window; Ask then releases any
            // reserved call.
            var ok = ItemEditor.UiFactory.CreatePrimaryButton("متابعة", _p, 170);
            ok.Click += Ok_Click;
            var cancel = ItemEditor.UiFactory.CreateSecondaryButton("إلغاء", _p, 120);
            cancel.Click += (_, __) => _w.DialogResult = false;
            DockPanel.SetDock(ok, Dock.Left);
            DockPanel.SetDock(cancel, Dock.Left);
            bottom.Children.Add(ok);
            bottom.Children.Add(cancel);

            // Enter without modifiers confirms from anywhere except a multi-line text box, where
            // AcceptsReturn lets Enter insert a newline. Setting Handled keeps the key from
            // reaching the focused control.
            _w.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.None)
                {
                    var fe = Keyboard.FocusedElement as TextBox;
                    if (fe == null || !fe.AcceptsReturn)
                    {
                        e.Handled = true;
                        Ok_Click(null, null);
                    }
                }
            };
        }

        /// <summary>
        /// Wraps a muted label and a themed text box in one panel. The panel is returned through
        /// `row` so UpdateButtons can collapse the label and the box together.
        /// </summary>
        private TextBox AddField(string label, out FrameworkElement row, Panel parent, string placeHolder)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            sp.Children.Add(ItemEditor.DialogFactory.CreateMutedLabel(label, _p));
            var tb = ItemEditor.DialogFactory.CreateThemedTextBox(_p, placeHolder);
            tb.FontSize = 14;
            sp.Children.Add(tb);
            parent.Children.Add(sp);
            row = sp;
            return tb;
        }

        /// <summary>
        /// Must run after Build, because the text boxes are created there. A table number of zero
        /// or less shows as empty so the placeholder appears. Setting `_phone.Text` raises
        /// TextChanged, which may start the lookup timer.
        /// </summary>
        private void FillFromResult()
        {
            var tableNo = _result.Context?.TableNo ?? 0;
            _table.Text = tableNo > 0 ? tableNo.ToString() : string.Empty;
            _customer.Text = _result.Context?.CustomerName ?? string.Empty;
            _phone.Text = _result.Context?.Phone ?? string.Empty;
            _address.Text = _result.Context?.Address ?? string.Empty;
            _notes.Text = _result.Context?.OrderNotes ?? string.Empty;
        }

        /// <summary>
        /// Autofill runs only when all of these hold: not a service sale, Delivery visible or
        /// already the initial mode, SellDelivery permitted, no call already attached, mode Normal
        /// or Delivery, and no phone in either the context or the text box. Any exception from the
        /// permission check skips autofill.
        /// </summary>
        private void TryTelephonyAutofillForDelivery()
        {
            if (_selectedServiceSale) return;
            if (_result?.Context == null) return;
            if (!AppClasses.SystemTools.MelroliaBusinessTypeService.IsDeliverySaleModeVisible()
                && _initialMode != InvoiceSaleMode.Delivery)
                return;
            try
            {
                if (!PermissionService.Has(_isInvoiceProOwner
                        ? MelroliaNativaStore.CurrentUserIdForAudit()
                        : MelroliaNativaStore.GetCurrentUserRawId(),
                    PermAction.SellDelivery))
                    return;
            }
            catch
            {
                return;
            }

            // A context that already carries a call id keeps it, so a second call is never
            // reserved for the same order.
            if ((_result.Context.TelephonyCallID ?? 0) > 0) return;
            if (_result.Context.SaleMode != InvoiceSaleMode.Normal
                && _result.Context.SaleMode != InvoiceSaleMode.Delivery)
                return;
            if (!string.IsNullOrWhiteSpace(_result.Context.Phone)
                || !string.IsNullOrWhiteSpace(_phone.Text))
                return;

            TelephonyIncomingCallInfo call = null;
            try
            {
                // Asks the telephony service for the latest pending delivery call, passing 120. A
                // false return or an exception leaves the dialog untouched; exceptions are logged
                // as warnings.
                if (!TelephonyIncomingCallService.TryAcquireLatestPendingDeliveryCall(
                    MelroliaNativaStore.CurrentUserIdForAudit(), out call, 120))
                    return;
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex,
                    RalveDor.Models.DaqiqErrorCategory.Business,
                    nameof(InvoiceSaleModeWindow),
                    MelroliaNativaStore.CurrentUserIdForAudit(),
                    null,
                    nameof(TryTelephonyAutofillForDelivery),
                    null,
                    null,
                    null,
                    RalveDor.Models.DaqiqErrorSeverity.Warning);
                return;
            }

            if (call == null) return;
            // After a successful reservation, the call is kept for later consume or release. The
            // selection and context switch to Delivery and the phone is filled. The customer name
            // is filled only if empty, and a note naming the caller number is appended.
            _pendingTelephonyCall = call;
            _selectedMode = InvoiceSaleMode.Delivery;
            _selectedServiceSale = false;
            _result.Context.SaleMode = InvoiceSaleMode.Delivery;
            _result.Context.TelephonyCallID = call.CallID;
            _result.Context.TelephonyCallerNumber = call.CallerNumber ?? string.Empty;
            _result.Context.Phone = call.DisplayPhone;
            _phone.Text = call.DisplayPhone;
            if (string.IsNullOrWhiteSpace(_customer.Text) && !string.IsNullOrWhiteSpace(call.CallerName))
                _customer.Text = call.CallerName.Trim();
            _notes.Text = AppendOrderNote(_notes.Text, "مكالمة واردة من " + call.DisplayPhone);
            _subtitle.Text = "تمت تعبئة بيانات الاتصال الواردة — راجع البيانات ثم اضغط متابعة";
            // Forced so the directory match runs even if this phone was already looked up. The
            // timer tick started by setting `_phone.Text` then finds the same number and returns
            // early.
            ApplyPhoneIdentityMatch(forceAutofill: true);
        }

        /// <summary>
        /// A number under seven normalized characters hides the banner and resets
        /// `_lastLookedUpPhone`, so typing the same number again later triggers a fresh lookup.
        /// With no directory match the banner hides and the fields stay as they are.
        /// </summary>
        private void ApplyPhoneIdentityMatch(bool forceAutofill = false)
        {
            if (_phone == null) return;
            var phone = CustomerPhoneDirectoryService.NormalizePhone(_phone.Text);
            if (phone.Length < 7)
            {
                if (_phoneMatchBanner != null) _phoneMatchBanner.Visibility = Visibility.Collapsed;
                _lastLookedUpPhone = string.Empty;
                return;
            }
            if (!forceAutofill && string.Equals(phone, _lastLookedUpPhone, StringComparison.Ordinal))
                return;
            _lastLookedUpPhone = phone;

            var info = CustomerPhoneDirectoryService.LookupByPhone(_phone.Text);
            if (info == null)
            {
                if (_phoneMatchBanner != null) _phoneMatchBanner.Visibility = Visibility.Collapsed;
                return;
            }

            // The name may be replaced only when it is blank or still equals the last autofilled
            // name (trimmed, case-insensitive). Example: after autofilling "Sam", a new match for
            // "Lee" replaces it. If the user changed it to "Sami", it is kept.
            bool nameCanFill = string.IsNullOrWhiteSpace(_customer.Text)
                || string.Equals(_customer.Text.Trim(), _lastAutoFilledName, StringComparison.OrdinalIgnoreCase);
            bool addressCanFill = string.IsNullOrWhiteSpace(_address.Text)
                || string.Equals(_address.Text.Trim(), _lastAutoFilledAddress, StringComparison.OrdinalIgnoreCase);

            if (nameCanFill && !string.IsNullOrWhiteSpace(info.CustomerName))
            {
                _customer.Text = info.CustomerName;
                _lastAutoFilledName = info.CustomerName;
            }

            if (addressCanFill && !string.IsNullOrWhiteSpace(info.LastAddress))
            {
                _address.Text = info.LastAddress;
                _lastAutoFilledAddress = info.LastAddress;
            }
            // Notes are filled only when empty and are not tracked, so later matches never replace
            // autofilled notes.
            if (string.IsNullOrWhiteSpace(_notes.Text) && !string.IsNullOrWhiteSpace(info.DefaultNotes))
                _notes.Text = info.DefaultNotes;

            // The secondary address is replaced on every match. The swap button appears only when
            // that address is not blank.
            _matchedSecondaryAddress = info.SecondaryAddress ?? string.Empty;
            if (_btnUseAltAddress != null)
                _btnUseAltAddress.Visibility = string.IsNullOrWhiteSpace(_matchedSecondaryAddress)
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            if (_phoneMatchText != null && _phoneMatchBanner != null)
            {
                // Banner text precedence: the telephony/WhatsApp source, then a count of previous
                // orders, then a generic customer-data match. The last order time is appended when
                // known, using the app's date-time format.
                var sourceText = info.Source == CustomerPhoneDirectoryService.SourceTelephonyWhatsApp
                    ? "مطابق من الاتصال/واتساب"
                    : info.OrdersCount > 0 ? $"مطابق من {info.OrdersCount} طلب سابق" : "مطابق من بيانات العميل";
                var last = info.LastOrderAt.HasValue ? " • آخر طلب " + info.LastOrderAt.Value.ToString(MelroliaNativaStore.DateTimeFormatString) : string.Empty;
                _phoneMatchText.Text = "✓ " + sourceText + last;
                _phoneMatchBanner.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Trims the note. A blank note returns the existing text trimmed. A note already contained
        /// in the text (case-insensitive) is not added again. Otherwise it goes on a new line.
        /// Example: existing "no onions" plus note "call" gives "no onions", newline, "call".
        /// </summary>
        private static string AppendOrderNote(string existing, string note)
        {
            existing = existing ?? string.Empty;
            note = (note ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(note)) return existing.Trim();
            if (existing.IndexOf(note, StringComparison.OrdinalIgnoreCase) >= 0)
                return existing.Trim();
            return string.IsNullOrWhiteSpace(existing) ? note : existing.Trim() + Environment.NewLine + note;
        }

        /// <summary>
        /// Builds a tile with an icon glyph above a title. The glyph is forced left-to-right, so it
        /// keeps that layout whatever the window's flow direction. The tile's tag is registered in
        /// `_modeButtons`.
        /// </summary>
        private void AddOptionVisual(UniformGrid grid, string title, string icon, InvoiceSaleMode mode, bool serviceSale)
        {
            var body = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            body.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = ItemEditor.UiFactory.IconFont,
                FontSize = 22,
                HorizontalAlignment = HorizontalAlignment.Center,
                FlowDirection = System.Windows.FlowDirection.LeftToRight
            });
            body.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14.0,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            });

            var b = FormKit.ActionButton(string.Empty, _p.SecondaryButton, _p.Text, 0);
            b.Content = body;
            b.Height = 76;
            b.Margin = new Thickness(4);
            b.BorderBrush = _p.Line;
            // The click handler captures the tag. A click changes only the live selection and
            // visuals, not `_result`.
            var tag = Tuple.Create(mode, serviceSale);
            b.Click += (_, __) =>
            {
                _selectedMode = tag.Item1;
                _selectedServiceSale = tag.Item2;
                UpdateButtons();
            };
            grid.Children.Add(b);
            // Registration order matches the visual order. Both the column count in Build and the
            // highlighting in UpdateButtons read this list.
            _modeButtons.Add(new KeyValuePair<Button, Tuple<InvoiceSaleMode, bool>>(b, tag));
        }

        /// <summary>
        /// Highlights the button whose full (mode, serviceSale) pair matches the selection. Normal
        /// appears twice, so comparing the mode alone would light both. The cast to StackPanel
        /// relies on AddOptionVisual setting each tile's Content.
        /// </summary>
        private void UpdateButtons()
        {
            foreach (var kv in _modeButtons)
            {
                var selected = kv.Value.Item1 == _selectedMode && kv.Value.Item2 == _selectedServiceSale;
                kv.Key.Background = selected ? _p.Primary : _p.SecondaryButton;
                kv.Key.Foreground = selected ? Brushes.White : _p.Text;
                kv.Key.BorderBrush = selected ? _p.Primary : _p.Line;
                foreach (var tb in ((StackPanel)kv.Key.Content).Children.OfType<TextBlock>())
                    tb.Foreground = selected ? Brushes.White : _p.Text;
            }

            var showRestaurant = AppClasses.SystemTools.MelroliaBusinessTypeService.IsRestaurantSaleModesVisible();
            bool tableMode = _selectedMode == InvoiceSaleMode.Hall && !_selectedServiceSale;
            bool deliveryMode = _selectedMode == InvoiceSaleMode.Delivery && !_selectedServiceSale;
            bool takeAwayMode = _selectedMode == InvoiceSaleMode.TakeAway && !_selectedServiceSale;
            bool quotationMode = _selectedMode == InvoiceSaleMode.Quotation && !_selectedServiceSale;
            // The daily order number applies only in restaurant configuration and only to hall,
            // take-away or delivery. Example: delivery outside restaurant configuration shows the
            // contact fields and notes but no number card.
            bool melroliaNoMode = showRestaurant && (tableMode || deliveryMode || takeAwayMode);
            bool showContactFields = deliveryMode || takeAwayMode;

            // Refreshed before the card is made visible, so it never shows a stale number.
            if (melroliaNoMode)
                RefreshAutoNoPreview();

            if (_noCard != null)
                _noCard.Visibility = melroliaNoMode ? Visibility.Visible : Visibility.Collapsed;

            _rowTable.Visibility = tableMode ? Visibility.Visible : Visibility.Collapsed;
            if (!tableMode) _tableError.Visibility = Visibility.Collapsed;

            _rowCustomer.Visibility = showContactFields ? Visibility.Visible : Visibility.Collapsed;
            _rowPhone.Visibility = showContactFields ? Visibility.Visible : Visibility.Collapsed;
            _rowAddress.Visibility = showContactFields ? Visibility.Visible : Visibility.Collapsed;
            if (!showContactFields && _phoneMatchBanner != null)
                _phoneMatchBanner.Visibility = Visibility.Collapsed;
            _rowNotes.Visibility = melroliaNoMode || deliveryMode || _selectedServiceSale
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Hint precedence: service sale first, because it overrides whatever mode tag is
            // selected, then quotation, table, delivery and take-away.
            if (_selectedServiceSale)
                _hint.Text = "خدمة مسبقة الدفع — من شاشة الفاتورة أكمل العداد أو أدخل الكود بعد إنشاء الفاتورة";
            else if (quotationMode)
                _hint.Text = "العرض المؤقت لا ينفذ المخزون ولا الصندوق — تُنشأ فاتورة فعلية عند التحويل";
            else if (tableMode)
                _hint.Text = "أدخل رقم الطاولة للمتابعة إلى الفاتورة";
            else if (deliveryMode)
                _hint.Text = showRestaurant
                    ? "رقم الطلب اليومي من إعداد المطعم • رقم الطاولة يُترك فارغاً"
                    : "أدخل بيانات العميل والعنوان ثم اضغط متابعة";
            else if (takeAwayMode)
                _hint.Text = "الاسم ورقم الهاتف والملاحظات اختيارية • العنوان ليس إلزامياً في السفري";
            else
                _hint.Text = "اختر نوع البيع ثم عدّل البيانات عند الحاجة";
        }

        /// <summary>
        /// Builds a draft from the selected mode plus any numbering already in the context. A
        /// service sale, or a mode without a daily number, shows a dash. Otherwise the resolved
        /// number is shown, or a "created on continue" text when none is positive. On an exception
        /// it logs once and falls back to the stored number.
        /// </summary>
        private void RefreshAutoNoPreview()
        {
            try
            {
                var ctx = _result?.Context;
                var draft = new InvoiceOrderContextData
                {
                    SaleMode = _selectedMode,
                    DailyOrderNo = ctx?.DailyOrderNo,
                    BusinessDay = ctx?.BusinessDay,
                    TableNo = ctx?.TableNo ?? 0
                };
                if (_selectedServiceSale
                    || (_selectedMode != InvoiceSaleMode.Hall
                        && _selectedMode != InvoiceSaleMode.TakeAway
                        && _selectedMode != InvoiceSaleMode.Delivery))
                {
                    _autoNo.Text = "طلب يومي: —";
                    return;
                }

                // The business day defaults to today, with the time removed before it is used as
                // the query parameter.
                var day = (draft.BusinessDay ?? DateTime.Today).Date;
                var no = ResolveDailyOrderNoForPreview(draft, day);
                _autoNo.Text = no.HasValue && no.Value > 0 ? "رقم الطلب: " + no.Value : "رقم الطلب: سيُنشأ عند المتابعة";
            }
            catch (Exception ex)
            {
                if (!_autoNoPreviewFailed)
                {
                    _autoNoPreviewFailed = true;
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(ex,
                        RalveDor.Models.DaqiqErrorCategory.Business,
                        nameof(InvoiceSaleModeWindow),
                        MelroliaNativaStore.CurrentUserIdForAudit(),
                        null,
                        nameof(RefreshAutoNoPreview),
                        null,
                        null,
                        null,
                        RalveDor.Models.DaqiqErrorSeverity.Error);
                }
                _autoNo.Text = _result != null && _result.Context != null && _result.Context.DailyOrderNo.HasValue && _result.Context.DailyOrderNo.Value > 0
                    ? "رقم الطلب: " + _result.Context.DailyOrderNo.Value
                    : "رقم الطلب: سيُنشأ عند المتابعة";
            }
        }

        /// <summary>
        /// Returns null when the context does not need a daily number, and reuses an existing
        /// positive number. Otherwise it reads the day's highest number plus one: a maximum of 41
        /// gives 42, and no rows gives 0 + 1 = 1. Null, DBNull or a non-positive value also gives
        /// 1. Nothing is stored, and Ok_Click carries over only the number already in the context.
        /// </summary>
        private static int? ResolveDailyOrderNoForPreview(InvoiceOrderContextData context, DateTime day)
        {
            if (context == null || !context.NeedsDailyOrderNo) return null;
            if (context.DailyOrderNo.HasValue && context.DailyOrderNo.Value > 0) return context.DailyOrderNo.Value;
            using (var db = new RalveDor.Classes.DatabaseAccess())
            {
                var value = db.ExecuteScalar(
                    "SELECT COALESCE(MAX(DailyOrderNo),0) + 1 FROM InvoicePro WHERE BusinessDay=@d",
                    new[] { new MySql.Data.MySqlClient.MySqlParameter("@d", day) });
                var no = value == null || value == DBNull.Value ? 1 : Convert.ToInt32(value);
                return no <= 0 ? 1 : no;
            }
        }

        /// <summary>
        /// An unparsable table number becomes 0. Hall without service sale needs a positive table
        /// number; otherwise the error shows, the table box takes focus, and the dialog stays open.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var tableNo = 0;
            int.TryParse((_table.Text ?? string.Empty).Trim(), out tableNo);

            if (_selectedMode == InvoiceSaleMode.Hall && !_selectedServiceSale && tableNo <= 0)
            {
                _tableError.Text = "أدخل رقم الطاولة للمتابعة (رقم موجب)";
                _tableError.Visibility = Visibility.Visible;
                _table.Focus();
                return;
            }

            var showRestaurant = AppClasses.SystemTools.MelroliaBusinessTypeService.IsRestaurantSaleModesVisible();
            // The initializer reads the previous `_result` for the carried-over daily number,
            // business day and call fields. This works because the new object is assigned only
            // after the whole initializer has been evaluated.
            _result = new InvoiceSaleModeDialogResult
            {
                SaleMode = _selectedMode,
                IsServiceSale = _selectedServiceSale,
                Context = new InvoiceOrderContextData
                {
                    SaleMode = _selectedMode,
                    DailyOrderNo = showRestaurant ? _result?.Context?.DailyOrderNo : (int?)null,
                    BusinessDay = showRestaurant && (_selectedMode == InvoiceSaleMode.Hall
                        || _selectedMode == InvoiceSaleMode.TakeAway
                        || _selectedMode == InvoiceSaleMode.Delivery)
                        ? (_result?.Context?.BusinessDay ?? DateTime.Today)
                        : (DateTime?)null,
                    TableNo = tableNo,
                    CustomerName = (_customer.Text ?? string.Empty).Trim(),
                    Phone = (_phone.Text ?? string.Empty).Trim(),
                    Address = (_address.Text ?? string.Empty).Trim(),
                    OrderNotes = (_notes.Text ?? string.Empty).Trim(),
                    TelephonyCallID = _result?.Context?.TelephonyCallID,
                    TelephonyCallerNumber = _result?.Context?.TelephonyCallerNumber ?? string.Empty
                }
            };
            // Outside Hall, any leftover table text is discarded so no table number reaches the
            // result.
            if (_selectedMode != InvoiceSaleMode.Hall) _result.Context.TableNo = 0;
            // Numbering is cleared when restaurant modes are off or when the context reports it
            // needs no daily number.
            if (!showRestaurant || !_result.Context.NeedsDailyOrderNo)
            {
                _result.Context.DailyOrderNo = null;
                _result.Context.BusinessDay = null;
            }
            // A reserved call is marked consumed only when the final mode is Delivery. For any
            // other mode the reservation is released and the call fields are cleared from the result.
            if (_selectedMode != InvoiceSaleMode.Delivery)
            {
                if (_pendingTelephonyCall != null && _pendingTelephonyCall.CallID > 0)
                {
                    TelephonyIncomingCallService.ReleaseReservation(_pendingTelephonyCall.CallID, MelroliaNativaStore.CurrentUserIdForAudit());
                    _pendingTelephonyCall = null;
                }
                _result.Context.TelephonyCallID = null;
                _result.Context.TelephonyCallerNumber = string.Empty;
            }
            else if (_pendingTelephonyCall != null && _pendingTelephonyCall.CallID > 0)
            {
                // The reserved call's id overrides any carried-over value and is marked consumed
                // with the final mode. Without a reservation this branch is skipped, so a call id
                // carried in from the incoming context stays.
                _result.Context.TelephonyCallID = _pendingTelephonyCall.CallID;
                _result.Context.TelephonyCallerNumber = _pendingTelephonyCall.CallerNumber ?? string.Empty;
                TelephonyIncomingCallService.MarkConsumed(_pendingTelephonyCall.CallID, null, _selectedMode, "استخدمت المكالمة لتعبئة فاتورة توصيل");
                _pendingTelephonyCall = null;
            }
            // Set before DialogResult, because setting DialogResult closes the window and Ask then
            // checks `_approved`.
            _approved = true;
            _w.DialogResult = true;
        }
    }
}
