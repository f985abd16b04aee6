/*
 * Provides a right-to-left WPF screen for maintaining workshop workers, with a searchable grid of
 * workers beside an edit form, backed by WorkshopWorkerService. The constructor only builds the
 * controls, so InitializeSurface must be called to load accounts, fill the grid and reset the form
 * to a new entry. Selecting a grid row copies its values into the form and sets _editingWorkerId.
 * Every save, PIN, statement and accrual action reads that id to decide between adding and
 * editing. After a successful write the grid is reloaded and the same worker is reselected, while
 * _suppressGridEvents keeps rebinding done by code from reloading the form. Failures are logged
 * and shown in a toast, and repeated failures of frequent operations are reported once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using ProjectReports;

namespace RalveDor.AppForms.Items
{
    /// <summary>سطح إدارة عمال الورشة (تدفق RTL).</summary>
    public sealed class WorkshopWorkersWpfSurface : UserControl
    {
        /// <summary>
        /// Raised only by the close button; the surface does not remove itself, so the host must
        /// listen for this event and close or detach it.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Single service instance used for every read and write: the worker list, saving, PIN
        /// changes, accrual accounts and linkable users.
        /// </summary>
        private readonly WorkshopWorkerService _service = new WorkshopWorkerService();
        private readonly RalveDor.AppForms.WpfNative.FormKit.Toast _toast = new RalveDor.AppForms.WpfNative.FormKit.Toast();
        /// <summary>
        /// Id of the acting user, passed to every service write and to the accrual call.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// Permission flags are fixed at construction. Both UpdateButtonStates and Save check them,
        /// so a disabled button is not the only guard.
        /// </summary>
        private readonly bool _canAdd;
        private readonly bool _canEdit;

        /// <summary>
        /// Latest table from GetWorkers, replaced on each Refresh; it stays null until the first
        /// Refresh, which ApplyFilter checks for.
        /// </summary>
        private DataTable _dt;
        private DataGrid _grid;
        private TextBox _txtSearch;
        private CheckBox _chkShowInactive;
        private TextBlock _statActive, _statLinked;

        private TextBlock _lblCode, _lblPinState;
        private TextBox _txtName, _txtPhone, _txtRoleTitle, _txtDailyRate, _txtNationalId, _txtNotes;
        private CheckBox _chkActive, _chkIsDriver;
        private ComboBox _cmbUser;
        private MelroliaAccountLookup _cmbAccount;
        private Button _btnNew, _btnSave, _btnSetPin, _btnClearPin, _btnRefresh, _btnCreateAccrual, _btnStatement;
        // العمليات عالية التكرار التي فشلت — يُسجَّل أول فشل فقط حتى تنجح العملية مجدداً.
        private readonly HashSet<string> _highFreqFailedOps = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Id of the worker shown in the form; 0 or any value &lt;= 0 means a new unsaved worker,
        /// which disables the PIN, statement and accrual actions.
        /// </summary>
        private int _editingWorkerId;
        /// <summary>
        /// Set while code changes the grid's ItemsSource or selection, so Grid_SelectionChanged
        /// does not reload the form from a row in the middle of an update.
        /// </summary>
        private bool _suppressGridEvents;
        /// <summary>
        /// Makes a failing users lookup log and toast only once; it is cleared again after the next
        /// successful load.
        /// </summary>
        private bool _usersLookupFailedLogged;

        /// <summary>
        /// Builds every control up front so all fields are non-null before any handler can run; no
        /// data is loaded until InitializeSurface.
        /// </summary>
        public WorkshopWorkersWpfSurface(int userId, bool canAdd, bool canEdit)
        {
            _userId = userId;
            _canAdd = canAdd;
            _canEdit = canEdit;
            // Setting right-to-left on the root makes all child layout inherit the mirrored
            // direction.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            BuildUi();
        }

        public void InitializeSurface()
        {
            // Runs the full reload under the ordinary Try, so a failure here is logged and toasted
            // instead of escaping to the host.
            Try(RefreshAll, "WorkshopWorkers_Initialize");
        }

        private void BuildUi()
        {
            // The split grid is added to this DockPanel last, so with the panel's default
            // last-child fill it takes whatever space the header, action bar and toast leave.
            var main = new DockPanel { Margin = new Thickness(14) };
            Content = main;

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(header, Dock.Top);
            main.Children.Add(header);

            // Either business type switches the subtitle to the variant that mentions drivers;
            // BuildFormPanel repeats the same test for the driver checkbox label.
            var readyMix = MelroliaBusinessTypeService.IsSelected(MelroliaBusinessType.ReadyMixConcrete)
                || MelroliaBusinessTypeService.IsSelected(MelroliaBusinessType.Comprehensive);
            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock { Text = "العمال والسائقون", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush() });
            titles.Children.Add(new TextBlock { Text = readyMix ? "بيانات العمال والسائقين في مصنع الخلطات — اربط العامل بحساب أجور لاحتساب المستحقات" : "بيانات العمال — اربط العامل بحساب أجور لاحتساب المستحقات", Foreground = FormKit.MutedBrush(), FontSize = 12 });
            header.Children.Add(titles);

            var stats = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            DockPanel.SetDock(stats, Dock.Left);
            _statActive = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), Text = "—" };
            _statLinked = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), Text = "—" };
            // The counters show a dash until Refresh counts the rows.
            var cardActive = FormKit.StatCard("العمال النشطون", _statActive, "عدد العمال النشطين الحاليين", FormKit.SoftInfoBrush());
            var cardLinked = FormKit.StatCard("مرتبطون حاسبياً", _statLinked, "عمال مرتبطون بحساب أجور في دليل الحسابات", FormKit.SoftInfoBrush());
            cardActive.Margin = new Thickness(8, 0, 0, 0);
            cardLinked.Margin = new Thickness(8, 0, 0, 0);
            stats.Children.Add(cardActive);
            stats.Children.Add(cardLinked);
            header.Children.Add(stats);

            // شريط الأزرار في الأسفل — يُضاف قبل الجدول ليأخذ الجدول المساحة المتبقية.
            var actionBar = BuildActionBar();
            DockPanel.SetDock(actionBar, Dock.Bottom);
            main.Children.Add(actionBar);

            // تنبيه عائم فوق النموذج.
            DockPanel.SetDock(_toast.Root, Dock.Top);
            // The toast is docked at the top after the header, so it sits between the header and
            // the split area.
            main.Children.Add(_toast.Root);

            // The star column gives the grid the leftover width, while the Auto column sizes to
            // the form card's 360-wide panel plus its margin.
            var splitGrid = new Grid();
            splitGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            splitGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            main.Children.Add(splitGrid);

            splitGrid.Children.Add(BuildGridPanel());
            var formPanel = BuildFormPanel();
            Grid.SetColumn(formPanel, 1);
            splitGrid.Children.Add(formPanel);
        }

        private FrameworkElement BuildGridPanel()
        {
            // Search box, inactive toggle and refresh button sit above a read-only, single-select
            // grid; the grid is only a picker, and every edit goes through the form.
            var panel = new DockPanel();

            var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(top, Dock.Top);

            var lblSearch = FormKit.Field("بحث (اسم / كود)", out _txtSearch);
            lblSearch.Width = 220;
            lblSearch.Margin = new Thickness(0, 0, 10, 0);
            // Each keystroke reapplies the row filter through the throttled Try, so a filter that
            // keeps failing is reported only once.
            _txtSearch.TextChanged += TxtSearch_TextChanged;
            top.Children.Add(lblSearch);

            _chkShowInactive = new CheckBox { Content = "عرض غير النشطين أيضاً", VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 10, 12), Foreground = FormKit.TextBrush() };
            // Both check states call Refresh because inactive rows come from the service, not from
            // the local filter.
            _chkShowInactive.Checked += ChkShowInactive_Checked;
            _chkShowInactive.Unchecked += ChkShowInactive_Unchecked;
            top.Children.Add(_chkShowInactive);

            _btnRefresh = FormKit.OutlineActionButton("تحديث", 100);
            _btnRefresh.Height = 38;
            _btnRefresh.VerticalAlignment = VerticalAlignment.Bottom;
            _btnRefresh.Margin = new Thickness(0, 0, 0, 10);
            _btnRefresh.Click += BtnRefresh_Click;
            top.Children.Add(_btnRefresh);
            panel.Children.Add(top);

            _grid = FormKit.MakeGrid();
            _grid.IsReadOnly = true;
            _grid.SelectionMode = DataGridSelectionMode.Single;
            // Columns bind to data table column names; the four *_text columns are ensured and
            // filled by Refresh rather than taken as-is from the service.
            FormKit.AddColumn(_grid, "worker_code", "الكود", width: 95);
            FormKit.AddRoleColumn(_grid, "name", "الاسم", MelroliaColumnRole.PrimaryText, width: 170);
            FormKit.AddColumn(_grid, "role_title", "الوظيفة", width: 120);
            FormKit.AddColumn(_grid, "phone", "الهاتف", width: 110);
            FormKit.AddColumn(_grid, "driver_flag_text", "سائق", width: 85);
            FormKit.AddColumn(_grid, "daily_rate_text", "أجرة يومية", width: 90, isNumber: true);
            FormKit.AddColumn(_grid, "status_text", "الحالة", width: 75);
            FormKit.AddColumn(_grid, "account_name", "حساب", width: 130);
            FormKit.AddColumn(_grid, "pin_state_text", "برقم سري", width: 60);
            // Sorting is turned on for every column once all of them are added, whatever AddColumn
            // set.
            foreach (DataGridColumn col in _grid.Columns)
            {
                col.CanUserSort = true;
            }
            _grid.SelectionChanged += Grid_SelectionChanged;
            panel.Children.Add(FormKit.Card(new Thickness(6), 12, _grid));

            return panel;
        }

        private FrameworkElement BuildFormPanel()
        {
            // Main fields are always visible, while national id, notes, wage account, accrual
            // creation and PIN controls sit in a collapsed expander.
            var panel = new StackPanel { Width = 360 };
            panel.Children.Add(new TextBlock { Text = "بيانات العامل", FontWeight = FontWeights.Bold, FontSize = 14, Foreground = FormKit.TextBrush(), Margin = new Thickness(0, 0, 0, 8) });

            // The code is display-only; for a new worker it is generated by the save, and
            // LoadSelected replaces this text with the stored code.
            _lblCode = new TextBlock { Text = "كود العامل: سيُولَّد عند الحفظ", Foreground = FormKit.MutedBrush(), FontSize = 12, Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(_lblCode);

            var fName = FormKit.Field("الاسم *", out _txtName);
            fName.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Add(fName);

            var row2 = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var fRole = FormKit.Field("الوظيفة/الدور", out _txtRoleTitle);
            Grid.SetColumn(fRole, 0);
            row2.Children.Add(fRole);
            var fPhone = FormKit.Field("الهاتف", out _txtPhone);
            Grid.SetColumn(fPhone, 2);
            row2.Children.Add(fPhone);
            panel.Children.Add(row2);

            var row3 = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var fRate = FormKit.Field("الأجرة اليومية", out _txtDailyRate);
            Grid.SetColumn(fRate, 0);
            row3.Children.Add(fRate);
            var driverReadyMix = MelroliaBusinessTypeService.IsSelected(MelroliaBusinessType.ReadyMixConcrete)
                || MelroliaBusinessTypeService.IsSelected(MelroliaBusinessType.Comprehensive);
            _chkIsDriver = new CheckBox { Content = driverReadyMix ? "سائق في مصنع الخلطات" : "سائق شاحنة خلطات", Foreground = FormKit.TextBrush(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
            Grid.SetColumn(_chkIsDriver, 2);
            row3.Children.Add(_chkIsDriver);
            panel.Children.Add(row3);

            // New entries default to active; NewItem resets the box to checked as well.
            _chkActive = new CheckBox { Content = "نشط", IsChecked = true, Foreground = FormKit.TextBrush(), Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(_chkActive);

            var refUser = FormKit.ComboField("مستخدم البرنامج", out _cmbUser);
            refUser.Margin = new Thickness(0, 0, 0, 8);
            // Binds to ItemEditorLookupItem.Name and Id, so SelectedValue is the boxed int id that
            // Save reads.
            _cmbUser.DisplayMemberPath = "Name";
            _cmbUser.SelectedValuePath = "Id";
            panel.Children.Add(refUser);

            var moreFields = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var fNat = FormKit.Field("هوية/جواز (تدقيق)", out _txtNationalId);
            fNat.Margin = new Thickness(0, 0, 0, 8);
            moreFields.Children.Add(fNat);
            var fNotes = FormKit.Field("ملاحظات", out _txtNotes);
            fNotes.Margin = new Thickness(0, 0, 0, 8);
            moreFields.Children.Add(fNotes);
            _cmbAccount = new MelroliaAccountLookup(false, "حساب أجور مرتبط (دائن) — عملة SYP");
            // A quick-add request from the lookup opens an account creation dialog, then reloads
            // the lookup and selects the new account.
            _cmbAccount.QuickAddRequested += OnQuickAddAccountRequested;
            var lblAcc = FormKit.FieldBase("حساب الأجور المرتبط");
            lblAcc.Children.Add(_cmbAccount);
            lblAcc.Margin = new Thickness(0, 0, 0, 4);
            moreFields.Children.Add(lblAcc);

            _btnCreateAccrual = FormKit.OutlineActionButton("إنشاء حساب مستحقات للعامل", 290, false);
            _btnCreateAccrual.Margin = new Thickness(0, 0, 0, 8);
            _btnCreateAccrual.Click += BtnCreateAccrual_Click;
            moreFields.Children.Add(_btnCreateAccrual);

            _lblPinState = new TextBlock { Text = "لم يُحدَّد رقم سري بعد.", Foreground = FormKit.MutedBrush(), FontSize = 12, Margin = new Thickness(0, 0, 0, 6) };
            moreFields.Children.Add(_lblPinState);
            var pinRow = new StackPanel { Orientation = Orientation.Horizontal };
            _btnSetPin = FormKit.OutlineActionButton("تحديد/تغيير الرقم السري", 95, false);
            _btnSetPin.ToolTip = "للعمال ذوي الكود فقط — عرض أرصدته الشخصية فقط، منفصل عن شاشة تسجيل دخول الحسابات.";
            _btnSetPin.Click += Btn_SetPin_Click;
            _btnClearPin = FormKit.OutlineActionButton("مسح الرقم السري", 90, false);
            _btnClearPin.Margin = new Thickness(8, 0, 0, 0);
            _btnClearPin.Click += Btn_ClearPin_Click;
            pinRow.Children.Add(_btnSetPin);
            pinRow.Children.Add(_btnClearPin);
            moreFields.Children.Add(pinRow);

            // The expander starts collapsed, but Save and LoadSelected still read and write its
            // fields while they are hidden.
            var expander = new Expander { Header = "بيانات إضافية / الحساب / الرقم السري", IsExpanded = false, Foreground = FormKit.TextBrush(), Margin = new Thickness(0, 4, 0, 0), Content = moreFields };
            panel.Children.Add(expander);

            var card = FormKit.Card(new Thickness(14), 12, panel);
            card.Margin = new Thickness(12, 0, 0, 0);
            card.VerticalAlignment = VerticalAlignment.Top;
            return card;
        }

        private FrameworkElement BuildActionBar()
        {
            // Button groups are docked to opposite ends, and the empty Border added last fills the
            // middle so the two groups stay apart.
            var bar = new DockPanel { Margin = new Thickness(0, 6, 0, 12) };

            var rightBox = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(rightBox, Dock.Right);

            _btnNew = FormKit.OutlineActionButton("إضافة", 100);
            _btnNew.Click += Btn_New_Click;

            _btnStatement = FormKit.OutlineActionButton("كشف الحساب", 140);
            _btnStatement.Click += Btn_Statement_Click;

            _btnSave = FormKit.ActionButton("حفظ التغييرات", FormKit.PrimaryBrush(), Brushes.White, 100);
            _btnSave.Click += Btn_Save_Click;

            rightBox.Children.Add(_btnNew);
            rightBox.Children.Add(new Border { Width = 8 });
            rightBox.Children.Add(_btnStatement);
            rightBox.Children.Add(new Border { Width = 8 });
            rightBox.Children.Add(_btnSave);
            bar.Children.Add(rightBox);

            var leftBox = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            DockPanel.SetDock(leftBox, Dock.Left);
            var btnClose = FormKit.OutlineActionButton("إغلاق", 90);
            btnClose.Click += Btn_Close_Click;
            leftBox.Children.Add(btnClose);
            bar.Children.Add(leftBox);

            bar.Children.Add(new Border());
            return bar;
        }

        /// <summary>
        /// Reloads the worker table, fills the display-only columns row by row, updates the two
        /// counters, then rebinds the grid and reapplies the search. Example: rows with is_active
        /// 1, 1, 0 and ref_user_id 5, null, 7 give 2 active and 2 linked. Rebinding clears the grid
        /// selection, but the form keeps its values and _editingWorkerId.
        /// </summary>
        private void Refresh()
        {
            _dt = _service.GetWorkers(_chkShowInactive.IsChecked == true);

            // Each column is added only when absent, because adding an existing column name throws
            // DuplicateNameException.
            if (!_dt.Columns.Contains("status_text")) _dt.Columns.Add("status_text", typeof(string));
            if (!_dt.Columns.Contains("pin_state_text")) _dt.Columns.Add("pin_state_text", typeof(string));
            if (!_dt.Columns.Contains("driver_flag_text")) _dt.Columns.Add("driver_flag_text", typeof(string));
            if (!_dt.Columns.Contains("daily_rate_text")) _dt.Columns.Add("daily_rate_text", typeof(string));

            int active = 0, linked = 0;
            foreach (DataRow row in _dt.Rows)
            {
                // DBNull or any value other than 1 counts as inactive. The is_active, has_pin and
                // ref_user_id columns must exist, while is_driver and daily_rate_h are checked
                // before use.
                bool isActive = row["is_active"] != DBNull.Value && Convert.ToInt32(row["is_active"]) == 1;
                row["status_text"] = isActive ? "نشط" : "غير نشط";
                row["pin_state_text"] = (row["has_pin"] != DBNull.Value && Convert.ToInt32(row["has_pin"]) == 1) ? "نعم" : "—";
                bool isDriverRow = row.Table.Columns.Contains("is_driver") && row["is_driver"] != DBNull.Value && Convert.ToInt32(row["is_driver"]) == 1;
                row["driver_flag_text"] = isDriverRow ? "سائق" : "—";
                decimal rate = row.Table.Columns.Contains("daily_rate_h") && row["daily_rate_h"] != DBNull.Value
                    ? Convert.ToDecimal(row["daily_rate_h"], CultureInfo.InvariantCulture) : 0m;
                // A missing or zero rate shows a dash; otherwise the N2 format of the current
                // culture applies, e.g. 1500 shows as 1,500.00 with English number formatting.
                row["daily_rate_text"] = rate > 0 ? rate.ToString("N2") : "—";
                if (isActive) active++;
                // This counter counts rows with a non-null ref_user_id, not rows with a linked
                // account.
                if (row["ref_user_id"] != DBNull.Value) linked++;
            }

            _statActive.Text = active.ToString();
            _statLinked.Text = linked.ToString();

            // Suppression covers both rebinding and filtering so the resulting selection changes
            // do not call LoadSelected; the finally block restores it even if filtering throws.
            _suppressGridEvents = true;
            try
            {
                _grid.ItemsSource = _dt.DefaultView;
                ApplyFilter();
            }
            finally
            {
                _suppressGridEvents = false;
            }
        }

        /// <summary>
        /// Filters the current view by a LIKE substring match on name or worker code. The search
        /// text is trimmed and passed through EscapeLike before it is spliced in. Example: typing
        /// 12 keeps workers whose name contains 12 or whose code, as text, contains 12, such as
        /// 1203. Empty text passes an empty filter string.
        /// </summary>
        private void ApplyFilter()
        {
            if (_dt == null) return;
            string term = FormKit.EscapeLike((_txtSearch.Text ?? string.Empty).Trim());
            // worker_code is converted to string so LIKE also matches when the column is numeric.
            FormKit.SafeRowFilter(_dt, term.Length == 0 ? string.Empty
                : "name LIKE '%" + term + "%' OR CONVERT(worker_code, 'System.String') LIKE '%" + term + "%'");
        }

        /// <summary>
        /// Puts the form into new-worker mode: id 0, selection cleared without triggering
        /// LoadSelected, default values, the users list reloaded without a worker, no account, and
        /// focus in the name box.
        /// </summary>
        private void NewItem()
        {
            _editingWorkerId = 0;
            _suppressGridEvents = true;
            try
            {
                _grid.SelectedItem = null;
            }
            finally
            {
                _suppressGridEvents = false;
            }
            _lblCode.Text = "كود العامل: سيُولَّد عند الحفظ";
            _txtName.Text = string.Empty;
            _txtPhone.Text = string.Empty;
            _txtRoleTitle.Text = string.Empty;
            _txtDailyRate.Text = string.Empty;
            _txtNationalId.Text = string.Empty;
            _txtNotes.Text = string.Empty;
            _chkIsDriver.IsChecked = false;
            _chkActive.IsChecked = true;
            // Passing 0 loads linkable users with no current worker and selects the no-link entry.
            LoadUserCombo(0, null);
            _cmbAccount.Clear();
            _lblPinState.Text = "لم يُحدَّد رقم سري بعد.";
            UpdateButtonStates();
            _txtName.Focus();
        }

        private void LoadSelected()
        {
            // Returns without change when nothing is selected, for example right after the grid is
            // rebound.
            if (!(_grid.SelectedItem is DataRowView row)) return;
            _editingWorkerId = FormKit.SafeInt(row, "id", 0);
            _lblCode.Text = "كود العامل: " + FormKit.SafeStr(row, "worker_code", string.Empty);
            _txtName.Text = FormKit.SafeStr(row, "name", string.Empty);
            _txtPhone.Text = FormKit.SafeStr(row, "phone", string.Empty);
            _txtRoleTitle.Text = FormKit.SafeStr(row, "role_title", string.Empty);
            decimal rate = row.Row.Table.Columns.Contains("daily_rate_h") && row["daily_rate_h"] != DBNull.Value
                ? Convert.ToDecimal(row["daily_rate_h"], CultureInfo.InvariantCulture) : 0m;
            // The form shows the rate without grouping so it can be edited and parsed back: 150.50
            // becomes 150.5, 200 becomes 200, and 0 leaves the box empty.
            _txtDailyRate.Text = rate > 0 ? rate.ToString("0.##") : string.Empty;
            _txtNationalId.Text = FormKit.SafeStr(row, "national_id", string.Empty);
            _txtNotes.Text = FormKit.SafeStr(row, "notes", string.Empty);
            _chkIsDriver.IsChecked = FormKit.SafeInt(row, "is_driver", 0) == 1;
            _chkActive.IsChecked = FormKit.SafeInt(row, "is_active", 0) == 1;
            int? userId = row["ref_user_id"] != DBNull.Value ? Convert.ToInt32(row["ref_user_id"]) : (int?)null;
            // The users list is reloaded for this worker's id before the stored user id is
            // selected.
            LoadUserCombo(_editingWorkerId, userId);
            // A null account is passed to the lookup as 0.
            int accId = row["ref_account_id"] == DBNull.Value ? 0 : Convert.ToInt32(row["ref_account_id"]);
            _cmbAccount.SetSelectedById(accId);
            bool hasPin = FormKit.SafeInt(row, "has_pin", 0) == 1;
            _lblPinState.Text = hasPin ? "يوجد رقم سري مُحدَّد." : "لم يُحدَّد رقم سري بعد.";
            UpdateButtonStates();
        }

        /// <summary>الرقم السري والكشف وإنشاء الحساب تتطلب عاملاً محفوظاً محدداً؛ الحفظ يتبع صلاحية الإضافة أو التعديل.</summary>
        private void UpdateButtonStates()
        {
            bool isNew = _editingWorkerId <= 0;
            // New stays tied to add rights even while an existing worker is being edited.
            _btnNew.IsEnabled = _canAdd;
            _btnSave.IsEnabled = isNew ? _canAdd : _canEdit;
            _btnSetPin.IsEnabled = !isNew && _canEdit;
            _btnClearPin.IsEnabled = !isNew && _canEdit;
            if (_btnStatement != null) _btnStatement.IsEnabled = !isNew;
            if (_btnCreateAccrual != null) _btnCreateAccrual.IsEnabled = !isNew && _canEdit;
        }

        /// <summary>ينشئ حساب مستحقات للعامل المحدد ويربطه به فوراً (مستقلاً عن حفظ النموذج).</summary>
        private void CreateAccrualForSelected()
        {
            try
            {
                // Guards run in this order: non-empty name, saved worker, edit rights. The name
                // sent is the form's current text, which may differ from the stored name.
                string name = _txtName.Text.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    _toast.Show("أدخل اسم العامل في النموذج أولاً.");
                    _txtName.Focus();
                    return;
                }
                if (_editingWorkerId <= 0)
                {
                    _toast.Show("احفظ العامل أولاً قبل إنشاء حساب المستحقات.");
                    return;
                }
                if (!_canEdit)
                {
                    _toast.Show("ليست لديك صلاحية تعديل هذا العامل.");
                    return;
                }
                // A non-positive returned id is treated as no result and shows nothing.
                int accId = _service.EnsureWorkerAccrualAccount(_editingWorkerId, name, _userId);
                if (accId > 0)
                {
                    // The reload puts the new account into the lookup's source, but it also clears
                    // the selection, so the new id is selected afterwards.
                    ReloadLookups();
                    _cmbAccount.SetSelectedById(accId);
                    _toast.Show("تم إنشاء حساب المستحقات وربطه بالعامل.", true);
                }
            }
            catch (Exception ex)
            {
                // This method handles its own errors instead of going through Try, and shows
                // whatever message ErrorReporter returns.
                _toast.Show(ErrorReporter.ReportError(ex, "تعذر إنشاء الحساب", "WorkshopWorkersWpfSurface.CreateAccrualForSelected"));
            }
        }

        private void OpenSelectedStatement()
        {
            if (_editingWorkerId <= 0)
            {
                _toast.Show("اختر عاملاً لعرض كشف حسابه.");
                return;
            }
            // The statement opens modally, owned by the hosting window; it blocks until closed and
            // is not wrapped in Try.
            var win = new RalveDor.AppForms.Workshop.WorkerAccountStatementDialog(_editingWorkerId) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }

        private void Save()
        {
            // Checks the permission that matches new or existing mode, then collects the form
            // values into one SaveWorker call. On success it reloads the grid and reselects the
            // saved worker, and that selection change reloads the form from the refreshed row.
            bool isNew = _editingWorkerId <= 0;
            if (isNew && !_canAdd)
            {
                _toast.Show("ليست لديك صلاحية إضافة عمال جدد.");
                return;
            }
            if (!isNew && !_canEdit)
            {
                _toast.Show("ليست لديك صلاحية تعديل هذا العامل.");
                return;
            }

            // The no-link entry has id 0, and any non-int value also becomes 0; both are sent as
            // null.
            int userRefId = _cmbUser.SelectedValue is int id ? id : 0;
            int accountRefId = _cmbAccount.SelectedAccountId;
            // Rate text that cannot be parsed falls back to the 0 passed here, which the grid
            // later shows as a dash.
            decimal dailyRate = FormKit.ParseUserDecimal(_txtDailyRate.Text, 0m);
            var result = _service.SaveWorker(
                _editingWorkerId,
                _txtName.Text,
                _chkActive.IsChecked == true,
                userRefId > 0 ? (int?)userRefId : null,
                accountRefId > 0 ? (int?)accountRefId : null,
                _txtPhone.Text,
                _txtRoleTitle.Text,
                _chkIsDriver.IsChecked == true,
                dailyRate,
                _txtNationalId.Text,
                _txtNotes.Text,
                _userId);

            // The service message is shown for both outcomes; on failure the form keeps what the
            // user typed.
            _toast.Show(result.Message, result.Success);
            if (!result.Success) return;

            int savedId = result.WorkerId;
            // Only a positive returned id replaces _editingWorkerId, so a newly added worker
            // switches the form to edit mode.
            if (savedId > 0) _editingWorkerId = savedId;
            Refresh();
            SelectWorkerById(savedId);
            UpdateButtonStates();
        }

        private void SelectWorkerById(int id)
        {
            // _grid.Items reflects the current search filter, so a worker hidden by the filter is
            // not found and the selection stays empty. Setting SelectedItem is not suppressed
            // here, so a match triggers LoadSelected.
            foreach (var item in _grid.Items)
            {
                if (!(item is DataRowView v)) continue;
                if (FormKit.SafeInt(v, "id", 0) != id) continue;
                _grid.SelectedItem = v;
                _grid.ScrollIntoView(v);
                return;
            }
        }

        private void SetPin()
        {
            // Returns silently when there is no saved worker or no edit rights.
            if (_editingWorkerId <= 0 || !_canEdit)
            {
                return;
            }
            string pin = FormKit.PromptText("تحديد/تغيير الرقم السري", "تحديد الرقم السري");
            // A null prompt result ends without calling the service; any other string, including
            // an empty one, goes to SetPin.
            if (pin == null)
            {
                return;
            }
            var result = _service.SetPin(_editingWorkerId, pin, _userId);
            _toast.Show(result.Message, result.Success);
            if (result.Success)
            {
                // The label is set directly, and the reselection that follows reloads it from the
                // refreshed has_pin value.
                _lblPinState.Text = "يوجد رقم سري مُحدَّد.";
                Refresh();
                SelectWorkerById(_editingWorkerId);
            }
        }

        private void ClearPin()
        {
            // Same guards as SetPin, but it asks for confirmation and calls the service only on a
            // yes.
            if (_editingWorkerId <= 0 || !_canEdit)
            {
                return;
            }
            if (!MelroliaDialogs.Confirm(this, "هل تريد مسح الرقم السري لهذا العامل؟", "مسح الرقم السري", "نعم", "لا"))
            {
                return;
            }
            var result = _service.ClearPin(_editingWorkerId, _userId);
            _toast.Show(result.Message, result.Success);
            if (result.Success)
            {
                _lblPinState.Text = "لم يُحدَّد رقم سري بعد.";
                Refresh();
                SelectWorkerById(_editingWorkerId);
            }
        }

        // تنفيذ آمن للعمليات؛ العمليات عالية التكرار (التصفية أثناء الكتابة، تغيّر التحديد) تسجّل أول فشل فقط.
        private void Try(Action act, string opName)
        {
            // Ordinary operations report every failure.
            Try(act, opName, false);
        }

        /// <summary>
        /// Runs the action and logs any exception as a business error with a generic toast. For
        /// high-frequency operations, the first failure adds the name to _highFreqFailedOps and is
        /// reported. Later failures find the name already present and return silently, and a
        /// success removes it so the next failure is reported again. Example: three failing
        /// keystrokes in the search box give one log entry and one toast.
        /// </summary>
        private void Try(Action act, string opName, bool highFrequency)
        {
            try
            {
                act();
                if (highFrequency && opName != null)
                {
                    _highFreqFailedOps.Remove(opName);
                }
            }
            catch (Exception ex)
            {
                if (highFrequency && opName != null)
                {
                    if (!_highFreqFailedOps.Add(opName))
                    {
                        return;
                    }
                }
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, opName, "خطأ", null,
                    "تفاصيل تقنية: " + (opName ?? "—"), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show("حدث خطأ، تم تسجيله تلقائيًا.");
            }
        }

        /// <summary>
        /// Order matters: the account source is loaded, then the grid, and NewItem runs last to
        /// reset the form and load the users list, leaving the screen in new-entry mode.
        /// </summary>
        private void RefreshAll()
        {
            ReloadLookups();
            Refresh();
            NewItem();
        }

        /// <summary>
        /// Only filtering and selection changes use the throttled path; the accrual, statement and
        /// close handlers bypass Try entirely.
        /// </summary>
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) => Try(ApplyFilter, "WorkshopWorkers_ApplyFilter", highFrequency: true);
        private void ChkShowInactive_Checked(object sender, RoutedEventArgs e) => Try(Refresh, "WorkshopWorkers_RefreshToggle");
        private void ChkShowInactive_Unchecked(object sender, RoutedEventArgs e) => Try(Refresh, "WorkshopWorkers_RefreshToggle");
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Try(Refresh, "WorkshopWorkers_Refresh");
        /// <summary>
        /// Selection changes made by code while suppression is set are ignored.
        /// </summary>
        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!_suppressGridEvents) Try(LoadSelected, "WorkshopWorkers_LoadSelected", highFrequency: true); }
        private void BtnCreateAccrual_Click(object sender, RoutedEventArgs e) => CreateAccrualForSelected();
        private void Btn_SetPin_Click(object sender, RoutedEventArgs e) => Try(SetPin, "WorkshopWorkers_SetPin");
        private void Btn_ClearPin_Click(object sender, RoutedEventArgs e) => Try(ClearPin, "WorkshopWorkers_ClearPin");
        private void Btn_New_Click(object sender, RoutedEventArgs e) => Try(NewItem, "WorkshopWorkers_NewItem");
        private void Btn_Statement_Click(object sender, RoutedEventArgs e) => OpenSelectedStatement();
        private void Btn_Save_Click(object sender, RoutedEventArgs e) => Try(Save, "WorkshopWorkers_Save");
        private void Btn_Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

        private static DataTable LoadPostableAccounts()
        {
            // Loads the account lookup table and keeps only rows whose ref_acc starts with one of
            // three prefixes, compared ordinally; a null lookup result yields an empty table named
            // Account. Clone copies the schema only, and ImportRow copies each matching row into
            // it.
            var acc = new Account();
            acc.Data_Get_LkpAcc_All_Sub(null, false, true);
            DataTable allAccounts = acc.Dt_Get_LkpAcc ?? new DataTable("Account");
            DataTable postable = allAccounts.Clone();
            postable.TableName = "Account";
            foreach (DataRow row in allAccounts.Rows)
            {
                string refAcc = FormKit.SafeStr(row, "ref_acc", string.Empty);
                if (refAcc.StartsWith("151", StringComparison.Ordinal)
                    || refAcc.StartsWith("152", StringComparison.Ordinal)
                    || refAcc.StartsWith("181", StringComparison.Ordinal))
                {
                    postable.ImportRow(row);
                }
            }
            return postable;
        }

        private void OnQuickAddAccountRequested(string suggestedName)
        {
            // Opens the WinForms quick-add dialog with the suggested name. Only an OK result with
            // a positive new id reloads the lookup source and selects that account. The using
            // block disposes the dialog, and each error is logged under the UI category and
            // toasted.
            try
            {
                using (var dialog = new RalveDor.AppForms.Accounts.FrmAccountQuickAddNew(
                    161,
                    "إضافة حساب أجور عامل جديد",
                    suggestedName ?? string.Empty))
                {
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || dialog.CreatedAccountId <= 0)
                    {
                        return;
                    }
                    _cmbAccount.RefreshAndSelect(LoadPostableAccounts(), dialog.CreatedAccountId);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "WorkshopWorkersWpfSurface.OnQuickAddAccountRequested", "خطأ", null,
                    "تفاصيل تقنية: WorkshopWorkersWpfSurface.OnQuickAddAccountRequested", null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show("حدث خطأ، تم تسجيله تلقائيًا.");
            }
        }

        private void ReloadLookups()
        {
            // Replaces the account lookup's source and clears its selection, so any caller that
            // needs an account selected must select it afterwards.
            _cmbAccount.SetSource(LoadPostableAccounts());
            _cmbAccount.Clear();
        }

        // فشل تحميل المستخدمين القابلين للربط يُسجَّل وينبَّه عنه مرة واحدة حتى ينجح التحميل مجدداً.
        private void LoadUserCombo(int editingWorkerId, int? selectUserId)
        {
            // Builds a leading no-link entry with id 0, followed by the service's linkable users;
            // if the service throws, the list holds only that entry. The requested user is
            // selected, or the no-link entry when none or 0 is given.
            var items = new List<ItemEditorLookupItem>
            {
                new ItemEditorLookupItem { Id = 0, Name = "— بلا ربط —" },
            };
            try
            {
                foreach (DataRow row in _service.GetLinkableUsers(editingWorkerId).Rows)
                {
                    items.Add(new ItemEditorLookupItem
                    {
                        Id = FormKit.SafeInt(row, "Id", 0),
                        Name = FormKit.SafeStr(row, "Name", string.Empty),
                    });
                }
                // Reset on success so a later failure is reported again.
                _usersLookupFailedLogged = false;
            }
            catch (Exception ex)
            {
                if (!_usersLookupFailedLogged)
                {
                    _usersLookupFailedLogged = true;
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "WorkshopWorkersWpfSurface.LoadUserCombo", "خطأ", null,
                        "تفاصيل تقنية: WorkshopWorkersWpfSurface.LoadUserCombo", null, null, null, MelroliaErrorSeverity.Error);
                    _toast.Show("حدث خطأ، تم تسجيله تلقائيًا.");
                }
            }
            // Assigning a new list also gives the combo a new default view, so a filter left over
            // from earlier typing does not carry over.
            _cmbUser.ItemsSource = items;
            _cmbUser.SelectedValue = selectUserId.HasValue && selectUserId.Value > 0 ? selectUserId.Value : 0;
            // Called on every load, but it takes effect only the first time for this combo.
            AttachAutocomplete(_cmbUser);
        }

        /// <summary>يجعل ComboBox قابلاً للكتابة مع تصفية العناصر أثناء الكتابة.
        /// <para/>تُتجاهل تغيّرات النص التي لا تنشأ عن كتابة فعلية (دون تركيز داخل الصندوق)، وتُفتح القائمة
        /// عبر Dispatcher بأولوية Background بعد ثبات التركيز بدل فتحها مباشرة داخل الحدث.</para>
        /// </summary>
        private static void AttachAutocomplete(ComboBox combo)
        {
            // The Tag marker and the IsEditable check stop handlers from being added twice when
            // LoadUserCombo runs again; a combo that is already editable for another reason is
            // left alone.
            if (combo == null || Equals(combo.Tag, "AutoCompleteAttached") || combo.IsEditable) return;
            combo.Tag = "AutoCompleteAttached";
            combo.IsEditable = true;
            combo.IsTextSearchEnabled = false;
            combo.StaysOpenOnEdit = true;
            // Shared by both handlers of this combo; it is set while DropDownClosed writes the
            // selected name, so that write is not treated as typing.
            bool isUpdatingText = false;
            combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) =>
            {
                if (isUpdatingText) return;
                // تغيّر النص دون تركيز داخل الصندوق لا ينشأ عن كتابة فعلية — يُتجاهل.
                if (!combo.IsKeyboardFocusWithin) return;
                // Text equal to the selected item's name came from a selection, not from typing,
                // so the list is not filtered.
                if (combo.SelectedItem is ItemEditorLookupItem cur && string.Equals(cur.Name, combo.Text, StringComparison.Ordinal)) return;

                string term = (combo.Text ?? string.Empty).Trim();
                var viewDefault = System.Windows.Data.CollectionViewSource.GetDefaultView(combo.ItemsSource);
                if (viewDefault == null) return;
                // Empty text clears the filter. Otherwise items whose name contains the text,
                // ignoring case, are kept; e.g. typing ab keeps entries named Abc and Xab.
                viewDefault.Filter = term.Length == 0 ? null
                    : (Predicate<object>)(o => o is ItemEditorLookupItem l && l.Name != null && l.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);

                if (!combo.IsDropDownOpen)
                {
                    combo.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The conditions are checked again when the queued call runs, since focus,
                        // drop-down state or a text update may have changed in between; an
                        // InvalidOperationException from opening is ignored.
                        if (combo.IsKeyboardFocusWithin && !combo.IsDropDownOpen && !isUpdatingText)
                        {
                            try { combo.IsDropDownOpen = true; } catch (InvalidOperationException) { }
                        }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }));
            // Closing the drop-down removes the filter so the full list shows next time, and
            // writes the selected name into the text under the isUpdatingText guard.
            combo.DropDownClosed += (s, e) =>
            {
                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(combo.ItemsSource);
                if (view != null) view.Filter = null;

                // عرض اسم العنصر المختار في النص.
                if (combo.SelectedItem is ItemEditorLookupItem sel)
                {
                    isUpdatingText = true;
                    try { combo.Text = sel.Name; } finally { isUpdatingText = false; }
                }
            };
        }
    }
}
