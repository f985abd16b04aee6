/*
 * Builds a workshop completion report screen. Fiscal year, date range, worker and product filters
 * feed a query, LoadData asks WorkshopReportService.Build for a workers table and an orders table,
 * and ApplyResult binds them to two grids and four stat cards. Selecting a worker row narrows the
 * orders table's DefaultView with a RowFilter, so the lower grid, the detail title and any later
 * export all follow that selection. For print and export, ExportTable flattens both views into one
 * sectioned table whose columns follow ReportColumns. That table reaches the print builder inside
 * a PrintPayload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DevExpress.Utils;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using SalesStatements;

namespace App.Transfers.Views
{
    internal sealed class WorkshopReportSurface : ReportSurfaceBase<ReportResultData>
    {
        /// <summary>
        /// These match the key and title strings that FrmWorkshopReport uses, and the constructor
        /// passes the same literals to the base class.
        /// </summary>
        private const string ScreenKey = "FrmWorkshopReport";
        private const string ScreenTitle = "تقرير إنجاز الورشة";
        /// <summary>
        /// Shared by the output request and the print context so both name the same report.
        /// </summary>
        private const string ReportCode = "RptWorkshopReport";

        // Columns and section markers of the export table; their texts are not part of the
        // source, so each holds its own name.
        private const string SectionField = nameof(SectionField);
        private const string CodeField = nameof(CodeField);
        private const string TextField = nameof(TextField);
        /// <summary>
        /// In BuildOutputRequest, rows marked SummarySection become section headings and rows with
        /// any other marker become items.
        /// </summary>
        private const string SummarySection = nameof(SummarySection);
        private const string RegularSection = nameof(RegularSection);

        /// <summary>
        /// The same strings name the lookup bindings and are read back from the query by
        /// ParseSavedId and ReadSavedChoice, so both uses must stay identical.
        /// </summary>
        private const string KeyWorker = "worker";
        private const string KeyProduct = "wsproduct";
        /// <summary>
        /// Shown in the info bar under the grids and repeated as the printed footer note.
        /// </summary>
        private const string EstimateNote = "الكميات المقسمة على أكثر من عامل حصص تقديرية للمتابعة، ولا تُنشئ أجوراً أو كلفة محاسبية.";

        /// <summary>
        /// The constructor builds these pickers, ConfigureFilters adds them to the bar and
        /// OnFiltersReadyAsync restores their saved choices.
        /// </summary>
        private readonly ReportLookupBinding _worker;
        private readonly ReportLookupBinding _product;

        /// <summary>
        /// Each starts as a dash from MakeStat, and ApplyResult replaces the text on every load.
        /// </summary>
        private TextBlock _statOrders;
        private TextBlock _statProductive;
        private TextBlock _statPause;
        private TextBlock _statQty;
        /// <summary>
        /// Its text changes with the worker selection, and ExportTable copies it as the heading of
        /// the orders section.
        /// </summary>
        private TextBlock _detailTitle;
        private DataGrid _workersGrid;
        private DataGrid _ordersGrid;

        public WorkshopReportSurface(MelroliaReportHost host, ReportPermissions perms)
            : base(host, perms, "FrmWorkshopReport", "تقرير إنجاز الورشة")
        {
            // The loader turns worker rows into lookup items. Rows whose id reads as zero or less
            // are skipped, so every item id is above zero, which matches the above-zero test in
            // BuildFilterText.
            _worker = new ReportLookupBinding(KeyWorker, "اسم العامل",
                WorkshopReportService.WorkerIdField, WorkshopReportService.WorkerNameField,
                "ws_worker",
                delegate {
                    WorkshopWorkerService service = new WorkshopWorkerService();
                    System.Data.DataTable table = service.GetWorkers(false);
                    List<ReportLookupItem> items = new List<ReportLookupItem>();
                    foreach (System.Data.DataRow row in table.Rows)
                    {
                        // The id comes from the report service's worker id column name, while the
                        // name comes from the worker service's own NameField.
                        int id = ReportHelpers2.GetIntValue(row, WorkshopReportService.WorkerIdField);
                        if (id <= 0) { continue; }
                        items.Add(new ReportLookupItem(id,
                            ReportHelpers2.GetStringValue(row, service.NameField),
                            ReportHelpers2.GetStringValue(row, WorkshopReportService.WorkerCodeField)));
                    }
                    return items;
                });

            // The product loader reads only an id and a name, so each item gets an empty code, and
            // ids of zero or less are skipped as for workers.
            _product = new ReportLookupBinding(KeyProduct, "المنتج",
                WorkshopReportService.ProductIdField, WorkshopReportService.ProductNameField,
                "ws_target",
                delegate {
                    WorkshopReportService service = new WorkshopReportService();
                    System.Data.DataTable table = service.GetProductsLookup();
                    List<ReportLookupItem> items = new List<ReportLookupItem>();
                    foreach (System.Data.DataRow row in table.Rows)
                    {
                        int id = ReportHelpers2.GetIntValue(row, service.ProdIdField);
                        if (id <= 0) { continue; }
                        items.Add(new ReportLookupItem(id,
                            ReportHelpers2.GetStringValue(row, service.ProdNameField), string.Empty));
                    }
                    return items;
                });
        }

        protected override bool AutoLoadOnOpen
        {
            get { return true; }
        }

        protected override string NoDataTitle
        {
            get { return "لا توجد نتائج"; }
        }

        protected override string NoDataHint
        {
            get { return "راجع المرشحات وحدد خيار التحميل من القائمة."; }
        }

        protected override string LoadFailedMessage
        {
            get { return "تعذر إنشاء التقرير."; }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // Fiscal year and date range are added first, so the worker and product pickers follow
            // them on the bar.
            bar.UseFiscalYear(ScreenPolicy.DefaultActiveFiscalYear()).UseDateRange(ReportDateMode.Range);
            _worker.AddToFilterBar(bar, 1.4, 190);
            _product.AddToFilterBar(bar, 1.6, 200);
        }

        /// <summary>
        /// Both saved selections are restored before a default period is chosen. The ThisMonth
        /// default applies only when nothing was saved and the bar has a date range, so a saved
        /// period is never overwritten.
        /// </summary>
        protected override async System.Threading.Tasks.Task OnFiltersReadyAsync()
        {
            // The two pickers are independent, so both lookups run concurrently.
            await System.Threading.Tasks.Task.WhenAll(
                _worker.RestoreSavedStateAsync(Filters, LifetimeToken),
                _product.RestoreSavedStateAsync(Filters, LifetimeToken));
            if (!Filters.HasSavedFilters && Filters.DateRange != null)
            {
                Filters.SelectPeriod(ReportPeriods.ThisMonth);
            }
        }

        protected override string ValidateQuery(ReportQuery query)
        {
            // The worker picker's message wins; the product picker is asked only when the worker
            // picker returns null, and null from both means neither reported a problem.
            return _worker.GetFailureMessage() ?? _product.GetFailureMessage();
        }

        protected override UIElement BuildContent()
        {
            // There are six rows: the stat cards (row 0 by default, having no SetRow), the workers
            // header, the workers grid, the detail title, the orders grid and the note. The two
            // grids split the spare height 1 : 1.2 and never shrink below 110 units each.
            Grid wrap = new Grid { Margin = new Thickness(10, 8, 10, 8) };
            wrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            wrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            wrap.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 110 });
            wrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            wrap.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.2, GridUnitType.Star), MinHeight = 110 });
            wrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            wrap.Children.Add(BuildStatCards());

            DockPanel workersHeader = new DockPanel();
            TextBlock workersTitle = FormKit.SectionTitle("أداء السعايا");
            // The title is docked left, and the hint, as the last child, fills the rest of the
            // header.
            DockPanel.SetDock(workersTitle, Dock.Left);
            workersHeader.Children.Add(workersTitle);
            workersHeader.Children.Add(new TextBlock
            {
                Text = "انقر سعاية لعرض طلبات عمله في الطلبيات المنجزة",
                Foreground = FormKit.MutedBrush(),
                FontSize = 11.5,
                Margin = new Thickness(12, 10, 0, 8),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Left,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            });
            Grid.SetRow(workersHeader, 1);
            wrap.Children.Add(workersHeader);

            // ApplyWorkerFilter reads WorkerIdField and WorkerNameField from the selected row. So
            // Report.Workers must carry the id column even though no grid column shows it.
            _workersGrid = FormKit.MakeGrid();
            FormKit.AddColumn(_workersGrid, WorkshopReportService.WorkerCodeField,    "رقم", 90);
            FormKit.AddRoleColumn(_workersGrid, WorkshopReportService.WorkerNameField, "اسم العامل",
                MelroliaColumnRole.PrimaryText, 160);
            FormKit.AddColumn(_workersGrid, WorkshopReportService.OrdersField,        "الطلبيات المنجزة", 90, null, true, false, false);
            FormKit.AddColumn(_workersGrid, WorkshopReportService.HoursField,         "ساعات العمل", 115, MelroliaFormats.Hours, true, false, false);
            FormKit.AddColumn(_workersGrid, WorkshopReportService.PauseField,         "التوقف", 90, MelroliaFormats.Hours, true, false, false);
            FormKit.AddColumn(_workersGrid, WorkshopReportService.BreakField,         "الراحة", 90, MelroliaFormats.Hours, true, false, false);
            FormKit.AddColumn(_workersGrid, WorkshopReportService.QtyField,           "الكمية المقدرة", 120, MelroliaFormats.Quantity, true, false, false);
            FormKit.AddColumn(_workersGrid, WorkshopReportService.EstimatedCostField, "الكلفة", 95, MelroliaFormats.Quantity, true, false, false);
            // Any selection change, including the clearing of SelectedItem in ApplyResult when a
            // row was selected, re-runs ApplyWorkerFilter.
            _workersGrid.SelectionChanged += OnWorkerSelectionChanged;
            Grid.SetRow(_workersGrid, 2);
            wrap.Children.Add(_workersGrid);

            _detailTitle = FormKit.SectionTitle("اختر سعاية لعرض طلباته");
            Grid.SetRow(_detailTitle, 3);
            wrap.Children.Add(_detailTitle);

            // This grid is bound to the same DataView that ApplyWorkerFilter filters, so it
            // follows the worker selection without rebinding. Start has no format, while End and
            // Finish use the date-time format.
            _ordersGrid = FormKit.MakeGrid();
            FormKit.AddColumn(_ordersGrid, WorkshopReportService.OrderCodeField,     "الرقم", 115);
            FormKit.AddRoleColumn(_ordersGrid, WorkshopReportService.OrderProductField, "المنتج",
                MelroliaColumnRole.PrimaryText, 180);
            FormKit.AddColumn(_ordersGrid, WorkshopReportService.OrderQtyField,       "الكمية", 95);
            FormKit.AddColumn(_ordersGrid, WorkshopReportService.HoursField,          "ساعات العمل", 110, MelroliaFormats.Hours, true, false, false);
            FormKit.AddColumn(_ordersGrid, WorkshopReportService.PauseField,          "التوقف", 85, MelroliaFormats.Hours, true, false, false);
            FormKit.AddColumn(_ordersGrid, WorkshopReportService.QtyField,            "الكمية المقدرة", 105, MelroliaFormats.Quantity, true, false, false);
            FormKit.AddColumn(_ordersGrid, WorkshopReportService.StartField,          "بداية العمل", 135, null, false, false, false);
            FormKit.AddColumn(_ordersGrid, WorkshopReportService.EndField,            "نهاية العمل", 145, MelroliaFormats.DateTime, false, false, false);
            FormKit.AddColumn(_ordersGrid, WorkshopReportService.FinishField,         "الإنجاز", 145, MelroliaFormats.DateTime, false, false, false);
            Grid.SetRow(_ordersGrid, 4);
            wrap.Children.Add(_ordersGrid);

            Border note = FormKit.InfoBar(new TextBlock { Text = EstimateNote });
            note.Margin = new Thickness(0, 8, 0, 0);
            Grid.SetRow(note, 5);
            wrap.Children.Add(note);

            return wrap;
        }

        private FrameworkElement BuildStatCards()
        {
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            // The row has four equal-width columns, one per card. Cards are placed by array index,
            // so the array order is the column order.
            for (int i = 0; i < 4; i++) { row.ColumnDefinitions.Add(new ColumnDefinition()); }

            // The value blocks are kept in fields so ApplyResult can change their text without
            // rebuilding the cards.
            _statOrders = MakeStat();
            _statProductive = MakeStat();
            _statPause = MakeStat();
            _statQty = MakeStat();

            Border[] cards =
            {
                FormKit.StatCard("الطلبيات المنجزة", _statOrders, "فترة التقرير", FormKit.SoftInfoBrush()),
                FormKit.StatCard("ساعات العمل", _statProductive, "مدد التشغيل الفعلية",
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 253, 245))),
                FormKit.StatCard("التوقف", _statPause, "شامل الراحة",
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 247, 237))),
                FormKit.StatCard("الكمية المقدرة", _statQty, "على الطلبيات المنجزة",
                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 243, 255))),
            };
            for (int i = 0; i < cards.Length; i++)
            {
                Grid.SetColumn(cards[i], i);
                row.Children.Add(cards[i]);
            }
            return row;
        }

        protected override ReportResultData LoadData(ReportQuery query, System.Threading.CancellationToken cancellationToken)
        {
            // The saved ids go to Build as parsed. Cancellation is checked only after Build
            // returns, so a cancel during the build shows up afterwards as the thrown exception,
            // and no bundle is returned.
            int workerId = ReportLookupBinding.ParseSavedId(query, KeyWorker);
            int productId = ReportLookupBinding.ParseSavedId(query, KeyProduct);
            WorkshopReportService.ReportResult report = new WorkshopReportService().Build(query.DateFrom, query.DateTo, workerId, productId);
            cancellationToken.ThrowIfCancellationRequested();
            ReportResultData bundle = new ReportResultData();
            bundle.Report = report;
            // The caption is stored with the data, so printing later describes the filters of this
            // load rather than the bar's current state.
            bundle.FilterText = BuildFilterText(query);
            return bundle;
        }

        protected override bool HasData(ReportResultData result)
        {
            // Returns true when either table has a row, so a result with orders but no worker
            // rows, or the reverse, still counts as data.
            return result != null && result.Report != null
                && ((result.Report.Workers != null && result.Report.Workers.Rows.Count > 0)
                    || (result.Report.Orders != null && result.Report.Orders.Rows.Count > 0));
        }

        protected override void ApplyResult(ReportQuery query, ReportResultData result)
        {
            WorkshopReportService.ReportResult report = result.Report;
            // Reset the per-worker filter before rebinding so no stale order view
            // can be carried into the new result.
            if (report.Orders != null) { report.Orders.DefaultView.RowFilter = string.Empty; }
            // Both grids bind to the tables' DefaultViews, the same objects that ApplyWorkerFilter
            // filters and ExportTable reads.
            _workersGrid.ItemsSource = report.Workers == null ? null : report.Workers.DefaultView;
            _ordersGrid.ItemsSource = report.Orders == null ? null : report.Orders.DefaultView;
            // With nothing selected, the orders grid is unfiltered and the detail title returns to
            // its prompt.
            _workersGrid.SelectedItem = null;

            _detailTitle.Text = "اختر سعاية لعرض طلباته";
            _statOrders.Text = report.OrdersCount.ToString(MelroliaFormats.Number);
            _statProductive.Text = report.ProductiveHours.ToString(MelroliaFormats.Hours);
            // Pause and break are shown side by side, not summed. For example, 1.5 and 0.5 render
            // as the two formatted values joined by " + " rather than as 2.
            _statPause.Text = report.PauseHours.ToString(MelroliaFormats.Hours) + " + "
                + report.BreakHours.ToString(MelroliaFormats.Hours);
            _statQty.Text = report.EstimatedQty.ToString(MelroliaFormats.Quantity);

            SetChips(ReportHelpers2.BuildHeaderChips(query, true));
            // The dates use invariant culture, so their digits and separators do not follow the
            // user's locale.
            SetDynamicTitle("تقرير إنجاز الورشة " + query.DateFrom.ToString(MelroliaFormats.Date, Inv)
                + " حتى " + query.DateTo.ToString(MelroliaFormats.Date, Inv));
        }

        private void OnWorkerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyWorkerFilter();
        }

        private void ApplyWorkerFilter()
        {
            // Tables come from LoadedResult rather than from the grid, and the method does nothing
            // until a result with an orders table is loaded.
            ReportResultData loaded = LoadedResult;
            DataTable orders = loaded == null || loaded.Report == null ? null : loaded.Report.Orders;
            if (orders == null) { return; }

            DataRowView worker = _workersGrid.SelectedItem as DataRowView;
            if (worker == null)
            {
                orders.DefaultView.RowFilter = string.Empty;
                _detailTitle.Text = "اختر سعاية لعرض طلباته";
                return;
            }

            // For worker id 7 this builds the DataView filter "<OrderWorkerKeyField> = 7". The
            // invariant formatting keeps the expression in plain digits.
            int workerId = Convert.ToInt32(worker[WorkshopReportService.WorkerIdField], Inv);
            orders.DefaultView.RowFilter = WorkshopReportService.OrderWorkerKeyField + " = " + workerId.ToString(Inv);
            _detailTitle.Text = "طلبيات " + Convert.ToString(worker[WorkshopReportService.WorkerNameField], Inv);
        }

        /// <summary>
        /// Invariant culture shared by every conversion and formatting call in this class.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static TextBlock MakeStat()
        {
            return new TextBlock { Text = "—" };
        }

        private static string BuildFilterText(ReportQuery query)
        {
            // The caption always starts with the date-range text. Worker and product parts follow
            // only when their saved id is above zero, all joined by a spaced bullet; a range plus
            // a worker gives two parts.
            List<string> w = new List<string>();
            w.Add(ReportHelpers2.BuildDateRangeCaption(query));
            if (ReportLookupBinding.ParseSavedId(query, KeyWorker) > 0)
            {
                w.Add("السعاية: " + ReportLookupBinding.ReadSavedChoice(query, KeyWorker));
            }
            if (ReportLookupBinding.ParseSavedId(query, KeyProduct) > 0)
            {
                w.Add("المنتج: " + ReportLookupBinding.ReadSavedChoice(query, KeyProduct));
            }
            return string.Join("  •  ", w);
        }

        /// <summary>
        /// Carries the export table and subtitle from BuildOutputRequest through the request's
        /// Payload to the print builder, which casts it back.
        /// </summary>
        private sealed class PrintPayload
        {
            public System.Data.DataTable Table;
            public string SubTitle;
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // Returns null until a result is loaded. Otherwise each export row becomes a
            // StatementRow, with TextField as its text, CodeField as Code, and every other column
            // set by field name with DBNull turned into null.
            ReportResultData loaded = LoadedResult;
            if (loaded == null || loaded.Report == null) { return null; }

            DataTable table = ExportTable(loaded);
            List<ExportColumn> columns = ReportColumns();
            List<StatementRow> rows = new List<StatementRow>();
            foreach (System.Data.DataRow row in table.Rows)
            {
                StatementRow line = new StatementRow(
                    string.Equals(ReportHelpers2.GetStringValue(row, SectionField), SummarySection, StringComparison.Ordinal)
                        ? StatementRowKind.Section : StatementRowKind.Item,
                    ReportHelpers2.GetStringValue(row, TextField));
                line.Code = ReportHelpers2.GetStringValue(row, CodeField);
                foreach (ExportColumn spec in columns)
                {
                    // Code and text already travel in the constructor and Code, so they are not
                    // set again.
                    if (spec.Field == CodeField || spec.Field == TextField) { continue; }
                    object value = row[spec.Field];
                    line.Set(spec.Field, value == DBNull.Value ? null : value);
                }
                rows.Add(line);
            }

            // Totals are requested for the eight columns left after removing code and text.
            List<ExportColumn> totals = columns.FindAll(delegate(ExportColumn spec) {
                return spec.Field != CodeField && spec.Field != TextField;
            });
            PrintPayload payload = new PrintPayload();
            payload.Table = table;
            payload.SubTitle = loaded.FilterText;

            // The two header strings are the same as the TextField and CodeField headers in
            // ReportColumns.
            return ReportHelpers2.BuildOutputRequest(ReportCode, ScreenTitle,
                LoadedQuery,
                "الاسم", "رقم السعاية",
                totals, rows, LoadedChips, payload);
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // Printing uses the payload table, not the statement rows. A missing payload or an
            // empty table throws, and the columns come from a freshly built ReportColumns list
            // with the same layout as the output request.
            return new DelegateReportPrintBuilder(delegate(ReportOutputRequest request, ReportPrintSettings settings) {
                PrintPayload payload = request.Payload as PrintPayload;
                if (payload == null || payload.Table == null || payload.Table.Rows.Count == 0)
                {
                    throw new InvalidOperationException("لا توجد نتائج للطباعة.");
                }
                return ReportHelpers2.CreateGridReport(new StandardGridPrintExportService.ReportContext
                {
                    Code = ReportCode,
                    Title = ScreenTitle,
                    SubTitle = payload.SubTitle,
                    ShowCurrencyNote = false,
                    FooterNote = EstimateNote,
                }, payload.Table, ReportColumns(), settings);
            });
        }

        private DataTable ExportTable(ReportResultData loaded)
        {
            // Builds eleven object columns: the section marker, the code, the text and the eight
            // printable fields. Each block opens with a SummarySection heading row followed by
            // RegularSection rows, and a block is skipped when its view is null or empty. Because
            // the orders view keeps the worker RowFilter, an export made after selecting a worker
            // holds only that worker's orders, under the matching heading.
            DataTable table = new DataTable("WorkshopReport");
            foreach (string column in new[] { SectionField, CodeField, TextField, "b1",
                WorkshopReportService.HoursField, WorkshopReportService.PauseField, WorkshopReportService.BreakField,
                "b5", "b6", WorkshopReportService.EndField, WorkshopReportService.FinishField })
            {
                table.Columns.Add(column, typeof(object));
            }

            DataView workers = loaded.Report.Workers == null ? null : loaded.Report.Workers.DefaultView;
            if (workers != null && workers.Count > 0)
            {
                table.Rows.Add(SummarySection, null, "أداء السعايا", null, null, null, null, null, null, null, null);
                foreach (DataRowView row in workers)
                {
                    // Worker rows put the formatted order count in b1, the estimated quantity in
                    // b5 and the formatted cost in b6, and leave End and Finish empty.
                    table.Rows.Add(
                        RegularSection, row[WorkshopReportService.WorkerCodeField],
                        row[WorkshopReportService.WorkerNameField],
                        Decimal(row[WorkshopReportService.OrdersField], MelroliaFormats.Number),
                        row[WorkshopReportService.HoursField],
                        row[WorkshopReportService.PauseField],
                        row[WorkshopReportService.BreakField],
                        row[WorkshopReportService.QtyField],
                        Decimal(row[WorkshopReportService.EstimatedCostField], MelroliaFormats.Quantity),
                        null, null);
                }
            }

            DataView orders = loaded.Report.Orders == null ? null : loaded.Report.Orders.DefaultView;
            if (orders != null && orders.Count > 0)
            {
                // The orders heading reuses the detail title and falls back to the prompt text
                // when BuildContent has not created it.
                table.Rows.Add(SummarySection, null, _detailTitle == null ? "اختر سعاية لعرض طلباته" : _detailTitle.Text,
                    null, null, null, null, null, null, null, null);
                foreach (DataRowView row in orders)
                {
                    // Order rows put the ordered quantity in b1, leave break empty, put the
                    // estimated quantity in b5 and the start value in b6, and pass End and Finish
                    // through Exported.
                    table.Rows.Add(
                        RegularSection, row[WorkshopReportService.OrderCodeField],
                        row[WorkshopReportService.OrderProductField],
                        row[WorkshopReportService.OrderQtyField],
                        row[WorkshopReportService.HoursField],
                        row[WorkshopReportService.PauseField],
                        null,
                        row[WorkshopReportService.QtyField],
                        row[WorkshopReportService.StartField],
                        Exported(row[WorkshopReportService.EndField]),
                        Exported(row[WorkshopReportService.FinishField]));
                }
            }
            return table;
        }

        private static List<ExportColumn> ReportColumns()
        {
            // Defines the print and export columns in display order. CodeField and TextField lead
            // the list and are handled separately in BuildOutputRequest, and only Number columns
            // carry a format pattern.
            return new List<ExportColumn>
            {
                Column(CodeField, "رقم السعاية", StandardGridPrintExportService.ColumnDataType.Text, 1.1f, null),
                Column(TextField, "الاسم", StandardGridPrintExportService.ColumnDataType.Text, 2.2f, null),
                Column("b1", "طلبات فعالة", StandardGridPrintExportService.ColumnDataType.Text, 1.0f, null),
                Column(WorkshopReportService.HoursField, "ساعات العمل", StandardGridPrintExportService.ColumnDataType.Number, 1.0f, "#,##0"),
                Column(WorkshopReportService.PauseField, "التوقف", StandardGridPrintExportService.ColumnDataType.Number, 0.8f, "#,##0"),
                Column(WorkshopReportService.BreakField, "الراحة", StandardGridPrintExportService.ColumnDataType.Number, 0.8f, "#,##0"),
                Column("b5", "الكمية المقدرة", StandardGridPrintExportService.ColumnDataType.Number, 1.0f, "#,##0.###"),
                Column("b6", "الكلفة المقدرة", StandardGridPrintExportService.ColumnDataType.Text, 1.3f, null),
                Column(WorkshopReportService.EndField, "نهاية العمل", StandardGridPrintExportService.ColumnDataType.Text, 1.4f, null),
                Column(WorkshopReportService.FinishField, "الإنجاز", StandardGridPrintExportService.ColumnDataType.Text, 1.4f, null)
            };
        }

        private static ExportColumn Column(string field, string header, StandardGridPrintExportService.ColumnDataType type,
            float width, string format)
        {
            // Text columns align Near and every other type aligns Far; for example, HoursField, a
            // Number column, is Far.
            return new ExportColumn(field, header, type, width, type == StandardGridPrintExportService.ColumnDataType.Text
                ? HorzAlignment.Near : HorzAlignment.Far, format);
        }

        private static string Decimal(object value, string format)
        {
            // Formats the value as invariant text with the given pattern, or returns an empty
            // string for null or DBNull.
            return value == null || value == DBNull.Value
                ? string.Empty : Convert.ToDecimal(value, Inv).ToString(format, Inv);
        }

        private static string Exported(object value)
        {
            // Only DateTime values are formatted; null, DBNull and any other type export as an
            // empty string.
            return value is DateTime ? ((DateTime)value).ToString(MelroliaFormats.DateTime, Inv) : string.Empty;
        }

        /// <summary>Caption of the fiscal-year filter; a hidden text, so it returns its own name.</summary>
        private static class ScreenPolicy
        {
            /// <summary>
            /// ConfigureFilters passes this value to UseFiscalYear.
            /// </summary>
            public static string DefaultActiveFiscalYear() => nameof(DefaultActiveFiscalYear);
        }
    }
}
