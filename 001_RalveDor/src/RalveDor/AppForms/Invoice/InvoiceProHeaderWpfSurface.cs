/*
 * Builds the right-to-left WPF header of a sales invoice in code. It has a top bar of status cards
 * and action buttons, a form row for account, payment type, store, invoice number and date, and an
 * item-entry row with a notes box. The controls are exposed as properties, and button, key and
 * selection interactions are relayed as events, so the hosting form does the business work while
 * this class lays out and forwards. The constructor builds the tree, applies visibility from the
 * business-type and shift-policy services, and starts a one-second clock. SizeChanged then drives
 * AdaptHeaderForWidth, which caches a layout bitmask so restyling runs only when the width band or
 * visibility changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppClasses.Invoice;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>نطاق WPF لشريط أعلى فاتورة المبيعات (بطاقات + أزرار + نموذج + <see cref="InvoiceProMoreFlyoutWpfSurface"/> في الامتداد).</summary>
    public class InvoiceProHeaderWpfSurface : UserControl
    {
        /// <summary>
        /// Cached result of ComputeShiftUiVisible. It is read by AdaptHeaderForWidth, both for card
        /// visibility and for bit 16 of the layout mode, and by the F10 shortcut. It starts true,
        /// but the constructor overwrites it through RefreshSectorVisibility right after the
        /// controls exist.
        /// </summary>
        private bool _shiftUiVisible = true;
        /// <summary>
        /// Cached inventory-and-warehouses flag. It decides whether the store cell, its spacer
        /// column and the price tier button take space in the header.
        /// </summary>
        private bool _inventoryUiVisible = true;
        /// <summary>
        /// Bitmask of the last layout that AdaptHeaderForWidth applied. Computed modes are built
        /// only from non-negative bit flags, so -1 never equals one, and storing -1 forces the next
        /// call to restyle everything.
        /// </summary>
        private int _lastHeaderLayoutMode = -1;
        /// <summary>
        /// Holds the unshortened cash text so that compact mode can abbreviate a copy of it. When
        /// the header widens again, the full currency wording comes back from this field rather
        /// than from the already shortened label.
        /// </summary>
        private string _lastFullShiftCashText = "0";
        /// <summary>
        /// These caption blocks come back through the out parameter of BuildHeaderDetailCard, so
        /// width adaptation can hide them or change their text without searching the visual tree.
        /// </summary>
        private TextBlock _lblShiftCaption;
        private TextBlock _lblShiftCashCaption;
        private TextBlock _lblUserCaption;
        private TextBlock _lblTimeCaption;
        /// <summary>
        /// The top grid and its two wrap panels are kept so that AdaptHeaderForWidth can move the
        /// action panel between column 2 of row 0 and its own row 1.
        /// </summary>
        private Grid _headerTopGrid;
        private WrapPanel _rightStatusWrap;
        private WrapPanel _leftActionsWrap;
        /// <summary>
        /// Column definitions in the first form row that are shrunk to zero width when inventory is
        /// hidden. The remaining star columns then share the freed space, and the store cell does
        /// not leave a gap.
        /// </summary>
        private ColumnDefinition _colStoreSpacer;
        private ColumnDefinition _colStore;
        private StackPanel _stackStore;
        /// <summary>
        /// Compactness flags from the most recent width. They are written on every
        /// AdaptHeaderForWidth call, before its early return, and they are read by the cash text
        /// shortening and by the clock formatting.
        /// </summary>
        private bool _isCompactHeader;
        private bool _isUltraCompactHeader;
        /// <summary>
        /// Popup that hosts MoreFlyout and is anchored under BtnMore. It is created at the end of
        /// BuildSurface, so TogglePopup, CloseMorePopup and the Escape handling all check it for
        /// null first.
        /// </summary>
        private Popup _popupMore;
        /// <summary>
        /// Timer that refreshes the clock card every second. It is started in InitializeClockTimer
        /// and stopped and restarted through Unloaded and Loaded.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _clockTimer;

        /// <summary>
        /// The setters are private and are assigned only inside BuildSurface, which the constructor
        /// calls. Every property therefore holds its control once construction has finished.
        /// </summary>
        public TextBlock LblTitle { get; private set; }
        public Border CardShift { get; private set; }
        public TextBlock TxtShiftNumber { get; private set; }
        public Border CardShiftCash { get; private set; }
        public TextBlock TxtShiftCashAmount { get; private set; }
        public Border CardUser { get; private set; }
        public TextBlock TxtUserName { get; private set; }
        public Border CardTime { get; private set; }
        public TextBlock TxtLiveTime { get; private set; }
        public StackPanel RootStack { get; private set; }
        public Button BtnPrintInvoice { get; private set; }
        public Button BtnType { get; private set; }
        public Button BtnPriceTier { get; private set; }
        public Button BtnMore { get; private set; }
        public InvoiceProMoreFlyoutWpfSurface MoreFlyout { get; private set; }
        public DaqiqAccountLookup AccountLookup { get; private set; }
        public Button BtnAddAccount { get; private set; }
        public Button BtnPickAccount { get; private set; }
        public ComboBox CboAccount { get; private set; }
        public TextBox TxtAccountName { get; private set; }
        public ComboBox CboPaymentType { get; private set; }
        public ComboBox CboStore { get; private set; }
        public TextBox TxtInvoiceNo { get; private set; }
        public DatePicker DpDate { get; private set; }
        public TextBox TxtItemBarcode { get; private set; }
        public TextBlock WatermarkItemBarcode { get; private set; }
        public Button BtnPickItem { get; private set; }
        public Button BtnQuickAddItem { get; private set; }
        public Button BtnAddInlineRow { get; private set; }
        public Button BtnMeasureCalculator { get; private set; }
        public TextBox TxtNotes { get; private set; }
        public Button BtnScreenGuide { get; private set; }
        public Button BtnCalculator { get; private set; }
        public Button BtnVirtualKeyboard { get; private set; }
        public Button BtnAccountDetails { get; private set; }

        /// <summary>
        /// Each event is raised through a null-conditional invoke, so an interaction that has no
        /// subscriber simply does nothing.
        /// </summary>
        public event Action ShiftClicked;
        public event Action ShiftCashClicked;
        public event Action PrintInvoiceClicked;
        public event Action TypeClicked;
        public event Action PriceTierClicked;
        public event Action MeasureCalculatorClicked;
        /// <summary>
        /// These two pass the original sender and arguments straight through from TxtItemBarcode. A
        /// subscriber can therefore inspect or handle the key or text change itself.
        /// </summary>
        public event KeyEventHandler ItemBarcodeKeyDown;
        public event TextChangedEventHandler ItemBarcodeTextChanged;
        public event EventHandler AccountSelectionChanged;
        public event Action<string> AccountQuickAddRequested;
        public event Action AddAccountClicked;
        public event Action PickAccountClicked;
        public event Action ItemPickerRequested;
        public event Action QuickAddItemClicked;
        public event Action AddInlineRowClicked;
        /// <summary>
        /// No control in this class raises this event. It is raised only through
        /// RequestItemLiveSearch.
        /// </summary>
        public event Action<string> ItemLiveSearchRequested;

        /// <summary>
        /// A C# event can be invoked only inside its declaring class, so this method lets outside
        /// code ask for a live item search by raising ItemLiveSearchRequested with the query
        /// unchanged.
        /// </summary>
        public void RequestItemLiveSearch(string query)
        {
            ItemLiveSearchRequested?.Invoke(query);
        }
        public event EventHandler PaymentTypeSelectionChanged;
        public event EventHandler StoreSelectionChanged;
        public event EventHandler DateChanged;
        public event Action CalculatorRequested;
        public event Action VirtualKeyboardRequested;
        /// <summary>
        /// Raised by Escape only when the more popup is not open. That lets the host close its own
        /// popups after this control has finished with its own.
        /// </summary>
        public event Action DismissPopupsRequested;
        public event Action AccountDetailsRequested;
        /// <summary>
        /// Carries +1 or -1, from the plus and minus keys pressed while the barcode box is empty.
        /// </summary>
        public event Action<int> QuantityShortcutRequested;
        public event Action MorePopupOpening;
        public event Action MorePopupClosed;

        /// <summary>
        /// The order here matters. BuildSurface creates every control before
        /// RefreshSectorVisibility touches them, and the refresh skips width adaptation while
        /// ActualWidth is still 0. The first real layout therefore arrives through the SizeChanged
        /// handler that is attached below.
        /// </summary>
        public InvoiceProHeaderWpfSurface()
        {
            // Sets right-to-left for the whole control tree, which is why the status panel in
            // column 0 renders on the right and the action panel in column 2 on the left.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));
            // Attached at the UserControl level so the tunnelling PreviewKeyDown sees shortcuts
            // such as Ctrl+K, F9, F10 and Escape before the focused child control does.
            this.PreviewKeyDown += OnControlPreviewKeyDown;
            BuildSurface();
            RefreshSectorVisibility();
            InitializeClockTimer();

            // التكييف التلقائي استجابةً لأي تغيير في عرض الحاوية
            this.SizeChanged += (s, e) =>
                AdaptHeaderForWidth(this.ActualWidth);
        }

        /// <summary>يعرض رصيد الصندوق نصاً كاملاً ثم يقصره في الوضع المدمج.</summary>
        public void SetShiftCashDisplay(string fullCashText)
        {
            // A null or blank argument is stored as "0" with no currency symbol. This differs from
            // the "0 " plus currency text that BuildSurface sets at start-up.
            _lastFullShiftCashText = string.IsNullOrWhiteSpace(fullCashText) ? "0" : fullCashText;
            // The cash text is shortened immediately so the new value follows the current
            // compactness without waiting for a resize.
            ApplyCompactShiftCashText();
        }

        /// <summary>
        /// Derives the displayed cash text from the stored full text on every call, so moving
        /// between compact and wide modes never loses the original wording.
        /// </summary>
        private void ApplyCompactShiftCashText()
        {
            // Returns early if the cash label has not been created yet, so the method is harmless
            // if it runs before BuildSurface.
            if (TxtShiftCashAmount == null) return;
            var t = _lastFullShiftCashText ?? "0";
            // في الوضع المدمج لا نعرض رمز العملة كاملاً؛ نكتفي باختصاره
            if (_isCompactHeader)
                t = t.Replace("د.ع", "د").Replace("IQD", "ع").Trim();
            // For example, a full text of "1,500 د.ع" becomes "1,500 د" in compact mode and is
            // shown unchanged otherwise. The "IQD" replacement works the same way.
            TxtShiftCashAmount.Text = t;
        }

        /// <summary>يعيد true عند توفر نوبات المحل (محل + نوبة + صندوق) في هذا البرنامج.</summary>
        public static bool ComputeShiftUiVisible()
        {
            // Shift cards are never shown when the point-of-sale check is false, whatever the
            // shift policy says.
            if (!DaqiqBusinessTypeService.IsPosVisible())
                return false;
            // Any exception thrown by the policy service or the settings lookup falls through to
            // the final return, so a failure hides the shift UI instead of propagating.
            try
            {
                // For example, any global mode other than "Restricted_Mode", compared without
                // regard to case, returns true. Under "Restricted_Mode" the method returns true
                // only when the current user has an "Unrestricted" override.
                var g = InvoiceProShiftPolicyService.GetGlobalShiftMode();
                if (!string.Equals(g, "Restricted_Mode", StringComparison.OrdinalIgnoreCase))
                    return true;
                // A missing settings object yields 0, and a user id of 0 or less skips the
                // override lookup entirely.
                var uid = global::App.AppSettings2.Default?.CurrentUserID ?? 0;
                if (uid > 0 &&
                    string.Equals(
                        InvoiceProShiftPolicyService.GetUserOverride(uid),
                        "Unrestricted",
                        StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>وصف زر النوع: يعرض الوضع الافتراضي ثم الأوضاع المتاحة حالياً.</summary>
        public static string BuildTypeButtonTooltip()
        {
            // Starts with the default mode and adds optional modes in a fixed order. With both
            // restaurant and delivery modes available the list has seven entries; with neither it
            // has four, namely the default and the three modes that are always available.
            var modes = new List<string> { "آجل" };
            if (DaqiqBusinessTypeService.IsRestaurantSaleModesVisible())
            {
                modes.Add("صالة");
                modes.Add("سفري");
            }

            if (DaqiqBusinessTypeService.IsDeliverySaleModeVisible())
                modes.Add("توصيل");

            modes.Add("عادي");
            modes.Add("جملة");
            modes.Add("سالب");

            // The modes are joined with the Arabic comma. The result is used as the tooltip of
            // BtnType both at build time and on each visibility refresh.
            return "الوضع الافتراضي: آجل.\nالأوضاع المتاحة الآن: " + string.Join("، ", modes) + ".";
        }

        /// <summary>
        /// Public, so it can be called again after business-type or shift settings change. It
        /// re-reads both flags, re-applies visibility to the affected controls and then forces a
        /// fresh width adaptation.
        /// </summary>
        public void RefreshSectorVisibility()
        {
            _shiftUiVisible = ComputeShiftUiVisible();
            _inventoryUiVisible = DaqiqBusinessTypeService.IsInventoryAndWarehousesVisible();
            if (CardShift != null)
                CardShift.Visibility = _shiftUiVisible ? Visibility.Visible : Visibility.Collapsed;
            if (CardShiftCash != null)
                CardShiftCash.Visibility = _shiftUiVisible ? Visibility.Visible : Visibility.Collapsed;
            if (_stackStore != null)
                _stackStore.Visibility = _inventoryUiVisible ? Visibility.Visible : Visibility.Collapsed;
            // The 1.3 star width restores the value that BuildSurface gave the store column,
            // keeping the proportions of the first form row the same after it is shown again.
            if (_colStore != null)
                _colStore.Width = _inventoryUiVisible ? new GridLength(1.3, GridUnitType.Star) : new GridLength(0);
            if (_colStoreSpacer != null)
                _colStoreSpacer.Width = _inventoryUiVisible ? new GridLength(8) : new GridLength(0);
            if (BtnPriceTier != null)
                BtnPriceTier.Visibility = _inventoryUiVisible ? Visibility.Visible : Visibility.Collapsed;
            // The tooltip is rebuilt because the available sale modes come from the same
            // business-type service that may have changed.
            if (BtnType != null)
                BtnType.ToolTip = BuildTypeButtonTooltip();
            // Resetting the cached mode makes the next AdaptHeaderForWidth restyle everything,
            // even when the width band is unchanged.
            _lastHeaderLayoutMode = -1;
            // Skipped while the control has no measured width, as in the constructor. SizeChanged
            // covers that case later.
            if (ActualWidth > 0)
                AdaptHeaderForWidth(ActualWidth);
        }

        /// <summary>
        /// يضغط أو يوسّع محتوى الهيدر (أيقونات، نصوص، مسافات، عمود مستودع) حسب العرض المتاح.
        /// </summary>
        public void AdaptHeaderForWidth(double w)
        {
            // A zero or negative width can occur before layout. Returning keeps the last applied
            // layout and compactness flags as they were.
            if (w <= 0) return;

            // A visible measure button widens the header's content, so all three width thresholds
            // move up by 145.
            bool showMeasure = BtnMeasureCalculator != null &&
                               BtnMeasureCalculator.Visibility == Visibility.Visible;
            double cf = showMeasure ? 145 : 0;
            // Worked example with the measure button hidden and shift cards shown: w = 1300 gives
            // veryNarrow true (1300 < 1340), ultraNarrow false and extreme false, so mode = 16 | 1
            // = 17. With the measure button shown the thresholds become 1485, 1265 and 1045, so w
            // = 1200 gives mode 16 | 8 | 2 = 26.
            bool veryNarrow = w < 1340 + cf;
            bool ultraNarrow = w < 1120 + cf;
            bool extreme = w < 900 + cf;
            // The low two bits form three levels: 0 for wide, 1 for veryNarrow and 2 for
            // ultraNarrow. ultraNarrow suppresses bit 1, because any width below 1120 + cf is also
            // below 1340 + cf.
            int mode = (_shiftUiVisible ? 16 : 0) | (showMeasure ? 8 : 0) | (extreme ? 4 : 0) | (ultraNarrow ? 2 : (veryNarrow ? 1 : 0));

            // The flags are written before the early return so that the clock tick and cash
            // shortening always read the current width band.
            _isCompactHeader = veryNarrow;
            _isUltraCompactHeader = ultraNarrow;
            // SizeChanged fires repeatedly while a window is resized. This check makes those calls
            // cheap unless the width band, shift visibility or measure visibility actually
            // changed.
            if (_lastHeaderLayoutMode == mode) return;
            _lastHeaderLayoutMode = mode;

            // تبسيط بصري دون حذف البيانات التشغيلية
            if (CardTime != null) CardTime.Visibility = Visibility.Visible;
            if (CardUser != null) CardUser.Visibility = Visibility.Visible;
            // Re-syncs the shift cards with the cached visibility flag, so the layout pass never
            // shows a card that RefreshSectorVisibility hid.
            if (CardShiftCash != null) CardShiftCash.Visibility = _shiftUiVisible ? Visibility.Visible : Visibility.Collapsed;
            if (CardShift != null) CardShift.Visibility = _shiftUiVisible ? Visibility.Visible : Visibility.Collapsed;
            if (BtnVirtualKeyboard != null) BtnVirtualKeyboard.Visibility = Visibility.Visible;

            if (BtnScreenGuide != null)
            {
                BtnScreenGuide.Content = ultraNarrow ? "❔" : "شرح";
                BtnScreenGuide.Padding = ultraNarrow ? new Thickness(8, 0, 8, 0) : new Thickness(11, 0, 11, 0);
                BtnScreenGuide.Margin = new Thickness(0, 2, veryNarrow ? 4 : 6, 2);
            }
            if (BtnCalculator != null)
            {
                BtnCalculator.Visibility = Visibility.Visible;
            }

            // إخفاء العناوين النصية في أضيق الشاشات (المؤشر يكفي)
            if (_lblShiftCaption != null)
                _lblShiftCaption.Visibility = veryNarrow
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            // The cash caption has three stages instead of collapsing: full wording, a shorter
            // word below 1340 + cf, and an icon below 1120 + cf.
            if (_lblShiftCashCaption != null)
                _lblShiftCashCaption.Text = ultraNarrow
                    ? "💵"
                    : (veryNarrow ? "صندوق" : "رصيد الصندوق");
            if (_lblUserCaption != null)
                _lblUserCaption.Visibility = veryNarrow
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            if (_lblTimeCaption != null)
                _lblTimeCaption.Visibility = veryNarrow
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            // Card padding and margin shrink in the same three steps as the captions. For example,
            // the right margin goes 8, then 5, then 4.
            Thickness stackPad = ultraNarrow
                ? new Thickness(6, 2, 6, 2)
                : (veryNarrow
                    ? new Thickness(7, 3, 7, 3)
                    : new Thickness(10, 4, 10, 4));
            Thickness stackMar = ultraNarrow
                ? new Thickness(0, 2, 4, 2)
                : (veryNarrow
                    ? new Thickness(0, 2, 5, 2)
                    : new Thickness(0, 2, 8, 2));
            // The same padding and margin go to all four status cards so that they stay visually
            // even. A card that has not been created is skipped.
            foreach (var card in new[] { CardShift, CardShiftCash, CardUser, CardTime })
            {
                if (card != null)
                {
                    card.Padding = stackPad;
                    card.Margin = stackMar;
                }
            }

            // Both texts depend on the compactness flags just set, so they are regenerated here
            // rather than waiting for the next clock tick or cash update.
            ApplyCompactShiftCashText();
            UpdateLiveTime();

            if (BtnScreenGuide != null)
            {
                BtnScreenGuide.Content = ultraNarrow ? "❔" : "شرح";
                BtnScreenGuide.Padding = ultraNarrow ? new Thickness(8, 0, 8, 0) : new Thickness(11, 0, 11, 0);
                BtnScreenGuide.Margin = new Thickness(0, 2, veryNarrow ? 4 : 6, 2);
            }
            if (BtnCalculator != null)
            {
                // In ultra-narrow mode each toolbar button swaps its text for an icon and tightens
                // its padding. The right margin tightens to 4 once the header is merely
                // veryNarrow.
                BtnCalculator.Content = ultraNarrow ? "🧮" : "حاسبة";
                BtnCalculator.Padding = ultraNarrow ? new Thickness(8, 0, 8, 0) : new Thickness(11, 0, 11, 0);
                BtnCalculator.Margin = new Thickness(0, 2, veryNarrow ? 4 : 6, 2);
            }
            if (BtnVirtualKeyboard != null)
            {
                // The keyboard button has three labels, so it still shows a short text in the
                // middle band before falling back to an icon.
                BtnVirtualKeyboard.Content = ultraNarrow ? "⌨" : (veryNarrow ? "عربي/EN" : "كيبورد عربي/EN");
                BtnVirtualKeyboard.Padding = ultraNarrow ? new Thickness(8, 0, 8, 0) : new Thickness(10, 0, 10, 0);
                BtnVirtualKeyboard.Margin = new Thickness(0, 2, veryNarrow ? 4 : 6, 2);
            }
            if (BtnPrintInvoice != null)
            {
                BtnPrintInvoice.Content = ultraNarrow ? "🖨️" : "طباعة";
                BtnPrintInvoice.Padding = veryNarrow ? new Thickness(10, 0, 10, 0) : new Thickness(14, 0, 14, 0);
                BtnPrintInvoice.Margin = new Thickness(0, 2, veryNarrow ? 4 : 6, 2);
            }
            if (BtnMeasureCalculator != null)
            {
                BtnMeasureCalculator.Content = ultraNarrow ? "📏" : "حاسبة القياس";
                BtnMeasureCalculator.Padding = veryNarrow ? new Thickness(9, 0, 9, 0) : new Thickness(12, 0, 12, 0);
                BtnMeasureCalculator.Margin = new Thickness(0, 2, veryNarrow ? 4 : 6, 2);
            }
            // Only the padding, margin and minimum width change here. The button's content keeps
            // whatever text the host last set.
            if (BtnType != null)
            {
                BtnType.MinWidth = veryNarrow ? 82 : 90;
                BtnType.Padding = veryNarrow ? new Thickness(10, 0, 10, 0) : new Thickness(14, 0, 14, 0);
                BtnType.Margin = new Thickness(0, 2, veryNarrow ? 4 : 6, 2);
                // الارتفاع ثابت عبر Button.Height — لا حاجة لـ MaxHeight؛
                // بدل ذلك نجبر إعادة قياس الزر ليستجيب فوراً لتغيّر الـ Padding.
                BtnType.InvalidateMeasure();
            }
            // Only the spacing of the price tier button changes. Its visibility stays under
            // RefreshSectorVisibility.
            if (BtnPriceTier != null)
            {
                BtnPriceTier.Padding = veryNarrow ? new Thickness(9, 0, 9, 0) : new Thickness(12, 0, 12, 0);
                BtnPriceTier.Margin = new Thickness(0, 2, veryNarrow ? 4 : 6, 2);
            }
            if (BtnMore != null)
            {
                BtnMore.Padding = veryNarrow ? new Thickness(10, 0, 10, 0) : new Thickness(13, 0, 13, 0);
                BtnMore.Margin = new Thickness(0, 2, 4, 2);
            }

            // In extreme mode both wrap panels span all three columns, with the status panel in
            // row 0 and the actions in row 1, so the header becomes two rows. Otherwise they sit
            // side by side in row 0, columns 0 and 2, with the star column between them as
            // flexible space.
            if (_headerTopGrid != null && _rightStatusWrap != null && _leftActionsWrap != null)
            {
                if (extreme)
                {
                    Grid.SetRow(_rightStatusWrap, 0);
                    Grid.SetColumn(_rightStatusWrap, 0);
                    Grid.SetColumnSpan(_rightStatusWrap, 3);
                    Grid.SetRow(_leftActionsWrap, 1);
                    Grid.SetColumn(_leftActionsWrap, 0);
                    Grid.SetColumnSpan(_leftActionsWrap, 3);
                }
                else
                {
                    Grid.SetRow(_rightStatusWrap, 0);
                    Grid.SetColumn(_rightStatusWrap, 0);
                    Grid.SetColumnSpan(_rightStatusWrap, 1);
                    Grid.SetRow(_leftActionsWrap, 0);
                    Grid.SetColumn(_leftActionsWrap, 2);
                    Grid.SetColumnSpan(_leftActionsWrap, 1);
                }
            }
        }

        /// <summary>
        /// Builds a vertical gradient from colour a at the top edge to colour b at the bottom edge.
        /// It is used for button backgrounds and hover states.
        /// </summary>
        private static LinearGradientBrush Grad(Color a, Color b)
        {
            return new LinearGradientBrush(a, b, new Point(0, 0), new Point(0, 1));
        }

        // ==========================================
        // البناء الحصري WPF
        // ==========================================
        private void BuildSurface()
        {
            // Creates the whole control tree once. The top grid holds the title, status cards and
            // buttons, followed by the account form row and the item entry row, all stacked in
            // root. The popup is created last because its placement target, BtnMore, must already
            // exist.
            var root = new StackPanel { Margin = new Thickness(12, 6, 12, 4), VerticalAlignment = VerticalAlignment.Top };
            RootStack = root;

            // شريط أعلى واحد يدمج العنوان + البطاقات + الأزرار (لتوفير المساحة عمودياً وحذف شريط الأزرار المنفصل).
            var topHost = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            // There are three columns: auto for the status panel, star as flexible space, and auto
            // for the actions. Row 1 stays empty until extreme mode moves the actions into it.
            topHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                 // عنوان
            topHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // البطاقات
            topHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                 // أزرار
            topHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                      // صف الحالة (عنوان + بطاقات + تقليل)
            topHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                      // صف الإجراءات
            _headerTopGrid = topHost;

            var rightStatus = new System.Windows.Controls.WrapPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            _rightStatusWrap = rightStatus;
            var titlePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 10, 2) };
            var iconTitle = new TextBlock { Text = "●", Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94)), FontSize = 14, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            LblTitle = new TextBlock { Text = "فاتورة مبيعات", FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), VerticalAlignment = VerticalAlignment.Center };
            titlePanel.Children.Add(iconTitle);
            titlePanel.Children.Add(LblTitle);
            rightStatus.Children.Add(titlePanel);

            // بطاقات الحالة الموحدة (Flat Status Tabs) مع أيقونات ومظهر نظيف
            TxtShiftNumber = new TextBlock { Text = "—", FontWeight = FontWeights.Bold, FontSize = 12, Foreground = FormKit.MutedBrush() };
            // The caption TextBlock created inside the card is returned through the out parameter
            // and kept in a field, so AdaptHeaderForWidth can later hide it.
            CardShift = BuildHeaderDetailCard("رقم النوبة", TxtShiftNumber, out _lblShiftCaption);
            CardShift.Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));
            CardShift.BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            CardShift.Cursor = Cursors.Hand;
            CardShift.Margin = new Thickness(0, 2, 8, 2);
            CardShift.ToolTip = "عرض تفاصيل النوبة الحالية والمقبوضات بشاشة مركزية";
            CardShift.MouseLeftButtonUp += (s, e) => ShiftClicked?.Invoke();
            rightStatus.Children.Add(CardShift);

            // بطاقة عرض نقدي الصندوق المباشر (رصيد الصندوق اللحظي)
            string cashSym = global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null);
            if (string.IsNullOrWhiteSpace(cashSym) || cashSym == "NONE")
            {
                try
                {
                    cashSym = !string.IsNullOrWhiteSpace(global::App.AppSettings2.Default?.CurrName)
                        ? global::App.AppSettings2.Default.CurrName
                        : "د.ع";
                }
                catch
                {
                    cashSym = "د.ع";
                }
            }

            // The initial text includes the currency symbol. Once compact mode applies,
            // ApplyCompactShiftCashText may shorten it.
            _lastFullShiftCashText = "0 " + cashSym;
            TxtShiftCashAmount = new TextBlock { Text = _lastFullShiftCashText, FontWeight = FontWeights.Bold, FontSize = 12, Foreground = FormKit.TextBrush() };
            CardShiftCash = BuildHeaderDetailCard("رصيد الصندوق", TxtShiftCashAmount, out _lblShiftCashCaption);
            CardShiftCash.Cursor = Cursors.Hand;
            CardShiftCash.Margin = new Thickness(0, 2, 8, 2);
            CardShiftCash.MouseLeftButtonUp += (s, e) => ShiftCashClicked?.Invoke();
            rightStatus.Children.Add(CardShiftCash);

            // The name stays "—" when no user is signed in, when the name is blank, or when
            // reading it throws.
            string currentUserName = "—";
            try
            {
                if (!string.IsNullOrWhiteSpace(Auth.CurrentUser?.UserName))
                    currentUserName = Auth.CurrentUser.UserName;
            }
            catch
            {
            }

            TxtUserName = new TextBlock { Text = currentUserName, FontWeight = FontWeights.Bold, FontSize = 11.5, Foreground = FormKit.TextBrush() };
            CardUser = BuildHeaderDetailCard("العامل", TxtUserName, out _lblUserCaption);
            CardUser.Margin = new Thickness(0, 2, 8, 2);
            CardUser.ToolTip = "المستخدم الذي أذن بدء النوبة/الاستلام";
            rightStatus.Children.Add(CardUser);

            // Uses a 12-hour clock with an AM/PM marker. UpdateLiveTime replaces this text every
            // second and switches formats with the header's compactness.
            TxtLiveTime = new TextBlock { Text = DateTime.Now.ToString("yyyy-MM-dd hh:mm tt"), FontWeight = FontWeights.Bold, FontSize = 11, Foreground = FormKit.TextBrush() };
            CardTime = BuildHeaderDetailCard("وقت التشغيل", TxtLiveTime, out _lblTimeCaption);
            CardTime.Margin = new Thickness(0, 2, 8, 2);
            rightStatus.Children.Add(CardTime);

            Grid.SetRow(rightStatus, 0);
            Grid.SetColumn(rightStatus, 0);
            topHost.Children.Add(rightStatus);

            var leftActions = new System.Windows.Controls.WrapPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            _leftActionsWrap = leftActions;

            // زر شرح خطوات الشاشة التدريبي
            BtnScreenGuide = new Button
            {
                Content = "شرح",
                Height = 32,
                Margin = new Thickness(0, 0, 6, 0),
                Focusable = false
            };
            // Focusable is false on this button, so clicking it does not take keyboard focus away
            // from the field the user was typing in.
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnScreenGuide,
                background: Grad(Color.FromRgb(239, 246, 255), Color.FromRgb(219, 234, 254)),
                hover: Grad(Color.FromRgb(219, 234, 254), Color.FromRgb(191, 219, 254)),
                border: new SolidColorBrush(Color.FromRgb(147, 197, 253)),
                fg: new SolidColorBrush(Color.FromRgb(30, 64, 175)),
                radius: 7,
                padding: new Thickness(11, 0, 11, 0),
                borderHl: new SolidColorBrush(Color.FromRgb(147, 197, 253)));
            BtnScreenGuide.ToolTip = "شرح التعليمات والخطوات لكل زر وأداة في هذه الشاشة";
            // Opens the screen guide for the "SalesInvoice" key, with this control as the anchor
            // and the current title text.
            BtnScreenGuide.Click += (s, e) =>
            {
                DaqiqScreenGuideWindow.ShowForKey(
                    "SalesInvoice",
                    this,
                    LblTitle?.Text,
                    null,
                    null,
                    null,
                    null,
                    null);
            };
            leftActions.Children.Add(BtnScreenGuide);

            BtnCalculator = new Button
            {
                Content = "حاسبة",
                Height = 32,
                Margin = new Thickness(0, 0, 6, 0)
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnCalculator,
                background: Grad(Color.FromRgb(255, 255, 255), Color.FromRgb(241, 245, 249)),
                hover: Grad(Color.FromRgb(248, 250, 252), Color.FromRgb(226, 232, 240)),
                border: new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                fg: FormKit.TextBrush(),
                radius: 7,
                padding: new Thickness(12, 0, 12, 0),
                borderHl: new SolidColorBrush(Color.FromRgb(203, 213, 225)));
            // Like the guide button, this button is not focusable. The same request can also come
            // from Ctrl+K in OnControlPreviewKeyDown.
            BtnCalculator.Focusable = false;
            BtnCalculator.ToolTip = "فتح الحاسبة (Ctrl+K)";
            BtnCalculator.Click += (s, e) => CalculatorRequested?.Invoke();
            leftActions.Children.Add(BtnCalculator);

            BtnVirtualKeyboard = new Button
            {
                Content = "كيبورد عربي/EN",
                Height = 32,
                Margin = new Thickness(0, 0, 6, 0),
                Focusable = false
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnVirtualKeyboard,
                background: Grad(Color.FromRgb(255, 255, 255), Color.FromRgb(241, 245, 249)),
                hover: Grad(Color.FromRgb(248, 250, 252), Color.FromRgb(226, 232, 240)),
                border: new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                fg: FormKit.TextBrush(),
                radius: 7,
                padding: new Thickness(12, 0, 12, 0),
                borderHl: new SolidColorBrush(Color.FromRgb(203, 213, 225)));
            BtnVirtualKeyboard.ToolTip = "فتح الكيبورد العربي/الإنجليزي لكتابة النصوص داخل النظام";
            BtnVirtualKeyboard.Click += (s, e) => VirtualKeyboardRequested?.Invoke();
            leftActions.Children.Add(BtnVirtualKeyboard);
            BtnPrintInvoice = new Button
            {
                Content = "طباعة",
                Height = 32,
                Margin = new Thickness(0, 0, 6, 0)
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnPrintInvoice,
                background: Grad(Color.FromRgb(240, 253, 244), Color.FromRgb(220, 252, 231)),
                hover: Grad(Color.FromRgb(220, 252, 231), Color.FromRgb(187, 247, 208)),
                border: new SolidColorBrush(Color.FromRgb(134, 239, 172)),
                fg: new SolidColorBrush(Color.FromRgb(21, 128, 61)),
                radius: 7,
                padding: new Thickness(14, 0, 14, 0),
                borderHl: new SolidColorBrush(Color.FromRgb(134, 239, 172)));
            BtnPrintInvoice.Click += (s, e) => PrintInvoiceClicked?.Invoke();
            leftActions.Children.Add(BtnPrintInvoice);

            // زر حاسبة القياس (نوع المادة = قياس طول) مخفي افتراضياً.
            BtnMeasureCalculator = new Button
            {
                Content = "حاسبة القياس",
                Height = 32,
                Margin = new Thickness(0, 0, 6, 0),
                Visibility = Visibility.Collapsed
            };
            // Starts collapsed. Whoever makes it visible also changes bit 8 of the layout mode, so
            // the next AdaptHeaderForWidth call raises the width thresholds and restyles.
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnMeasureCalculator,
                background: Grad(Color.FromRgb(59, 130, 246), Color.FromRgb(29, 78, 216)),
                hover: Grad(Color.FromRgb(96, 165, 250), Color.FromRgb(37, 99, 235)),
                border: new SolidColorBrush(Color.FromRgb(30, 64, 175)),
                fg: Brushes.White,
                radius: 7,
                padding: new Thickness(12, 0, 12, 0),
                borderHl: new SolidColorBrush(Color.FromRgb(29, 78, 216)));
            BtnMeasureCalculator.Click += (s, e) => MeasureCalculatorClicked?.Invoke();
            leftActions.Children.Add(BtnMeasureCalculator);

            // The content starts at the default mode. The host is expected to update it, because
            // this class only raises TypeClicked.
            BtnType = new Button
            {
                Content = "النوع : آجل",
                Height = 32,
                MinWidth = 90,
                Margin = new Thickness(0, 0, 6, 0)
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnType,
                background: Grad(Color.FromRgb(255, 255, 255), Color.FromRgb(241, 245, 249)),
                hover: Grad(Color.FromRgb(248, 250, 252), Color.FromRgb(226, 232, 240)),
                border: new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                fg: FormKit.TextBrush(),
                radius: 7,
                padding: new Thickness(14, 0, 14, 0),
                borderHl: new SolidColorBrush(Color.FromRgb(203, 213, 225)));
            // The tooltip lists the currently available sale modes. RefreshSectorVisibility
            // rebuilds it.
            BtnType.ToolTip = BuildTypeButtonTooltip();
            BtnType.Click += (s, e) => TypeClicked?.Invoke();
            leftActions.Children.Add(BtnType);

            BtnPriceTier = new Button
            {
                Content = "سعر 1 ▼",
                Height = 32,
                Margin = new Thickness(0, 0, 6, 0)
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnPriceTier,
                background: Grad(Color.FromRgb(239, 246, 255), Color.FromRgb(219, 234, 254)),
                hover: Grad(Color.FromRgb(219, 234, 254), Color.FromRgb(191, 219, 254)),
                border: new SolidColorBrush(Color.FromRgb(147, 197, 253)),
                fg: new SolidColorBrush(Color.FromRgb(29, 78, 216)),
                radius: 7,
                padding: new Thickness(12, 0, 12, 0),
                borderHl: new SolidColorBrush(Color.FromRgb(147, 197, 253)));
            // Clicks only raise PriceTierClicked. The displayed tier text is left for the host to
            // change.
            BtnPriceTier.ToolTip = "اختر مستوى التسعير في هذه الفاتورة: سعر 1–4 أو آخر سعر للصنف.";
            BtnPriceTier.Click += (s, e) => PriceTierClicked?.Invoke();
            leftActions.Children.Add(BtnPriceTier);

            BtnMore = new Button
            {
                Content = "زر التقليل \\/",
                Height = 32
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnMore,
                background: Grad(Color.FromRgb(255, 255, 255), Color.FromRgb(241, 245, 249)),
                hover: Grad(Color.FromRgb(248, 250, 252), Color.FromRgb(226, 232, 240)),
                border: new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                fg: FormKit.TextBrush(),
                radius: 7,
                padding: new Thickness(14, 0, 14, 0),
                borderHl: new SolidColorBrush(Color.FromRgb(203, 213, 225)));
            // Opens or closes the popup. TogglePopup adapts the flyout before each opening.
            BtnMore.Click += (s, e) => TogglePopup();
            leftActions.Children.Add(BtnMore);

            Grid.SetRow(leftActions, 0);
            Grid.SetColumn(leftActions, 2);
            topHost.Children.Add(leftActions);

            root.Children.Add(topHost);

            // The first form row sits in a rounded white border. Its grid alternates content
            // columns and fixed 8-pixel spacer columns.
            var row1 = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4, 8, 6), Margin = new Thickness(0, 0, 0, 5) };
            var row1g = new Grid();
            // There are eleven columns. The even indices 0, 2, 4, 6, 8 and 10 hold account,
            // details, payment type, store, invoice number and date. The odd indices are spacers,
            // and index 5 is the store spacer that RefreshSectorVisibility can zero.
            row1g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.6, GridUnitType.Star) });
            row1g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            row1g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.8, GridUnitType.Star) });
            row1g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            row1g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            _colStoreSpacer = new ColumnDefinition { Width = new GridLength(8) };
            row1g.ColumnDefinitions.Add(_colStoreSpacer);
            _colStore = new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) };
            row1g.ColumnDefinitions.Add(_colStore);
            row1g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            row1g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row1g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            row1g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

            // 1. الحساب (2.6 star)
            var accCard = new Grid();
            // The account grid gives the lookup the star column, followed by three auto columns
            // for the details, pick and add buttons.
            accCard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            accCard.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            accCard.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            accCard.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The lookup is constrained to a 32-pixel compact height so it lines up with the other
            // 32-pixel cells in this row.
            AccountLookup = new DaqiqAccountLookup(false, null) { VerticalAlignment = VerticalAlignment.Center };
            AccountLookup.SetCompactHeight(32);
            // The lookup's parameterless SelectionChanged is adapted to EventHandler with this
            // control as the sender.
            AccountLookup.SelectionChanged += () => AccountSelectionChanged?.Invoke(this, EventArgs.Empty);
            // The quick-add name typed in the lookup is forwarded unchanged.
            AccountLookup.QuickAddRequested += name => AccountQuickAddRequested?.Invoke(name);
            
            Grid.SetColumn(AccountLookup, 0);
            accCard.Children.Add(AccountLookup);

            BtnAccountDetails = new Button
            {
                Content = new TextBlock { Text = "👤", FontSize = 13, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                Width = 30,
                Height = 30,
                Margin = new Thickness(4, 0, 0, 0),
                ToolTip = "عرض تفاصيل الحساب والحركات"
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnAccountDetails,
                background: new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                hover: new SolidColorBrush(Color.FromRgb(5, 150, 105)),
                border: new SolidColorBrush(Color.FromRgb(4, 120, 87)),
                fg: Brushes.White,
                radius: 6,
                padding: new Thickness(0),
                borderHl: new SolidColorBrush(Color.FromRgb(16, 185, 129)));
            // This button and the F9 shortcut both raise AccountDetailsRequested.
            BtnAccountDetails.Click += (s, e) => AccountDetailsRequested?.Invoke();
            Grid.SetColumn(BtnAccountDetails, 1);
            accCard.Children.Add(BtnAccountDetails);

            BtnPickAccount = new Button
            {
                Content = new TextBlock { Text = "\uE721", FontSize = 12, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                Width = 30,
                Height = 30,
                Margin = new Thickness(4, 0, 0, 0),
                ToolTip = "فتح شاشة اختيار الزبون المكتبية مع البحث الشامل والكروت"
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnPickAccount,
                background: new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                hover: new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                border: new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                fg: Brushes.White,
                radius: 6,
                padding: new Thickness(0),
                borderHl: new SolidColorBrush(Color.FromRgb(51, 65, 85)));
            BtnPickAccount.Click += (s, e) => PickAccountClicked?.Invoke();
            Grid.SetColumn(BtnPickAccount, 2);
            accCard.Children.Add(BtnPickAccount);

            BtnAddAccount = new Button
            {
                Content = new TextBlock { Text = "+", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -1, 0, 0) },
                Width = 30,
                Height = 30,
                Margin = new Thickness(4, 0, 0, 0),
                ToolTip = "إضافة حساب جديد سريع للمجموعة الافتراضية"
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnAddAccount,
                background: new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                hover: new SolidColorBrush(Color.FromRgb(29, 78, 216)),
                border: new SolidColorBrush(Color.FromRgb(30, 64, 175)),
                fg: Brushes.White,
                radius: 6,
                padding: new Thickness(0),
                borderHl: new SolidColorBrush(Color.FromRgb(37, 99, 235)));
            BtnAddAccount.Click += (s, e) => AddAccountClicked?.Invoke();
            Grid.SetColumn(BtnAddAccount, 3);
            accCard.Children.Add(BtnAddAccount);

            // BuildCell places a muted caption above the content, giving every form cell the same
            // label style.
            var accCell = BuildCell("الزبون / الحساب", accCard);
            Grid.SetColumn(accCell, 0);
            row1g.Children.Add(accCell);

            // 1.5 التفاصيل بجانب الاسم (1.8 star)
            TxtAccountName = new TextBox { Height = 28, FontFamily = FormKit.UiFont(), FontSize = 11.5, Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0) };
            // The details text box is borderless and transparent, so the rounded wrapper supplies
            // its visible frame and 32-pixel height.
            var taxCell = InvoiceProWpfThemeHelper.WrapWithRoundedBorder(TxtAccountName, 7, 32);
            var txtCell = BuildCell("التفاصيل", taxCell);
            Grid.SetColumn(txtCell, 2);
            row1g.Children.Add(txtCell);

            // 2. نوع الدفع (1.2 star)
            CboPaymentType = new ComboBox { Height = 28, FontFamily = FormKit.UiFont(), FontSize = 11.5, Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center };
            // The SelectionChangedEventArgs is passed on as plain EventArgs together with the
            // original sender.
            CboPaymentType.SelectionChanged += (s, e) => PaymentTypeSelectionChanged?.Invoke(s, e);
            var cboCell = InvoiceProWpfThemeHelper.WrapWithRoundedBorder(CboPaymentType, 7, 32, new Thickness(2, 0, 2, 0));
            var payCell = BuildCell("نوع الدفع", cboCell);
            Grid.SetColumn(payCell, 4);
            row1g.Children.Add(payCell);

            // 3. المستودع (1.3 star)
            CboStore = new ComboBox { Height = 28, FontFamily = FormKit.UiFont(), FontSize = 11.5, Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center };
            CboStore.SelectionChanged += (s, e) => StoreSelectionChanged?.Invoke(s, e);
            var cboStCell = InvoiceProWpfThemeHelper.WrapWithRoundedBorder(CboStore, 7, 32, new Thickness(2, 0, 2, 0));
            // The field holds the whole labelled cell and not just the combo box. Collapsing it
            // therefore hides the caption as well.
            _stackStore = BuildCell("المستودع", cboStCell);
            Grid.SetColumn(_stackStore, 6);
            row1g.Children.Add(_stackStore);

            // 4. رقم الفاتورة (1 star)
            TxtInvoiceNo = new TextBox { Text = "1", Height = 28, FontFamily = FormKit.UiFont(), FontSize = 11.5, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center };
            // Starts as "1". The host can overwrite it, because nothing in this class changes it
            // afterwards.
            var txtNoCell = InvoiceProWpfThemeHelper.WrapWithRoundedBorder(TxtInvoiceNo, 7, 32);
            var txtNoL = BuildCell("رقم الفاتورة", txtNoCell);
            Grid.SetColumn(txtNoL, 8);
            row1g.Children.Add(txtNoL);

            // 5. التاريخ (1.2 star)
            DpDate = new DatePicker
            {
                Height = 32,
                FontFamily = FormKit.UiFont(),
                FontSize = 11.5,
                SelectedDate = System.DateTime.Now,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225))
            };
            // Every change of the selected date is forwarded with the picker's own sender and
            // arguments.
            DpDate.SelectedDateChanged += (s, e) => DateChanged?.Invoke(s, e);
            var dateCell = BuildCell("التاريخ", DpDate);
            Grid.SetColumn(dateCell, 10);
            row1g.Children.Add(dateCell);

            row1.Child = row1g;
            root.Children.Add(row1);

            // صف 2: إدخال الصنف (شريط مضغوط واحد)
            var row2 = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4, 8, 5) };
            // The second row has two equal star columns, item entry and notes, separated by a
            // fixed 10-pixel gap.
            var row2g = new Grid();
            row2g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row2g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row2g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 1. الصنف (1 star)
            var itemCard = new StackPanel();
            var itemTitle = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
            itemTitle.Children.Add(new TextBlock { Text = "الصنف / الباركود", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush() });
            itemCard.Children.Add(itemTitle);

            var itemRow = new Grid();
            TxtItemBarcode = new TextBox { Height = 30, FontFamily = FormKit.UiFont(), FontSize = 12, Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
            // The checks run in a fixed order: Ctrl+N, then Insert, and only then plus or minus
            // while the box is empty or whitespace. For example, typing "5" and then "+" lets the
            // plus into the text, whereas "+" in an empty box raises QuantityShortcutRequested(1)
            // and never reaches the text.
            TxtItemBarcode.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.N && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    e.Handled = true;
                    QuickAddItemClicked?.Invoke();
                    return;
                }
                if (e.Key == Key.Insert)
                {
                    e.Handled = true;
                    AddInlineRowClicked?.Invoke();
                    return;
                }

                // Trimming means a box that holds only spaces still counts as empty for the
                // quantity shortcuts.
                if (string.IsNullOrEmpty(TxtItemBarcode.Text?.Trim()))
                {
                    if (e.Key == Key.Add || e.Key == Key.OemPlus)
                    {
                        e.Handled = true;
                        QuantityShortcutRequested?.Invoke(1);
                        return;
                    }

                    if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
                    {
                        e.Handled = true;
                        QuantityShortcutRequested?.Invoke(-1);
                        return;
                    }
                }
            };
            // The bubbling KeyDown reaches subscribers only for keys that the preview handler
            // above did not mark as handled.
            TxtItemBarcode.KeyDown += (s, e) => ItemBarcodeKeyDown?.Invoke(s, e);
            // The watermark uses IsNullOrEmpty without trimming, so typing a single space already
            // hides it.
            TxtItemBarcode.TextChanged += (s, e) =>
            {
                if (WatermarkItemBarcode != null)
                    WatermarkItemBarcode.Visibility = string.IsNullOrEmpty(TxtItemBarcode.Text) ? Visibility.Visible : Visibility.Collapsed;
                ItemBarcodeTextChanged?.Invoke(s, e);
            };
            // Double-clicking opens the item picker. Marking the event handled keeps it from going
            // any further.
            TxtItemBarcode.MouseDoubleClick += (s, e) => { e.Handled = true; ItemPickerRequested?.Invoke(); };
            // The watermark is added to the same grid cell after the text box, so it draws on top.
            // Hit testing is off so clicks fall through to the text box underneath.
            WatermarkItemBarcode = new TextBlock
            {
                Text = "اسم الصنف أو الباركود (SKU) — Ctrl+N = صنف سريع",
                FontFamily = FormKit.UiFont(),
                FontSize = 11.2,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0),
                IsHitTestVisible = false
            };
            itemRow.Children.Add(TxtItemBarcode);
            itemRow.Children.Add(WatermarkItemBarcode);
            // The wrapper is slightly taller than the other cells, at 34 pixels, and gets its own
            // light background to mark the main entry field.
            var itemRowBorder = InvoiceProWpfThemeHelper.WrapWithRoundedBorder(itemRow, 7, 34);
            itemRowBorder.Background = new SolidColorBrush(Color.FromRgb(250, 250, 252));

            // The text cell takes the star column, and the pick, quick-add and inline-row buttons
            // each take an auto column to its left, given the right-to-left flow.
            var actionRow = new Grid();
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(itemRowBorder, 0);
            actionRow.Children.Add(itemRowBorder);

            // زر جديد: واجهة بحث واختيار الأصناف
            BtnPickItem = new Button
            {
                Content = new TextBlock { Text = "\uE721", FontSize = 12, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                Width = 32,
                Height = 32,
                Margin = new Thickness(4, 0, 0, 0),
                ToolTip = "فتح نافذة الأصناف للبحث واختيار الصنف المطلوب"
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnPickItem,
                background: new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                hover: new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                border: new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                fg: Brushes.White,
                radius: 6,
                padding: new Thickness(0),
                borderHl: new SolidColorBrush(Color.FromRgb(51, 65, 85)));
            // Clicking this button and double-clicking the barcode box both raise
            // ItemPickerRequested.
            BtnPickItem.Click += (s, e) => ItemPickerRequested?.Invoke();
            Grid.SetColumn(BtnPickItem, 1);
            actionRow.Children.Add(BtnPickItem);

            BtnQuickAddItem = new Button
            {
                Content = new TextBlock { Text = "+", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -1, 0, 0) },
                Width = 32,
                Height = 32,
                Margin = new Thickness(4, 0, 0, 0),
                ToolTip = "إضافة صنف جديد سريع (Ctrl+N)"
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnQuickAddItem,
                background: new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                hover: new SolidColorBrush(Color.FromRgb(29, 78, 216)),
                border: new SolidColorBrush(Color.FromRgb(30, 64, 175)),
                fg: Brushes.White,
                radius: 6,
                padding: new Thickness(0),
                borderHl: new SolidColorBrush(Color.FromRgb(37, 99, 235)));
            // Clicking this button and pressing Ctrl+N in the barcode box both raise
            // QuickAddItemClicked.
            BtnQuickAddItem.Click += (s, e) => QuickAddItemClicked?.Invoke();
            Grid.SetColumn(BtnQuickAddItem, 2);
            actionRow.Children.Add(BtnQuickAddItem);

            BtnAddInlineRow = new Button
            {
                Content = new TextBlock { Text = "➕", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                Width = 32,
                Height = 32,
                Margin = new Thickness(4, 0, 0, 0),
                ToolTip = "إضافة أو تواريخ الصنف في الفاتورة (Insert)"
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnAddInlineRow,
                background: new SolidColorBrush(Color.FromRgb(13, 148, 136)),
                hover: new SolidColorBrush(Color.FromRgb(15, 118, 110)),
                border: new SolidColorBrush(Color.FromRgb(17, 94, 89)),
                fg: Brushes.White,
                radius: 6,
                padding: new Thickness(0),
                borderHl: new SolidColorBrush(Color.FromRgb(13, 148, 136)));
            // Clicking this button and pressing Insert in the barcode box both raise
            // AddInlineRowClicked.
            BtnAddInlineRow.Click += (s, e) => AddInlineRowClicked?.Invoke();
            Grid.SetColumn(BtnAddInlineRow, 3);
            actionRow.Children.Add(BtnAddInlineRow);

            itemCard.Children.Add(actionRow);

            Grid.SetColumn(itemCard, 0);
            row2g.Children.Add(itemCard);

            // 3. الملاحظات (1 star)
            var noteCard = new StackPanel();
            // The notes cell builds its own caption, in the same muted style BuildCell uses.
            // TxtNotes raises no event, so the host reads its text directly.
            noteCard.Children.Add(new TextBlock { Text = "ملاحظات", FontSize = 11, Foreground = FormKit.MutedBrush(), Margin = new Thickness(0, 0, 0, 2) });
            TxtNotes = new TextBox { Height = 30, FontFamily = FormKit.UiFont(), FontSize = 11.5, Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
            var noteCell = InvoiceProWpfThemeHelper.WrapWithRoundedBorder(TxtNotes, 7, 34);
            noteCard.Children.Add(noteCell);
            Grid.SetColumn(noteCard, 2);
            row2g.Children.Add(noteCard);

            row2.Child = row2g;
            root.Children.Add(row2);

            // Assigning the root makes the tree visible. The popup below is not part of this tree
            // and is shown only through its IsOpen property.
            Content = root;

            // تجهيز النوافذ العائمة
            MoreFlyout = new InvoiceProMoreFlyoutWpfSurface();
            // The flyout's close request and the Escape key inside it both close the popup without
            // touching other UI.
            MoreFlyout.CloseRequested += () => CloseMorePopup();
            MoreFlyout.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    if (_popupMore != null) _popupMore.IsOpen = false;
                    e.Handled = true;
                }
            };

            // With StaysOpen set to false, WPF closes the popup when the user clicks outside it.
            // That path reaches MorePopupClosed through the Closed handler.
            _popupMore = new Popup
            {
                Child = MoreFlyout,
                PlacementTarget = BtnMore,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true
            };

            // The popup is adapted and announced from the Opened event as well, which covers
            // openings that do not go through TogglePopup.
            _popupMore.Opened += (s, e) =>
            {
                UpdateMorePopupPlacement();
                MorePopupOpening?.Invoke();
            };
            _popupMore.Closed += (s, e) => MorePopupClosed?.Invoke();

        }


        /// <summary>تكييف نافذة «المزيد» لئلا تنحشر الإجراءات تحت مرساة الزر عندما يكون نافذة الشاشة منخفضة.</summary>
        private void UpdateMorePopupPlacement()
        {
            // Gives the flyout the vertical screen position, in device-independent units, of the
            // bottom edge of BtnMore, so the flyout can fit the space below it. It passes null
            // when the button is hidden or when the calculation throws.
            if (MoreFlyout == null)
                return;
            try
            {
                double? dipTwoWide = null;
                if (BtnMore != null && BtnMore.IsVisible)
                {
                    var screen = BtnMore.PointToScreen(new Point(0, BtnMore.ActualHeight));
                    var src = PresentationSource.FromVisual(BtnMore);
                    // PointToScreen returns physical pixels, so dividing by the vertical DPI scale
                    // converts to WPF units. For example, a bottom edge at 600 pixels with 150%
                    // scaling, where M22 is 1.5, becomes 400.
                    double dy = src?.CompositionTarget != null ? src.CompositionTarget.TransformToDevice.M22 : 1;
                    // A missing or near-zero scale factor falls back to 1, which avoids dividing
                    // by zero.
                    if (dy <= 0.1) dy = 1;
                    dipTwoWide = screen.Y / dy;
                }

                MoreFlyout.AdaptForViewport(dipTwoWide);
            }
            catch
            {
                MoreFlyout.AdaptForViewport(null);
            }
        }

        /// <summary>
        /// When the popup is about to open, the flyout is adapted before IsOpen flips, so its first
        /// layout already uses the current anchor position.
        /// </summary>
        private void TogglePopup()
        {
            if (_popupMore != null)
            {
                if (!_popupMore.IsOpen)
                {
                    UpdateMorePopupPlacement();
                    MorePopupOpening?.Invoke();
                }
                _popupMore.IsOpen = !_popupMore.IsOpen;
            }
        }

        /// <summary>
        /// Used by the flyout's CloseRequested. Setting IsOpen to false on a closed popup does
        /// nothing.
        /// </summary>
        private void CloseMorePopup()
        {
            if (_popupMore != null)
                _popupMore.IsOpen = false;
        }

        /// <summary>
        /// The timer starts immediately, so the clock also ticks before the first Loaded event. The
        /// Loaded handler refreshes the text at once instead of waiting up to a second.
        /// </summary>
        private void InitializeClockTimer()
        {
            _clockTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += (s, e) => UpdateLiveTime();
            _clockTimer.Start();
            // The clock runs only while the header is loaded, and resumes when it is loaded again.
            Unloaded += (s, e) => _clockTimer.Stop();
            Loaded += (s, e) => { UpdateLiveTime(); _clockTimer.Start(); };
        }

        /// <summary>
        /// There are three formats. Ultra-compact shows "hh:mm", a 12-hour clock without a marker.
        /// Compact shows "MM-dd HH:mm" on a 24-hour clock. Otherwise the full date with a 12-hour
        /// time and AM/PM is shown.
        /// </summary>
        private void UpdateLiveTime()
        {
            if (TxtLiveTime != null)
                TxtLiveTime.Text = _isUltraCompactHeader
                    ? DateTime.Now.ToString("hh:mm")
                    : (_isCompactHeader
                        ? DateTime.Now.ToString("MM-dd HH:mm")
                        : DateTime.Now.ToString("yyyy-MM-dd hh:mm tt"));
        }

        /// <summary>
        /// Builds a rounded status card with a horizontal caption and value. Its padding matches
        /// the wide setting in AdaptHeaderForWidth, which later overwrites it.
        /// </summary>
        private static Border BuildHeaderDetailCard(string label, FrameworkElement valueControl, out TextBlock labelBlock)
        {
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Center
            };
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The caption gets a " :" suffix. Callers that replace the text later, as
            // AdaptHeaderForWidth does for the cash caption, supply their own text with no suffix.
            labelBlock = new TextBlock { Text = label + " :", FontSize = 11, Foreground = FormKit.MutedBrush(), VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(labelBlock);
            stack.Children.Add(valueControl);
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// The returned panel is the element that callers place in grid columns, so hiding it hides
        /// both the caption and the content.
        /// </summary>
        private static StackPanel BuildCell(string label, FrameworkElement content)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = FormKit.MutedBrush(), Margin = new Thickness(0, 0, 0, 2) });
            stack.Children.Add(content);
            return stack;
        }

        // ==========================================
        // معالجة الاختصارات وأحداث الوايندو
        // ==========================================
        private void OnControlPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+K is checked through Keyboard.Modifiers, so other modifiers held together with
            // Ctrl still trigger it.
            if (e.Key == Key.K && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                CalculatorRequested?.Invoke();
                e.Handled = true;
            }
            else if (e.Key == Key.F9)
            {
                // F9 is marked handled, so the focused child never sees it.
                AccountDetailsRequested?.Invoke();
                e.Handled = true;
            }
            else if (e.Key == Key.F10 || (e.Key == Key.System && e.SystemKey == Key.F10))
            {
                // WPF reports a bare F10 as Key.System with SystemKey F10, which is why both forms
                // are checked. When the shift UI is hidden the key is left unhandled.
                if (_shiftUiVisible)
                {
                    ShiftClicked?.Invoke();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                // Escape first closes an open more popup and stops there. Only when no popup is
                // open does it ask the host to dismiss its popups, and in that case it leaves the
                // key unhandled so it continues to the focused control.
                if (_popupMore != null && _popupMore.IsOpen)
                {
                    _popupMore.IsOpen = false;
                    e.Handled = true;
                }
                else
                {
                    DismissPopupsRequested?.Invoke();
                }
            }
        }
    }
}
