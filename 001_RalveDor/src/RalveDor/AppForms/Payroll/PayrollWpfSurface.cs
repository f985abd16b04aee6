/*
 * Builds a right-to-left WPF payroll screen with a top bar of four action buttons, four KPI cards,
 * an info bar and a grid of payroll run headers, all filled from PayrollService. LoadData is the
 * refresh routine. The constructor calls it once every control exists, and the create-run,
 * run-details and leave-provision flows call it again after a change. The settings and reference
 * windows are built in code as modal windows. The settings window reads and writes
 * PayrollSettingsService parameters, while the reference window only shows read-only text. The KPI
 * value TextBlocks and the run collection are the state each refresh rewrites.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppClasses.Payroll;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Payroll
{
    public sealed class PayrollWpfSurface : UserControl
    {
        /// <summary>
        /// Each screen instance creates its own service objects. LoadData and the leave-provision
        /// and settings flows all use these two, rather than shared instances.
        /// </summary>
        private readonly PayrollService _service = new PayrollService();
        private readonly PayrollSettingsService _settings = new PayrollSettingsService();
        /// <summary>
        /// These four fields hold the value TextBlocks that AddKpiCard returns, so LoadData can
        /// rewrite the figures without rebuilding the cards.
        /// </summary>
        private TextBlock _kpiActiveEmployees;
        private TextBlock _kpiLatestGross;
        private TextBlock _kpiAccruedPayable;
        private TextBlock _kpiBenefitsCost;
        private DataGrid _grid;
        /// <summary>
        /// Bound once as the grid's ItemsSource. LoadData clears and refills this same collection,
        /// so the grid follows the change notifications and the binding never has to be reassigned.
        /// </summary>
        private ObservableCollection<PayrollService.PayrollRunHeader> _runs;

        public PayrollWpfSurface()
        {
            // RightToLeft mirrors the layout, so column 0 of each grid sits on the right. The
            // title lands on the right and the action buttons on the left.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            var root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The first three rows size to their content and the last star row takes the remaining
            // height, so the run grid grows with the control.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var topbar = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var topGrid = new Grid();
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var title = new StackPanel();
            title.Children.Add(new TextBlock { Text = "مسير الرواتب", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush() });
            title.Children.Add(new TextBlock { Text = "حساب وإثبات الرواتب والالتزامات وفقاً لمعيار IAS 19 (Employee Benefits)", FontSize = 12, Foreground = FormKit.MutedBrush(), Margin = new Thickness(0, 4, 0, 0) });
            Grid.SetColumn(title, 0);
            topGrid.Children.Add(title);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var btnNew = FormKit.ActionButton("إنشاء مسير جديد", FormKit.PrimaryBrush(), Brushes.White, 180);
            btnNew.Click += (s, e) => OnCreateRun();
            actions.Children.Add(btnNew);

            var btnLeave = FormKit.OutlineActionButton("تسجيل مخصصات الإجازات", 175);
            btnLeave.Click += (s, e) => OnLeaveProvision();
            actions.Children.Add(btnLeave);

            // This caption comes from Localization2.UiStrings.gaJ(), while the other three buttons
            // use literal text.
            var btnRates = FormKit.OutlineActionButton(Localization2.UiStrings.gaJ(), 140);
            btnRates.Click += (s, e) => OnRates();
            actions.Children.Add(btnRates);

            var btnSettings = FormKit.OutlineActionButton("إعدادات الضمان والضريبة", 160);
            btnSettings.Click += (s, e) => OnSettings();
            actions.Children.Add(btnSettings);

            Grid.SetColumn(actions, 1);
            topGrid.Children.Add(actions);
            topbar.Child = topGrid;
            Grid.SetRow(topbar, 0);
            root.Children.Add(topbar);

            var kpis = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // Four equal star columns, one per KPI card. The column indexes passed to AddKpiCard
            // below must stay within 0 to 3.
            for (int i = 0; i < 4; i++)
                kpis.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The texts given here are only starting values. LoadData overwrites each of them at
            // the end of the constructor.
            _kpiActiveEmployees = AddKpiCard(kpis, 0, "الموظفين النشطين", "0", "موظف مؤهل لعمليات الحساب", Localization2.UiStrings.anC(), new SolidColorBrush(Color.FromRgb(226, 235, 255)));
            _kpiLatestGross = AddKpiCard(kpis, 1, "آخر مسير مرحل - الإجمالي", Localization2.UiStrings.Gze(), "الوعاء الضريبي الشهري", Localization2.UiStrings.aOy(), new SolidColorBrush(Color.FromRgb(234, 248, 239)));
            _kpiAccruedPayable = AddKpiCard(kpis, 2, "صافي رواتب مرحلة (معلقة)", Localization2.UiStrings.Gze(), "مستحقات صافي دفع للموظفين", Localization2.UiStrings.anS(), new SolidColorBrush(Color.FromRgb(255, 237, 213)));
            _kpiBenefitsCost = AddKpiCard(kpis, 3, "مساهمات منشأة + تكاليف منافع", Localization2.UiStrings.Gze(), "إجمالي الالتزام تجاه موارد بشرية ومالية", Localization2.UiStrings.gaO(), new SolidColorBrush(Color.FromRgb(243, 232, 255)));
            Grid.SetRow(kpis, 1);
            root.Children.Add(kpis);

            var info = FormKit.InfoBar(new TextBlock { Text = "سجل الإقفال الشهري والإجازات غير المدفوعة: قم بحساب مسير شامل، ترحيله (إثبات المخصصات)، ثم تنفيذ الدفع لصافي الرواتب عند الاستحقاق واعتماد قيود إقفال الإجازات المتراكمة لكل موظف (IAS 19.18)." });
            info.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(info, 2);
            root.Children.Add(info);

            var gridBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4)
            };
            _grid = FormKit.MakeGrid();
            _runs = new ObservableCollection<PayrollService.PayrollRunHeader>();
            _grid.ItemsSource = _runs;
            // Each column is given a PayrollRunHeader member name as a string, such as NetTotal,
            // which LoadData also reads. The compiler does not check these strings, so renaming a
            // member means changing the matching string here.
            FormKit.AddColumn(_grid, "رقم المسير", "HeaderId", 120);
            FormKit.AddColumn(_grid, "الفترة", "PeriodMonth", 220);
            FormKit.AddColumn(_grid, "العملة", "CurrencyPosted", 100);
            FormKit.AddColumn(_grid, "الإجمالي", "EarningsTotal", 100, null, true);
            FormKit.AddColumn(_grid, "الخصومات", "DeductionsTotal", 140, null, true);
            FormKit.AddColumn(_grid, "صافي الدفع", "NetTotal", 145, null, true);
            FormKit.AddColumn(_grid, "كلفة إجمالية", "EmployerCostTotal", 145, null, true);
            FormKit.AddColumn(_grid, "الحالة", "StatusLabel", 130);

            // Opens the selected run. The handler is attached to the whole grid, so OnDoubleClick
            // checks for a selection itself.
            _grid.MouseDoubleClick += (s, e) => OnDoubleClick();

            gridBorder.Child = _grid;
            Grid.SetRow(gridBorder, 3);
            root.Children.Add(gridBorder);

            Content = root;

            // This call must come last, because LoadData writes to the KPI fields and to _runs.
            // Calling it before they are assigned would throw a NullReferenceException.
            LoadData();
        }

        /// <summary>
        /// Builds a stat card in the given column and returns only its value TextBlock. That return
        /// value is the handle the caller keeps for later updates, while the caption stays fixed
        /// after creation.
        /// </summary>
        private TextBlock AddKpiCard(Grid host, int column, string title, string value, string caption, string icon, Brush tint)
        {
            var valueText = new TextBlock { Text = value };
            var captionText = new TextBlock { Text = caption };
            var card = FormKit.StatCardWithHint(title, valueText, icon, tint, captionText);
            Grid.SetColumn(card, column);
            host.Children.Add(card);
            return valueText;
        }

        public void LoadData()
        {
            // EnsureSampleEmployees runs on every refresh, not only the first, and before the
            // active employees are counted.
            _service.EnsureSampleEmployees();
            var emps = _service.GetActiveEmployeesForPayroll();
            _kpiActiveEmployees.Text = emps.Count.ToString();

            var runs = _service.GetPayrollRuns();
            // The collection is emptied and then refilled in the order GetPayrollRuns returns, so
            // the grid shows the service's order.
            _runs.Clear();
            decimal latestGross = 0;
            decimal postedAccruals = 0;
            decimal latestOverhead = 0;
            PayrollService.PayrollRunHeader latestPosted = null;
            foreach (var r in runs)
            {
                _runs.Add(r);
                if (latestPosted == null && r.Status >= PayrollService.StatusPosted)
                    latestPosted = r;
                // Status is compared by value, so a run counts as accrued from StatusPosted up to
                // but not including StatusDisbursed. For example, a posted run with NetTotal 5,000
                // and a disbursed run with 3,000 give 5,000.
                if (r.Status >= PayrollService.StatusPosted && r.Status < PayrollService.StatusDisbursed)
                    postedAccruals += r.NetTotal;
            }

            // The first posted run returned is treated as the latest, so these two figures depend on the
            // order in which GetPayrollRuns returns runs. With no posted runs, both stay at 0.
            if (latestPosted != null)
            {
                latestGross = latestPosted.GrossTotal;
                // The benefits figure is employer cost minus gross. For example, an
                // EmployerCostTotal of 11,500 and a GrossTotal of 10,000 give 1,500.
                latestOverhead = latestPosted.EmployerCostTotal - latestPosted.GrossTotal;
            }

            // N2 formats in the current culture with two decimals, for example 10000 as
            // "10,000.00", and a fixed currency suffix is appended.
            _kpiLatestGross.Text = latestGross.ToString("N2") + " ر.ق";
            _kpiAccruedPayable.Text = postedAccruals.ToString("N2") + " ر.ق";
            _kpiBenefitsCost.Text = latestOverhead.ToString("N2") + " ر.ق";
        }

        private void OnCreateRun()
        {
            // The editor is passed 0, and the screen reloads only when the dialog reports IsSaved.
            // Closing it any other way leaves the grid and KPIs unchanged.
            var dlg = new PayrollRunEditorDialog(0);
            dlg.ShowDialog();
            if (dlg.IsSaved)
            {
                LoadData();
            }
        }

        private void OnDoubleClick()
        {
            // The as-cast gives null when nothing is selected or the item is not a run header, and
            // in that case no dialog opens.
            var sel = _grid.SelectedItem as PayrollService.PayrollRunHeader;
            if (sel != null)
            {
                OpenDetails(sel.PayrollId);
            }
        }

        private void OpenDetails(int id)
        {
            // ShowDialog blocks until the details dialog closes. The screen reloads only if that
            // dialog set DataChanged.
            var dlg = new PayrollRunDetailsDialog(id);
            dlg.ShowDialog();
            if (dlg.DataChanged)
            {
                LoadData();
            }
        }

        private void OnLeaveProvision()
        {
            // Builds a modal form in code with an employee picker, a days field and a daily rate
            // field. Its save handler posts a leave provision through PayrollService.
            var win = new Window
            {
                Title = "إضافة موظف عينة",
                Width = 560,
                Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = FormKit.UiFont(),
                Background = FormKit.SoftBackgroundBrush()
            };

            var grid = new Grid { Margin = new Thickness(16) };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18),
                SnapsToDevicePixels = true
            };

            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "تعريف موظف كعينة اختبارية", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), Margin = new Thickness(0, 0, 0, 14) });

            stack.Children.Add(new TextBlock { Text = "اختر الموظف", Foreground = FormKit.TextBrush(), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 4) });
            var cboEmp = new ComboBox { Height = 36, FontFamily = FormKit.UiFont(), BorderBrush = FormKit.LineBrush(), VerticalContentAlignment = VerticalAlignment.Center };
            // The save handler captures this list. Combo items are added in the same order, so the
            // combo's SelectedIndex is also the index into emps.
            var emps = _service.GetActiveEmployeesForPayroll();
            foreach (var emp in emps)
            {
                cboEmp.Items.Add(emp.DisplayName + " (" + emp.WorkerCode + ")");
            }
            // The first employee is preselected when any exist. With an empty list, SelectedIndex
            // stays -1 and the save guard returns without doing anything.
            if (cboEmp.Items.Count > 0) cboEmp.SelectedIndex = 0;
            stack.Children.Add(cboEmp);

            stack.Children.Add(new TextBlock { Text = "أيام الإجازة السنوية الدفعية (يوم)", Foreground = FormKit.TextBrush(), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) });
            // The days and rate fields start at 30 and 40.00. Both are parsed again on save, so
            // any edits are what get posted.
            var txtDays = new TextBox { Height = 36, Text = "30", FontFamily = FormKit.UiFont(), BorderBrush = FormKit.LineBrush(), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0) };
            stack.Children.Add(txtDays);

            stack.Children.Add(new TextBlock { Text = "أجر اليوم اليومي (ر.ق.)", Foreground = FormKit.TextBrush(), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) });
            var txtRate = new TextBox { Height = 36, Text = "40.00", FontFamily = FormKit.UiFont(), BorderBrush = FormKit.LineBrush(), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0) };
            stack.Children.Add(txtRate);

            card.Child = stack;
            Grid.SetRow(card, 0);
            grid.Children.Add(card);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
            var btnSave = FormKit.PrimaryButton("تسجيل بيانات الموظف التجريبي", 270);
            btnSave.Click += (s, e) =>
            {
                // This guard covers an empty list or no selection, where SelectedIndex is -1,
                // before emps is indexed.
                if (cboEmp.SelectedIndex < 0 || cboEmp.SelectedIndex >= emps.Count) return;
                var emp = emps[cboEmp.SelectedIndex];
                // Both fields must parse as decimals. Otherwise a warning is shown and the window
                // stays open with the entered text.
                if (!decimal.TryParse(txtDays.Text, out decimal days) || !decimal.TryParse(txtRate.Text, out decimal rate))
                {
                    MessageBox.Show("يرجى توضيح عدد الأيام وأجر اليوم بأرقام صحيحة.", "مسير الرواتب", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The current user's ID is used when a user is signed in with an ID above 0.
                // Otherwise the ID falls back to AppSettings2.Default.CurrentUserID, for example
                // when CurrentUser is null or UserID is 0.
                var result = _service.PostLeaveProvision(emp.WorkerId, days, rate, Auth.CurrentUser != null && Auth.CurrentUser.UserID > 0 ? Auth.CurrentUser.UserID : global::App.AppSettings2.Default.CurrentUserID);
                // On success the window closes first and LoadData then refreshes the KPIs. On
                // failure the service message is shown as a warning and the form stays open for
                // correction.
                if (result.Success)
                {
                    MessageBox.Show(result.Message, "مسير الرواتب", MessageBoxButton.OK, MessageBoxImage.Information);
                    win.Close();
                    LoadData();
                }
                else
                {
                    MessageBox.Show(result.Message, "مسير الرواتب", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            buttons.Children.Add(btnSave);

            var btnClose = FormKit.SecondaryButton("إغلاق", 90);
            // Closing here posts nothing and does not reload the screen.
            btnClose.Click += (s, e) => win.Close();
            buttons.Children.Add(btnClose);
            Grid.SetRow(buttons, 1);
            grid.Children.Add(buttons);

            win.Content = grid;
            win.ShowDialog();
        }

        private void OnSettings()
        {
            var win = new Window
            {
                Title = "إعدادات الضمان الاجتماعي والضريبة",
                Width = 560,
                Height = 490,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = FormKit.UiFont(),
                Background = FormKit.SoftBackgroundBrush()
            };

            var grid = new Grid { Margin = new Thickness(16) };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18),
                SnapsToDevicePixels = true
            };

            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "ضبط سياسات الخصومات المالية", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), Margin = new Thickness(0, 0, 0, 14) });

            // The parameters are loaded once when the window opens. The save handler edits this
            // same object and writes it back, so nothing is stored until Save succeeds.
            var cur = _settings.LoadParameters();

            stack.Children.Add(new TextBlock { Text = "اشتراك التأمينات الاجتماعية (الموظف %)", Foreground = FormKit.TextBrush(), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2) });
            // Rates are stored as fractions and shown as percentages. For example, 0.07 displays
            // as "7.00", in the current culture's format.
            var txtEmpSS = new TextBox { Height = 36, FontFamily = FormKit.UiFont(), BorderBrush = FormKit.LineBrush(), Text = (cur.EmployeeContributionRate * 100m).ToString(System.Globalization.CultureInfo.CurrentCulture), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0) };
            stack.Children.Add(txtEmpSS);

            stack.Children.Add(new TextBlock { Text = "اشتراك التأمينات الاجتماعية (المنشأة %)", Foreground = FormKit.TextBrush(), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 2) });
            var txtEmprSS = new TextBox { Height = 36, FontFamily = FormKit.UiFont(), BorderBrush = FormKit.LineBrush(), Text = (cur.EmployerContributionRate * 100m).ToString(System.Globalization.CultureInfo.CurrentCulture), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0) };
            stack.Children.Add(txtEmprSS);

            stack.Children.Add(new TextBlock { Text = "الاستثناء الضريبي الشهري السنوي", Foreground = FormKit.TextBrush(), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 2) });
            // The exemption is shown with N2 grouping, which is why the save handler parses it
            // with NumberStyles.Number and the current culture.
            var txtExempt = new TextBox { Height = 36, FontFamily = FormKit.UiFont(), BorderBrush = FormKit.LineBrush(), Text = cur.MonthlyTaxExemption.ToString("N2"), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0) };
            stack.Children.Add(txtExempt);

            var chkBasicOnly = new CheckBox { Content = "الاشتراك في التأمينات بناءً على الراتب الأساسي فقط", IsChecked = cur.SocialSecurityOnBasicOnly, Margin = new Thickness(0, 14, 0, 0), Foreground = FormKit.TextBrush() };
            stack.Children.Add(chkBasicOnly);

            card.Child = stack;
            Grid.SetRow(card, 0);
            grid.Children.Add(card);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
            var btnSave = FormKit.PrimaryButton("حفظ الإعدادات", 150);
            btnSave.Click += (s, e) =>
            {
                // All three fields must parse or nothing is saved. The exemption accepts the current
                // culture's group separators so the N2 text shown in txtExempt parses back. For example, "3,000.00"
                // becomes 3000.00.
                if (!decimal.TryParse(txtEmpSS.Text, out decimal empSS) || !decimal.TryParse(txtEmprSS.Text, out decimal emprSS) || !decimal.TryParse(txtExempt.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out decimal exemp))
                {
                    MessageBox.Show("يرجى إدخال النسب والرسوم بصيغة رقمية صحيحة.", "مسير الرواتب", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The percentage text is turned back into a fraction. For example, "7" entered
                // becomes 0.07, which reopens as 7.00.
                cur.EmployeeContributionRate = empSS / 100m;
                cur.EmployerContributionRate = emprSS / 100m;
                cur.MonthlyTaxExemption = exemp;
                // IsChecked is nullable. A null value is stored as false.
                cur.SocialSecurityOnBasicOnly = chkBasicOnly.IsChecked ?? false;
                // The settings are saved before the confirmation and close. LoadData is not
                // called, because no KPI or grid value here is read from these settings.
                _settings.SaveParameters(cur);

                MessageBox.Show("تم حفظ الإعدادات المالية بنجاح.", "مسير الرواتب", MessageBoxButton.OK, MessageBoxImage.Information);
                win.Close();
            };
            buttons.Children.Add(btnSave);

            var btnClose = FormKit.SecondaryButton("إغلاق", 90);
            btnClose.Click += (s, e) => win.Close();
            buttons.Children.Add(btnClose);

            Grid.SetRow(buttons, 1);
            grid.Children.Add(buttons);
            win.Content = grid;
            win.ShowDialog();
        }

        /// <summary>
        /// Shows a modal reference window with fixed explanatory text about posting a run and
        /// recording a leave provision. Nothing in it is saved or reloaded.
        /// </summary>
        private void OnRates()
        {
            var win = new Window
            {
                Title = "تعريفة مستخدمة في IAS 19",
                Width = 680,
                Height = 560,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = FormKit.UiFont(),
                Background = FormKit.SoftBackgroundBrush()
            };

            var grid = new Grid { Margin = new Thickness(16) };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18),
                SnapsToDevicePixels = true
            };

            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = "مرجع عمليات إقفال الإجازات وتحميل مصروف الرواتب",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                Margin = new Thickness(0, 0, 0, 12)
            });

            // The reference text is one literal whose lines are separated by \n. The TextBox below
            // wraps it and shows it as separate lines.
            var textLines = "يتم في نهاية المسير الشهري احتساب الأيام والأجور الواقعة على الموظف:\n1. * ترحيل المسير (Post Run): إثبات مصروف الرواتب وأعباء المنشأة على الأرباح والخسائر (على أساس الاستحقاق - IAS 19.13).\n2. * تسجيل إقفال الإجازة (Leave Provision): مطلوب بموجب IAS 19.18 فقرة نظراً لأن للموظفين حقاً مكتسباً في الإجازات السنوية مقابل الأداء الماضي، يجب قياس النفقة المستحقة (Accrued) وقيدها في قائمة المركز المالي كالتزام حالي (Provision for Compensated Absences).";
            
            // A read-only TextBox is used instead of a TextBlock so the long text can scroll
            // inside a fixed height of 380.
            var txtRates = new TextBox
            {
                Text = textLines,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 380,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = FormKit.SoftBackgroundBrush(),
                Foreground = FormKit.TextBrush(),
                FontFamily = FormKit.UiFont(),
                FontSize = 12.2,
                Padding = new Thickness(14),
                BorderBrush = FormKit.LineBrush()
            };
            stack.Children.Add(txtRates);
            card.Child = stack;

            Grid.SetRow(card, 0);
            grid.Children.Add(card);

            var btnClose = FormKit.SecondaryButton("إغلاق", 100);
            btnClose.HorizontalAlignment = HorizontalAlignment.Left;
            btnClose.Margin = new Thickness(0, 14, 0, 0);
            btnClose.Click += (s, e) => win.Close();
            Grid.SetRow(btnClose, 1);
            grid.Children.Add(btnClose);

            win.Content = grid;
            // ShowDialog keeps the payroll screen blocked until the reference window is closed.
            win.ShowDialog();
        }
    }
}
