/*
 * A right-to-left WPF control with two tabs, both fed by WorkshopWipService. The first tab
 * compares the cost total of open orders with a general ledger WIP balance for one date. The
 * second tab computes overhead absorption variance for a date range and can post a closing
 * document for it. The constructor builds every control before it loads both reports once.
 * CalculateVariance saves the last variance in _currentVariance, and PostClosingSanad posts that
 * saved value and then reloads both tabs. Load and calculation failures are shown in message boxes
 * rather than thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.Classes;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// تقریر WIP و واریانس جذب سربار
    /// </summary>
    public class WorkshopWipReportWpfSurface : UserControl
    {
        /// <summary>
        /// A single service instance serves both tabs and the posting call for the lifetime of the
        /// control.
        /// </summary>
        private readonly WorkshopWipService _wipService = new WorkshopWipService();

        // WIP Controls
        private DatePicker _dpWipDate;
        private Button _btnRefreshWip;
        private TextBlock _lblWipOrdersCost;
        private TextBlock _lblGlWipBalance;
        private TextBlock _lblWipDifference;
        private TextBlock _lblWipReconciledStatus;
        /// <summary>
        /// Each LoadWipReport call replaces the ItemsSource of this grid with the report's
        /// OpenOrders.
        /// </summary>
        private DataGrid _gridWipOrders;

        // Variance Controls
        private DatePicker _dpFromDate;
        private DatePicker _dpToDate;
        private Button _btnCalcVariance;
        private TextBlock _lblTotalHours;
        private TextBlock _lblAbsorbedOverhead;
        private TextBlock _lblActualOverhead;
        private TextBlock _lblVarianceAmount;
        private TextBlock _lblVarianceStatus;
        /// <summary>
        /// Clicking it posts _currentVariance, not the text shown on the cards.
        /// </summary>
        private Button _btnPostVarianceClosing;

        /// <summary>
        /// Holds the variance from the last successful CalculateVariance. It keeps its old value
        /// when a calculation throws or when only the date pickers change, so posting uses whatever
        /// range was last calculated.
        /// </summary>
        private decimal _currentVariance;

        public WorkshopWipReportWpfSurface()
        {
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            // BuildLayout must run before the two loads, because they write to the label, picker
            // and grid fields that it creates.
            BuildLayout();
            LoadWipReport();
            CalculateVariance();
        }

        /// <summary>
        /// Puts a title in an auto-height row above a tab control that fills the remaining height;
        /// each tab gets its content from its own builder.
        /// </summary>
        private void BuildLayout()
        {
            var root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var title = FormKit.SectionTitle("گزارشات WIP و واریانس جذب سربار");
            Grid.SetRow(title, 0);
            root.Children.Add(title);

            var tabs = FormKit.CompactTabs();

            var wipTab = new TabItem { Header = "📊 مانده کارهای جاری (WIP)" };
            wipTab.Content = BuildWipTab();
            tabs.Items.Add(wipTab);

            var varTab = new TabItem { Header = "🏭 واریانس سربار" };
            varTab.Content = BuildVarianceTab();
            tabs.Items.Add(varTab);

            Grid.SetRow(tabs, 1);
            root.Children.Add(tabs);
            Content = root;
        }

        // ═══════════════════════════════════════════════════════════════════
        // تب ۱: گزارش WIP
        // ═══════════════════════════════════════════════════════════════════
        private UIElement BuildWipTab()
        {
            // Three rows hold the date and refresh button, the four summary cards, and the orders
            // grid, which takes the remaining height.
            var grid = new Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // ── بالا: تاریخ + دکمه تازه‌سازی ──
            var topPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            topPanel.Children.Add(new TextBlock
            {
                Text = "تاریخ گزارش:",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 8, 0)
            });
            _dpWipDate = new DatePicker { SelectedDate = DateTime.Today, Height = 30, Width = 140 };
            topPanel.Children.Add(_dpWipDate);
            _btnRefreshWip = FormKit.PrimaryButton("به‌روزرسانی", 0);
            _btnRefreshWip.Margin = new Thickness(10, 0, 0, 0);
            // Refresh reloads only this tab, and the variance tab keeps its values.
            _btnRefreshWip.Click += (s, e) => LoadWipReport();
            topPanel.Children.Add(_btnRefreshWip);
            Grid.SetRow(topPanel, 0);
            grid.Children.Add(topPanel);

            // ── کارت‌های خلاصه ──
            var cardsGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // Four equal-width columns, one for each summary card, filled in the order the cards
            // are added below.
            cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // CreateStatCard hands back the value TextBlock through its out parameter, which is
            // how each label field gets assigned.
            var card1 = CreateStatCard("جمع هزینه جدول سفارشات باز", out _lblWipOrdersCost, Brushes.DarkBlue);
            Grid.SetColumn(card1, 0);
            cardsGrid.Children.Add(card1);

            var card2 = CreateStatCard("مانده حساب ۱۲۲ (WIP)", out _lblGlWipBalance, Brushes.DarkSlateGray);
            Grid.SetColumn(card2, 1);
            cardsGrid.Children.Add(card2);

            var card3 = CreateStatCard("تفاوت مغایرت", out _lblWipDifference, Brushes.DarkRed);
            Grid.SetColumn(card3, 2);
            cardsGrid.Children.Add(card3);

            var card4 = CreateStatCard("وضعیت", out _lblWipReconciledStatus, Brushes.DarkGreen);
            Grid.SetColumn(card4, 3);
            cardsGrid.Children.Add(card4);

            Grid.SetRow(cardsGrid, 1);
            grid.Children.Add(cardsGrid);

            // ── جدول سفارشات باز ──
            _gridWipOrders = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                RowHeight = 32
            };
            _gridWipOrders.Columns.Add(new DataGridTextColumn { Header = "شماره", Binding = new System.Windows.Data.Binding("OrderID"), Width = 110 });
            _gridWipOrders.Columns.Add(new DataGridTextColumn { Header = "عنوان", Binding = new System.Windows.Data.Binding("Title"), Width = 180 });
            // The standard "d" format shows a short date with no time part.
            _gridWipOrders.Columns.Add(new DataGridTextColumn { Header = "تاریخ شروع", Binding = new System.Windows.Data.Binding("OrderDate") { StringFormat = "d" }, Width = 95 });
            _gridWipOrders.Columns.Add(new DataGridTextColumn { Header = "وضعیت", Binding = new System.Windows.Data.Binding("StatusText"), Width = 85 });
            // This column's binding path comes from Localization2.UiStrings.QuantityAltField()
            // instead of a literal property name.
            _gridWipOrders.Columns.Add(new DataGridTextColumn { Header = "جمع مواد", Binding = new System.Windows.Data.Binding(Localization2.UiStrings.QuantityAltField()) { StringFormat = "N2" }, Width = 70 });
            _gridWipOrders.Columns.Add(new DataGridTextColumn { Header = "جمع دستمزد", Binding = new System.Windows.Data.Binding("TotalLaborCost") { StringFormat = "N0" }, Width = 100 });
            _gridWipOrders.Columns.Add(new DataGridTextColumn { Header = "جمع سربار", Binding = new System.Windows.Data.Binding("TotalOverheadCost") { StringFormat = "N2" }, Width = 80 });
            _gridWipOrders.Columns.Add(new DataGridTextColumn { Header = "جمع بهای تمام‌شده", Binding = new System.Windows.Data.Binding("CostTotal") { StringFormat = "N0" }, Width = 95 });
            _gridWipOrders.Columns.Add(new DataGridTextColumn { Header = "خالص ستاده‌ساخته", Binding = new System.Windows.Data.Binding("FinishedGoodsUnitCostTotal") { StringFormat = "N0" }, Width = 95 });
            _gridWipOrders.Columns.Add(new DataGridTextColumn { Header = "خالص ضایعات", Binding = new System.Windows.Data.Binding("LossAmountTotal") { StringFormat = "N0" }, Width = 95 });
            _gridWipOrders.Columns.Add(new DataGridTextColumn { Header = "بهای تمام‌شده سند ۱۲۲", Binding = new System.Windows.Data.Binding("TransactionCost") { StringFormat = "N0" }, Width = 110 });

            Grid.SetRow(_gridWipOrders, 2);
            grid.Children.Add(_gridWipOrders);

            return grid;
        }

        // ═══════════════════════════════════════════════════════════════════
        // تب ۲: واریانس سربار
        // ═══════════════════════════════════════════════════════════════════
        private UIElement BuildVarianceTab()
        {
            // Three auto-height rows hold the date range and calculate button, the five result
            // cards, and the posting panel.
            var grid = new Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // ── بالا: بازه تاریخ + دکمه محاسبه ──
            var topPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            topPanel.Children.Add(new TextBlock
            {
                Text = "از تاریخ:",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 6, 0)
            });
            // Defaults to the first day of the current month. Together with the end date
            // defaulting to today, the first calculation covers month-to-date, so opening the
            // control on the 17th covers days 1 through 17.
            _dpFromDate = new DatePicker
            {
                SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1),
                Height = 30, Width = 130
            };
            topPanel.Children.Add(_dpFromDate);

            topPanel.Children.Add(new TextBlock
            {
                Text = "تا تاریخ:",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(12, 0, 6, 0)
            });
            _dpToDate = new DatePicker { SelectedDate = DateTime.Today, Height = 30, Width = 130 };
            topPanel.Children.Add(_dpToDate);

            _btnCalcVariance = FormKit.PrimaryButton("محاسبه واریانس", 0);
            _btnCalcVariance.Margin = new Thickness(12, 0, 0, 0);
            // Recalculation happens only on this click; changing the dates alone leaves the cards
            // and _currentVariance as they were.
            _btnCalcVariance.Click += (s, e) => CalculateVariance();
            topPanel.Children.Add(_btnCalcVariance);
            Grid.SetRow(topPanel, 0);
            grid.Children.Add(topPanel);

            // ── کارت‌های نتیجه ──
            var cardsGrid = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var lbl1 = CreateStatCard("جمع ساعات کار", out _lblTotalHours, Brushes.Black);
            Grid.SetColumn(lbl1, 0);
            cardsGrid.Children.Add(lbl1);

            var lbl2 = CreateStatCard("سربار جذب شده", out _lblAbsorbedOverhead, Brushes.DarkBlue);
            Grid.SetColumn(lbl2, 1);
            cardsGrid.Children.Add(lbl2);

            var lbl3 = CreateStatCard("سربار واقعی (حساب ۴۷۳)", out _lblActualOverhead, Brushes.DarkSlateGray);
            Grid.SetColumn(lbl3, 2);
            cardsGrid.Children.Add(lbl3);

            var lbl4 = CreateStatCard("مبلغ واریانس", out _lblVarianceAmount, Brushes.DarkRed);
            Grid.SetColumn(lbl4, 3);
            cardsGrid.Children.Add(lbl4);

            var lbl5 = CreateStatCard("نوع واریانس", out _lblVarianceStatus, Brushes.DarkGreen);
            Grid.SetColumn(lbl5, 4);
            cardsGrid.Children.Add(lbl5);

            Grid.SetRow(cardsGrid, 1);
            grid.Children.Add(cardsGrid);

            // ── بخش ثبت سند اختتامی ──
            var closePanel = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1)
            };

            var closeStack = new StackPanel();
            closeStack.Children.Add(new TextBlock
            {
                Text = "ثبت سند اختتامی واریانس سربار",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 6)
            });
            closeStack.Children.Add(new TextBlock
            {
                Text = "در صورتی که بین سربار جذب‌شده و واقعی تفاوت وجود داشته باشد، یک سند حسابداری اختتامی خودکاری صادر می‌شود.",
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 0, 0, 12)
            });

            _btnPostVarianceClosing = FormKit.PrimaryButton("صدور سند اختتامی واریانس", 0);
            // Posting reads the stored _currentVariance rather than the visible cards.
            _btnPostVarianceClosing.Click += (s, e) => PostClosingSanad();
            closeStack.Children.Add(_btnPostVarianceClosing);

            closePanel.Child = closeStack;
            Grid.SetRow(closePanel, 2);
            grid.Children.Add(closePanel);

            return grid;
        }

        // ═══════════════════════════════════════════════════════════════════
        // بارگذاری داده‌ها
        // ═══════════════════════════════════════════════════════════════════
        private Border CreateStatCard(string title, out TextBlock valueLabel, Brush valueForeground)
        {
            var border = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(4),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1)
            };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = title, FontSize = 12, Foreground = Brushes.DimGray });
            valueLabel = new TextBlock { Text = "—", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = valueForeground, Margin = new Thickness(0, 6, 0, 0) };
            sp.Children.Add(valueLabel);
            border.Child = sp;
            return border;
        }

        /// <summary>
        /// Uses the chosen WIP date, or today when the picker is cleared, then fills the four cards
        /// and the orders grid from a single service report.
        /// </summary>
        private void LoadWipReport()
        {
            try
            {
                var wipDate = _dpWipDate.SelectedDate ?? DateTime.Today;
                // If this call throws, no card or grid is changed and only the error box appears,
                // because every assignment comes after it.
                var result = _wipService.BuildWipReport(wipDate);

                // N0 rounds to whole units with group separators, so 1234567.6 shows as 1,234,568
                // in an English culture.
                _lblWipOrdersCost.Text = result.WipOrdersTotalCost.ToString("N0");
                _lblGlWipBalance.Text = result.GeneralLedgerWipBalance.ToString("N0");
                _lblWipDifference.Text = result.Difference.ToString("N0");

                // The status follows the service's IsReconciled flag, and Difference is not tested
                // here. When the flag is false, the difference is repeated in the status text.
                if (result.IsReconciled)
                {
                    _lblWipReconciledStatus.Text = "✓ تطبیق کامل";
                    _lblWipReconciledStatus.Foreground = Brushes.DarkGreen;
                }
                else
                {
                    _lblWipReconciledStatus.Text = $"✗ مغایرت {result.Difference:N0}";
                    _lblWipReconciledStatus.Foreground = Brushes.DarkRed;
                }

                _gridWipOrders.ItemsSource = result.OpenOrders;
            }
            catch (Exception ex)
            {
                // The error is shown and swallowed, so the constructor still completes when the
                // service fails.
                MessageBox.Show("خطا در بارگذاری گزارش WIP: " + ex.Message, "خطا",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CalculateVariance()
        {
            try
            {
                // When a picker is empty, it falls back to the same values the pickers default to:
                // the start of the month and today.
                var from = _dpFromDate.SelectedDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var to = _dpToDate.SelectedDate ?? DateTime.Today;

                var dto = _wipService.BuildOverheadAbsorptionVarianceReport(from, to);
                // Saved before the labels are updated, because PostClosingSanad depends on this
                // value rather than on the card text.
                _currentVariance = dto.VarianceAmount;

                // Hours keep two decimals while the overhead amounts are rounded to whole units.
                _lblTotalHours.Text = dto.TotalLaborHours.ToString("N2");
                _lblAbsorbedOverhead.Text = dto.AbsorbedOverhead.ToString("N0");
                _lblActualOverhead.Text = dto.ActualOverhead.ToString("N0");
                _lblVarianceAmount.Text = dto.VarianceAmount.ToString("N0");
                _lblVarianceStatus.Text = dto.StatusText;
            }
            catch (Exception ex)
            {
                // On failure the cards and _currentVariance keep their previous values.
                MessageBox.Show("خطا در محاسبه واریانس: " + ex.Message, "خطا",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private int GetCurrentUserId()
        {
            // Prefers a positive ID from the logged-in user, then the saved CurrentUserID setting,
            // and finally 1, so the value passed to posting is always positive. For example, no
            // logged-in user and a setting of 0 gives 1.
            int id = (Auth.CurrentUser != null && Auth.CurrentUser.UserID > 0)
                ? Auth.CurrentUser.UserID
                : global::App.AppSettings2.Default.CurrentUserID;
            return id > 0 ? id : 1;
        }

        private void PostClosingSanad()
        {
            // A variance of exactly zero leaves nothing to close, so the user is told and nothing
            // is posted.
            if (_currentVariance == 0)
            {
                MessageBox.Show("واریانسی وجود ندارد؛ سربار جذب شده با سربار واقعی برابر است.",
                    "اطلاع", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The prompt shows the absolute amount, so -2500 appears as 2,500, but the signed
            // _currentVariance is what gets passed to the service.
            var result = MessageBox.Show(
                $"آیا از صدور سند اختتامی واریانس سربار به مبلغ {Math.Abs(_currentVariance):N0} مطمئنید؟",
                "سند اختتامی سربار",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            // The closing date is read from the end-date picker when the post happens, or today if
            // the picker is empty.
            var closingDate = _dpToDate.SelectedDate ?? DateTime.Today;
            int yearId;

            try
            {
                // If EnsureOpenYearForDate throws, its message is shown as a warning and the
                // method returns before the service is called.
                var fiscalYearService = new FiscalYear();
                yearId = fiscalYearService.EnsureOpenYearForDate(closingDate);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "خطا در سال مالی", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The out string is shown in both outcomes, as the success text and as the error text.
            if (_wipService.PostOverheadVarianceClosing(closingDate, _currentVariance, yearId, GetCurrentUserId(), out string error))
            {
                MessageBox.Show(error, "تکمیل شد",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // Both tabs are reloaded after a successful post so the cards and _currentVariance
                // are read again from the service.
                CalculateVariance();
                LoadWipReport();
            }
            else
            {
                MessageBox.Show(error, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
