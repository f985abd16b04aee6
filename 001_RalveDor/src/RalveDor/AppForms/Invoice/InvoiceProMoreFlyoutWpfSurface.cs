/*
 * Builds a right-to-left "more" flyout card for the invoice screen with three stacked sections:
 * operation settings, contact fields and action buttons. The constructor builds the visual tree
 * once in BuildLayout and then calls AdaptForViewport(null) to fit the card to the screen's work
 * area. The host reads and fills the public controls directly, and listens to the parameterless
 * Action events that the buttons raise. The private borders, grids and titles are kept as fields
 * so AdaptForViewport can re-size them after construction. RefreshActionsLayout must run again
 * whenever the host changes BtnProfits.Visibility.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using RalveDor.AppForms.WpfNative;
using Localization2;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// المزيد — قائمة طبقة فوقية لشاشة الفاتورة.
    /// أقسام: الإعدادات → للتواصل → إجراءات.
    /// </summary>
    public class InvoiceProMoreFlyoutWpfSurface : UserControl
    {
        // ── خصائص عامة ─────────────────────────────────
        public ComboBox  CboCostCenter      { get; private set; }
        public ComboBox  CboCurrency        { get; private set; }
        public TextBox   TxtExchangeRate    { get; private set; }
        public CheckBox  ChkPrintAfterSave  { get; private set; }
        public TextBox   TxtPhone           { get; private set; }
        public TextBox   TxtAddress         { get; private set; }
        public Button    BtnProfits         { get; private set; }
        public Button    BtnAttachment      { get; private set; }
        public Button    BtnVirtualKeyboard { get; private set; }
        public Button    BtnSuspendedSales  { get; private set; }
        public Button    BtnClose           { get; private set; }
        /// <summary>
        /// Sits in the header's auto-width column and raises CloseRequested, the same event as
        /// BtnClose.
        /// </summary>
        public Button    BtnCloseHeader     { get; private set; }

        // ── مرجع قائمة الأسعار (غير معروض في اللوحة) ──
        public ComboBox  CboPriceTier       { get; private set; } = new ComboBox();

        // ── عناصر داخلية ───────────────────────────────
        private Border _cardBorder;
        /// <summary>
        /// Kept so SetExchangeRateEditable can repaint the rate field's frame and AdaptForViewport
        /// can set its height.
        /// </summary>
        private Border _borderExchangeRate;
        private Grid   _headerGrid;
        private TextBlock _txtSubtitle;
        private Grid   _gridSettings;
        private Grid   _gridContact;
        private Grid   _gridActions;
        private Border _sepTop, _sepMid1, _sepMid2;
        private TextBlock _secTitleSettings, _secTitleContact, _secTitleActions;
        /// <summary>
        /// The rounded wrappers around the inputs and the print option; AdaptForViewport resizes
        /// them together, not the inner controls.
        /// </summary>
        private Border _borderCost, _borderCurr, _borderPhone, _borderAddress, _borderPrintPref;

        // ── أحداث ──────────────────────────────────────
        public event Action ProfitsClicked;
        public event Action AttachmentClicked;
        public event Action VirtualKeyboardClicked;
        public event Action SuspendedSalesClicked;
        /// <summary>
        /// Raised by both BtnCloseHeader and BtnClose; the host decides how to hide the flyout.
        /// </summary>
        public event Action CloseRequested;

        // ══════════════════════════════════════════════
        //  Constructor
        // ══════════════════════════════════════════════
        public InvoiceProMoreFlyoutWpfSurface()
        {
            // With right-to-left flow, grid column 0 is drawn at the right edge, so "first" cells
            // in the grids below appear on the right.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily    = FormKit.UiFont();
            // Only an initial value; AdaptForViewport sets it again to 360 or 410 right after.
            Width         = 410;
            Background    = Brushes.Transparent;

            // BuildLayout must run first: AdaptForViewport skips every null field, so calling it
            // earlier would only set Width and MaxHeight.
            BuildLayout();
            AdaptForViewport(null);
        }

        /// <summary>
        /// Changes IsReadOnly and IsEnabled together, so a locked rate can neither be typed into
        /// nor focused. The frame turns light grey when locked and white when editable.
        /// </summary>
        public void SetExchangeRateEditable(bool editable)
        {
            // Does nothing if called before BuildLayout has created the text box.
            if (TxtExchangeRate == null) return;
            TxtExchangeRate.IsReadOnly  = !editable;
            TxtExchangeRate.IsEnabled   = editable;
            if (_borderExchangeRate != null)
            {
                _borderExchangeRate.Background = editable
                    ? Brushes.White
                    : new SolidColorBrush(Color.FromRgb(248, 250, 252));
            }
        }

        /// <summary>إعادة ترتيب شبكة الإجراءات حسب ظهور زر الأرباح.</summary>
        public void RefreshActionsLayout()
        {
            // Needs the grid and both always-shown buttons; before BuildLayout it returns without
            // change.
            if (_gridActions == null || BtnAttachment == null || BtnSuspendedSales == null) return;

            // With profits visible: profits and attachment share row 0, the 8 DIP spacer row
            // opens, and suspended sales takes row 2 across all three columns. Otherwise
            // attachment and suspended sales share row 0 and the spacer shrinks to 0.
            if (BtnProfits != null && BtnProfits.Visibility == Visibility.Visible)
            {
                // صف علوي: أرباح + مرفق
                Grid.SetRow(BtnProfits,    0); Grid.SetColumn(BtnProfits,    0); Grid.SetColumnSpan(BtnProfits,    1);
                Grid.SetRow(BtnAttachment, 0); Grid.SetColumn(BtnAttachment, 2); Grid.SetColumnSpan(BtnAttachment, 1);
                // Row 1 is the spacer row created in BuildLayout; this indexer relies on the grid
                // having three rows.
                _gridActions.RowDefinitions[1].Height = new GridLength(8); // فجوة صف ثانٍ
                Grid.SetRow(BtnSuspendedSales, 2); Grid.SetColumn(BtnSuspendedSales, 0); Grid.SetColumnSpan(BtnSuspendedSales, 3);
            }
            else
            {
                // The collapsed profits button keeps its old cell, but a collapsed element takes
                // no space, so attachment can use column 0.
                Grid.SetRow(BtnAttachment, 0); Grid.SetColumn(BtnAttachment, 0); Grid.SetColumnSpan(BtnAttachment, 1);
                _gridActions.RowDefinitions[1].Height = new GridLength(0);
                Grid.SetRow(BtnSuspendedSales, 0); Grid.SetColumn(BtnSuspendedSales, 2); Grid.SetColumnSpan(BtnSuspendedSales, 1);
            }
        }

        /// <summary>
        /// anchorBottomDip is the bottom edge, in device-independent pixels, of the element the
        /// flyout opens from; null means no anchor and uses the whole work area.
        /// </summary>
        public void AdaptForViewport(double? anchorBottomDip)
        {
            var vb = SystemParameters.WorkArea;
            // A zero work-area size counts as neither narrow nor tight. Example: a 1366x728 work
            // area gives narrow = false and tight = true.
            bool narrow = vb.Width  > 0 && vb.Width  < 1100;
            bool tight  = vb.Height > 0 && vb.Height < 820;

            Width = narrow ? 360 : 410;

            // With no anchor the usable height is the work area less 48 DIP, and 640 if the
            // work-area height is 0.
            var availH = vb.Height > 0 ? vb.Height - 48 : 640;
            if (anchorBottomDip.HasValue && vb.Height > 0)
            {
                // Takes whichever side of the anchor has more room. Example: work area from 0 to
                // 728, anchor bottom at 100: below = 728-100-16 = 612, above = 100-36-0-16 = 48,
                // so availH = 612.
                var spaceBelow = vb.Bottom - anchorBottomDip.Value - 16;
                var spaceAbove = anchorBottomDip.Value - 36 - vb.Top - 16;
                availH         = Math.Max(spaceBelow, spaceAbove);
            }
            // Clamps the height to at most the work area less 20 and never under 300. With the
            // numbers above: min(708, 612) = 612, then max(300, 612) = 612. A negative availH
            // still gives 300.
            MaxHeight = Math.Max(300, Math.Min(vb.Height > 0 ? vb.Height - 20 : 760, availH));

            if (_cardBorder != null)
                _cardBorder.Padding = tight ? new Thickness(12, 10, 12, 10) : new Thickness(16, 14, 16, 14);

            if (_headerGrid != null)
                _headerGrid.Margin = tight ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 0, 10);
            if (_txtSubtitle != null)
                _txtSubtitle.Visibility = tight ? Visibility.Collapsed : Visibility.Visible;

            var sepM = tight ? new Thickness(0, 2, 0, 6) : new Thickness(0, 4, 0, 10);
            if (_sepTop  != null) _sepTop.Margin  = tight ? new Thickness(0, 0, 0, 6)  : new Thickness(0, 0, 0, 10);
            if (_sepMid1 != null) _sepMid1.Margin = sepM;
            if (_sepMid2 != null) _sepMid2.Margin = sepM;

            var secM = tight ? new Thickness(0, 0, 0, 5) : new Thickness(0, 0, 0, 8);
            if (_secTitleSettings != null) _secTitleSettings.Margin = secM;
            if (_secTitleContact  != null) _secTitleContact.Margin  = secM;
            if (_secTitleActions  != null) _secTitleActions.Margin  = secM;

            if (_gridSettings != null)
            {
                _gridSettings.Margin = tight ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 0, 10);
                // Guards the indexer below; row 1 is the gap between the cost-center row and the
                // currency/rate row.
                if (_gridSettings.RowDefinitions.Count >= 2)
                    _gridSettings.RowDefinitions[1].Height = new GridLength(tight ? 6 : 8);
            }
            if (_gridContact != null)
                _gridContact.Margin = tight ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 0, 10);

            double ih = tight ? 30 : 32;
            // The five input frames share one height (30 tight, 32 otherwise), so fields side by
            // side stay aligned.
            foreach (var b in new[] { _borderCost, _borderCurr, _borderExchangeRate, _borderPhone, _borderAddress })
                if (b != null) b.Height = ih;

            if (_borderPrintPref != null)
                _borderPrintPref.Padding = tight ? new Thickness(8, 4, 8, 4) : new Thickness(10, 6, 10, 6);

            double ah = tight ? 31 : 35;
            foreach (var b in new[] { BtnProfits, BtnAttachment, BtnSuspendedSales })
                if (b != null) b.Height = ah;

            // Re-applies the action grid, so calling AdaptForViewport after toggling BtnProfits
            // also updates the button layout.
            RefreshActionsLayout();
        }

        // ══════════════════════════════════════════════
        //  Layout
        // ══════════════════════════════════════════════
        private void BuildLayout()
        {
            // The visible card. Its padding is the value AdaptForViewport later swaps for a
            // tighter one.
            _cardBorder = new Border
            {
                Background      = Brushes.White,
                BorderBrush     = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                Padding         = new Thickness(16, 14, 16, 14),
                Margin          = new Thickness(6),
                Effect          = new DropShadowEffect
                {
                    Color       = Colors.Black,
                    Opacity     = 0.12,
                    BlurRadius  = 14,
                    ShadowDepth = 3,
                    Direction   = 270
                }
            };

            // Header row sizes to its content and the star row takes what is left, so only the
            // section content scrolls once MaxHeight limits the control.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Header
            var headerStack = new StackPanel();
            // Star column for the title stack and auto column for the close button, which keeps
            // the button pinned to the far edge.
            _headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            _headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleStack = new StackPanel();
            titleStack.Children.Add(new TextBlock
            {
                Text       = UiStrings.More(),
                FontWeight = FontWeights.Bold,
                FontSize   = 14,
                Foreground = FormKit.PrimaryBrush()
            });
            _txtSubtitle = new TextBlock
            {
                Text       = UiStrings.MoreOpenFast(),
                FontSize   = 11,
                Foreground = FormKit.MutedBrush(),
                Margin     = new Thickness(0, 1, 0, 0)
            };
            titleStack.Children.Add(_txtSubtitle);
            Grid.SetColumn(titleStack, 0);
            _headerGrid.Children.Add(titleStack);

            // Focusable = false keeps keyboard focus where it was when the button is clicked.
            BtnCloseHeader = new Button { Content = UiStrings.CloseGlyph(), Width = 28, Height = 28, Focusable = false };
            RalveDor.AppForms.Invoice.InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(BtnCloseHeader,
                new SolidColorBrush(Color.FromRgb(243, 244, 246)),
                new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                new SolidColorBrush(Color.FromRgb(209, 213, 219)),
                FormKit.MutedBrush(), 14, new Thickness(0));
            BtnCloseHeader.Click += (s, e) => CloseRequested?.Invoke();
            Grid.SetColumn(BtnCloseHeader, 1);
            _headerGrid.Children.Add(BtnCloseHeader);

            headerStack.Children.Add(_headerGrid);
            // Margin set here for the first build; AdaptForViewport overwrites it with the tight
            // or normal value.
            _sepTop = MakeSep(); _sepTop.Margin = new Thickness(0, 0, 0, 10);
            headerStack.Children.Add(_sepTop);
            Grid.SetRow(headerStack, 0);
            grid.Children.Add(headerStack);

            var content = new StackPanel();

            // ── إعدادات العملية ───────────────────────────
            _secTitleSettings = MakeSecTitle(UiStrings.MoreSettingsSection());
            content.Children.Add(_secTitleSettings);

            // Columns 1.15*, 10 DIP gutter, 0.85*; rows auto, 8 DIP gap, auto. At width 410 with
            // no scrollbar the content is 410-12-2-32 = 364, leaving 354 to split: about 204 for
            // currency and 150 for the rate.
            _gridSettings = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            _gridSettings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            _gridSettings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            _gridSettings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.85, GridUnitType.Star) });
            _gridSettings.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _gridSettings.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            _gridSettings.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            CboCostCenter = MakeCombo();
            _borderCost   = InvoiceProWpfThemeHelper.WrapWithRoundedBorder(CboCostCenter, 7, 32);
            var costPanel = MakeLabeledField(UiStrings.FieldCostCenter(), _borderCost);
            // Cost center spans all three columns of row 0; currency and rate share row 2.
            Grid.SetRow(costPanel, 0); Grid.SetColumn(costPanel, 0); Grid.SetColumnSpan(costPanel, 3);
            _gridSettings.Children.Add(costPanel);

            CboCurrency  = MakeCombo();
            _borderCurr  = InvoiceProWpfThemeHelper.WrapWithRoundedBorder(CboCurrency, 7, 32);
            var currPanel = MakeLabeledField(UiStrings.FieldCurrency(), _borderCurr);
            Grid.SetRow(currPanel, 2); Grid.SetColumn(currPanel, 0);
            _gridSettings.Children.Add(currPanel);

            // MakeTextBox puts its argument into Text, so the box starts holding that string as
            // real content, and TxtExchangeRate.Text returns it until the user edits it.
            TxtExchangeRate = MakeTextBox(UiStrings.Rate());
            // Numbers read left to right inside the right-to-left panel.
            TxtExchangeRate.FlowDirection = FlowDirection.LeftToRight;
            TxtExchangeRate.TextAlignment = TextAlignment.Center;
            TxtExchangeRate.ToolTip = UiStrings.RateHint();
            _borderExchangeRate = InvoiceProWpfThemeHelper.WrapWithRoundedBorder(TxtExchangeRate, 7, 32);
            var ratePanel = MakeLabeledField(UiStrings.ExchangeRateLabel(), _borderExchangeRate);
            Grid.SetRow(ratePanel, 2); Grid.SetColumn(ratePanel, 2);
            _gridSettings.Children.Add(ratePanel);

            content.Children.Add(_gridSettings);

            // خيار الطباعة التلقائية
            ChkPrintAfterSave = new CheckBox
            {
                Content                = UiStrings.MorePrintAfterSave(),
                FontFamily             = FormKit.UiFont(),
                FontSize               = 11.5,
                Foreground             = FormKit.TextBrush(),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip                = UiStrings.MorePrintAfterSaveHint(),
            };
            // Gives the checkbox the same rounded frame style as the inputs; AdaptForViewport
            // adjusts only its padding.
            _borderPrintPref = new Border
            {
                Background      = FormKit.SoftBackgroundBrush(),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(7),
                Padding         = new Thickness(10, 6, 10, 6),
                Margin          = new Thickness(0, 0, 0, 8),
                Child           = ChkPrintAfterSave,
            };
            content.Children.Add(_borderPrintPref);

            _sepMid1 = MakeSep(); _sepMid1.Margin = new Thickness(0, 2, 0, 10);
            content.Children.Add(_sepMid1);

            // ── حقول للتواصل ──────────────────────────────
            _secTitleContact = MakeSecTitle(UiStrings.MoreContactSection());
            content.Children.Add(_secTitleContact);

            // Two equal star columns with a 10 DIP gutter, one row, phone in column 0 and address
            // in column 2.
            _gridContact = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            _gridContact.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _gridContact.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            _gridContact.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // As with the rate, the initial string becomes the box's Text, not a hint.
            TxtPhone     = MakeTextBox(UiStrings.EmptyValueText());
            _borderPhone = InvoiceProWpfThemeHelper.WrapWithRoundedBorder(TxtPhone, 7, 32);
            var phonePanel = MakeLabeledField(UiStrings.Phone(), _borderPhone);
            Grid.SetColumn(phonePanel, 0);
            _gridContact.Children.Add(phonePanel);

            TxtAddress     = MakeTextBox(UiStrings.EmptyValueText());
            _borderAddress = InvoiceProWpfThemeHelper.WrapWithRoundedBorder(TxtAddress, 7, 32);
            var addrPanel  = MakeLabeledField(UiStrings.Address(), _borderAddress);
            Grid.SetColumn(addrPanel, 2);
            _gridContact.Children.Add(addrPanel);

            content.Children.Add(_gridContact);

            // ── إجراءات ───────────────────────────────────
            _sepMid2 = MakeSep(); _sepMid2.Margin = new Thickness(0, 4, 0, 10);
            content.Children.Add(_sepMid2);

            _secTitleActions = MakeSecTitle(UiStrings.MoreActionsSection());
            content.Children.Add(_secTitleActions);

            // Three columns (star, 10 DIP, star) and three rows; RefreshActionsLayout opens or
            // closes the row 1 spacer.
            _gridActions = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            _gridActions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _gridActions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            _gridActions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _gridActions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _gridActions.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            _gridActions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // No row or column is set here; RefreshActionsLayout places all three action buttons.
            BtnProfits = MakeActionButton(
                UiStrings.ProfitsReport(),
                new SolidColorBrush(Color.FromRgb(254, 243, 199)),
                new SolidColorBrush(Color.FromRgb(253, 230, 138)),
                new SolidColorBrush(Color.FromRgb(180, 83, 9)));
            BtnProfits.Click += (s, e) => ProfitsClicked?.Invoke();
            _gridActions.Children.Add(BtnProfits);

            BtnAttachment = MakeActionButton(
                UiStrings.InvoiceAttachment(),
                new SolidColorBrush(Color.FromRgb(239, 246, 255)),
                new SolidColorBrush(Color.FromRgb(219, 234, 254)),
                FormKit.PrimaryBrush());
            BtnAttachment.Click += (s, e) => AttachmentClicked?.Invoke();
            _gridActions.Children.Add(BtnAttachment);

            BtnSuspendedSales = MakeActionButton(
                UiStrings.SuspendedSalesMenuCaption(),
                new SolidColorBrush(Color.FromRgb(254, 242, 242)),
                new SolidColorBrush(Color.FromRgb(254, 226, 226)),
                new SolidColorBrush(Color.FromRgb(185, 28, 28)));
            BtnSuspendedSales.Click += (s, e) => SuspendedSalesClicked?.Invoke();
            _gridActions.Children.Add(BtnSuspendedSales);

            BtnVirtualKeyboard = MakeActionButton(
                UiStrings.VirtualKeyboardPanel(),
                new SolidColorBrush(Color.FromRgb(243, 244, 246)),
                new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                FormKit.TextBrush());
            // Starts collapsed; its click still raises VirtualKeyboardClicked.
            BtnVirtualKeyboard.Visibility = Visibility.Collapsed;
            BtnVirtualKeyboard.Click += (s, e) => VirtualKeyboardClicked?.Invoke();

            BtnClose = new Button { Content = UiStrings.Close(), Height = 34, Visibility = Visibility.Collapsed };
            BtnClose.Click += (s, e) => CloseRequested?.Invoke();
            // Places the buttons before first display. A new Button is Visible by default, so the
            // two-row layout applies until the host hides BtnProfits.
            RefreshActionsLayout();

            content.Children.Add(_gridActions);

            // With horizontal scrolling disabled the content is measured to the card's width.
            // PanningMode lets touch drags scroll vertically.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                PanningMode                   = PanningMode.VerticalOnly,
                Content                       = content
            };
            Grid.SetRow(scroll, 1);
            grid.Children.Add(scroll);

            _cardBorder.Child = grid;
            // The card is the control's only content; the control's own background stays
            // transparent around it.
            Content = _cardBorder;
        }

        // ── Helpers ────────────────────────────────────
        private static StackPanel MakeLabeledField(string label, FrameworkElement field)
        {
            // Label above field, with a 2.5 DIP gap between them.
            return new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text       = label,
                        FontSize   = 11,
                        Foreground = FormKit.MutedBrush(),
                        Margin     = new Thickness(0, 0, 0, 2.5)
                    },
                    field
                }
            };
        }

        /// <summary>
        /// A 1 DIP line; each call makes a new instance, because a WPF element can have only one
        /// parent.
        /// </summary>
        private static Border MakeSep() => new Border
        {
            Height     = 1,
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249))
        };

        private static TextBlock MakeSecTitle(string text) => new TextBlock
        {
            Text       = text,
            FontWeight = FontWeights.Bold,
            FontSize   = 12,
            Foreground = FormKit.TextBrush(),
            Margin     = new Thickness(0, 0, 0, 8)
        };

        /// <summary>
        /// Transparent and borderless because the rounded wrapper draws the frame; 28 high so it
        /// fits inside the 32 DIP wrapper.
        /// </summary>
        private static ComboBox MakeCombo() => new ComboBox
        {
            Height                   = 28,
            FontFamily               = FormKit.UiFont(),
            FontSize                 = 11.5,
            Background               = Brushes.Transparent,
            BorderThickness          = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center
        };

        /// <summary>
        /// Same chrome-less look as MakeCombo, with 6 DIP side padding for the text.
        /// </summary>
        private static TextBox MakeTextBox(string placeholder) => new TextBox
        {
            Text                     = placeholder,
            Height                   = 28,
            FontFamily               = FormKit.UiFont(),
            FontSize                 = 11.5,
            Background               = Brushes.Transparent,
            BorderThickness          = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding                  = new Thickness(6, 0, 6, 0)
        };

        private static Button MakeActionButton(string content, Brush normal, Brush hover, Brush fg)
        {
            var btn = new Button { Content = content, Height = 34, Focusable = false };
            // The hover brush fills two brush slots here, while the header close button passes
            // three distinct greys.
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(btn,
                normal, hover, hover, fg, 7, new Thickness(10, 0, 10, 0));
            return btn;
        }
    }
}
