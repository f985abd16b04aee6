/*
 * Builds the top settings panel and the floating notice bar of the opening-balance editor, and
 * configures its ledger grid. The settings panel stacks four blocks: a mode switch, a
 * company-scope banner, a sync-warning banner and a pre-closing bar holding tax and reserve rate
 * boxes beside five live summary badges. Each block keeps its controls in fields that other parts
 * of the control read and fill. OnModeToggled reacts to the mode switch by showing or hiding the
 * pre-closing bar and refreshing the title. It may also move the as-of date, then calls
 * UpdateBanners and RecalculateTotals. ShowNotice only works after BuildNoticeBar has created the
 * notice fields and the auto-hide timer; before that it returns without doing anything.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace ItemEditor
{
    internal sealed partial class OpeningBalanceControl : UserControl
    {
        /// <summary>
        /// Returns one StackPanel with its blocks in a fixed order: mode header, company banner,
        /// sync banner, pre-closing bar. Only the header is visible when it returns, because the
        /// three other blocks start Collapsed. The mode radios, the tax checkbox and both rate
        /// boxes are passed to MelroliaDirtyTracker.SetIgnore with true.
        /// </summary>
        UIElement BuildSettingsPanel()
        {
            var wrap = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 6)
            };

            var header = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Children.Add(new TextBlock
            {
                Text = Localization2.UiStrings.IKN(),
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Foreground = FormKit.PrimaryBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });

            // Post-closing starts checked, so IsPreClosingMode is false at build time, which
            // matches the pre-closing bar starting Collapsed. IsChecked is set in the initializer,
            // before the Checked handler is attached below, so OnModeToggled does not run during
            // construction.
            _rbModePostClosing = new RadioButton
            {
                Content = Localization2.UiStrings.IKn(),
                GroupName = Localization2.UiStrings.IKO(),
                IsChecked = true,
                FontWeight = FontWeights.SemiBold,
                FontSize = 11.8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 16, 2),
                Cursor = Cursors.Hand
            };
            MelroliaDirtyTracker.SetIgnore(_rbModePostClosing, true);
            _rbModePostClosing.Checked += OnModeToggled;

            // Both radios use the same GroupName string, so checking one unchecks the other. Only
            // Checked is handled, not Unchecked, so each switch raises OnModeToggled once, from
            // the newly checked button.
            _rbModePreClosing = new RadioButton
            {
                Content = Localization2.UiStrings.IKo(),
                GroupName = Localization2.UiStrings.IKO(),
                IsChecked = false,
                FontWeight = FontWeights.Bold,
                FontSize = 11.8,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 8, 2),
                Cursor = Cursors.Hand
            };
            MelroliaDirtyTracker.SetIgnore(_rbModePreClosing, true);
            _rbModePreClosing.Checked += OnModeToggled;
            header.Children.Add(_rbModePostClosing);
            header.Children.Add(_rbModePreClosing);

            var inner = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 6, 12, 6),
                Child = header
            };
            wrap.Children.Add(inner);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _lblCompanyScope = new TextBlock
            {
                Text = Localization2.UiStrings.IKP(),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(_lblCompanyScope);

            // BuildActionButton returns a button whose click runs TransferCenterDraft; height and
            // margin are set afterwards so it lines up in the banner's auto-width column.
            _btnTransferCenterDraft = BuildActionButton(Localization2.UiStrings.IKp(), Localization2.UiStrings.IKQ(), TransferCenterDraft);
            _btnTransferCenterDraft.Height = 26;
            _btnTransferCenterDraft.Margin = new Thickness(8, 0, 0, 0);
            // The transfer button starts hidden. When it is used, it runs TransferCenterDraft.
            _btnTransferCenterDraft.Visibility = Visibility.Collapsed;
            Grid.SetColumn(_btnTransferCenterDraft, 1);
            grid.Children.Add(_btnTransferCenterDraft);

            // The banner starts Collapsed and nothing in this method makes it visible, so its
            // visibility and the label text must be set elsewhere.
            _companyScopeBanner = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(236, 253, 245)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(110, 231, 183)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 5, 0, 0),
                Visibility = Visibility.Collapsed,
                Child = grid
            };
            wrap.Children.Add(_companyScopeBanner);

            var syncGrid = new Grid();
            syncGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            syncGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The warning label gets no text here; it stays empty until something fills it before
            // the sync banner is shown.
            _lblSyncWarning = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(153, 27, 27)),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            syncGrid.Children.Add(_lblSyncWarning);

            _btnSyncAction = FormKit.ActionButton(
                Localization2.UiStrings.IKq(),
                new SolidColorBrush(Color.FromRgb(185, 28, 28)),
                Brushes.White,
                195);
            _btnSyncAction.Height = 28;
            _btnSyncAction.FontSize = 11.3;
            _btnSyncAction.Margin = new Thickness(8, 0, 0, 0);
            // The sync action button repairs the opening entry or rebuilds it from the comparative year.
            _btnSyncAction.Click += OnSyncActionClickAsync;
            Grid.SetColumn(_btnSyncAction, 1);
            syncGrid.Children.Add(_btnSyncAction);

            _syncWarningBanner = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(254, 242, 242)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(252, 165, 165)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 5, 0, 0),
                Visibility = Visibility.Collapsed,
                Child = syncGrid
            };
            wrap.Children.Add(_syncWarningBanner);

            var closingBarRow = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The flag is true when IsAccountingOfficeMode(null) returns false. It sets both the
            // checkbox's starting state and whether the tax rate box starts enabled. The
            // checkbox's Checked and Unchecked handlers are attached only later, so they do not
            // run for this first value, and the box's IsEnabled is set directly to match.
            var taxIsOfficeMode = !MelroliaFiscalYearPolicyService.IsAccountingOfficeMode(null);
            _chkPreClosingTax = new CheckBox
            {
                Content = Localization2.UiStrings.IKR(),
                IsChecked = taxIsOfficeMode,
                FontWeight = FontWeights.SemiBold,
                FontSize = 11.6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 4, 2),
                Cursor = Cursors.Hand
            };
            MelroliaDirtyTracker.SetIgnore(_chkPreClosingTax, true);

            // The configured rate is formatted with the invariant culture, so the decimal
            // separator does not change with the UI culture. LeftToRight keeps the digits in order
            // even when the surrounding layout flows right to left.
            _txtPreClosingTaxRate = new TextBox
            {
                Width = 52,
                Height = 26,
                Text = IncomeTaxClosingService.GetConfiguredTaxRatePercent().ToString(Localization2.UiStrings.Ku(), CultureInfo.InvariantCulture),
                IsEnabled = taxIsOfficeMode,
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight,
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                Margin = new Thickness(0, 2, 12, 2)
            };
            MelroliaDirtyTracker.SetIgnore(_txtPreClosingTaxRate, true);

            _chkPreClosingTax.Checked += OnPreClosingEnabled;
            _chkPreClosingTax.Unchecked += OnPreClosingDisabled;
            // TextChanged is attached after the initializer has already set Text, so loading the
            // configured rate does not raise OnTaxRateTextChanged.
            _txtPreClosingTaxRate.TextChanged += OnTaxRateTextChanged;

            var lblNetRate = new TextBlock
            {
                Text = Localization2.UiStrings.IKr(),
                FontWeight = FontWeights.SemiBold,
                FontSize = 11.6,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 4, 2)
            };

            // Unlike the tax rate box, this box is always enabled and does not follow the tax
            // checkbox at build time.
            _txtPreClosingReserveRate = new TextBox
            {
                Width = 52,
                Height = 26,
                Text = ProfitAppropriationService.GetReserveRatePercent().ToString(Localization2.UiStrings.Ku(), CultureInfo.InvariantCulture),
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight,
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                Margin = new Thickness(0, 2, 14, 2)
            };
            MelroliaDirtyTracker.SetIgnore(_txtPreClosingReserveRate, true);
            // As with the tax rate box, the handler is attached after the initial text is set, so
            // the starting value does not raise it.
            _txtPreClosingReserveRate.TextChanged += OnReserveRateTextChanged;

            // These five blocks are created empty and each is wrapped in a summary badge below.
            // This method never writes their text.
            _lblLivePbt = BuildTitleBlock();
            _lblLiveTax = BuildTitleBlock();
            _lblLivePat = BuildTitleBlock();
            _lblLiveReserve = BuildTitleBlock();
            _lblLiveCarry = BuildTitleBlock();

            closingBarRow.Children.Add(_chkPreClosingTax);
            closingBarRow.Children.Add(_txtPreClosingTaxRate);
            closingBarRow.Children.Add(lblNetRate);
            closingBarRow.Children.Add(_txtPreClosingReserveRate);
            closingBarRow.Children.Add(BuildSummaryBadge(Localization2.UiStrings.IKS(), _lblLivePbt, Brushes.White));
            closingBarRow.Children.Add(BuildSummaryBadge(Localization2.UiStrings.Lp(), _lblLiveTax, Brushes.White));
            closingBarRow.Children.Add(BuildSummaryBadge(Localization2.UiStrings.IKs(), _lblLivePat, Brushes.White));
            closingBarRow.Children.Add(BuildSummaryBadge(Localization2.UiStrings.Dvq(), _lblLiveReserve, Brushes.White));
            closingBarRow.Children.Add(BuildSummaryBadge(Localization2.UiStrings.IKT(), _lblLiveCarry, Brushes.White));

            // The bar starts Collapsed; OnModeToggled makes it visible while pre-closing mode is
            // checked and hides it otherwise.
            _preClosingClosingBar = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(240, 253, 250)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(153, 246, 228)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 5, 0, 0),
                Visibility = Visibility.Collapsed,
                Child = closingBarRow
            };
            wrap.Children.Add(_preClosingClosingBar);

            return wrap;
        }

        /// <summary>
        /// Returns false before BuildSettingsPanel has created the radio. Comparing the nullable
        /// IsChecked with true also counts an indeterminate state as not pre-closing.
        /// </summary>
        bool IsPreClosingMode => _rbModePreClosing != null && _rbModePreClosing.IsChecked == true;

        /// <summary>
        /// Runs only when a mode radio becomes checked. It updates the visible parts first, then
        /// may move the as-of date. UpdateBanners and RecalculateTotals run last so they see the
        /// new mode and any new date.
        /// </summary>
        void OnModeToggled(object s, RoutedEventArgs e)
        {
            // When the flag is set, the whole reaction is skipped, so code can set the radios
            // without moving dates or recalculating.
            if (_suppressModeToggle) return;
            if (_preClosingClosingBar != null)
                _preClosingClosingBar.Visibility = IsPreClosingMode ? Visibility.Visible : Visibility.Collapsed;
            if (_title != null)
                _title.Text = GetTitleText();

            // The date is only adjusted when a year is loaded, the picker exists and
            // HasUnsavedChanges() is false, so a switch never overwrites a date while there are
            // pending edits.
            if (_loadedYear != null && asOfPicker != null && !HasUnsavedChanges())
            {
                // The picker must still show the date that was loaded. If the user has already
                // picked another date, the mode switch leaves it alone.
                if (asOfPicker.SelectedDate.HasValue && asOfPicker.SelectedDate.Value.Date == _loadedAsOf.Date && _state != null)
                {
                    // An opening entry already exists when Existing is set, and then its date is
                    // kept. Only a new, unsaved entry gets a preferred date.
                    if (_state.Existing == null)
                    {
                        bool postLocked = _state.Resolution != null && (_state.Resolution.IsComparativeYear || _state.Resolution.IsPreClosingTrialBalanceYear);
                        // Pre-closing mode, or a resolution marked as comparative or pre-closing
                        // trial-balance year, picks the loaded year's end date. Otherwise the date
                        // is the day before the year's start; for a year starting on the first of
                        // a month, that is the last day of the previous month.
                        var preferred = IsPreClosingMode ? _loadedYear.EndDate : (postLocked ? _loadedYear.EndDate : _loadedYear.StartDate.AddDays(-1));
                        asOfPicker.SelectedDate = preferred;
                        // _loadedAsOf follows the picker, so the check above still matches after
                        // the move and switching modes back and forth keeps moving the date each
                        // time.
                        _loadedAsOf = preferred;
                    }
                }
            }

            // Called whether or not the date moved, so banners and totals always reflect the new
            // mode.
            UpdateBanners();
            RecalculateTotals();
        }

        /// <summary>
        /// Returns the notice bar and keeps its parts in fields for ShowNotice. The bar has three
        /// columns: a round icon badge, the wrapping message in the star column, and a close
        /// button. It starts Collapsed and takes no colours until ShowNotice sets them.
        /// </summary>
        Border BuildNoticeBar()
        {
            // A CornerRadius much larger than the 24-pixel size turns the square badge into a
            // circle.
            _gridNoticeIconBadge = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(999),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            _lblNoticeIcon = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _gridNoticeIconBadge.Child = _lblNoticeIcon;

            _lblNoticeMessage = new TextBlock
            {
                FontSize = 12.2,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };

            // The button is not focusable, so clicking it does not take keyboard focus away from
            // the grid. Its caption uses the same string as the error-tone icon in ShowNotice.
            var btnClose = new Button
            {
                Content = Localization2.UiStrings.Eiv(),
                Width = 26,
                Height = 24,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Localization2.UiStrings.Ffn()
            };
            btnClose.Click += OnNoticeCloseClick;

            var noticeContent = new Grid();
            noticeContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            noticeContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            noticeContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            noticeContent.Children.Add(_gridNoticeIconBadge);
            Grid.SetColumn(_lblNoticeMessage, 1);
            noticeContent.Children.Add(_lblNoticeMessage);
            Grid.SetColumn(btnClose, 2);
            noticeContent.Children.Add(btnClose);

            // The bar is aligned to the bottom and stretched across. Its margin keeps it off the
            // edges and the shadow lifts it visually above the content behind it.
            _gridNoticeBar = new Border
            {
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(12, 8, 10, 8),
                Margin = new Thickness(14, 0, 14, 10),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Visibility = Visibility.Collapsed,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 14,
                    ShadowDepth = 3,
                    Opacity = 0.14,
                    Color = Colors.Black
                },
                Child = noticeContent
            };
            // ZIndex 30 places the bar above siblings with a lower ZIndex in the same panel.
            Panel.SetZIndex(_gridNoticeBar, 30);

            // The timer is created without an interval and is not started; ShowNotice sets the
            // interval and starts it each time a notice appears.
            _noticeAutoHideTimer = new DispatcherTimer();
            _noticeAutoHideTimer.Tick += OnNoticeHideTick;

            return _gridNoticeBar;
        }

        /// <summary>
        /// Shows a message in the notice bar with colours, an icon and an auto-hide time chosen by
        /// tone. Any earlier notice is replaced and its countdown restarts.
        /// </summary>
        void ShowNotice(string message, StatusKind tone)
        {
            // Returns without effect if BuildNoticeBar has not run yet.
            if (_gridNoticeBar == null || _lblNoticeMessage == null || _gridNoticeIconBadge == null || _lblNoticeIcon == null)
                return;

            // نظّف أي رمز يدوي لنحظى برمز واحد موحّد يحل محلّه فقط.
            var cleanText = (message ?? string.Empty).Trim();
            // Each pass where the text starts with one of the four marker strings drops one
            // character and the whitespace after it. If the Fhg string follows, that is dropped as
            // well. The loop repeats, so several stacked markers all go. The success icon string
            // is among the markers, so a message that already carries it loses it and gets the
            // tone's icon instead.
            while (cleanText.StartsWith(Localization2.UiStrings.FhH(), StringComparison.Ordinal) || cleanText.StartsWith(Localization2.UiStrings.aor(), StringComparison.Ordinal)
                || cleanText.StartsWith(Localization2.UiStrings.EAI(), StringComparison.Ordinal) || cleanText.StartsWith(Localization2.UiStrings.aTh(), StringComparison.Ordinal))
            {
                cleanText = cleanText.Substring(1).TrimStart();
                if (cleanText.StartsWith(Localization2.UiStrings.Fhg(), StringComparison.Ordinal))
                    cleanText = cleanText.Substring(1).TrimStart();
            }

            // A null or blank message, or one made only of markers, shows nothing and leaves any
            // current notice and its timer as they are.
            if (string.IsNullOrWhiteSpace(cleanText))
                return;

            Color bgColor, borderColor, badgeColor, textColor;
            string iconText;
            double hideSec;
            // Success hides after 5.5 seconds and Warning after 7.5. Every other tone, error
            // included, falls to the default and hides after 9.5 seconds.
            switch (tone)
            {
                case StatusKind.Success:
                    bgColor = Color.FromRgb(220, 252, 231);
                    borderColor = Color.FromRgb(22, 163, 74);
                    badgeColor = Color.FromRgb(22, 163, 74);
                    textColor = Color.FromRgb(20, 83, 45);
                    iconText = Localization2.UiStrings.EAI();
                    hideSec = 5.5;
                    break;
                case StatusKind.Warning:
                    bgColor = Color.FromRgb(254, 243, 199);
                    borderColor = Color.FromRgb(217, 119, 6);
                    badgeColor = Color.FromRgb(217, 119, 6);
                    textColor = Color.FromRgb(120, 53, 15);
                    iconText = Localization2.UiStrings.EUr();
                    hideSec = 7.5;
                    break;
                default:
                    bgColor = Color.FromRgb(254, 226, 226);
                    borderColor = Color.FromRgb(220, 38, 38);
                    badgeColor = Color.FromRgb(220, 38, 38);
                    textColor = Color.FromRgb(127, 29, 29);
                    iconText = Localization2.UiStrings.Eiv();
                    hideSec = 9.5;
                    break;
            }

            // New brushes are built on each call, so the bar's look always matches the latest
            // tone.
            _gridNoticeBar.Background = new SolidColorBrush(bgColor);
            _gridNoticeBar.BorderBrush = new SolidColorBrush(borderColor);
            _gridNoticeIconBadge.Background = new SolidColorBrush(badgeColor);
            _lblNoticeIcon.Foreground = Brushes.White;
            _lblNoticeIcon.Text = iconText;
            _lblNoticeMessage.Foreground = new SolidColorBrush(textColor);
            _lblNoticeMessage.Text = cleanText;
            _gridNoticeBar.Visibility = Visibility.Visible;

            // Stopping before setting the interval and starting again restarts the countdown, so a
            // new notice gets its full time even if another was still showing.
            if (_noticeAutoHideTimer != null)
            {
                _noticeAutoHideTimer.Stop();
                _noticeAutoHideTimer.Interval = TimeSpan.FromSeconds(hideSec);
                _noticeAutoHideTimer.Start();
            }
        }

        /// <summary>
        /// Stops the timer before collapsing the bar, so no pending tick fires for a notice that is
        /// already hidden.
        /// </summary>
        void HideNotice()
        {
            _noticeAutoHideTimer?.Stop();
            if (_gridNoticeBar != null)
                _gridNoticeBar.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows _state's status text when it is present and not blank. Otherwise it shows one of
        /// two fixed strings, chosen by CanSave. The tone is always Warning, so the notice lasts
        /// 7.5 seconds.
        /// </summary>
        void ShowStatusWarning()
        {
            var message = _state != null && !string.IsNullOrWhiteSpace(_state.StatusText)
                ? _state.StatusText
                : (CanSave ? Localization2.UiStrings.IKt() : Localization2.UiStrings.IKU());

            ShowNotice(message, StatusKind.Warning);
        }

        /// <summary>
        /// Builds the read-only ledger grid from FormKit.MakeGrid with single full-row selection,
        /// then adds six columns and the input and edit handlers. The grid's cell style, row style
        /// and columns all depend on this setup.
        /// </summary>
        void ConfigureLedgerGrid()
        {
            _grid = FormKit.MakeGrid();
            _grid.IsReadOnly = true;
            _grid.SelectionMode = DataGridSelectionMode.Single;
            _grid.SelectionUnit = DataGridSelectionUnit.FullRow;
            // لا يُطبَّق لون التمييز الافتراضي المزعج للخلايا أو للصفوف.
            _grid.ClearValue(DataGrid.RowBackgroundProperty);
            _grid.ClearValue(DataGrid.AlternatingRowBackgroundProperty);
            _grid.RowHeight = 32;
            _grid.CanUserReorderColumns = false;
            _grid.CanUserResizeRows = false;

            // Row virtualization in Recycling mode reuses row containers while scrolling, so any
            // per-row look has to come from the row style and bindings rather than values set on
            // one container. Column virtualization is off.
            _grid.EnableRowVirtualization = true;
            _grid.EnableColumnVirtualization = false;
            VirtualizingPanel.SetIsVirtualizing(_grid, true);
            VirtualizingPanel.SetVirtualizationMode(_grid, VirtualizationMode.Recycling);
            ScrollViewer.SetCanContentScroll(_grid, true);
            _grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            _grid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

            // Copying to the clipboard leaves out the column headers.
            _grid.ClipboardCopyMode = DataGridClipboardCopyMode.ExcludeHeader;

            var selBg = CreateBrush(15, 23, 42);
            var selBorder = CreateBrush(15, 118, 110);
            // Transparent highlight brushes keep the row background unchanged when selected. The
            // highlight text brushes are set to the dark brush, so selected text stays dark
            // instead of turning white.
            _grid.Resources[SystemColors.HighlightBrushKey] = Brushes.Transparent;
            _grid.Resources[SystemColors.HighlightTextBrushKey] = selBg;
            _grid.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = Brushes.Transparent;
            _grid.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = selBg;

            // أسلوب خلية محسّن حيث تكون الخلية المختارة بخطوط غامقة دون تمييز أزرق صارخ.
            var cellStyle = new Style(typeof(DataGridCell));
            // Removing the focus visual drops the dashed focus rectangle. The transparent
            // 1.5-pixel border reserves space, so the coloured border in the focus trigger does
            // not shift the cell's content.
            cellStyle.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
            cellStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(1.5)));
            cellStyle.Setters.Add(new Setter(BorderBrushProperty, Brushes.Transparent));
            cellStyle.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));

            var selTrigger = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            selTrigger.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
            cellStyle.Triggers.Add(selTrigger);

            // Both triggers set Background. When a cell is selected and has keyboard focus, the
            // trigger added later wins, so a focused cell shows white with the teal border and
            // dark text.
            var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            focusTrigger.Setters.Add(new Setter(BackgroundProperty, Brushes.White));
            focusTrigger.Setters.Add(new Setter(BorderBrushProperty, selBorder));
            focusTrigger.Setters.Add(new Setter(ForegroundProperty, selBg));
            cellStyle.Triggers.Add(focusTrigger);

            _grid.CellStyle = cellStyle;

            // BuildRowStyle supplies the row look, which under recycling is reapplied to each
            // reused row.
            _grid.RowStyle = BuildRowStyle();

            // الأعمدة.
            _colCode = AddTextColumn(Localization2.UiStrings.z(), Localization2.UiStrings.aA(), 118, null, true);
            _colName = AddTextColumn(Localization2.UiStrings.me(), Localization2.UiStrings.FfR(), 0, Localization2.UiStrings.aa(), false);
            _colType = AddTextColumn(Localization2.UiStrings.bGE(), Localization2.UiStrings.bLN(), 112, Localization2.UiStrings.bGE(), false);
            _colDebit = AddAmountColumn(Localization2.UiStrings.bGe(), Localization2.UiStrings.bfd(), 150, true, CreateBrush(29, 78, 216));
            _colCredit = AddAmountColumn(Localization2.UiStrings.bGF(), Localization2.UiStrings.bfe(), 150, true, CreateBrush(109, 40, 217));
            _colBalance = AddAmountColumn(Localization2.UiStrings.bbU(), Localization2.UiStrings.bfF(), 155, false, CreateBrush(15, 23, 42));

            // The Preview handlers tunnel, so they see mouse, text and key input before the cells
            // do. The edit events are attached even though the grid is set read-only above.
            _grid.BeginningEdit += OnBeginningCellEdit;
            _grid.PreparingCellForEdit += OnPreparingCellForEdit;
            _grid.CellEditEnding += OnCellEditEnding;
            _grid.RowEditEnding += OnRowEditEnding;
            _grid.PreviewMouseLeftButtonDown += OnGridMouseDown;
            _grid.PreviewTextInput += OnGridTextInput;
            _grid.PreviewKeyDown += OnGridKeyDown;
        }
    }
}
