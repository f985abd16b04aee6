/*
 * Shows installment rows from the database in a right-to-left WPF grid hosted by a WinForms owner,
 * filtered by account, search text, status and date range, with four summary tiles and a row-count
 * line. Filter changes, refreshes and finished actions all lead into LoadDataAsync. It loads
 * accounts once, queries on a worker, trims the result to MaxRows and rebinds the grid. Actions
 * read the selected DataRowView, call the settlement, cancellation, reminder, print and export
 * services, and then reload. The _busy flag set by SetBusy serializes this work: each load and
 * action method returns at once while the flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppReports.Common;
using RalveDor.AppClasses.Sharing;
using ItemCatalog.Views;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Native WPF Common/Batch Settlement and Installments Tracking surface.
    /// </summary>
    public class InstallmentsTrackingWpfSurface : Grid
    {
        /// <summary>
        /// WinForms form used as the owner of message boxes, the supervisor PIN prompt, export
        /// dialogs and the navigation service that opens invoices and settlements.
        /// </summary>
        private readonly System.Windows.Forms.Form _owner;
        /// <summary>
        /// When false, BuildUi disables the settle, remind, bulk-remind, run-cycle and cancel-plan
        /// buttons, and SetBusy never turns them back on. Open, print, export, refresh and the runs
        /// log stay usable.
        /// </summary>
        private readonly bool _canEdit;
        private ComboBox _cboAccount;
        private TextBox _txtSearch;
        private ComboBox _cboStatus;
        private DatePicker _dpFrom;
        private DatePicker _dpTo;
        private DataGrid _grid;
        private TextBlock _lblStatus;
        /// <summary>
        /// Value and hint text blocks of the four summary tiles. UpdateStats rewrites them after
        /// every load.
        /// </summary>
        private TextBlock _valOverdue;
        private TextBlock _valRemaining;
        private TextBlock _valUpcoming;
        private TextBlock _valCollected;
        private TextBlock _hintOverdue;
        private TextBlock _hintRemaining;
        private TextBlock _hintUpcoming;
        private TextBlock _hintCollected;
        /// <summary>
        /// The buttons are kept as fields so SetBusy can enable and disable them all together
        /// around long operations.
        /// </summary>
        private Button _btnRefresh;
        private Button _btnSettle;
        private Button _btnOpenInvoice;
        private Button _btnRemind;
        private Button _btnRemindBulk;
        private Button _btnPrint;
        private Button _btnExport;
        private Button _btnCancelPlan;
        private Button _btnRunCycle;
        private Button _btnRunsLog;

        /// <summary>
        /// Set before the account query starts and never reset, so the account list is read once
        /// for the life of the surface. FilterByAccount checks it to decide whether the combo can
        /// be matched right away.
        /// </summary>
        private bool _accountsLoaded;
        /// <summary>
        /// While true, AccountCombo_SelectionChanged ignores selection changes. Refilling the
        /// combo, or applying a pending filter from code, therefore does not start an extra reload.
        /// </summary>
        private bool _suppressAccountFilterEvent;
        /// <summary>
        /// Result set currently bound to the grid. It stays null until the first load finishes, and
        /// the filter methods check for that before reloading. The stats, print and export code
        /// treat null as no rows.
        /// </summary>
        private DataTable _data;
        /// <summary>
        /// Set only through SetBusy. While it is true, loads and actions return without doing
        /// anything.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True when the last query returned more than MaxRows rows. UpdateStatus then adds the cap
        /// to the status line.
        /// </summary>
        private bool _truncated;
        /// <summary>
        /// The query asks for MaxRows + 1 rows, so one extra row shows that more exist; at most
        /// 2000 rows are kept.
        /// </summary>
        private const int MaxRows = 2000;
        /// <summary>
        /// Account requested through FilterByAccount before the combo could be matched;
        /// ApplyPendingAccountFilter consumes and resets it. An id of 0 or less together with a
        /// blank name means nothing is pending.
        /// </summary>
        private int _pendingAccountIdFilter;
        private string _pendingAccountNameFilter;
        private readonly FormKit.Toast _toast = new FormKit.Toast();

        /// <summary>
        /// Status combo entries in display order; entry 0, ioG(), is the default. LoadDataTable
        /// compares the selected text against these same strings. cIl() adds no status condition,
        /// CEz() and ioG() have their own conditions, and any other entry is passed to the query as
        /// a parameter.
        /// </summary>
        private static readonly string[] StatusFilters = new[]
        {
            UiStrings.ioG(),
            UiStrings.ByM(),
            UiStrings.Bym(),
            UiStrings.lv(),
            UiStrings.Byc(),
            UiStrings.ByL(),
            UiStrings.cIl(),
            UiStrings.CEz()
        };

        /// <summary>
        /// Item type of the account combo. AccountID 0 marks the entry that puts no account
        /// condition on the query. ToString returns Display, or an empty string when Display is
        /// null.
        /// </summary>
        sealed class AccountOption
        {
            public int AccountID { get; set; }
            public string AccountName { get; set; }
            public string Display { get; set; }
            public override string ToString() => Display ?? string.Empty;
        }

        /// <summary>
        /// The constructor only builds the controls. No data loads until InitializeSurface runs or
        /// a filter change reaches LoadDataAsync.
        /// </summary>
        public InstallmentsTrackingWpfSurface(System.Windows.Forms.Form owner, bool canEdit)
        {
            _owner = owner;
            _canEdit = canEdit;

            // The whole surface lays out right-to-left, so the filter columns, buttons and tiles
            // run in mirrored order.
            FlowDirection = FlowDirection.RightToLeft;
            Background = FormKit.SoftBackgroundBrush();
            TextElement.SetFontFamily(this, FormKit.UiFont());

            BuildUi();
        }

        /// <summary>Open filtered to a specific settlement invoice (history drill-through).</summary>
        public void FilterByInvoiceCode(string invoiceCode)
        {
            // A null or whitespace-only code is ignored and leaves the current filters untouched.
            var code = (invoiceCode ?? string.Empty).Trim();
            if (code.Length == 0)
            {
                return;
            }

            // The search text is set before the status, so a reload raised by the status change
            // below already reads the new code.
            _txtSearch.Text = code;
            // Selects the status entry for which LoadDataTable adds no status condition, so the
            // invoice's rows show whatever their status. If the selection actually changes,
            // StatusCombo_SelectionChanged starts its own load.
            _cboStatus.SelectedItem = UiStrings.cIl();

            // Reloads explicitly only after a first load has completed. A call that overlaps a
            // load already running returns at the _busy check in LoadDataAsync.
            if (_data != null)
            {
                InitializeSurface();
            }
        }

        /// <summary>
        /// Narrows the list to one account: by id when it matches a combo entry, otherwise by name
        /// as typed text. The request is stored first because the account list may not be loaded
        /// yet; LoadDataAsync applies it after EnsureAccountsLoadedAsync.
        /// </summary>
        public void FilterByAccount(int accountId, string accountName)
        {
            _pendingAccountIdFilter = accountId;
            _pendingAccountNameFilter = (accountName ?? string.Empty).Trim();
            // Resets the status to the first entry, for which LoadDataTable adds the ioX() and
            // iox() conditions. If the selection changes, this raises its own reload through
            // StatusCombo_SelectionChanged.
            _cboStatus.SelectedItem = UiStrings.ioG();

            // Without the account list there is nothing to match against, so the pending values
            // wait for the next LoadDataAsync.
            if (_accountsLoaded)
            {
                ApplyPendingAccountFilter();
                if (_data != null)
                {
                    InitializeSurface();
                }
            }
        }

        /// <summary>
        /// Moves a pending account request into the combo, with the id taking priority. A combo
        /// entry with that AccountID is selected. With no id match, a non-blank name is typed into
        /// the editable combo with no selection. Example: id 42 not in the list and name North give
        /// SelectedIndex -1 and Text North, which LoadDataAsync turns into a name filter.
        /// </summary>
        private void ApplyPendingAccountFilter()
        {
            if (_pendingAccountIdFilter <= 0 && string.IsNullOrWhiteSpace(_pendingAccountNameFilter))
            {
                return;
            }

            // Pending values are cleared before use, so each request is applied once and a later
            // load does not reapply it over the user's new choice.
            var accountId = _pendingAccountIdFilter;
            var accountName = _pendingAccountNameFilter;
            _pendingAccountIdFilter = 0;
            _pendingAccountNameFilter = null;

            // Selection changes made here must not fire AccountCombo_SelectionChanged, because
            // every caller loads data itself afterwards.
            _suppressAccountFilterEvent = true;
            try
            {
                AccountOption match = null;
                foreach (var item in _cboAccount.Items.OfType<AccountOption>())
                {
                    // A non-positive id never matches, not even the AccountID 0 entry.
                    if (accountId > 0 && item.AccountID == accountId)
                    {
                        match = item;
                        break;
                    }
                }

                if (match != null)
                {
                    _cboAccount.SelectedItem = match;
                    return;
                }

                if (!string.IsNullOrWhiteSpace(accountName))
                {
                    // Clearing the selection first leaves SelectedItem null. That is how
                    // LoadDataAsync knows to use the typed text rather than an id.
                    _cboAccount.SelectedIndex = -1;
                    _cboAccount.Text = accountName;
                }
            }
            finally
            {
                _suppressAccountFilterEvent = false;
            }
        }

        /// <summary>
        /// Entry point for the host to load the surface. As an async void method it has no task for
        /// the caller to observe, so it catches anything escaping LoadDataAsync and reports it
        /// through MelroliaUiGuard.
        /// </summary>
        public async void InitializeSurface()
        {
            try
            {
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, UiStrings.lQH(), MessageTexts.aju(), null,
                    MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        #region UI construction

        /// <summary>
        /// Builds five layout rows: the toast, the filter card with its action buttons, the summary
        /// tiles, the data grid taking the remaining height, and the status line. Controls are
        /// stored in fields here, so all other methods rely on BuildUi having run in the
        /// constructor.
        /// </summary>
        private void BuildUi()
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // toast
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // filters
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // stats
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // grid
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // status

            Grid.SetRow(_toast.Root, 0);
            Children.Add(_toast.Root);

            var filtersStack = new StackPanel();
            var filters = new Grid();
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star), MinWidth = 170 });
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star), MinWidth = 140 });
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(135) });
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(135) });

            var accountField = FormKit.ComboField(UiStrings.iog(), out _cboAccount);
            accountField.Margin = new Thickness(0, 0, 8, 6);
            _cboAccount.Height = 35;
            // Editable so an account can be typed. When the typed text matches no item,
            // SelectedItem stays null and LoadDataAsync filters by that text instead.
            _cboAccount.IsEditable = true;
            _cboAccount.IsTextSearchEnabled = true;
            _cboAccount.DisplayMemberPath = UiStrings.BXx();
            _cboAccount.SelectedValuePath = UiStrings.ey();
            // Placeholder entry with AccountID 0, so the combo has a selectable option before the
            // real list arrives. EnsureAccountsLoadedAsync later replaces all items with the list
            // from LoadAccountItems, which starts with an equal entry.
            _cboAccount.Items.Add(new AccountOption
            {
                AccountID = 0,
                AccountName = string.Empty,
                Display = UiStrings.IDa()
            });
            _cboAccount.SelectedIndex = 0;
            // The handler is attached after SelectedIndex is set, so building the UI does not
            // start a load.
            _cboAccount.SelectionChanged += AccountCombo_SelectionChanged;
            Grid.SetColumn(accountField, 0);
            filters.Children.Add(accountField);

            var searchField = FormKit.Field(UiStrings.ioH(), out _txtSearch);
            searchField.Margin = new Thickness(0, 0, 8, 6);
            _txtSearch.Height = 35;
            FormKit.SetWatermark(_txtSearch, UiStrings.ioh());
            // Searching runs only when Return is pressed (see SearchBox_KeyDown), not on every
            // keystroke.
            _txtSearch.KeyDown += SearchBox_KeyDown;
            Grid.SetColumn(searchField, 1);
            filters.Children.Add(searchField);

            var statusField = FormKit.ComboField(UiStrings.bUC(), out _cboStatus);
            statusField.Margin = new Thickness(0, 0, 8, 6);
            _cboStatus.Height = 35;
            foreach (var status in StatusFilters)
            {
                _cboStatus.Items.Add(status);
            }
            // As with the account combo, the index is set before the handler is attached, so no
            // load starts here.
            _cboStatus.SelectedIndex = 0;
            _cboStatus.SelectionChanged += StatusCombo_SelectionChanged;
            Grid.SetColumn(statusField, 2);
            filters.Children.Add(statusField);

            var fromField = FormKit.DateField(UiStrings.ioI(), out _dpFrom);
            fromField.Margin = new Thickness(0, 0, 8, 6);
            _dpFrom.Height = 35;
            // Each date change reloads immediately. LoadDataTable sends only the date part of the
            // picked value.
            _dpFrom.SelectedDateChanged += FromDate_SelectedDateChanged;
            Grid.SetColumn(fromField, 3);
            filters.Children.Add(fromField);

            var toField = FormKit.DateField(UiStrings.gy(), out _dpTo);
            toField.Margin = new Thickness(0, 0, 0, 6);
            _dpTo.Height = 35;
            _dpTo.SelectedDateChanged += ToDate_SelectedDateChanged;
            Grid.SetColumn(toField, 4);
            filters.Children.Add(toField);

            filtersStack.Children.Add(filters);

            // The action buttons sit in a WrapPanel, so they flow onto further lines when the card
            // is narrow.
            var actions = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            _btnRefresh = FormKit.ActionButton(UiStrings.HX(), FormKit.PrimaryBrush(), Brushes.White, 78);
            _btnRefresh.Height = 34;
            _btnRefresh.Margin = new Thickness(0, 2, 4, 2);
            _btnRefresh.Click += BtnRefresh_Click;
            actions.Children.Add(_btnRefresh);

            _btnSettle = FormKit.ActionButton(UiStrings.ioi(), FormKit.SuccessBrush(), Brushes.White, 102);
            _btnSettle.Height = 34;
            _btnSettle.Margin = new Thickness(2, 2, 4, 2);
            _btnSettle.Click += BtnSettle_Click;
            actions.Children.Add(_btnSettle);

            _btnOpenInvoice = FormKit.OutlineActionButton(UiStrings.iNr(), 96, false);
            _btnOpenInvoice.Height = 34;
            _btnOpenInvoice.Margin = new Thickness(2, 2, 4, 2);
            _btnOpenInvoice.Click += BtnOpenInvoice_Click;
            actions.Children.Add(_btnOpenInvoice);

            _btnPrint = FormKit.OutlineActionButton(UiStrings.ajY(), 74, false);
            _btnPrint.Height = 34;
            _btnPrint.Margin = new Thickness(2, 2, 4, 2);
            _btnPrint.ToolTip = UiStrings.ioJ();
            _btnPrint.Click += BtnPrint_Click;
            actions.Children.Add(_btnPrint);

            _btnExport = FormKit.OutlineActionButton(UiStrings.aLy(), 74, false);
            _btnExport.Height = 34;
            _btnExport.Margin = new Thickness(2, 2, 4, 2);
            _btnExport.ToolTip = UiStrings.ioj();
            _btnExport.Click += BtnExport_Click;
            actions.Children.Add(_btnExport);

            _btnRemind = FormKit.OutlineActionButton(UiStrings.ioK(), 102, false);
            _btnRemind.Height = 34;
            _btnRemind.Margin = new Thickness(2, 2, 4, 2);
            _btnRemind.Click += BtnRemind_Click;
            actions.Children.Add(_btnRemind);

            _btnRemindBulk = FormKit.OutlineActionButton(UiStrings.iok(), 96, false);
            _btnRemindBulk.Height = 34;
            _btnRemindBulk.Margin = new Thickness(2, 2, 4, 2);
            _btnRemindBulk.Click += BtnRemindBulk_Click;
            actions.Children.Add(_btnRemindBulk);

            _btnRunCycle = FormKit.OutlineActionButton(UiStrings.ioL(), 84, false);
            _btnRunCycle.Height = 34;
            _btnRunCycle.Margin = new Thickness(2, 2, 4, 2);
            _btnRunCycle.ToolTip = UiStrings.iol();
            _btnRunCycle.Click += BtnRunCycle_Click;
            actions.Children.Add(_btnRunCycle);

            _btnRunsLog = FormKit.OutlineActionButton(UiStrings.ioM(), 94, false);
            _btnRunsLog.Height = 34;
            _btnRunsLog.Margin = new Thickness(2, 2, 4, 2);
            _btnRunsLog.ToolTip = UiStrings.iom();
            _btnRunsLog.Click += BtnRunsLog_Click;
            actions.Children.Add(_btnRunsLog);

            _btnCancelPlan = FormKit.OutlineActionButton(UiStrings.ioN(), 92, true);
            _btnCancelPlan.Height = 34;
            _btnCancelPlan.Margin = new Thickness(2, 2, 0, 2);
            _btnCancelPlan.Click += BtnCancelPlan_Click;
            actions.Children.Add(_btnCancelPlan);

            filtersStack.Children.Add(actions);

            var filtersCard = FormKit.Card(new Thickness(12, 8, 12, 8), 12, filtersStack);
            filtersCard.Margin = new Thickness(14, 10, 14, 4);
            Grid.SetRow(filtersCard, 1);
            Children.Add(filtersCard);

            // One row of four equal cells holds the overdue, remaining, upcoming and collected
            // tiles, which UpdateStats fills after each load.
            var stats = new System.Windows.Controls.Primitives.UniformGrid
            {
                Rows = 1,
                Columns = 4,
                Margin = new Thickness(14, 4, 14, 6)
            };

            _valOverdue = MakeStatValue(FormKit.DangerBrush());
            _hintOverdue = MakeStatHint();
            stats.Children.Add(Row(FormKit.StatCard(UiStrings.ion(), _valOverdue, UiStrings.aSO(), FormKit.DangerBrush(), _hintOverdue)));

            _valRemaining = MakeStatValue(new SolidColorBrush(Color.FromRgb(202, 138, 4)));
            _hintRemaining = MakeStatHint();
            stats.Children.Add(Row(FormKit.StatCard(UiStrings.ioO(), _valRemaining, UiStrings.icI(), new SolidColorBrush(Color.FromRgb(202, 138, 4)), _hintRemaining)));

            _valUpcoming = MakeStatValue(FormKit.PrimaryBrush());
            _hintUpcoming = MakeStatHint();
            stats.Children.Add(Row(FormKit.StatCard(UiStrings.ioo(), _valUpcoming, UiStrings.aNS(), FormKit.PrimaryBrush(), _hintUpcoming)));

            _valCollected = MakeStatValue(FormKit.SuccessBrush());
            _hintCollected = MakeStatHint();
            stats.Children.Add(Row(FormKit.StatCard(UiStrings.ioP(), _valCollected, UiStrings.DWT(), FormKit.SuccessBrush(), _hintCollected)));

            Grid.SetRow(stats, 2);
            Children.Add(stats);

            // The grid gets its columns from the FormKit helpers. LoadingRow tints each row by
            // status, and a double-click opens the selected invoice.
            _grid = FormKit.MakeGrid();
            _grid.Margin = new Thickness(14, 0, 14, 6);

            FormKit.AddRoleColumn(_grid, UiStrings.iop(), UiStrings.aB(), MelroliaColumnRole.PrimaryText, 190, null, false);
            FormKit.AddColumn(_grid, UiStrings.ioQ(), UiStrings.aXp(), 110, null, false, false, false);
            FormKit.AddColumn(_grid, UiStrings.ioq(), UiStrings.iOP(), 80, null, false, false, false);
            FormKit.AddColumn(_grid, UiStrings.ioR(), UiStrings.ETK(), 105, null, false, false, false);
            FormKit.AddColumn(_grid, UiStrings.ior(), UiStrings.aXD(), 115, UiStrings.hm(), true, false, false);
            FormKit.AddColumn(_grid, UiStrings.ioS(), UiStrings.iNj(), 115, UiStrings.hm(), true, false, false);
            FormKit.AddColumn(_grid, UiStrings.ios(), UiStrings.YR(), 115, UiStrings.hm(), true, false, false);
            FormKit.AddColumn(_grid, UiStrings.ioT(), UiStrings.bUC(), 100, null, false, false, false);
            FormKit.AddColumn(_grid, UiStrings.iot(), UiStrings.iOQ(), 85, null, true, false, false);
            FormKit.AddColumn(_grid, UiStrings.ioU(), UiStrings.iou(), 105, null, false, false, false);
            FormKit.AddColumn(_grid, UiStrings.HeZ(), UiStrings.aD(), 120, null, false, false, true);

            _grid.LoadingRow += Grid_LoadingRow;
            _grid.MouseDoubleClick += Grid_MouseDoubleClick;

            Grid.SetRow(_grid, 3);
            Children.Add(_grid);

            _lblStatus = new TextBlock
            {
                FontFamily = FormKit.UiFont(),
                FontSize = 12.5,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(16, 0, 16, 8)
            };
            Grid.SetRow(_lblStatus, 4);
            Children.Add(_lblStatus);

            // Sets the initial state of the edit actions. SetBusy applies the same _canEdit rule
            // again each time it toggles the busy state.
            var edit = _canEdit;
            _btnSettle.IsEnabled = edit;
            _btnRemind.IsEnabled = edit;
            _btnRemindBulk.IsEnabled = edit;
            _btnRunCycle.IsEnabled = edit;
            _btnCancelPlan.IsEnabled = edit;
        }

        private static TextBlock MakeStatValue(Brush foreground) => new TextBlock
        {
            FontSize = 19,
            FontWeight = FontWeights.Bold,
            Foreground = foreground,
            FontFamily = FormKit.UiFont()
        };

        private static TextBlock MakeStatHint() => new TextBlock
        {
            FontSize = 11.5,
            Foreground = FormKit.MutedBrush(),
            FontFamily = FormKit.UiFont()
        };

        /// <summary>
        /// Adds an 8-unit trailing margin to a tile and returns the same border, so it can be used
        /// inline when adding children.
        /// </summary>
        private static Border Row(Border border)
        {
            border.Margin = new Thickness(0, 0, 8, 0);
            return border;
        }

        /// <summary>
        /// Tints each row by an exact match of its status column against five status strings. Any
        /// other status, including Byc() or a different casing, gets white. Every branch assigns a
        /// background, so a row never keeps the tint of an earlier status.
        /// </summary>
        private void Grid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Rows not backed by a DataRowView are left unchanged.
            if (!(e.Row.Item is DataRowView rowView)) return;
            var status = Convert.ToString(rowView.Row[UiStrings.BZs()]);
            if (status == UiStrings.ByM())
            {
                e.Row.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
            }
            else if (status == UiStrings.Bym())
            {
                e.Row.Background = new SolidColorBrush(Color.FromRgb(254, 249, 231));
            }
            else if (status == UiStrings.lv())
            {
                e.Row.Background = new SolidColorBrush(Color.FromRgb(239, 246, 255));
            }
            else if (status == UiStrings.ByL())
            {
                e.Row.Background = new SolidColorBrush(Color.FromRgb(240, 253, 244));
            }
            else if (status == UiStrings.CEz())
            {
                e.Row.Background = new SolidColorBrush(Color.FromRgb(241, 245, 249));
            }
            else
            {
                e.Row.Background = Brushes.White;
            }
        }

        #endregion

        #region Filter panel

        /// <summary>Loads the complete account list once for the account filter.</summary>
        private async Task EnsureAccountsLoadedAsync()
        {
            if (_accountsLoaded)
            {
                return;
            }

            // The flag is set before awaiting, so a load that overlaps this one skips the fetch
            // instead of starting a second query.
            _accountsLoaded = true;
            // The database read runs on a worker thread. The combo is touched only after the
            // await, back on the UI thread.
            var items = await Task.Run(LoadAccountItems);
            _suppressAccountFilterEvent = true;
            try
            {
                // Replacing the items resets the selection to the first (ID 0) entry, and any
                // earlier choice is lost. The suppress flag keeps these changes from starting
                // another load.
                _cboAccount.Items.Clear();
                foreach (var item in items)
                {
                    _cboAccount.Items.Add(item);
                }

                _cboAccount.SelectedIndex = 0;
            }
            finally
            {
                _suppressAccountFilterEvent = false;
            }
        }

        /// <summary>
        /// Reads the accounts register and keeps each code combined with its name.
        /// </summary>
        private static List<AccountOption> LoadAccountItems()
        {
            // The list always starts with the ID 0 entry, so index 0 in the combo means no account
            // filter, even when the query below fails and nothing else is added.
            var items = new List<AccountOption>
            {
                new AccountOption
                {
                    AccountID = 0,
                    AccountName = string.Empty,
                    Display = UiStrings.IDa()
                }
            };
            try
            {
                var clsDb = new DatabaseAccess();
                var data = clsDb.GetData(UiStrings.ioV());
                foreach (DataRow row in data.Rows)
                {
                    var id = Convert.ToInt32(row[UiStrings.ey()]);
                    var code = (Convert.ToString(row[UiStrings.z()]) ?? string.Empty).Trim();
                    var name = (Convert.ToString(row[UiStrings.aa()]) ?? string.Empty).Trim();
                    // This column counts as set only when it equals 1. Accounts with it set get
                    // the ioW() prefix on their display text.
                    var tafqeet = Convert.ToInt32(row[UiStrings.iov()]) == 1;

                    // Display joins code and name with the separator, or shows the name alone when
                    // the code is blank. Example: code 1201 and name Cash give 1201 + separator +
                    // Cash.
                    var display = string.IsNullOrEmpty(code) ? name : code + UiStrings.PayTypeSeparator() + name;
                    if (tafqeet)
                    {
                        display = UiStrings.ioW() + display;
                    }

                    items.Add(new AccountOption
                    {
                        AccountID = id,
                        AccountName = name,
                        Display = display
                    });
                }
            }
            catch
            {
                // The status filter still works even when the optional account list cannot load.
            }

            return items;
        }

        /// <summary>
        /// Central reload. It reads all filter controls on the UI thread, runs LoadDataTable on a
        /// worker, then caps, formats and binds the result before refreshing the tiles and status
        /// line. Errors are logged and shown as a toast, and the previous _data stays bound. It
        /// returns silently while _busy is set, which is why actions call SetBusy(false) before
        /// reloading.
        /// </summary>
        private async Task LoadDataAsync()
        {
            if (_busy) return;
            SetBusy(true, UiStrings.iaa());
            // Each load empties the set of invoices marked as open in a settlement, so after any
            // reload those invoices can be sent to settlement again from this surface.
            _settlementOpen.Clear();
            try
            {
                await EnsureAccountsLoadedAsync();
                // This must follow EnsureAccountsLoadedAsync, because a pending account can only
                // be matched once the combo holds the real account list.
                ApplyPendingAccountFilter();

                int selectedAccId = 0;
                string accountTextFilter = string.Empty;
                // A selected option supplies its id; the all entry gives 0, which adds no account
                // condition. With no selection, the typed text becomes a name filter unless it is
                // empty or equals the all-entry text. Leading star and space characters are
                // removed first. Example: typed ★ 1201 becomes 1201.
                if (_cboAccount.SelectedItem is AccountOption selected)
                {
                    selectedAccId = selected.AccountID;
                }
                else
                {
                    var typed = (_cboAccount.Text ?? string.Empty).Trim();
                    if (!string.IsNullOrEmpty(typed) && typed != UiStrings.IDa())
                    {
                        accountTextFilter = typed.TrimStart('★', ' ');
                    }
                }

                string search = (_txtSearch.Text ?? string.Empty).Trim();
                // The selected status string goes to LoadDataTable unchanged, and LoadDataTable
                // maps it to query conditions.
                string status = Convert.ToString(_cboStatus.SelectedItem) ?? StatusFilters[0];
                DateTime? from = _dpFrom.SelectedDate;
                DateTime? to = _dpTo.SelectedDate;

                // Run DB query on background task so dialog stays responsive.
                var dt = await Task.Run(() =>
                    LoadDataTable(selectedAccId, accountTextFilter, search, status, from, to));

                // Example: 2001 rows returned sets _truncated and removes the rows at indexes 2000
                // and above, leaving 2000; exactly 2000 rows returned is not truncated. Removing
                // from the end keeps the lower indexes valid during deletion.
                _truncated = dt.Rows.Count > MaxRows;
                if (_truncated)
                {
                    for (int i = dt.Rows.Count - 1; i >= MaxRows; i--)
                    {
                        dt.Rows.RemoveAt(i);
                    }
                }

                // The composed display columns are added before binding, because the grid, export
                // and print all read them.
                FormatDataForDisplay(dt);

                _data = dt;
                // Assigning the new table's view replaces the rows shown before.
                _grid.ItemsSource = _data.DefaultView;
                // The tiles and status line are computed from the capped table, so they cover at
                // most MaxRows rows.
                UpdateStats();
                UpdateStatus();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                    MessageTexts.ajV(), UiStrings.age(), null, MessageTexts.ajv(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, MessageTexts.ajW(),
                    MelroliaErrorCategory.Database), false);
            }
            finally
            {
                // The finally block always releases _busy, even after a failure, so the buttons
                // come back.
                SetBusy(false);
            }
        }

        /// <summary>
        /// Builds the filtered installments query and runs it.
        /// </summary>
        private static DataTable LoadDataTable(int accountId, string accountName, string search,
            string status, DateTime? from, DateTime? to)
        {
            // Conditions and their parameters are collected side by side and then joined into one
            // WHERE part. Every user-supplied value goes in as a MySqlParameter, never into the
            // SQL text.
            var conds = new List<string>();
            var ps = new List<MySql.Data.MySqlClient.MySqlParameter>();

            // Status mapping: cIl() adds nothing, CEz() adds only iow(), and ioG() adds ioX() and
            // iox(). Any other status adds ioX() plus ioY(), with the status string as a
            // parameter. Example: a status equal to Bym() yields two conditions and one parameter
            // holding that value.
            if (status != UiStrings.cIl())
            {
                if (status == UiStrings.CEz())
                {
                    conds.Add(UiStrings.iow());
                }
                else if (status == UiStrings.ioG())
                {
                    conds.Add(UiStrings.ioX());
                    conds.Add(UiStrings.iox());
                }
                else
                {
                    conds.Add(UiStrings.ioX());
                    conds.Add(UiStrings.ioY());
                    ps.Add(new MySql.Data.MySqlClient.MySqlParameter(UiStrings.bZw(), status));
                }
            }

            // An id above 0 takes priority, and the name is used only when there is no id. The
            // name and the search text are LIKE-escaped and wrapped in UiStrings.lh() on both
            // sides.
            if (accountId > 0)
            {
                conds.Add(UiStrings.ioy());
                ps.Add(new MySql.Data.MySqlClient.MySqlParameter(UiStrings.aYR(), accountId));
            }
            else if (!string.IsNullOrWhiteSpace(accountName))
            {
                conds.Add(UiStrings.ioZ());
                ps.Add(new MySql.Data.MySqlClient.MySqlParameter(UiStrings.ioz(),
                    UiStrings.lh() + FormKit.EscapeLike(accountName) + UiStrings.lh()));
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                conds.Add(UiStrings.iPA());
                ps.Add(new MySql.Data.MySqlClient.MySqlParameter(UiStrings.axk(),
                    UiStrings.lh() + FormKit.EscapeLike(search) + UiStrings.lh()));
            }

            // Only the date part of each picker value is sent, so a time of day never narrows the
            // range.
            if (from.HasValue)
            {
                conds.Add(UiStrings.iPa());
                ps.Add(new MySql.Data.MySqlClient.MySqlParameter(UiStrings.aYP(), from.Value.Date));
            }
            if (to.HasValue)
            {
                conds.Add(UiStrings.iPB());
                ps.Add(new MySql.Data.MySqlClient.MySqlParameter(UiStrings.aYp(), to.Value.Date));
            }

            // With no conditions the WHERE part is empty, and the query still returns at most
            // MaxRows + 1 rows. Example: two conditions become axL() + first + CIz() + second.
            string where = conds.Count > 0 ? UiStrings.axL() + string.Join(UiStrings.CIz(), conds) : string.Empty;
            // The row limit is MaxRows + 1, which is 2001, so LoadDataAsync can tell that more
            // rows exist.
            string sql = UiStrings.iPb() + where + UiStrings.iPC() + (MaxRows + 1).ToString() + UiStrings.axF();

            var clsDb = new DatabaseAccess();
            return clsDb.GetData(sql, ps.ToArray());
        }

        /// <summary>
        /// Post-processes DataTable to add calculated/formatted columns for display.
        /// </summary>
        private static void FormatDataForDisplay(DataTable dt)
        {
            // Must run exactly once per fetched table, because DataTable throws when a column name
            // is added a second time.
            dt.Columns.Add(UiStrings.iPc(), typeof(string));
            dt.Columns.Add(UiStrings.iOp(), typeof(string));
            dt.Columns.Add(UiStrings.iPD(), typeof(string));

            foreach (DataRow row in dt.Rows)
            {
                // The composed number is column BZQ and column BZK, both as integers, joined by
                // qK(). Example: 3 and 12 give 3 + qK() + 12. BZq is converted with no null check,
                // while CYj is checked and becomes an empty string when it is DBNull.
                row[UiStrings.iPc()] = Convert.ToInt32(row[UiStrings.BZQ()]).ToString() + UiStrings.qK() + Convert.ToInt32(row[UiStrings.BZK()]).ToString();
                row[UiStrings.iOp()] = Convert.ToDateTime(row[UiStrings.BZq()]).ToString(UiStrings.hy());
                row[UiStrings.iPD()] = row[UiStrings.CYj()] == DBNull.Value
                    ? string.Empty
                    : Convert.ToDateTime(row[UiStrings.CYj()]).ToString(UiStrings.hy());
            }
        }

        #endregion

        #region Stats

        /// <summary>
        /// Recomputes the four tiles from the rows in _data, which holds at most MaxRows rows; with
        /// no data every count and sum is zero. The first three tiles use BZS amounts, and the
        /// collected tile uses BZr.
        /// </summary>
        private void UpdateStats()
        {
            var rows = _data == null ? new List<DataRow>() : _data.Rows.Cast<DataRow>().ToList();

            // Overdue counts rows whose status starts with ByM(), ignoring case, so longer
            // statuses that begin with it also count; row tinting needs an exact match instead.
            // The hint sums BZS over those rows.
            var overdue = rows.Where(r => (Convert.ToString(r[UiStrings.BZs()]) ?? string.Empty).StartsWith(UiStrings.ByM(), StringComparison.OrdinalIgnoreCase)).ToList();
            _valOverdue.Text = overdue.Count.ToString(UiStrings.FX()) + UiStrings.iPd();
            _hintOverdue.Text = UiStrings.iPE() + overdue.Sum(r => Convert.ToDecimal(r[UiStrings.BZS()])).ToString(UiStrings.FX());

            // Remaining covers any status other than ByL() and CEz() that has BZS above zero.
            // Example: status Bym() with BZS 50 counts, while ByL() with BZS 50 does not.
            var remaining = rows.Where(r =>
            {
                var s = Convert.ToString(r[UiStrings.BZs()]) ?? string.Empty;
                return s != UiStrings.ByL() &&
                       s != UiStrings.CEz() &&
                       Convert.ToDecimal(r[UiStrings.BZS()]) > 0;
            }).ToList();
            _valRemaining.Text = remaining.Count.ToString(UiStrings.FX()) + UiStrings.iPe();
            _hintRemaining.Text = UiStrings.iPF() + remaining.Sum(r => Convert.ToDecimal(r[UiStrings.BZS()])).ToString(UiStrings.FX());

            // Counts the rows with status Bym(). When any exist, the upcoming value appends that
            // count through the iPf() format instead of the plain iPd() suffix.
            var partialCount = rows.Count(r => Convert.ToString(r[UiStrings.BZs()]) == UiStrings.Bym());

            // The upcoming window runs from today to today plus 30 days, both inclusive. It
            // compares only the date of BZq and only for the statuses Byc(), lv() and Bym().
            // Example: due in 30 days counts, while due in 31 days or yesterday does not.
            var horizon = DateTime.Today.AddDays(30);
            var upcoming = rows.Where(r =>
            {
                var s = Convert.ToString(r[UiStrings.BZs()]);
                if (s != UiStrings.Byc() && s != UiStrings.lv() && s != UiStrings.Bym()) return false;
                var d = Convert.ToDateTime(r[UiStrings.BZq()]).Date;
                return d >= DateTime.Today && d <= horizon;
            }).ToList();
            _valUpcoming.Text = upcoming.Count.ToString(UiStrings.FX()) +
                (partialCount > 0 ? string.Format(UiStrings.iPf(), partialCount) : UiStrings.iPd());

            _hintUpcoming.Text = UiStrings.iPG() + upcoming.Sum(r => Convert.ToDecimal(r[UiStrings.BZS()])).ToString(UiStrings.FX());

            var collectedCount = rows.Count(r =>
                Convert.ToString(r[UiStrings.BZs()]) == UiStrings.ByL());
            // Collected sums BZr over every row whatever its status. Its hint counts only the
            // ByL() rows against the total row count.
            var collected = rows.Sum(r => Convert.ToDecimal(r[UiStrings.BZr()]));
            _valCollected.Text = collected.ToString(UiStrings.FX());
            if (_hintCollected != null)
                _hintCollected.Text = string.Format(UiStrings.iPg(), collectedCount, rows.Count);
        }

        /// <summary>
        /// Shows the row count, and when the result was capped also shows the MaxRows limit.
        /// Actions call it in their finally blocks to replace the busy message that SetBusy wrote.
        /// </summary>
        private void UpdateStatus()
        {
            int shown = _data == null ? 0 : _data.Rows.Count;
            string msg = shown.ToString(UiStrings.FX()) + UiStrings.iPH();
            if (_truncated)
            {
                msg += UiStrings.iPh() + MaxRows.ToString(UiStrings.FX()) + UiStrings.iPI();
            }
            _lblStatus.Text = msg;
        }

        #endregion

        #region Actions

        /// <summary>
        /// Toggles the busy flag and every action button together. Edit actions stay disabled
        /// whenever _canEdit is false, whatever the busy state. A null message leaves the status
        /// line as it is, so SetBusy(false) does not clear a busy message; callers follow it with
        /// UpdateStatus or a reload.
        /// </summary>
        private void SetBusy(bool busy, string statusMessage = null)
        {
            _busy = busy;
            _btnRefresh.IsEnabled = !busy;
            if (_btnPrint != null) _btnPrint.IsEnabled = !busy;  _btnExport.IsEnabled = !busy;
            _btnOpenInvoice.IsEnabled = !busy;
            _btnSettle.IsEnabled = !busy && _canEdit;
            _btnRemind.IsEnabled = !busy && _canEdit;
            _btnRemindBulk.IsEnabled = !busy && _canEdit;
            _btnRunCycle.IsEnabled = !busy && _canEdit;
            _btnRunsLog.IsEnabled = !busy;
            _btnCancelPlan.IsEnabled = !busy && _canEdit;
            if (statusMessage != null) _lblStatus.Text = statusMessage;
        }

        /// <summary>
        /// Returns the grid's selected row, or null after showing a toast, so callers only need to
        /// return.
        /// </summary>
        private DataRowView SelectedRow()
        {
            var row = _grid.SelectedItem as DataRowView;
            if (row == null)
            {
                _toast.Show(UiStrings.iPi(), false);
            }
            return row;
        }

        /// <summary>
        /// Opens settlement in Batch Settlement WPF so selected invoices can use advanced payment controls.
        /// </summary>
        private async Task SettleSelectedAsync()
        {
            if (_busy) return;
            var row = SelectedRow();
            if (row == null) return;

            // Only rows holding FLS() in the aji() column can be settled. Other rows are refused
            // with a toast before any service call.
            if (Convert.ToString(row.Row[MessageTexts.aji()]) != UiStrings.FLS())
            {
                _toast.Show(MessageTexts.aKL(), false);
                return;
            }

            // Only a positive BZS amount can be settled; zero or a negative amount is refused.
            decimal remaining = Convert.ToDecimal(row.Row[UiStrings.BZS()]);
            if (remaining <= 0)
            {
                _toast.Show(MessageTexts.aKl(), false);
                return;
            }

            int invoiceId = Convert.ToInt32(row.Row[UiStrings.mG()]);
            string invoiceNo = Convert.ToString(row.Row[UiStrings.iPc()]);

            // Refuses an invoice this surface already opened into a settlement, unless
            // SettlementSaved or a reload has since removed it from the set.
            if (_settlementOpen.Contains(invoiceId))
            {
                _toast.Show(MessageTexts.aKM(), false);
                return;
            }

            SetBusy(true, MessageTexts.aKm());
            try
            {
                // The precheck gets a one-element invoice array and returns the account and
                // invoice data the batch settlement form needs. A failed precheck shows its own
                // message, or aKN() when it has none.
                var precheck = await new InvoiceReviewCommandService().PrecheckSettlementAsync(
                    new[] { invoiceId }, System.Threading.CancellationToken.None);

                if (!precheck.Ok)
                {
                    _toast.Show(precheck.UserMessage ?? MessageTexts.aKN(), false);
                    return;
                }

                // Maps the invoice id to the amount to settle, which is the row's current BZS.
                // Example: invoice 77 with 150.50 remaining gives { 77: 150.50 }.
                var totals = new Dictionary<int, decimal> { { invoiceId, remaining } };

                var nav = new InvoiceReviewNavigationService(_owner);
                // After the settlement is saved, release this invoice's guard and refresh the grid.
                nav.SettlementSaved += async () =>
                {
                    _settlementOpen.Remove(invoiceId);
                    await LoadDataAsync();
                };
                nav.OpenBatchSettlement(precheck.AccountId, precheck.AccountName, precheck.Invoices, totals);
                // The invoice is marked as open only after OpenBatchSettlement returns without
                // throwing; if that call throws, the invoice can still be settled.
                _settlementOpen.Add(invoiceId);
                // The confirmation shows the composed number from the iPc() column and the
                // remaining amount formatted with hm().
                _toast.Show(MessageTexts.aKn() + invoiceNo + UiStrings.ieu() + remaining.ToString(UiStrings.hm()) + MessageTexts.aKO(), true);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                    MessageTexts.aKo(), UiStrings.age(), null, MessageTexts.aKP(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MessageTexts.aKp(), false);
            }
            finally
            {
                // SetBusy(false) and then UpdateStatus restore the buttons and replace the busy
                // message with the row count.
                SetBusy(false);
                UpdateStatus();
            }
        }

        /// <summary>
        /// Opens the selected row's invoice through the navigation service, and
        /// InvoiceEditor_Closed reloads the grid when the editor closes. Unlike the other actions
        /// it never sets _busy, so the surface stays usable while the editor is open.
        /// </summary>
        private void OpenSelectedInvoice()
        {
            if (_busy) return;
            var row = SelectedRow();
            if (row == null) return;

            try
            {
                var nav = new InvoiceReviewNavigationService(_owner);
                nav.InvoiceEditorClosed += InvoiceEditor_Closed;
                nav.OpenInvoice(Convert.ToInt32(row.Row[UiStrings.mG()]));
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                    UiStrings.iPJ(), UiStrings.age(), null, UiStrings.iPj(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(UiStrings.iPK(), false);
            }
        }

        /// <summary>
        /// This handler is async void so it can be subscribed as an event handler. LoadDataAsync
        /// catches and reports its own errors.
        /// </summary>
        private async void InvoiceEditor_Closed()
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// A double-click acts like the open-invoice button, including its busy and selection
        /// checks.
        /// </summary>
        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelectedInvoice();
        }

        /// <summary>
        /// Cancels the plan of the selected row after four gates in order: the aji() column must
        /// equal FLS(), the user confirms, a supervisor PIN is accepted, and a non-blank reason is
        /// entered. Leaving at any gate returns before _busy is set.
        /// </summary>
        private async Task CancelPlanAsync()
        {
            if (_busy) return;
            var row = SelectedRow();
            if (row == null) return;
            if (Convert.ToString(row.Row[MessageTexts.aji()]) != UiStrings.FLS())
            {
                _toast.Show(UiStrings.LZf(), false);
                return;
            }
            // The plan id is read as a 64-bit value. It also serves as the record key in both the
            // action log and the error log.
            var planId = Convert.ToInt64(row.Row[UiStrings.BZP()]);
            var acc = Convert.ToString(row.Row[UiStrings.mi()]);
            var inv = Convert.ToString(row.Row[UiStrings.mj()]);

            if (MessageBox.Show(_owner,
                    MessageTexts.ajJ() + acc +
                    MessageTexts.ajj() + inv +
                    UiStrings.HsM() + Environment.NewLine +
                    MessageTexts.ajK(),
                    MessageTexts.tZ(), System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }
            // The PIN prompt text includes the account value. A refused PIN ends the action with
            // no message.
            if (!FrmSupervisorPin.Require(UiStrings.LZM() + acc, _owner)) return;

            var reason = FormKit.PromptText(MessageTexts.tZ(), MessageTexts.ajk());
            if (string.IsNullOrWhiteSpace(reason))
            {
                _toast.Show(MessageTexts.ajL(), false);
                return;
            }

            SetBusy(true, MessageTexts.ajl());
            try
            {
                // Runs on a worker so the early-completion interest recognition entry
                // (when the cancelled planned amount is still above zero) posts without
                // freezing the UI.
                var result = await Task.Run(() =>
                    InstallmentInterestDeferralService.CancelPlanAndRecognizeRemainder(
                        planId,
                        reason.Trim(),
                        global::App.AppSettings2.Default.CurrentUserID,
                        null));

                // A failed result shows the service's message and stops, and the finally block
                // still releases _busy.
                if (!result.Success)
                {
                    _toast.Show(result.Message, false);
                    return;
                }

                // Writes a warning-level record with the account, invoice, plan id and trimmed
                // reason. result.RegHeadCode is appended only when the service returned one.
                ClsMain.Instance.LogAction(UiStrings.bNn(),
                    MessageTexts.ajM() + acc +
                    MessageTexts.ajm() + inv +
                    UiStrings.ird() + planId +
                    UiStrings.Ui() + reason.Trim() +
                    (string.IsNullOrEmpty(result.RegHeadCode)
                        ? string.Empty
                        : MessageTexts.ajN() + result.RegHeadCode),
                    SystemRecord.RecordLevel.Warning, UiStrings.cHf(), UiStrings.cHZ(), planId.ToString());

                _toast.Show(result.Message, true);
                // _busy must be cleared before reloading, because LoadDataAsync returns at once
                // while it is set. The finally block then repeats SetBusy(false).
                SetBusy(false);
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                    MessageTexts.ajn(), UiStrings.age(), null, MessageTexts.ajO(), null, UiStrings.cHZ(), planId.ToString(), MelroliaErrorSeverity.Error);
                _toast.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, MessageTexts.ajo(), MelroliaErrorCategory.Business), false);
            }
            finally
            {
                SetBusy(false);
                UpdateStatus();
            }
        }

        /// <summary>
        /// Prints the currently visible grid rows through <see cref="StandardGridPrintExportService"/>.
        /// </summary>
        private void PrintGrid()
        {
            if (_busy) return;
            // With no rows loaded nothing is printed, and a toast says so.
            if (_data == null || _data.Rows.Count == 0)
            {
                _toast.Show(UiStrings.iPN(), false);
                return;
            }
            try
            {
                // Falls back to the window that contains this surface when no WinForms owner was
                // given.
                var owner = (System.Windows.Forms.IWin32Window)_owner ?? ExportDialogs.GetOwnerWindow(this);
                // Print receives a new typed table with a sequence column, built from the loaded
                // rows, rather than the grid's own DataTable.
                var data = BuildGridExportColumns(out var columns);
                var reportContext = BuildExportReportContext();

                new StandardGridPrintExportService().ShowPrintPreview(owner, reportContext, data, columns, null);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing,
                    UiStrings.iPn(), UiStrings.age(), null, UiStrings.iPO(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(UiStrings.iPo(), false);
            }
        }

        /// <summary>
        /// Asks for a format first. PDF goes through the print-export service on the UI thread and
        /// returns. Every other format asks for a file path and then writes the rows on a worker
        /// through ExportWriter while _busy is set.
        /// </summary>
        private async Task ExportGridAsync()
        {
            if (_busy) return;
            if (_data == null || _data.Rows.Count == 0)
            {
                _toast.Show(MessageTexts.ajP(), false);
                return;
            }

            var owner = (System.Windows.Forms.IWin32Window)_owner ?? ExportDialogs.GetOwnerWindow(this);

            var choice = MelroliaPrintChoiceDialog.AskExport(owner, MelroliaPrintTemplate.None,
                MessageTexts.ajp(), MessageTexts.ajQ(),
                new MelroliaExportOptions
                {
                    Formats = MelroliaExportFormats.Grid,
                    DefaultFormat = MelroliaExportFormat.Excel,
                    TemplateForPdf = false
                });

            // Cancelling the format dialog ends the export with no message.
            if (choice.IsCancelled) return;

            var format = choice.Format;
            if (format == MelroliaExportFormat.Pdf)
            {
                try
                {
                    var data = BuildGridExportColumns(out var columns);
                    var reportContext = BuildExportReportContext();
                    new StandardGridPrintExportService().ExportToPdfWithDialog(owner, reportContext, data, columns, null);
                }
                catch (Exception pex)
                {
                    MelroliaErrorHandling.TryLogException(pex, MelroliaErrorCategory.Printing,
                        MessageTexts.ajq(), UiStrings.age(), null, MessageTexts.ajR(), null, null, null, MelroliaErrorSeverity.Error);
                    _toast.Show(MessageTexts.ajr(), false);
                }
                // The PDF path ends here and never sets _busy.
                return;
            }

            // The default file name is ajS(), then the current date and time formatted with hy(),
            // then BMi(). A null path means the user cancelled.
            var path = ExportDialogs.ShowSaveFileDialog(owner, format,
                MessageTexts.aiD(),
                MessageTexts.ajS() + DateTime.Now.ToString(UiStrings.hy()) + UiStrings.BMi(),
                MessageTexts.ajs());
            if (path == null) return;

            SetBusy(true, MessageTexts.aie());
            try
            {
                // The rows are copied into a list on the UI thread before the worker starts, so
                // the worker iterates a fixed list.
                var exportData = _data.Rows.Cast<DataRow>().ToList();
                await Task.Run(() =>
                {
                    // Twelve headers in the same order as the twelve values written for each row,
                    // so both lists must change together. The file includes the date from the mr()
                    // column, which the print table does not have, and leaves out the sequence
                    // number that print adds.
                    var headers = new[]
                    {
                        UiStrings.aB(), UiStrings.aXp(), UiStrings.dtU(), UiStrings.iOP(), UiStrings.ETK(),
                        UiStrings.aXD(), UiStrings.iNj(), UiStrings.YR(), UiStrings.bUC(), UiStrings.iOQ(), UiStrings.iou(), UiStrings.aD()
                    };
                    // Amounts use format Ku() under the invariant culture, so the decimal
                    // separator does not follow the machine's regional settings.
                    var culture = System.Globalization.CultureInfo.InvariantCulture;

                    // EscapeCsv is passed to the writer. The four captions after it match the
                    // three amount columns and the BZT integer column in the header list.
                    using (var exportHelper = ExportWriter.Create(path, format, EscapeCsv, UiStrings.aQb(),
                        new[] { UiStrings.aXD(), UiStrings.iNj(), UiStrings.YR(), UiStrings.iOQ() }))
                    {
                        exportHelper.WriteRow(headers, true);

                        foreach (var r in exportData)
                        {
                            exportHelper.WriteRow(new[]
                            {
                                Convert.ToString(r[UiStrings.mj()]),
                                Convert.ToString(r[UiStrings.mi()]),
                                Convert.ToDateTime(r[UiStrings.mr()]).ToString(UiStrings.hy()),
                                Convert.ToString(r[UiStrings.iPc()]),
                                Convert.ToString(r[UiStrings.iOp()]),
                                Convert.ToDecimal(r[UiStrings.BZR()]).ToString(UiStrings.Ku(), culture),
                                Convert.ToDecimal(r[UiStrings.BZr()]).ToString(UiStrings.Ku(), culture),
                                Convert.ToDecimal(r[UiStrings.BZS()]).ToString(UiStrings.Ku(), culture),
                                Convert.ToString(r[UiStrings.BZs()]),
                                Convert.ToInt32(r[UiStrings.BZT()]).ToString(culture),
                                Convert.ToString(r[UiStrings.iPD()]),
                                Convert.ToString(r[UiStrings.ac()])
                            }, true);
                        }

                        exportHelper.Flush();
                    }
                });

                // The count shown is the number of rows written, which is at most MaxRows.
                _toast.Show(MessageTexts.ajT() + exportData.Count.ToString(UiStrings.FX()) + UiStrings.iFj() +
                    System.IO.Path.GetFileName(path), true);
            }
            catch (Exception exEx)
            {
                MelroliaErrorHandling.TryLogException(exEx, MelroliaErrorCategory.Business,
                    MessageTexts.ajt(), UiStrings.age(), null, MessageTexts.ajU(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MessageTexts.aiI(), false);
            }
            finally
            {
                SetBusy(false);
                UpdateStatus();
            }
        }

        /// <summary>Builds the export table from the visible rows and returns its column definitions.</summary>
        private DataTable BuildGridExportColumns(out List<StandardGridPrintExportService.GridColumnDefinition> columns)
        {
            // Each column type matches the DataType of its definition below: int for Integer,
            // decimal for Amount and string for Text.
            var table = new DataTable(UiStrings.iPL());
            table.Columns.Add(UiStrings.NW(), typeof(int));
            table.Columns.Add(UiStrings.mj(), typeof(string));
            table.Columns.Add(UiStrings.mi(), typeof(string));
            table.Columns.Add(UiStrings.iPc(), typeof(string));
            table.Columns.Add(UiStrings.iOp(), typeof(string));
            table.Columns.Add(UiStrings.BZR(), typeof(decimal));
            table.Columns.Add(UiStrings.BZr(), typeof(decimal));
            table.Columns.Add(UiStrings.BZS(), typeof(decimal));
            table.Columns.Add(UiStrings.BZs(), typeof(string));
            table.Columns.Add(UiStrings.BZT(), typeof(int));
            table.Columns.Add(UiStrings.ac(), typeof(string));

            var rows = _data == null ? new List<DataRow>() : _data.Rows.Cast<DataRow>().ToList();
            // NW() holds a 1-based sequence number, i + 1, in the loaded order. Example: the third
            // loaded row gets 3.
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                table.Rows.Add(i + 1, Convert.ToString(r[UiStrings.mj()]) ?? string.Empty,
                    Convert.ToString(r[UiStrings.mi()]) ?? string.Empty,
                    Convert.ToString(r[UiStrings.iPc()]) ?? string.Empty,
                    Convert.ToString(r[UiStrings.iOp()]) ?? string.Empty,
                    Convert.ToDecimal(r[UiStrings.BZR()]),
                    Convert.ToDecimal(r[UiStrings.BZr()]),
                    Convert.ToDecimal(r[UiStrings.BZS()]),
                    Convert.ToString(r[UiStrings.BZs()]) ?? string.Empty,
                    Convert.ToInt32(r[UiStrings.BZT()]),
                    Convert.ToString(r[UiStrings.ac()]) ?? string.Empty);
            }

            // Eleven definitions, one per table column, each tied to its column by FieldName.
            // WidthWeight values are relative, so the mj() column at 2.0 gets four times the width
            // of the NW() column at 0.5.
            columns = new List<RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition>
            {
                new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = UiStrings.NW(), Caption = UiStrings.NoHeader(),
                    DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.5f
                },
                new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = UiStrings.mj(), Caption = UiStrings.aB(),
                    DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 2.0f
                },
                new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = UiStrings.mi(), Caption = UiStrings.aXp(),
                    DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.0f
                },
                new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = UiStrings.iPc(), Caption = UiStrings.iOP(),
                    DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.7f
                },
                new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = UiStrings.iOp(), Caption = UiStrings.ETK(),
                    DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.0f
                },
                new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = UiStrings.BZR(), Caption = UiStrings.aXD(),
                    DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.1f
                },
                new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = UiStrings.BZr(), Caption = UiStrings.iNj(),
                    DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.1f
                },
                new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = UiStrings.BZS(), Caption = UiStrings.YR(),
                    DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.1f
                },
                new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = UiStrings.BZs(), Caption = UiStrings.bUC(),
                    DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.9f
                },
                new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = UiStrings.BZT(), Caption = UiStrings.iOQ(),
                    DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.7f
                },
                new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = UiStrings.ac(), Caption = UiStrings.aD(),
                    DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.1f
                }
            };
            return table;
        }

        /// <summary>
        /// Builds the print and PDF heading from the loaded rows and the current filter values.
        /// SubTitle passes eight values to the iPm() format in this order: account text, status,
        /// BZR total, settled count, BZr total, overdue count, active count and BZS total.
        /// </summary>
        private RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext BuildExportReportContext()
        {
            var rows = _data == null ? new List<DataRow>() : _data.Rows.Cast<DataRow>().ToList();

            var selectedAccount = _cboAccount.SelectedItem as AccountOption;
            // The account text is the selected option's Display with leading star and space
            // characters removed. Failing that it is the trimmed typed text, and failing that the
            // all-entry text IDa().
            var filterAccount = selectedAccount?.Display?.TrimStart('★', ' ') ??
                                (string.IsNullOrWhiteSpace(_cboAccount.Text)
                                    ? UiStrings.IDa()
                                    : _cboAccount.Text.Trim());
            var status = Convert.ToString(_cboStatus.SelectedItem) ?? UiStrings.ioG();

            int settledCount = rows.Count(r => Convert.ToString(r[UiStrings.BZs()]) == UiStrings.ByL());
            int overdueCount = rows.Count(r => (Convert.ToString(r[UiStrings.BZs()]) ?? string.Empty).StartsWith(UiStrings.ByM(), StringComparison.OrdinalIgnoreCase));
            // Active means any status other than ByL() and CEz(), whatever the amount. The
            // remaining tile differs because it also needs BZS above zero.
            int activeCount = rows.Count(r => Convert.ToString(r[UiStrings.BZs()]) != UiStrings.ByL() && Convert.ToString(r[UiStrings.BZs()]) != UiStrings.CEz());
            decimal total = rows.Sum(r => Convert.ToDecimal(r[UiStrings.BZR()]));
            decimal totalPaid = rows.Sum(r => Convert.ToDecimal(r[UiStrings.BZr()]));
            decimal totalRemaining = rows.Sum(r => Convert.ToDecimal(r[UiStrings.BZS()]));

            return new RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext
            {
                Code = UiStrings.iPl(),
                Title = UiStrings.iPM(),
                SubTitle = string.Format(UiStrings.iPm(),
                    filterAccount, status, total, settledCount, totalPaid, overdueCount,
                    activeCount, totalRemaining),
                PreferLandscape = true,
                ShowCompanyIdentity = true,
                ShowCompanyLogo = true
            };
        }

        /// <summary>
        /// Sends reminders for every loaded row, not just the selected one. It first checks that
        /// automatic sending is available, then asks the user to confirm a summary built from
        /// DaysAfter, DaysBefore and RepeatDays. The DaysBefore line appears only when that value
        /// is above zero.
        /// </summary>
        private async Task RemindBulkAsync()
        {
            if (_busy) return;
            if (_data == null || _data.Rows.Count == 0)
            {
                _toast.Show(MessageTexts.ajw(), false);
                return;
            }
            if (!InstallmentReminderService.CanSendAutomatically())
            {
                _toast.Show(MessageTexts.ajX(), false);
                return;
            }

            int before = InstallmentReminderService.DaysBefore();
            int after = InstallmentReminderService.DaysAfter();
            int repeat = InstallmentReminderService.RepeatDays();
            if (MessageBox.Show(_owner,
                    MessageTexts.ajx() +
                    Environment.NewLine +
                    MessageTexts.ajY() + after + MessageTexts.ajy() +
                    (before > 0 ? Environment.NewLine + MessageTexts.ajZ() + before + UiStrings.CsC() : string.Empty) +
                    Environment.NewLine +
                    MessageTexts.ajz() + repeat + MessageTexts.aKA() +
                    Environment.NewLine + Environment.NewLine +
                    MessageTexts.aKa(),
                    UiStrings.iok(), System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }

            SetBusy(true, MessageTexts.aKB());
            try
            {
                var rows = _data.Rows.Cast<DataRow>().ToList();
                // InstallmentReminderService.Send, called with true, decides which rows actually
                // get a reminder. The grid reloads only when at least one was sent.
                var outcome = await Task.Run(() => InstallmentReminderService.Send(rows, true));
                ShowReminderOutcome(outcome, false);
                if (outcome.Sent > 0)
                {
                    // _busy is cleared first so LoadDataAsync does not return early.
                    SetBusy(false);
                    await LoadDataAsync();
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                    MessageTexts.aKb(), UiStrings.age(), null, MessageTexts.aKC(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MessageTexts.aKc() + MelroliaErrorHandling.ToUserFriendlyMessage(ex, MessageTexts.aKD(), MelroliaErrorCategory.Business), false);
            }
            finally
            {
                SetBusy(false);
                UpdateStatus();
            }
        }

        /// <summary>
        /// Runs the service's reminder cycle on a worker with trigger UiStrings.CIN(). A non-blank
        /// blocked text is shown in place of the outcome summary, and in both cases the grid
        /// reloads afterwards.
        /// </summary>
        private async Task RunReminderCycleAsync()
        {
            if (_busy) return;
            if (!InstallmentReminderService.CanSendAutomatically())
            {
                _toast.Show(MessageTexts.aKg(), false);
                return;
            }
            if (MessageBox.Show(_owner,
                    MessageTexts.aKH() + Environment.NewLine + MessageTexts.aKh(),
                    MessageTexts.aKI(), System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }

            SetBusy(true, MessageTexts.aKi());
            try
            {
                string blocked = null;
                var outcome = await Task.Run(() => InstallmentReminderService.RunCycle(UiStrings.CIN(), out blocked));
                if (!string.IsNullOrWhiteSpace(blocked))
                {
                    _toast.Show(blocked, false);
                }
                else
                {
                    ShowReminderOutcome(outcome, false);
                }
                SetBusy(false);
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                    MessageTexts.aKJ(), UiStrings.age(), null, MessageTexts.aKj(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MessageTexts.aKK() + MelroliaErrorHandling.ToUserFriendlyMessage(ex, MessageTexts.aKk(), MelroliaErrorCategory.Business), false);
            }
            finally
            {
                SetBusy(false);
                UpdateStatus();
            }
        }

        /// <summary>
        /// Sends a reminder for one row; rows with status ByL() or CEz() are refused. When
        /// automatic sending is available, the row goes through Send with false. Otherwise a
        /// message built from the row is handed to WhatsAppShareService for the resolved phone, and
        /// a row without a phone stops with a toast.
        /// </summary>
        private async Task RemindSelectedAsync()
        {
            if (_busy) return;
            var row = SelectedRow();
            if (row == null) return;
            var status = Convert.ToString(row.Row[UiStrings.BZs()]);
            if (status == UiStrings.ByL() || status == UiStrings.CEz())
            {
                _toast.Show(MessageTexts.aKd() + status + UiStrings.El(), false);
                return;
            }

            SetBusy(true, MessageTexts.aKE());
            try
            {
                if (InstallmentReminderService.CanSendAutomatically())
                {
                    var outcome = await Task.Run(() => InstallmentReminderService.Send(
                        new[] { row.Row }, false));
                    ShowReminderOutcome(outcome, true);
                    if (outcome.Sent > 0)
                    {
                        SetBusy(false);
                        await LoadDataAsync();
                    }
                }
                else
                {
                    var phone = InstallmentReminderService.ResolvePhone(row.Row);
                    if (string.IsNullOrWhiteSpace(phone))
                    {
                        _toast.Show(MessageTexts.aKe(), false);
                        return;
                    }

                    var share = new WhatsAppShareService().ShareText(phone,
                        InstallmentReminderService.BuildMessage(row.Row), true, null, null);
                    // The toast uses the success style only when the share service reports that it
                    // sent the text automatically.
                    _toast.Show(share.UserMessage, share.SentAutomatically);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                    MessageTexts.aKF(), UiStrings.age(), null, MessageTexts.aKf(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MessageTexts.aKG() + MelroliaErrorHandling.ToUserFriendlyMessage(ex, UiStrings.CxJ(), MelroliaErrorCategory.Business), false);
            }
            finally
            {
                SetBusy(false);
                UpdateStatus();
            }
        }

        /// <summary>
        /// Loads recent reminder runs, passing 60 to LoadRuns, and lists them in one message box.
        /// Each run gets a line with its time, trigger label, counts and details, plus an error
        /// line when its error column is not blank. A null or empty result gives a toast instead.
        /// </summary>
        private async Task ShowRunsLogAsync()
        {
            if (_busy) return;
            SetBusy(true, MessageTexts.aKQ());
            try
            {
                var runs = await Task.Run(() => InstallmentReminderService.LoadRuns(60));
                if (runs == null || runs.Rows.Count == 0)
                {
                    _toast.Show(MessageTexts.aKq(), false);
                    return;
                }

                var sb = new StringBuilder();
                foreach (DataRow run in runs.Rows)
                {
                    sb.AppendLine(
                        Convert.ToDateTime(run[UiStrings.CZO()]).ToString(UiStrings.BDy()) +
                        UiStrings.ArabicWordsSeparator() +
                        DescribeTrigger(Convert.ToString(run[UiStrings.EHw()])) +
                        UiStrings.ArabicWordsSeparator() +
                        Convert.ToString(run[UiStrings.Bzd()]) +
                        MessageTexts.aKR() + Convert.ToInt32(run[MessageTexts.aKr()]).ToString() +
                        MessageTexts.aKS() + Convert.ToInt32(run[MessageTexts.aKs()]).ToString() +
                        MessageTexts.aKT() + Convert.ToInt32(run[MessageTexts.aKt()]).ToString() +
                        MessageTexts.aKU() + Convert.ToInt32(run[MessageTexts.aKu()]).ToString() +
                        MessageTexts.aKV() + Convert.ToInt32(run[UiStrings.aVU()]).ToString() +
                        UiStrings.ArabicWordsSeparator() +
                        Convert.ToString(run[UiStrings.gGl()]) +
                        UiStrings.ArabicWordsSeparator() +
                        Convert.ToString(run[UiStrings.tr()]));

                    var error = Convert.ToString(run[UiStrings.EhC()]);
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        sb.AppendLine(MessageTexts.aKv() + error);
                    }
                }

                MessageBox.Show(_owner, sb.ToString(), MessageTexts.aKW(),
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                    MessageTexts.aKw(), UiStrings.age(), null, MessageTexts.aKX(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MessageTexts.aKx(), false);
            }
            finally
            {
                SetBusy(false);
                UpdateStatus();
            }
        }

        /// <summary>
        /// For a single reminder that was sent, shows a fixed success toast. Otherwise it shows the
        /// outcome summary, in success style only when nothing failed and at least one was sent.
        /// Example: Sent 3 and Failed 1 gives the failure style, and so do Sent 0 and Failed 0.
        /// </summary>
        private void ShowReminderOutcome(InstallmentReminderService.ReminderOutcome outcome, bool single)
        {
            if (single && outcome.Sent == 1)
            {
                _toast.Show(UiStrings.iPk(), true);
                return;
            }
            _toast.Show(outcome.BuildSummary(), outcome.Failed == 0 && outcome.Sent > 0);
        }

        /// <summary>
        /// Maps a run's trigger value to its label for the runs log through
        /// InstallmentReminderRules.TriggerLabel.
        /// </summary>
        private static string DescribeTrigger(string trigger)
        {
            return InstallmentReminderRules.TriggerLabel(trigger);
        }

        /// <summary>Quotes a value for CSV output when it holds separators, quotes or line breaks.</summary>
        private static string EscapeCsv(string s)
        {
            // Null becomes empty. A value holding a comma, double quote, CR or LF is wrapped in
            // UiStrings.CqF(), with every inner CqF() replaced by cWd(). Other values pass through
            // unchanged.
            s = s ?? string.Empty;
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
                s = UiStrings.CqF() + s.Replace(UiStrings.CqF(), UiStrings.cWd()) + UiStrings.CqF();
            return s;
        }

        #endregion

        #region Filter handlers

        /// <summary>
        /// Ignored while code changes the combo under _suppressAccountFilterEvent; otherwise every
        /// selection change reloads.
        /// </summary>
        private async void AccountCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressAccountFilterEvent) return;
            await LoadDataAsync();
        }

        /// <summary>
        /// Only Return reloads. Other keys just edit the text, which the next load picks up.
        /// </summary>
        private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                await LoadDataAsync();
        }

        /// <summary>
        /// A change made while a load is running is not applied until the next load, because
        /// LoadDataAsync returns at its _busy check.
        /// </summary>
        private async void StatusCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => await LoadDataAsync();

        private async void FromDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e) => await LoadDataAsync();

        private async void ToDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e) => await LoadDataAsync();

        #endregion

        #region Footer button handlers

        /// <summary>
        /// The click handlers forward to the action methods, which hold the busy checks, the error
        /// handling and any reload.
        /// </summary>
        private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await LoadDataAsync();

        private async void BtnSettle_Click(object sender, RoutedEventArgs e) => await SettleSelectedAsync();

        private void BtnOpenInvoice_Click(object sender, RoutedEventArgs e) { OpenSelectedInvoice(); }

        private void BtnPrint_Click(object sender, RoutedEventArgs e) { PrintGrid(); }

        private async void BtnExport_Click(object sender, RoutedEventArgs e) => await ExportGridAsync();

        private async void BtnRemind_Click(object sender, RoutedEventArgs e) => await RemindSelectedAsync();

        private async void BtnRemindBulk_Click(object sender, RoutedEventArgs e) => await RemindBulkAsync();

        private async void BtnRunCycle_Click(object sender, RoutedEventArgs e) => await RunReminderCycleAsync();

        private async void BtnRunsLog_Click(object sender, RoutedEventArgs e) => await ShowRunsLogAsync();

        private async void BtnCancelPlan_Click(object sender, RoutedEventArgs e) => await CancelPlanAsync();

        #endregion

        // Tracks invoice IDs currently open in a Batch Settlement form so the same
        // row cannot be opened into a second settlement.
        private readonly System.Collections.Generic.HashSet<int> _settlementOpen =
            new System.Collections.Generic.HashSet<int>();

    }
}
