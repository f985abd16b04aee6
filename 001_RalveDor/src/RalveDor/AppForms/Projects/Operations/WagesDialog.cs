/*
 * A WPF dialog for entering project wage costs as an editable grid of lines plus a settlement
 * choice between cash and accrued-wages accounts. BuildInputs builds the account pickers, the grid
 * bound to an observable row collection, and the toolbar. Each grid row recomputes its own amount
 * when its count, days or rate text changes. RecalcTotal sums the row amounts into the total
 * label, and ScheduleRefresh is called after each change. BuildDraft and ApplyDraft translate
 * between the grid and a WagesDraft, so the base class can save a draft and restore it later.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.ComponentModel;
using AiTopicModels;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor.AppForms.Projects.Operations
{
    /// <summary>
    /// حوار ترحيل الأجور: شبكة عمال / عدد العمال × عدد الأيام × الأجر اليومي،
    /// مع تسوية نقدًا أو ترحيلًا إلى مستحقات الأجور.
    /// </summary>
    public sealed class WagesDialog : ProjectOperationDialogBase
    {
        private DataGrid _grid;
        private TextBlock _lblTotal;
        private TextBlock _lblAccrualHint;
        private Button _btnCreateAccrual;
        private RadioButton _rdoCash, _rdoAccrual;
        private MelroliaAccountLookup _wagesPicker, _cashPicker, _accrualPicker;
        private FrameworkElement _cashField, _accrualField;
        /// <summary>
        /// The loaded account tables are kept so UpdateResolutionFields can test whether any
        /// accrued-wages account exists, and CreateAccrualAccount can replace the table after
        /// adding one.
        /// </summary>
        private DataTable _cash, _accruals;
        /// <summary>
        /// Serves as the grid's ItemsSource, so adding, removing or clearing entries here updates
        /// the grid directly. RecalcTotal and BuildDraft both read from this collection.
        /// </summary>
        private readonly ObservableCollection<WagesGridRow> _rows = new ObservableCollection<WagesGridRow>();

        public WagesDialog(int centerId) : base(centerId, UiStrings.afD(), UiStrings.afd()) { }

        protected override string InputsHint => UiStrings.lTJ();

        /// <summary>
        /// Controls are created top to bottom in display order. The settlement fields must exist
        /// before any radio Checked handler can run, because UpdateResolutionFields reads them.
        /// </summary>
        protected override void BuildInputs(StackPanel panel)
        {
            DataTable expenseAccounts = Service.LoadExpenseAccounts(UiStrings.cYi());
            _wagesPicker = MakeAccountPicker(UiStrings.lTj(), expenseAccounts, out FrameworkElement wagesField);
            // The wages expense picker is preselected with the service's default account; the user
            // can still change it.
            _wagesPicker.SetSelectedById(Service.DefaultWagesAccountId());
            panel.Children.Add(wagesField);

            panel.Children.Add(FormKit.SectionTitle(UiStrings.lTK()));

            _grid = FormKit.MakeGrid();
            // The grid is made editable so users can type counts, days, rates and amounts straight
            // into the bound row objects.
            _grid.IsReadOnly = false;
            _grid.MinHeight = 150; _grid.MaxHeight = 260;
            _grid.ItemsSource = _rows;

            // The first argument of each column is reused as the name in the row's PropertyChanged
            // notifications. The column registration and the notification name must stay the same
            // string, or the cell will not refresh.
            FormKit.AddColumn(_grid, UiStrings.awV(), UiStrings.lTk(), 0, null, false, true, true);
            FormKit.AddColumn(_grid, UiStrings.lTL(), UiStrings.lTl(), 95, null, true, true, false);
            FormKit.AddColumn(_grid, UiStrings.ETL(), UiStrings.cWI(), 80, null, true, true, false);
            FormKit.AddColumn(_grid, UiStrings.fXq(), UiStrings.lTM(), 115, null, true, true, false);
            FormKit.AddColumn(_grid, UiStrings.Cuh(), UiStrings.aXD(), 130, null, true, true, false);
            // Totals are recalculated only after a committed edit. See OnCellEndEdit for why that
            // work is deferred.
            _grid.CellEditEnding += OnCellEndEdit;
            panel.Children.Add(_grid);

            var toolbar = new Grid { Margin = new Thickness(0, 6, 0, 8) };
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _lblTotal = new TextBlock { FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Foreground = FormKit.TextBrush() };
            Grid.SetColumn(_lblTotal, 0);
            toolbar.Children.Add(_lblTotal);

            var btnAdd = FormKit.PrimaryButton(UiStrings.lTm(), 100);
            // A new line starts with a description and zero factors, which AddRow shows as blank
            // cells. The new line is then selected so the user can start typing in it.
            btnAdd.Click += (sender, e) => { AddRow(UiStrings.lTs(), 0, 0, 0); _grid.SelectedIndex = _rows.Count - 1; };
            var btnPick = FormKit.SecondaryButton(UiStrings.lTN(), 125);
            btnPick.Click += (sender, e) => OpenWorkerPicker();
            var btnOpenWorkers = FormKit.SecondaryButton(UiStrings.lTn(), 175);
            btnOpenWorkers.Click += OnOpenWorkersScreen;
            var btnWorkerStatement = FormKit.SecondaryButton(UiStrings.lTO(), 100);
            btnWorkerStatement.Click += (sender, e) => OpenSelectedWorkerStatement();
            var btnDel = FormKit.DangerButton(UiStrings.lTo(), 95);
            btnDel.Click += (sender, e) =>
            {
                // Deleting needs a selected row. Without one, the user gets a toast and nothing is
                // removed.
                var selected = _grid.SelectedItem as WagesGridRow;
                if (selected == null) { Toast.Show(UiStrings.Ewx(), false); return; }
                _rows.Remove(selected);
                RecalcTotal();
                ScheduleRefresh();
            };
            var actions = FormKit.ButtonRow(btnAdd, btnPick, btnOpenWorkers, btnWorkerStatement, btnDel);
            Grid.SetColumn(actions, 1);
            toolbar.Children.Add(actions);
            panel.Children.Add(toolbar);

            panel.Children.Add(FormKit.SectionTitle(UiStrings.Zt()));
            // Cash starts checked in the initializer, before any Checked handler is attached. That
            // way no handler runs while the cash and accrual fields are still null.
            _rdoCash = new RadioButton { Content = UiStrings.lTP(), IsChecked = true, GroupName = UiStrings.lTp() };
            _rdoAccrual = new RadioButton { Content = UiStrings.lTQ(), GroupName = UiStrings.lTp() };
            // حُدِّث الخيار يجدد حقل الحساب المناسب.
            _rdoCash.Checked += (sender, e) => UpdateResolutionFields();
            _rdoAccrual.Checked += (sender, e) => UpdateResolutionFields();
            panel.Children.Add(RadioRow(_rdoCash, _rdoAccrual));

            _cash = Service.LoadCashBankAccounts();
            _cashPicker = MakeAccountPicker(UiStrings.lTq(), _cash, out _cashField);
            // Only the cash picker is auto-filled here. The accrual picker is filled lazily when
            // accrual is first chosen.
            SelectFirstIfEmpty(_cashPicker, _cash);
            panel.Children.Add(_cashField);

            _accruals = Service.LoadAccruedWagesAccounts();
            _accrualPicker = MakeAccountPicker(UiStrings.lTR(), _accruals, out _accrualField);
            // The accrual field, hint and create button start collapsed because cash is the
            // default settlement.
            _accrualField.Visibility = Visibility.Collapsed;
            panel.Children.Add(_accrualField);
            _lblAccrualHint = FormKit.HelperText(UiStrings.lTr());
            _lblAccrualHint.Foreground = FormKit.DangerBrush();
            _lblAccrualHint.Visibility = Visibility.Collapsed;
            panel.Children.Add(_lblAccrualHint);
            _btnCreateAccrual = FormKit.SecondaryButton(UiStrings.lTS(), 250);
            _btnCreateAccrual.HorizontalAlignment = HorizontalAlignment.Right;
            _btnCreateAccrual.Margin = new Thickness(0, 4, 0, 0);
            _btnCreateAccrual.Visibility = Visibility.Collapsed;
            _btnCreateAccrual.Click += (sender, e) => CreateAccrualAccount();
            panel.Children.Add(_btnCreateAccrual);

            // A single blank line is added so the grid never opens empty, and the total label
            // shows zero from the start.
            AddRow(UiStrings.lTs(), 0, 0, 0);
            RecalcTotal();
        }

        /// <summary>تبديل الحقول حسب خيار التسوية، وإظهار تحذير/زر إنشاء حساب الأجور المستحقة عند الحاجة.</summary>
        private void UpdateResolutionFields()
        {
            // A null or false IsChecked both count as not cash, so the accrual path is the
            // fallback.
            bool cash = _rdoCash.IsChecked == true;
            _cashField.Visibility = cash ? Visibility.Visible : Visibility.Collapsed;
            _accrualField.Visibility = cash ? Visibility.Collapsed : Visibility.Visible;
            // A warning is needed only when accrual is chosen and no accrued-wages account is
            // loaded, whether the table is null or has zero rows.
            bool needAccrual = !cash && (_accruals == null || _accruals.Rows.Count == 0);
            _lblAccrualHint.Visibility = needAccrual ? Visibility.Visible : Visibility.Collapsed;
            // The create button appears only when the warning is shown and the user also has add
            // permission. Without permission, the user sees the warning alone.
            _btnCreateAccrual.Visibility = needAccrual && CanCreateAccrualAccount() ? Visibility.Visible : Visibility.Collapsed;
            // When switching to accrual, the first accrued-wages account is selected if none is
            // chosen yet.
            if (!cash) SelectFirstIfEmpty(_accrualPicker, _accruals);
            ScheduleRefresh();
        }

        /// <summary>هل يملك المستخدم صلاحية إضافة حساب الأجور المستحقة.</summary>
        private static bool CanCreateAccrualAccount()
        {
            // Either of the two permission keys with the Add action is enough to create the
            // account.
            return PermissionService.Has(UiStrings.ael(), PermAction.Add) || PermissionService.Has(UiStrings.aem(), PermAction.Add);
        }

        /// <summary>إنشاء حساب الأجور المستحقة من دون مغادرة الشاشة، ثم اختياره تلقائيًا.</summary>
        private void CreateAccrualAccount()
        {
            // Permission is checked again at click time, not just when the button was shown.
            if (!CanCreateAccrualAccount())
            {
                MelroliaDialogs.Warn(this, UiStrings.GW(), UiStrings.lTT(), null);
                return;
            }
            // Nothing is created unless the user confirms. Cancelling simply returns.
            if (!MelroliaDialogs.Confirm(this, UiStrings.Eep(), UiStrings.lTt(), UiStrings.lTU(), UiStrings.aI(), true, false)) return;
            try
            {
                // After creation the table is reloaded, and the picker's source is replaced before
                // selecting the new id. Otherwise the id would not be in the list it selects from.
                int id = Service.CreateAccruedWagesAccount(UiStrings.lTu());
                _accruals = Service.LoadAccruedWagesAccounts();
                _accrualPicker.SetSource(_accruals);
                _accrualPicker.SetSelectedById(id);
                // Re-running this with a non-empty table hides the warning and the create button.
                UpdateResolutionFields();
                Toast.Show(UiStrings.lTV(), true);
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                MelroliaDialogs.Warn(this, UiStrings.Eep(), ex.Message, null);
            }
            catch (Exception ex)
            {
                // Validation errors raised by the service are shown as plain warnings in the catch
                // above. Any other failure is logged and then shown as an error dialog.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, UiStrings.lTv(), UiStrings.lTW(), null, UiStrings.lTw(), null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, UiStrings.Eep(), UiStrings.lTw(), UiStrings.lTX(), ex);
            }
        }
        #region اختيار العامل

        /// <summary>إضافة سطر للعامل المحدد بعدد ساعاته/أيامه.</summary>
        public void AddRow(string description, decimal workers, decimal days, decimal dailyRate)
        {
            // Zero or negative factors become empty text, so the cell appears blank rather than
            // showing 0. The property setters recompute the amount, and the last one set (the
            // rate) produces the final value.
            _rows.Add(new WagesGridRow
            {
                Description = description ?? string.Empty,
                WorkersText = workers > 0 ? EditNumber(workers) : string.Empty,
                DaysText = days > 0 ? EditNumber(days) : string.Empty,
                RateText = dailyRate > 0 ? EditNumber(dailyRate) : string.Empty
                // التكلفة الفعلية = workers * days * dailyRate (WagesGridRow.Amount).
            });
            RecalcTotal();
            ScheduleRefresh();
        }

        /// <summary>
        /// يضبط خيار «نقدًا / مستحقات» برمجيًا (مثلًا عند التقاط مسودة لحفظها في مرجع) فيُحدَّث الحوار
        /// الحقول المرئية والتحقق تلقائيًا. عند اختيار المستحقات يُختار حساب المستحقات الأول غير الفارغ.
        /// </summary>
        public void SetPaidInCash(bool cash)
        {
            // Checking one radio unchecks the other in its group and fires that radio's Checked
            // handler, which runs UpdateResolutionFields. If the radio was already checked, no
            // event fires, so ApplyDraft calls UpdateResolutionFields explicitly.
            if (cash) _rdoCash.IsChecked = true; else _rdoAccrual.IsChecked = true;
        }

        /// <summary>
        /// Opens a modal list of workers; choosing one appends a grid line linked to that worker's
        /// id, account and daily rate.
        /// </summary>
        private void OpenWorkerPicker()
        {
            try
            {
                var workerService = new WorkshopWorkerService();
                DataTable workers = workerService.GetWorkers(false);
                // With no workers returned, the user gets a toast and no window opens.
                if (workers == null || workers.Rows.Count == 0) { Toast.Show(UiStrings.lTx(), false); return; }

                var picker = new Window
                {
                    Title = UiStrings.lTY(),
                    Width = 550, Height = 420,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    FlowDirection = FlowDirection.RightToLeft,
                    FontFamily = FormKit.UiFont(),
                    Background = FormKit.SoftBackgroundBrush()
                };
                // The picker's owner is set through the dialog's native Handle, so it stays above
                // this dialog while modal.
                new WindowInteropHelper(picker).Owner = Handle;
                var root = new DockPanel { Margin = new Thickness(12) };
                picker.Content = root;
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
                DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
                var btnSelect = FormKit.PrimaryButton(UiStrings.Fhz(), 110);
                var btnCancel = FormKit.OutlineActionButton(UiStrings.aI(), 80, false);
                btnCancel.Margin = new Thickness(8, 0, 0, 0);
                // In WPF, assigning DialogResult on a window shown with ShowDialog closes that
                // window.
                btnCancel.Click += (sender, e) => { picker.DialogResult = false; };
                buttons.Children.Add(btnSelect); buttons.Children.Add(btnCancel);
                root.Children.Add(buttons);
                var list = FormKit.MakeGrid();
                list.IsReadOnly = true;
                list.SelectionMode = DataGridSelectionMode.Single;
                FormKit.AddColumn(list, UiStrings.csX(), UiStrings.LN(), 90, null, false, false, false);
                FormKit.AddRoleColumn(list, UiStrings.me(), UiStrings.fXo(), MelroliaColumnRole.PrimaryText, 170, null, false);
                FormKit.AddColumn(list, UiStrings.Eec(), UiStrings.lTy(), 110, null, false, false, false);
                FormKit.AddColumn(list, UiStrings.fxd(), UiStrings.fXR(), 90, null, true, false, false);
                list.ItemsSource = workers.DefaultView;
                root.Children.Add(FormKit.Card(new Thickness(4), 8, list));
                btnSelect.Click += (sender, e) =>
                {
                    var row = list.SelectedItem as DataRowView;
                    if (row == null) { Toast.Show(MessageTexts.BAS(), false); return; }
                    DataRow worker = row.Row;
                    string name = System.Convert.ToString(worker[UiStrings.me()]);
                    // The rate is read only if the column exists and holds a value; otherwise it
                    // is 0, and the rate cell is left blank.
                    decimal rate = worker.Table.Columns.Contains(UiStrings.fxd()) && worker[UiStrings.fxd()] != DBNull.Value
                        ? System.Convert.ToDecimal(worker[UiStrings.fxd()], CultureInfo.InvariantCulture)
                        : 0;
                    int workerId = System.Convert.ToInt32(worker[UiStrings.cFx()]);
                    // A worker without a linked account is stored with AccountID 0.
                    int accountId = worker[UiStrings.ey()] == DBNull.Value ? 0 : System.Convert.ToInt32(worker[UiStrings.ey()]);
                    // Setting the three texts in this order makes the rate setter compute the
                    // amount from all three factors at once.
                    var line = new WagesGridRow
                    {
                        WorkerID = workerId,
                        AccountID = accountId,
                        Description = name,
                        WorkersText = UiStrings.Ro(),
                        DaysText = UiStrings.Ro(),
                        RateText = rate > 0 ? EditNumber(rate) : string.Empty
                    };
                    _rows.Add(line);
                    _grid.SelectedIndex = _rows.Count - 1;
                    RecalcTotal();
                    ScheduleRefresh();
                    // Setting DialogResult to true closes the picker only after the line has been
                    // added and the total refreshed.
                    picker.DialogResult = true;
                };
                // A double-click raises the select button's Click event, so both gestures go
                // through the same handler.
                list.MouseDoubleClick += (sender, e) => btnSelect.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                picker.ShowDialog();
            }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, UiStrings.lTZ(), UiStrings.lTW(), UiStrings.lTz(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error); }
        }


        /// <summary>
        /// فتح كشف حساب العامل في السطر المحدد؛
        /// إن لم يكن السطر مرتبطًا بسجل عامل يُبحث عن العامل باسمه.
        /// </summary>
        private void OpenSelectedWorkerStatement()
        {
            var selected = _grid.SelectedItem as WagesGridRow;
            if (selected == null) { Toast.Show(UiStrings.ltA(), false); return; }

            // A row added from the picker already carries WorkerID and AccountID. A row typed by
            // hand has WorkerID 0, so the worker is looked up by the trimmed description.
            int workerId = selected.WorkerID;
            int accountId = selected.AccountID;
            if (workerId <= 0 && !string.IsNullOrWhiteSpace(selected.Description))
            {
                try
                {
                    var db = new DatabaseAccess();
                    object found = db.ExecuteScalar(UiStrings.lta(), new MySqlParameter(UiStrings.ayn(), MySqlDbType.VarChar) { Value = selected.Description.Trim() });
                    // If the lookup finds nothing, workerId keeps its old value, and the statement
                    // still opens with that id.
                    if (found != null && found != DBNull.Value) workerId = System.Convert.ToInt32(found);
                }
                catch (Exception ex) { MelroliaUiGuard.Report(ex, UiStrings.ltB(), UiStrings.lTW(), UiStrings.ltb() + selected.Description.Trim() + UiStrings.ltC(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error); return; }
            }

            // The statement dialog is owned by this dialog's handle and shown modally, so the
            // wages dialog waits until it closes.
            var dialog = new RalveDor.AppForms.Workshop.WorkerAccountStatementDialog(workerId, selected.Description, accountId);
            new WindowInteropHelper(dialog).Owner = Handle;
            dialog.ShowDialog();
        }
        #endregion
        #region المجموع والمسودة

        /// <summary>يحسب مجموع السطور ويحدّث نص المجموع.</summary>
        private void RecalcTotal()
        {
            // For example, lines of 3×2×150 and 2×5×100 give a total of 900 + 1000 = 1900, shown
            // after the row count.
            decimal total = 0;
            foreach (WagesGridRow row in _rows) total += row.Amount;
            _lblTotal.Text = UiStrings.EwY() + _rows.Count.ToString(CultureInfo.InvariantCulture) + UiStrings.ltc() + ProjectOperationsService.Money(total);
        }

        protected override ProjectOperationsService.Draft BuildDraft()
        {
            // Any cell still being edited is committed first, so text typed but not yet committed
            // still reaches the draft.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            var draft = new ProjectOperationsService.WagesDraft
            {
                PaidInCash = _rdoCash.IsChecked == true,
                CashAccountID = _cashPicker.SelectedAccountId,
                AccrualAccountID = _accrualPicker.SelectedAccountId,
                WagesAccountID = _wagesPicker.SelectedAccountId
            };
            // Each grid line is parsed from its texts, with 0 used when the text does not parse.
            // The amount is taken from AmountText, not from the computed Amount property.
            foreach (WagesGridRow row in _rows)
            {
                draft.Rows.Add(new ProjectOperationsService.WagesRow
                {
                    Description = row.Description,
                    Workers = FormKit.ParseUserDecimal(row.WorkersText, 0m),
                    Days = FormKit.ParseUserDecimal(row.DaysText, 0m),
                    DailyRate = FormKit.ParseUserDecimal(row.RateText, 0m),
                    Amount = FormKit.ParseUserDecimal(row.AmountText, 0m),
                    AccountID = row.AccountID
                });
            }
            return draft;
        }

        protected override void ApplyDraft(ProjectOperationsService.Draft draft)
        {
            // Drafts of any other type are ignored, leaving the dialog unchanged.
            var wages = draft as ProjectOperationsService.WagesDraft;
            if (wages == null) return;

            if (wages.WagesAccountID > 0) _wagesPicker.SetSelectedById(wages.WagesAccountID);
            // Restored lines carry only a description, an amount and an account id. The factor
            // cells stay empty, so Amount falls back to the amount text.
            _rows.Clear();
            foreach (var row in wages.Rows)
            {
                _rows.Add(new WagesGridRow
                {
                    Description = row.Description ?? string.Empty,
                    AmountText = ExactNumber(row.EffectiveAmount),
				AccountID = row.AccountID
                });
            }
            // If the draft has no lines, one blank line is added, as when the dialog is first
            // built.
            if (_rows.Count == 0) AddRow(UiStrings.lTs(), 0, 0, 0);

            SetPaidInCash(wages.PaidInCash);
            // This is called explicitly because SetPaidInCash fires no Checked event when the
            // radio is already in the requested state.
            UpdateResolutionFields();
            // The saved accounts are applied after UpdateResolutionFields, so they replace any
            // first-account default it picked.
            if (wages.PaidInCash)
            {
                if (wages.CashAccountID > 0) _cashPicker.SetSelectedById(wages.CashAccountID);
            }
            else if (wages.AccrualAccountID > 0)
            {
                _accrualPicker.SetSelectedById(wages.AccrualAccountID);
            }
            RecalcTotal();
        }
        #endregion

        #region أحداث

        private void OnCellEndEdit(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits do not change the row, so they trigger no recalculation.
            if (e.EditAction != DataGridEditAction.Commit) return;
            // CellEditEnding fires before the edited value reaches the bound row. Deferring the
            // work at Background priority lets that update land first, so the total reflects the
            // new value.
            _grid.Dispatcher.BeginInvoke(new Action(() => { RecalcTotal(); ScheduleRefresh(); }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void OnOpenWorkersScreen(object sender, RoutedEventArgs e)
        {
            try
            {
                // Navigation errors are reported through the UI guard instead of escaping the
                // click handler.
                StatusVisuals.OpenNavigationTarget(this, UiStrings.aOS());
            }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, UiStrings.ltD(), UiStrings.lTW(), UiStrings.ltd(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error); }
        }
        #endregion

        /// <summary>سطر أجور في الشبكة؛ يُحسب المبلغ تلقائيًا من العدد والأيام والأجر اليومي.</summary>
        private sealed class WagesGridRow : INotifyPropertyChanged
        {
            /// <summary>
            /// All four inputs are kept as raw text, never null, so partly typed or invalid input
            /// stays in the cell as entered.
            /// </summary>
            private string _workers = string.Empty;
            private string _days = string.Empty;
            private string _rate = string.Empty;
            private string _amount = string.Empty;

            public event PropertyChangedEventHandler PropertyChanged;

            public int WorkerID { get; set; }
            public int AccountID { get; set; }
            public string Description { get; set; }

            public string WorkersText
            {
                get { return _workers; }
                set
                {
                    _workers = value ?? string.Empty;
                    // The notification name is the same key that BuildInputs used for the matching
                    // grid column.
                    OnPropertyChanged(UiStrings.lTL());
                    UpdateAmount();
                }
            }

            public string DaysText
            {
                get { return _days; }
                set
                {
                    _days = value ?? string.Empty;
                    OnPropertyChanged(UiStrings.ETL());
                    UpdateAmount();
                }
            }

            public string RateText
            {
                get { return _rate; }
                set
                {
                    _rate = value ?? string.Empty;
                    OnPropertyChanged(UiStrings.fXq());
                    UpdateAmount();
                }
            }

            /// <summary>
            /// Setting the amount directly does not run UpdateAmount, so a hand-typed or restored
            /// amount is kept as entered.
            /// </summary>
            public string AmountText
            {
                get { return _amount; }
                set
                {
                    _amount = value ?? string.Empty;
                    OnPropertyChanged(UiStrings.Cuh());
                }
            }

            /// <summary>
            /// When all three factors parse above zero, Amount is their product, for example 2
            /// workers × 5 days × 100 = 1000. Otherwise it falls back to the parsed amount text, or
            /// 0.
            /// </summary>
            public decimal Amount
            {
                get
                {
                    decimal workers = FormKit.ParseUserDecimal(_workers, 0m);
                    decimal days = FormKit.ParseUserDecimal(_days, 0m);
                    decimal rate = FormKit.ParseUserDecimal(_rate, 0m);
                    if (workers > 0 && days > 0 && rate > 0) return workers * days * rate;
                    return FormKit.ParseUserDecimal(_amount, 0m);
                }
            }

            /// <summary>
            /// The amount text is overwritten only when all three factors are positive. If a factor
            /// drops to zero, the last amount text stays as it was.
            /// </summary>
            private void UpdateAmount()
            {
                decimal workers = FormKit.ParseUserDecimal(_workers, 0m);
                decimal days = FormKit.ParseUserDecimal(_days, 0m);
                decimal rate = FormKit.ParseUserDecimal(_rate, 0m);
                if (workers > 0 && days > 0 && rate > 0)
                {
                    _amount = EditNumber(workers * days * rate);
                    OnPropertyChanged(UiStrings.Cuh());
                }
            }

            private void OnPropertyChanged(string propertyName)
            {
                // The null-conditional call skips raising the event when nothing is subscribed,
                // such as before the grid binds.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
