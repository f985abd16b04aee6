/*
 * A WPF footer for the invoice window that builds its two rows in code: a totals and action-button
 * row, then a row of option checkboxes and clickable shortcut badges. The host reads the exposed
 * controls and subscribes to the plain Action events, which the internal click handlers re-raise
 * with no arguments. Sizing runs through one path: the constructor, Loaded, SizeChanged and
 * RefreshSectorVisibility all call AdaptForViewport, which sets the height flag and then
 * ApplyAdaptiveLayout. ApplyAdaptiveLayout maps width and height to a cached mode number and
 * rewrites sizes, labels and badge visibility only when that number changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// فوتر WPF لنافذة الفاتورة الاحترافية: صف الإجماليات وأزرار الإجراءات، ثم صف الخيارات وشارات الاختصارات.
    /// </summary>
    public class InvoiceProBottomWpfSurface : UserControl
    {
        /// <summary>
        /// Holds one badge's controls together with its text variants, so ApplyAdaptiveLayout can
        /// switch each badge between its full, medium and short forms without rebuilding it.
        /// </summary>
        private sealed class ShortcutBadgeItem
        {
            public Border? Border;
            public TextBlock? KeyBlock;
            public TextBlock? DescBlock;
            /// <summary>
            /// The value raised through ShortcutBadgeClicked, and the value ApplyAdaptiveLayout
            /// compares when deciding whether to hide the shift badge.
            /// </summary>
            public string? ActionKey;
            /// <summary>
            /// FullKey is shown in the Wide and Standard tiers, and ShortKey in the Compact and
            /// Narrow tiers (tier 2 and above).
            /// </summary>
            public string FullKey = string.Empty;
            public string ShortKey = string.Empty;
            /// <summary>
            /// FullDesc is used in tier 0, MediumDesc in tier 1, and ShortDesc in tiers 2 and 3.
            /// </summary>
            public string FullDesc = string.Empty;
            public string MediumDesc = string.Empty;
            public string ShortDesc = string.Empty;
            /// <summary>
            /// When set, the badge collapses whenever the available width is under 1380.
            /// </summary>
            public bool HideWhenNarrow;
        }

        /// <summary>
        /// The two total cards, their inner stacks and their title blocks are kept as fields so the
        /// adaptive layout can resize them and switch them between vertical and side-by-side forms.
        /// </summary>
        private Border? _cardTotal;
        private Border? _cardPrev;
        private StackPanel? _stackTotalInner;
        private StackPanel? _stackPrevInner;
        private TextBlock? _lblTotalTitle;
        private TextBlock? _lblPrevTitle;
        /// <summary>
        /// The last applied mode, equal to tier * 2 + compact-height bit (0..7). A value of -1
        /// means nothing is cached, so the next ApplyAdaptiveLayout call always runs in full.
        /// </summary>
        private int _lastBottomLayoutMode = -1;
        /// <summary>
        /// The top grid and the bottom grid are kept so their margins and gap column can be retuned
        /// per tier.
        /// </summary>
        private Grid? _mainGrid;
        private Grid? _bottomRowGrid;
        /// <summary>
        /// True when the work area is shorter than 800 DIP. A change in this flag clears the mode
        /// cache.
        /// </summary>
        private bool _isCompactHeight;

        /// <summary>
        /// Starts true, so the shift badge and F10 handling are active until
        /// RefreshSectorVisibility reads the real value.
        /// </summary>
        private bool _shiftUiVisible = true;

        /// <summary>
        /// Badges in the order they were created. This matches their order in the WrapPanel.
        /// </summary>
        private readonly List<ShortcutBadgeItem> _shortcutBadgeItems = new List<ShortcutBadgeItem>();

        /// <summary>
        /// Holds both rows and becomes the control's Content. It is assigned only in BuildUi.
        /// </summary>
        public StackPanel RootStack { get; private set; } = null!;

        /// <summary>
        /// Net invoice amount. SetTotalsSummary writes it, and ApplyAdaptiveLayout resizes it.
        /// </summary>
        public TextBlock TxtTotalInvoice { get; private set; } = null!;

        /// <summary>رصيد سابق للعميل — داخل بطاقة زرقاء.</summary>
        public TextBlock TxtPrevBalance { get; private set; } = null!;

        /// <summary>شريط «تفاصيل الفاتورة»: إجمالي صافٍ وتفصيل لكل قسم (ملخص).</summary>
        public Border CardBreakdownPill { get; private set; } = null!;

        /// <summary>
        /// The text inside CardBreakdownPill. It trims with an ellipsis at a tier-dependent
        /// MaxWidth.
        /// </summary>
        public TextBlock TxtBreakdownSummary { get; private set; } = null!;

        /// <summary>زر «إنشاء أقساط» — يبدأ مخفياً ويظهر عند تفعيل «مقسط».</summary>
        public Button BtnInstallments { get; private set; } = null!;

        /// <summary>
        /// The action buttons are exposed so the host can change them directly. Their clicks reach
        /// the host only through the matching events below.
        /// </summary>
        public Button BtnHold { get; private set; } = null!;

        public Button BtnDelete { get; private set; } = null!;

        public Button BtnSave { get; private set; } = null!;

        public Button BtnNew { get; private set; } = null!;

        /// <summary>مقسط — يُظهر زر «إنشاء أقساط» عند التفعيل ويخفيه عند الإلغاء.</summary>
        public CheckBox ChkInstallments { get; private set; } = null!;

        /// <summary>شامل الضريبة.</summary>
        public CheckBox ChkTaxIncluded { get; private set; } = null!;

        public CheckBox ChkQuickCash { get; private set; } = null!;

        /// <summary>طباعة بعد الحفظ — مفعّل افتراضياً.</summary>
        public CheckBox ChkPrint { get; private set; } = null!;

        /// <summary>إرسال الفاتورة عبر واتساب — غير مفعّل افتراضياً.</summary>
        public CheckBox ChkShareWhatsApp { get; private set; } = null!;

        /// <summary>
        /// Each event is raised with no arguments by the matching button's Click handler. If no one
        /// subscribes, the click does nothing.
        /// </summary>
        public event Action? InstallmentsClicked;

        public event Action? HoldClicked;

        public event Action? DeleteClicked;

        public event Action? SaveClicked;

        public event Action? NewClicked;

        /// <summary>
        /// عند النقر على بطاقة «رصيد سابق».
        /// </summary>
        public event Action? PrevBalanceClicked;

        /// <summary>شارات الاختصار — يُمرَّر مفتاح الإجراء الخاص بالشارة.</summary>
        public event Action<string>? ShortcutBadgeClicked;

        /// <summary>
        /// Sets the surface-wide styling, hooks the key handler, builds the tree, and applies a
        /// first layout before the control is measured.
        /// </summary>
        public InvoiceProBottomWpfSurface()
        {
            // Mirrors all layout, so grid column 0 (the totals) is drawn on the right and column 2
            // (the buttons) on the left.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));

            // Hooked at the surface level, so F10 is caught while focus is in any child control
            // here.
            PreviewKeyDown += OnShortcutBadgePreviewKeyDown;
            // Must run before RefreshSectorVisibility, because the layout pass writes to the
            // controls BuildUi creates.
            BuildUi();
            RefreshSectorVisibility();
        }

        /// <summary>
        /// Re-reads the shift-UI flag and forces a full relayout, so the shift badge's visibility
        /// follows the new flag even if the size has not changed.
        /// </summary>
        public void RefreshSectorVisibility()
        {
            _shiftUiVisible = InvoiceProHeaderWpfSurface.ComputeShiftUiVisible();
            // Clearing the cache is required here: if the flag changes while width and height stay
            // the same, the mode number would match and ApplyAdaptiveLayout would return early.
            _lastBottomLayoutMode = -1;
            double viewportH = SystemParameters.WorkArea.Height;
            // ActualWidth is 0 before the first measure, so 1366 is used instead. That maps to
            // tier 1, and because 1366 < 1380, the narrow-hide badges start collapsed.
            AdaptForViewport(ActualWidth > 0 ? ActualWidth : 1366, viewportH);
        }

        /// <summary>
        /// Updates the totals cards and the breakdown pill. The null checks cover calls made before
        /// BuildUi has assigned the controls.
        /// </summary>
        public void SetTotalsSummary(string netText, string prevBalanceText, string? breakdownText = null, string? breakdownTooltip = null)
        {
            if (TxtTotalInvoice != null)
            {
                // A null, empty or whitespace amount shows the localized zero text instead of a
                // blank card. The same rule applies to the previous balance below.
                TxtTotalInvoice.Text = string.IsNullOrWhiteSpace(netText)
                    ? InvoiceProLanguageManager.T("num0")
                    : netText;
            }

            if (TxtPrevBalance != null)
            {
                TxtPrevBalance.Text = string.IsNullOrWhiteSpace(prevBalanceText)
                    ? InvoiceProLanguageManager.T("num0")
                    : prevBalanceText;
            }

            if (CardBreakdownPill != null && TxtBreakdownSummary != null)
            {
                // The pill is visible only when breakdownText has non-whitespace content. For
                // example, passing null or "  " collapses it even if a tooltip is given.
                bool show = !string.IsNullOrWhiteSpace(breakdownText);
                TxtBreakdownSummary.Text = breakdownText ?? string.Empty;
                // The dedicated tooltip wins when it is non-blank. Otherwise the summary text
                // itself becomes the tooltip.
                CardBreakdownPill.ToolTip = !string.IsNullOrWhiteSpace(breakdownTooltip) ? breakdownTooltip : breakdownText;
                CardBreakdownPill.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Entry point for all resizing. It sets the height flag first, then runs the width-based
        /// layout.
        /// </summary>
        public void AdaptForViewport(double availWidth, double workAreaHeightDip)
        {
            // Zero or negative heights count as not compact, so an unknown height keeps the
            // full-height layout. For example, 768 gives compact and 900 does not.
            bool newCompact = workAreaHeightDip > 0 && workAreaHeightDip < 800;
            // Flipping compactness clears the cached mode, although the mode number already
            // includes the height bit.
            if (newCompact != _isCompactHeight)
            {
                _isCompactHeight = newCompact;
                _lastBottomLayoutMode = -1;
            }
            // Falls back first to ActualWidth and then to 1366 when the given width is not
            // positive. SizeChanged relies on this when it passes 0.
            ApplyAdaptiveLayout(availWidth > 0 ? availWidth : (ActualWidth > 0 ? ActualWidth : 1366));
        }

        /// <summary>
        /// Builds a top-to-bottom gradient: start point (0,0) and end point (0,1) in relative
        /// coordinates. It is used for button faces and hover faces.
        /// </summary>
        private static LinearGradientBrush VerticalBrush(Color a, Color b)
        {
            return new LinearGradientBrush(a, b, new Point(0, 0), new Point(0, 1));
        }

        /// <summary>
        /// Creates every control once, with the full-width defaults. ApplyAdaptiveLayout later
        /// overwrites most sizes, labels and margins.
        /// </summary>
        private void BuildUi()
        {
            RootStack = new StackPanel
            {
                Margin = new Thickness(12, 6, 12, 4),
                VerticalAlignment = VerticalAlignment.Top
            };

            // Auto | Star | Auto columns: the totals and the buttons keep their natural width, and
            // the middle star column absorbs any spare space between them.
            _mainGrid = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            _mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // إجماليات في يمين بعضها (الإجمالي | شريط التفصيل)
            var totalsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // بطاقة الإجمالي
            _cardTotal = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(220, 252, 231)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(134, 239, 172)),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 4, 14, 4),
                MinWidth = 136,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // The title sits above the value for now. The adaptive layout turns this stack
            // horizontal in highly compact modes.
            _stackTotalInner = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            _lblTotalTitle = new TextBlock
            {
                Text = InvoiceProLanguageManager.T("numInvoiceAmount"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // LeftToRight keeps the digits and separators of the amount in reading order inside
            // the mirrored surface. The same applies to the previous balance.
            TxtTotalInvoice = new TextBlock
            {
                Text = InvoiceProLanguageManager.T("num0"),
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                FlowDirection = FlowDirection.LeftToRight,
                Foreground = new SolidColorBrush(Color.FromRgb(21, 128, 61)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 1, 0, 0)
            };
            _stackTotalInner.Children.Add(_lblTotalTitle);
            _stackTotalInner.Children.Add(TxtTotalInvoice);
            _cardTotal.Child = _stackTotalInner;
            totalsRow.Children.Add(_cardTotal);

            // شريط التفصيل
            TxtBreakdownSummary = new TextBlock
            {
                Text = string.Empty,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14)),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 340
            };
            // Starts collapsed. Only SetTotalsSummary with non-blank breakdown text makes it
            // visible.
            CardBreakdownPill = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(254, 243, 199)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(252, 211, 77)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Child = TxtBreakdownSummary
            };
            // Added between the two cards, so the horizontal order is total card, breakdown pill,
            // previous-balance card.
            totalsRow.Children.Add(CardBreakdownPill);

            // بطاقة الرصيد السابق — زرقاء، كبيرة الخط.
            _cardPrev = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(224, 242, 254)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(125, 211, 252)),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 4, 14, 4),
                MinWidth = 136
            };
            _stackPrevInner = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            _lblPrevTitle = new TextBlock
            {
                Text = InvoiceProLanguageManager.T("prevBalance"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(7, 89, 133)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            TxtPrevBalance = new TextBlock
            {
                Text = InvoiceProLanguageManager.T("num0"),
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                FlowDirection = FlowDirection.LeftToRight,
                Foreground = new SolidColorBrush(Color.FromRgb(3, 105, 161)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 1, 0, 0)
            };
            _stackPrevInner.Children.Add(_lblPrevTitle);
            _stackPrevInner.Children.Add(TxtPrevBalance);
            _cardPrev.Child = _stackPrevInner;
            // The hand cursor and tooltip mark the card as clickable. Its mouse-up raises
            // PrevBalanceClicked.
            _cardPrev.Cursor = Cursors.Hand;
            _cardPrev.ToolTip = InvoiceProLanguageManager.T("invProHdrTtfaslalrsidalsabq");
            _cardPrev.MouseLeftButtonUp += OnCardPrevMouseLeftButtonUp;
            totalsRow.Children.Add(_cardPrev);

            // The totals go in the first Auto column, and the actions in the third.
            Grid.SetColumn(totalsRow, 0);
            _mainGrid.Children.Add(totalsRow);

            var actionsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // New has no leading margin because it comes first in its row. Each later button gets
            // an 8 DIP start margin, which drops to 5 in compact tiers.
            BtnNew = new Button
            {
                Content = InvoiceProLanguageManager.T("cmdNew"),
                Height = 42,
                MinWidth = 104,
                ToolTip = InvoiceProLanguageManager.T("invProHdrTtBtnNew")
            };
            // Arguments in order: button, normal fill, hover fill, border brush, text brush,
            // corner radius, padding. The other buttons repeat this call with their own colors.
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnNew,
                VerticalBrush(Color.FromRgb(14, 165, 233), Color.FromRgb(2, 132, 199)),
                VerticalBrush(Color.FromRgb(56, 189, 248), Color.FromRgb(14, 165, 233)),
                new SolidColorBrush(Color.FromRgb(3, 105, 161)),
                Brushes.White,
                8,
                new Thickness(14, 0, 14, 0));
            // Each button's Click goes through a private handler that only re-raises the matching
            // public event.
            BtnNew.Click += OnBtnNewClick;
            actionsRow.Children.Add(BtnNew);

            BtnSave = new Button
            {
                Content = InvoiceProLanguageManager.T("cmdSave"),
                Height = 42,
                MinWidth = 132,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = InvoiceProLanguageManager.T("invProHdrTtBtnSave")
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnSave,
                VerticalBrush(Color.FromRgb(34, 197, 94), Color.FromRgb(22, 163, 74)),
                VerticalBrush(Color.FromRgb(74, 222, 128), Color.FromRgb(34, 197, 94)),
                new SolidColorBrush(Color.FromRgb(21, 128, 61)),
                Brushes.White,
                8,
                new Thickness(16, 0, 16, 0));
            BtnSave.Click += OnBtnSaveClick;
            actionsRow.Children.Add(BtnSave);

            BtnDelete = new Button
            {
                Content = InvoiceProLanguageManager.T("cmdDelete"),
                Height = 42,
                MinWidth = 108,
                Margin = new Thickness(8, 0, 0, 0)
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnDelete,
                VerticalBrush(Color.FromRgb(239, 68, 68), Color.FromRgb(220, 38, 38)),
                VerticalBrush(Color.FromRgb(248, 113, 113), Color.FromRgb(239, 68, 68)),
                new SolidColorBrush(Color.FromRgb(185, 28, 28)),
                Brushes.White,
                8,
                new Thickness(14, 0, 14, 0));
            BtnDelete.Click += OnBtnDeleteClick;
            actionsRow.Children.Add(BtnDelete);

            BtnHold = new Button
            {
                Content = InvoiceProLanguageManager.T("hold"),
                Height = 42,
                MinWidth = 104,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = InvoiceProLanguageManager.T("invProHdrTtBtnHold")
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnHold,
                VerticalBrush(Color.FromRgb(249, 115, 22), Color.FromRgb(234, 88, 12)),
                VerticalBrush(Color.FromRgb(251, 146, 60), Color.FromRgb(249, 115, 22)),
                new SolidColorBrush(Color.FromRgb(194, 65, 12)),
                Brushes.White,
                8,
                new Thickness(14, 0, 14, 0));
            BtnHold.Click += OnBtnHoldClick;
            actionsRow.Children.Add(BtnHold);

            // زر إنشاء أقساط — مخفي افتراضياً، يظهر عند تفعيل ChkInstallments
            BtnInstallments = new Button
            {
                Content = InvoiceProLanguageManager.T("invProHdrBtnInstallments"),
                Height = 42,
                MinWidth = 110,
                Margin = new Thickness(8, 0, 0, 0),
                Visibility = Visibility.Collapsed
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                BtnInstallments,
                VerticalBrush(Color.FromRgb(99, 102, 241), Color.FromRgb(79, 70, 229)),
                VerticalBrush(Color.FromRgb(129, 140, 248), Color.FromRgb(99, 102, 241)),
                new SolidColorBrush(Color.FromRgb(67, 56, 202)),
                Brushes.White,
                8,
                new Thickness(14, 0, 14, 0));
            BtnInstallments.Click += OnBtnInstallmentsClick;
            actionsRow.Children.Add(BtnInstallments);

            // Column 2 is the Auto column at the far edge, after the star column.
            Grid.SetColumn(actionsRow, 2);
            _mainGrid.Children.Add(actionsRow);
            // The top grid is added first, so it renders above the options and badges row.
            RootStack.Children.Add(_mainGrid);

            // Auto | fixed gap | Star: the checkboxes keep their width, and the badges wrap within
            // the remaining space.
            _bottomRowGrid = new Grid { Margin = new Thickness(0, 0, 0, 1) };
            _bottomRowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The gap width is rewritten per tier: 12 in tier 0, 10 in tier 1, and 6 in tiers 2
            // and 3.
            _bottomRowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            _bottomRowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var checkboxesRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // AddCheckBox only creates the checkbox. Each one is then added to the row in this
            // order, and the same order is used for the per-tier restyling loop.
            ChkInstallments = AddCheckBox(InvoiceProLanguageManager.T("numInstallment"));
            // Checked and Unchecked drive BtnInstallments' visibility. The button starts
            // collapsed, which matches the unchecked default.
            ChkInstallments.Checked += OnInstallmentCheckboxChecked;
            ChkInstallments.Unchecked += OnInstallmentCheckboxUnchecked;
            checkboxesRow.Children.Add(ChkInstallments);
            ChkTaxIncluded = AddCheckBox(InvoiceProLanguageManager.T("taxIncluded"));
            checkboxesRow.Children.Add(ChkTaxIncluded);
            ChkQuickCash = AddCheckBox(InvoiceProLanguageManager.T("numCash"));
            checkboxesRow.Children.Add(ChkQuickCash);
            ChkPrint = AddCheckBox(InvoiceProLanguageManager.T("chkPrintAfterSave"));
            // Starts checked, while the share option below starts unchecked.
            ChkPrint.IsChecked = true;
            checkboxesRow.Children.Add(ChkPrint);
            ChkShareWhatsApp = AddCheckBox(InvoiceProLanguageManager.T("invProHdrChkWhatsAppInvoice"));
            ChkShareWhatsApp.IsChecked = false;
            ChkShareWhatsApp.ToolTip = InvoiceProLanguageManager.T("invProHdrTtChkWhatsAppInvoice");
            checkboxesRow.Children.Add(ChkShareWhatsApp);

            Grid.SetColumn(checkboxesRow, 0);
            _bottomRowGrid.Children.Add(checkboxesRow);

            // A WrapPanel lets the badges flow onto extra lines when the Star column is narrower
            // than their total width.
            var badgesWrap = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Arguments in order: action key, full key, short key, full, medium and short
            // descriptions, and the narrow-hide flag. Every call passes the same text for the
            // action key and the full key.
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("pointsIdentifier"), InvoiceProLanguageManager.T("pointsIdentifier"), InvoiceProLanguageManager.T("pointsIdentifier"), InvoiceProLanguageManager.T("invProHdrBadgeNewInvoice"), InvoiceProLanguageManager.T("invProHdrSB1"), InvoiceProLanguageManager.T("invProHdrSB1"), hideWhenNarrow: true);
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("custSupp"), InvoiceProLanguageManager.T("custSupp"), InvoiceProLanguageManager.T("custSupp"), InvoiceProLanguageManager.T("للبحث والتعديل"), InvoiceProLanguageManager.T("للبحث"), InvoiceProLanguageManager.T("للبحث"), hideWhenNarrow: false);
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("ctrlF"), InvoiceProLanguageManager.T("ctrlF"), InvoiceProLanguageManager.T("ctrlF"), InvoiceProLanguageManager.T("invProHdrBadgeSaveCtrlS"), InvoiceProLanguageManager.T("invProHdrCtrlS2"), InvoiceProLanguageManager.T("invProHdrCtrlS2"), hideWhenNarrow: true);
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("f8"), InvoiceProLanguageManager.T("f8"), InvoiceProLanguageManager.T("f8"), InvoiceProLanguageManager.T("كل الرموز"), InvoiceProLanguageManager.T("بحث"), InvoiceProLanguageManager.T("بحث"), hideWhenNarrow: false);
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("f7"), InvoiceProLanguageManager.T("f7"), InvoiceProLanguageManager.T("f7"), InvoiceProLanguageManager.T("تحديد بمسح الباركود"), InvoiceProLanguageManager.T("باركود"), InvoiceProLanguageManager.T("باركود"), hideWhenNarrow: false);
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("f5"), InvoiceProLanguageManager.T("f5"), InvoiceProLanguageManager.T("f5"), InvoiceProLanguageManager.T("invProHdrBadgeFromInventory"), InvoiceProLanguageManager.T("invProHdrFromStore2"), InvoiceProLanguageManager.T("invProHdrFromStore2"), hideWhenNarrow: false);
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("f6"), InvoiceProLanguageManager.T("f6"), InvoiceProLanguageManager.T("f6"), InvoiceProLanguageManager.T("بحث بالاسم (خيارات مفلترة)"), InvoiceProLanguageManager.T("بحث"), InvoiceProLanguageManager.T("بحث"), hideWhenNarrow: false);
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("f3"), InvoiceProLanguageManager.T("f3"), InvoiceProLanguageManager.T("f3"), InvoiceProLanguageManager.T("وضع السداد"), InvoiceProLanguageManager.T("بسداد"), InvoiceProLanguageManager.T("بسداد"), hideWhenNarrow: false);
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("f4"), InvoiceProLanguageManager.T("f4"), InvoiceProLanguageManager.T("f4"), InvoiceProLanguageManager.T("وضع توريد النقاط"), InvoiceProLanguageManager.T("بتوريد النقاط"), InvoiceProLanguageManager.T("بتوريد النقاط"), hideWhenNarrow: false);
            // The only badge whose visibility also depends on _shiftUiVisible. ApplyAdaptiveLayout
            // finds it by comparing ActionKey with this same text.
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("shift_f9"), InvoiceProLanguageManager.T("shift_f9"), InvoiceProLanguageManager.T("shift_f9"), InvoiceProLanguageManager.T("S9"), InvoiceProLanguageManager.T("شيفت"), InvoiceProLanguageManager.T("شيفت"), hideWhenNarrow: false);
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("shift_f5"), InvoiceProLanguageManager.T("shift_f5"), InvoiceProLanguageManager.T("shift_f5"), InvoiceProLanguageManager.T("S7"), InvoiceProLanguageManager.T("توثيق صرف"), InvoiceProLanguageManager.T("توثيق"), hideWhenNarrow: true);
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("shift_f10"), InvoiceProLanguageManager.T("shift_f10"), InvoiceProLanguageManager.T("shift_f10"), InvoiceProLanguageManager.T("بحث بالسعر"), InvoiceProLanguageManager.T("بحث بالسعر"), InvoiceProLanguageManager.T("sPrice"), hideWhenNarrow: false);
            // The only badge whose short key differs from its full key, so its key text changes in
            // tiers 2 and 3.
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("f6excl"), InvoiceProLanguageManager.T("f6excl"), InvoiceProLanguageManager.T("f6+"), InvoiceProLanguageManager.T("بحث باستثناء الغير مسمى"), InvoiceProLanguageManager.T("النسخة المفلترة"), InvoiceProLanguageManager.T("النسخة المفلترة"), hideWhenNarrow: true);
            AddShortcutBadge(badgesWrap, InvoiceProLanguageManager.T("shift_f4"), InvoiceProLanguageManager.T("shift_f4"), InvoiceProLanguageManager.T("shift_f4"), InvoiceProLanguageManager.T("chkPrintAfterSave"), InvoiceProLanguageManager.T("chkPrintAfterSave"), InvoiceProLanguageManager.T("invProHdrFromStore2"), hideWhenNarrow: true);

            Grid.SetColumn(badgesWrap, 2);
            _bottomRowGrid.Children.Add(badgesWrap);
            RootStack.Children.Add(_bottomRowGrid);

            // Loaded and SizeChanged are hooked after Content is set. Both re-run AdaptForViewport
            // with the current work-area height.
            Content = RootStack;
            Loaded += Surface_Loaded;
            SizeChanged += Surface_SizeChanged;
        }

        /// <summary>
        /// Maps the width to a tier and skips all work if the combined mode is unchanged. Otherwise
        /// it rewrites every size-dependent property from scratch, so any tier can follow any
        /// other.
        /// </summary>
        private void ApplyAdaptiveLayout(double availW)
        {
            // Guards direct calls. In practice AdaptForViewport never passes a non-positive width
            // because of its fallbacks.
            if (availW <= 0) return;

            // Four-tier bracketing: Wide(0) / Standard(1) / Compact(2) / Narrow(3).
            int tier = availW >= 1620d ? 0
                     : availW >= 1360d ? 1
                     : availW >= 1060d ? 2
                     : 3;

            // Packs the width tier and the height flag into one comparable number. For example,
            // 1400 wide on a 768-high work area gives tier 1, compact, so mode = 1 * 2 + 1 = 3.
            int mode = tier * 2 + (_isCompactHeight ? 1 : 0);
            // Unless the mode changed, nothing below runs. This includes badge visibility and the
            // label texts.
            if (_lastBottomLayoutMode == mode) return;
            _lastBottomLayoutMode = mode;

            // Compact2 covers tiers 2 and 3 (under 1360 wide), and Narrow2 covers only tier 3
            // (under 1060).
            bool isCompact2 = tier >= 2;
            bool isNarrow2  = tier >= 3;
            // A short work area or a narrow width turns each total card into a single line, with a
            // shorter title beside the value.
            bool isHighlyCompact = _isCompactHeight || isNarrow2;

            // The outer and top-grid margins depend only on the height flag, not on the width
            // tier.
            if (RootStack != null)
                RootStack.Margin = _isCompactHeight ? new Thickness(10, 3, 10, 2) : new Thickness(12, 6, 12, 4);

            if (_mainGrid != null)
                _mainGrid.Margin = _isCompactHeight ? new Thickness(0, 0, 0, 2.5) : new Thickness(0, 0, 0, 5);

            if (_bottomRowGrid != null)
                _bottomRowGrid.ColumnDefinitions[1].Width = new GridLength(isCompact2 ? 6 : (tier == 1 ? 10 : 12));

            if (_stackTotalInner != null && _stackPrevInner != null)
            {
                // Vertical orientation stacks the title over the value, and horizontal puts them
                // side by side. Each title gets a 6 DIP trailing margin when they share a line.
                _stackTotalInner.Orientation = isHighlyCompact ? Orientation.Horizontal : Orientation.Vertical;
                _stackPrevInner.Orientation  = isHighlyCompact ? Orientation.Horizontal : Orientation.Vertical;
                if (_lblTotalTitle != null)
                {
                    _lblTotalTitle.Text = isHighlyCompact ? InvoiceProLanguageManager.T("numInvAmount") : InvoiceProLanguageManager.T("numInvoiceAmount");
                    _lblTotalTitle.FontSize = isHighlyCompact ? 10.5 : 11;
                    _lblTotalTitle.Margin = isHighlyCompact ? new Thickness(0, 0, 6, 0) : new Thickness(0);
                }
                if (_lblPrevTitle != null)
                {
                    _lblPrevTitle.Text = isHighlyCompact ? InvoiceProLanguageManager.T("numPrevGraph") : InvoiceProLanguageManager.T("prevBalance");
                    _lblPrevTitle.FontSize = isHighlyCompact ? 10.5 : 11;
                    _lblPrevTitle.Margin = isHighlyCompact ? new Thickness(0, 0, 6, 0) : new Thickness(0);
                }
                if (TxtTotalInvoice != null)
                {
                    // Value text shrinks from 17 to 14.5 whenever the card is single-line.
                    TxtTotalInvoice.FontSize = isHighlyCompact ? 14.5 : 17;
                    TxtTotalInvoice.Margin = isHighlyCompact ? new Thickness(0) : new Thickness(0, 1, 0, 0);
                }
                if (TxtPrevBalance != null)
                {
                    TxtPrevBalance.FontSize = isHighlyCompact ? 14.5 : 17;
                    TxtPrevBalance.Margin = isHighlyCompact ? new Thickness(0) : new Thickness(0, 1, 0, 0);
                }
            }

            if (_cardTotal != null)
            {
                // Minimum card width steps 136 / 114 / 94 for tiers 0-1, 2 and 3. For example,
                // 1100 wide gives tier 2 and a 114 minimum.
                _cardTotal.MinWidth = isNarrow2 ? 94 : (isCompact2 ? 114 : 136);
                // Padding is tightest in highly compact mode, a little larger in tier 2 at full
                // height, and full in tiers 0-1 at full height.
                _cardTotal.Padding = isHighlyCompact ? new Thickness(10, 2.5, 10, 2.5) :
                                     isCompact2 ? new Thickness(10, 3, 10, 3) : new Thickness(14, 4, 14, 4);
            }
            if (_cardPrev != null)
            {
                _cardPrev.MinWidth = isNarrow2 ? 94 : (isCompact2 ? 114 : 136);
                _cardPrev.Padding = isHighlyCompact ? new Thickness(10, 2.5, 10, 2.5) :
                                    isCompact2 ? new Thickness(10, 3, 10, 3) : new Thickness(14, 4, 14, 4);
            }

            if (TxtBreakdownSummary != null)
            {
                // Caps the breakdown text at 210 in tiers 2 and 3, and trims the rest with an
                // ellipsis.
                TxtBreakdownSummary.MaxWidth = isCompact2 ? 210 : 340;
                TxtBreakdownSummary.FontSize = isHighlyCompact ? 10 : 10.5;
            }

            // The gap after each checkbox is 12 / 9 / 6 for tier 0 / tier 1 / tiers 2-3. This
            // matches the grid gap column's steps, except that tier 1 uses 10 there.
            double gapH = isCompact2 ? 6 : (tier == 1 ? 9 : 12);
            // Checkbox text shrinks when either the width tier or the height is compact.
            double cbFont = isCompact2 || _isCompactHeight ? 10.4 : 11.2;

            // Labels swap to shorter texts in tiers 2 and 3. The print option keeps the same label
            // in every tier.
            if (ChkInstallments != null) ChkInstallments.Content = isCompact2 ? InvoiceProLanguageManager.T("inst2") : InvoiceProLanguageManager.T("numInstallment");
            if (ChkTaxIncluded != null) ChkTaxIncluded.Content = isCompact2 ? InvoiceProLanguageManager.T("personnel") : InvoiceProLanguageManager.T("taxIncluded");
            if (ChkQuickCash != null) ChkQuickCash.Content = isCompact2 ? InvoiceProLanguageManager.T("africaK") : InvoiceProLanguageManager.T("numCash");
            if (ChkPrint != null) ChkPrint.Content = InvoiceProLanguageManager.T("chkPrintAfterSave");
            if (ChkShareWhatsApp != null) ChkShareWhatsApp.Content = isCompact2 ? InvoiceProLanguageManager.T("invProHdrChkWaShort") : InvoiceProLanguageManager.T("invProHdrChkWhatsAppInvoice");

            // Applies the shared gap and font to all five checkboxes. Null entries are skipped.
            foreach (var cb in new[] { ChkInstallments, ChkTaxIncluded, ChkQuickCash, ChkPrint, ChkShareWhatsApp })
            {
                if (cb == null) continue;
                cb.Margin = new Thickness(0, 0, gapH, 0);
                cb.FontSize = cbFont;
            }

            // Badge padding has three steps. The largest applies only to tier 0 at full height, so
            // tier 0 on a short screen drops to the tier 1 padding.
            var shortcutPad = tier == 0 && !_isCompactHeight
                ? new Thickness(6.5, 2, 6.5, 2)
                : (tier <= 1 ? new Thickness(5, 1.5, 5, 1.5) : new Thickness(4, 1, 4, 1));
            // Trailing badge margin is 4.5 in tier 0, 3.5 in tier 1, and 2.5 in tiers 2 and 3,
            // with a thinner vertical margin in the last case.
            var shortcutMargin = tier switch { 1 => new Thickness(0, 1, 3.5, 1), 0 => new Thickness(0, 1, 4.5, 1), _ => new Thickness(0, 0.5, 2.5, 0.5) };
            // Badge font is 10.0 / 9.6 / 9.1 for tier 0 / tier 1 / tiers 2-3. This replaces the
            // 9.8 set at creation.
            double shortcutFontSize = tier == 1 ? 9.6 : (tier == 0 ? 10.0 : 9.1);
            // A separate 1380 threshold, independent of the tier boundaries. At 1366 (tier 1),
            // badges marked HideWhenNarrow are collapsed.
            var hideNarrowShortcuts = availW < 1380;

            foreach (var item in _shortcutBadgeItems)
            {
                // When the shift UI is off, the shift badge is collapsed and skipped before any
                // sizing, whatever the width.
                if (string.Equals(item.ActionKey, InvoiceProLanguageManager.T("shift_f9"), StringComparison.OrdinalIgnoreCase) && !_shiftUiVisible)
                {
                    item.Border!.Visibility = Visibility.Collapsed;
                    continue;
                }
                // Each remaining badge is visible unless it is marked HideWhenNarrow and the width
                // is under 1380.
                item.Border!.Visibility = hideNarrowShortcuts && item.HideWhenNarrow
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                item.Border.Padding = shortcutPad;
                item.Border.Margin = shortcutMargin;
                item.KeyBlock!.FontSize = shortcutFontSize;
                item.DescBlock!.FontSize = shortcutFontSize;
                // Key text is short in tiers 2 and 3. Description text has three steps by tier.
                item.KeyBlock.Text  = isCompact2 ? item.ShortKey : item.FullKey;
                item.DescBlock.Text = tier switch { 1 => item.MediumDesc, 0 => item.FullDesc, _ => item.ShortDesc };
                item.KeyBlock.Margin = new Thickness(0, 0, isCompact2 ? 2.5 : 3.5, 0);
            }

            // A short work area forces 32 for all buttons. Otherwise the height is 35 / 38 / 42
            // for tier 3 / tier 2 / tiers 0-1. For example, 1100 wide at full height gives 38.
            double btnH = _isCompactHeight ? 32 : (isNarrow2 ? 35 : (isCompact2 ? 38 : 42));
            if (BtnNew != null)
            {
                // Each button has its own minimum-width ladder by tier. Only BtnNew keeps no start
                // margin.
                BtnNew.MinWidth = isNarrow2 ? 72 : (isCompact2 ? 86 : 104);
                BtnNew.Height = btnH;
            }
            if (BtnSave != null)
            {
                BtnSave.MinWidth = isNarrow2 ? 86 : (isCompact2 ? 106 : 132);
                BtnSave.Height = btnH;
                BtnSave.Margin = new Thickness(isCompact2 ? 5 : 8, 0, 0, 0);
            }
            if (BtnDelete != null)
            {
                BtnDelete.MinWidth = isNarrow2 ? 74 : (isCompact2 ? 88 : 108);
                BtnDelete.Height = btnH;
                BtnDelete.Margin = new Thickness(isCompact2 ? 5 : 8, 0, 0, 0);
            }
            if (BtnHold != null)
            {
                BtnHold.MinWidth = isNarrow2 ? 72 : (isCompact2 ? 86 : 104);
                BtnHold.Height = btnH;
                BtnHold.Margin = new Thickness(isCompact2 ? 5 : 8, 0, 0, 0);
            }
            if (BtnInstallments != null)
            {
                BtnInstallments.MinWidth = isNarrow2 ? 80 : (isCompact2 ? 94 : 110);
                BtnInstallments.Height = btnH;
                BtnInstallments.Margin = new Thickness(isCompact2 ? 5 : 8, 0, 0, 0);
            }
        }

        /// <summary>
        /// Creates a checkbox with the shared font, colour, cursor and a default 12 DIP gap. The
        /// caller inserts it into a panel.
        /// </summary>
        private CheckBox AddCheckBox(string content)
        {
            return new CheckBox
            {
                Content = content,
                FontFamily = FormKit.UiFont(),
                FontSize = 11.2,
                Foreground = FormKit.TextBrush(),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Builds one badge, wires its hover and click behavior, records it in _shortcutBadgeItems
        /// for adaptive updates, and appends it to the given panel.
        /// </summary>
        private void AddShortcutBadge(Panel parent, string actionKey, string fullKey, string shortKey, string fullDesc, string mediumDesc, string shortDesc, bool hideWhenNarrow = false)
        {
            // The tooltip always shows the full key and full description, whatever text the badge
            // currently displays.
            var badge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(5.5, 2, 5.5, 2),
                Margin = new Thickness(0, 1, 3.5, 1),
                Cursor = Cursors.Hand,
                ToolTip = fullKey + InvoiceProLanguageManager.T("numSpaceDash") + fullDesc
            };
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The initial text, sizes and margins are placeholders. The first ApplyAdaptiveLayout
            // replaces the font size, the key text and the description text.
            var keyBlock = new TextBlock
            {
                Text = fullKey,
                FontFamily = FormKit.UiFont(),
                FontSize = 9.8,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                Margin = new Thickness(0, 0, 3.5, 0)
            };
            var descBlock = new TextBlock
            {
                Text = mediumDesc,
                FontFamily = FormKit.UiFont(),
                FontSize = 9.8,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105))
            };
            stack.Children.Add(keyBlock);
            stack.Children.Add(descBlock);
            badge.Child = stack;
            // Hover swaps to highlight colours. MouseLeave restores exactly the colours set at
            // creation.
            badge.MouseEnter += (_, _) =>
            {
                badge.Background = new SolidColorBrush(Color.FromRgb(224, 231, 255));
                badge.BorderBrush = new SolidColorBrush(Color.FromRgb(165, 180, 252));
            };
            badge.MouseLeave += (_, _) =>
            {
                badge.Background = new SolidColorBrush(Color.FromRgb(241, 245, 249));
                badge.BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            };
            // The lambda captures this call's actionKey, so each badge raises its own key.
            badge.MouseLeftButtonUp += (_, _) =>
            {
                ShortcutBadgeClicked?.Invoke(actionKey);
            };
            // Appending here keeps list order equal to creation order.
            _shortcutBadgeItems.Add(new ShortcutBadgeItem
            {
                Border = badge,
                KeyBlock = keyBlock,
                DescBlock = descBlock,
                ActionKey = actionKey,
                FullKey = fullKey,
                ShortKey = shortKey,
                FullDesc = fullDesc,
                MediumDesc = mediumDesc,
                ShortDesc = shortDesc,
                HideWhenNarrow = hideWhenNarrow
            });
            // The badge is added to the panel last, after its state is recorded.
            parent.Children.Add(badge);
        }

        /// <summary>
        /// Lets F10 trigger the same action as the shift badge, as long as the shift UI is enabled.
        /// </summary>
        private void OnShortcutBadgePreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // WPF reports F10 as Key.System with the real key in SystemKey, so both forms are
            // accepted. Modifier keys are not checked.
            if (e.Key != Key.F10 && (e.Key != Key.System || e.SystemKey != Key.F10))
                return;
            // When the shift UI is hidden, the key is left unhandled and continues to other
            // handlers.
            if (!_shiftUiVisible)
                return;
            // Raises the same text the shift badge carries as its ActionKey, so the host handles a
            // key press and a badge click alike.
            ShortcutBadgeClicked?.Invoke(InvoiceProLanguageManager.T("shift_f9"));
            // Marks the key handled so it does not continue to other handlers.
            e.Handled = true;
        }

        /// <summary>
        /// Mouse-up anywhere on the previous-balance card, including its text, raises the event.
        /// </summary>
        private void OnCardPrevMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
        {
            PrevBalanceClicked?.Invoke();
        }

        private void OnBtnNewClick(object? sender, RoutedEventArgs e)
        {
            NewClicked?.Invoke();
        }

        private void OnBtnSaveClick(object? sender, RoutedEventArgs e)
        {
            SaveClicked?.Invoke();
        }

        private void OnBtnDeleteClick(object? sender, RoutedEventArgs e)
        {
            DeleteClicked?.Invoke();
        }

        private void OnBtnHoldClick(object? sender, RoutedEventArgs e)
        {
            HoldClicked?.Invoke();
        }

        private void OnBtnInstallmentsClick(object? sender, RoutedEventArgs e)
        {
            InstallmentsClicked?.Invoke();
        }

        /// <summary>عند تفعيل «مقسط» — يُظهر زر إنشاء الأقساط.</summary>
        private void OnInstallmentCheckboxChecked(object? sender, RoutedEventArgs e)
        {
            // Setting IsChecked from code also raises Checked, so the host toggling the checkbox
            // shows the button too.
            if (BtnInstallments != null)
                BtnInstallments.Visibility = Visibility.Visible;
        }

        /// <summary>عند إلغاء التفعيل — يخفي زر إنشاء الأقساط.</summary>
        private void OnInstallmentCheckboxUnchecked(object? sender, RoutedEventArgs e)
        {
            // Only hides the button. The host is not notified beyond its own subscription to the
            // checkbox.
            if (BtnInstallments != null)
                BtnInstallments.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs once the control is in the visual tree, when ActualWidth is usually real. The 1366
        /// fallback covers a zero width.
        /// </summary>
        private void Surface_Loaded(object? sender, RoutedEventArgs e)
        {
            // The height comes from the system work area rather than this control's own height, so
            // the compact flag follows the screen and not the footer.
            var wa = SystemParameters.WorkArea;
            AdaptForViewport(ActualWidth > 0 ? ActualWidth : 1366, wa.Height);
        }

        private void Surface_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            var wa = SystemParameters.WorkArea;
            // ActualWidth is passed unchecked. AdaptForViewport substitutes a fallback width when
            // it is zero.
            AdaptForViewport(ActualWidth, wa.Height);
        }
    }
}
