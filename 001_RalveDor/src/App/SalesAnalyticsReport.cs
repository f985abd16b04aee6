/*
 * Shows a sales analysis screen. It reads the user's cost and profit permissions while the filter
 * bar is set up, builds summary cards and four tabbed grids, then loads one snapshot per query
 * through SalesAnalyticsService and binds it to the cards and grids. BuildContent reads _showCost
 * and _showProfit, so ConfigureFilters must run before it. The ReportViewState returned by
 * LoadData carries those flags as they were at load time, and printing, output requests and Excel
 * export all read them from that payload. Columns the user may not see are collapsed in the grids,
 * left out of printed columns, and removed from a copied table before export.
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
using System.Windows.Media;
using ClosedXML.Excel;
using DevExpress.Utils;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Operations;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using SalesStatements;
using UiStrings = Localization2.UiStrings;

namespace App
{
    /// <summary>
    /// Report surface whose result type, ReportViewState, is passed from LoadData to HasData and
    /// ApplyResult, and later serves as the print and export payload.
    /// </summary>
    internal sealed class SalesAnalyticsReport : ReportSurfaceBase<ReportViewState>
    {
        /// <summary>
        /// The same key identifies the screen to the base class, is used for the permission lookup
        /// in ConfigureFilters, and is the report code when printing or building output requests.
        /// </summary>
        private const string ScreenKey = "RptOpsSalesByItemCat";
        private const string ScreenTitle = "تحليل المبيعات";

        /// <summary>
        /// Value text of the summary cards. BuildContent creates each with loading text, and
        /// ApplyResult overwrites it with formatted figures.
        /// </summary>
        private TextBlock _invoiceValue;
        private TextBlock _qtyValue;
        private TextBlock _salesValue;
        private TextBlock _returnsValue;
        private TextBlock _profitValue;
        private TextBlock _marginValue;
        /// <summary>
        /// Grids built once in BuildContent. ApplyResult replaces their ItemsSource on each load.
        /// </summary>
        private DataGrid _itemsGrid;
        private DataGrid _usersGrid;
        private DataGrid _paymentsGrid;
        private DataGrid _dailyGrid;
        /// <summary>
        /// Set in ConfigureFilters. _showProfit is true only when cost is also visible, so profit
        /// can never be shown without cost.
        /// </summary>
        private bool _showCost;
        private bool _showProfit;

        public SalesAnalyticsReport(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, ScreenKey, ScreenTitle)
        {
        }

        protected override bool AutoLoadOnOpen
        {
            get { return true; }
        }

        protected override string NoDataTitle
        {
            get { return UiStrings.SalesNoDataTitle(); }
        }

        protected override string NoDataHint
        {
            get { return UiStrings.SalesNoDataHint(); }
        }

        protected override string LoadFailedMessage
        {
            get { return UiStrings.SalesLoadFailed(); }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // Worked case: canSeeCost false and canSeeProfit true gives _showCost false and
            // _showProfit false, so both the cost and the profit columns are hidden.
            bool canSeeCost;
            bool canSeeProfit;
            MelroliaReportCostGuard.ReadScreenPermission(ScreenKey, ScreenKey, out canSeeCost, out canSeeProfit);
            _showCost = canSeeCost;
            _showProfit = canSeeCost && canSeeProfit;
            bar
                .UseFiscalYear(UiStrings.FiscalYearLabel())
                .UseDateRange(ReportDateMode.Range)
                .UseStore(UiStrings.StoreLabel(), UiStrings.AllStoresText())
                .UseItemCategory(UiStrings.CategoryCaption(), UiStrings.AllCategoriesText())
                .UseUser(UiStrings.UserCaption(), UiStrings.AllUsersText());
        }

        /// <summary>
        /// Picks the default period only when no saved filters were restored and the bar has a date
        /// range, so a saved period is never replaced.
        /// </summary>
        protected override void OnFiltersReady()
        {
            if (!Filters.HasSavedFilters && Filters.DateRange != null)
            {
                Filters.SelectPeriod(UiStrings.DefaultPeriod());
            }
        }

        protected override UIElement BuildContent()
        {
            // Three rows: the section header, the summary cards, and the tab control, which takes
            // all remaining height.
            var root = new Grid { Margin = new Thickness(10, 8, 10, 8) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            root.Children.Add(BuildSectionHeader());

            // All six value blocks are created even when the profit cards are left out, so
            // ApplyResult can always write to _profitValue and _marginValue.
            _invoiceValue = LoadingValue();
            _qtyValue = LoadingValue();
            _salesValue = LoadingValue();
            _returnsValue = LoadingValue();
            _profitValue = LoadingValue();
            _marginValue = LoadingValue();

            // The column count matches the cards added below: four base cards, plus profit and
            // margin when _showProfit is true.
            var cards = new UniformGrid { Columns = _showProfit ? 6 : 4, Margin = new Thickness(-5, 8, -5, 8) };
            cards.Children.Add(FormKit.StatCard(UiStrings.InvoicesCaption(), _invoiceValue, UiStrings.InvoicesHint(), FormKit.SoftInfoBrush()));
            cards.Children.Add(FormKit.StatCard(UiStrings.QuantityCaption(), _qtyValue, UiStrings.QuantityHint(), FormKit.SoftInfoBrush()));
            cards.Children.Add(FormKit.StatCard(UiStrings.NetSalesCaption(), _salesValue, UiStrings.NetSalesHint(), FormKit.SoftInfoBrush()));
            cards.Children.Add(FormKit.StatCard(UiStrings.ReturnsCaption(), _returnsValue, UiStrings.ReturnsHint(), new SolidColorBrush(Color.FromRgb(255, 247, 237))));
            if (_showProfit)
            {
                cards.Children.Add(FormKit.StatCard(UiStrings.ProfitCaption(), _profitValue, UiStrings.ProfitHint(), new SolidColorBrush(Color.FromRgb(240, 253, 244))));
                cards.Children.Add(FormKit.StatCard(UiStrings.MarginCaption(), _marginValue, UiStrings.PercentSign(), new SolidColorBrush(Color.FromRgb(240, 253, 244))));
            }
            Grid.SetRow(cards, 1);
            root.Children.Add(cards);

            // Each grid is stored in its field before it is added to a tab, because ApplyResult
            // and ApplyPermissions work through these fields.
            var tabs = new TabControl { Background = Brushes.White, BorderBrush = FormKit.LineBrush() };
            _itemsGrid = BuildItemsGrid();
            _usersGrid = BuildUsersGrid();
            _paymentsGrid = BuildPaymentsGrid();
            _dailyGrid = BuildDailyGrid();
            tabs.Items.Add(BuildTab(UiStrings.ItemsTabTitle(), _itemsGrid));
            tabs.Items.Add(BuildTab(UiStrings.UsersTabTitle(), _usersGrid));
            tabs.Items.Add(BuildTab(UiStrings.PaymentsTabTitle(), _paymentsGrid));
            tabs.Items.Add(BuildTab(UiStrings.DailyTabTitle(), _dailyGrid));
            Grid.SetRow(tabs, 2);
            root.Children.Add(tabs);

            // Must follow the grid construction above, because it walks the columns of all four
            // grids.
            ApplyPermissions();
            return root;
        }

        /// <summary>
        /// The description text sits in the star column and wraps, while the badge sits in the
        /// auto-sized second column and keeps its natural width.
        /// </summary>
        private static FrameworkElement BuildSectionHeader()
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                Children =
                {
                    new TextBlock
                    {
                        Text = UiStrings.SalesSectionDescription(),
                        Foreground = FormKit.MutedBrush(),
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
            var badge = new Border
            {
                Background = FormKit.SoftInfoBrush(),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(8, 0, 0, 0),
                Child = new TextBlock
                {
                    Text = UiStrings.SalesSectionBadge(),
                    Foreground = FormKit.PrimaryBrush(),
                    FontWeight = FontWeights.SemiBold
                }
            };
            Grid.SetColumn(badge, 1);
            grid.Children.Add(badge);
            return grid;
        }

        /// <summary>
        /// Sets visibility on every column of every grid, choosing Collapsed or Visible, so a
        /// column that matches no restricted field is shown again rather than left as it was.
        /// </summary>
        private void ApplyPermissions()
        {
            var grids = new[] { _itemsGrid, _usersGrid, _paymentsGrid, _dailyGrid };
            foreach (var grid in grids)
            {
                foreach (var column in grid.Columns)
                {
                    // Only a column whose SortMemberPath equals a field name in CostFields or
                    // ProfitFields, bare or wrapped in the binding prefix and suffix, is hidden.
                    // A null path becomes empty and never matches, so that column stays visible.
                    var field = column.SortMemberPath ?? string.Empty;
                    var hide = (!_showCost && MatchesField(field, CostFields))
                        || (!_showProfit && MatchesField(field, ProfitFields));
                    column.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Matches a path against each field, either bare or wrapped in the same binding prefix and
        /// suffix that AddGridMoney uses, so columns added through AddGridMoney are recognised.
        /// </summary>
        private static bool MatchesField(string path, string[] fields)
        {
            return fields.Any(f => path == f || path == UiStrings.BindingPrefix() + f + UiStrings.BindingSuffix());
        }

        /// <summary>
        /// A new service is created for each load. Store, category and user ids of zero or less
        /// become null in the filter, which is how an "all" selection reaches the service.
        /// </summary>
        protected override ReportViewState LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            var service = new SalesAnalyticsService();
            var filter = new SalesAnalyticsFilter
            {
                From = query.DateFrom,
                To = query.DateTo,
                FiscalYearId = query.FiscalYearId,
                StoreId = PositiveOrNull(ReportQueryLookups.StoreId(query)),
                CategoryId = PositiveOrNull(ReportQueryLookups.ItemCategoryId(query)),
                UserId = PositiveOrNull(ReportQueryLookups.UserId(query))
            };
            var snapshot = service.Load(filter);
            // Cancellation is checked only after Load returns. A cancelled request still waits for
            // the whole query and then throws OperationCanceledException instead of returning a
            // result.
            cancellationToken.ThrowIfCancellationRequested();
            // The permission flags are copied into the result so that printing and exporting use
            // the same visibility as the load that produced it.
            return new ReportViewState
            {
                Snapshot = snapshot,
                ShowCost = _showCost,
                ShowProfit = _showProfit,
                SubTitle = BuildSubtitle(query)
            };
        }

        /// <summary>
        /// A result counts as data when the items table has rows or when the summary reports at
        /// least one invoice. A period with invoices but no item rows therefore still counts as
        /// having data.
        /// </summary>
        protected override bool HasData(ReportViewState result)
        {
            return result != null
                   && result.Snapshot != null
                   && ((result.Snapshot.Items != null && result.Snapshot.Items.Rows.Count > 0)
                       || (result.Snapshot.Summary != null && result.Snapshot.Summary.InvoiceCount > 0));
        }

        protected override void ApplyResult(ReportQuery query, ReportViewState result)
        {
            var snapshot = result.Snapshot;
            // A null summary is replaced by a default instance, so the cards show that instance's
            // values instead of failing. The method still expects result and result.Snapshot to be
            // non-null.
            var summary = snapshot.Summary ?? new SalesAnalyticsSummary();
            _invoiceValue.Text = summary.InvoiceCount.ToString(UiStrings.WholeNumberFormat());
            _qtyValue.Text = FormatQty(summary.NetQuantity);
            _salesValue.Text = FormatQty(summary.NetSales);
            _returnsValue.Text = FormatQty(summary.Returns);
            // Without profit permission, both the profit card and the margin card show the empty
            // marker, even though those cards are not added to the layout.
            _profitValue.Text = result.ShowProfit ? FormatQty(summary.GrossProfit) : UiStrings.EmptyMarker();
            _marginValue.Text = result.ShowProfit ? summary.MarginPercent.ToString(UiStrings.DecimalFormat()) + UiStrings.PercentSign() : UiStrings.EmptyMarker();

            // A missing table clears a grid by setting ItemsSource to null rather than leaving the
            // previous load's rows bound.
            _itemsGrid.ItemsSource = snapshot.Items == null ? null : snapshot.Items.DefaultView;
            _usersGrid.ItemsSource = snapshot.Users == null ? null : snapshot.Users.DefaultView;
            _paymentsGrid.ItemsSource = snapshot.Payments == null ? null : snapshot.Payments.DefaultView;
            _dailyGrid.ItemsSource = snapshot.DailyTrend == null ? null : snapshot.DailyTrend.DefaultView;

            var chips = ReportHelpers2.BuildHeaderChips(query, true);
            // The warning chip's text depends on ShowCost. When ShowCost is true, only profit is
            // hidden; when it is false, cost is hidden as well, because _showProfit already
            // requires cost.
            if (!result.ShowProfit)
            {
                chips.Add(new ReportChip(UiStrings.PermissionChipTitle(), string.Empty, result.ShowCost ? UiStrings.ProfitHiddenText() : UiStrings.CostHiddenText(), ReportChipTone.Warning, UiStrings.PermissionChipHint()));
            }
            SetChips(chips);
            // Both dates are formatted with the invariant culture, so the title's date form does
            // not change with the user's regional settings.
            SetDynamicTitle(UiStrings.SalesTitlePrefix() + query.DateFrom.ToString(UiStrings.DateFormat(), Inv) + UiStrings.DateRangeSeparator() + query.DateTo.ToString(UiStrings.DateFormat(), Inv));
        }

        /// <summary>
        /// Prints only the items table. Unlike HasData, it requires item rows: a summary-only
        /// result with invoices but no item rows throws instead of printing.
        /// </summary>
        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder((request, settings) =>
            {
                var result = request.Payload as ReportViewState;
                if (result == null || result.Snapshot == null || result.Snapshot.Items == null || result.Snapshot.Items.Rows.Count == 0)
                {
                    throw new InvalidOperationException(UiStrings.NoDataToPrint());
                }
                // DefaultView.ToTable builds a new table from the rows in the view's current
                // order. The column list from BuildReportColumns already leaves out cost and
                // profit fields according to the payload flags.
                return ReportHelpers2.CreateGridReport(
                    new StandardGridPrintExportService.ReportContext { Code = ScreenKey, Title = ScreenTitle, SubTitle = result.SubTitle },
                    result.Snapshot.Items.DefaultView.ToTable(),
                    BuildReportColumns(result),
                    settings);
            });
        }

        /// <summary>
        /// Returns null when nothing has been loaded yet. Otherwise it works from the base class's
        /// last loaded result, query and chips, not from the current filter state.
        /// </summary>
        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            var result = LoadedResult;
            if (result == null || result.Snapshot == null)
            {
                return null;
            }
            // The item code field is removed from the column list and passed separately to
            // BuildStatementRows as its own argument.
            var columns = BuildReportColumns(result).Where(c => c.Field != UiStrings.ItemCodeField()).ToList();
            var rows = ReportHelpers2.BuildStatementRows(result.Snapshot.Items, UiStrings.ItemCodeField(), null, columns);
            return ReportHelpers2.BuildOutputRequest(
                ScreenKey,
                OutputTitle,
                LoadedQuery,
                UiStrings.ItemCaption(),
                null,
                columns,
                rows,
                LoadedChips,
                result);
        }

        /// <summary>
        /// Writes four sheets: items, users, payments and daily trend. Only the items table must
        /// have rows; a null secondary table becomes an empty sheet.
        /// </summary>
        protected override IReportExcelWriter CreateExcelWriter()
        {
            return new DelegateReportExcelWriter((path, request) =>
            {
                var result = request.Payload as ReportViewState;
                if (result == null || result.Snapshot == null || result.Snapshot.Items == null || result.Snapshot.Items.Rows.Count == 0)
                {
                    throw new InvalidOperationException(UiStrings.NoDataToExport());
                }
                // The workbook is disposed when the using block ends, after SaveAs has written the
                // file to the given path.
                using (var workbook = new XLWorkbook())
                {
                    WriteSheet(workbook, ApplyPermissions(result.Snapshot.Items, result), UiStrings.ItemsTabTitle());
                    WriteSheet(workbook, ApplyPermissions(result.Snapshot.Users, result), UiStrings.UsersTabTitle());
                    WriteSheet(workbook, ApplyPermissions(result.Snapshot.Payments, result), UiStrings.PaymentsTabTitle());
                    WriteSheet(workbook, ApplyPermissions(result.Snapshot.DailyTrend, result), UiStrings.DailyTabTitle());
                    workbook.SaveAs(path);
                }
            });
        }

        /// <summary>
        /// The date range caption always comes first. Store, category and user parts are added only
        /// when their id is positive. For example, a store id of 3 and no other selections gives
        /// two parts joined by the separator.
        /// </summary>
        private static string BuildSubtitle(ReportQuery query)
        {
            var parts = new List<string> { ReportHelpers2.BuildDateRangeCaption(query) };
            if (ReportQueryLookups.StoreId(query) > 0) parts.Add(UiStrings.StorePrefix() + ReportQueryLookups.StoreName(query));
            if (ReportQueryLookups.ItemCategoryId(query) > 0) parts.Add(UiStrings.CategoryPrefix() + ReportQueryLookups.ItemCategoryName(query));
            if (ReportQueryLookups.UserId(query) > 0) parts.Add(UiStrings.UserPrefix() + ReportQueryLookups.UserName(query));
            return string.Join(UiStrings.SubtitleSeparator(), parts);
        }

        /// <summary>
        /// Seven base columns, then cost, then profit and margin, with share always last. With full
        /// permissions there are 11 columns; without cost there are 8, because profit also requires
        /// cost.
        /// </summary>
        private static List<ExportColumn> BuildReportColumns(ReportViewState result)
        {
            var columns = new List<ExportColumn>
            {
                ReportColumn(UiStrings.ItemCodeField(), UiStrings.ItemCaption(), StandardGridPrintExportService.ColumnDataType.Text, 2.6f, null),
                ReportColumn(UiStrings.ItemNumberField(), UiStrings.ItemNumberCaption(), StandardGridPrintExportService.ColumnDataType.Text, 1.3f, null),
                ReportColumn(UiStrings.ItemNameField(), UiStrings.ItemNameCaption(), StandardGridPrintExportService.ColumnDataType.Text, 0.9f, null),
                ReportColumn(UiStrings.CategoryField(), UiStrings.CategoryCaption(), StandardGridPrintExportService.ColumnDataType.Text, 1.4f, null),
                ReportColumn(UiStrings.QuantityField(), UiStrings.QuantityCaption(), StandardGridPrintExportService.ColumnDataType.Number, 1.1f, UiStrings.QuantityReportFormat()),
                ReportColumn(UiStrings.NetSalesField(), UiStrings.NetSalesCaption(), StandardGridPrintExportService.ColumnDataType.Amount, 1.35f, UiStrings.ReportAmountFormat()),
                ReportColumn(UiStrings.ReturnsField(), UiStrings.ReturnsColumnCaption(), StandardGridPrintExportService.ColumnDataType.Amount, 1.25f, UiStrings.ReportAmountFormat())
            };
            if (result.ShowCost)
            {
                columns.Add(ReportColumn(UiStrings.CostField(), UiStrings.CostCaption(), StandardGridPrintExportService.ColumnDataType.Amount, 1.35f, UiStrings.ReportAmountFormat()));
            }
            if (result.ShowProfit)
            {
                columns.Add(ReportColumn(UiStrings.ProfitField(), UiStrings.ProfitColumnCaption(), StandardGridPrintExportService.ColumnDataType.Amount, 1.3f, UiStrings.ReportAmountFormat()));
                // Margin uses the percentage column type but the same amount format string as the
                // money columns.
                columns.Add(ReportColumn(UiStrings.MarginField(), UiStrings.MarginColumnCaption(), StandardGridPrintExportService.ColumnDataType.Percentage, 0.95f, UiStrings.ReportAmountFormat()));
            }
            columns.Add(ReportColumn(UiStrings.ShareField(), UiStrings.ShareCaption(), StandardGridPrintExportService.ColumnDataType.Percentage, 1.0f, UiStrings.ReportAmountFormat()));
            return columns;
        }

        /// <summary>
        /// Text columns are aligned Near and every other type is aligned Far, so numbers, amounts
        /// and percentages line up on one side.
        /// </summary>
        private static ExportColumn ReportColumn(string field, string header, StandardGridPrintExportService.ColumnDataType type, float width, string format)
        {
            return new ExportColumn(field, header, type, width,
                type == StandardGridPrintExportService.ColumnDataType.Text ? HorzAlignment.Near : HorzAlignment.Far,
                format);
        }

        /// <summary>
        /// A null table becomes an empty DataTable so WriteSheet always receives a table. With full
        /// permissions the original instance is returned as is. Otherwise columns are removed from
        /// a copy, so the snapshot table bound to the grids keeps its columns.
        /// </summary>
        private static DataTable ApplyPermissions(DataTable table, ReportViewState result)
        {
            if (table == null)
            {
                return new DataTable();
            }
            if (result.ShowCost && result.ShowProfit)
            {
                return table;
            }
            var clean = table.Copy();
            if (!result.ShowCost)
            {
                foreach (var field in CostFields)
                {
                    // The Contains check is needed because a table may lack a restricted field,
                    // and removing a column that does not exist would throw.
                    if (clean.Columns.Contains(field))
                    {
                        clean.Columns.Remove(field);
                    }
                }
            }
            if (!result.ShowProfit)
            {
                foreach (var field in ProfitFields)
                {
                    if (clean.Columns.Contains(field))
                    {
                        clean.Columns.Remove(field);
                    }
                }
            }
            return clean;
        }

        /// <summary>
        /// Culture used for the date text in the dynamic title.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Shared by the grid column hiding and the Excel column removal. Margin is grouped with
        /// profit, so both follow _showProfit.
        /// </summary>
        private static readonly string[] CostFields = new[] { UiStrings.CostField() };
        private static readonly string[] ProfitFields = new[] { UiStrings.ProfitField(), UiStrings.MarginField() };
        /// <summary>
        /// Id columns left out of every Excel sheet. The comparison ignores case, so a column name
        /// that differs only in letter case is still skipped.
        /// </summary>
        private static readonly HashSet<string> InternalExcelColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            UiStrings.UnitIdField(),
            UiStrings.UserIdField(),
            UiStrings.PaymentMethodIdField()
        };

        /// <summary>
        /// Sheets are right-to-left. Row 1 holds the headers and data starts at row 2. The filtered
        /// column list supplies both header text and cell values, so skipped id columns leave no
        /// empty gap in the sheet.
        /// </summary>
        private static void WriteSheet(XLWorkbook workbook, DataTable table, string sheetName)
        {
            var sheet = workbook.Worksheets.Add(sheetName);
            sheet.RightToLeft = true;
            var columns = table.Columns.Cast<DataColumn>().Where(column => !InternalExcelColumns.Contains(column.ColumnName)).ToList();
            for (int c = 0; c < columns.Count; c++)
            {
                sheet.Cell(1, c + 1).Value = HeaderText(columns[c].ColumnName);
                sheet.Cell(1, c + 1).Style.Font.Bold = true;
                sheet.Cell(1, c + 1).Style.Fill.BackgroundColor = XLColor.FromHtml(UiStrings.HeaderFillColor());
            }
            for (int r = 0; r < table.Rows.Count; r++)
            {
                for (int c = 0; c < columns.Count; c++)
                {
                    WriteCell(sheet.Cell(r + 2, c + 1), table.Rows[r][columns[c]]);
                }
            }
            // An Excel table is created only when there is at least one row and one column. For
            // example, 5 rows and 4 columns give a range from row 1 to row 6 and column 1 to
            // column 4, header row included.
            if (table.Rows.Count > 0 && columns.Count > 0)
            {
                sheet.Range(1, 1, table.Rows.Count + 1, columns.Count).CreateTable();
            }
            // Column widths are fitted after all cells are written, and the header row stays
            // frozen while scrolling.
            sheet.Columns().AdjustToContents();
            sheet.SheetView.FreezeRows(1);
        }

        /// <summary>
        /// Null and DBNull leave the cell empty. Dates and the listed numeric types keep their type
        /// so Excel treats them as numbers and dates. Any other type, such as bool or byte, is
        /// written as its string form.
        /// </summary>
        private static void WriteCell(IXLCell cell, object value)
        {
            if (value == null || value == DBNull.Value)
            {
                cell.Clear();
                return;
            }
            if (value is DateTime) cell.SetValue((DateTime)value);
            else if (value is decimal) cell.SetValue((decimal)value);
            else if (value is double) cell.SetValue((double)value);
            else if (value is float) cell.SetValue((float)value);
            else if (value is long) cell.SetValue((long)value);
            else if (value is int) cell.SetValue((int)value);
            else if (value is short) cell.SetValue((short)value);
            else cell.SetValue(Convert.ToString(value));
        }

        /// <summary>
        /// Maps a data column name to a display caption and falls back to the raw name for unknown
        /// columns. The dictionary is rebuilt on every call, and the initializer throws if two
        /// field names are equal.
        /// </summary>
        private static string HeaderText(string field)
        {
            var headers = new Dictionary<string, string>
            {
                { UiStrings.UnitIdField(), UiStrings.UnitIdCaption() },
                { UiStrings.ItemCodeField(), UiStrings.ItemCodeCaption() },
                { UiStrings.ItemNumberField(), UiStrings.ItemNumberCaption() },
                { UiStrings.ItemNameField(), UiStrings.ItemNameCaption() },
                { UiStrings.CategoryField(), UiStrings.CategoryCaption() },
                { UiStrings.SoldQuantityField(), UiStrings.SoldQuantityCaption() },
                { UiStrings.ReturnedQuantityField(), UiStrings.ReturnedQuantityCaption() },
                { UiStrings.QuantityField(), UiStrings.QuantityCaption() },
                { UiStrings.GrossSalesField(), UiStrings.GrossSalesCaption() },
                { UiStrings.ReturnsField(), UiStrings.ReturnsColumnCaption() },
                { UiStrings.NetSalesField(), UiStrings.NetSalesCaption() },
                { UiStrings.CostField(), UiStrings.CostCaption() },
                { UiStrings.ProfitField(), UiStrings.ProfitColumnCaption() },
                { UiStrings.MarginField(), UiStrings.MarginHeaderCaption() },
                { UiStrings.ShareField(), UiStrings.ShareCaption() },
                { UiStrings.UserIdField(), UiStrings.UserIdCaption() },
                { UiStrings.UserNameField(), UiStrings.UserCaption() },
                { UiStrings.InvoiceCountField(), UiStrings.InvoicesCaption() },
                { UiStrings.ItemCountField(), UiStrings.ItemCountCaption() },
                { UiStrings.AverageInvoiceField(), UiStrings.AverageInvoiceCaption() },
                { UiStrings.FirstSaleField(), UiStrings.FirstSaleCaption() },
                { UiStrings.LastSaleField(), UiStrings.LastSaleCaption() },
                { UiStrings.PaymentMethodIdField(), UiStrings.PaymentMethodIdCaption() },
                { UiStrings.PaymentMethodField(), UiStrings.PaymentMethodCaption() },
                { UiStrings.DayField(), UiStrings.DayCaption() }
            };
            string value;
            return headers.TryGetValue(field, out value) ? value : field;
        }

        /// <summary>
        /// The cost, profit and margin columns are always added here. Whether they show is decided
        /// afterwards by ApplyPermissions, not by this builder.
        /// </summary>
        private static DataGrid BuildItemsGrid()
        {
            var grid = MakeAnalyticsGrid();
            FormKit.AddRoleColumn(grid, UiStrings.ItemCodePath(), UiStrings.ItemCaption(), MelroliaColumnRole.PrimaryText, 220);
            FormKit.AddColumn(grid, UiStrings.ItemNumberPath(), UiStrings.ItemNumberCaption(), 130);
            FormKit.AddColumn(grid, UiStrings.ItemNamePath(), UiStrings.ItemNameCaption(), 90);
            FormKit.AddColumn(grid, UiStrings.CategoryPath(), UiStrings.CategoryCaption(), 140);
            AddGridMoney(grid, UiStrings.QuantityField(), UiStrings.QuantityCaption(), UiStrings.QuantityFormat(), 110);
            AddGridMoney(grid, UiStrings.NetSalesField(), UiStrings.NetSalesCaption(), UiStrings.DecimalFormat(), 135);
            AddGridMoney(grid, UiStrings.ReturnsField(), UiStrings.ReturnsColumnCaption(), UiStrings.DecimalFormat(), 125);
            AddGridMoney(grid, UiStrings.CostField(), UiStrings.CostCaption(), UiStrings.DecimalFormat(), 135);
            AddGridMoney(grid, UiStrings.ProfitField(), UiStrings.ProfitColumnCaption(), UiStrings.DecimalFormat(), 130);
            AddGridMoney(grid, UiStrings.MarginField(), UiStrings.MarginColumnCaption(), UiStrings.DecimalFormat(), 95);
            AddGridMoney(grid, UiStrings.ShareField(), UiStrings.ShareCaption(), UiStrings.DecimalFormat(), 100);
            return grid;
        }

        /// <summary>
        /// Profit is the only restricted field in this grid, so without profit permission its
        /// column is the only one collapsed.
        /// </summary>
        private static DataGrid BuildUsersGrid()
        {
            var grid = MakeAnalyticsGrid();
            FormKit.AddRoleColumn(grid, UiStrings.UserNamePath(), UiStrings.UserCaption(), MelroliaColumnRole.PrimaryText, 180);
            AddGridMoney(grid, UiStrings.InvoiceCountField(), UiStrings.InvoicesShortCaption(), UiStrings.WholeNumberFormat(), 100);
            AddGridMoney(grid, UiStrings.ItemCountField(), UiStrings.ItemsTabTitle(), UiStrings.WholeNumberFormat(), 100);
            AddGridMoney(grid, UiStrings.QuantityField(), UiStrings.QuantityCaption(), UiStrings.QuantityFormat(), 120);
            AddGridMoney(grid, UiStrings.NetSalesField(), UiStrings.NetSalesCaption(), UiStrings.DecimalFormat(), 150);
            AddGridMoney(grid, UiStrings.ReturnsField(), UiStrings.ReturnsColumnCaption(), UiStrings.DecimalFormat(), 130);
            AddGridMoney(grid, UiStrings.ProfitField(), UiStrings.ProfitColumnCaption(), UiStrings.DecimalFormat(), 140);
            AddGridMoney(grid, UiStrings.AverageInvoiceField(), UiStrings.AverageInvoiceCaption(), UiStrings.DecimalFormat(), 140);
            FormKit.AddColumn(grid, UiStrings.FirstSalePath(), UiStrings.FirstSaleCaption(), 145, UiStrings.DateTimeFormat());
            FormKit.AddColumn(grid, UiStrings.LastSalePath(), UiStrings.LastSaleCaption(), 145, UiStrings.DateTimeFormat());
            return grid;
        }

        /// <summary>
        /// Contains no cost or profit columns, so ApplyPermissions leaves every column in this grid
        /// visible.
        /// </summary>
        private static DataGrid BuildPaymentsGrid()
        {
            var grid = MakeAnalyticsGrid();
            FormKit.AddRoleColumn(grid, UiStrings.PaymentMethodPath(), UiStrings.PaymentMethodCaption(), MelroliaColumnRole.PrimaryText, 180);
            AddGridMoney(grid, UiStrings.InvoiceCountField(), UiStrings.InvoicesCaption(), UiStrings.WholeNumberFormat(), 140);
            AddGridMoney(grid, UiStrings.NetSalesField(), UiStrings.NetSalesCaption(), UiStrings.DecimalFormat(), 180);
            AddGridMoney(grid, UiStrings.ReturnsField(), UiStrings.ReturnsColumnCaption(), UiStrings.DecimalFormat(), 160);
            return grid;
        }

        /// <summary>
        /// The day column uses the plain date format, while the users grid shows first and last
        /// sale with the date-time format.
        /// </summary>
        private static DataGrid BuildDailyGrid()
        {
            var grid = MakeAnalyticsGrid();
            FormKit.AddColumn(grid, UiStrings.DayPath(), UiStrings.DayCaption(), 160, UiStrings.DateFormat());
            AddGridMoney(grid, UiStrings.InvoiceCountField(), UiStrings.InvoicesCaption(), UiStrings.WholeNumberFormat(), 140);
            AddGridMoney(grid, UiStrings.QuantityField(), UiStrings.QuantityCaption(), UiStrings.QuantityFormat(), 150);
            AddGridMoney(grid, UiStrings.NetSalesField(), UiStrings.NetSalesCaption(), UiStrings.DecimalFormat(), 190);
            AddGridMoney(grid, UiStrings.ReturnsField(), UiStrings.ReturnsColumnCaption(), UiStrings.DecimalFormat(), 160);
            AddGridMoney(grid, UiStrings.ProfitField(), UiStrings.ProfitColumnCaption(), UiStrings.DecimalFormat(), 180);
            return grid;
        }

        /// <summary>
        /// Row and column virtualization are turned on for every grid built here.
        /// </summary>
        private static DataGrid MakeAnalyticsGrid()
        {
            var grid = FormKit.MakeGrid();
            grid.EnableRowVirtualization = true;
            grid.EnableColumnVirtualization = true;
            return grid;
        }

        /// <summary>
        /// Used for counts and quantities as well as money. The wrapped path it builds is the form
        /// MatchesField looks for, and right-alignment is requested for every column it adds.
        /// </summary>
        private static void AddGridMoney(DataGrid grid, string field, string header, string format, double width)
        {
            FormKit.AddColumn(grid, UiStrings.BindingPrefix() + field + UiStrings.BindingSuffix(), header, width, format, right: true);
        }

        private static TabItem BuildTab(string title, UIElement content)
        {
            return new TabItem { Header = title, Content = content, Padding = new Thickness(14, 7, 14, 7) };
        }

        /// <summary>
        /// Placeholder text shown on each card until ApplyResult sets the first real value.
        /// </summary>
        private static TextBlock LoadingValue()
        {
            return new TextBlock { Text = UiStrings.LoadingText() };
        }

        /// <summary>
        /// Turns zero and negative ids into null: 0 becomes null, 7 becomes 7.
        /// </summary>
        private static int? PositiveOrNull(int value)
        {
            return value > 0 ? (int?)value : null;
        }

        /// <summary>
        /// Used for quantities and also for sales and returns amounts. A value with no fractional
        /// part, such as 12.00, uses the whole-number format, while 12.5 uses the decimal format.
        /// </summary>
        private static string FormatQty(decimal value)
        {
            return value == decimal.Truncate(value) ? value.ToString(UiStrings.WholeNumberFormat()) : value.ToString(UiStrings.DecimalFormat());
        }
    }
}
