/*
 * Shows investment properties as five summary cards, a search and hierarchy-level filter, and a
 * read-only grid, and opens the related valuation, disclosure and export actions. Reload is called
 * on Loaded, from the refresh button and after a valuation is saved; it pulls the full list from
 * InvestmentPropertyService into _allProperties, and the other methods work from that cached list.
 * ApplyFilters rebuilds the grid rows from the list without another service call, and UpdateKpis
 * totals the unfiltered list and asks the service for rental income in the active fiscal year. The
 * disclosure dialog and the CSV export both build a report for the active fiscal year up to that
 * year's default end date. BuildUi has to run before any reload, because it creates the controls
 * that ApplyFilters and UpdateKpis write to.
 */
using RalveDor.AppForms.WpfNative;
using RalveDor.AppClasses.Assets;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RalveDor.AppForms.Assets
{
    public sealed class InvestmentPropertyWpfSurface : UserControl
    {
        private readonly DatabaseAccess _db;
        private readonly InvestmentPropertyService _service;
        private readonly int _currentUserId;

        private TextBlock _kpiCount;
        private TextBlock _kpiCarrying;
        private TextBlock _kpiFairValue;
        private TextBlock _kpiSurplus;
        private TextBlock _kpiRentalRevenue;

        private DataGrid _grid;
        private TextBox _txtSearch;
        private ComboBox _cboHierarchyFilter;

        /// <summary>
        /// Starts empty, so the filters and KPI sums give an empty grid and zero totals until the
        /// first load. A successful Reload replaces it as a whole; a failed one leaves the previous
        /// list in place.
        /// </summary>
        private List<InvestmentPropertyItem> _allProperties = new List<InvestmentPropertyItem>();

        /// <summary>
        /// When db is null the surface opens its own DatabaseAccess, and the service shares
        /// whichever instance is used. currentUserId falls back to 1 when the caller passes
        /// nothing.
        /// </summary>
        public InvestmentPropertyWpfSurface(DatabaseAccess db = null, int currentUserId = 1)
        {
            _db = db ?? new DatabaseAccess();
            _service = new InvestmentPropertyService(_db);
            _currentUserId = currentUserId;

            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            BuildUi();
            // Loading waits until the control is in the visual tree. Loaded can fire again if the
            // control is re-attached, and each time it reloads.
            Loaded += (s, e) => Reload();
        }

        private void BuildUi()
        {
            var root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Rows 0 to 3 (header, KPI cards, note, filter bar) size to their content; only row 4,
            // the grid, takes the remaining height.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // ─── 1. Header ───
            var header = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 12)
            };

            // The action buttons are docked and added first, so the title block, as the last child
            // of the DockPanel, fills the space that is left.
            var headerGrid = new DockPanel();
            
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            var btnAdd = FormKit.ActionButton("\uE109  " + "إضافة أرض / عقار جديد", FormKit.PrimaryBrush(), Brushes.White, 195);
            // Passes no asset id, unlike the grid double-click, which passes the id of the
            // selected row.
            btnAdd.Click += (s, e) => OpenValuationForm(null);
            actions.Children.Add(btnAdd);

            var btnDisclosure = FormKit.OutlineActionButton("\uE9D5  " + "إفصاح معيار 40 التفصيلي", 165, false);
            btnDisclosure.Click += BtnDisclosure_Click;
            actions.Children.Add(btnDisclosure);

            var btnExcel = FormKit.OutlineActionButton("\uE160  " + "Excel", 110, false);
            btnExcel.Click += BtnExportCsv_Click;
            actions.Children.Add(btnExcel);

            var btnRefresh = FormKit.OutlineActionButton("\uE72C  " + "تحديث", 90, false);
            btnRefresh.Click += (s, e) => Reload();
            actions.Children.Add(btnRefresh);

            DockPanel.SetDock(actions, Dock.Right);
            headerGrid.Children.Add(actions);

            var titleBlock = new StackPanel();
            titleBlock.Children.Add(new TextBlock
            {
                Text = "الأراضي والعقارات الاستثمارية",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush()
            });
            titleBlock.Children.Add(new TextBlock
            {
                Text = "المعيار المحاسبي الدولي رقم 40 - قياس القيمة العادلة والاستهلاك والإيرادات التشغيلية",
                FontSize = 12,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(0, 4, 0, 0)
            });
            headerGrid.Children.Add(titleBlock);
            header.Child = headerGrid;
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // ─── 2. KPI Cards ───
            var kpiGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // Five equal star columns, one for each KPI card at column indexes 0 to 4.
            for (int k = 0; k < 5; k++)
                kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Each call returns the card's value TextBlock and keeps it in a field, so UpdateKpis
            // can change just the number. The texts set here are only placeholders until the first
            // Reload.
            _kpiCount = AddKpiCard(kpiGrid, 0, "عدد الأصول الاستثمارية", "0", "العقارات المسجلة", new SolidColorBrush(Color.FromRgb(226, 235, 255)));
            _kpiCarrying = AddKpiCard(kpiGrid, 1, "صافي القيمة الدفترية", "0.00", "إجمالي الأصول مطروحاً منها إهلاك مجمع", new SolidColorBrush(Color.FromRgb(232, 242, 255)));
            _kpiFairValue = AddKpiCard(kpiGrid, 2, "القيمة السوقية العادلة", "0.00", "الأحدث طبقاً لخبراء التقييم", new SolidColorBrush(Color.FromRgb(243, 232, 255)));
            _kpiSurplus = AddKpiCard(kpiGrid, 3, "الزيادة / النقص التقييمي", "0.00", "الفرق بين القيمة العادلة والبدفترية", new SolidColorBrush(Color.FromRgb(234, 248, 239)));
            _kpiRentalRevenue = AddKpiCard(kpiGrid, 4, "الإيرادات التشغيلية", "0.00", "إجمالي إيجارات هذه السنة المالية", new SolidColorBrush(Color.FromRgb(254, 243, 199)));

            Grid.SetRow(kpiGrid, 1);
            root.Children.Add(kpiGrid);

            // ─── 3. Valuation Logic Note ───
            var logicNote = FormKit.InfoBar(new TextBlock
            {
                Text = "ملاحظة: طبقاً لمعيار المحاسبة الدولي رقم 40، يُسمح باستخدام \"نموذج التكلفة\" أو \"نموذج القيمة العادلة\" لقياس الاستثمارات العقارية، ولا يُجمع بينهما لنفس الفئة. يتم الإفصاح التحليلي التفصيلي لجميع الأصول الاستثمارية وحركتها خلال السنة المالية من خلال لوحة الإفصاح التكميلي (مصدر البيانات لفريق المراجعة) في الزر المخصص بالأعلى، بينما تحافظ التطبيقات المحاسبية الرئيسية على البقاء في نطاق المعقول."
            });
            logicNote.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(logicNote, 2);
            root.Children.Add(logicNote);

            // ─── 4. Filter Bar ───
            var filterBar = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var fSp = new StackPanel { Orientation = Orientation.Horizontal };
            fSp.Children.Add(new TextBlock { Text = "\uE721  بحث الأصول بالاسم / الكود: ", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Foreground = FormKit.TextBrush() });
            _txtSearch = new TextBox { Width = 240, Height = 34, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0), BorderBrush = FormKit.LineBrush(), Margin = new Thickness(0, 0, 20, 0) };
            _txtSearch.TextChanged += (s, e) => ApplyFilters();
            fSp.Children.Add(_txtSearch);

            fSp.Children.Add(new TextBlock { Text = "تصفية حسب مستوى التسلسل الهرمي:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Foreground = FormKit.TextBrush() });
            _cboHierarchyFilter = new ComboBox { Width = 210, Height = 34, BorderBrush = FormKit.LineBrush(), Padding = new Thickness(6, 4, 6, 4) };
            // Each Tag holds either "All" or the enum's integer value as a string; ApplyFilters
            // parses that back into an int to compare levels.
            _cboHierarchyFilter.Items.Add(new ComboBoxItem { Content = "الكل", Tag = "All", IsSelected = true });
            _cboHierarchyFilter.Items.Add(new ComboBoxItem { Content = "المستوى الأول: أسعار مدرجة", Tag = ((int)ValuationHierarchyLevel.Level1).ToString() });
            _cboHierarchyFilter.Items.Add(new ComboBoxItem { Content = "المستوى الثاني: مشاهدات مباشرة", Tag = ((int)ValuationHierarchyLevel.Level2).ToString() });
            _cboHierarchyFilter.Items.Add(new ComboBoxItem { Content = "المستوى الثالث: افتراضات داخلية", Tag = ((int)ValuationHierarchyLevel.Level3).ToString() });
            _cboHierarchyFilter.SelectionChanged += (s, e) => ApplyFilters();
            fSp.Children.Add(_cboHierarchyFilter);

            filterBar.Child = fSp;
            Grid.SetRow(filterBar, 3);
            root.Children.Add(filterBar);

            // ─── 5. DataGrid ───
            var gridBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(222, 226, 230)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4)
            };

            // Columns are defined by hand and bound by property name, so renaming a property on
            // InvestmentPropertyItem leaves its column blank instead of raising an error.
            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                Background = Brushes.White,
                BorderThickness = new Thickness(0),
                RowHeight = 36,
                FontSize = 12
            };

            _grid.Columns.Add(new DataGridTextColumn { Header = "كود الأصل", Binding = new System.Windows.Data.Binding("AssetCode"), Width = 110 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "اسم الأرض / العقار الاستثماري", Binding = new System.Windows.Data.Binding("AssetName"), Width = 200 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "تاريخ الحيازة", Binding = new System.Windows.Data.Binding("AcquisitionDate"), Width = 130 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "عقد الإيجار الحالي", Binding = new System.Windows.Data.Binding("ActiveLeaseNumber") { StringFormat = "N2" }, Width = 130 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "التكلفة التاريخية", Binding = new System.Windows.Data.Binding("HistoricalCost") { StringFormat = "N2" }, Width = 120 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "الإهلاك المجمع", Binding = new System.Windows.Data.Binding("AccumulatedDepreciation") { StringFormat = "N2" }, Width = 140 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "القيمة الدفترية الحالية", Binding = new System.Windows.Data.Binding("CarryingAmount") { StringFormat = "N2" }, Width = 110 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "آخر تقييم للقيمة العادلة", Binding = new System.Windows.Data.Binding("LastFairValue") { StringFormat = "N2" }, Width = 150 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "تاريخ آخر تقييم", Binding = new System.Windows.Data.Binding("LastValuationDate") { StringFormat = "yyyy-MM-dd" }, Width = 130 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "مستوى التقييم", Binding = new System.Windows.Data.Binding("HierarchyDisplay"), Width = 80 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "حالة الأصل", Binding = new System.Windows.Data.Binding("ConditionDesc"), Width = 90 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "خبير التقييم المعتمد", Binding = new System.Windows.Data.Binding("LastValuerName"), Width = 150 });

            FormKit.ApplyModernGridStyle(_grid);
            _grid.MouseDoubleClick += Grid_MouseDoubleClick;

            gridBorder.Child = _grid;
            Grid.SetRow(gridBorder, 4);
            root.Children.Add(gridBorder);

            this.Content = root;
        }

        /// <summary>
        /// Wraps the given value text in a FormKit stat card, places the card in column col of grid
        /// and returns the TextBlock so the caller can update it later.
        /// </summary>
        private static TextBlock AddKpiCard(Grid grid, int col, string title, string value, string note, Brush color)
        {
            var lblValue = new TextBlock { Text = value };
            var card = FormKit.StatCard(title, lblValue, note, color);
            Grid.SetColumn(card, col);
            grid.Children.Add(card);
            return lblValue;
        }

        /// <summary>
        /// The order matters: the list is replaced first, then the grid is refiltered with the
        /// current search and level, then the KPIs are refreshed. Any exception is logged and
        /// swallowed, so if UpdateKpis fails (for example the rental-income query) the grid already
        /// shows the new list while the cards keep their old values.
        /// </summary>
        public void Reload()
        {
            try
            {
                _allProperties = _service.GetInvestmentProperties();
                ApplyFilters();
                UpdateKpis();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "Investment Properties list loading failed.");
            }
        }

        private void UpdateKpis()
        {
            int totalCount = _allProperties.Count;
            // The sums run over every loaded property, not just the filtered rows. For example, a
            // fair value of 1,200,000 against a carrying amount of 1,000,000 gives a surplus of
            // 200,000.
            decimal totalAcqCost = _allProperties.Sum(p => p.CarryingAmount);
            decimal totalFairValue = _allProperties.Sum(p => p.LastFairValue);
            decimal totalSurplus = totalFairValue - totalAcqCost;

            // The fiscal year is read from settings on every refresh, so a change to the active
            // year shows up at the next Reload.
            int fyId = global::App.AppSettings2.Default.ActiveFiscalYearID;
            var opResult = _service.GetRentalIncomeAndExpenses(fyId);

            // Invariant culture keeps the comma thousands separator and the point decimal
            // separator whatever the system locale, so 1234567.5 becomes "1,234,567.50".
            _kpiCount.Text = totalCount.ToString(CultureInfo.InvariantCulture) + " عقاراً";
            _kpiCarrying.Text = totalAcqCost.ToString("N2", CultureInfo.InvariantCulture) + " ر.س";
            _kpiFairValue.Text = totalFairValue.ToString("N2", CultureInfo.InvariantCulture) + " ر.س";
            // A "+" is added for zero or positive values; a negative value already gets its minus
            // sign from formatting, so -2500 shows as "-2,500.00".
            _kpiSurplus.Text = (totalSurplus >= 0 ? "+" : "") + totalSurplus.ToString("N2", CultureInfo.InvariantCulture) + " ر.س";
            _kpiRentalRevenue.Text = opResult.RentalIncome.ToString("N2", CultureInfo.InvariantCulture) + " ر.س";
        }

        private void ApplyFilters()
        {
            // The search is trimmed, and an empty or all-whitespace search matches every row.
            string search = _txtSearch?.Text?.Trim() ?? string.Empty;
            // If nothing is selected or the tag is not a string, the filter falls back to "All".
            string levelTag = (_cboHierarchyFilter?.SelectedItem as ComboBoxItem)?.Tag as string ?? "All";

            var filtered = _allProperties.Where(p =>
            {
                // A row matches when the search text appears, ignoring case, in its code, name or
                // last valuer name; null fields are skipped. For example, "abc" matches the code
                // "XABC-1".
                bool matchSearch = string.IsNullOrWhiteSpace(search) ||
                                   (p.AssetCode != null && p.AssetCode.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                   (p.AssetName != null && p.AssetName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                   (p.LastValuerName != null && p.LastValuerName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);

                bool matchLevel = true;
                // If a tag other than "All" does not parse as an int, matchLevel stays true and no
                // level filtering is applied.
                if (levelTag != "All" && int.TryParse(levelTag, out int selLevel))
                {
                    // The level is compared as a nullable int, so a row with no level never equals
                    // a chosen level and appears only under "All".
                    matchLevel = ((int?)p.LastHierarchyLevel == selLevel);
                }

                return matchSearch && matchLevel;
            }).ToList();

            // The grid gets a new list snapshot each time, so later changes to _allProperties
            // appear only after the next ApplyFilters.
            _grid.ItemsSource = filtered;
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The action uses the grid's current selection, not the point that was clicked; if
            // nothing is selected, nothing happens.
            if (_grid.SelectedItem is InvestmentPropertyItem item)
            {
                OpenValuationForm(item.AssetId);
            }
        }

        private void OpenValuationForm(int? assetId)
        {
            // The same view-permission check guards both paths, adding and editing; when it fails,
            // the method simply returns.
            if (!global::RalveDor.Permission.PermissionUI.EnsureCanView("Assets/InvestmentProperty"))
                return;

            var frm = new FrmInvestmentPropertyValuation(assetId);
            // After a save the whole surface reloads, so the grid and the totals show the new
            // valuation.
            frm.ValuationSaved += (s, e) => Reload();
            AppForms.Home.DaqiqScreenHostPolicy.OpenInShellOrShow(frm, null, "Assets/InvestmentProperty");
        }

        private void BtnDisclosure_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int fyId = global::App.AppSettings2.Default.ActiveFiscalYearID;
                // The end date comes from the fiscal year's default report range, the same source
                // the CSV export uses, so both cover the same period.
                DateTime toDate = RalveDor.AppReports.Common.DaqiqReportDateGuard.GetDefaultRange(fyId).DefaultTo;
                var report = _service.GenerateDisclosureReport(fyId, toDate);

                var win = new InvestmentPropertyDisclosureDialog(_service, report);
                win.Owner = Window.GetWindow(this);
                // Opens modally, so this handler blocks until the dialog closes.
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                // Unlike Reload, a failure here is shown to the user in a message box instead of
                // being logged.
                MessageBox.Show(Window.GetWindow(this), "حدث خطأ أثناء تحميل تقرير الإفصاح المعياري: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            int fyId = global::App.AppSettings2.Default.ActiveFiscalYearID;
            // The date is worked out before the save dialog opens, so the suggested file name
            // carries the period end in yyyy_MM_dd form.
            DateTime toDate = RalveDor.AppReports.Common.DaqiqReportDateGuard.GetDefaultRange(fyId).DefaultTo;

            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "ملفات CSV (*.csv)|*.csv",
                FileName = string.Format(CultureInfo.InvariantCulture, "تقرير_الإفصاح_عن_الأصول_الاستثمارية_حسب_المعيار_40_{0:yyyy_MM_dd}.csv", toDate)
            };

            // ShowDialog returns a nullable bool, and only true continues; cancelling skips the
            // export entirely.
            if (sfd.ShowDialog() == true)
            {
                try
                {
                    // The report is rebuilt from the service at export time, not from the grid
                    // rows, so the search and level filters have no effect on the file.
                    var report = _service.GenerateDisclosureReport(fyId, toDate);
                    string csvData = _service.GenerateDisclosureCsv(report);
                    // Encoding.UTF8 makes WriteAllText write a byte-order mark, and any existing
                    // file at the chosen path is overwritten.
                    File.WriteAllText(sfd.FileName, csvData, System.Text.Encoding.UTF8);
                    MessageBox.Show(Window.GetWindow(this), "تم تصدير تقرير الإفصاح (IAS 40) بنجاح إلى:\n" + sfd.FileName, "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // Failures in either building the report or writing the file (for example a
                    // locked target) end up here.
                    MessageBox.Show(Window.GetWindow(this), "خطأ أثناء عملية تصدير الملف:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
