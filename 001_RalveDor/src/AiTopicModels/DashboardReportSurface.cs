/*
 * Builds the dashboard report screen: a row of headline cards, a set of tab chips with one lazily
 * loaded page each, and a flat KPI grid that export and print fall back to. The base class runs
 * LoadData for the summary, and ApplyResult then fills the cards, the KPI grid and the scope
 * chips. ApplyResult also clears every tab page built for another query fingerprint and starts
 * loading the active tab. Tab loads run through LoadTabAsync on a worker thread. A cancellation
 * source plus a generation counter make sure only the newest tab request writes to the screen.
 * _dbGate keeps summary and tab queries from running at the same time. Every metric, chart point,
 * table column and flagged row passes through _access before it is shown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ItemCatalog.Views;
using Localization2;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.DashBorad;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;
using RalveDor.Models;

namespace AiTopicModels
{
    /// <summary>
    /// Report surface whose loaded result type is DashboardContext, which bundles the request, the
    /// summary and the amount format used for every figure drawn here.
    /// </summary>
    internal sealed class DashboardReportSurface : ReportSurfaceBase<DashboardContext>
    {
        private const string GrainKey = "grain";

        /// <summary>After this much idle time the open screen refreshes itself.</summary>
        internal const int StaleMinutes = 3;

        /// <summary>
        /// Invariant culture for parsing the store id and for formatting times and quantities, so
        /// the output does not follow the user's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Fixes the left-to-right order of the tab chips and supplies each tab's title. _activeTab
        /// starts at the enum's default value and BuildContent looks it up in _slots, so that
        /// default must be one of these codes.
        /// </summary>
        private static readonly Tuple<DashboardTabCode, string>[] TabOrder = new[]
        {
            Tuple.Create(DashboardTabCode.Overview, UiStrings.DashboardTabOverview),
            Tuple.Create(DashboardTabCode.Financial, UiStrings.DashboardTabFinancial),
            Tuple.Create(DashboardTabCode.Projects, UiStrings.DashboardTabProjects),
            Tuple.Create(DashboardTabCode.Cash, UiStrings.DashboardTabCash),
            Tuple.Create(DashboardTabCode.Debts, UiStrings.DashboardTabDebts),
            Tuple.Create(DashboardTabCode.Customers, UiStrings.DashboardTabCustomers),
            Tuple.Create(DashboardTabCode.Suppliers, UiStrings.DashboardTabSuppliers),
            Tuple.Create(DashboardTabCode.Items, UiStrings.DashboardTabItems),
            Tuple.Create(DashboardTabCode.Currencies, UiStrings.DashboardTabCurrencies),
            Tuple.Create(DashboardTabCode.Users, UiStrings.DashboardTabUsers),
            Tuple.Create(DashboardTabCode.Time, UiStrings.DashboardTabTime)
        };

        /// <summary>Serialises the summary load and the tab loads against one another.</summary>
        private readonly SemaphoreSlim _dbGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Never null after construction; the constructor substitutes a permission object built
        /// from three false flags, so no later check needs a null test.
        /// </summary>
        private readonly DashboardPermissions _access;
        /// <summary>
        /// One slot per entry in TabOrder, filled once in BuildContent; lookups by tab code
        /// elsewhere use TryGetValue and quietly do nothing when a code is missing.
        /// </summary>
        private readonly Dictionary<DashboardTabCode, TabSlot> _slots = new Dictionary<DashboardTabCode, TabSlot>();
        /// <summary>
        /// Headline cards keyed by the localised card string passed as the first argument of
        /// AddCard; SetCard and the inventory hide use the same strings with ordinal comparison.
        /// </summary>
        private readonly Dictionary<string, MetricCard> _cards = new Dictionary<string, MetricCard>(StringComparer.Ordinal);
        /// <summary>
        /// Metric card grids painted on tab pages, kept so Reflow can resize them; PaintTab tags
        /// each grid with its tab code and replaces an older grid with the same tag, so there is at
        /// most one per tab.
        /// </summary>
        private readonly List<UniformGrid> _metricGrids = new List<UniformGrid>();

        private ScrollViewer _scroll;
        private Border _summaryBar;
        private TextBlock _summaryBarText;
        private UniformGrid _cardsGrid;
        private TextBlock _tabStatus;
        private ContentControl _tabHost;
        private StatementGrid _kpiGrid;

        /// <summary>
        /// Last summary applied; null until the first ApplyResult, and tab loads and idle refreshes
        /// do nothing while it is null.
        /// </summary>
        private DashboardContext _loaded;
        /// <summary>
        /// Fingerprint of the query behind _loaded; a slot counts as current only when its own
        /// Fingerprint equals this value.
        /// </summary>
        private string _loadedFingerprint;
        private DashboardTabCode _activeTab;
        /// <summary>
        /// Cancellation source of the tab load in flight, or null when none is running; cleared by
        /// CancelDeepTab or by the load's own finally block.
        /// </summary>
        private CancellationTokenSource _tabCts;
        /// <summary>
        /// Bumped by every CancelDeepTab and by every new tab load; a finished load writes its
        /// result only if its captured number still equals this field.
        /// </summary>
        private int _tabGeneration;

        public DashboardReportSurface(MelroliaReportHost host, ReportPermissions permissions, DashboardPermissions access)
            : base(host, permissions, typeof(FrmDashboardPlus).Name, UiStrings.ReportDashboardTitle)
        {
            _access = access ?? new DashboardPermissions(false, false, false);
        }

        protected override bool AutoLoadOnOpen => true;
        protected override string LoadFailedMessage => UiStrings.DashboardLoadFailed;
        protected override string IdleTitle => UiStrings.DashboardIdleTitle;
        protected override string IdleHint => UiStrings.DashboardIdleHint;
        protected override string BusyMessage(ReportQuery query) => UiStrings.DashboardBusy;

        /// <summary>
        /// Export and print title: the report title, the separator, then the active tab's title, or
        /// only the report title when the active code has no slot.
        /// </summary>
        protected override string OutputTitle
        {
            get
            {
                TabSlot a;
                return _slots.TryGetValue(_activeTab, out a) ? ReportTitle + UiStrings.ReportDateRangeSeparator + a.Title : ReportTitle;
            }
        }

        /// <summary>
        /// The store filter appears only where inventory is tracked, and BuildRequest ignores the
        /// store choice in the same case; the period choice defaults to quarter.
        /// </summary>
        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseFiscalYear(UiStrings.ReportFiscalYear)
                .UseDateRange(ReportDateMode.Range, UiStrings.ReportCronDateRange);

            if (MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible())
                bar.UseStore(UiStrings.ReportStore, UiStrings.ReportAllStores);

            bar.AddChoice(UiStrings.DashboardFilterPeriod, UiStrings.DashboardFilterPeriodLabel,
                new[]
                {
                    ReportOptions.Item(DashboardPeriodClassifier.CodeMonth, UiStrings.DashboardPeriodMonth),
                    ReportOptions.Item(DashboardPeriodClassifier.CodeQuarter, UiStrings.DashboardPeriodQuarter),
                    ReportOptions.Item(DashboardPeriodClassifier.CodeYear, UiStrings.DashboardPeriodYear)
                },
                DashboardPeriodClassifier.CodeQuarter,
                UiStrings.DashboardPeriodHint);
        }

        /// <summary>
        /// Builds the screen from top to bottom: a note bar that stays hidden until ApplyResult has
        /// notices, the eight headline cards, the tab chips, the tab status line and the tab host.
        /// The KPI grid is not placed in this panel; it is handed to the base class as PrimaryGrid.
        /// </summary>
        protected override UIElement BuildContent()
        {
            var panel = new StackPanel { Margin = new Thickness(12, 10, 12, 16) };

            _summaryBarText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                TextAlignment = TextAlignment.Left
            };
            _summaryBar = CreateNoteBar(_summaryBarText, false);
            _summaryBar.Visibility = Visibility.Collapsed;
            panel.Children.Add(_summaryBar);

            // Four columns is only the starting layout; Reflow sets the real count from the width
            // on screen and the number of visible cards.
            _cardsGrid = new UniformGrid { Columns = 4 };
            AddCard(UiStrings.DashboardCardSales, UiStrings.DashboardCardSalesHint, ReportBrushes.Primary);
            AddCard(UiStrings.DashboardCardExpenses, UiStrings.DashboardCardExpensesHint, ReportBrushes.Danger);
            AddCard(UiStrings.DashboardCardGrossProfit, UiStrings.DashboardCardGrossProfitHint, ReportBrushes.Success);
            AddCard(UiStrings.DashboardCardNetProfit, UiStrings.DashboardCardNetProfitHint, ReportBrushes.Solid(124, 58, 237));
            AddCard(UiStrings.DashboardCardCash, UiStrings.DashboardCardCashHint, ReportBrushes.Primary);
            AddCard(UiStrings.DashboardCardRecv, UiStrings.DashboardCardRecvHint, ReportBrushes.Success);
            AddCard(UiStrings.DashboardCardPayables, UiStrings.DashboardCardPayablesHint, ReportBrushes.Danger);
            AddCard(UiStrings.DashboardCardInventory, UiStrings.DashboardCardInventoryHint, ReportBrushes.Solid(124, 58, 237));
            // Hidden up front where stock is not tracked, so Reflow leaves no empty column for it.
            if (!MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible()) _cards[UiStrings.DashboardCardInventory].Visibility = Visibility.Collapsed;
            panel.Children.Add(_cardsGrid);

            var tabs = new WrapPanel { Margin = new Thickness(0, 14, 0, 4) };
            var template = ReportControlFactory.CreateControlTemplate();
            // A fresh GUID in the group name keeps these radio chips from joining a group with the
            // same name elsewhere in the window.
            var group = "DashboardPlusTab_" + Guid.NewGuid().ToString("N");
            foreach (var tab in TabOrder)
            {
                var code = tab.Item1;
                var slot = new TabSlot
                {
                    Code = code,
                    Title = tab.Item2,
                    Page = new ContentControl { Focusable = false },
                    Chip = new RadioButton
                    {
                        GroupName = group,
                        Content = tab.Item2,
                        Tag = code,
                        Template = template,
                        FontSize = 12.5,
                        Foreground = ReportBrushes.TextSoft,
                        Cursor = Cursors.Hand,
                        FocusVisualStyle = null,
                        IsChecked = code == DashboardTabCode.Overview,
                        Visibility = IsTabVisible(code) ? Visibility.Visible : Visibility.Collapsed
                    }
                };
                // The handler is attached after the initializer has already checked the Overview
                // chip, so building the chips does not call SelectTab; only later checks do.
                slot.Chip.Checked += delegate { SelectTab(code); };

                // _loaded is still null here, so ResetSlot writes the no-period text. Its
                // ShowTabStatus call returns early because _tabStatus does not exist yet.
                ResetSlot(slot);
                _slots[code] = slot;
                tabs.Children.Add(slot.Chip);
            }
            panel.Children.Add(tabs);

            _tabStatus = new TextBlock
            {
                FontSize = 11.5,
                Foreground = ReportBrushes.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 2, 2, 8),
                TextAlignment = TextAlignment.Left
            };
            panel.Children.Add(_tabStatus);

            // Shows the placeholder page of the starting tab.
            _tabHost = new ContentControl { Focusable = false, Content = _slots[_activeTab].Page };
            panel.Children.Add(_tabHost);

            _kpiGrid = new StatementGrid
            {
                ShowCodeColumn = false,
                ShowDrillColumn = false,
                CaptionHeader = UiStrings.DashboardCardHeader,
                CaptionMinWidth = 180
            };
            _kpiGrid.SetColumns(new[] {
                ReportColumnDefinition.Amount("current", UiStrings.DashboardColCurrent, width: 128),
                ReportColumnDefinition.Amount("previous", UiStrings.DashboardColPrevious, width: 128),
                ReportColumnDefinition.Percent("change", UiStrings.DashboardColChange, width: 92),
                ReportColumnDefinition.Text("basis", UiStrings.DashboardColBasis, 3.0) });
            // Registers the KPI grid with the base class as the surface's primary grid.
            PrimaryGrid = _kpiGrid;

            _scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = ReportBrushes.Page,
                Content = panel
            };
            // Every resize re-runs Reflow so the card and metric grid column counts follow the
            // width.
            _scroll.SizeChanged += OnSurfaceSizeChanged;
            // Now that _tabStatus exists, this shows the starting tab's status text, which
            // ResetSlot could not write earlier.
            ShowTabStatus();

            return new ReportContentMarker { Children = { _scroll } };
        }

        /// <summary>
        /// The card displays the title argument, while key is only the dictionary key. Adding the
        /// same key twice would leave both cards in the grid but keep only the second in _cards.
        /// </summary>
        private void AddCard(string key, string title, Brush accent)
        {
            var card = new MetricCard(title, accent);
            card.Reset();
            _cards[key] = card;
            _cardsGrid.Children.Add(card);
        }

        /// <summary>Rebalances every grid to the width that is actually on screen.</summary>
        private void Reflow()
        {
            // A width of zero, as before the first layout pass, leaves the current column counts
            // alone.
            var width = _scroll == null ? 0.0 : _scroll.ActualWidth;
            if (width <= 0) return;

            var shown = System.Linq.Enumerable.Count(System.Linq.Enumerable.Cast<UIElement>(_cardsGrid.Children), delegate (UIElement c) { return c.Visibility != Visibility.Collapsed; });
            // Worked example: at 1000 pixels cardCols is 4, so eight visible cards give 4 columns.
            // At 1500 pixels with the inventory card hidden, seven cards give min(8, 7) = 7
            // columns, so no column is left empty.
            int cardCols = width >= 1480 ? 8 : width >= 620 ? 4 : 2;
            _cardsGrid.Columns = Math.Max(1, Math.Min(cardCols, Math.Max(1, shown)));

            // Tab metric grids use their own breakpoints: at 1000 pixels metricCols is 3, and a
            // grid holding only two visible cards gets 2 columns.
            int metricCols = width >= 1200 ? 6 : width >= 620 ? 3 : 2;
            foreach (var grid in _metricGrids)
            {
                var visible = System.Linq.Enumerable.Count(System.Linq.Enumerable.Cast<UIElement>(grid.Children), delegate (UIElement c) { return c.Visibility != Visibility.Collapsed; });
                grid.Columns = Math.Max(1, Math.Min(metricCols, Math.Max(1, visible)));
            }
        }

        /// <summary>
        /// Always returns null. Its real job is calling CancelDeepTab before a new summary load,
        /// which bumps the generation so a tab result that arrives later is dropped.
        /// </summary>
        protected override string ValidateQuery(ReportQuery query)
        {
            CancelDeepTab();
            return null;
        }

        /// <summary>
        /// Runs off the UI thread under the base class's cancellation token. It builds the request,
        /// waits for _dbGate so no tab query overlaps it, loads the summary and pairs it with the
        /// amount format.
        /// </summary>
        protected override DashboardContext LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            var request = BuildRequest(query);

            // Wait sits before the try block, so when the wait is cancelled the gate was never
            // taken and is not released.
            _dbGate.Wait(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                ReportAmountFormat format;
                // If the base amount format cannot be built, the failure is logged as a warning
                // and figures fall back to two decimals instead of failing the whole load.
                try { format = ReportAmountFormat.Base(); }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, ReportKey + "_format", ReportKey,
                        null, UiStrings.DashboardFormatFallback, null, null, null, MelroliaErrorSeverity.Warning);
                    format = ReportAmountFormat.FromDecimals(2, true, true);
                }

                var summary = new DashboardDataService().LoadAnalysisSummary(request, cancellationToken);
                return new DashboardContext(request, summary, format);
            }
            finally
            {
                _dbGate.Release();
            }
        }

        /// <summary>
        /// A result with no summary counts as no data, so ApplyResult is only reached with a
        /// summary present.
        /// </summary>
        protected override bool HasData(DashboardContext result)
        {
            return result != null && result.Summary != null;
        }

        /// <summary>Projects need the sector group; the items tab only shows where stock is tracked.</summary>
        private static bool IsTabVisible(DashboardTabCode tab)
        {
            if (tab == DashboardTabCode.Projects) return MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.DashboardVisSectors);
            if (tab == DashboardTabCode.Items) return MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            return true;
        }

        /// <summary>
        /// Chip visibility is re-evaluated on every ApplyResult, not only when the chips are built.
        /// An active tab that is no longer visible falls back to Overview.
        /// </summary>
        private void ApplyTabVisibility()
        {
            foreach (var slot in _slots.Values)
                if (slot.Chip != null) slot.Chip.Visibility = IsTabVisible(slot.Code) ? Visibility.Visible : Visibility.Collapsed;

            if (!IsTabVisible(_activeTab))
            {
                _activeTab = DashboardTabCode.Overview;
                TabSlot overview;
                if (_slots.TryGetValue(DashboardTabCode.Overview, out overview))
                {
                    // Checking the chip may raise Checked and run SelectTab; the host content is
                    // also set directly below.
                    if (overview.Chip != null) overview.Chip.IsChecked = true;
                    if (_tabHost != null) _tabHost.Content = overview.Page;
                }
            }
        }

        /// <summary>
        /// _loaded and _loadedFingerprint are set first because ApplyTabVisibility, ResetSlot and
        /// LoadTabAsync all read them.
        /// </summary>
        protected override void ApplyResult(ReportQuery query, DashboardContext result)
        {
            _loaded = result;
            _loadedFingerprint = query.Fingerprint;
            ApplyTabVisibility();

            RefreshOverview(result);
            RefreshKpiGrid(result);
            SetChips(DescribeScope(result));

            // Anything already loaded belongs to previous dates.
            foreach (var slot in _slots.Values)
            {
                // A slot built for the same fingerprint keeps its view, so reloading unchanged
                // filters does not query the tabs again. Slots never loaded have a null
                // fingerprint and are reset to the reading-data text.
                if (slot.Fingerprint == _loadedFingerprint) continue;
                slot.View = null;
                slot.Grid = null;
                ResetSlot(slot);
            }
            ShowTabStatus();

            // Whichever tab the user is already looking at is loaded straight away.
            LoadTabAsync(_activeTab);
        }

        /// <summary>
        /// Cancels any tab load in flight and bumps the generation, so a load that finishes after
        /// closing writes nothing.
        /// </summary>
        protected override void OnClosed()
        {
            CancelDeepTab();
        }

        // ----- the request --------------------------------------------------------------------

        private DashboardAnalysisRequest BuildRequest(ReportQuery query)
        {
            // Without stock tracking the store stays 0, so no store filter is sent even if a stale
            // choice exists.
            var showStock = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            var store = 0;
            if (showStock)
                int.TryParse(query.Choice(UiStrings.ReportStoreKey, UiStrings.ReportChoiceAll), NumberStyles.Integer, Inv, out store);

            var period = query.Choice(UiStrings.DashboardFilterPeriod, DashboardPeriodClassifier.CodeQuarter);
            // Any unknown period code is treated as quarter, matching the filter's default.
            if (period != DashboardPeriodClassifier.CodeMonth && period != DashboardPeriodClassifier.CodeQuarter
                && period != DashboardPeriodClassifier.CodeYear) period = DashboardPeriodClassifier.CodeQuarter;

            return new DashboardAnalysisRequest
            {
                DateFrom = query.DateFrom,
                DateTo = query.DateTo,
                FiscalYearId = query.FiscalYearId,
                FiscalYearName = query.FiscalYear == null ? string.Empty : query.FiscalYear.Name,
                StoreId = store > 0 ? (int?)store : null,
                StoreName = store > 0 ? query.Choice(UiStrings.ReportStoreNameKey, string.Empty) : string.Empty,
                PeriodCode = period
            };
        }

        /// <summary>
        /// Builds the scope chips shown with the result: fiscal year only when it has a name, the
        /// picked dates, the comparison dates, the store where stock is tracked, the period, and
        /// the load time. The load-time detail mentions StaleMinutes.
        /// </summary>
        private IEnumerable<ReportChip> DescribeScope(DashboardContext r)
        {
            var q = r.Request;
            var s = r.Summary;
            var chips = new List<ReportChip>();

            if (!string.IsNullOrWhiteSpace(q.FiscalYearName))
                chips.Add(new ReportChip(UiStrings.DashboardChipFiscalYear, UiStrings.ReportFiscalYear, q.FiscalYearName, ReportChipTone.Neutral));

            chips.Add(new ReportChip(UiStrings.DashboardChipDateRange, UiStrings.ReportCronDateRange,
                UiStrings.APickedPeriod + MelroliaFormats.FormatDate(q.DateFrom) + UiStrings.ReportPeriodSeparator + MelroliaFormats.FormatDate(q.DateTo),
                ReportChipTone.Neutral));

            chips.Add(new ReportChip(UiStrings.DashboardChipComparedWith, UiStrings.DashboardComparisonLabel,
                MelroliaFormats.FormatDate(s.PreviousFrom) + UiStrings.ReportDateRangeSeparator + MelroliaFormats.FormatDate(s.PreviousTo),
                ReportChipTone.Neutral, UiStrings.DashboardComparisonExplainDetail));

            // A store-filtered view uses the warning tone, so a partial scope stands out from the
            // all-stores case.
            if (MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible())
                chips.Add(new ReportChip(UiStrings.DashboardChipStore, UiStrings.ReportStore,
                    q.IsStoreFiltered ? (q.StoreName ?? string.Empty) : UiStrings.ReportAllStores,
                    q.IsStoreFiltered ? ReportChipTone.Warning : ReportChipTone.Neutral));

            chips.Add(new ReportChip(null, UiStrings.DashboardFilterPeriodLabel,
                q.PeriodCode == DashboardPeriodClassifier.CodeMonth ? UiStrings.DashboardPeriodMonth
                    : q.PeriodCode == DashboardPeriodClassifier.CodeYear ? UiStrings.DashboardPeriodYear : UiStrings.DashboardPeriodQuarter,
                ReportChipTone.Neutral));

            chips.Add(new ReportChip(UiStrings.DashboardChipLoadedAt, UiStrings.DashboardChipLoadedLabel,
                s.LoadedAt.ToString(UiStrings.DashboardTimeFormat, Inv), ReportChipTone.Neutral,
                UiStrings.DashboardAutoRefreshDetailPrefix + StaleMinutes.ToString(Inv) + UiStrings.DashboardMinutesUnit));

            return chips;
        }

        // ----- refresh on idle ----------------------------------------------------------------

        public void RefreshIfStale()
        {
            // Does nothing while closed, before any summary, during a base load or while the
            // filters are not ready.
            if (IsClosed || _loaded == null || _loaded.Summary == null || Controller.IsLoading || !Filters.IsReady) return;
            // LoadedAt is compared with DateTime.Now. Example: loaded at 10:00 and called at 10:02
            // gives 2 minutes, under 3, so nothing happens; at 10:03 or later a quiet reload
            // starts.
            if (DateTime.Now - _loaded.Summary.LoadedAt < TimeSpan.FromMinutes(StaleMinutes)) return;

            RefreshQuietlyAsync();
        }

        /// <summary>
        /// async void with every exception caught inside, so nothing escapes to the dispatcher. A
        /// cancelled reload is ignored silently, and any other failure is reported through the UI
        /// guard.
        /// </summary>
        private async void RefreshQuietlyAsync()
        {
            try
            {
                await RequestAutoLoadAsync();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, UiStrings.DashboardRefreshTitle, ReportKey, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        // ----- the headline numbers -----------------------------------------------------------

        private void RefreshOverview(DashboardContext r)
        {
            // The first four cards are flow figures and carry the comparison-period basis line.
            // The cash, receivables, payables and inventory cards get no basis.
            var s = r.Summary;
            var decimals = r.Format.Decimals;
            var basis = UiStrings.DashboardComparedTo + MelroliaFormats.FormatDate(s.PreviousFrom) + UiStrings.ReportDateRangeSeparator + MelroliaFormats.FormatDate(s.PreviousTo);

            SetCard(UiStrings.DashboardCardSales, s.Sales, decimals, basis);
            SetCard(UiStrings.DashboardCardExpenses, s.Expenses, decimals, basis);
            SetCard(UiStrings.DashboardCardGrossProfit, s.GrossProfit, decimals, basis);
            SetCard(UiStrings.DashboardCardNetProfit, s.NetProfit, decimals, basis);
            SetCard(UiStrings.DashboardCardCash, s.Cash, decimals, null);
            SetCard(UiStrings.DashboardCardRecv, s.Receivables, decimals, null);
            SetCard(UiStrings.DashboardCardPayables, s.Payables, decimals, null);
            SetCard(UiStrings.DashboardCardInventory, s.Inventory, decimals, null);
            // Card visibility may have changed in SetCard, so the column count is recomputed.
            Reflow();

            var notices = new List<string>(s.Notes);
            // A failure summary goes first, ahead of the plain notes, and turns the bar to warning
            // colours.
            if (s.Failures.Count > 0) notices.Insert(0, DescribeFailures(s.Failures));

            _summaryBarText.Text = string.Join(Environment.NewLine, notices.ToArray());
            _summaryBar.Visibility = notices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            SetBarColors(_summaryBar, _summaryBarText, s.Failures.Count > 0);
        }

        private void SetCard(string key, DashboardMetric metric, int decimals, string basis)
        {
            MetricCard card;
            // A key with no card is a silent no-op.
            if (!_cards.TryGetValue(key, out card)) return;

            // The inventory card is hidden where stock is not tracked.
            if (string.Equals(key, UiStrings.DashboardCardInventory, StringComparison.Ordinal) && !MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible())
            {
                card.Visibility = Visibility.Collapsed;
                return;
            }

            // A figure the current user may not see stays hidden.
            var allowed = metric == null || _access.Permits(metric.IsProfitFigure, metric.IsCostFigure);
            card.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
            if (allowed) card.ShowMetric(metric, decimals, basis);
        }

        /// <summary>
        /// Lists up to four distinct failed-part titles, each wrapped in the tab prefix and closing
        /// suffix, followed by the first non-blank trace code.
        /// </summary>
        private static string DescribeFailures(IList<DashboardPartFailure> failures)
        {
            var names = string.Join(UiStrings.ReportDetailSeparator, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(
                System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(failures, delegate (DashboardPartFailure f) { return UiStrings.DashboardChipTab + f.Title + UiStrings.ReportCloseSuffix; })), 4)));
            var reference = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Select(failures, delegate (DashboardPartFailure f) { return f.TraceCode; }),
                delegate (string code) { return !string.IsNullOrWhiteSpace(code); });

            // The more-marker tests the raw failure count, not the distinct names. Five failures
            // sharing one title therefore show one name followed by the marker.
            return UiStrings.DashboardSomePartsFailed + names + (failures.Count > 4 ? UiStrings.DashboardPlusMore : string.Empty)
                + UiStrings.DashboardErrorReferenceStart + (string.IsNullOrWhiteSpace(reference) ? UiStrings.DashboardNoReference : UiStrings.DashboardReferenceOpen + reference.Trim() + UiStrings.ReportReferenceClose);
        }

        // ----- the numbers flowing out to the lower screens ------------------------------------

        private void RefreshKpiGrid(DashboardContext r)
        {
            var showStock = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            var rows = new List<StatementRow>();
            _kpiGrid.AmountFormat = r.Format.WithOptions(true, false);

            foreach (var metric in r.Summary.Cards)
            {
                // Without stock tracking, inventory rows are dropped by key, compared ignoring
                // case, or by a title equal to the inventory hint text.
                if (!showStock && (string.Equals(metric.Key, UiStrings.DashboardCardInventory, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(metric.Title, UiStrings.DashboardCardInventoryHint, StringComparison.Ordinal))) continue;
                if (!_access.Permits(metric.IsProfitFigure, metric.IsCostFigure)) continue;

                var row = new StatementRow(StatementRowKind.Leaf, metric.Title) { Key = metric.Key };
                // Only an Ok metric fills the numeric columns. Any other state leaves them empty
                // and writes the state label and its text into the basis column.
                if (metric.State == DashboardValueState.Ok)
                {
                    row.Set("current", metric.Value);
                    row.Set("previous", metric.Previous);
                    row.Set("change", metric.ChangePercent);
                    row.Set("basis", metric.Basis);
                }
                else
                {
                    // An Unavailable metric shows the card-state text built from its trace code;
                    // every other non-Ok state shows the no-data text.
                    var state = metric.State == DashboardValueState.Unavailable
                        ? MelroliaCardState.Unavailable(metric.TraceCode) : UiStrings.DashboardStateNoData;
                    row.Set("basis", state + UiStrings.ReportDateRangeSeparator + (metric.StateText ?? string.Empty));
                }
                rows.Add(row);
            }

            _kpiGrid.SetRows(rows, null);
        }

        // ----- what Export / Print actually ship -----------------------------------------------

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            TabSlot slot;
            // The active tab's grid is exported only when it exists, was built for the current
            // fingerprint and has at least one row. Otherwise the KPI grid is used with the flat
            // suffix in its title.
            var grid = _slots.TryGetValue(_activeTab, out slot) && slot.Grid != null && slot.Fingerprint == _loadedFingerprint && slot.Grid.Rows.Any()
                ? slot.Grid : _kpiGrid;

            var title = ReferenceEquals(grid, _kpiGrid) ? ReportTitle + UiStrings.DashboardFlatSuffix : OutputTitle;
            var request = ReportOutputRequest.FromGrid(ReportKey, title, LoadedQuery, grid, LoadedChips, Shell.Validation);
            // The whole loaded result travels as the payload alongside the grid.
            request.Payload = LoadedResult;
            return request;
        }

        // ----- tabs ---------------------------------------------------------------------------

        private void SelectTab(DashboardTabCode code)
        {
            TabSlot slot;
            if (!_slots.TryGetValue(code, out slot)) return;

            // _activeTab is set before ShowTabStatus and LoadTabAsync, because both read the
            // active slot, and the slot helpers check it to decide whether to refresh the status
            // line.
            _activeTab = code;
            _tabHost.Content = slot.Page;
            ShowTabStatus();
            LoadTabAsync(code);
        }

        private async void LoadTabAsync(DashboardTabCode code)
        {
            // Skipped while a summary load is running. ApplyResult loads the active tab itself
            // once the new summary is in place.
            if (IsClosed || _loaded == null || Controller.IsLoading) return;

            TabSlot slot;
            if (!_slots.TryGetValue(code, out slot)) return;
            // A view already built for the current fingerprint is reused without a query.
            if (slot.View != null && slot.Fingerprint == _loadedFingerprint) return;

            // Only the newest refresh may write: switching tabs or dates underneath an await must not win.
            CancelDeepTab();
            var cts = new CancellationTokenSource();
            _tabCts = cts;
            var generation = ++_tabGeneration;

            // _loaded and the fingerprint are captured now, so the worker query and the write-back
            // use the summary that existed when the load started.
            var loaded = _loaded;
            var fingerprint = _loadedFingerprint;
            var token = cts.Token;

            PromptSlot(slot);
            // Records which load owns the slot's placeholder, so a later failure or cancellation
            // only resets the slot if it still belongs to this load.
            slot.LoadingGeneration = generation;

            try
            {
                try
                {
                    var view = await System.Threading.Tasks.Task.Run(delegate
                    {
                        // Shares _dbGate with LoadData, so a tab query never overlaps the summary
                        // query or another tab query. The wait sits outside the try block, so the
                        // gate is released only if it was taken.
                        _dbGate.Wait(token);
                        try
                        {
                            token.ThrowIfCancellationRequested();
                            return new DashboardDataService().LoadAnalysisTab(code, loaded.Request, loaded.Summary, token);
                        }
                        finally
                        {
                            _dbGate.Release();
                        }
                    }, token);

                    // The code after the await resumes on the UI thread. The result is dropped
                    // when a newer load started, the screen closed, or a different summary
                    // replaced the captured one.
                    if (generation != _tabGeneration || IsClosed || !ReferenceEquals(loaded, _loaded)) return;

                    slot.View = view;
                    slot.Fingerprint = fingerprint;
                    PaintTab(slot, view, loaded);
                    // The status line names the tab and its load time, and adds the stale-parts
                    // text when the tab reported failures.
                    slot.Status = UiStrings.DashboardChipTab + slot.Title + UiStrings.DashboardUpdatedInfix + view.LoadedAt.ToString(UiStrings.DashboardTimeFormat, Inv)
                        + (view.Failures.Count > 0 ? UiStrings.DashboardSomePartsStale : string.Empty);
                    ShowTabStatus();
                }
                catch (OperationCanceledException)
                {
                    // Resets the placeholder only when this load still owns the slot and no view
                    // exists, so a newer load's placeholder or finished page is left alone.
                    if (!IsClosed && slot.LoadingGeneration == generation && slot.View == null) ResetSlot(slot);
                }
                catch (Exception ex)
                {
                    if (IsClosed) return;
                    if (generation != _tabGeneration)
                    {
                        // A newer request is running: only undo what this one left on the slot.
                        if (slot.LoadingGeneration == generation && slot.View == null) ResetSlot(slot);
                        return;
                    }

                    // If logging itself throws, the error goes to Trace and the tab is still shown
                    // as failed, just without a reference.
                    string traceId = null;
                    try
                    {
                        traceId = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Reporting,
                            ReportKey + UiStrings.DashboardLogMiddle + code, ReportKey,
                            null, UiStrings.DashboardTabTitle + slot.Title + UiStrings.DashboardDataErrorEnd, null, null, null, MelroliaErrorSeverity.Error);
                    }
                    catch (Exception logEx)
                    {
                        System.Diagnostics.Trace.WriteLine(UiStrings.DashboardLogTroubleshoot + logEx.Message);
                    }

                    ShowTabError(slot, ReportLoadErrors.UserMessage(ex, UiStrings.DashboardTabErrorPrefix + slot.Title + UiStrings.DashboardTabErrorSuffix), traceId);
                }
            }
            finally
            {
                // _tabCts is cleared only while it still points at this load's source, so a newer
                // load's source is not dropped. The source is always disposed here.
                if (ReferenceEquals(_tabCts, cts)) _tabCts = null;
                cts.Dispose();
            }
        }

        /// <summary>
        /// Bumps the generation even when nothing is running. A source that was already disposed
        /// when its load finished makes Cancel throw ObjectDisposedException, which is ignored.
        /// </summary>
        private void CancelDeepTab()
        {
            var previous = _tabCts;
            _tabCts = null;
            _tabGeneration++;
            if (previous == null) return;
            try { previous.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Shows the no-period text before any summary exists and the reading-data text after one,
        /// with a placeholder message on the page.
        /// </summary>
        private void ResetSlot(TabSlot slot)
        {
            slot.Status = _loaded == null ? UiStrings.DashboardChipTab + slot.Title + UiStrings.DashboardTabNoPeriodChosen : UiStrings.DashboardChipTab + slot.Title + UiStrings.DashboardReadingData;
            slot.Page.Content = Message(UiStrings.DashboardReadingEllipsis, ReportBrushes.Muted, 160);
            if (slot.Code == _activeTab) ShowTabStatus();
        }

        private void PromptSlot(TabSlot slot)
        {
            slot.Status = UiStrings.DashboardPromptPrefix + slot.Title + UiStrings.DashboardPickPeriodFirst;
            slot.Page.Content = Message(UiStrings.DashboardPromptPrefix + slot.Title + UiStrings.DashboardPickPeriodFirst, ReportBrushes.Muted);
            if (slot.Code == _activeTab) ShowTabStatus();
        }

        /// <summary>
        /// Clears View and Grid, so selecting the tab again queries it afresh and export falls back
        /// to the KPI grid. The page and status line show the reason and the trace reference when
        /// one exists.
        /// </summary>
        private void ShowTabError(TabSlot slot, string reason, string traceId)
        {
            slot.View = null;
            slot.Grid = null;
            slot.Status = UiStrings.DashboardTabErrorPrefix + slot.Title + UiStrings.ReportCloseSuffix + (string.IsNullOrWhiteSpace(traceId) ? string.Empty : UiStrings.DashboardReferenceOpen + traceId.Trim() + UiStrings.DashboardRefSuffix);

            var detail = (reason ?? string.Empty) + Environment.NewLine
                + UiStrings.DashboardTabFailedDetail
                + (string.IsNullOrWhiteSpace(traceId) ? UiStrings.DashboardNoReference : UiStrings.DashboardReferenceOpen + traceId.Trim() + UiStrings.ReportReferenceClose);
            slot.Page.Content = Message(detail, ReportBrushes.Danger);
            if (slot.Code == _activeTab) ShowTabStatus();
        }

        private void ShowTabStatus()
        {
            // Called from ResetSlot during BuildContent, before _tabStatus exists.
            if (_tabStatus == null) return;
            TabSlot slot;
            if (!_slots.TryGetValue(_activeTab, out slot)) return;
            _tabStatus.Text = slot.Status ?? string.Empty;
        }

        // ----- painting -----------------------------------------------------------------------

        private void PaintTab(TabSlot slot, DashboardTabView view, DashboardContext loaded)
        {
            var decimals = loaded.Format.Decimals;
            var panel = new StackPanel();

            var notices = new List<string>();
            if (view.Failures.Count > 0) notices.Add(DescribeFailures(view.Failures));
            notices.AddRange(view.Notes);
            if (notices.Count > 0)
            {
                var bar = CreateNoteBar(new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    TextAlignment = TextAlignment.Left,
                    Text = string.Join(Environment.NewLine, notices.ToArray())
                }, view.Failures.Count > 0);
                bar.Margin = new Thickness(0, 0, 0, 8);
                panel.Children.Add(bar);
            }

            var metrics = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(view.Metrics, delegate (DashboardMetric m) { return m != null && _access.Permits(m.IsProfitFigure, m.IsCostFigure); }));
            if (metrics.Count > 0)
            {
                var grid = new UniformGrid { Columns = 3, Margin = new Thickness(-5, 0, -5, 6) };
                var accents = new Brush[]
                {
                    ReportBrushes.Primary, ReportBrushes.Success, ReportBrushes.Solid(124, 58, 237),
                    ReportBrushes.Warning, ReportBrushes.Danger, ReportBrushes.Solid(13, 148, 136)
                };
                // Accents cycle through the six brushes: the metric at index 7 gets accents[7 %
                // 6], the second brush.
                for (int i = 0; i < metrics.Count; i++)
                {
                    var card = new MetricCard(metrics[i].Title, accents[i % accents.Length]);
                    card.ShowMetric(metrics[i], decimals, null);
                    grid.Children.Add(card);
                }

                // Drops the grid from this tab's previous paint, so repainting a tab does not grow
                // _metricGrids.
                _metricGrids.RemoveAll(delegate (UniformGrid existing) { return Equals(existing.Tag, slot.Code); });
                grid.Tag = slot.Code;
                _metricGrids.Add(grid);
                panel.Children.Add(grid);
            }

            var charts = new TilePanel { Margin = new Thickness(0, 2, 0, 0) };
            foreach (var block in view.Charts)
            {
                if (block == null || !_access.Permits(block.IsProfitFigure, block.IsCostFigure)) continue;
                var chart = new ChartCard(block.Title);
                chart.ShowChart(block, VisiblePoints(block), decimals);
                // A wide chart spans two tiles.
                if (block.Wide) TilePanel.SetSpan(chart, 2);
                charts.Children.Add(chart);
            }
            if (charts.Children.Count > 0) panel.Children.Add(charts);

            // Cleared before the table is built; BuildTableElement sets it again only when it
            // actually produces a grid, so a table shown as a message leaves no stale export grid.
            slot.Grid = null;
            if (view.Table != null) panel.Children.Add(CreateTableSurface(view.Table, slot, loaded));

            slot.Page.Content = panel;
            // Gives the new metric grid a column count that fits the current width.
            Reflow();
        }

        private List<DashboardChartPointDto> VisiblePoints(DashboardChartBlock block)
        {
            // A block with no points draws from an empty list instead of failing. Points the
            // viewer may not see are filtered out.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(block.Points ?? new List<DashboardChartPointDto>(), delegate (DashboardChartPointDto p) { return IsPointVisible(p); }));
        }

        /// <summary>A data table with its basis line.</summary>
        private UIElement CreateTableSurface(DashboardTableBlock block, TabSlot slot, DashboardContext loaded)
        {
            // Three auto-height rows: title, basis line, table.
            var host = new Grid { Margin = new Thickness(14, 10, 14, 12) };
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            host.Children.Add(new TextBlock { Text = block.Title ?? string.Empty, FontSize = 13.5, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Left });

            var basis = new TextBlock
            {
                Text = block.Basis ?? string.Empty,
                FontSize = 10.8,
                Foreground = ReportBrushes.Muted,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0, 2, 0, 8)
            };
            Grid.SetRow(basis, 1);
            host.Children.Add(basis);

            var table = BuildTableElement(block, slot, loaded);
            Grid.SetRow(table, 2);
            host.Children.Add(table);

            return new Border
            {
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 10, 0, 0),
                Child = host
            };
        }

        /// <summary>
        /// Checks run in order: no detail permission, then an unavailable block, then a
        /// not-applicable block. Each of these returns a message in place of the table.
        /// </summary>
        private UIElement BuildTableElement(DashboardTableBlock block, TabSlot slot, DashboardContext loaded)
        {
            if (!_access.CanViewDetails) return Message(UiStrings.DashboardTable, ReportBrushes.Muted, 70);
            if (block.State == DashboardValueState.Unavailable) return Message(UiStrings.DashboardTableUnavailable + (string.IsNullOrWhiteSpace(block.TraceCode) ? string.Empty : Environment.NewLine + UiStrings.DashboardTableRefPrefix + block.TraceCode.Trim()), ReportBrushes.Danger, 90);
            if (block.State == DashboardValueState.NotApplicable)
                return Message(block.StateText ?? UiStrings.ReportNotApplicable, ReportBrushes.Muted, 70);

            var data = block.Rows;
            // Used only for the column headers, where a column must exist in the data and pass the
            // profit and cost permission. Row values are still copied for every data column the
            // block lists.
            Func<DashboardTableColumn, bool> allowed = delegate (DashboardTableColumn c)
            {
                return data.Columns.Contains(c.Key) && _access.Permits(c.IsProfitFigure, c.IsCostFigure);
            };
            // Marker columns that flag individual rows as cost or profit lines. A row flagged true
            // is dropped unless the viewer holds the matching permission.
            var hideCost = data != null && data.Columns.Contains(UiStrings.DashboardColIsCost);
            var hideProfit = data != null && data.Columns.Contains(UiStrings.DashboardColIsProfit);

            var rows = new List<StatementRow>();
            if (data != null) foreach (DataRow raw in data.Rows)
            {
                if (hideCost && AsBool(raw[UiStrings.DashboardColIsCost]) && !_access.CanViewCost) continue;
                if (hideProfit && AsBool(raw[UiStrings.DashboardColIsProfit]) && !_access.CanViewProfit) continue;

                // The caption comes from the CaptionKey column when the data has it; otherwise
                // every row gets an empty caption.
                var caption = data.Columns.Contains(block.CaptionKey ?? string.Empty) ? Convert.ToString(raw[block.CaptionKey], Inv) : string.Empty;
                var row = new StatementRow(StatementRowKind.Leaf, caption);
                foreach (var column in block.Columns)
                {
                    if (!data.Columns.Contains(column.Key)) continue;
                    object value = raw[column.Key];
                    // Database nulls become plain null, so the grid shows an empty cell.
                    if (value == DBNull.Value) value = null;

                    // A quantity is turned into a string with the quantity format here, which is
                    // why ColumnDefinition shows quantity columns as text. A value that cannot be
                    // read as a decimal is kept as its invariant string.
                    if (column.Kind == DashboardColumnKind.Quantity && value != null)
                    {
                        var number = ReportAmountFormat.ToDecimal(value);
                        value = number.HasValue ? number.Value.ToString(UiStrings.DashboardQuantityNumberFormat, Inv) : Convert.ToString(value, Inv);
                    }

                    row.Set(column.Key, value);
                }
                rows.Add(row);
            }

            // A table with no rows left after filtering shows the empty-state text instead of an
            // empty grid.
            if (rows.Count == 0)
                return Message(block.EmptyText ?? UiStrings.DashboardNoRecords, ReportBrushes.Muted, 70);

            var grid = new StatementGrid
            {
                AllowSorting = true,
                ShowCodeColumn = false,
                ShowDrillColumn = false,
                CaptionHeader = block.CaptionHeader ?? UiStrings.ReportMatter,
                CaptionMinWidth = 190,
                Height = Math.Min(420, 64 + rows.Count * 34)
            };
            grid.AmountFormat = loaded.Format.WithOptions(true, false);
            grid.SetColumns(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(block.Columns, delegate (DashboardTableColumn column) { return allowed(column); }), delegate (DashboardTableColumn column) { return ColumnDefinition(column); })));
            grid.SetRows(rows, null);
            // Exposes this grid to BuildOutputRequest as the tab's export grid.
            slot.Grid = grid;
            return grid;
        }

        /// <summary>
        /// Maps a table column kind to a grid column with a fixed width. Quantity uses a code
        /// column because the values are already formatted strings, and unknown kinds become
        /// flexible text.
        /// </summary>
        private static ReportColumnDefinition ColumnDefinition(DashboardTableColumn column)
        {
            switch (column.Kind)
            {
                case DashboardColumnKind.Money: return ReportColumnDefinition.Amount(column.Key, column.Caption, width: 128);
                case DashboardColumnKind.Count: return ReportColumnDefinition.Integer(column.Key, column.Caption, 96);
                case DashboardColumnKind.Percent: return ReportColumnDefinition.Percent(column.Key, column.Caption, width: 92);
                case DashboardColumnKind.Date: return ReportColumnDefinition.Date(column.Key, column.Caption, 100);
                case DashboardColumnKind.Quantity: return ReportColumnDefinition.Code(column.Key, column.Caption, 110);
                default: return ReportColumnDefinition.Text(column.Key, column.Caption, 1.2);
            }
        }

        /// <summary>
        /// Only a boxed true counts. DBNull, the integer 1 or the string "True" all read as false,
        /// so such rows are not hidden.
        /// </summary>
        private static bool AsBool(object value)
        {
            return value is bool && (bool)value;
        }

        /// <summary>A chart point the viewer may not see is not drawn.</summary>
        private bool IsPointVisible(DashboardChartPointDto point)
        {
            return point != null && _access.Permits(point.IsProfitFigure, point.IsCostFigure);
        }

        private void OnSurfaceSizeChanged(object sender, SizeChangedEventArgs e) { Reflow(); }

        // ----- shared widgets -----------------------------------------------------------------

        private static Border CreateNoteBar(TextBlock text, bool warning)
        {
            var bar = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 8),
                Child = text
            };
            SetBarColors(bar, text, warning);
            return bar;
        }

        /// <summary>
        /// Also recolours the existing summary bar on each refresh, switching between the info and
        /// warning palettes.
        /// </summary>
        private static void SetBarColors(Border bar, TextBlock text, bool warning)
        {
            bar.Background = warning ? ReportBrushes.WarningSoft : ReportBrushes.InfoSoft;
            bar.BorderBrush = warning ? ReportBrushes.WarningBorder : ReportBrushes.InfoBorder;
            text.Foreground = warning ? ReportBrushes.Warning : ReportBrushes.PrimaryDark;
        }

        /// <summary>
        /// Centred placeholder text used for loading, prompt, error and empty states; minHeight
        /// defaults to 160 when omitted.
        /// </summary>
        private static UIElement Message(string text, Brush foreground, double minHeight = 160)
        {
            return new TextBlock
            {
                Text = text ?? string.Empty,
                Foreground = foreground,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 520,
                MinHeight = minHeight,
                Padding = new Thickness(0, 24, 0, 24)
            };
        }

        /// <summary>
        /// Per-tab state: the chip, the page host, the last view and its fingerprint, the export
        /// grid, the status text and the owning load's generation. LoadingGeneration starts at -1,
        /// which no load can hold because the first generation is at least 1.
        /// </summary>
        private sealed class TabSlot
        {
            public DashboardTabCode Code;
            public string Title;
            public RadioButton Chip;
            public ContentControl Page;
            public DashboardTabView View;
            public string Fingerprint;
            public StatementGrid Grid;
            public string Status;
            public int LoadingGeneration = -1;
        }
    }
}
