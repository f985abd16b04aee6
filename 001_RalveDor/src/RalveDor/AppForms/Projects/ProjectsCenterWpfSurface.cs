/*
 * Builds a right-to-left WPF projects screen with a toolbar, a six-tile KPI strip and a scrollable
 * wrap panel of per-project cards. ReloadAsync loads all ProjectLedgerFigures on a worker thread
 * into the _all cache. Every chip, search or sort change re-runs RenderCards over that cache
 * without going back to the database. RenderCards filters and sorts the cache through ApplyFilter,
 * rebuilds the KPIs from the filtered rows, and draws the cards in dispatcher batches. Two
 * counters, _loadToken and _renderToken, stop stale loads and stale batches from touching the
 * view. Toolbar and card buttons hand off to ProjectNavigationHooks, StatusVisuals or report
 * hosts, each wrapped in SafeRun so a failure is reported instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using AiTopicModels;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports.Screens;
using RalveDor.Classes;
using RalveDor.Models;
using ProjectReports;
using IWin32Window = System.Windows.Forms.IWin32Window;
using UiStrings = global::Localization2.UiStrings;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// Projects Center experience: a WPF KPI strip and a filterable,
    /// searchable grid of one-project cards that navigate into the existing
    /// project screens (resolved through <see cref="ProjectNavigationHooks"/>).
    /// </summary>
    public sealed class ProjectsCenterWpfSurface : UserControl
    {
        private const string FilterAll = "All";
        /// <summary>
        /// Cards built synchronously by RenderCards; the rest are added later in CardBatch-sized
        /// background chunks so the first screen appears without waiting for every card.
        /// </summary>
        private const int FirstScreenCards = 12;
        private const int CardBatch = 12;

        private readonly IWin32Window _owner;
        /// <summary>
        /// Incremented by each ReloadAsync call; a finished load is applied only if this still
        /// equals the value it captured.
        /// </summary>
        private int _loadToken;
        /// <summary>
        /// Incremented by each RenderCards call; queued batches from an earlier render see a
        /// different value and stop adding cards.
        /// </summary>
        private int _renderToken;

        private TextBox _txtSearch;
        private ComboBox _cboSort;
        private Grid _kpis;
        private WrapPanel _cards;
        private TextBlock _emptyHint;
        private TextBlock _countText;
        private readonly FormKit.Toast _toast = new FormKit.Toast();

        /// <summary>
        /// Unfiltered rows from the last successful load; filters, search and sort are applied to
        /// this cache on every render.
        /// </summary>
        private List<ProjectLedgerFigures> _all = new List<ProjectLedgerFigures>();
        /// <summary>
        /// Starts on the same key as the first status chip, which ApplyFilter treats as "no status
        /// filter".
        /// </summary>
        private string _statusFilter = UiStrings.aYD();
        /// <summary>
        /// Chip buttons keyed by their filter key, so RefreshChipStyles can highlight the one equal
        /// to _statusFilter.
        /// </summary>
        private readonly Dictionary<string, Button> _statusButtons = new Dictionary<string, Button>(StringComparer.Ordinal);

        /// <summary>
        /// Only builds the controls; no data is loaded and no chip is highlighted until
        /// InitializeSurface runs and the first RenderCards follows.
        /// </summary>
        public ProjectsCenterWpfSurface(IWin32Window owner)
        {
            _owner = owner;
            FlowDirection = FlowDirection.RightToLeft;
            Background = FormKit.SoftBackgroundBrush();
            TextElement.SetFontFamily(this, FormKit.UiFont());
            BuildUi();
        }

        /// <summary>
        /// Starts the asynchronous load. The catch sees only failures raised before ReloadAsync's
        /// first await; later failures are reported inside ReloadAsync.
        /// </summary>
        public void InitializeSurface()
        {
            try
            {
                ReloadAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, UiStrings.euR(), UiStrings.afJ(), UiStrings.eur(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Lays out four rows: an auto-height toolbar, KPI strip and toast around a star row
        /// holding the scrolling card area.
        /// </summary>
        private void BuildUi()
        {
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // toolbar
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // KPIs
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // cards
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // toast

            root.Children.Add(BuildToolbar());

            _kpis = new Grid { Margin = new Thickness(10, 12, 10, 0) };
            // Six equal columns, one per stat tile built in RenderKpis; the two counts must stay
            // in step.
            for (int i = 0; i < 6; i++)
            {
                _kpis.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            Grid.SetRow(_kpis, 1);
            root.Children.Add(_kpis);

            _cards = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(16, 14, 6, 0)
            };
            // Shares the scroll content with the cards and is shown by RenderCards only when the
            // filtered list is empty.
            _emptyHint = new TextBlock
            {
                Foreground = FormKit.MutedBrush(), FontSize = 14,
                Margin = new Thickness(20, 24, 20, 0), Visibility = System.Windows.Visibility.Collapsed,
                TextWrapping = TextWrapping.Wrap
            };
            var content = new StackPanel();
            content.Children.Add(_emptyHint);
            content.Children.Add(_cards);
            // Horizontal scrolling is disabled so the WrapPanel is measured to the viewport width
            // and wraps cards into rows instead of extending sideways.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Content = content
            };
            Grid.SetRow(scroll, 2);
            root.Children.Add(scroll);

            Grid.SetRow(_toast.Root, 3);
            root.Children.Add(_toast.Root);

            Content = root;
        }

        /// <summary>
        /// Toolbar columns: 0 chips, 1 search, 2 sort, 3 a star spacer pushing the actions to the
        /// far edge, 4 actions and the count text.
        /// </summary>
        private UIElement BuildToolbar()
        {
            Border bar = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 9, 14, 9)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Status filter chips.
            var chips = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The first key (aYD) means no status filter and euS means "projects with alerts"; any
            // other key is matched against the normalized project status.
            AddStatusChip(chips, UiStrings.aYD(), UiStrings.cIl());
            AddStatusChip(chips, UiStrings.Dfh(), UiStrings.Clj());
            AddStatusChip(chips, UiStrings.eoe(), UiStrings.Edr());
            AddStatusChip(chips, UiStrings.auo(), UiStrings.cyo());
            AddStatusChip(chips, UiStrings.euS(), UiStrings.eus());
            Grid.SetColumn(chips, 0);
            grid.Children.Add(chips);

            // Search.
            var searchPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
            searchPanel.Children.Add(new TextBlock { Text = UiStrings.DCg(), Foreground = FormKit.MutedBrush(), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            _txtSearch = new TextBox
            {
                Width = 200, Height = 34, VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 13, Padding = new Thickness(6, 0, 6, 0)
            };
            FormKit.Tooltip(_txtSearch, UiStrings.euT());
            // Each keystroke re-filters the cached rows immediately; nothing is reloaded from the
            // database.
            _txtSearch.TextChanged += Search_Changed;
            searchPanel.Children.Add(_txtSearch);
            Grid.SetColumn(searchPanel, 1);
            grid.Children.Add(searchPanel);

            // Sort.
            var sortPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
            sortPanel.Children.Add(new TextBlock { Text = UiStrings.eut(), Foreground = FormKit.MutedBrush(), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            _cboSort = new ComboBox { Width = 150, Height = 34, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, FontSize = 13 };
            // Each option's Id is what ApplyFilter compares to pick the sort; Name is what the
            // combo box shows, through SortOption.ToString.
            _cboSort.ItemsSource = new List<SortOption>
            {
                new SortOption { Id = UiStrings.EVG(), Name = UiStrings.euU() },
                new SortOption { Id = UiStrings.bTD(), Name = UiStrings.euu() },
                new SortOption { Id = UiStrings.bWA(), Name = UiStrings.euV() }
            };
            // Selecting index 0 before hooking SelectionChanged avoids a render while the cache is
            // still empty.
            _cboSort.SelectedIndex = 0;
            _cboSort.SelectionChanged += Search_Changed;
            sortPanel.Children.Add(_cboSort);
            Grid.SetColumn(sortPanel, 2);
            grid.Children.Add(sortPanel);

            // Primary action + refresh.
            var actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0)
            };
            Button btnNew = FormKit.ActionButton(UiStrings.euv(), FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 115);
            btnNew.Height = 34;
            btnNew.FontWeight = System.Windows.FontWeights.SemiBold;
            btnNew.Margin = new Thickness(0, 0, 8, 0);
            FormKit.Tooltip(btnNew, UiStrings.euW());
            btnNew.Click += NewProject_Click;
            actions.Children.Add(btnNew);
            Button btnPortfolio = FormKit.OutlineActionButton(UiStrings.aOc(), 110, false);
            btnPortfolio.Height = 34; btnPortfolio.Margin = new Thickness(0, 0, 8, 0);
            FormKit.Tooltip(btnPortfolio, UiStrings.euw());
            btnPortfolio.Click += PortfolioReport_Click;
            actions.Children.Add(btnPortfolio);
            Button btnFile = FormKit.OutlineActionButton(UiStrings.euX(), 110, false);
            btnFile.Height = 34; btnFile.Margin = new Thickness(0, 0, 8, 0);
            FormKit.Tooltip(btnFile, UiStrings.eux());
            btnFile.Click += OpenProjectBySearch_Click;
            actions.Children.Add(btnFile);
            Button btnRefresh = FormKit.OutlineActionButton(UiStrings.euY(), 85, false);
            btnRefresh.Height = 34; btnRefresh.Margin = new Thickness(0, 0, 10, 0);
            btnRefresh.Click += Reload_Click;
            actions.Children.Add(btnRefresh);

            // Filled by RenderCards with the shown/total count, and by ReloadAsync with a loading
            // text or blank on failure.
            _countText = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                FontSize = 12.5
            };
            actions.Children.Add(_countText);

            Button btnExport = FormKit.OutlineActionButton(UiStrings.aoN(), 100, false);
            btnExport.Margin = new Thickness(8, 0, 0, 0);
            FormKit.Tooltip(btnExport, UiStrings.euy());
            btnExport.Click += Export_Click;
            actions.Children.Add(btnExport);
            Button btnReports = FormKit.OutlineActionButton(UiStrings.aoO(), 126, false);
            btnReports.Margin = new Thickness(8, 0, 0, 0);
            FormKit.Tooltip(btnReports, UiStrings.euZ());
            btnReports.Click += ReportCenter_Click;
            actions.Children.Add(btnReports);
            Grid.SetColumn(actions, 4);
            grid.Children.Add(actions);

            // Lets the toolbar scroll sideways on narrow windows instead of clipping the action
            // buttons.
            var scroller = new ScrollViewer
            {
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Content = grid,
                Padding = new Thickness(0)
            };
            bar.Child = scroller;
            return bar;
        }

        /// <summary>
        /// Creates one chip whose click stores its key as the active filter and re-renders; the key
        /// is also registered for highlighting.
        /// </summary>
        private void AddStatusChip(Panel panel, string key, string text)
        {
            Button btn = FormKit.OutlineActionButton(text, 0, false);
            btn.Margin = new Thickness(0, 0, 6, 0);
            btn.Padding = new Thickness(12, 4, 12, 4);
            btn.Click += (_, __) =>
            {
                _statusFilter = key;
                SafeRun(UiStrings.lSr(), RenderCards);
            };
            _statusButtons[key] = btn;
            panel.Children.Add(btn);
        }

        /// <summary>
        /// Recolours every chip so that only the one whose key equals _statusFilter (ordinal
        /// comparison) looks active.
        /// </summary>
        private void RefreshChipStyles()
        {
            foreach (var kvp in _statusButtons)
            {
                bool active = string.Equals(kvp.Key, _statusFilter, StringComparison.Ordinal);
                // The alerts chip uses its own fixed RGB palette; all other chips use the shared
                // primary and line brushes.
                if (kvp.Key == UiStrings.euS())
                {
                    kvp.Value.Background = active ? new SolidColorBrush(Color.FromRgb(217, 119, 6)) : System.Windows.Media.Brushes.White;
                    kvp.Value.Foreground = active ? System.Windows.Media.Brushes.White : new SolidColorBrush(Color.FromRgb(180, 83, 9));
                    kvp.Value.BorderBrush = active ? new SolidColorBrush(Color.FromRgb(217, 119, 6)) : new SolidColorBrush(Color.FromRgb(251, 191, 36));
                }
                else
                {
                    kvp.Value.Background = active ? FormKit.PrimaryBrush() : System.Windows.Media.Brushes.White;
                    kvp.Value.Foreground = active ? System.Windows.Media.Brushes.White : FormKit.TextBrush();
                    kvp.Value.BorderBrush = active ? FormKit.PrimaryBrush() : FormKit.LineBrush();
                }
            }
        }

        /// <summary>
        /// Suppresses stale overlapping reloads: only the most recent request
        /// may swap the rows into view.
        /// </summary>
        private async void ReloadAsync()
        {
            // Captures this request's token. If a second reload starts before this one finishes,
            // only the second one's rows are applied.
            int token = ++_loadToken;
            if (_countText != null) { _countText.Text = UiStrings.lSU(); }

            try
            {
                // Read on the UI thread and passed into the worker, so the load uses the date from
                // when the request was made.
                DateTime today = DateTime.Today;
                List<ProjectLedgerFigures> all = await Task.Run(() =>
                {
                    // The connection is created and disposed inside the worker thread, so it never
                    // crosses threads.
                    using (var db = new DatabaseAccess())
                        return ProjectLedgerFigures.Load(db, today, 0);
                });

                if (token != _loadToken) return; // superseded by a newer reload

                // A null result becomes an empty list, so the render code never has to check _all
                // for null.
                _all = all ?? new List<ProjectLedgerFigures>();
                RenderCards();
            }
            catch (Exception ex)
            {
                // A failure from a superseded load is dropped silently, because a newer request
                // owns the count text and the error display.
                if (token != _loadToken) return;

                if (_countText != null) { _countText.Text = string.Empty; }
                MelroliaUiGuard.Report(ex, UiStrings.lSu(), UiStrings.afJ(), UiStrings.eur(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Applies, in order, the status or alert filter, the text search, then the sort, and
        /// returns a lazy sequence that RenderCards materializes once.
        /// </summary>
        private IEnumerable<ProjectLedgerFigures> ApplyFilter()
        {
            IEnumerable<ProjectLedgerFigures> q = _all;

            // Alert mode keeps only rows for which ProjectAlertRules reports at least one alert as
            // of today.
            if (StringComparer.OrdinalIgnoreCase.Equals(_statusFilter, UiStrings.euS()))
            {
                DateTime today = DateTime.Today;
                q = q.Where(f => ProjectAlertRules.Evaluate(f, today).Count > 0);
            }
            else if (_statusFilter != UiStrings.aYD())
            {
                // Status mode compares the normalized project status to the chip key
                // case-insensitively, so raw status spellings that normalize alike match the same
                // chip.
                q = q.Where(f => StringComparer.OrdinalIgnoreCase.Equals(
                    ProjectProfileService.NormalizeProjectStatus(f.Status), _statusFilter));
            }

            // Whitespace-only input counts as no search. Otherwise the normalized text must occur
            // in the normalized name, code, customer or contract number.
            string text = (_txtSearch.Text ?? string.Empty).Trim();
            if (text.Length > 0)
            {
                string n = MelroliaNavCatalog.NormalizeForSearch(text);
                q = q.Where(f =>
                    ContainsNormalized(f.CenterName, n) || ContainsNormalized(f.CenterCode, n) ||
                    ContainsNormalized(f.CustomerName, n) || ContainsNormalized(f.ContractNo, n));
            }

            SortOption so = _cboSort.SelectedItem as SortOption;
            // With no selection the sort falls back to the same Id as the first option.
            string sort = so != null ? so.Id : UiStrings.EVG();
            if (sort == UiStrings.bTD()) return q.OrderByDescending(f => f.ProfitToDate).ThenBy(f => f.CenterCode);
            if (sort == UiStrings.bWA()) return q.OrderByDescending(f => f.CustomerBalance).ThenBy(f => f.CenterCode);
            // Default sort: most recent activity first. Rows without a date count as
            // DateTime.MinValue and sink to the end; ties go by CenterCode ascending.
            return q.OrderByDescending(f => f.LastActivityDate ?? DateTime.MinValue).ThenBy(f => f.CenterCode);
        }

        /// <summary>
        /// Normalizes the field the same way as the query, then does an ordinal substring check.
        /// Blank fields never match, even against a query that normalizes to empty.
        /// </summary>
        private static bool ContainsNormalized(string value, string normalized)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            return MelroliaNavCatalog.NormalizeForSearch(value).IndexOf(normalized, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Full redraw from the cache. It restyles chips, filters, rebuilds the KPIs, replaces the
        /// cards and updates the count and empty hint.
        /// </summary>
        private void RenderCards()
        {
            RefreshChipStyles();

            List<ProjectLedgerFigures> shown = ApplyFilter().ToList();
            DateTime today = DateTime.Today;

            // KPIs are computed from the filtered list, so they follow the active chip and search
            // rather than the whole portfolio.
            RenderKpis(shown);

            // The new token invalidates any batches still queued from the previous render, which
            // would otherwise append old cards to the cleared panel.
            int renderToken = ++_renderToken;
            _cards.Children.Clear();
            // Example: 30 shown rows give 12 cards here, then background batches covering rows
            // 12–23 and 24–29.
            int first = Math.Min(FirstScreenCards, shown.Count);
            for (int i = 0; i < first; i++)
            {
                _cards.Children.Add(BuildCard(shown[i], today));
            }
            if (shown.Count > first)
            {
                RenderRemainingCards(shown, first, today, renderToken);
            }

            // When filters hide rows, the text is the shown count, UiStrings.CYS(), the total and
            // UiStrings.eVA(); when nothing is hidden, only the count and eVA().
            _countText.Text = shown.Count != _all.Count
                ? shown.Count + UiStrings.CYS() + _all.Count + UiStrings.eVA()
                : shown.Count + UiStrings.eVA();
            _emptyHint.Visibility = shown.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // eVB is used when the load produced no rows at all, eVa when rows exist but the
            // filters exclude all of them.
            _emptyHint.Text = _all.Count == 0 ? UiStrings.eVB() : UiStrings.eVa();
        }

        /// <summary>
        /// Adds one CardBatch of cards at Background dispatcher priority, then schedules itself for
        /// the next batch. Input and layout can run between batches.
        /// </summary>
        private void RenderRemainingCards(List<ProjectLedgerFigures> shown, int from, DateTime today, int render)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // Checked when the queued work runs, not when it is scheduled, so a render that
                // happened in between stops the whole remaining chain.
                if (render != _renderToken) return;
                try
                {
                    int to = Math.Min(shown.Count, from + CardBatch);
                    for (int i = from; i < to; i++) _cards.Children.Add(BuildCard(shown[i], today));
                    // Each batch queues the next only while rows remain, so the chain ends after
                    // the last card.
                    if (to < shown.Count) RenderRemainingCards(shown, to, today, render);
                }
                catch (Exception ex) { MelroliaUiGuard.Report(ex, UiStrings.lSS(), UiStrings.afJ(), UiStrings.lSs(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error); }
            }));
        }

        /// <summary>
        /// Rebuilds all six stat tiles from the given rows. "Active" counts rows whose normalized
        /// status equals the same key as the second status chip.
        /// </summary>
        private void RenderKpis(List<ProjectLedgerFigures> f)
        {
            _kpis.Children.Clear();
            int active = f.Count(rec => string.Equals(ProjectProfileService.NormalizeProjectStatus(rec.Status), UiStrings.Dfh(), StringComparison.OrdinalIgnoreCase));
            decimal value = f.Sum(rec => rec.ContractValue);
            decimal cost = f.Sum(rec => rec.CostIncurred);
            decimal profit = f.Sum(rec => rec.ProfitToDate);
            decimal receivable = f.Sum(rec => rec.CustomerBalance);
            decimal remaining = f.Sum(rec => rec.RemainingPerformanceObligation);
            // Kept in a variable so its foreground can be set by the profit's sign once the tile
            // has been built.
            var profitValue = new TextBlock { Text = StatusVisuals.FormatMoneyText(profit) };
            Border[] cards =
            {
                FormKit.StatCard(UiStrings.eVb(), new TextBlock { Text = active.ToString(CultureInfo.InvariantCulture) }, UiStrings.aNq(), new SolidColorBrush(Color.FromRgb(226, 235, 255)), null),
                FormKit.StatCard(UiStrings.eVC(), new TextBlock { Text = StatusVisuals.FormatMoneyText(value) }, UiStrings.enM(), new SolidColorBrush(Color.FromRgb(232, 242, 255)), null),
                FormKit.StatCard(UiStrings.dnO(), new TextBlock { Text = StatusVisuals.FormatMoneyText(cost) }, UiStrings.czx(), new SolidColorBrush(Color.FromRgb(255, 237, 213)), null),
                FormKit.StatCard(UiStrings.dnp(), profitValue, UiStrings.enn(), new SolidColorBrush(Color.FromRgb(234, 248, 239)), null),
                FormKit.StatCard(UiStrings.eVc(), new TextBlock { Text = StatusVisuals.FormatMoneyText(receivable) }, UiStrings.etN(), new SolidColorBrush(Color.FromRgb(255, 244, 229)), null),
                FormKit.StatCard(UiStrings.aOM(), new TextBlock { Text = StatusVisuals.FormatMoneyText(remaining) }, UiStrings.aON(), new SolidColorBrush(Color.FromRgb(240, 240, 250)), null)
            };
            for (int i = 0; i < cards.Length; i++)
            {
                Grid.SetColumn(cards[i], i);
                _kpis.Children.Add(cards[i]);
            }
            profitValue.Foreground = StatusVisuals.BrushForAmount(profit);
        }

        /// <summary>
        /// Builds one fixed-width card: title and status badge, customer line, three progress bars,
        /// a 2×3 figures grid, alert badges and action buttons.
        /// </summary>
        private FrameworkElement BuildCard(ProjectLedgerFigures f, DateTime today)
        {
            // Captured by every click handler below, so each button opens this card's center even
            // after the list is re-rendered.
            int id = f.CenterId;

            var body = new StackPanel();
            // Title column: absorbs remaining width, ellipsizes.
            var titleRow = new Grid();
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title = new TextBlock { FontSize = 15, FontWeight = System.Windows.FontWeights.Bold, Foreground = FormKit.TextBrush(), TextTrimming = TextTrimming.CharacterEllipsis };
            title.Inlines.Add(new Run(f.CenterName));
            if (!string.IsNullOrWhiteSpace(f.CenterCode))
            {
                title.Inlines.Add(new Run(UiStrings.ReferenceSeparator()) { FontSize = 12 });
                // The code is forced left-to-right so codes with digits and separators read
                // correctly inside the right-to-left title.
                title.Inlines.Add(new Run(f.CenterCode)
                {
                    FontSize = 12, FontWeight = System.Windows.FontWeights.Normal,
                    Foreground = FormKit.MutedBrush(), FlowDirection = System.Windows.FlowDirection.LeftToRight
                });
            }
            FormKit.Tooltip(title, f.Caption);
            Grid.SetColumn(title, 0);
            titleRow.Children.Add(title);
            Border pill = StatusVisuals.CreateStatusBadge(f.Status);
            pill.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(pill, 1);
            titleRow.Children.Add(pill);
            body.Children.Add(titleRow);

            body.Children.Add(new TextBlock
            {
                Text = (string.IsNullOrWhiteSpace(f.CustomerName) ? UiStrings.eVD() : f.CustomerName) +
                       (string.IsNullOrWhiteSpace(f.ContractNo) ? string.Empty : UiStrings.eVd() + f.ContractNo),
                FontSize = 12, Foreground = FormKit.MutedBrush(), Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            body.Children.Add(StatusVisuals.CreateProgressRow(UiStrings.eVE(), f.CompletionPercent, StatusVisuals.InfoFg));
            // Billed and collected bars are percentages of ContractValue, computed by
            // ProjectAlertRules.
            body.Children.Add(StatusVisuals.CreateProgressRow(UiStrings.DEC(), ProjectAlertRules.BilledPercent(f.BilledToDate, f.ContractValue), StatusVisuals.WarningFg));
            body.Children.Add(StatusVisuals.CreateProgressRow(UiStrings.eVe(), ProjectAlertRules.CollectedPercent(f.CollectionsToDate, f.ContractValue), StatusVisuals.SuccessFg));

            var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int r = 0; r < 3; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddFinancial(grid, 0, 0, UiStrings.bUb(), StatusVisuals.FormatMoneyText(f.ContractValue));
            AddFinancial(grid, 0, 1, UiStrings.dnO(), StatusVisuals.FormatMoneyText(f.CostIncurred));
            AddFinancial(grid, 1, 0, UiStrings.dnp(), StatusVisuals.FormatMoneyText(f.ProfitToDate), StatusVisuals.BrushForAmount(f.ProfitToDate));
            // Expected profit is shown only when an estimated total cost exists (greater than
            // zero). Otherwise the UiStrings.li() placeholder is shown in muted colour.
            AddFinancial(grid, 1, 1, UiStrings.eVF(),
                f.EstimatedTotalCost > 0 ? StatusVisuals.FormatMoneyText(f.ExpectedProfit) : UiStrings.li(),
                f.EstimatedTotalCost > 0 ? StatusVisuals.BrushForAmount(f.ExpectedProfit) : FormKit.MutedBrush());
            // A positive customer balance gets the warning colour; a null brush makes AddFinancial
            // fall back to the normal text brush.
            AddFinancial(grid, 2, 0, UiStrings.cyx(), StatusVisuals.FormatMoneyText(f.CustomerBalance),
                f.CustomerBalance > 0
                    ? new SolidColorBrush(StatusVisuals.WarningFg)
                    : null);
            AddFinancial(grid, 2, 1, UiStrings.eVf(), StatusVisuals.FormatOptionalDate(f.LastActivityDate));
            body.Children.Add(grid);

            // The same rule evaluation used by the alerts filter decides the badges shown here and
            // the danger border below.
            var alerts = ProjectAlertRules.Evaluate(f, today);
            if (alerts.Count > 0)
            {
                var alertsPanel = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                foreach (ProjectAlert alert in alerts) alertsPanel.Children.Add(StatusVisuals.CreateAlertBadge(alert));
                body.Children.Add(alertsPanel);
            }

            var actions = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            Button primary = FormKit.ActionButton(UiStrings.aFv(), FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 100);
            primary.Click += (_, __) => SafeRun(UiStrings.lST(), () => ProjectNavigationHooks.Invoke(ProjectNavigationHooks.OpenProjectFile, _owner, id));
            actions.Children.Add(primary);
            actions.Children.Add(CardButton(UiStrings.afk(), 92, () => FrmProjectDashboardWpfHost.Open(_owner, id)));
            actions.Children.Add(CardButton(UiStrings.aOp(), 76, () => ProjectNavigationHooks.Invoke(ProjectNavigationHooks.OpenProgressBilling, _owner, id)));
            actions.Children.Add(CardButton(UiStrings.eTK(), 62, () => ProjectNavigationHooks.Invoke(ProjectNavigationHooks.OpenWages, _owner, id)));
            actions.Children.Add(CardButton(UiStrings.bUl(), 62, () => ProjectNavigationHooks.Invoke(ProjectNavigationHooks.OpenCollection, _owner, id)));
            actions.Children.Add(CardButton(UiStrings.aop(), 92, () =>
                ProjectReportOpener.ShowOrOpen<FrmProjectClientStatementWpfHost>(_owner, UiStrings.amT(), UiStrings.afQ(), id)));
            actions.Children.Add(CardButton(UiStrings.eVG(), 86, () => ProjectNavigationHooks.Invoke(ProjectNavigationHooks.OpenCompletionWizard, _owner, id)));
            body.Children.Add(actions);

            bool isClosed = f.IsClosed;
            var card = new Border
            {
                Width = 350,
                Background = isClosed ? new SolidColorBrush(StatusVisuals.MutedBg) : System.Windows.Media.Brushes.White,
                BorderBrush = alerts.Any(a => a.IsDanger) ? new SolidColorBrush(StatusVisuals.DangerLine) : FormKit.LineBrush(),
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 10, 10),
                Child = body,
                SnapsToDevicePixels = true,
                Tag = id
            };
            card.Cursor = System.Windows.Input.Cursors.Hand;
            // A click anywhere on the card opens the project file, except when the click came from
            // inside one of the card's own buttons.
            card.MouseLeftButtonUp += (_, e) =>
            {
                var source = e.OriginalSource as DependencyObject;
                // Without this check a button click would open the project file in addition to
                // running the button's own action.
                if (source != null && FindAncestorButton(source, card) != null) return;
                SafeRun(UiStrings.lST(), () => ProjectNavigationHooks.Invoke(ProjectNavigationHooks.OpenProjectFile, _owner, id));
            };
            return card;
        }

        /// <summary>
        /// Walks up from the clicked element until it finds a Button, reaches stopAt, or runs out
        /// of parents. Returns null in the last two cases.
        /// </summary>
        private static Button FindAncestorButton(DependencyObject start, DependencyObject stopAt)
        {
            DependencyObject current = start;
            while (current != null && !ReferenceEquals(current, stopAt))
            {
                if (current is Button typed) return typed;
                // Text elements such as Run are not Visuals and have no visual parent, so the walk
                // switches to the logical tree for them.
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        private Button CardButton(string text, double width, Action action)
        {
            Button b = FormKit.OutlineActionButton(text, width, false);
            b.Margin = new Thickness(6, 0, 0, 0);
            // The site passed to SafeRun includes the button caption, so an error report names
            // which card action failed.
            b.Click += (_, __) => SafeRun(UiStrings.lSt() + text, action);
            return b;
        }


        private static void AddFinancial(Grid g, int row, int col, string label, string text, System.Windows.Media.Brush foreground = null)
        {
            // Left-column cells get an 8-unit right margin as the gutter between the two figure
            // columns.
            var panel = new StackPanel { Margin = new Thickness(0, 4, col == 0 ? 8 : 0, 0) };
            panel.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = FormKit.MutedBrush() });
            panel.Children.Add(new TextBlock { Text = text, FontSize = 13.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = foreground ?? FormKit.TextBrush() });
            Grid.SetRow(panel, row);
            Grid.SetColumn(panel, col);
            g.Children.Add(panel);
        }

        /// <summary>
        /// Runs a UI action and reports any exception with euz() plus the given site instead of
        /// rethrowing. The surface keeps working after a failed action.
        /// </summary>
        private void SafeRun(string site, Action run)
        {
            try
            {
                run();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, UiStrings.euz() + site, UiStrings.afJ(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Text changes and sort changes both re-render from the cached rows; only Reload_Click
        /// queries the database again.
        /// </summary>
        private void Search_Changed(object sender, TextChangedEventArgs e) { SafeRun(UiStrings.eVg(), RenderCards); }
        private void Search_Changed(object sender, SelectionChangedEventArgs e) { SafeRun(UiStrings.dSu(), RenderCards); }
        private void Reload_Click(object sender, RoutedEventArgs e) { SafeRun(UiStrings.sg(), ReloadAsync); }

        private void NewProject_Click(object sender, RoutedEventArgs e) { SafeRun(UiStrings.eVH(), OpenNewProject); }
        /// <summary>
        /// Uses the same OpenProjectFile hook as the cards, but with 0 instead of a center id.
        /// </summary>
        private void OpenNewProject() { ProjectNavigationHooks.Invoke(ProjectNavigationHooks.OpenProjectFile, _owner, 0); }

        private void PortfolioReport_Click(object sender, RoutedEventArgs e) { SafeRun(UiStrings.eVh(), OpenPortfolioReport); }
        private void OpenPortfolioReport() { StatusVisuals.OpenNavigationTarget(_owner, UiStrings.amr()); }

        private void OpenProjectBySearch_Click(object sender, RoutedEventArgs e) { SafeRun(UiStrings.eVI(), OpenProjectBySearch); }
        private void OpenProjectBySearch() { StatusVisuals.OpenNavigationTarget(_owner, UiStrings.amR()); }

        private void Export_Click(object sender, RoutedEventArgs e) { SafeRun(UiStrings.eVi(), OpenExport); }
        private void OpenExport() { StatusVisuals.OpenNavigationTarget(_owner, UiStrings.amS()); }

        private void ReportCenter_Click(object sender, RoutedEventArgs e) { SafeRun(UiStrings.eVJ(), OpenReportCenter); }
        private void OpenReportCenter() { StatusVisuals.OpenNavigationTarget(_owner, UiStrings.ams()); }

        /// <summary>
        /// Item type for the sort combo box. ToString returns Name so the box shows it without a
        /// display-member binding.
        /// </summary>
        private sealed class SortOption
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public override string ToString() { return Name; }
        }
    }
}
