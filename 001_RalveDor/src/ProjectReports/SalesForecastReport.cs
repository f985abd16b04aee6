/*
 * Builds a sales forecast report screen on ReportSurfaceBase with four modes: monthly, daily,
 * inventory and historical. ConfigureFilters adds the mode, date range, store, category, item,
 * history-month and view filters, and OnQueryBuilding writes the clamped month count into each
 * query. LoadData asks MelroliaSalesForecastService for a DataTable and adds a text form of
 * days-until-stockout. It then picks the mode's column list, drops cost or profit columns the user
 * may not see, and copies every data row into a StatementRow. ApplyResult shows brief or full
 * columns, renders summary cards, chips and the title. Printing reuses the same ReportDocument,
 * rebuilding columns and subtitle and passing the raw table to StandardGridPrintExportService.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using SalesStatements;
using UiStrings = Localization2.UiStrings;

namespace ProjectReports
{
    /// <summary>
    /// Screen type for the sales forecast; ReportDocument is the result type shared by LoadData,
    /// HasData, ApplyResult and the print delegate.
    /// </summary>
    internal sealed class SalesForecastReport : ReportSurfaceBase<ReportDocument>
    {
        private const string KeyMode = "fmode";
        private const string KeyView = "view";
        private const string ViewBrief = "brief";
        private const string ViewFull = "full";
        private const string ModeMonthly = "monthly";
        private const string ModeDaily = "daily";
        private const string ModeInventory = "inventory";
        private const string ModeHistorical = "historical";
        private const string ColItemName = "ItemName";
        /// <summary>
        /// Invariant culture for every number this class parses or formats itself: row numbers,
        /// month counts and stockout days. They come out the same whatever the user's locale.
        /// </summary>
        private readonly static CultureInfo Inv;
        /// <summary>
        /// Grid and summary panel are created in BuildContent and written to in ApplyResult and
        /// RenderSummary.
        /// </summary>
        private StatementGrid _grid;
        private WrapPanel _summary;
        /// <summary>
        /// History-month input box. Its text reaches queries only through OnQueryBuilding, which
        /// reads it via GetHistoryMonths.
        /// </summary>
        private TextBox _months;
        /// <summary>
        /// Filled in ConfigureFilters from the screen permission. LoadData copies both flags into
        /// each ReportDocument, where profit visibility also requires cost visibility.
        /// </summary>
        private bool _canViewCost;
        private bool _canViewProfit;
        /// <summary>
        /// True when the saved filter state held a known period other than the default one.
        /// OnFiltersReady then keeps that period instead of moving the range to next month.
        /// </summary>
        private bool _hasSavedPeriod;
        private const string ColDaysUntilStockoutText = "DaysUntilStockoutText";
        /// <summary>
        /// One service instance per report, used for every load.
        /// </summary>
        private readonly MelroliaSalesForecastService _service;

        static SalesForecastReport()
        {
            SalesForecastReport.Inv = CultureInfo.InvariantCulture;
        }

        public SalesForecastReport(MelroliaReportHost host, ReportPermissions permissions) : base(host, permissions, UiStrings.SalesForecastReportKey(), UiStrings.SalesForecastReportTitle())
        {
            this._service = new MelroliaSalesForecastService();
            return;
        }

        protected override string NoDataTitle
        {
            get
            {
                return UiStrings.SalesForecastNoDataTitle();
            }
        }

        protected override string NoDataHint
        {
            get
            {
                return UiStrings.SalesForecastNoDataHint();
            }
        }

        protected override string LoadFailedMessage
        {
            get
            {
                return UiStrings.SalesForecastLoadFailed();
            }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // Permissions are stored on the instance here because BuildColumns later decides which
            // cost and profit columns exist from these flags, not from anything in the query.
            MelroliaReportCostGuard.ReadScreenPermission(this.ReportKey, this.ReportKey, out this._canViewCost, out this._canViewProfit);
            // Monthly is the preselected mode, and ReadForecastKind also falls back to it for any
            // value it doesn't recognise.
            bar.AddChoice(UiStrings.ForecastModeKey(), UiStrings.ForecastModeCaption(), new KeyValuePair<string, string>[]
                {
                    ReportOptions.Item(UiStrings.ForecastModeMonthly(), UiStrings.MonthlyForecastCaption()),
                    ReportOptions.Item(UiStrings.ForecastModeDaily(), UiStrings.DailyForecastCaption()),
                    ReportOptions.Item(UiStrings.ForecastModeInventory(), UiStrings.InventoryForecastCaption()),
                    ReportOptions.Item(UiStrings.ForecastModeHistorical(), UiStrings.HistoricalSalesCaption())
                }, UiStrings.ForecastModeMonthly(), UiStrings.ForecastModeHint(), true)
                .UseDateRange(ReportDateMode.Range, UiStrings.ForecastPeriodHint())
                .UseStore(UiStrings.StoreCaption(), UiStrings.StoreFilterHint())
                .UseItemCategory(UiStrings.ItemCategoryCaption(), UiStrings.ItemCategoryFilterHint())
                .UseItem(UiStrings.ItemCaption(), UiStrings.ItemFilterHint());
            // The box is added as a custom field rather than a choice. The value the user types is
            // copied into the query later by OnQueryBuilding, after clamping.
            this._months = SalesForecastReport.CreateMonthsBox(UiStrings.HistoryMonthsCaption(), UiStrings.HistoryMonthsHint());
            this._months.Text = UiStrings.DefaultHistoryMonths();
            bar.AddCustomField(UiStrings.HistoryMonthsCaption(), this._months, 0.8, 140);
            bar.AddChoice(UiStrings.ViewModeKey(), UiStrings.ViewModeCaption(), new KeyValuePair<string, string>[]
                {
                    ReportOptions.Item(UiStrings.ViewModeBrief(), UiStrings.BriefViewCaption()),
                    ReportOptions.Item(UiStrings.ViewModeFull(), UiStrings.FullViewCaption())
                }, UiStrings.ViewModeBrief(), UiStrings.ViewModeHint(), true);
            // A saved state restores the month count only when the saved text is all ASCII digits;
            // any other text keeps the default. MaxLength limits typing only, so restored text may
            // be longer than three digits.
            ReportFilterState state = bar.SavedState;
            if (state != null)
            {
                string savedMonths;
                if (state.Choices.TryGetValue(UiStrings.HistoryMonthsKey(), out savedMonths) && SalesForecastReport.IsDigitsOnly(savedMonths))
                {
                    this._months.Text = savedMonths;
                }
                // For example, a saved key equal to DefaultPeriodKey, or one ReportPeriods does
                // not know, leaves the flag false, so OnFiltersReady applies the next-month range.
                this._hasSavedPeriod = ReportPeriods.IsKnown(state.PeriodKey) && !string.Equals(state.PeriodKey, UiStrings.DefaultPeriodKey(), StringComparison.OrdinalIgnoreCase);
            }
            // From here on every query built by the bar gets the history-month choice and its
            // caption from OnQueryBuilding.
            bar.QueryBuilding += this.OnQueryBuilding;
        }

        protected override void OnFiltersReady()
        {
            // Without a date range control there is nothing to set, so both the fiscal-year setup
            // and the default range are skipped.
            if (this.Filters.DateRange == null)
            {
                return;
            }
            this.Filters.DateRange.SetFiscalYear(null, DateTime.Today, false);
            // Only when no non-default period was restored, the range becomes one month starting a
            // month from today. On the 10th, for example, it runs from the 10th of next month to
            // the 9th of the month after. AddMonths clamps to a shorter month's last day, so from
            // the 31st the start lands on that month's last day.
            if (!this._hasSavedPeriod)
            {
                ReportDateRangePicker picker = this.Filters.DateRange;
                DateTime from = DateTime.Now.AddMonths(1).Date;
                DateTime to = DateTime.Now.AddMonths(2).Date;
                picker.SetRange(from, to.AddDays(-1));
            }
        }

        protected override UIElement BuildContent()
        {
            // Two rows: the summary cards take their natural height and the statement grid fills
            // the remaining space.
            Grid root = new Grid()
            {
                RowDefinitions =
                {
                    new RowDefinition() { Height = GridLength.Auto },
                    new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) }
                }
            };
            this._summary = new WrapPanel()
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(this._summary, 0);
            root.Children.Add(this._summary);
            // The code column shows the 1-based running number set in LoadData, and the caption
            // column shows the row's item text. Sorting is enabled and the drill column is hidden.
            this._grid = new StatementGrid()
            {
                AllowSorting = true,
                CodeHeader = UiStrings.NoHeader(),
                CodeWidth = 54,
                CaptionHeader = UiStrings.ItemNameHeader(),
                CaptionMinWidth = 220,
                ShowDrillColumn = false
            };
            Grid.SetRow(this._grid, 1);
            root.Children.Add(this._grid);
            this.PrimaryGrid = this._grid;
            return root;
        }

        /// <summary>
        /// Runs the service query, then turns the table into statement rows. Cancellation is
        /// checked only after the service returns and before each row, because the service call
        /// itself gets no token.
        /// </summary>
        protected override ReportDocument LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            MelroliaSalesForecastService.ForecastKind kind = SalesForecastReport.ReadForecastKind(query);
            // The month count comes from the query, not the box. Unparsable, zero or negative text
            // falls back to 12, e.g. "abc" gives 12 and "24" gives 24.
            int historyMonths = SalesForecastReport.ParsePositive(query.Choice(UiStrings.HistoryMonthsKey(), UiStrings.DefaultHistoryMonths()), 12);
            // Brief is the default view; only a case-insensitive match on the full view key turns
            // on Detailed. ShowProfit needs both flags, so a user allowed profit but not cost sees
            // neither.
            ReportDocument report = new ReportDocument()
            {
                Kind = kind,
                HistoryMonths = historyMonths,
                Detailed = string.Equals(query.Choice(UiStrings.ViewModeKey(), UiStrings.ViewModeBrief()), UiStrings.ViewModeFull(), StringComparison.OrdinalIgnoreCase),
                ShowCost = this._canViewCost,
                ShowProfit = this._canViewCost && this._canViewProfit
            };
            // Store, category and item ids of zero or below are sent as null rather than as the
            // raw id.
            DataTable table = this._service.LoadForecast(kind, query.DateFrom, query.DateTo, SalesForecastReport.ToNullableId(ReportQueryLookups.ItemUnitId(query)), SalesForecastReport.ToNullableId(ReportQueryLookups.ItemCategoryId(query)), SalesForecastReport.ToNullableId(ReportQueryLookups.StoreId(query)), historyMonths);
            cancellationToken.ThrowIfCancellationRequested();
            // Must run before the rows are copied. The inventory layout lists
            // DaysUntilStockoutTextColumn as a text column, and that column exists only once this
            // helper adds it.
            SalesForecastReport.AddDaysUntilStockoutText(table);
            report.Table = table;
            // Metadata, captions, summary and columns are filled even for an empty or null table.
            // The no-data path therefore still returns a complete document, and HasData then
            // reports false.
            report.Meta = MelroliaSalesForecastService.ReadMetadata(table);
            report.Captions = MelroliaSalesForecastService.BuildCaptions(report.Meta);
            report.Summary = MelroliaSalesForecastService.BuildSummary(table, kind, query.DateFrom, query.DateTo, report.Meta.BaseCurrencyDisplay);
            report.Columns = SalesForecastReport.BuildColumns(kind, report.Meta, report.ShowCost, report.ShowProfit);
            if (table == null || table.Rows.Count == 0)
            {
                return report;
            }
            // Collects every value from Amount-kind columns, including confidence, trend, bound
            // and factor columns, which are also built as Amount. ReportAmountFormat then derives
            // one format from all of them.
            List<decimal> amounts = new List<decimal>();
            int rowNumber = 0;
            foreach (DataRow row in table.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                rowNumber++;
                // Each row is a leaf whose text comes from the item code field. Key holds the unit
                // id and Code the running number formatted invariantly, e.g. the third row gets
                // "3".
                StatementRow statementRow = new StatementRow(StatementRowKind.Leaf, ReportHelpers4.GetStringValue(row, UiStrings.ItemCodeField()), 0)
                {
                    Key = ReportHelpers4.GetStringValue(row, UiStrings.UnitIdField()),
                    Code = rowNumber.ToString(SalesForecastReport.Inv)
                };
                // Only columns in report.Columns are copied, so each row holds just the fields the
                // chosen mode and permissions allow.
                foreach (ReportColumnDefinition2 column in report.Columns)
                {
                    switch (column.Kind)
                    {
                        case ReportColumnKind.Date:
                            statementRow.Set(column.Key, ReportHelpers4.GetDateValue(row, column.Key));
                            break;
                        case ReportColumnKind.Amount:
                        // Integer columns such as counts and priority are read as decimal too, but
                        // are left out of amounts so they don't affect the amount format.
                        case ReportColumnKind.Integer:
                        {
                            decimal value = ReportHelpers4.GetDecimalValue(row, column.Key);
                            statementRow.Set(column.Key, value);
                            if (column.Kind == ReportColumnKind.Amount)
                            {
                                amounts.Add(value);
                            }
                            break;
                        }
                        default:
                            // Text and any other kind are copied as strings, which includes the
                            // stockout text added earlier.
                            statementRow.Set(column.Key, ReportHelpers4.GetStringValue(row, column.Key));
                            break;
                    }
                }
                report.Rows.Add(statementRow);
            }
            // Reached only when at least one row exists; the empty-table return above leaves
            // Format unset.
            report.Format = ReportAmountFormat.ForValues(amounts, null);
            return report;
        }

        protected override bool HasData(ReportDocument result)
        {
            // A null result or one without rows counts as no data, which includes the empty-table
            // document LoadData returns.
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, ReportDocument result)
        {
            this._grid.AmountFormat = result.Format;
            // Brief view keeps only columns marked brief; full view keeps all of them. For
            // example, the inventory layout shows seven of its twelve columns in brief view.
            this._grid.SetColumns(result.Columns.Where(column => result.Detailed || column.Brief).Select(SalesForecastReport.CreateGridColumn));
            this._grid.SetRows(result.Rows, null);
            this.RenderSummary(result);
            // Chips come from the query. A cost-hidden warning is added only in historical mode,
            // because that is the only layout with cost and profit columns.
            List<ReportChip> chips = query.BuildChips(null, false).ToList();
            if (!result.ShowCost && result.Kind == MelroliaSalesForecastService.ForecastKind.Historical)
            {
                chips.Add(new ReportChip(UiStrings.CostHiddenChipKey(), string.Empty, UiStrings.CostHiddenChipText(), ReportChipTone.Warning, UiStrings.CostHiddenChipHint()));
            }
            this.SetChips(chips);
            // Same title text as the printed report: the prefix plus the mode caption.
            this.SetDynamicTitle(string.Concat(UiStrings.SalesForecastTitlePrefix(), MelroliaSalesForecastService.KindCaption(result.Kind)));
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // Printing goes through the static CreatePrintReport, so everything it needs must come
            // from the request and its payload.
            return new DelegateReportPrintBuilder(SalesForecastReport.CreatePrintReport, null);
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // The base may return no request; only a non-null one gets the analytical template and
            // landscape defaults.
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        /// <summary>
        /// Old cards are cleared before the null checks, so a missing summary leaves an empty panel
        /// rather than stale figures. All twelve cards are added in fixed order whatever the mode.
        /// </summary>
        private void RenderSummary(ReportDocument report)
        {
            this._summary.Children.Clear();
            if (report == null || report.Summary == null || report.Captions == null)
            {
                return;
            }
            this.AddSummaryCard(report.Captions.TotalForecast, report.Summary.TotalForecast);
            this.AddSummaryCard(report.Captions.TotalHistorical, report.Summary.TotalHistorical);
            this.AddSummaryCard(report.Captions.GrowthRate, report.Summary.GrowthRate);
            this.AddSummaryCard(report.Captions.AvgConfidence, report.Summary.AvgConfidence);
            this.AddSummaryCard(report.Captions.ItemCount, report.Summary.ItemCount);
            this.AddSummaryCard(report.Captions.AvgDaily, report.Summary.AvgDaily);
            this.AddSummaryCard(report.Captions.MaxDaily, report.Summary.MaxDaily);
            this.AddSummaryCard(report.Captions.MinDaily, report.Summary.MinDaily);
            this.AddSummaryCard(report.Captions.DayCount, report.Summary.DayCount);
            this.AddSummaryCard(report.Captions.TotalOrderValue, report.Summary.TotalOrderValue);
            this.AddSummaryCard(report.Captions.ReorderItems, report.Summary.ReorderItems);
            this.AddSummaryCard(report.Captions.CriticalItems, report.Summary.CriticalItems);
        }

        /// <summary>
        /// Builds one card of caption over value. A null caption or value shows as empty text
        /// rather than failing.
        /// </summary>
        private void AddSummaryCard(string caption, string value)
        {
            StackPanel children = new StackPanel()
            {
                Margin = new Thickness(0, 0, 8, 8)
            };
            children.Children.Add(new TextBlock()
            {
                Text = caption ?? string.Empty,
                FontSize = 11.5,
                Foreground = ReportBrushes.Muted,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // The value is forced left-to-right and right-aligned so digits, signs and separators
            // keep their order even inside a right-to-left layout.
            children.Children.Add(new TextBlock()
            {
                Text = value ?? string.Empty,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = ReportBrushes.Text,
                FlowDirection = FlowDirection.LeftToRight,
                TextAlignment = TextAlignment.Right,
                HorizontalAlignment = HorizontalAlignment.Right
            });
            // The outer spacing is carried by the border; the panel's own margin is zeroed below
            // so a card doesn't get the gap twice.
            Border border = new Border()
            {
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 0, 8, 8),
                Child = children
            };
            children.Margin = new Thickness(0);
            this._summary.Children.Add(border);
        }

        /// <summary>
        /// Converts a layout definition into a grid column by kind. The layout's own format string
        /// is not passed on here, and text columns get a minimum width of 80 with negative
        /// colouring off.
        /// </summary>
        private static ReportColumnDefinition CreateGridColumn(ReportColumnDefinition2 column)
        {
            switch (column.Kind)
            {
                case ReportColumnKind.Amount:
                    return ReportColumnDefinition.Amount(column.Key, column.Caption, null, column.Width);
                case ReportColumnKind.Integer:
                    return ReportColumnDefinition.Integer(column.Key, column.Caption, column.Width);
                case ReportColumnKind.Date:
                    return ReportColumnDefinition.Date(column.Key, column.Caption, column.Width);
                default:
                    return new ReportColumnDefinition(column.Key, column.Caption, ReportColumnKind.Text)
                    {
                        Width = column.Width,
                        MinWidth = 80,
                        PrintWeight = 1.2f,
                        ColorNegative = false
                    };
            }
        }

        /// <summary>
        /// Each mode has a fixed column list with widths and a brief flag, and the final filter
        /// drops cost and profit columns the user may not see. For example, historical mode has
        /// twelve columns: with cost shown but profit hidden it keeps eleven, and with cost hidden
        /// it keeps ten.
        /// </summary>
        private static List<ReportColumnDefinition2> BuildColumns(MelroliaSalesForecastService.ForecastKind kind, MelroliaSalesForecastService.ForecastMetadata meta, bool showCost, bool showProfit)
        {
            List<ReportColumnDefinition2> columns = new List<ReportColumnDefinition2>();
            // Monetary captions get the base currency appended through meta.AppendCurrency.
            // Quantity, percentage and ratio captions stay as they are.
            switch (kind)
            {
                case MelroliaSalesForecastService.ForecastKind.Monthly:
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.UnitNameColumn(), UiStrings.UnitCaption(), 130, true));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.StoreNameColumn(), UiStrings.StoreCaption(), 130, true));
                    columns.Add(SalesForecastReport.IntegerColumn(UiStrings.HistoryMonthsColumn(), UiStrings.HistoryMonthsCaption(), 100, false));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.ForecastQuantityColumn(), UiStrings.ForecastQuantityCaption(), 120, true, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.ForecastValueColumn(), meta.AppendCurrency(UiStrings.ForecastValueCaption()), 145, true, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.ConfidenceColumn(), UiStrings.ConfidenceCaption(), 100, true, UiStrings.PercentFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.TrendColumn(), UiStrings.TrendCaption(), 105, false, UiStrings.RatioFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.CurrentStockColumn(), UiStrings.CurrentStockCaption(), 120, true, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.CurrentStockValueColumn(), meta.AppendCurrency(UiStrings.CurrentStockValueCaption()), 145, true, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.CoverageColumn(), UiStrings.CoverageCaption(), 90, true, UiStrings.PercentFormat()));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.RecommendationColumn(), UiStrings.RecommendationCaption(), 190, false));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.ForecastStatusColumn(), UiStrings.ForecastStatusCaption(), 110, false));
                    break;
                case MelroliaSalesForecastService.ForecastKind.Daily:
                    columns.Add(SalesForecastReport.DateColumn(UiStrings.ForecastDateColumn(), UiStrings.DateCaption(), 100, true));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.DayNameColumn(), UiStrings.DayNameCaption(), 95, true));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.StoreNameColumn(), UiStrings.StoreCaption(), 120, false));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.DailyForecastQuantityColumn(), UiStrings.DailyForecastQuantityCaption(), 110, true, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.DailyForecastValueColumn(), meta.AppendCurrency(UiStrings.DailyForecastValueCaption()), 140, false, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.LowerBoundColumn(), UiStrings.LowerBoundCaption(), 95, false, UiStrings.RatioFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.UpperBoundColumn(), UiStrings.UpperBoundCaption(), 95, false, UiStrings.RatioFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.SeasonalFactorColumn(), UiStrings.SeasonalFactorCaption(), 95, false, UiStrings.RatioFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.DailyStockColumn(), UiStrings.CurrentStockCaption(), 120, true, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.DailyStockValueColumn(), meta.AppendCurrency(UiStrings.CurrentStockValueCaption()), 140, true, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.DayTypeColumn(), UiStrings.DayTypeCaption(), 95, true));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.DailyNoteColumn(), UiStrings.DailyNoteCaption(), 190, false));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.ExpectedRevenueColumn(), meta.AppendCurrency(UiStrings.ExpectedRevenueCaption()), 135, false, UiStrings.AmountFormat()));
                    break;
                case MelroliaSalesForecastService.ForecastKind.Inventory:
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.UnitNameColumn(), UiStrings.UnitCaption(), 120, false));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.StoreNameColumn(), UiStrings.StoreCaption(), 120, true));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.AvailableStockColumn(), UiStrings.AvailableStockCaption(), 115, true, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.ExpectedDemandColumn(), UiStrings.ExpectedDemandCaption(), 125, true, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.TrendColumn(), UiStrings.TrendCaption(), 95, false, UiStrings.RatioFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.SeasonalFactorColumn(), UiStrings.SeasonalFactorCaption(), 95, false, UiStrings.RatioFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.SafetyStockColumn(), UiStrings.SafetyStockCaption(), 120, true, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.DaysUntilStockoutTextColumn(), UiStrings.DaysUntilStockoutCaption(), 110, true));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.ReorderQuantityColumn(), UiStrings.ReorderQuantityCaption(), 115, true, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.OrderValueColumn(), meta.AppendCurrency(UiStrings.OrderValueCaption()), 140, false, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.StockStatusColumn(), UiStrings.StockStatusCaption(), 120, true));
                    columns.Add(SalesForecastReport.IntegerColumn(UiStrings.PriorityColumn(), UiStrings.PriorityCaption(), 90, false));
                    break;
                // Historical, and any kind not matched above, falls here. It is the only list that
                // uses CostColumn and ProfitColumn.
                default:
                    columns.Add(SalesForecastReport.DateColumn(UiStrings.SaleDateColumn(), UiStrings.DateCaption(), 100, true));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.DayNameColumn(), UiStrings.DayNameCaption(), 95, false));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.UnitNameColumn(), UiStrings.UnitCaption(), 120, false));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.StoreNameColumn(), UiStrings.StoreCaption(), 120, false));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.SoldQuantityColumn(), UiStrings.SoldQuantityCaption(), 115, true, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.SalesValueColumn(), meta.AppendCurrency(UiStrings.SalesValueCaption()), 140, true, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.CostColumn(UiStrings.CostValueColumn(), meta.AppendCurrency(UiStrings.CostValueCaption()), 140, true));
                    columns.Add(SalesForecastReport.ProfitColumn(UiStrings.ProfitValueColumn(), meta.AppendCurrency(UiStrings.ProfitValueCaption()), 140, true));
                    columns.Add(SalesForecastReport.IntegerColumn(UiStrings.InvoiceCountColumn(), UiStrings.InvoiceCountCaption(), 100, true));
                    columns.Add(SalesForecastReport.IntegerColumn(UiStrings.CustomerCountColumn(), UiStrings.CustomerCountCaption(), 100, true));
                    columns.Add(SalesForecastReport.AmountColumn(UiStrings.AverageInvoiceValueColumn(), meta.AppendCurrency(UiStrings.AverageInvoiceValueCaption()), 130, false, UiStrings.AmountFormat()));
                    columns.Add(SalesForecastReport.TextColumn(UiStrings.HistoricalNoteColumn(), UiStrings.HistoricalNoteCaption(), 140, false));
                    break;
            }
            // A column flagged NeedsCost survives only with showCost, and one flagged NeedsProfit
            // only with showProfit; unflagged columns always stay.
            return columns.Where(column => (!column.NeedsCost || showCost) && (!column.NeedsProfit || showProfit)).ToList();
        }

        /// <summary>
        /// Adds a string copy of the numeric days-until-stockout column so it can be shown as text.
        /// It does nothing when the table is null or lacks the source column. It also skips when
        /// the text column already exists, since DataTable.Columns.Add would reject a duplicate
        /// name.
        /// </summary>
        private static void AddDaysUntilStockoutText(DataTable table)
        {
            if (table == null || !table.Columns.Contains(UiStrings.DaysUntilStockoutColumn()) || table.Columns.Contains(UiStrings.DaysUntilStockoutTextColumn()))
            {
                return;
            }
            DataColumn textColumn = table.Columns.Add(UiStrings.DaysUntilStockoutTextColumn(), typeof(string));
            foreach (DataRow row in table.Rows)
            {
                object value = row[UiStrings.DaysUntilStockoutColumn()];
                // A missing or DBNull value becomes NotAvailableText. Any other value is converted
                // to decimal and formatted with StockoutDaysFormat, both invariantly.
                row[textColumn] = (value == null || value == DBNull.Value ? UiStrings.NotAvailableText() : Convert.ToDecimal(value, SalesForecastReport.Inv).ToString(UiStrings.StockoutDaysFormat(), SalesForecastReport.Inv));
            }
            return;
        }

        /// <summary>
        /// The factory helpers below pair a grid kind with a print data type and format, so one
        /// definition drives both the screen and the printout.
        /// </summary>
        private static ReportColumnDefinition2 TextColumn(string key, string caption, double width, bool brief)
        {
            return new ReportColumnDefinition2(key, caption, ReportColumnKind.Text, width, brief, null, StandardGridPrintExportService.ColumnDataType.Text);
        }

        /// <summary>
        /// The format defaults to "n2" only when omitted; every call in BuildColumns passes one
        /// explicitly.
        /// </summary>
        private static ReportColumnDefinition2 AmountColumn(string key, string caption, double width, bool brief, string format = "n2")
        {
            return new ReportColumnDefinition2(key, caption, ReportColumnKind.Amount, width, brief, format, StandardGridPrintExportService.ColumnDataType.Number);
        }

        private static ReportColumnDefinition2 IntegerColumn(string key, string caption, double width, bool brief)
        {
            return new ReportColumnDefinition2(key, caption, ReportColumnKind.Integer, width, brief, UiStrings.IntegerFormat(), StandardGridPrintExportService.ColumnDataType.Integer);
        }

        private static ReportColumnDefinition2 DateColumn(string key, string caption, double width, bool brief)
        {
            return new ReportColumnDefinition2(key, caption, ReportColumnKind.Date, width, brief, UiStrings.DateFormat(), StandardGridPrintExportService.ColumnDataType.Date);
        }

        /// <summary>
        /// Flagged so BuildColumns can drop it when cost is hidden; otherwise it is a plain amount
        /// column.
        /// </summary>
        private static ReportColumnDefinition2 CostColumn(string key, string caption, double width, bool brief)
        {
            return new ReportColumnDefinition2(key, caption, ReportColumnKind.Amount, width, brief, UiStrings.AmountFormat(), StandardGridPrintExportService.ColumnDataType.Number)
            {
                NeedsCost = true
            };
        }

        /// <summary>
        /// Flagged so BuildColumns can drop it when profit is hidden, which also happens whenever
        /// cost is hidden.
        /// </summary>
        private static ReportColumnDefinition2 ProfitColumn(string key, string caption, double width, bool brief)
        {
            return new ReportColumnDefinition2(key, caption, ReportColumnKind.Amount, width, brief, UiStrings.AmountFormat(), StandardGridPrintExportService.ColumnDataType.Number)
            {
                NeedsProfit = true
            };
        }

        /// <summary>
        /// Print columns start with an integer column 40 wide and the item code field under the
        /// item-name header at width 220. One column per layout column follows, including those
        /// hidden in the on-screen brief view. Date and text columns are centred, numbers are
        /// far-aligned.
        /// </summary>
        private static List<StandardGridPrintExportService.GridColumnDefinition> BuildPrintColumns(ReportDocument report)
        {
            List<StandardGridPrintExportService.GridColumnDefinition> gridColumnDefinitions = new List<StandardGridPrintExportService.GridColumnDefinition>()
            {
                ReportHelpers4.CreateIntegerColumn(40),
                ReportHelpers4.CreateColumn(UiStrings.ItemCodeField(), UiStrings.ItemNameHeader(), StandardGridPrintExportService.ColumnDataType.Text, 220, DevExpress.Utils.HorzAlignment.Near, null)
            };
            foreach (ReportColumnDefinition2 column in report.Columns)
            {
                DevExpress.Utils.HorzAlignment columnAlignment = (column.Kind == ReportColumnKind.Date ? DevExpress.Utils.HorzAlignment.Center : (column.Kind == ReportColumnKind.Text ? DevExpress.Utils.HorzAlignment.Center : DevExpress.Utils.HorzAlignment.Far));
                gridColumnDefinitions.Add(ReportHelpers4.CreateColumn(column.Key, column.Caption, column.PaperType, column.Width, columnAlignment, column.PaperFormat));
            }
            return gridColumnDefinitions;
        }

        /// <summary>
        /// Adds store, category and item parts only for positive ids. The mode and month count are
        /// always included, and the base currency only when non-blank. For example, a query with
        /// only a store selected yields three or four parts joined by SubtitleSeparator.
        /// </summary>
        private static string BuildSubtitle(ReportQuery query, ReportDocument report)
        {
            List<string> parts = new List<string>();
            if (ReportQueryLookups.StoreId(query) > 0)
            {
                parts.Add(string.Concat(UiStrings.StorePrefix(), ReportQueryLookups.StoreName(query)));
            }
            if (ReportQueryLookups.ItemCategoryId(query) > 0)
            {
                parts.Add(string.Concat(UiStrings.ItemCategoryPrefix(), ReportQueryLookups.ItemCategoryName(query)));
            }
            if (ReportQueryLookups.ItemUnitId(query) > 0)
            {
                parts.Add(string.Concat(UiStrings.ItemPrefix(), ReportQueryLookups.ItemName(query)));
            }
            parts.Add(string.Concat(UiStrings.ForecastKindPrefix(), MelroliaSalesForecastService.KindCaption(report.Kind)));
            parts.Add(string.Concat(UiStrings.HistoryMonthsPrefix(), report.HistoryMonths.ToString(SalesForecastReport.Inv), UiStrings.MonthsSuffix()));
            if (!string.IsNullOrWhiteSpace(report.Meta.BaseCurrencyDisplay))
            {
                parts.Add(string.Concat(UiStrings.BaseCurrencyPrefix(), report.Meta.BaseCurrencyDisplay));
            }
            return string.Join(UiStrings.SubtitleSeparator(), parts);
        }

        /// <summary>
        /// Uses the metadata's footer note and falls back to DefaultFooterNote when that note is
        /// null, empty or whitespace.
        /// </summary>
        private static string BuildFooterNote(ReportDocument report)
        {
            string note = report.Meta.BuildFooterNote();
            if (!string.IsNullOrWhiteSpace(note))
            {
                return note;
            }
            return UiStrings.DefaultFooterNote();
        }

        /// <summary>
        /// Expects the request payload to be a ReportDocument with a non-empty table and a query,
        /// otherwise it throws. The printout is built from the raw DataTable rather than the
        /// statement rows, with right-to-left column order forced.
        /// </summary>
        private static DevExpress.XtraReports.UI.XtraReport CreatePrintReport(ReportOutputRequest request, ReportPrintSettings settings)
        {
            ReportDocument report = request.Payload as ReportDocument;
            ReportQuery query = request.Query;
            if (report == null || query == null || report.Table == null || report.Table.Rows.Count == 0)
            {
                throw new InvalidOperationException(UiStrings.NoDataToPrint());
            }
            List<StandardGridPrintExportService.GridColumnDefinition> columns = SalesForecastReport.BuildPrintColumns(report);
            StandardGridPrintExportService.ReportContext context = new StandardGridPrintExportService.ReportContext()
            {
                Code = UiStrings.SalesForecastReportKey(),
                Title = string.Concat(UiStrings.SalesForecastTitlePrefix(), MelroliaSalesForecastService.KindCaption(report.Kind)),
                SubTitle = SalesForecastReport.BuildSubtitle(query, report),
                DateFrom = query.DateFrom,
                DateTo = query.DateTo,
                PreferLandscape = true,
                ForceRightToLeftColumnOrder = true,
                FooterNote = SalesForecastReport.BuildFooterNote(report),
                BaseCurrencyName = report.Meta.BaseCurrencyDisplay,
                ShowCompanyIdentity = true,
                ShowCompanyLogo = true
            };
            // Official is used only when explicitly selected; every other template setting prints
            // analytical.
            StandardGridPrintExportService.ReportTemplate template = (settings.Template == MelroliaPrintTemplate.Official ? StandardGridPrintExportService.ReportTemplate.Official : StandardGridPrintExportService.ReportTemplate.Analytical);
            return new StandardGridPrintExportService().CreateReport(context, report.Table, columns, template);
        }

        /// <summary>
        /// Compares mode keys with ==, which is exact and case-sensitive, unlike the
        /// case-insensitive view check in LoadData. Any unmatched value, including a missing
        /// choice, gives Monthly.
        /// </summary>
        private static MelroliaSalesForecastService.ForecastKind ReadForecastKind(ReportQuery query)
        {
            string mode = query.Choice(UiStrings.ForecastModeKey(), UiStrings.ForecastModeMonthly());
            if (mode == UiStrings.ForecastModeDaily())
            {
                return MelroliaSalesForecastService.ForecastKind.Daily;
            }
            if (mode == UiStrings.ForecastModeInventory())
            {
                return MelroliaSalesForecastService.ForecastKind.Inventory;
            }
            if (mode == UiStrings.ForecastModeHistorical())
            {
                return MelroliaSalesForecastService.ForecastKind.Historical;
            }
            return MelroliaSalesForecastService.ForecastKind.Monthly;
        }

        /// <summary>
        /// Treats zero and negative ids as no value, e.g. 0 gives null and 7 gives 7.
        /// </summary>
        private static int? ToNullableId(int value)
        {
            if (value <= 0)
            {
                return null;
            }
            return new int?(value);
        }

        /// <summary>
        /// Trims, parses invariantly and accepts only positive results. For example, " 24 " gives
        /// 24, while "0", "-3", "" or null give the fallback.
        /// </summary>
        private static int ParsePositive(string text, int fallback)
        {
            int parsed;
            return (!int.TryParse((text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Integer, SalesForecastReport.Inv, out parsed) || parsed <= 0 ? fallback : parsed);
        }

        /// <summary>
        /// Reads the box: empty or whitespace text, non-numbers and non-positive values give 12,
        /// and results are capped at 600. Parsing as long covers restored text longer than
        /// MaxLength, e.g. "9999" gives 600 and "36" gives 36. Digit runs too long even for long
        /// fail to parse and give 12.
        /// </summary>
        private int GetHistoryMonths()
        {
            if (this._months == null || ((this._months.Text ?? string.Empty).Trim()).Length == 0)
            {
                return 12;
            }
            string text = (this._months.Text ?? string.Empty).Trim();
            long months = 0L;
            if (!long.TryParse(text, NumberStyles.Integer, SalesForecastReport.Inv, out months) || months <= 0)
            {
                return 12;
            }
            if (months < 600L)
            {
                return (int)months;
            }
            return 600;
        }

        /// <summary>
        /// Builds the digit-only month box. MaxLength 3 caps typed values at 999, and
        /// GetHistoryMonths clamps that further to 600.
        /// </summary>
        private static TextBox CreateMonthsBox(string accessibleName, string toolTip)
        {
            TextBox textBox = new TextBox()
            {
                Height = 38,
                Text = UiStrings.DefaultHistoryMonths(),
                MaxLength = 3,
                FontFamily = ReportGlyphs.UiFont,
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 0, 10, 0),
                FlowDirection = FlowDirection.LeftToRight,
                TextAlignment = TextAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = toolTip
            };
            AutomationProperties.SetName(textBox, accessibleName);
            // Typed text that isn't all ASCII digits is swallowed. Deleting is not text input, so
            // the box can still become empty, which GetHistoryMonths turns into 12.
            textBox.PreviewTextInput += (object sender, TextCompositionEventArgs args) => args.Handled = !SalesForecastReport.IsDigitsOnly(args.Text);
            // A paste is cancelled unless the clipboard carries Unicode text made only of ASCII
            // digits; a paste with no text data is cancelled as well.
            DataObject.AddPastingHandler(textBox, (object sender, DataObjectPastingEventArgs args) => {
                string text = (args.SourceDataObject != null && args.SourceDataObject.GetDataPresent(DataFormats.UnicodeText) ? args.SourceDataObject.GetData(DataFormats.UnicodeText) as string : null);
                if (!SalesForecastReport.IsDigitsOnly(text))
                {
                    args.CancelCommand();
                }
            });
            return textBox;
        }

        /// <summary>
        /// Null or empty gives false. Only '0' to '9' pass, so other Unicode digits, signs and
        /// spaces are rejected.
        /// </summary>
        private static bool IsDigitsOnly(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            foreach (char chr in text)
            {
                if (chr < '0' || chr > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the clamped month count into the query under the same key LoadData reads. It also
        /// writes a caption like prefix + "36" + suffix for display.
        /// </summary>
        private void OnQueryBuilding(ReportQueryBuilder builder)
        {
            builder.Choices[UiStrings.HistoryMonthsKey()] = this.GetHistoryMonths().ToString(SalesForecastReport.Inv);
            builder.ChoiceCaptions[UiStrings.HistoryMonthsKey()] = string.Concat(UiStrings.HistoryMonthsPrefix(), this.GetHistoryMonths().ToString(SalesForecastReport.Inv), UiStrings.MonthsSuffix());
        }
    }
}
