/*
 * Builds a right-to-left WPF screen that lists lease contracts from LeaseService, shows four
 * summary figures, and offers filter, create, approve, schedule and disclosure actions. The
 * constructor only builds controls, so the grid stays empty until RefreshData runs; the host
 * triggers that through InitializeSurface. RefreshData reloads _dtContracts from the status combo
 * and search text, adds formatted date columns and recomputes the stat cards. ApplyFilter only
 * narrows the already loaded table's view as the user types. The editor, approval and schedule
 * actions reload through RefreshData afterwards, and CloseRequested leaves closing the window to
 * the host.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppClasses.Leases;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Leases
{
    public sealed class LeaseContractsWpfSurface : UserControl
    {
        /// <summary>
        /// One service instance serves every load and approval made from this surface.
        /// </summary>
        private readonly LeaseService _leaseService = new LeaseService();
        private readonly int _userId;
        private readonly bool _canAdd, _canEdit, _canApprove, _canPrint;

        /// <summary>
        /// Value text blocks inside the stat cards. CreateStatBorder hands them back through out
        /// parameters so RefreshData can rewrite their text later.
        /// </summary>
        private TextBlock _statActiveContracts, _statTotalRouAssets, _statTotalLiabilities, _statAnnualInterest;
        private TextBox _txtSearch;
        private ComboBox _cboStatus;
        private DataGrid _gridContracts;
        /// <summary>
        /// Table from the latest successful load. It is null until the first RefreshData, and
        /// ApplyFilter checks for that.
        /// </summary>
        private DataTable _dtContracts;

        /// <summary>
        /// Raised by the Close button. The surface never closes a window itself.
        /// </summary>
        public event EventHandler CloseRequested;

        public LeaseContractsWpfSurface(int userId, bool canAdd, bool canEdit, bool canApprove, bool canPrint)
        {
            _userId = userId;
            _canAdd = canAdd;
            _canEdit = canEdit;
            _canApprove = canApprove;
            _canPrint = canPrint;

            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            BuildUI();
        }

        /// <summary>
        /// Public entry point the host calls after showing; it only performs the first load.
        /// </summary>
        public void InitializeSurface() => RefreshData();

        private void BuildUI()
        {
            // Five rows, top to bottom: header, stats, info bar and filter/actions bar, each sized
            // to content, then the grid taking all remaining height.
            var root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Content = root;

            // Header
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };

            var titleStack = new StackPanel();
            titleStack.Children.Add(new TextBlock
            {
                Text = "عقود الإيجار (IFRS 16)",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush()
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = "إدارة عقود الإيجار مع التوليد التلقائي لجداول الإطفاء والقيود المحاسبية",
                FontSize = 12,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(0, 4, 0, 0)
            });
            DockPanel.SetDock(titleStack, Dock.Right);
            header.Children.Add(titleStack);

            // Buttons
            var buttonsStack = new StackPanel { Orientation = Orientation.Horizontal };
            var btnRefresh = FormKit.ActionButton("تحديث", Brushes.White, FormKit.PrimaryBrush(), 140);
            btnRefresh.Click += (s, e) => RefreshData();
            buttonsStack.Children.Add(btnRefresh);

            var btnClose = FormKit.ActionButton("إغلاق", Brushes.White, FormKit.TextBrush(), 90);
            btnClose.Margin = new Thickness(8, 0, 0, 0);
            // Only raises the event; with no subscriber, clicking does nothing.
            btnClose.Click += (s, e) => CloseRequested?.Invoke(this, EventArgs.Empty);
            buttonsStack.Children.Add(btnClose);

            DockPanel.SetDock(buttonsStack, Dock.Left);
            header.Children.Add(buttonsStack);

            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // Stats
            var statsGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Each card starts with placeholder text ("0" or "0.00") until RefreshData replaces it
            // with real figures.
            var statActive = CreateStatBorder("العقود النشطة", "0", "عقود قائمة", new SolidColorBrush(Color.FromRgb(226, 235, 255)), out _statActiveContracts);
            var statRou = CreateStatBorder("الأصول المحتفظ بها", "0.00", "صافي قيمة الأصول", new SolidColorBrush(Color.FromRgb(232, 242, 255)), out _statTotalRouAssets);
            var statLiab = CreateStatBorder("التزامات الإيجار", "0.00", "التزامات الإيجار", new SolidColorBrush(Color.FromRgb(255, 237, 213)), out _statTotalLiabilities);
            var statInterest = CreateStatBorder("مصروف الفائدة السنوي", "0.00", "تقديري", new SolidColorBrush(Color.FromRgb(254, 242, 242)), out _statAnnualInterest);

            Grid.SetColumn(statActive, 0);
            Grid.SetColumn(statRou, 1);
            Grid.SetColumn(statLiab, 2);
            Grid.SetColumn(statInterest, 3);
            statsGrid.Children.Add(statActive);
            statsGrid.Children.Add(statRou);
            statsGrid.Children.Add(statLiab);
            statsGrid.Children.Add(statInterest);
            Grid.SetRow(statsGrid, 1);
            root.Children.Add(statsGrid);

            // Info bar
            var infoBar = FormKit.InfoBar(new TextBlock
            {
                Text = "المعيار IFRS 16: جميع عقود الإيجار (التشغيلية والتمويلية) يجب الاعتراف بها في الميزانية العمومية. يتم إنشاء جدول إطفاء تلقائياً مع التزام الإيجار وأصل حق الاستخدام (ROU Asset)."
            });
            infoBar.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(infoBar, 2);
            root.Children.Add(infoBar);

            // Filter + Actions
            var filterBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var flowPanel = new DockPanel();

            // Right side: search & filter
            var filterStack = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(filterStack, Dock.Right);
            filterStack.Children.Add(new TextBlock { Text = "بحث:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Foreground = FormKit.TextBrush() });
            _txtSearch = new TextBox { Width = 180, Height = 32, VerticalContentAlignment = VerticalAlignment.Center };
            // Typing filters the loaded rows in memory through ApplyFilter without calling the
            // service. A status change instead triggers a full reload, which also passes the
            // current search text to the service.
            _txtSearch.TextChanged += (s, e) => ApplyFilter();
            filterStack.Children.Add(_txtSearch);

            filterStack.Children.Add(new TextBlock { Text = "الحالة:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0), Foreground = FormKit.TextBrush() });
            _cboStatus = new ComboBox { Width = 120, Height = 32 };
            // Each Tag is passed to GetLeaseContracts as the status argument. "all" stands for no
            // status filter, and the numeric tags match the Status column values: 1 is counted as
            // active and 0 is required for approval.
            _cboStatus.Items.Add(new ComboBoxItem { Content = "الكل", Tag = "all" });
            _cboStatus.Items.Add(new ComboBoxItem { Content = "مسودة", Tag = "0" });
            _cboStatus.Items.Add(new ComboBoxItem { Content = "معتمد", Tag = "1" });
            _cboStatus.Items.Add(new ComboBoxItem { Content = "ملغي", Tag = "2" });
            _cboStatus.Items.Add(new ComboBoxItem { Content = "منتهي", Tag = "3" });
            // The selection is set before SelectionChanged is attached, so building the UI does
            // not trigger a RefreshData.
            _cboStatus.SelectedIndex = 0;
            _cboStatus.SelectionChanged += (s, e) => RefreshData();
            filterStack.Children.Add(_cboStatus);
            flowPanel.Children.Add(filterStack);

            // Left side: buttons
            var actionsStack = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actionsStack, Dock.Left);

            var btnNew = FormKit.ActionButton("عقد إيجار جديد", FormKit.PrimaryBrush(), Brushes.White, 140);
            btnNew.Click += (s, e) => OpenNewContractWindow();
            actionsStack.Children.Add(btnNew);

            var btnApprove = FormKit.ActionButton("اعتماد والتوليد التلقائي", FormKit.SuccessBrush(), Brushes.White, 190);
            btnApprove.Margin = new Thickness(8, 0, 0, 0);
            btnApprove.Click += (s, e) => ApproveSelected();
            actionsStack.Children.Add(btnApprove);

            var btnSchedule = FormKit.ActionButton("عرض جدول الإطفاء", Brushes.White, FormKit.TextBrush(), 160);
            btnSchedule.Margin = new Thickness(8, 0, 0, 0);
            btnSchedule.Click += (s, e) => OpenAmortizationScheduleWindow();
            actionsStack.Children.Add(btnSchedule);

            var btnPrint = FormKit.ActionButton("طباعة", Brushes.White, FormKit.TextBrush(), 90);
            btnPrint.Margin = new Thickness(8, 0, 0, 0);
            btnPrint.Click += (s, e) => ShowIfrs16DisclosureReport();
            actionsStack.Children.Add(btnPrint);

            flowPanel.Children.Add(actionsStack);

            filterBorder.Child = flowPanel;
            Grid.SetRow(filterBorder, 3);
            root.Children.Add(filterBorder);

            // DataGrid
            _gridContracts = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                RowHeight = 36,
                FontSize = 12
            };

            // Columns bind by DataTable column name. StartDateStr and EndDateStr are not returned
            // by the service; RefreshData adds them. Passing true as the fourth argument formats
            // the value with N2.
            AddGridColumn("رقم العقد", "ContractNumber", 120);
            AddGridColumn("اسم الأصل / الموقع", "AssetName", 180);
            AddGridColumn("المؤجر", "LessorName", 150);
            AddGridColumn("تاريخ البدء", "StartDateStr", 95);
            FormKit.ApplyModernGridStyle(_gridContracts);
            AddGridColumn("تاريخ الانتهاء", "EndDateStr", 95);
            AddGridColumn("المدة (شهر)", "TotalMonths", 75);
            AddGridColumn("إيجار شهري", "MonthlyRent", 105, true);
            AddGridColumn("التزام الإيجار", "TotalLeaseLiability", 120, true);
            AddGridColumn("الأصل (ROU)", "TotalRouAsset", 120, true);
            AddGridColumn("التكلفة الرأسمالية", "DirectCosts", 90);
            AddGridColumn("الحالة", "StatusName", 150);

            // Double-clicking opens the schedule only when a row is selected, which avoids the
            // "select a contract" warning.
            _gridContracts.MouseDoubleClick += (s, e) =>
            {
                if (_gridContracts.SelectedItem != null) OpenAmortizationScheduleWindow();
            };

            Grid.SetRow(_gridContracts, 4);
            root.Children.Add(_gridContracts);
        }

        /// <summary>
        /// Creates the value text block with the initial text, wraps it in a FormKit stat card, and
        /// returns the card while exposing the text block through the out parameter.
        /// </summary>
        private static Border CreateStatBorder(string title, string val, string desc, Brush bgBrush, out TextBlock valueTextBlock)
        {
            valueTextBlock = new TextBlock { Text = val };
            return FormKit.StatCard(title, valueTextBlock, desc, bgBrush);
        }

        /// <summary>
        /// Reloads the contracts and recomputes the stat cards. Example: rows with Status 1, 0, 1
        /// and TotalLeaseLiability 1000, null, 500 give 2 active contracts, 1,500.00 in liabilities
        /// and 180.00 in annual interest.
        /// </summary>
        public void RefreshData()
        {
            try
            {
                // If the combo is not built yet, nothing is selected or the item has no Tag, the
                // status falls back to "all".
                string status = (_cboStatus?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
                string search = _txtSearch?.Text?.Trim();

                _dtContracts = _leaseService.GetLeaseContracts(status, search);

                // Add formatted date columns
                _dtContracts.Columns.Add("StartDateStr", typeof(string));
                _dtContracts.Columns.Add("EndDateStr", typeof(string));

                decimal totalRou = 0, totalLiab = 0;
                int activeCount = 0;
                foreach (DataRow row in _dtContracts.Rows)
                {
                    // A null date leaves its string cell as DBNull, so the grid cell shows empty.
                    if (row["StartDate"] != DBNull.Value) row["StartDateStr"] = Convert.ToDateTime(row["StartDate"]).ToString("yyyy-MM-dd");
                    if (row["EndDate"] != DBNull.Value) row["EndDateStr"] = Convert.ToDateTime(row["EndDate"]).ToString("yyyy-MM-dd");

                    // A DBNull Status makes Convert.ToInt32 throw, which lands in the catch below
                    // and abandons the rest of the refresh.
                    int st = Convert.ToInt32(row["Status"]);
                    if (st == 1) activeCount++;
                    // Null amounts count as zero in both totals.
                    totalRou += row["TotalRouAsset"] != DBNull.Value ? Convert.ToDecimal(row["TotalRouAsset"]) : 0;
                    totalLiab += row["TotalLeaseLiability"] != DBNull.Value ? Convert.ToDecimal(row["TotalLeaseLiability"]) : 0;
                }

                // The new table's view starts with no RowFilter. Search text reaches this load
                // only as the argument already passed to GetLeaseContracts.
                _gridContracts.ItemsSource = _dtContracts.DefaultView;

                if (_statActiveContracts != null) _statActiveContracts.Text = activeCount.ToString();
                if (_statTotalRouAssets != null) _statTotalRouAssets.Text = totalRou.ToString("N2") + " ر.س";
                if (_statTotalLiabilities != null) _statTotalLiabilities.Text = totalLiab.ToString("N2") + " ر.س";
                // The interest figure is total liability times 0.12; for example, 1,500 becomes
                // 180.00. It is formatted with N2 in the current culture.
                if (_statAnnualInterest != null) _statAnnualInterest.Text = (totalLiab * 0.12m).ToString("N2") + " ر.س";
            }
            catch (Exception ex)
            {
                // On failure the message box reports the error. The grid and cards keep their
                // earlier content unless the failure came after they were assigned.
                MessageBox.Show("خطأ في تحميل عقود الإيجار:\n" + ex.Message, "RalveDor", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Filters the loaded rows in memory. The trimmed text is passed through EscapeLike before
        /// it goes into a LIKE pattern that ORs three columns; for example, "A1" matches any
        /// contract number, asset name or lessor name containing A1. Blank text clears the filter.
        /// </summary>
        private void ApplyFilter()
        {
            if (_dtContracts == null) return;
            string search = FormKit.EscapeLike(_txtSearch.Text.Trim());
            if (string.IsNullOrWhiteSpace(search))
            {
                _dtContracts.DefaultView.RowFilter = string.Empty;
            }
            else
            {
                _dtContracts.DefaultView.RowFilter = $"ContractNumber LIKE '%{search}%' OR AssetName LIKE '%{search}%' OR LessorName LIKE '%{search}%'";
            }
        }

        private void OpenNewContractWindow()
        {
            // Passes 0 as the contract id. The callback ignores its argument and simply reloads
            // the list.
            LeaseContractEditorDialog.ShowDialog(Window.GetWindow(this), 0, _userId, (_) => RefreshData());
        }

        /// <summary>
        /// Approval requires a selected row whose Status is 0 and an explicit Yes in the
        /// confirmation. The service receives the contract id and current user id, the list reloads
        /// only when the result reports Success, and otherwise the service's own message is shown
        /// as an error.
        /// </summary>
        private void ApproveSelected()
        {
            var rowView = _gridContracts.SelectedItem as DataRowView;
            if (rowView == null)
            {
                MessageBox.Show("الرجاء تحديد عقد إيجار أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int id = Convert.ToInt32(rowView["Id"]);
            string number = Convert.ToString(rowView["ContractNumber"]);
            int st = Convert.ToInt32(rowView["Status"]);

            // Any status other than 0 is refused here before the service is called.
            if (st != 0)
            {
                MessageBox.Show("يمكن اعتماد عقود الإيجار في حالة مسودة فقط.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show($"هل أنت متأكد من اعتماد عقد الإيجار رقم «{number}»؟\n\nسيؤدي هذا إلى توليد جدول الإطفاء التلقائي (12 شهر) وتسجيل قيود الالتزام والأصل (IFRS 16) في النظام.", "تأكيد الاعتماد الآلي", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var res = _leaseService.ApproveLeaseContract(id, _userId);
                if (res.Success)
                {
                    MessageBox.Show(res.Message, "تم الاعتماد بنجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                    RefreshData();
                }
                else
                {
                    MessageBox.Show(res.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Reads the id, number and asset name from the selected row and opens the schedule dialog
        /// modally over this window. The callback reloads the list, so changes made in the dialog
        /// appear in the grid and the totals.
        /// </summary>
        private void OpenAmortizationScheduleWindow()
        {
            var rowView = _gridContracts.SelectedItem as DataRowView;
            if (rowView == null)
            {
                MessageBox.Show("الرجاء تحديد عقد إيجار لعرض جدول الإطفاء.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int id = Convert.ToInt32(rowView["Id"]);
            string number = Convert.ToString(rowView["ContractNumber"]);
            string assetName = Convert.ToString(rowView["AssetName"]);
            LeaseAmortizationDialog.ShowDialog(Window.GetWindow(this), id, number, assetName, _userId, () =>
            {
                RefreshData();
            });
        }

        /// <summary>
        /// Shows a modal window owned by this surface's window. It contains fixed explanatory text
        /// only and reads none of the loaded contract data.
        /// </summary>
        private void ShowIfrs16DisclosureReport()
        {
            var win = new Window
            {
                Title = "تقرير الإفصاحات المطلوبة (IFRS 16)",
                Width = 720,
                Height = 520,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = FormKit.UiFont(),
                Background = FormKit.SoftBackgroundBrush(),
                Owner = Window.GetWindow(this),
                ShowInTaskbar = false
            };

            var root = new StackPanel { Margin = new Thickness(16) };

            var infoBar = FormKit.InfoBar(new TextBlock { Text = "تقرير الإفصاحات القياسية لعقود الإيجار (IFRS 16.51-53)", FontWeight = FontWeights.Bold });
            infoBar.Margin = new Thickness(0, 0, 0, 12);
            root.Children.Add(infoBar);

            AddReportCard(root, "1. الإفصاحات العامة", "يتم عرض الالتزامات وأصول حق الاستخدام المرتبطة بعقود الإيجار المسجلة في النظام كبند مقترن ضمن الميزانية العمومية.");
            AddReportCard(root, "2. المصروفات القياسية", "تم احتساب مصروف الفائدة على الالتزام (Interest Expense) وقسط إهلاك أصل حق الاستخدام (Amortization Expense) ضمن القيود اليومية.");
            AddReportCard(root, "3. التدفقات النقدية", "تصنف دفعات أصل الالتزام ضمن أنشطة التمويل، وتصنف دفعات الفوائد ضمن الأنشطة التشغيلية في قائمة التدفقات النقدية.");
            AddReportCard(root, "4. الحوكمة المؤسسية للتدقيق", "جداول الإطفاء السابقة محمية بالكامل، وأي تعديل لاحق يتطلب ترحيل عكسي محاسبيا وقيود جديدة مطابقة للممارسات القياسية.");

            var closeBtn = FormKit.ActionButton("إغلاق", Brushes.White, FormKit.TextBrush(), 100);
            closeBtn.HorizontalAlignment = HorizontalAlignment.Left;
            closeBtn.Margin = new Thickness(0, 8, 0, 0);
            closeBtn.Click += (s, e) => win.Close();
            root.Children.Add(closeBtn);

            win.Content = new ScrollViewer { Content = root };
            // Blocks until the close button or the window's own close ends the dialog.
            win.ShowDialog();
        }

        /// <summary>
        /// Appends one bordered card with a bold title and wrapped body text to the given panel.
        /// </summary>
        private static void AddReportCard(StackPanel root, string title, string body)
        {
            var border = new Border { Background = Brushes.White, BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8) };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, Foreground = FormKit.PrimaryBrush(), FontSize = 12 });
            stack.Children.Add(new TextBlock { Text = body, Foreground = FormKit.TextBrush(), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            border.Child = stack;
            root.Children.Add(border);
        }

        /// <summary>
        /// Adds a read-only text column bound to the named DataTable column. When formatC is true
        /// the value is shown with N2, for example 1234.5 as 1,234.50; otherwise the value is shown
        /// unformatted. Width is in device-independent units.
        /// </summary>
        private void AddGridColumn(string header, string path, double width = 100, bool formatC = false)
        {
            var col = new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(path) { StringFormat = formatC ? "N2" : null },
                Width = width
            };
            _gridContracts.Columns.Add(col);
        }
    }
}
