/*
 * Shows a paged, filterable report of item batches and their expiry state inside the shared report
 * surface, and prints or exports it. BuildQuery writes the filter controls into string choices on
 * the query, and ValidateQuery checks them. LoadData turns the choices into a typed filter and
 * fetches one page from the service, and ApplyResult pushes that page into the grid, the summary
 * cards and the paging footer. The base keeps the loaded query and result. ChangePage reuses them
 * and changes only the page number, and the output paths read them too. Print works from the
 * current page, while Excel export fetches every matching row on a background task. The cost
 * permission read during filter setup decides whether cost and value appear anywhere.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor;
using RalveDor.AppReports;
using RalveDor.AppReports.Inventory;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using ItemCatalog.Views;
using SalesStatements;
using ColumnDataType = RalveDor.AppReports.Common.StandardGridPrintExportService.ColumnDataType;
using ReportContext = RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext;
namespace App
{
    /// <summary>
    /// ExpiryReportState pairs the loaded page with the filter that produced it. The filter is kept
    /// so the full-range export can query again with the same settings.
    /// </summary>
    internal sealed class ItemExpiryBatchesScreen : ReportSurfaceBase<ExpiryReportState>
    {
        /// <summary>
        /// Parsing and formatting of query choices, file name timestamps and the paging and status
        /// texts use this culture, so stored choice strings read back the same whatever the user's
        /// locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// The base class gets this as the screen key. It is also passed as both identifiers to the
        /// cost-permission lookup and as the source tag in error reports.
        /// </summary>
        private const string ScreenKey = "FrmItemExpiryBatchesWpfHost";
        private const string ScreenTitle = "صلاحيات ودفعات الأصناف";
        /// <summary>
        /// These keys name the entries in the query's choices and toggles and in the saved filter
        /// state. BuildQuery writes them, and ValidateQuery and BuildFilter read them back.
        /// </summary>
        private const string KeySearch = "search";
        private const string KeyStatus = "status";
        private const string KeyAlertDays = "alertDays";
        private const string KeyPageSize = "pageSize";
        private const string KeyPage = "page";
        private const string KeyPositive = "positiveOnly";
        /// <summary>
        /// Called with the item ID when a row is double-clicked. When it is null, double-click does
        /// nothing.
        /// </summary>
        private readonly Action<int> _openItem;
        private TextBox _txtSearch;
        private TextBox _txtAlertDays;
        private TextBox _txtPageSize;
        private ComboBox _cmbStatus;
        private DataGrid _grid;
        private TextBlock _txtStatus;
        private TextBlock _txtPaging;
        private TextBlock _cardTotal;
        private TextBlock _cardNear;
        private TextBlock _cardExpired;
        private TextBlock _cardMissing;
        private TextBlock _cardValue;
        private Button _btnPrev;
        private Button _btnNext;
        /// <summary>
        /// This is false until ConfigureFilters sets it. BuildContent, BuildGridColumns,
        /// BuildTable, BuildPrintColumns and the export all read it to decide whether cost and
        /// value are shown.
        /// </summary>
        private bool _showCost;

        public ItemExpiryBatchesScreen(
            MelroliaReportHost owner, ReportPermissions permissions, Action<int> openItem)
            : base(owner, permissions, ScreenKey, ScreenTitle)
        {
            _openItem = openItem;
        }

        protected override string IdleTitle { get { return "الشاشة جاهزة"; } }
        protected override string NoDataTitle { get { return "لا توجد دفعات مطابقة للفلاتر الحالية"; } }
        protected override string NoDataHint
        {
            get { return "غيّر المستودع أو الفئة أو الحالة أو عدّ أيام التنبيه."; }
        }
        protected override string LoadFailedMessage { get { return "تعذر تحميل تقرير الصلاحيات."; } }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bool canViewCost, otherPermission;
            // Only the first out value is used. It decides, for the life of this screen instance,
            // whether the cost columns and the value card are created at all.
            MelroliaReportCostGuard.ReadScreenPermission(ScreenKey, ScreenKey, out canViewCost, out otherPermission);
            _showCost = canViewCost;

            _txtSearch = ReportHelpers2.CreateTextBox("بحث", "باسم الصنف أو الباركود", false);
            bar.AddCustomField("بحث", _txtSearch, 1.4, 200);

            // The store and category values come back in BuildFilter through query.StoreId() and
            // query.ItemCategoryId().
            bar.UseStore("المستودع", "كل المستودعات").UseItemCategory("الفئة", "كل الفئات");

            // Each item's key is a service status code. BuildQuery stores the selected key in the
            // query, and BuildRowStyle colours rows by the same codes. StatusAll is preselected.
            _cmbStatus = ReportHelpers2.CreateComboBox("الحالة", new[]
            {
                new LookupItem(ItemExpiryBatchesService.StatusAll, "كل الدفعات"),
                new LookupItem(ItemExpiryBatchesService.StatusNearExpiry, "اقتربت من الانتهاء"),
                new LookupItem(ItemExpiryBatchesService.StatusExpired, "منتهية"),
                new LookupItem(ItemExpiryBatchesService.StatusMissingExpiry, "بدون تاريخ انتهاء"),
                new LookupItem(ItemExpiryBatchesService.StatusHealthy, "صالحة"),
                new LookupItem(ItemExpiryBatchesService.StatusNoExpiry, "بدون صلاحية")
            }, ItemExpiryBatchesService.StatusAll);
            bar.AddCustomField("الحالة", _cmbStatus, 1, 170);

            _txtAlertDays = ReportHelpers2.CreateTextBox("أيام التنبيه", "عدد الأيام المسموح بها", true);
            // The default text is set before the saved state is applied further down. A saved
            // value therefore replaces it, and a screen with no saved value starts from the
            // service default.
            _txtAlertDays.Text = ItemExpiryBatchesService.DefaultAlertDays.ToString(Inv);
            bar.AddCustomField("أيام التنبيه", _txtAlertDays, 0.6, 120);

            _txtPageSize = ReportHelpers2.CreateTextBox("حجم الصفحة", "عدد الصفوف لكل صفحة", true);
            _txtPageSize.Text = ItemExpiryBatchesService.DefaultPageSize.ToString(Inv);
            bar.AddCustomField("حجم الصفحة", _txtPageSize, 0.6, 120);

            // The toggle defaults to on. BuildFilter also falls back to true when the query has no
            // value for it.
            bar.AddToggle(KeyPositive, "دفعات برصيد موجب فقط", true, "إخفاء الدفعات ذات الرصيد صفر أو السالب");
            // The handler copies the custom text boxes and the status combo into the query builder
            // each time a query is built from the bar.
            bar.QueryBuilding += BuildQuery;

            // Saved choices are restored only after every field exists and holds its default, so
            // restored values win. The positive-balance toggle is restored by the bar itself,
            // since it was registered with AddToggle.
            ReportFilterState state = bar.SavedState;
            ReportHelpers2.ApplyTextChoice(_txtSearch, state, KeySearch);
            ReportHelpers2.SelectComboChoice(_cmbStatus, state, KeyStatus);
            ReportHelpers2.ApplyTextChoice(_txtAlertDays, state, KeyAlertDays);
            ReportHelpers2.ApplyTextChoice(_txtPageSize, state, KeyPageSize);
        }

        /// <summary>
        /// Alert days must parse as an integer from 1 to 3650, and page size as an integer from 50
        /// to 1000. For example "30" passes, while "0", "5000" or "abc" fails. Search and status
        /// are not checked. The first failing field gets focus and its message is returned; null
        /// means the query may run.
        /// </summary>
        protected override string ValidateQuery(ReportQuery query)
        {
            int alert;
            if (!int.TryParse(query.Choice(KeyAlertDays, string.Empty),
                    NumberStyles.Integer, Inv, out alert) || alert < 1 || alert > 3650)
            {
                FocusTextForCorrection(_txtAlertDays);
                return "أيام التنبيه عدد صحيح بين 1 و3650.";
            }

            int pageSize;
            if (!int.TryParse(query.Choice(KeyPageSize, string.Empty),
                    NumberStyles.Integer, Inv, out pageSize) || pageSize < 50 || pageSize > 1000)
            {
                FocusTextForCorrection(_txtPageSize);
                return "حجم الصفحة عدد صحيح بين 50 و1000.";
            }
            return null;
        }

        /// <summary>
        /// نقل التركيز مع تحديد نص الحقل عند رفض التحقق.
        /// </summary>
        private static void FocusTextForCorrection(TextBox box)
        {
            // A null box is ignored, so the message is still returned even when there is no field
            // to focus.
            if (box == null)
            {
                return;
            }
            box.Focus();
            box.SelectAll();
        }

        protected override UIElement BuildContent()
        {
            // Children are docked in order: cards at the top, then the footer at the bottom. The
            // grid is added last, so LastChildFill gives it the remaining space. Adding the grid
            // earlier would stop it from filling.
            DockPanel root = new DockPanel { LastChildFill = true, Margin = new Thickness(10, 8, 10, 8) };

            // The column count matches the number of cards: four count cards, plus the value card
            // when cost is visible.
            UniformGrid cards = new UniformGrid
            {
                Columns = _showCost ? 5 : 4,
                Margin = new Thickness(0, 0, 0, 8)
            };
            DockPanel.SetDock(cards, Dock.Top);
            root.Children.Add(cards);
            // The order of these calls sets each card's colours, because AddCard picks its
            // gradient from how many children the panel already holds.
            _cardTotal = AddCard(cards, "إجمالي الدفعات", "0");
            _cardNear = AddCard(cards, "اقتربت من الانتهاء", "0");
            _cardExpired = AddCard(cards, "منتهية", "0");
            _cardMissing = AddCard(cards, "بدون تاريخ انتهاء", "0");
            if (_showCost)
            {
                _cardValue = AddCard(cards, "إجمالي القيمة", "0");
            }

            DockPanel footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            StackPanel paging = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(paging, Dock.Right);
            footer.Children.Add(paging);
            // Each button carries its step: -1 for previous and +1 for next. ChangePage clamps the
            // result to the existing pages.
            _btnPrev = PageButton("السابق", -1);
            _txtPaging = new TextBlock
            {
                Text = "صفحة 1 / 1",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0)
            };
            _btnNext = PageButton("التالي", 1);
            paging.Children.Add(_btnPrev);
            paging.Children.Add(_txtPaging);
            paging.Children.Add(_btnNext);
            // After a load this shows how many rows are on the page out of the total. It is empty
            // until then.
            _txtStatus = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush(Color.FromRgb(0x4E, 0x56, 0x65))
            };
            footer.Children.Add(_txtStatus);

            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                IsReadOnly = true,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                RowHeaderWidth = 0,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xDE, 0xE2, 0xE8)),
                BorderThickness = new Thickness(1),
                ToolTip = "نقر مزدوج لفتح كرت الصنف."
            };
            // The handler opens the selected row's item through the callback passed to the
            // constructor.
            _grid.MouseDoubleClick += GridRowOpened;
            _grid.RowStyle = BuildRowStyle();
            // Columns are bound by property name to ItemExpiryBatchRow objects, which ApplyResult
            // supplies as the ItemsSource.
            BuildGridColumns();
            root.Children.Add(_grid);

            // With no page yet, the footer reads "page 1 / 1" and both paging buttons are
            // disabled.
            ShowPageSummary(null);
            return root;
        }

        /// <summary>
        /// The cancellation token is checked only after LoadPage returns. A cancelled run still
        /// finishes the fetch, then throws instead of returning its result. The filter is returned
        /// with the page so the export can later reuse exactly what produced it.
        /// </summary>
        protected override ExpiryReportState LoadData(
            ReportQuery query, System.Threading.CancellationToken cancellationToken)
        {
            ItemExpiryBatchFilter filter = BuildFilter(query);
            ItemExpiryBatchesService service = new ItemExpiryBatchesService();
            ItemExpiryBatchPage page = service.LoadPage(filter);
            cancellationToken.ThrowIfCancellationRequested();
            return new ExpiryReportState
            {
                Page = page,
                Filter = filter
            };
        }

        /// <summary>
        /// Turns the string choices into a typed filter. When a choice fails to parse, TryParse
        /// leaves its value at 0. Missing choices fall back to the service defaults for alert days
        /// and page size, to StatusAll for status and to an empty search. The page is clamped to at
        /// least 0, so "-3" loads the first page.
        /// </summary>
        private static ItemExpiryBatchFilter BuildFilter(ReportQuery query)
        {
            int alert;
            int.TryParse(query.Choice(KeyAlertDays, ItemExpiryBatchesService.DefaultAlertDays.ToString(Inv)),
                NumberStyles.Integer, Inv, out alert);
            int pageSize;
            int.TryParse(query.Choice(KeyPageSize, ItemExpiryBatchesService.DefaultPageSize.ToString(Inv)),
                NumberStyles.Integer, Inv, out pageSize);
            int page;
            int.TryParse(query.Choice(KeyPage, "0"), NumberStyles.Integer, Inv, out page);
            return new ItemExpiryBatchFilter
            {
                SearchText = query.Choice(KeySearch, string.Empty) ?? string.Empty,
                StoreId = query.StoreId(),
                CategoryId = query.ItemCategoryId(),
                StatusCode = query.Choice(KeyStatus, ItemExpiryBatchesService.StatusAll)
                    ?? ItemExpiryBatchesService.StatusAll,
                AlertDays = alert,
                OnlyPositiveBalance = query.Toggle(KeyPositive, true),
                PageIndex = Math.Max(0, page),
                PageSize = pageSize
            };
        }

        /// <summary>
        /// A null result, a null page or a page with no rows all count as no data.
        /// </summary>
        protected override bool HasData(ExpiryReportState result)
        {
            return result != null && result.Page != null && result.Page.Rows.Count > 0;
        }

        /// <summary>
        /// The grid gets a list copy of the page's rows. The cards show the page's Summary counts.
        /// The status line compares this page's row count with TotalRows; for example, the first
        /// page of 250 rows at page size 100 shows 100 of 250.
        /// </summary>
        protected override void ApplyResult(ReportQuery query, ExpiryReportState result)
        {
            ItemExpiryBatchPage page = result.Page;
            _grid.ItemsSource = page.Rows.ToList();
            _cardTotal.Text = page.Summary.TotalBatches.ToString("N0");
            _cardNear.Text = page.Summary.NearExpiryBatches.ToString("N0");
            _cardExpired.Text = page.Summary.ExpiredBatches.ToString("N0");
            _cardMissing.Text = page.Summary.MissingExpiryBatches.ToString("N0");
            // The value card exists only when cost is visible, so its absence is how that case is
            // detected here.
            if (_cardValue != null)
            {
                _cardValue.Text = page.Summary.TotalValue.ToString("N2");
            }
            ShowPageSummary(page);
            _txtStatus.Text = page.Rows.Count == 0
                ? "لا توجد دفعات مطابقة"
                : string.Format(Inv, "{0} من {1} صف", page.Rows.Count, page.TotalRows);
            // Header chips are rebuilt from the query that produced this result.
            SetChips(ReportHelpers2.BuildHeaderChips(query, false));
        }

        /// <summary>
        /// Copies the control values into query choices, with captions that BuildOutputSubTitle
        /// later joins. An empty search and the all-statuses choice get empty captions, which are
        /// skipped there. Alert days always gets a caption.
        /// </summary>
        private void BuildQuery(ReportQueryBuilder builder)
        {
            string search = (_txtSearch.Text ?? string.Empty).Trim();
            builder.Choices[KeySearch] = search;
            builder.ChoiceCaptions[KeySearch] = search.Length == 0 ? string.Empty : "بحث: " + search;
            // If nothing is selected in the combo, the all-statuses item is used, so the choice is
            // never missing.
            LookupItem status = ReportHelpers2.GetSelectedLookupItem(_cmbStatus)
                ?? new LookupItem(ItemExpiryBatchesService.StatusAll, "كل الدفعات");
            builder.Choices[KeyStatus] = status.Key;
            builder.ChoiceCaptions[KeyStatus] = status.Key == ItemExpiryBatchesService.StatusAll
                ? string.Empty
                : "الحالة: " + status.Name;
            string alert = (_txtAlertDays.Text ?? string.Empty).Trim();
            builder.Choices[KeyAlertDays] = alert;
            builder.ChoiceCaptions[KeyAlertDays] = "أيام التنبيه: " + alert;
            // Page size is stored as the raw trimmed text with no caption. ValidateQuery checks
            // its range before any load.
            builder.Choices[KeyPageSize] = (_txtPageSize.Text ?? string.Empty).Trim();
            // A query built from the bar always starts at page 0. Only ChangePage sets another
            // page, and it does so on a copy of the loaded query.
            builder.Choices[KeyPage] = "0";
        }

        private Button PageButton(string text, int delta)
        {
            Button b = FormKit.OutlineActionButton(text, 90, false);
            b.Margin = new Thickness(4, 0, 4, 0);
            // The lambda captures this button's delta, so each button always moves by the same
            // step.
            b.Click += ((s, e) => ChangePage(delta));
            return b;
        }

        /// <summary>
        /// تنقّل بين صفحات الجلب الخادمي: يُعاد بناء الاستعلام الحالي مع تغيير
        /// قيمة الصفحة فقط.
        /// </summary>
        private async void ChangePage(int delta)
        {
            // ChangePage is an async void click handler, so any exception is caught here and
            // reported rather than leaving the handler.
            try
            {
                ReportQuery query = LoadedQuery;
                ExpiryReportState result = LoadedResult;
                // Paging is ignored before any result exists and while a load is in progress, so
                // repeated clicks do not start overlapping loads.
                if (query == null || result == null || result.Page == null || Controller.IsLoading)
                {
                    return;
                }
                // The page size is at least 1, so the division below never divides by zero.
                int pageSize = Math.Max(1, result.Page.PageSize);
                // This is the index of the last page, which is ceil(TotalRows / PageSize) - 1. For
                // example, 250 rows at size 100 give ceil(2.5) - 1 = 2. Zero rows give -1, which
                // is raised to 0.
                int last = Math.Max(0, (int)Math.Ceiling(result.Page.TotalRows / (double)pageSize) - 1);
                // The target is clamped to 0..last. Next on index 2 of the example stays at 2, and
                // Previous on index 0 stays at 0.
                int target = Math.Max(0, Math.Min(last, result.Page.PageIndex + delta));
                // When clamping leaves the page unchanged, no reload is started.
                if (target == result.Page.PageIndex)
                {
                    return;
                }
                // The new query is built from the loaded query, not from the filter bar, so bar
                // edits since the last run do not affect paging.
                ReportQueryBuilder builder = query.ToBuilder();
                builder.Choices[KeyPage] = target.ToString(Inv);
                // The continuation resumes on the captured context, which is the UI thread when
                // called from the click.
                await LoadQueryAsync(builder.Build()).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, "تعذر تغيير الصفحة.", ScreenKey, null,
                    MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Here last is a page count, not an index. For example, 250 rows at size 100 give 3, so
        /// page index 0 shows "1 / 3" and enables Next. Zero rows still give a count of 1, so the
        /// text reads "1 / 1" with both buttons disabled.
        /// </summary>
        private void ShowPageSummary(ItemExpiryBatchPage page)
        {
            int total = page == null ? 0 : page.TotalRows;
            int pageSize = page == null ? 1 : Math.Max(1, page.PageSize);
            int current = page == null ? 0 : page.PageIndex;
            int last = Math.Max(1, (int)Math.Ceiling(total / (double)pageSize));
            _txtPaging.Text = string.Format(Inv, "صفحة {0} / {1}", current + 1, last);
            _btnPrev.IsEnabled = page != null && current > 0;
            _btnNext.IsEnabled = page != null && current + 1 < last;
        }

        private void GridRowOpened(object sender, MouseButtonEventArgs e)
        {
            // The row comes from the grid's current selection. Rows with an ID of 0 or less are
            // not opened.
            ItemExpiryBatchRow row = _grid.SelectedItem as ItemExpiryBatchRow;
            if (row != null && row.ItemID > 0 && _openItem != null)
            {
                _openItem(row.ItemID);
            }
        }

        protected override bool CanRunOutput(ReportOutputAction action, out string message)
        {
            message = null;
            // Excel is diverted to the full-range export, which starts without being awaited.
            // Returning false declines the base output for this action. Every other action
            // continues to BuildOutputRequest, which uses the current page only.
            if (action == ReportOutputAction.Excel)
            {
                LoadForMaterializedExport();
                return false;
            }
            return true;
        }

        /// <summary>
        /// تصدير كامل النطاق المطابق للفلاتر (لا الصفحة الحالية فقط): تُجلب
        /// الصفوف على خيط خلفي ثم تُكتب صفاً لكل دفعة.
        /// </summary>
        private async void LoadForMaterializedExport()
        {
            // The export uses the filter stored with the last loaded result, not the current bar
            // values. It does nothing before a first load or while a load is running.
            ExpiryReportState result = LoadedResult;
            if (result == null || result.Filter == null || Controller.IsLoading)
            {
                return;
            }
            // Permission is checked before any dialog opens, so a user who cannot export never
            // reaches the file picker.
            if (!Permissions.CanExport)
            {
                ReportMessages.Warning(Owner, ReportText.ExportDeniedMessage,
                    ReportCatalog.ViewHistory);
                return;
            }
            MelroliaPrintChoiceResult choice = ExportDialogs.AskExportChoice(Owner,
                "صلاحيات الأصناف", ScreenTitle, null, MelroliaExportRange.None, MelroliaExportRange.CurrentPage);
            if (choice.IsCancelled)
            {
                return;
            }
            MelroliaExportFormat format = choice.Format;
            // The suggested file name carries a timestamp formatted with the invariant culture, so
            // its digits and separators do not depend on the user's locale.
            string outputPath = ExportDialogs.ShowSaveFileDialog(Owner, format, MelroliaFileNames.Export.Excel,
                "صلاحيات_الأصناف_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss", Inv) + MelroliaFileNames.Export.ExcelExt,
                null);
            // A null path means the save dialog was closed without a file, so nothing is fetched.
            if (outputPath == null)
            {
                return;
            }
            // A copy of the filter is handed to the background task, so the task never shares the
            // object held by the loaded result.
            ItemExpiryBatchFilter exportFilter = CloneReportFilter(result.Filter);
            // The shell busy indicator and the disabled filter bar stay on until the finally block
            // below.
            Shell.ShowBusy(string.Empty, false);
            Filters.SetBusy(true);
            try
            {
                // All matching rows are fetched on a thread-pool thread. The continuation comes
                // back to the UI thread before the file is written and IsClosed is read.
                List<ItemExpiryBatchRow> rows = await Task.Run(
                    () => new ItemExpiryBatchesService().LoadRowsForExport(exportFilter))
                    .ConfigureAwait(true);
                // The permission flag is read once into a local, so the header and every row use
                // the same decision.
                bool showCost = _showCost;
                using (ExportWriter writer = ExportWriter.Create(outputPath, format, QuoteField, ScreenTitle, null))
                {
                    // The header and each row must list the same columns in the same order: twelve
                    // fixed columns, then cost and value only when allowed, then notes.
                    List<string> headerColumns = new List<string>
                    {
                        "الصنف", "الباركود", "الفئة", "الوحدة", "المستودع", "الدفعة",
                        "الإنتاج", "الانتهاء", "أيام التنبيه", "الأيام المتبقية", "الحالة", "الرصيد"
                    };
                    if (showCost)
                    {
                        headerColumns.Add("الكلفة");
                        headerColumns.Add("القيمة");
                    }
                    headerColumns.Add("الملاحظات");
                    writer.WriteRow(headerColumns.ToArray(), false);
                    // Each batch row becomes one output line, with cost and value inserted at the
                    // same place as in the header.
                    foreach (ItemExpiryBatchRow row in rows)
                    {
                        List<string> rowValues = new List<string>
                        {
                            row.ItemName, row.Barcode, row.CategoryName, row.UnitName,
                            row.StoreName, row.BatchNo, row.ProductionDateText, row.ExpiryDateText,
                            row.ExpiryAlertDays.ToString(), row.DaysRemainingText, row.StatusText,
                            row.BalanceText
                        };
                        if (showCost)
                        {
                            rowValues.Add(row.UnitCostText);
                            rowValues.Add(row.TotalValueText);
                        }
                        rowValues.Add(row.Notes);
                        writer.WriteRow(rowValues.ToArray(), true);
                    }
                    // The writer is flushed before the using block disposes it.
                    await writer.FlushAsync().ConfigureAwait(true);
                }
                // The screen may have closed during the awaits, so the toast is shown only while
                // it is still open.
                if (!IsClosed)
                {
                    Shell.ShowToast(string.Format(Inv, "تم التصدير: {0} صف", rows.Count),
                        ReportChipTone.Success);
                }
            }
            catch (Exception ex)
            {
                // The failure is logged first, then shown to the user only if the screen is still
                // open.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting,
                    "Item expiry batches export failed.", ScreenKey, null, "تعذر تصدير النتائج.", null, null, null,
                    MelroliaErrorSeverity.Error);
                if (!IsClosed)
                {
                    ReportMessages.Error(Owner,
                        ReportText.ExportFailedMessage + Environment.NewLine
                        + MelroliaErrorHandling.ToUserFriendlyMessage(ex,
                            ReportText.ExportFailedMessage, MelroliaErrorCategory.Reporting),
                        ScreenTitle);
                }
            }
            finally
            {
                // Busy state is cleared only while the screen is still open.
                if (!IsClosed)
                {
                    Shell.HideBusy();
                    Filters.SetBusy(false);
                }
            }
        }

        /// <summary>
        /// نسخة مستقلة من فلتر الاستعلام تُستخدم من Task.Run فلا نشارك كائناً
        /// نشطاً مع الواجهة.
        /// </summary>
        private static ItemExpiryBatchFilter CloneReportFilter(ItemExpiryBatchFilter source)
        {
            // Every field is copied except PageIndex, which is set to 0. PageSize is kept as
            // loaded.
            return new ItemExpiryBatchFilter
            {
                SearchText = source.SearchText,
                StoreId = source.StoreId,
                CategoryId = source.CategoryId,
                ItemUnitId = source.ItemUnitId,
                StatusCode = source.StatusCode,
                AlertDays = source.AlertDays,
                OnlyPositiveBalance = source.OnlyPositiveBalance,
                PageIndex = 0,
                PageSize = source.PageSize
            };
        }

        /// <summary>
        /// Wraps the value in double quotes and doubles any quote inside it. For example, ab"c
        /// becomes "ab""c", and null becomes two quotes around nothing.
        /// </summary>
        private static string QuoteField(string value)
        {
            value = value ?? string.Empty;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // Without a loaded page there is nothing to output, so null is returned.
            ExpiryReportState result = LoadedResult;
            if (result == null || result.Page == null)
            {
                return null;
            }
            // صف واحد لكل دفعة، فيُبنى الجدول مباشرةً من صفوف الصفحة الحالية.
            DataTable table = BuildTable(result.Page, _showCost);
            // The item name column is left out of the column list because it is passed separately
            // to BuildStatementRows as the row field, together with its own header in
            // BuildOutputRequest.
            List<ExportColumn> columns = BuildPrintColumns().Where(delegate(ExportColumn r)
            {
                return r.Field != ItemExpiryBatchRow.FieldItemName;
            }).ToList();
            List<RalveDor.AppForms.WpfNative.Reports.StatementRow> lines = ReportHelpers2.BuildStatementRows(table,
                ItemExpiryBatchRow.FieldItemName, null, columns);
            return ReportHelpers2.BuildOutputRequest(ScreenKey, ScreenTitle,
                LoadedQuery, "الصنف", null, columns, lines,
                LoadedChips, new ReportOutputPayload
                {
                    Table = table,
                    SubTitle = BuildOutputSubTitle(LoadedQuery, result.Page)
                });
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // Printing renders through CreatePrintReport, which reads the payload attached by
            // BuildOutputRequest.
            return new DelegateReportPrintBuilder(CreatePrintReport, null);
        }

        private DevExpress.XtraReports.UI.XtraReport CreatePrintReport(
            ReportOutputRequest request, ReportPrintSettings settings)
        {
            ReportOutputPayload payload = request.Payload as ReportOutputPayload;
            // An empty or missing payload throws instead of producing an empty report.
            if (payload == null || payload.Table == null || payload.Table.Rows.Count == 0)
            {
                throw new InvalidOperationException("لا توجد بيانات للطباعة.");
            }
            // Print uses the full column list from BuildPrintColumns, including item name, laid
            // over the current page's table.
            return ReportHelpers2.CreateGridReport(new ReportContext
            {
                Code = ScreenKey,
                Title = ScreenTitle,
                SubTitle = payload.SubTitle,
                ShowCurrencyNote = false
            }, payload.Table, BuildPrintColumns(), settings);
        }

        /// <summary>
        /// Joins the non-empty choice captions and adds a page line. For example, page index 1 of
        /// 250 rows at size 100 gives "page 2 of 3, total 250" after the captions, all separated by
        /// dashes.
        /// </summary>
        private static string BuildOutputSubTitle(
            ReportQuery query, ItemExpiryBatchPage page)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, string> choice in query.ChoiceCaptions)
            {
                if (!string.IsNullOrWhiteSpace(choice.Value))
                {
                    parts.Add(choice.Value);
                }
            }
            // The page count is at least 1, and the page size is raised to 1 before dividing,
            // matching ShowPageSummary.
            int last = Math.Max(1, (int)Math.Ceiling(page.TotalRows / (double)Math.Max(1, page.PageSize)));
            parts.Add(string.Format(Inv, "الصفحة {0} من {1} — الإجمالي {2}",
                page.PageIndex + 1, last, page.TotalRows));
            return string.Join(" — ", parts);
        }

        /// <summary>
        /// Alert days is stored as int, and balance, cost and value as decimal, so print formats
        /// them as numbers. The dates and remaining days stay as display text.
        /// </summary>
        private static DataTable BuildTable(ItemExpiryBatchPage page, bool showCost)
        {
            DataTable table = new DataTable("صلاحيات الأصناف");
            table.Columns.Add(ItemExpiryBatchRow.FieldItemName, typeof(string));
            table.Columns.Add(ItemExpiryBatchRow.FieldBarcode, typeof(string));
            table.Columns.Add(ItemExpiryBatchRow.FieldCategory, typeof(string));
            table.Columns.Add(ItemExpiryBatchRow.FieldUnit, typeof(string));
            table.Columns.Add(ItemExpiryBatchRow.FieldStore, typeof(string));
            table.Columns.Add(ItemExpiryBatchRow.FieldBatch, typeof(string));
            table.Columns.Add(ItemExpiryBatchRow.FieldProduction, typeof(string));
            table.Columns.Add(ItemExpiryBatchRow.FieldExpiry, typeof(string));
            table.Columns.Add(ItemExpiryBatchRow.FieldAlert, typeof(int));
            table.Columns.Add(ItemExpiryBatchRow.FieldRemaining, typeof(string));
            table.Columns.Add(ItemExpiryBatchRow.FieldStatus, typeof(string));
            table.Columns.Add(ItemExpiryBatchRow.FieldBalance, typeof(decimal));
            table.Columns.Add(ItemExpiryBatchRow.FieldUnitCost, typeof(decimal));
            table.Columns.Add(ItemExpiryBatchRow.FieldTotalValue, typeof(decimal));
            table.Columns.Add(ItemExpiryBatchRow.FieldNotes, typeof(string));
            // The values are added in the same order as the columns above, because Rows.Add
            // matches them by position.
            foreach (ItemExpiryBatchRow row in page.Rows)
            {
                table.Rows.Add(
                    row.ItemName, row.Barcode, row.CategoryName, row.UnitName, row.StoreName,
                    row.BatchNo, row.ProductionDateText, row.ExpiryDateText, row.ExpiryAlertDays,
                    row.DaysRemainingText, row.StatusText, row.BalanceQty, row.UnitCost,
                    row.TotalValue, row.Notes);
            }
            // The cost columns are removed only after the rows are filled. Removing them earlier
            // would shift the positional values in Rows.Add.
            if (!showCost)
            {
                table.Columns.Remove(ItemExpiryBatchRow.FieldUnitCost);
                table.Columns.Remove(ItemExpiryBatchRow.FieldTotalValue);
            }
            return table;
        }

        /// <summary>
        /// أعمدة الطباعة — تُحذف أعمدة الكلفة والقيمة عند عدم السماح بعرض الكلفة.
        /// </summary>
        private List<ExportColumn> BuildPrintColumns()
        {
            // The field names match the BuildTable columns. When cost is hidden, both cost columns
            // are dropped here just as BuildTable drops them.
            List<ExportColumn> columns = AllPrintColumns();
            if (!_showCost)
            {
                columns.RemoveAll(delegate(ExportColumn r)
                {
                    return r.Field == ItemExpiryBatchRow.FieldUnitCost
                        || r.Field == ItemExpiryBatchRow.FieldTotalValue;
                });
            }
            return columns;
        }

        /// <summary>
        /// A new list is returned on every call, so BuildPrintColumns can remove entries without
        /// changing later calls.
        /// </summary>
        private static List<ExportColumn> AllPrintColumns()
        {
            return new List<ExportColumn>
            {
                Col(ItemExpiryBatchRow.FieldItemName, "الصنف", ColumnDataType.Text, 2.0f),
                Col(ItemExpiryBatchRow.FieldBarcode, "الباركود", ColumnDataType.Text, 1.1f),
                Col(ItemExpiryBatchRow.FieldCategory, "الفئة", ColumnDataType.Text, 1.1f),
                Col(ItemExpiryBatchRow.FieldUnit, "الوحدة", ColumnDataType.Text, 0.7f),
                Col(ItemExpiryBatchRow.FieldStore, "المستودع", ColumnDataType.Text, 1.0f),
                Col(ItemExpiryBatchRow.FieldBatch, "الدفعة", ColumnDataType.Text, 1.0f),
                Col(ItemExpiryBatchRow.FieldProduction, "الإنتاج", ColumnDataType.Text, 0.9f),
                Col(ItemExpiryBatchRow.FieldExpiry, "الانتهاء", ColumnDataType.Text, 0.9f),
                Col(ItemExpiryBatchRow.FieldAlert, "عدّ التنبيه", ColumnDataType.Integer, 0.6f),
                Col(ItemExpiryBatchRow.FieldRemaining, "الأيام المتبقية", ColumnDataType.Text, 0.6f),
                Col(ItemExpiryBatchRow.FieldStatus, "الحالة", ColumnDataType.Text, 1.0f),
                Col(ItemExpiryBatchRow.FieldBalance, "الرصيد", ColumnDataType.Number, 0.9f, "N2"),
                Col(ItemExpiryBatchRow.FieldUnitCost, "الكلفة", ColumnDataType.Amount, 0.9f, "N2"),
                Col(ItemExpiryBatchRow.FieldTotalValue, "القيمة", ColumnDataType.Amount, 1.0f, "N2"),
                Col(ItemExpiryBatchRow.FieldNotes, "الملاحظات", ColumnDataType.Text, 1.4f)
            };
        }

        private static ExportColumn Col(string field, string header, ColumnDataType dataType, float width,
            string format = null)
        {
            DevExpress.Utils.HorzAlignment alignment;
            // Integer columns are centred and text columns are near-aligned. Every other type,
            // which here means Number and Amount, is far-aligned.
            switch (dataType)
            {
                case ColumnDataType.Integer:
                    alignment = DevExpress.Utils.HorzAlignment.Center;
                    break;
                case ColumnDataType.Text:
                    alignment = DevExpress.Utils.HorzAlignment.Near;
                    break;
                default:
                    alignment = DevExpress.Utils.HorzAlignment.Far;
                    break;
            }
            return new ExportColumn(field, header, dataType, width, alignment, format);
        }

        private void BuildGridColumns()
        {
            // The first and last columns get layout roles from FormKit. AddTextColumn returns each
            // column so these calls can use it.
            FormKit.ApplyColumnRole(_grid,
                AddTextColumn(ItemExpiryBatchRow.FieldItemName, "الصنف", 210), MelroliaColumnRole.PrimaryText, 210);
            AddTextColumn(ItemExpiryBatchRow.FieldBarcode, "الباركود", 120);
            AddTextColumn(ItemExpiryBatchRow.FieldCategory, "الفئة", 140);
            AddTextColumn(ItemExpiryBatchRow.FieldUnit, "الوحدة", 90);
            AddTextColumn(ItemExpiryBatchRow.FieldStore, "المستودع", 120);
            AddTextColumn(ItemExpiryBatchRow.FieldBatch, "الدفعة", 130);
            AddTextColumn(ItemExpiryBatchRow.FieldProduction, "الإنتاج", 95);
            AddTextColumn(ItemExpiryBatchRow.FieldExpiry, "الانتهاء", 95);
            AddTextColumn(ItemExpiryBatchRow.FieldAlert, "عدّ التنبيه", 80);
            AddTextColumn(ItemExpiryBatchRow.FieldRemaining, "الأيام المتبقية", 75);
            AddTextColumn(ItemExpiryBatchRow.FieldStatus, "الحالة", 130);
            // Balance, cost and value are bound to the row's preformatted text properties, while
            // print and table output use the numeric fields.
            AddTextColumn(nameof(ItemExpiryBatchRow.BalanceText), "الرصيد", 90);
            if (_showCost)
            {
                AddTextColumn(nameof(ItemExpiryBatchRow.UnitCostText), "الكلفة", 90);
                AddTextColumn(nameof(ItemExpiryBatchRow.TotalValueText), "القيمة", 100);
            }
            FormKit.ApplyColumnRole(_grid,
                AddTextColumn(ItemExpiryBatchRow.FieldNotes, "الملاحظات", 170), MelroliaColumnRole.Description, 170);
        }

        private DataGridTextColumn AddTextColumn(string binding, string header, double width)
        {
            DataGridTextColumn column = new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(binding),
                Width = new DataGridLength(width)
            };
            // Columns are added in call order, so the order of BuildGridColumns is the grid's
            // column order.
            _grid.Columns.Add(column);
            return column;
        }

        private static Style BuildRowStyle()
        {
            // Rows whose status is healthy, or any code without a trigger, keep the default
            // background.
            Style style = new Style(typeof(DataGridRow));
            // لون تحذيري بسيط حسب الحالة.
            AddStatusTrigger(style, ItemExpiryBatchesService.StatusExpired, Color.FromRgb(0xFF, 0xEB, 0xEE));
            AddStatusTrigger(style, ItemExpiryBatchesService.StatusNearExpiry, Color.FromRgb(0xFF, 0xF8, 0xE1));
            AddStatusTrigger(style, ItemExpiryBatchesService.StatusMissingExpiry, Color.FromRgb(0xEE, 0xF2, 0xFF));
            AddStatusTrigger(style, ItemExpiryBatchesService.StatusNoExpiry, Color.FromRgb(0xF3, 0xF4, 0xF6));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0, 2, 0, 2)));
            return style;
        }

        private static void AddStatusTrigger(Style style, string statusCode, Color color)
        {
            // The trigger fires when the row's status code property equals the given code, and
            // then replaces the row background.
            DataTrigger trigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding(ItemExpiryBatchRow.FieldStatusCode),
                Value = statusCode
            };
            trigger.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush(color)));
            style.Triggers.Add(trigger);
        }

        private static TextBlock AddCard(Panel parent, string title, string initialValue)
        {
            Color start, end;
            // The panel's child count before this card is added picks the colours. The first card
            // sees 0 and takes the default branch, and each later call moves one case down.
            // Changing the call order in BuildContent changes which card gets which colours.
            switch (parent.Children.Count)
            {
                case 1: // القريبة من الانتهاء
                    start = Color.FromRgb(0xF5, 0x9E, 0x0B);
                    end = Color.FromRgb(0xD9, 0x77, 0x06);
                    break;
                case 2: // منتهية
                    start = Color.FromRgb(0xEF, 0x44, 0x44);
                    end = Color.FromRgb(0xB9, 0x1C, 0x1C);
                    break;
                case 3: // بلا تاريخ انتهاء
                    start = Color.FromRgb(0x63, 0x66, 0xF1);
                    end = Color.FromRgb(0x43, 0x38, 0xCA);
                    break;
                case 4: // إجمالي القيمة
                    start = Color.FromRgb(0x10, 0xB9, 0x81);
                    end = Color.FromRgb(0x05, 0x96, 0x69);
                    break;
                default: // إجمالي الدفعات
                    start = Color.FromRgb(0x25, 0x63, 0xEB);
                    end = Color.FromRgb(0x1E, 0x40, 0xAF);
                    break;
            }
            Border card = new Border
            {
                Background = new LinearGradientBrush(start, end, 0),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x4B, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(4),
                Padding = new Thickness(12, 8, 12, 8),
                MinHeight = 64
            };
            StackPanel content = new StackPanel();
            card.Child = content;
            content.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Left
            });
            TextBlock value = ReportHelpers2.CreateTextBlock(initialValue);
            value.FontSize = 21;
            value.FontWeight = FontWeights.Bold;
            value.Foreground = Brushes.White;
            value.Margin = new Thickness(0, 4, 0, 0);
            content.Children.Add(value);
            // Only the value TextBlock is returned. ApplyResult updates that text, while the title
            // stays fixed.
            parent.Children.Add(card);
            return value;
        }

        /// <summary>
        /// BuildOutputRequest creates this payload and CreatePrintReport reads it back from
        /// request.Payload. It carries the current page's table and the subtitle between them.
        /// </summary>
        private sealed class ReportOutputPayload
        {
            public DataTable Table;
            public string SubTitle;
        }
    }
}
