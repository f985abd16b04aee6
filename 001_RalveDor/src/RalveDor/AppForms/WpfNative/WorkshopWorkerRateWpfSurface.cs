/*
 * Lets a user pick a worker, list that worker's pay-rate rows in a read-only grid, and edit them
 * through a form above the grid. The worker list comes straight from a user table through
 * DatabaseAccess, while reading, saving and deleting rates all go through
 * WorkshopWorkerRateService. Selecting a worker reloads the grid and clears the form. Selecting a
 * grid row copies it into the form and enables Delete, and a successful save or delete reloads the
 * grid and clears the form again. _selectedRateId is the shared state that links a chosen grid row
 * to Delete, with 0 meaning no row.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.Classes;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>WPF surface for managing worker pay rates (hourly + overtime) with effective dates.</summary>
    public class WorkshopWorkerRateWpfSurface : UserControl
    {
        /// <summary>
        /// These controls are created in BuildLayout. They must exist before WireEvents runs,
        /// because loading workers fires handlers that touch the grid, the date picker and the
        /// buttons.
        /// </summary>
        private ComboBox _cbWorkers;
        private DatePicker _dpEffectiveDate;
        private TextBox _txtHourlyRate;
        private TextBox _txtOvertimeRate;
        private TextBox _txtNotes;
        private DataGrid _gridRates;
        private Button _btnSave;
        private Button _btnNew;
        private Button _btnDelete;

        /// <summary>
        /// The rate service handles every read and write of rate rows; _db is used here only to
        /// fetch the worker list.
        /// </summary>
        private readonly WorkshopWorkerRateService _rateService = new WorkshopWorkerRateService();
        private readonly DatabaseAccess _db = new DatabaseAccess();
        /// <summary>
        /// Id of the grid row currently copied into the form, or 0 when there is none; 0 keeps
        /// Delete disabled and makes DeleteRate return early.
        /// </summary>
        private int _selectedRateId;

        public WorkshopWorkerRateWpfSurface()
        {
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            // Order matters here. BuildLayout creates every control and attaches the handlers, and
            // only then does WireEvents fill the worker list, whose first selection runs
            // OnWorkerSelectionChanged against the finished controls.
            BuildLayout();
            WireEvents();
        }

        private void BuildLayout()
        {
            var grid = new Grid { Margin = new Thickness(16) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The title and the form card size to their content, and the rates grid takes all the
            // remaining height.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var title = FormKit.SectionTitle("إدارة أسعار ساعات العمل");
            Grid.SetRow(title, 0);
            grid.Children.Add(title);

            // Card with form
            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 10, 0, 12),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1)
            };

            var formGrid = new Grid();
            // The worker column gets 1.5 of 4.5 shares, which is one third of the width; each of
            // the other three columns gets two ninths.
            formGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            formGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            formGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            formGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            formGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            formGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            formGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Worker
            var workerPanel = new StackPanel { Margin = new Thickness(4) };
            workerPanel.Children.Add(new TextBlock { Text = "العامل *", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            _cbWorkers = new ComboBox { Height = 32 };
            // This handler is attached before the date picker, buttons and grid exist. That works
            // only because the combo receives its items later, in WireEvents.
            _cbWorkers.SelectionChanged += (s, e) => OnWorkerSelectionChanged();
            workerPanel.Children.Add(_cbWorkers);
            Grid.SetColumn(workerPanel, 0); Grid.SetRow(workerPanel, 0);
            formGrid.Children.Add(workerPanel);

            // Effective date
            var dpPanel = new StackPanel { Margin = new Thickness(4) };
            dpPanel.Children.Add(new TextBlock { Text = "تاريخ السريان *", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            _dpEffectiveDate = new DatePicker { Height = 32, SelectedDate = DateTime.Today };
            dpPanel.Children.Add(_dpEffectiveDate);
            Grid.SetColumn(dpPanel, 1); Grid.SetRow(dpPanel, 0);
            formGrid.Children.Add(dpPanel);

            // Hourly rate
            var hourlyField = FormKit.NumberField("السعر بالساعة *", out _txtHourlyRate);
            Grid.SetColumn(hourlyField, 2); Grid.SetRow(hourlyField, 0);
            formGrid.Children.Add(hourlyField);

            // Overtime rate
            var otField = FormKit.NumberField("سعر ساعة إضافية", out _txtOvertimeRate);
            Grid.SetColumn(otField, 3); Grid.SetRow(otField, 0);
            formGrid.Children.Add(otField);

            // Notes
            var notesField = FormKit.Field("ملاحظات", out _txtNotes);
            Grid.SetColumn(notesField, 0); Grid.SetColumnSpan(notesField, 4); Grid.SetRow(notesField, 1);
            formGrid.Children.Add(notesField);

            // Buttons
            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(4, 10, 4, 0)
            };
            _btnSave = FormKit.PrimaryButton("حفظ السعر", 0);
            _btnSave.Click += (s, e) => SaveRate();
            buttonsPanel.Children.Add(_btnSave);

            _btnNew = FormKit.SecondaryButton("جديد", 0);
            _btnNew.Margin = new Thickness(8, 0, 0, 0);
            _btnNew.Click += (s, e) => OnNewRequested();
            buttonsPanel.Children.Add(_btnNew);

            _btnDelete = FormKit.DangerButton("حذف", 0);
            _btnDelete.Margin = new Thickness(8, 0, 0, 0);
            // Delete starts disabled and is enabled only by OnRateRowSelected once a grid row is
            // chosen.
            _btnDelete.IsEnabled = false;
            _btnDelete.Click += (s, e) => DeleteRate();
            buttonsPanel.Children.Add(_btnDelete);

            Grid.SetColumn(buttonsPanel, 0); Grid.SetColumnSpan(buttonsPanel, 4); Grid.SetRow(buttonsPanel, 2);
            formGrid.Children.Add(buttonsPanel);

            card.Child = formGrid;
            Grid.SetRow(card, 1);
            grid.Children.Add(card);

            // DataGrid
            _gridRates = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                RowHeight = 36,
                ColumnHeaderHeight = 36
            };
            // These binding paths must match the column names of the table returned by
            // GetWorkerRates. OnRateRowSelected reads the same names from the selected
            // DataRowView.
            _gridRates.Columns.Add(new DataGridTextColumn { Header = "المعرف", Binding = new System.Windows.Data.Binding("ID"), Width = 70 });
            _gridRates.Columns.Add(new DataGridTextColumn { Header = "تاريخ السريان", Binding = new System.Windows.Data.Binding("effective_date") { StringFormat = "dd/MM/yyyy" }, Width = 120 });
            // N3 shows three decimals, so 12.5 appears as 12.500.
            _gridRates.Columns.Add(new DataGridTextColumn { Header = "السعر بالساعة", Binding = new System.Windows.Data.Binding("hourly_rate") { StringFormat = "N3" }, Width = 120 });
            _gridRates.Columns.Add(new DataGridTextColumn { Header = "سعر إضافي", Binding = new System.Windows.Data.Binding("overtime_rate") { StringFormat = "N3" }, Width = 120 });
            _gridRates.Columns.Add(new DataGridTextColumn { Header = "ملاحظات", Binding = new System.Windows.Data.Binding("notes"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _gridRates.SelectionChanged += (s, e) => OnRateRowSelected();

            Grid.SetRow(_gridRates, 2);
            grid.Children.Add(_gridRates);

            Content = grid;
        }

        private void WireEvents()
        {
            try
            {
                // Fills the worker combo with ID and FullName rows; DisplayMemberPath shows the
                // name, while SelectedValue yields the ID. Setting index 0 fires SelectionChanged,
                // so the first worker's rates load at once. An empty table leaves nothing selected
                // and no rates loaded.
                var dt = new DataTable();
                _db.GetData("SELECT ID, FullName FROM Sys_Users ORDER BY FullName", null, dt);
                _cbWorkers.ItemsSource = dt.DefaultView;
                _cbWorkers.DisplayMemberPath = "FullName";
                _cbWorkers.SelectedValuePath = "ID";
                if (dt.Rows.Count > 0) _cbWorkers.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // After a failure the combo stays empty, so a later save stops at its
                // choose-worker check.
                MessageBox.Show("خطأ تحميل العمال: " + ex.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnWorkerSelectionChanged()
        {
            // The selected value is null when nothing is selected, for example before any items
            // are loaded.
            if (_cbWorkers.SelectedValue == null) return;
            int workerId = Convert.ToInt32(_cbWorkers.SelectedValue);
            LoadRates(workerId);
            // Clearing after the reload keeps the form from still showing a row that belongs to
            // the previous worker.
            OnNewRequested();
        }

        private void LoadRates(int workerId)
        {
            try
            {
                var table = _rateService.GetWorkerRates(workerId);
                // Replacing ItemsSource drops any current grid selection.
                _gridRates.ItemsSource = table.DefaultView;
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ تحميل الأسعار: " + ex.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnRateRowSelected()
        {
            var row = _gridRates.SelectedItem as DataRowView;
            // This branch also runs when the selection is cleared, as when the grid source is
            // replaced. It resets the id and disables Delete.
            if (row == null) { _selectedRateId = 0; _btnDelete.IsEnabled = false; return; }

            _selectedRateId = Convert.ToInt32(row["ID"]);

            // A null date leaves the picker on its previous value rather than clearing it.
            if (row["effective_date"] != DBNull.Value)
                _dpEffectiveDate.SelectedDate = Convert.ToDateTime(row["effective_date"]);
            // Rates are written as N3 text, such as 1,234.500. decimal.TryParse in SaveRate
            // accepts the current culture's group separators, so the text parses back to the same
            // value.
            _txtHourlyRate.Text = Convert.ToDecimal(row["hourly_rate"]).ToString("N3");
            _txtOvertimeRate.Text = Convert.ToDecimal(row["overtime_rate"]).ToString("N3");
            _txtNotes.Text = row["notes"] != DBNull.Value ? Convert.ToString(row["notes"]) : "";
            _btnDelete.IsEnabled = true;
        }

        private void OnNewRequested()
        {
            _selectedRateId = 0;
            _dpEffectiveDate.SelectedDate = DateTime.Today;
            _txtHourlyRate.Text = "";
            _txtOvertimeRate.Text = "";
            _txtNotes.Text = "";
            _btnDelete.IsEnabled = false;
        }

        private void SaveRate()
        {
            if (_cbWorkers.SelectedValue == null)
            {
                MessageBox.Show("اختر العامل", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int workerId = Convert.ToInt32(_cbWorkers.SelectedValue);
            // A cleared date picker falls back to today's date.
            DateTime effectiveDate = _dpEffectiveDate.SelectedDate ?? DateTime.Today;

            // The hourly rate is required, and blank, non-numeric or negative text is rejected.
            // For example, "-1" fails, while "  7.25 " is trimmed and accepted as 7.25.
            if (!decimal.TryParse(_txtHourlyRate.Text.Trim(), out decimal hourlyRate) || hourlyRate < 0)
            {
                MessageBox.Show("أدخل سعر ساعة صحيح", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The overtime rate is optional. When TryParse fails it sets its out value to 0, so
            // blank or non-numeric text is saved as 0.
            decimal.TryParse(_txtOvertimeRate.Text.Trim(), out decimal overtimeRate);
            string notes = _txtNotes.Text.Trim();

            // The service returns a result whose Message is shown as-is, whether the save succeeds
            // or fails.
            var result = _rateService.SaveWorkerRate(workerId, effectiveDate, hourlyRate, overtimeRate, notes, 1);
            if (result.Success)
            {
                MessageBox.Show(result.Message, "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                // On success the grid reloads and the form clears, the same sequence as a worker
                // change.
                LoadRates(workerId);
                OnNewRequested();
            }
            else
            {
                MessageBox.Show(result.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DeleteRate()
        {
            // Returns early when no grid row is selected; the button is normally disabled in that
            // state as well.
            if (_selectedRateId <= 0) return;

            var confirm = MessageBox.Show("هل أنت متأكد من حذف هذا السعر؟", "تأكيد الحذف",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // The worker id is read before deleting so that the same worker's list can be reloaded
            // afterwards.
            int workerId = Convert.ToInt32(_cbWorkers.SelectedValue);

            // The service reports only a bool, so a failure shows a fixed message with no reason.
            if (_rateService.DeleteRate(_selectedRateId))
            {
                MessageBox.Show("تم الحذف بنجاح", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadRates(workerId);
                OnNewRequested();
            }
            else
            {
                MessageBox.Show("فشل الحذف", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
