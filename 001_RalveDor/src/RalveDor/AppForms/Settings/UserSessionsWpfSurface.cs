/*
 * Displays user sessions read from the central directory database as stat counters, a filter
 * toolbar and a grid that refreshes itself. InitializeSurface builds the controls first. It then
 * stops early with a warning if the master directory cannot be reached; otherwise it starts the
 * session tracker, loads data and starts a 60-second timer. RefreshAll replaces the shared
 * DataTable, decorates its rows through EnrichSessionDisplay, recounts the stats and rebinds the
 * grid, and ApplyFilter then narrows that view in place. Button, combo, search and timer actions
 * run through RunGuarded, which keeps the previous data on failure, shows the inline warning and
 * logs a repeating failure once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using App;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Settings;

/// <summary>WPF replacement of the DevExpress <c>WindowsUserSessions</c> admin console.</summary>
public class UserSessionsWpfSurface : UserControl
{
    /// <summary>
    /// One background/foreground pair per session state, held statically so every row's state badge
    /// can share the same brush instances; EnrichSessionDisplay stores them in each row's StateBg
    /// and StateFg cells.
    /// </summary>
    private static readonly Brush ActiveBg = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(220, 252, 231)));
    private static readonly Brush ActiveFg = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(21, 128, 61)));
    private static readonly Brush IdleBg = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(254, 249, 195)));
    private static readonly Brush IdleFg = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(161, 98, 7)));
    private static readonly Brush DisconnectedBg = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(254, 226, 226)));
    private static readonly Brush DisconnectedFg = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(185, 28, 28)));
    private static readonly Brush ClosedBg = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(241, 245, 249)));
    private static readonly Brush ClosedFg = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(71, 85, 105)));

    /// <summary>
    /// The current sessions table: RefreshAll replaces it on every reload, ApplyFilter sets its row
    /// filter, and the grid is bound to its DefaultView, so filtering needs no reload.
    /// </summary>
    private DataTable _dt;
    private TextBlock _statActive, _statIdle, _statToday, _lblAutoRefresh;
    private Border _warningBar;
    private TextBlock _warningText;
    private ComboBox _cboRange, _cboState;
    private TextBox _txtSearch;
    private Button _btnCloseStale;
    private DataGrid _grid;
    private DispatcherTimer _timer;
    /// <summary>
    /// Name of the guarded operation that last failed, or null after a success; RunGuarded uses it
    /// to log a repeating failure only once and to know when to hide the warning bar.
    /// </summary>
    private string _failedOp;

    public UserSessionsWpfSurface()
    {
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = FormKit.UiFont();
        Background = FormKit.SoftBackgroundBrush();
    }

    /// <summary>Builds the surface, verifies the master registry and wires the read-only activity monitor.</summary>
    public void InitializeSurface()
    {
        try
        {
            BuildUi();

            // The lazy attempt runs only when the registry is not already available. If both fail,
            // the surface stays built but empty: the tracker, the first load, the timer and the
            // Unloaded handler are all skipped.
            if (!MasterDirectoryService.IsAvailable && !MasterDirectoryService.TryEnsureMasterLazy())
            {
                _warningText.Text = "دیتابیس مرکزی در دسترس نیست";
                _warningBar.Visibility = Visibility.Visible;
                return;
            }

            // Order matters: the tracker is started before the first load, and the timer is
            // created only after RefreshAll has succeeded, so a failing first load throws to the
            // catch below with no timer running.
            MelroliaSessionTracker.EnsureStarted();
            RefreshAll();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            _timer.Tick += OnTimerTick;
            _timer.Start();
            Unloaded += OnUnloaded;
        }
        catch (Exception ex)
        {
            // A failure anywhere in setup is logged under the UI category rather than rethrown, so
            // the hosting window still opens, possibly with a partly built surface.
            MelroliaErrorHandling.TryLogException(
                ex, MelroliaErrorCategory.Ui,
                "UserSessionsWpfSurface.InitializeSurface", "UserSessions", null,
                "UserSessionsWpfSurface · InitializeSurface");
        }
    }

    private void BuildUi()
    {
        var root = new Grid { Margin = new Thickness(14, 10, 14, 12) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // -- Header ----------------------------------------------------------------
        var header = new Grid { Margin = new Thickness(2, 0, 2, 10) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var headerStack = new StackPanel();
        headerStack.Children.Add(new TextBlock
        {
            Text = "کاربران و نشست‌ها",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = FormKit.TextBrush(),
            TextAlignment = TextAlignment.Left
        });
        headerStack.Children.Add(new TextBlock
        {
            Text = "مشاهدهٔ نشست‌های کاربران هر دفتر از دیتابیس مرکزی",
            FontSize = 12,
            Foreground = FormKit.MutedBrush(),
            Margin = new Thickness(0, 2, 0, 0),
            TextAlignment = TextAlignment.Left
        });
        header.Children.Add(headerStack);

        _lblAutoRefresh = new TextBlock
        {
            Text = "بروزرسانی خودکار هر ۶۰ ثانیه",
            FontSize = 11.5,
            Foreground = FormKit.MutedBrush(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(_lblAutoRefresh, 1);
        header.Children.Add(_lblAutoRefresh);
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // -- Stat cards ------------------------------------------------------------
        var statStrip = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(-6, 0, -6, 10)
        };
        // These three text blocks are the live values inside the stat cards; RefreshAll writes
        // their text directly.
        _statActive = new TextBlock();
        _statIdle = new TextBlock();
        _statToday = new TextBlock();
        statStrip.Children.Add(FormKit.StatCard("نشست فعال", _statActive, "حساب‌های در حال استفاده",
            FormKit.Frozen(new SolidColorBrush(Color.FromRgb(220, 252, 231)))));
        statStrip.Children.Add(FormKit.StatCard("نشست بیکار", _statIdle, "باز اما بدون استفاده فعال",
            FormKit.Frozen(new SolidColorBrush(Color.FromRgb(254, 249, 195)))));
        statStrip.Children.Add(FormKit.StatCard("نشست امروز", _statToday, "در بازهٔ جاری نمایش",
            FormKit.SoftInfoBrush()));
        Grid.SetRow(statStrip, 1);
        root.Children.Add(statStrip);

        // -- Inline warning bar ----------------------------------------------------
        _warningText = new TextBlock
        {
            Foreground = FormKit.DangerBrush(),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = FormKit.UiFont()
        };
        _warningBar = FormKit.InfoBar(_warningText);
        _warningBar.BorderBrush = FormKit.DangerBrush();
        _warningBar.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
        _warningBar.Visibility = Visibility.Collapsed;
        _warningBar.Margin = new Thickness(0, 0, 0, 8);
        Grid.SetRow(_warningBar, 2);
        root.Children.Add(_warningBar);

        // -- Filter toolbar --------------------------------------------------------
        var toolbar = new Grid();
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var filterStrip = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var rangeField = FormKit.ComboField("بازه", out _cboRange);
        rangeField.Width = 155; rangeField.Margin = new Thickness(0, 0, 10, 0);
        _cboRange.Height = 36;
        _cboRange.HorizontalContentAlignment = HorizontalAlignment.Left;
        _cboRange.VerticalContentAlignment = VerticalAlignment.Center;
        _cboRange.Items.Add("امروز (فعال + همه امروز)");
        _cboRange.Items.Add("همه فعال (تاریخچه ۶ روزه)");
        // The selection is set before the handler is attached on the next line, so no refresh runs
        // while the grid further down does not exist yet; RefreshAll would fail on a null _grid.
        _cboRange.SelectedIndex = 0;
        _cboRange.SelectionChanged += OnRangeChanged;
        filterStrip.Children.Add(rangeField);

        var stateField = FormKit.ComboField("وضعیت", out _cboState);
        stateField.Width = 140; stateField.Margin = new Thickness(0, 0, 10, 0);
        _cboState.Height = 36;
        _cboState.HorizontalContentAlignment = HorizontalAlignment.Left;
        _cboState.VerticalContentAlignment = VerticalAlignment.Center;
        foreach (var s in new[] { "همه", "فعال (Active)", "بیکار (Idle)", "قطع (Disconnected)", "بسته (Closed)" })
            _cboState.Items.Add(s);
        // As with the range combo, index 0 (the "all" entry) is chosen before subscribing, and
        // ApplyFilter skips the state condition for that entry.
        _cboState.SelectedIndex = 0;
        _cboState.SelectionChanged += OnStateChanged;
        filterStrip.Children.Add(stateField);

        var searchField = FormKit.Field("جستجو (کاربر / سیستم / نسخه / دفتر)", out _txtSearch);
        searchField.Width = 260; searchField.Margin = new Thickness(0, 0, 10, 0);
        _txtSearch.Height = 36;
        FormKit.SetWatermark(_txtSearch, "نام کاربر، نام سیستم، نسخه یا دفتر…");
        _txtSearch.TextChanged += OnFilterChanged;
        filterStrip.Children.Add(searchField);

        toolbar.Children.Add(filterStrip);

        var actions = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 16, 0, 0)
        };
        // The stale-session button is created only for administrators, so _btnCloseStale stays
        // null for other users.
        if (PermissionService.IsCurrentUserAdministrator)
        {
            _btnCloseStale = FormKit.OutlineActionButton("بستن نشست‌های پرت", 165, true);
            _btnCloseStale.Height = 36;
            _btnCloseStale.ToolTip = "پایان دادن به نشست‌های فعال بدون فعالیت بیش از ۱۰ دقیقه";
            _btnCloseStale.Click += OnCloseStale;
            actions.Children.Add(_btnCloseStale);
        }

        var btnRefresh = FormKit.ActionButton("بروزرسانی", FormKit.PrimaryBrush(), Brushes.White, 110);
        btnRefresh.Height = 36;
        btnRefresh.Click += OnManualRefresh;
        actions.Children.Add(btnRefresh);
        Grid.SetColumn(actions, 1);
        toolbar.Children.Add(actions);

        var toolbarCard = FormKit.Card(new Thickness(12, 10, 12, 10), 12, toolbar);
        toolbarCard.Margin = new Thickness(0, 0, 0, 10);
        Grid.SetRow(toolbarCard, 3);
        root.Children.Add(toolbarCard);

        // -- Grid ------------------------------------------------------------------
        _grid = FormKit.MakeGrid();

        FormKit.AddColumn(_grid, "کد", "ID", 130);
        FormKit.AddColumn(_grid, "کاربر", "UserName", 165);
        FormKit.AddRoleColumn(_grid, "دفتر", "دفتر", MelroliaColumnRole.PrimaryText, 190);
        FormKit.AddColumn(_grid, "نام سیستم", "PC", 145);
        FormKit.AddColumn(_grid, "ورود", "StartedAt", 140, "yyyy-MM-dd HH:mm");
        FormKit.AddColumn(_grid, "آخرین فعالیت", "LastSeenAt", 140, "yyyy-MM-dd HH:mm");
        // The state column is a template column rather than a plain text column so each cell can
        // show a coloured badge.
        _grid.Columns.Add(BuildStateColumn());

        var gridCard = FormKit.Card(new Thickness(6), 12, _grid);
        Grid.SetRow(gridCard, 4);
        root.Children.Add(gridCard);

        Content = root;
    }

    private static DataGridTemplateColumn BuildStateColumn()
    {
        // The badge's background and text colour are bound to the StateBg and StateFg helper
        // columns that EnrichSessionDisplay adds, and its text to the 状態 column; sorting uses the
        // state text, not the brushes.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.PaddingProperty, new Thickness(10, 2, 10, 2));
        border.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        border.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 6, 0));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("StateBg"));

        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("状態"));
        text.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("StateFg"));
        text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        text.SetValue(TextBlock.FontSizeProperty, 11.5);
        border.AppendChild(text);

        return new DataGridTemplateColumn
        {
            Header = "وضعیت",
            Width = new DataGridLength(110),
            HeaderStyle = FormKit.HeaderTextStyle(),
            SortMemberPath = "状態",
            CellTemplate = new DataTemplate { VisualTree = border }
        };
    }

    private void OnManualRefresh(object sender, RoutedEventArgs e)
    {
        RunGuarded(RefreshAll, "UserSessionsWpfSurface.OnManualRefresh");
    }

    private void OnCloseStale(object sender, RoutedEventArgs e)
    {
        RunGuarded(CloseStaleSessions, "UserSessionsWpfSurface.OnCloseStale");
    }

    private void CloseStaleSessions()
    {
        // Nothing is closed unless the user confirms. The dialog warns that other users' active
        // sessions in the same office are affected.
        if (!MelroliaDialogs.Confirm(this,
                "پایان دادن به نشست‌های پرت و غیرفعال", "خطای جلسه همزمان",
                "آیا همهٔ نشست‌های فعال که بیش از ۱۰ دقیقه بدون فعالیت باقی مانده‌اند بسته شوند؟\r\nاین کار روی نشست‌های فعال دیگر کاربران همان دفتر تأثیر می‌گذارد.",
                "تأیید"))
            return;

        // The returned count of closed sessions drives the message below: for example 3 gives the
        // success text with "3", and 0 gives the "none found" text. The grid is reloaded before
        // the message so it already reflects the closures.
        var closed = MasterDirectoryService.CloseStaleSessions();
        RefreshAll();
        MelroliaDialogs.Success(this, closed > 0
            ? $"نشست {closed.ToString(CultureInfo.InvariantCulture)} حساب پرت با موفقیت بسته شد."
            : "هیچ نشست پرتی یافت نشد.");
    }

    // ---- Data ------------------------------------------------------------------

    private void RunGuarded(Action action, string operation)
    {
        // On success, the warning bar is hidden only if an earlier guarded call had failed. A
        // "central database unavailable" message set by InitializeSurface leaves _failedOp null,
        // so it stays visible.
        try
        {
            action();
            if (_failedOp != null)
            {
                _failedOp = null;
                if (_warningBar != null) _warningBar.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            // The grid and stats are not cleared here, so the user keeps seeing the last loaded
            // data under the warning.
            if (_warningBar != null && _warningText != null)
            {
                _warningText.Text = "خواندن داده‌ها از دیتابیس مرکزی با خطا مواجه شد؛ جدول با داده‌های قبلی نمایش داده می‌شود";
                _warningBar.Visibility = Visibility.Visible;
            }
            // Only report the first failure of a given burst to the logger (this surface
            // re-runs on every range/state/search change).
            if (!string.Equals(_failedOp, operation, StringComparison.Ordinal))
            {
                _failedOp = operation;
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Database, operation,
                    "UserSessions", null,
                    "UserSessionsWpfSurface");
            }
        }
    }

    private void RefreshAll()
    {
        // The tracker is ensured on every refresh as well as at startup, since the handlers and
        // timer call this method directly.
        MelroliaSessionTracker.EnsureStarted();

        // A missing combo counts as index 0, so the default load is today's sessions; index 1
        // loads all active sessions with the longer history.
        var todayOnly = _cboRange == null || _cboRange.SelectedIndex == 0;
        _dt = MasterDirectoryService.GetSessionsTable(todayOnly);
        EnrichSessionDisplay(_dt);

        int active = 0, idle = 0;
        // Counting matches the exact state strings, so rows in any other state, such as
        // disconnected or closed, add to neither counter.
        foreach (DataRow row in _dt.Rows)
        {
            var state = Convert.ToString(row["状態"]);
            if (state == "فعال (Active)") active++;
            else if (state == "بیکار (Idle)") idle++;
        }

        var today = MasterDirectoryService.GetTodaySessionsCount();
        // The "today" figure is raised to at least the active count, so an active session is never
        // missing from it: a stored count of 3 with 5 active rows shows 5.
        if (today < active) today = active;

        _statActive.Text = active.ToString(CultureInfo.InvariantCulture);
        _statActive.Foreground = active > 0 ? FormKit.SuccessBrush() : FormKit.TextBrush();
        _statIdle.Text = idle.ToString(CultureInfo.InvariantCulture);
        _statToday.Text = today.ToString(CultureInfo.InvariantCulture);

        if (_lblAutoRefresh != null)
            _lblAutoRefresh.Text = "آخرین بروزرسانی: " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " · بروزرسانی خودکار هر ۶۰ ثانیه";

        // Rebinding to the new table's view drops the previous filter, so ApplyFilter must run
        // again afterwards to restore the chosen state and search text.
        _grid.ItemsSource = _dt.DefaultView;
        ApplyFilter();
    }

    /// <summary>Adds the display-only helper columns and row style brushes, and resolves each
    /// session's business-database display name, preferring this machine's company name for
    /// the current database.</summary>
    private static void EnrichSessionDisplay(DataTable dt)
    {
        // The helper columns are added only if missing, which keeps repeated calls on the same
        // table harmless.
        if (dt == null) return;

        if (!dt.Columns.Contains("کاربر")) dt.Columns.Add("کاربر", typeof(string));
        if (!dt.Columns.Contains("دفتر")) dt.Columns.Add("دفتر", typeof(string));
        if (!dt.Columns.Contains("StateBg")) dt.Columns.Add("StateBg", typeof(Brush));
        if (!dt.Columns.Contains("StateFg")) dt.Columns.Add("StateFg", typeof(Brush));

        var dbDisplay = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Blank keys or names are skipped, and keys and values are trimmed. Lookups ignore case,
        // so "booksa" and "BooksA" map to the same entry.
        foreach (var kvp in MasterDirectoryService.GetRegisteredDatabases())
        {
            if (string.IsNullOrWhiteSpace(kvp.Key) || string.IsNullOrWhiteSpace(kvp.Value)) continue;
            dbDisplay[kvp.Key.Trim()] = kvp.Value.Trim();
        }

        var currentDbPlain = (MasterDirectoryService.CurrentBusinessDatabaseName() ?? string.Empty).Trim();
        var currentDisplay = AppSettings2.Default != null ? (AppSettings2.Default.ComName ?? string.Empty).Trim() : string.Empty;
        // For the current database, this machine's company name replaces any registered name, so
        // sessions in the database in use show the local name.
        if (currentDbPlain.Length > 0 && currentDisplay.Length > 0)
            dbDisplay[currentDbPlain] = currentDisplay;

        foreach (DataRow row in dt.Rows)
        {
            // A blank user cell is filled from the "کد" column when that column exists; otherwise
            // it is set to an empty string.
            var userName = dt.Columns.Contains("کد")
                ? (Convert.ToString(row["کد"]) ?? string.Empty)
                : string.Empty;
            if (string.IsNullOrWhiteSpace(Convert.ToString(row["کاربر"])))
                row["کاربر"] = userName;

            var bookKey = dt.Columns.Contains("BookDetail") ? (Convert.ToString(row["BookDetail"]) ?? string.Empty).Trim() : string.Empty;

            // A registered display name always wins over the current fallback.
            if (dbDisplay.TryGetValue(bookKey, out var friendly) && !string.IsNullOrWhiteSpace(friendly) &&
                !string.Equals(friendly, bookKey, StringComparison.OrdinalIgnoreCase))
                row["دفتر"] = friendly;
            else if (dbDisplay.TryGetValue(bookKey, out var fallback) && !string.IsNullOrWhiteSpace(fallback))
                row["دفتر"] = fallback;
            else
                row["دفتر"] = string.IsNullOrWhiteSpace(currentDisplay) ? "نامشخص" : currentDisplay;

            var state = Convert.ToString(row["状態"]);
            // Any state other than the three matched strings, including an empty one, gets the
            // closed colours.
            if (state == "فعال (Active)") { row["StateBg"] = ActiveBg; row["StateFg"] = ActiveFg; }
            else if (state == "بیکار (Idle)") { row["StateBg"] = IdleBg; row["StateFg"] = IdleFg; }
            else if (state == "قطع (Disconnected)") { row["StateBg"] = DisconnectedBg; row["StateFg"] = DisconnectedFg; }
            else { row["StateBg"] = ClosedBg; row["StateFg"] = ClosedFg; }
        }
    }

    private void ApplyFilter()
    {
        // Nothing to filter before the first successful load, which also makes early calls from
        // the combo or search box harmless.
        if (_dt == null) return;

        var parts = new List<string>();

        // The state combo's item text is used directly as the filter value, so the combo entries
        // must match the 状態 values exactly.
        var stateChoice = Convert.ToString(_cboState?.SelectedItem ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(stateChoice) && stateChoice != "همه")
            parts.Add("状態 = '" + stateChoice + "'");

        // The search text is trimmed and passed through EscapeLike before it is placed inside the
        // LIKE patterns. An empty result adds no search condition.
        var txt = FormKit.EscapeLike((_txtSearch?.Text ?? string.Empty).Trim());
        if (txt.Length > 0)
            parts.Add($"(UserName LIKE '%{txt}%' OR PC LIKE '%{txt}%' OR BookDetail LIKE '%{txt}%' OR DisplayName LIKE '%{txt}%' OR DisplayPC LIKE '%{txt}%')");

        // With no conditions the joined string is empty, which removes any earlier filter.
        FormKit.SafeRowFilter(_dt, string.Join(" AND ", parts));
    }

    // ---- Event handlers --------------------------------------------------------

    private void OnTimerTick(object sender, EventArgs e)
    {
        // DispatcherTimer raises Tick on the UI thread, so RefreshAll can update the controls
        // directly.
        RunGuarded(RefreshAll, "UserSessionsWpfSurface.Timer");
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Only the timer is stopped here. It is not restarted if the surface is loaded again, and
        // any error from stopping it is traced and ignored.
        try { _timer?.Stop(); }
        catch (Exception ex) { Trace.WriteLine("UserSessions.OnUnloaded ignored: " + ex.Message); }
    }

    private void OnRangeChanged(object sender, SelectionChangedEventArgs e) =>
        RunGuarded(RefreshAll, "UserSessionsWpfSurface.OnRangeChanged");

    private void OnStateChanged(object sender, SelectionChangedEventArgs e) =>
        RunGuarded(ApplyFilter, "UserSessionsWpfSurface.OnStateChanged");

    private void OnFilterChanged(object sender, TextChangedEventArgs e) =>
        RunGuarded(ApplyFilter, "UserSessionsWpfSurface.OnFilterChanged");
}
