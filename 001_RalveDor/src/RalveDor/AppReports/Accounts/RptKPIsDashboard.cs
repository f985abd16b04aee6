/*
 * Shows a right-to-left financial KPI dashboard that loads one DataTable of indicators for a date
 * range and presents it as six summary cards, a sortable grid, four charts, and print or export
 * output. When the form is first shown, and on each load click, LoadKpisAsync checks the dates,
 * builds the table on a worker thread through DashboardFinancialConsistencyService, and passes it
 * to BindKpiResult on the UI thread. BindKpiResult stores the table in _kpiTable, binds the grid
 * and refreshes the cards and charts, which find their rows by KpiName text. Print and export work
 * from the last bound result. Theme, chart and grid setup run once in the constructor, after
 * InitializeComponent has created the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraSplashScreen;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// The controls are declared at the bottom of the class and built by InitializeComponent. Every
    /// method here runs on the UI thread except the table build inside LoadKpisAsync's Task.Run.
    /// </summary>
    public class RptKPIsDashboard : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Shared print and PDF export helper. One instance serves every print or export click, and
        /// each call gets a fresh context, data table and column list.
        /// </summary>
        private readonly StandardGridPrintExportService _printExport = new StandardGridPrintExportService();

        /// <summary>
        /// Six shades of the main brand color, used in order as fills for the six summary cards and
        /// reused as point colors in the bar and doughnut charts.
        /// </summary>
        private static readonly Color BrandPrimary = Color.FromArgb(92, 107, 250);
        private static readonly Color BrandPrimary2 = Color.FromArgb(97, 112, 252);
        private static readonly Color BrandPrimary3 = Color.FromArgb(88, 103, 247);
        private static readonly Color BrandPrimary4 = Color.FromArgb(84, 100, 245);
        private static readonly Color BrandPrimary5 = Color.FromArgb(79, 98, 238);
        private static readonly Color BrandPrimary6 = Color.FromArgb(74, 92, 232);

        /// <summary>
        /// Secondary palette used as chart point colors, so neighboring bars in one chart stay
        /// distinguishable.
        /// </summary>
        private static readonly Color BrandAccent = Color.FromArgb(83, 222, 224);
        private static readonly Color BrandMint = Color.FromArgb(111, 210, 170);
        private static readonly Color BrandLight = Color.FromArgb(164, 174, 255);
        private static readonly Color BrandMuted = Color.FromArgb(214, 218, 233);

        /// <summary>
        /// Neutral page, border and text colors shared by panels, labels, tab headers and grid
        /// rows.
        /// </summary>
        private static readonly Color PageBack = Color.FromArgb(246, 247, 251);
        private static readonly Color CardBorder = Color.FromArgb(230, 233, 241);
        private static readonly Color TextMain = Color.FromArgb(32, 39, 64);
        private static readonly Color TextSoft = Color.FromArgb(92, 99, 120);

        private static readonly Color Danger = Color.FromArgb(230, 92, 92);

        /// <summary>
        /// Handle of the loading overlay over the grid, or null when none is showing. LoadKpisAsync
        /// sets it, and only CloseOverlay clears it.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// Cancellation source of the most recent load. A new load cancels the previous source
        /// before replacing it, and form closing cancels the current one.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Last table passed to BindKpiResult, or null after a failed load. Print and PDF export
        /// read it and refuse to run when it has no rows.
        /// </summary>
        private DataTable _kpiTable;

        /// <summary>
        /// Order matters: InitializeComponent must create the date editors, panels, charts and grid
        /// before the date range, theme and grid columns are applied to them. No data is loaded
        /// here; the first load waits for OnShown.
        /// </summary>
        public RptKPIsDashboard()
        {
            InitializeComponent();

            // Fills both date editors with the default range from the shared guard helper, so the
            // first automatic load has dates to read.
            MelroliaReportDateGuard.ApplyDefaultRange(TxtDateFrom, TxtDateTo);

            ApplyModernTheme();
            ConfigureCharts();
            ConfigureGrid();
        }

        /// <summary>
        /// Starts the first load once the form is on screen. It is skipped in the designer, so the
        /// design surface never queries data.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (this.DesignMode) return;
            // BeginInvoke queues the load behind the current message, letting the form finish
            // showing first. The async lambda becomes an async void delegate, and LoadKpisAsync
            // catches load failures inside its own try block.
            BeginInvoke(new Action(async () => await LoadKpisAsync()));
        }

        #region Theme

        /// <summary>
        /// Layers colors and fonts over the designer defaults. Filters, grid and chart cards get
        /// white fills with borders, the six KPI cards get solid accent fills, buttons get the
        /// brand fill, and section labels are set bold.
        /// </summary>
        private void ApplyModernTheme()
        {
            BackColor = PageBack;
            panelMain.BackColor = PageBack;

            StylePanel(cardFilters);
            StylePanel(cardGrid);

            StylePanel(cardChartProfitability);
            StylePanel(cardChartWorkingCapital);
            StylePanel(cardChartCashFlow);
            StylePanel(cardChartLiquidity);

            StylePanel(cardGrossMargin, BrandPrimary);
            StylePanel(cardNetMargin, BrandPrimary2);
            StylePanel(cardCollectionDays, BrandPrimary3);
            StylePanel(cardCashCycle, BrandPrimary4);
            StylePanel(cardOperatingCash, BrandPrimary5);
            StylePanel(cardEndingCash, BrandPrimary6);

            StyleButton(BtnLoad);
            StyleButton(BtnPrint);
            StyleButton(BtnExport);
            StyleButton(BtnExit);
            // Overrides the brand fill that StyleButton has just set, so this line must stay after
            // StyleButton(BtnExit).
            BtnExit.Appearance.BackColor = Color.FromArgb(126, 138, 168);
            BtnExit.Appearance.Options.UseBackColor = true;

            lblTitle.Appearance.ForeColor = BrandPrimary;
            lblSubtitle.Appearance.ForeColor = TextSoft;
            lblFootnote.Appearance.ForeColor = TextSoft;
            lblPeriodInfo.Appearance.ForeColor = TextSoft;

            // Null entries are skipped, so the loop still runs if a label is absent.
            foreach (var label in new[] { lblFilterFrom, lblFilterTo, lblChartProfitability, lblChartWorkingCapital, lblChartCashFlow, lblChartLiquidity, lblGridTitle })
            {
                if (label == null) continue;
                label.Appearance.ForeColor = TextMain;
                label.Appearance.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
                label.Appearance.Options.UseForeColor = true;
                label.Appearance.Options.UseFont = true;
            }

            ApplyTabAppearance();
        }

        /// <summary>
        /// Styles the tab control that hosts the grid and chart pages. Active headers use the brand
        /// color and a slightly larger font than inactive ones, and the headers sit on the
        /// control's right edge.
        /// </summary>
        private void ApplyTabAppearance()
        {
            if (tabMainContent == null) return;

            tabMainContent.Appearance.BackColor = PageBack;
            tabMainContent.Appearance.Options.UseBackColor = true;

            tabMainContent.AppearancePage.Header.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
            tabMainContent.AppearancePage.Header.ForeColor = TextSoft;
            tabMainContent.AppearancePage.Header.Options.UseFont = true;
            tabMainContent.AppearancePage.Header.Options.UseForeColor = true;

            tabMainContent.AppearancePage.HeaderActive.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            tabMainContent.AppearancePage.HeaderActive.ForeColor = BrandPrimary;
            tabMainContent.AppearancePage.HeaderActive.Options.UseFont = true;
            tabMainContent.AppearancePage.HeaderActive.Options.UseForeColor = true;

            tabMainContent.AppearancePage.PageClient.BackColor = PageBack;
            tabMainContent.AppearancePage.PageClient.Options.UseBackColor = true;

            tabMainContent.HeaderLocation = DevExpress.XtraTab.TabHeaderLocation.Right;
        }

        /// <summary>
        /// Neutral card look: white fill with a thin simple border. Each Use* option flag is set
        /// next to its value because DevExpress appearance values apply only when their flag is on.
        /// </summary>
        private void StylePanel(PanelControl panel)
        {
            if (panel == null) return;
            panel.Appearance.BackColor = Color.White;
            panel.Appearance.BorderColor = CardBorder;
            panel.Appearance.Options.UseBackColor = true;
            panel.Appearance.Options.UseBorderColor = true;
            panel.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
        }

        /// <summary>
        /// Accent card look for the KPI summary cards. Fill and border both take the accent color
        /// and the border is removed, so the card shows as one solid block behind its white labels.
        /// </summary>
        private void StylePanel(PanelControl panel, Color accent)
        {
            if (panel == null) return;
            panel.Appearance.BackColor = accent;
            panel.Appearance.BorderColor = accent;
            panel.Appearance.Options.UseBackColor = true;
            panel.Appearance.Options.UseBorderColor = true;
            panel.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
        }

        /// <summary>
        /// Gives action buttons the brand fill with white bold text. AllowFocus is off, so a click
        /// does not take focus away from the date editors or the grid.
        /// </summary>
        private void StyleButton(SimpleButton button)
        {
            if (button == null) return;
            button.AllowFocus = false;
            button.Appearance.BackColor = BrandPrimary;
            button.Appearance.ForeColor = Color.White;
            button.Appearance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            button.Appearance.Options.UseBackColor = true;
            button.Appearance.Options.UseForeColor = true;
            button.Appearance.Options.UseFont = true;
        }

        #endregion

        #region Configuration (charts + grid)

        /// <summary>
        /// Resets all four charts to one base style. Series are added later, on each bind, by the
        /// Update*Chart methods.
        /// </summary>
        private void ConfigureCharts()
        {
            this.StyleChart(chartProfitability);
            this.StyleChart(chartWorkingCapital);
            this.StyleChart(chartCashFlow);
            this.StyleChart(chartLiquidity);
        }

        /// <summary>
        /// Clears any designer series and titles, hides the border and crosshair, and sets a bold
        /// left-to-right legend. The per-chart update methods later set legend visibility for their
        /// own chart.
        /// </summary>
        private void StyleChart(ChartControl chartControl)
        {
            if (chartControl == null) return;

            chartControl.BorderOptions.Visibility = DevExpress.Utils.DefaultBoolean.False;
            chartControl.BackColor = Color.White;
            chartControl.Series.Clear();
            chartControl.Titles.Clear();
            chartControl.CrosshairEnabled = DevExpress.Utils.DefaultBoolean.False;

            chartControl.Legend.Visibility = DevExpress.Utils.DefaultBoolean.True;
            chartControl.Legend.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            chartControl.Legend.Direction = DevExpress.XtraCharts.LegendDirection.LeftToRight;
        }

        /// <summary>
        /// Builds the grid's seven visible columns by hand. FieldNames must match column names in
        /// the table returned by the KPI service, except RowNo, which is unbound and filled by
        /// Gv_CustomUnboundColumnData. Nothing changes when the main view is not a GridView.
        /// </summary>
        private void ConfigureGrid()
        {
            if (!(Gc.MainView is GridView gv)) return;

            // BeginUpdate and EndUpdate batch all column and option changes into one redraw, so
            // the closing EndUpdate must always be reached.
            gv.BeginUpdate();

            gv.Columns.Clear();

            gv.OptionsBehavior.ReadOnly = true;
            gv.OptionsView.ShowGroupPanel = false;
            gv.OptionsView.ColumnAutoWidth = false;
            gv.OptionsView.ShowIndicator = false;
            gv.OptionsView.EnableAppearanceEvenRow = true;
            gv.OptionsView.EnableAppearanceOddRow = true;
            gv.OptionsSelection.EnableAppearanceFocusedCell = false;
            gv.OptionsCustomization.AllowFilter = false;
            gv.OptionsCustomization.AllowSort = true;

            gv.Appearance.HeaderPanel.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            gv.Appearance.HeaderPanel.ForeColor = TextMain;
            gv.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            gv.Appearance.Row.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            gv.Appearance.Row.ForeColor = TextMain;
            gv.Appearance.EvenRow.BackColor = Color.FromArgb(250, 251, 255);
            gv.Appearance.OddRow.BackColor = Color.White;
            gv.Appearance.FocusedRow.BackColor = Color.FromArgb(237, 241, 255);
            gv.Appearance.FocusedRow.ForeColor = TextMain;

            // Unbound integer column. The data table has no matching field, so its values come
            // only from the CustomUnboundColumnData handler.
            var col1 = gv.Columns.AddVisible("RowNo", "♯");
            col1.UnboundType = UnboundColumnType.Integer;
            col1.VisibleIndex = 0;
            col1.Width = 45;
            col1.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            var col2 = gv.Columns.AddVisible("KpiCategory", "تصنيف المؤشر");
            col2.Width = 115;
            col2.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            var col3 = gv.Columns.AddVisible("KpiName", "المؤشر المالي");
            col3.Width = 185;
            col3.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;

            var col4 = gv.Columns.AddVisible("ValueText", "القيمة");
            col4.Width = 115;
            col4.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

            var col5 = gv.Columns.AddVisible("DisplayFormat", "شكل العرض");
            col5.Width = 165;
            col5.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            var col6 = gv.Columns.AddVisible("StatusText", "الحالة");
            col6.Width = 85;
            col6.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            var col7 = gv.Columns.AddVisible("ActionText", "الإجراء المقترح");
            col7.Width = 320;
            col7.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;

            // Removing each handler before adding it keeps a single subscription if ConfigureGrid
            // runs again, so each handler fires once per row.
            gv.CustomUnboundColumnData -= Gv_CustomUnboundColumnData;
            gv.CustomUnboundColumnData += Gv_CustomUnboundColumnData;

            gv.RowStyle -= Gv_RowStyle;
            gv.RowStyle += Gv_RowStyle;

            gv.EndUpdate();
        }

        /// <summary>
        /// Supplies RowNo as the data-source row index plus one, so numbering follows the table's
        /// order, not the sorted order on screen. Example: the table's first row shows 1 even when
        /// sorting moves it to the bottom. Only reads are handled; writes to the column are
        /// ignored.
        /// </summary>
        private void Gv_CustomUnboundColumnData(object sender, CustomColumnDataEventArgs e)
        {
            if (e.Column.FieldName == "RowNo" && e.IsGetData)
                e.Value = e.ListSourceRowIndex + 1;
        }

        /// <summary>
        /// Colors each data row by its status text first and, when the status matches none of the
        /// listed values, by its category text. Negative row handles belong to group or other
        /// special rows and are left unstyled.
        /// </summary>
        private void Gv_RowStyle(object sender, RowStyleEventArgs e)
        {
            if (!(sender is GridView gridView) || e.RowHandle < 0) return;

            // Convert.ToString turns DBNull or a null cell into an empty string, so the
            // comparisons below never see null.
            string status = Convert.ToString(gridView.GetRowCellValue(e.RowHandle, "StatusText")) ?? string.Empty;
            string category = Convert.ToString(gridView.GetRowCellValue(e.RowHandle, "KpiCategory")) ?? string.Empty;

            // Green tint for the first status value, amber for the second, red with bold text for
            // either of the two alert values, and grey for the unavailable value.
            if (status == "جيد")
            {
                e.Appearance.BackColor = Color.FromArgb(233, 246, 236);
                e.Appearance.ForeColor = Color.FromArgb(24, 89, 45);
            }
            else if (status == "راقب")
            {
                e.Appearance.BackColor = Color.FromArgb(255, 248, 220);
                e.Appearance.ForeColor = Color.FromArgb(125, 90, 10);
            }
            else if (status == "تنبيه" || status == "ضعيف")
            {
                e.Appearance.BackColor = Color.FromArgb(255, 236, 236);
                e.Appearance.ForeColor = Color.FromArgb(146, 32, 32);
                e.Appearance.Font = new Font(e.Appearance.Font, FontStyle.Bold);
            }
            else if (status == "غير متاح")
            {
                e.Appearance.BackColor = Color.FromArgb(243, 244, 246);
                e.Appearance.ForeColor = TextSoft;
            }
            else
            {
                // Fallback for rows with any other status: a light tint chosen by category text,
                // with white for any category not listed.
                if (category == "ربحية")
                    e.Appearance.BackColor = Color.FromArgb(240, 245, 255);
                else if (category == "السيولة")
                    e.Appearance.BackColor = Color.FromArgb(243, 251, 250);
                else if (category == "الربحية")
                    e.Appearance.BackColor = Color.FromArgb(248, 250, 255);
                else
                    e.Appearance.BackColor = Color.White;
            }

            // HighPriority makes these colors win over the even, odd and focused-row appearances
            // set in ConfigureGrid.
            e.HighPriority = true;
        }

        #endregion

        #region Data loading

        /// <summary>
        /// Loads the KPI table for the chosen dates and binds it. It rejects a reversed range,
        /// cancels any earlier load, disables the inputs, shows the overlay, builds the table off
        /// the UI thread and binds the result on return. Cancellation ends silently; any other
        /// failure is logged, reported and followed by an empty bind. The finally block always
        /// removes the overlay and re-enables the inputs.
        /// </summary>
        private async Task LoadKpisAsync()
        {
            // Only the date part is used, so a time component in the editors does not affect the
            // range, and equal dates give a one-day range.
            DateTime d1 = TxtDateFrom.DateTime.Date;
            DateTime d2 = TxtDateTo.DateTime.Date;

            if (d2 < d1)
            {
                MessageBox.Show(this, "تاريخ النهاية لا يمكن أن يكون قبل تاريخ البداية.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Cancels the token of an earlier load still in progress. That load then drops its
            // result at its post-await check and does not bind stale data.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;

            // Disabling the load button and date editors keeps the dates fixed while the table is
            // built; the finally block turns them back on.
            SetUiEnabled(false);
            lblPeriodInfo.Text = "فترة اللوحة: " + MelroliaFormats.FormatDate(d1) + " إلى " + MelroliaFormats.FormatDate(d2);

            try
            {
                // Can return null when the grid cannot host an overlay yet; CloseOverlay handles
                // that case.
                _overlay = ShowOverlay(Gc);

                // Builds the table on a thread-pool thread so the form stays responsive. Only the
                // captured d1, d2 and ct are used inside, and no control is touched from this
                // thread.
                DataTable result = await Task.Run(() =>
                {
                    // Returns early if this load was superseded before the worker started.
                    ct.ThrowIfCancellationRequested();

                    var builder = new DashboardFinancialConsistencyService(7);
                    return builder.BuildKpiTable(d1, d2, 0, true);
                }, ct);

                // Checked again after the await. If a newer load or form closing cancelled this
                // one while the table was being built, the result is dropped and does not
                // overwrite the newer state.
                ct.ThrowIfCancellationRequested();

                BindKpiResult(result);
            }
            catch (OperationCanceledException)
            {
                // silent
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "LoadKpis", "r040_KPIs_Dashboard", null, "KPI dashboard load failed", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    this,
                    "حدث خطأ أثناء بناء اللوحة الإحصائية الداخلية.\r\nسيتم تسجيل الخطأ في نظام الأخطاء الداخلي.",
                    "خطأ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                // Clears the grid, cards and charts and sets the failure footnote, so values from
                // an earlier load are not left on screen after an error.
                BindKpiResult(null, showFallbackMessage: true);
            }
            finally
            {
                CloseOverlay();
                SetUiEnabled(true);
            }
        }

        /// <summary>
        /// Bind step used for both success and failure. It stores the table, rebinds the grid,
        /// rebuilds sorting, then refreshes cards, charts and footnote. A null source is accepted,
        /// and every lookup below treats null or empty as no data.
        /// </summary>
        private void BindKpiResult(DataTable source, bool showFallbackMessage = false)
        {
            _kpiTable = source;

            Gc.DataSource = source;

            if (Gc.MainView is GridView gv)
            {
                // NumericValue and SortOrder are hidden whenever the view holds a column with that
                // name, so only the seven configured columns stay visible.
                if (gv.Columns["NumericValue"] != null)
                    gv.Columns["NumericValue"].Visible = false;
                if (gv.Columns["SortOrder"] != null)
                    gv.Columns["SortOrder"].Visible = false;
                // Sorting is rebuilt on each bind. Setting StatusText's SortOrder adds it as the
                // first sort key, then SortOrder is added as the second, so rows group by status
                // text and follow the SortOrder value within each status.
                gv.SortInfo.Clear();

                if (gv.Columns["StatusText"] != null)
                    gv.Columns["StatusText"].SortOrder = DevExpress.Data.ColumnSortOrder.Ascending;
                if (gv.Columns["SortOrder"] != null)
                    gv.SortInfo.Add(gv.Columns["SortOrder"], DevExpress.Data.ColumnSortOrder.Ascending);

                // Fits column widths through the shared helper, passing DisplayFormat and 150 as
                // its extra arguments.
                MelroliaUiPerformanceHelper.SafeBestFitColumns(gv, "DisplayFormat", 150);
            }

            UpdateSummaryCards(source);
            UpdateCharts(source);

            // Three cases: the failure text when called from the error path, the no-data text when
            // the source is null or has zero rows, and otherwise the normal description.
            lblFootnote.Text = showFallbackMessage
                ? "تعذر تحميل المؤشرات، وتم عرض صف توضيحي بدل شاشة خطأ التطبيق."
                : source == null || source.Rows.Count == 0
                    ? "لا توجد بيانات في الفترة المحددة."
                    : "اللوحة الداخلية المالية — قياس أداء، سيولة، ورأس مال عامل.";
        }

        /// <summary>
        /// Each card is matched to one KpiName text. A name missing from the table leaves that card
        /// showing a dash.
        /// </summary>
        private void UpdateSummaryCards(DataTable source)
        {
            UpdateCard(lblCardGrossMarginValue, lblCardGrossMarginStatus, source, "الهامش الإجمالي");
            UpdateCard(lblCardNetMarginValue, lblCardNetMarginStatus, source, "الهامش الصافي");
            UpdateCard(lblCardCollectionDaysValue, lblCardCollectionDaysStatus, source, "متوسط فترة التحصيل");
            UpdateCard(lblCardCashCycleValue, lblCardCashCycleStatus, source, "دورة التحويل النقدي");
            UpdateCard(lblCardOperatingCashValue, lblCardOperatingCashStatus, source, "الصافي من التشغيل");
            UpdateCard(lblCardEndingCashValue, lblCardEndingCashStatus, source, "رصيد النقدية نهاية الفترة");
        }

        /// <summary>
        /// Writes value and status into one card. The lookups already return a dash for missing
        /// rows, and the whitespace checks also turn empty ValueText or StatusText cells into a
        /// dash.
        /// </summary>
        private void UpdateCard(LabelControl valueLabel, LabelControl statusLabel, DataTable source, string kpiName)
        {
            string value = GetKpiDisplayValue(source, kpiName);
            string status = GetKpiStatus(source, kpiName);

            valueLabel.Text = string.IsNullOrWhiteSpace(value) ? "—" : value;
            statusLabel.Text = string.IsNullOrWhiteSpace(status) ? "—" : status;
        }

        /// <summary>
        /// Rebuilds all four charts from the same source. Each method clears its chart first, so
        /// repeated loads never stack series.
        /// </summary>
        private void UpdateCharts(DataTable source)
        {
            UpdateProfitabilityChart(source);
            UpdateWorkingCapitalChart(source);
            UpdateCashFlowChart(source);
            UpdateLiquidityChart(source);
        }

        /// <summary>
        /// Bar chart of three percentage KPIs, each drawn as one colored point. AddChartPoint skips
        /// zero or missing values; if all three are skipped, one grey placeholder of value 1 keeps
        /// the chart from rendering empty.
        /// </summary>
        private void UpdateProfitabilityChart(DataTable source)
        {
            chartProfitability.Series.Clear();

            var series = new Series("الربحية", ViewType.Bar)
            {
                LabelsVisibility = DevExpress.Utils.DefaultBoolean.False
            };

            AddChartPoint(series, "الهامش الإجمالي", GetKpiNumber(source, "الهامش الإجمالي"), BrandAccent);
            AddChartPoint(series, "الهامش الصافي", GetKpiNumber(source, "الهامش الصافي"), BrandPrimary);
            AddChartPoint(series, "نسبة التكاليف والمصروفات", GetKpiNumber(source, "نسبة التكاليف والمصروفات"), BrandMint);

            // Example: gross margin 0, net margin 12.5 and costs 0 leave a single point. The
            // placeholder is added only when all three are zero or absent.
            if (series.Points.Count == 0)
                AddChartPoint(series, "لا توجد بيانات", 1m, Color.Gainsboro);

            chartProfitability.Legend.Visibility = DevExpress.Utils.DefaultBoolean.False;
            chartProfitability.Series.Add(series);

            if (chartProfitability.Diagram is XYDiagram diagram)
            {
                diagram.AxisX.Visibility = DevExpress.Utils.DefaultBoolean.True;
                diagram.AxisY.Visibility = DevExpress.Utils.DefaultBoolean.True;
                diagram.AxisX.GridLines.Visible = false;
                diagram.AxisY.GridLines.Visible = false;

                // Appends a percent sign to axis labels without scaling, so a stored 12.5 appears
                // as 12.5%.
                diagram.AxisY.Label.TextPattern = "{V}%";
            }
        }

        /// <summary>
        /// Bar chart of four working-capital KPIs, looked up by the KpiName text in each call's
        /// third argument. The second argument is only the bar label, and for three of the points
        /// it differs from the KPI name.
        /// </summary>
        private void UpdateWorkingCapitalChart(DataTable source)
        {
            chartWorkingCapital.Series.Clear();

            var series = new Series("رأس المال العامل", ViewType.Bar)
            {
                LabelsVisibility = DevExpress.Utils.DefaultBoolean.False
            };

            AddChartPoint(series, "متوسط سداد العملاء", GetKpiNumber(source, "متوسط فترة التحصيل"), BrandPrimary3);
            AddChartPoint(series, "المخزون", GetKpiNumber(source, "متوسط دوران المخزون"), BrandLight);
            AddChartPoint(series, "الأصول المتداولة", GetKpiNumber(source, "نسبة التداول"), BrandAccent);
            AddChartPoint(series, "دورة التحويل النقدي", GetKpiNumber(source, "دورة التحويل النقدي"), BrandPrimary4);

            if (series.Points.Count == 0)
                AddChartPoint(series, "لا توجد بيانات", 1m, Color.Gainsboro);

            chartWorkingCapital.Legend.Visibility = DevExpress.Utils.DefaultBoolean.False;
            chartWorkingCapital.Series.Add(series);

            if (chartWorkingCapital.Diagram is XYDiagram diagram)
            {
                diagram.AxisX.Visibility = DevExpress.Utils.DefaultBoolean.True;
                diagram.AxisY.Visibility = DevExpress.Utils.DefaultBoolean.True;
                diagram.AxisX.GridLines.Visible = false;
                diagram.AxisY.GridLines.Visible = false;

                // Axis labels show at most one decimal place: 45.67 becomes 45.7, and 30 stays 30.
                diagram.AxisY.Label.TextPattern = "{V:0.#}";
            }
        }

        /// <summary>
        /// Bar chart of the three cash-flow sections and the net change in cash. Negative values
        /// are kept, so outflows draw below zero; only values near zero are dropped. No label
        /// pattern is set, so the axis uses the chart's default number format.
        /// </summary>
        private void UpdateCashFlowChart(DataTable source)
        {
            chartCashFlow.Series.Clear();

            var series = new Series("التدفقات النقدية", ViewType.Bar)
            {
                LabelsVisibility = DevExpress.Utils.DefaultBoolean.False
            };

            AddChartPoint(series, "صافي التشغيل", GetKpiNumber(source, "الصافي من التشغيل"), BrandPrimary5);
            AddChartPoint(series, "صافي الاستثمار", GetKpiNumber(source, "الصافي من الاستثمار"), BrandMuted);
            AddChartPoint(series, "صافي التمويل", GetKpiNumber(source, "الصافي من التمويل"), BrandLight);
            AddChartPoint(series, "صافي النقدية", GetKpiNumber(source, "صافي التغير في النقدية"), BrandMint);

            if (series.Points.Count == 0)
                AddChartPoint(series, "لا توجد بيانات", 1m, Color.Gainsboro);

            chartCashFlow.Legend.Visibility = DevExpress.Utils.DefaultBoolean.False;
            chartCashFlow.Series.Add(series);

            if (chartCashFlow.Diagram is XYDiagram diagram)
            {
                diagram.AxisX.Visibility = DevExpress.Utils.DefaultBoolean.True;
                diagram.AxisY.Visibility = DevExpress.Utils.DefaultBoolean.True;
                diagram.AxisX.GridLines.Visible = false;
                diagram.AxisY.GridLines.Visible = false;
            }
        }

        /// <summary>
        /// Doughnut of three liquidity ratios. Math.Abs is applied because a slice size cannot be
        /// negative, so a ratio of -0.4 is drawn as 0.4.
        /// </summary>
        private void UpdateLiquidityChart(DataTable source)
        {
            chartLiquidity.Series.Clear();

            // The legend shows each slice's share of the total, rounded to whole percent. Ratios
            // 1.2, 0.6 and 0.2 sum to 2.0 and are listed as 60%, 30% and 10%.
            var series = new Series("السيولة", ViewType.Doughnut)
            {
                LegendTextPattern = "{A}: {VP:P0}",
                LabelsVisibility = DevExpress.Utils.DefaultBoolean.False
            };

            AddChartPoint(series, "نسبة السيولة السريعة", Math.Abs(GetKpiNumber(source, "نسبة السيولة السريعة")), BrandMuted);
            AddChartPoint(series, "نسبة النقدية", Math.Abs(GetKpiNumber(source, "نسبة النقدية")), BrandPrimary6);
            AddChartPoint(series, "نسبة المخزون", Math.Abs(GetKpiNumber(source, "نسبة المخزون")), BrandMint);

            if (series.Points.Count == 0)
                AddChartPoint(series, "لا توجد بيانات", 1m, Color.Gainsboro);

            // Hole radius and rotation are applied only when the series view is a doughnut view.
            if (series.View is DoughnutSeriesView doView)
            {
                doView.HoleRadiusPercent = 62;
                doView.Rotation = 0;
            }

            chartLiquidity.Legend.Visibility = DevExpress.Utils.DefaultBoolean.True;
            chartLiquidity.Legend.AlignmentHorizontal = LegendAlignmentHorizontal.Right;
            chartLiquidity.Legend.AlignmentVertical = LegendAlignmentVertical.Center;
            chartLiquidity.Series.Add(series);
        }

        /// <summary>
        /// Adds a point unless the series is null or the value is within 0.0000001 of zero; this is
        /// how zero or missing KPIs are left out of every chart. The decimal is converted to double
        /// because chart point values are doubles.
        /// </summary>
        private void AddChartPoint(Series series, string argument, decimal value, Color color)
        {
            if (series == null) return;
            if (Math.Abs(value) < 0.0000001m) return;

            var point = new SeriesPoint(argument, Convert.ToDouble(value))
            {
                Color = color
            };

            series.Points.Add(point);
        }

        /// <summary>
        /// Returns NumericValue from the first row whose KpiName equals the given text, ignoring
        /// case. A null or empty table, a missing row or a DBNull value all give 0, so callers
        /// cannot tell an absent KPI from a real zero.
        /// </summary>
        private decimal GetKpiNumber(DataTable source, string kpiName)
        {
            if (source == null || source.Rows.Count == 0) return 0m;

            var row = source.AsEnumerable()
                .FirstOrDefault(r => string.Equals(
                    Convert.ToString(r["KpiName"]),
                    kpiName,
                    StringComparison.OrdinalIgnoreCase));

            if (row != null && row["NumericValue"] != DBNull.Value)
                return Convert.ToDecimal(row["NumericValue"]);

            return 0m;
        }

        /// <summary>
        /// Same first-match lookup as GetKpiNumber, returning the ValueText cell. A dash replaces a
        /// null or empty table or a missing row.
        /// </summary>
        private string GetKpiDisplayValue(DataTable source, string kpiName)
        {
            if (source == null || source.Rows.Count == 0) return "—";

            var row = source.AsEnumerable()
                .FirstOrDefault(r => string.Equals(
                    Convert.ToString(r["KpiName"]),
                    kpiName,
                    StringComparison.OrdinalIgnoreCase));

            return row == null ? "—" : Convert.ToString(row["ValueText"]) ?? "—";
        }

        /// <summary>
        /// Same lookup returning the StatusText cell, with the same dash fallbacks.
        /// </summary>
        private string GetKpiStatus(DataTable source, string kpiName)
        {
            if (source == null || source.Rows.Count == 0) return "—";

            var row = source.AsEnumerable()
                .FirstOrDefault(r => string.Equals(
                    Convert.ToString(r["KpiName"]),
                    kpiName,
                    StringComparison.OrdinalIgnoreCase));

            return row == null ? "—" : Convert.ToString(row["StatusText"]) ?? "—";
        }

        #endregion

        #region Overlay

        /// <summary>
        /// Shows the DevExpress wait overlay over the host only when it is visible, has a handle
        /// and is not disposed or disposing. Otherwise, or if showing throws, it returns null and
        /// loading continues without an overlay.
        /// </summary>
        private IOverlaySplashScreenHandle ShowOverlay(Control host)
        {
            try
            {
                if (host != null && !host.IsDisposed && !host.Disposing && host.Visible && host.IsHandleCreated)
                    return SplashScreenManager.ShowOverlayForm(host);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Closes the overlay if one is open and then clears the field, so calls from both the
        /// load's finally block and form closing can run in either order. Any exception while
        /// closing is swallowed.
        /// </summary>
        private void CloseOverlay()
        {
            if (_overlay == null) return;

            try { SplashScreenManager.CloseOverlayForm(_overlay); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception) { }

            _overlay = null;
        }

        /// <summary>
        /// Switches the four action buttons and both date editors together, covering every input
        /// that can start a load, print, export or close.
        /// </summary>
        private void SetUiEnabled(bool enabled)
        {
            BtnLoad.Enabled = enabled;
            BtnPrint.Enabled = enabled;
            BtnExport.Enabled = enabled;
            BtnExit.Enabled = enabled;
            TxtDateFrom.Enabled = enabled;
            TxtDateTo.Enabled = enabled;
        }

        #endregion

        #region Events

        /// <summary>
        /// Runs the same load as the automatic first one; async void is used because this is an
        /// event handler.
        /// </summary>
        private async void BtnLoad_Click(object sender, EventArgs e)
        {
            await LoadKpisAsync();
        }

        /// <summary>
        /// Previews the print layout of the last bound table. With no table or zero rows it only
        /// shows a warning. Errors are logged and reported and do not leave the click handler.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            if ((_kpiTable?.Rows.Count ?? 0) == 0)
            {
                MessageBox.Show(this, "لا يوجد محتوى قابل للطباعة حالياً.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                _printExport.ShowPrintPreview(
                    this,
                    CreateReportContext(),
                    CreatePrintSourceData(),
                    CreateColumnDefinitions());
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "PrintPreview", "r040_KPIs_Dashboard", null, "KPI dashboard print failed", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(this, "تعذر طباعة اللوحة الإحصائية حالياً.", "طباعة", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the EnsureCanExport gate, requires rows, asks for a format, then branches. Non-PDF
        /// formats export the grid control itself, so the grid's current column layout is what gets
        /// written. PDF goes through the print service with the same context, data and column
        /// definitions as printing, plus the chosen template.
        /// </summary>
        private void BtnExport_Click(object sender, EventArgs e)
        {
            if (!MelroliaPrintCenterService.EnsureCanExport(this)) return;

            if ((_kpiTable?.Rows.Count ?? 0) == 0)
            {
                MessageBox.Show(this, "لا توجد بيانات لتصديرها حالياً.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var exportChoice = MelroliaPrintChoiceDialog.AskExport(this, MelroliaPrintTemplate.Analytical, null, null, new MelroliaExportOptions { Formats = MelroliaExportFormats.Grid });
            if (exportChoice.IsCancelled)
                return;

            if (exportChoice.Format != MelroliaExportFormat.Pdf)
            {
                // Only the title, grid, owner form, format, template and format-set arguments are
                // given values; every other parameter is null.
                ClsMain.Instance.ExportToExel(
                    this.Text,
                    Gc,
                    this,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    exportChoice.Format,
                    null,
                    null,
                    MelroliaPrintTemplate.Analytical,
                    MelroliaExportFormats.Grid,
                    null);
                return;
            }

            try
            {
                _printExport.ExportToPdfWithDialog(
                    this,
                    CreateReportContext(),
                    CreatePrintSourceData(),
                    CreateColumnDefinitions(),
                    exportChoice.TemplateAs<StandardGridPrintExportService.ReportTemplate>());
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "ExportPdf", "r040_KPIs_Dashboard", null, "KPI dashboard export failed", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(this, "تعذر تصدير اللوحة الإحصائية حالياً.", "تصدير", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Gives the print service the same DataTable instance that is bound to the grid.
        /// </summary>
        private DataTable CreatePrintSourceData()
        {
            return _kpiTable;
        }

        /// <summary>
        /// Header and layout settings for print and PDF. The subtitle and date fields read the
        /// editors at click time, so they show whatever dates the editors hold then, even if no
        /// reload followed a change.
        /// </summary>
        private StandardGridPrintExportService.ReportContext CreateReportContext()
        {
            return new StandardGridPrintExportService.ReportContext
            {
                Code = "r040_KPIs_Dashboard",
                Title = "لوحة مؤشرات الأداء المالية",
                SubTitle = "فترة اللوحة: من " + MelroliaFormats.FormatDate(TxtDateFrom.DateTime) + " إلى " + MelroliaFormats.FormatDate(TxtDateTo.DateTime) + " — مؤشرات رأس المال العامل والربحية والسيولة والتدفقات النقدية",
                DateFrom = TxtDateFrom.DateTime.Date,
                DateTo = TxtDateTo.DateTime.Date,
                PreferLandscape = true,
                FooterNote = "اللوحة الداخلية المالية — قياس أداء، سيولة، ورأس مال عامل.",
                ShowCompanyIdentity = true,
                ShowCompanyLogo = true,
                ForceRightToLeftColumnOrder = true
            };
        }

        /// <summary>
        /// Print columns follow the seven grid columns in the same order. The row-number column
        /// uses the service's FieldRowNumber field rather than the grid's unbound RowNo.
        /// </summary>
        private List<StandardGridPrintExportService.GridColumnDefinition> CreateColumnDefinitions()
        {
            return new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = StandardGridPrintExportService.FieldRowNumber, Caption = "♯", DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.50f, Alignment = DevExpress.Utils.HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "KpiCategory", Caption = "تصنيف المؤشر", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.05f, Alignment = DevExpress.Utils.HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "KpiName", Caption = "المؤشر المالي", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.60f, Alignment = DevExpress.Utils.HorzAlignment.Near },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "ValueText", Caption = "القيمة", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.05f, Alignment = DevExpress.Utils.HorzAlignment.Near },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "DisplayFormat", Caption = "شكل العرض", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.35f, Alignment = DevExpress.Utils.HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "StatusText", Caption = "الحالة", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.85f, Alignment = DevExpress.Utils.HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "ActionText", Caption = "الإجراء المقترح", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 2.45f, Alignment = DevExpress.Utils.HorzAlignment.Near }
            };
        }

        /// <summary>
        /// Closing goes through OnFormClosing, which cancels a running load.
        /// </summary>
        private void BtnExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Cancels any running load, so its result is dropped instead of bound to a closing form,
        /// and removes the overlay before the base closing logic runs.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _cts?.Cancel();
            CloseOverlay();
            base.OnFormClosing(e);
        }

        #endregion

        #region Designer

        /// <summary>
        /// When disposing, disposes the component container if it exists, then lets the base form
        /// dispose its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out all controls: a root table with a filter header, a row of six KPI
        /// cards, and a tab control holding the grid page and the charts page. The four button
        /// click handlers are wired here. Both date editors start empty until the constructor
        /// applies the default range, and the form is right-to-left with mirrored layout.
        /// </summary>
        private void InitializeComponent()
        {
            panelMain = new Panel();
            tableRoot = new TableLayoutPanel();
            cardFilters = new PanelControl();
            headerLayout = new TableLayoutPanel();
            lblTitle = new LabelControl();
            lblSubtitle = new LabelControl();
            lblPeriodInfo = new LabelControl();
            filterActionsLayout = new TableLayoutPanel();
            lblFilterFrom = new LabelControl();
            TxtDateFrom = new DateEdit();
            lblFilterTo = new LabelControl();
            TxtDateTo = new DateEdit();
            BtnLoad = new SimpleButton();
            BtnPrint = new SimpleButton();
            BtnExport = new SimpleButton();
            BtnExit = new SimpleButton();
            cardsLayout = new TableLayoutPanel();
            cardGrossMargin = new PanelControl();
            lblCardGrossMarginStatus = new LabelControl();
            lblCardGrossMarginValue = new LabelControl();
            lblCardGrossMarginTitle = new LabelControl();
            cardNetMargin = new PanelControl();
            lblCardNetMarginStatus = new LabelControl();
            lblCardNetMarginValue = new LabelControl();
            lblCardNetMarginTitle = new LabelControl();
            cardCollectionDays = new PanelControl();
            lblCardCollectionDaysStatus = new LabelControl();
            lblCardCollectionDaysValue = new LabelControl();
            lblCardCollectionDaysTitle = new LabelControl();
            cardCashCycle = new PanelControl();
            lblCardCashCycleStatus = new LabelControl();
            lblCardCashCycleValue = new LabelControl();
            lblCardCashCycleTitle = new LabelControl();
            cardOperatingCash = new PanelControl();
            lblCardOperatingCashStatus = new LabelControl();
            lblCardOperatingCashValue = new LabelControl();
            lblCardOperatingCashTitle = new LabelControl();
            cardEndingCash = new PanelControl();
            lblCardEndingCashStatus = new LabelControl();
            lblCardEndingCashValue = new LabelControl();
            lblCardEndingCashTitle = new LabelControl();
            tabMainContent = new DevExpress.XtraTab.XtraTabControl();
            tabPageGrid = new DevExpress.XtraTab.XtraTabPage();
            cardGrid = new PanelControl();
            gridLayout = new TableLayoutPanel();
            lblGridTitle = new LabelControl();
            Gc = new DevExpress.XtraGrid.GridControl();
            Gv = new GridView();
            lblFootnote = new LabelControl();
            tabPageCharts = new DevExpress.XtraTab.XtraTabPage();
            chartsLayout = new TableLayoutPanel();
            cardChartProfitability = new PanelControl();
            chartProfitability = new DevExpress.XtraCharts.ChartControl();
            lblChartProfitability = new LabelControl();
            cardChartWorkingCapital = new PanelControl();
            chartWorkingCapital = new DevExpress.XtraCharts.ChartControl();
            lblChartWorkingCapital = new LabelControl();
            cardChartCashFlow = new PanelControl();
            chartCashFlow = new DevExpress.XtraCharts.ChartControl();
            lblChartCashFlow = new LabelControl();
            cardChartLiquidity = new PanelControl();
            chartLiquidity = new DevExpress.XtraCharts.ChartControl();
            lblChartLiquidity = new LabelControl();

            panelMain.SuspendLayout();
            tableRoot.SuspendLayout();
            ((ISupportInitialize)cardFilters).BeginInit();
            cardFilters.SuspendLayout();
            headerLayout.SuspendLayout();
            filterActionsLayout.SuspendLayout();
            ((ISupportInitialize)TxtDateFrom.Properties).BeginInit();
            ((ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)TxtDateTo.Properties).BeginInit();
            ((ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).BeginInit();
            cardsLayout.SuspendLayout();
            ((ISupportInitialize)cardGrossMargin).BeginInit();
            cardGrossMargin.SuspendLayout();
            ((ISupportInitialize)cardNetMargin).BeginInit();
            cardNetMargin.SuspendLayout();
            ((ISupportInitialize)cardCollectionDays).BeginInit();
            cardCollectionDays.SuspendLayout();
            ((ISupportInitialize)cardCashCycle).BeginInit();
            cardCashCycle.SuspendLayout();
            ((ISupportInitialize)cardOperatingCash).BeginInit();
            cardOperatingCash.SuspendLayout();
            ((ISupportInitialize)cardEndingCash).BeginInit();
            cardEndingCash.SuspendLayout();
            ((ISupportInitialize)tabMainContent).BeginInit();
            tabMainContent.SuspendLayout();
            tabPageGrid.SuspendLayout();
            ((ISupportInitialize)cardGrid).BeginInit();
            cardGrid.SuspendLayout();
            gridLayout.SuspendLayout();
            ((ISupportInitialize)Gc).BeginInit();
            ((ISupportInitialize)Gv).BeginInit();
            tabPageCharts.SuspendLayout();
            chartsLayout.SuspendLayout();
            ((ISupportInitialize)cardChartProfitability).BeginInit();
            cardChartProfitability.SuspendLayout();
            ((ISupportInitialize)chartProfitability).BeginInit();
            ((ISupportInitialize)cardChartWorkingCapital).BeginInit();
            cardChartWorkingCapital.SuspendLayout();
            ((ISupportInitialize)chartWorkingCapital).BeginInit();
            ((ISupportInitialize)cardChartCashFlow).BeginInit();
            cardChartCashFlow.SuspendLayout();
            ((ISupportInitialize)chartCashFlow).BeginInit();
            ((ISupportInitialize)cardChartLiquidity).BeginInit();
            cardChartLiquidity.SuspendLayout();
            ((ISupportInitialize)chartLiquidity).BeginInit();
            SuspendLayout();

            panelMain.Controls.Add(tableRoot);
            panelMain.Dock = DockStyle.Fill;
            panelMain.Location = new Point(0, 0);
            panelMain.Name = "DAQIQPAGE_panelMain";
            panelMain.Padding = new Padding(12, 10, 12, 10);
            panelMain.Size = new Size(1520, 788);
            panelMain.TabIndex = 0;

            tableRoot.ColumnCount = 1;
            tableRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableRoot.Controls.Add(cardFilters, 0, 0);
            tableRoot.Controls.Add(cardsLayout, 0, 1);
            tableRoot.Controls.Add(tabMainContent, 0, 2);
            tableRoot.Dock = DockStyle.Fill;
            tableRoot.Location = new Point(12, 10);
            tableRoot.Name = "DAQIQPAGE_tableRoot";
            tableRoot.RowCount = 3;
            tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 114F));
            tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 102F));
            tableRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableRoot.Size = new Size(1496, 768);
            tableRoot.TabIndex = 0;

            cardFilters.Controls.Add(headerLayout);
            cardFilters.Dock = DockStyle.Fill;
            cardFilters.Location = new Point(3, 3);
            cardFilters.Name = "DAQIQPAGE_cardFilters";
            cardFilters.Size = new Size(1490, 108);
            cardFilters.TabIndex = 0;

            headerLayout.ColumnCount = 2;
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57F));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43F));
            headerLayout.Controls.Add(lblTitle, 0, 0);
            headerLayout.Controls.Add(lblSubtitle, 0, 1);
            headerLayout.Controls.Add(lblPeriodInfo, 0, 2);
            headerLayout.Controls.Add(filterActionsLayout, 1, 0);
            headerLayout.Dock = DockStyle.Fill;
            headerLayout.Location = new Point(2, 2);
            headerLayout.Name = "DAQIQPAGE_headerLayout";
            headerLayout.Padding = new Padding(14, 10, 14, 9);
            headerLayout.RowCount = 3;
            headerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            headerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            headerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            headerLayout.Size = new Size(1486, 104);
            headerLayout.TabIndex = 0;

            lblTitle.Appearance.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
            lblTitle.Appearance.Options.UseFont = true;
            lblTitle.Dock = DockStyle.Fill;
            lblTitle.Location = new Point(644, 13);
            lblTitle.Name = "DAQIQPAGE_lblTitle";
            lblTitle.Size = new Size(825, 29);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "📊 لوحة مؤشرات الأداء المالية";

            lblSubtitle.Appearance.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular);
            lblSubtitle.Appearance.Options.UseFont = true;
            lblSubtitle.Dock = DockStyle.Fill;
            lblSubtitle.Location = new Point(644, 48);
            lblSubtitle.Name = "DAQIQPAGE_lblSubtitle";
            lblSubtitle.Size = new Size(825, 18);
            lblSubtitle.TabIndex = 1;
            lblSubtitle.Text = "اللوحة الداخلية المالية لقياس الربحية والسيولة ورأس المال العامل";

            lblPeriodInfo.Appearance.Font = new Font("Segoe UI", 9.25F, FontStyle.Regular);
            lblPeriodInfo.Appearance.Options.UseFont = true;
            lblPeriodInfo.Dock = DockStyle.Fill;
            lblPeriodInfo.Location = new Point(644, 72);
            lblPeriodInfo.Name = "DAQIQPAGE_lblPeriodInfo";
            lblPeriodInfo.Size = new Size(825, 20);
            lblPeriodInfo.TabIndex = 2;
            lblPeriodInfo.Text = "فترة اللوحة: اختر التاريخ ثم اضغط «تحديث اللوحة»";

            filterActionsLayout.ColumnCount = 4;
            filterActionsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 113F));
            filterActionsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 197F));
            filterActionsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 133F));
            filterActionsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 178F));
            filterActionsLayout.Controls.Add(lblFilterFrom, 0, 0);
            filterActionsLayout.Controls.Add(TxtDateFrom, 1, 0);
            filterActionsLayout.Controls.Add(lblFilterTo, 2, 0);
            filterActionsLayout.Controls.Add(TxtDateTo, 3, 0);
            filterActionsLayout.Controls.Add(BtnLoad, 0, 1);
            filterActionsLayout.Controls.Add(BtnPrint, 1, 1);
            filterActionsLayout.Controls.Add(BtnExport, 2, 1);
            filterActionsLayout.Controls.Add(BtnExit, 3, 1);
            filterActionsLayout.Dock = DockStyle.Fill;
            filterActionsLayout.Location = new Point(17, 13);
            filterActionsLayout.Name = "DAQIQPAGE_filterActionsLayout";
            filterActionsLayout.RowCount = 2;
            headerLayout.SetRowSpan(filterActionsLayout, 3);
            filterActionsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            filterActionsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            filterActionsLayout.Size = new Size(621, 79);
            filterActionsLayout.TabIndex = 3;

            lblFilterFrom.Anchor = AnchorStyles.Left;
            lblFilterFrom.Appearance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblFilterFrom.Appearance.Options.UseFont = true;
            lblFilterFrom.Location = new Point(557, 7);
            lblFilterFrom.Name = "DAQIQPAGE_lblFilterFrom";
            lblFilterFrom.Size = new Size(61, 26);
            lblFilterFrom.TabIndex = 0;
            lblFilterFrom.Text = "من تاريخ";

            TxtDateFrom.Dock = DockStyle.Fill;
            TxtDateFrom.EditValue = null;
            TxtDateFrom.Location = new Point(314, 3);
            TxtDateFrom.Name = "DAQIQPAGE_txtDateFrom";
            TxtDateFrom.Properties.Appearance.Font = new Font("Segoe UI", 10F);
            TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            TxtDateFrom.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateFrom.Properties.DisplayFormat.FormatString = "yyyy/MM/dd";
            TxtDateFrom.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            TxtDateFrom.Properties.EditFormat.FormatString = "yyyy/MM/dd";
            TxtDateFrom.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            TxtDateFrom.Properties.Mask.EditMask = "yyyy/MM/dd";
            TxtDateFrom.Properties.UseMaskAsDisplayFormat = true;
            TxtDateFrom.Size = new Size(191, 38);
            TxtDateFrom.TabIndex = 1;

            lblFilterTo.Anchor = AnchorStyles.Left;
            lblFilterTo.Appearance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblFilterTo.Appearance.Options.UseFont = true;
            lblFilterTo.Location = new Point(245, 7);
            lblFilterTo.Name = "DAQIQPAGE_lblFilterTo";
            lblFilterTo.Size = new Size(63, 26);
            lblFilterTo.TabIndex = 2;
            lblFilterTo.Text = "إلى تاريخ";

            TxtDateTo.Dock = DockStyle.Fill;
            TxtDateTo.EditValue = null;
            TxtDateTo.Location = new Point(3, 3);
            TxtDateTo.Name = "DAQIQPAGE_txtDateTo";
            TxtDateTo.Properties.Appearance.Font = new Font("Segoe UI", 10F);
            TxtDateTo.Properties.Appearance.Options.UseFont = true;
            TxtDateTo.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
            TxtDateTo.Properties.DisplayFormat.FormatString = "yyyy/MM/dd";
            TxtDateTo.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            TxtDateTo.Properties.EditFormat.FormatString = "yyyy/MM/dd";
            TxtDateTo.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            TxtDateTo.Properties.Mask.EditMask = "yyyy/MM/dd";
            TxtDateTo.Properties.UseMaskAsDisplayFormat = true;
            TxtDateTo.Size = new Size(172, 38);
            TxtDateTo.TabIndex = 3;

            BtnLoad.Dock = DockStyle.Fill;
            BtnLoad.Location = new Point(511, 43);
            BtnLoad.Name = "DAQIQPAGE_btnLoad";
            BtnLoad.Size = new Size(107, 33);
            BtnLoad.TabIndex = 4;
            BtnLoad.Text = "تحديث اللوحة";
            BtnLoad.Click += BtnLoad_Click;

            BtnPrint.Dock = DockStyle.Fill;
            BtnPrint.Location = new Point(314, 43);
            BtnPrint.Name = "DAQIQPAGE_btnPrint";
            BtnPrint.Size = new Size(191, 33);
            BtnPrint.TabIndex = 5;
            BtnPrint.Text = "طباعة";
            BtnPrint.Click += BtnPrint_Click;

            BtnExport.Dock = DockStyle.Fill;
            BtnExport.Location = new Point(181, 43);
            BtnExport.Name = "DAQIQPAGE_btnExport";
            BtnExport.Size = new Size(127, 33);
            BtnExport.TabIndex = 6;
            BtnExport.Text = "تصدير";
            BtnExport.Click += BtnExport_Click;

            BtnExit.Dock = DockStyle.Fill;
            BtnExit.Location = new Point(3, 43);
            BtnExit.Name = "DAQIQPAGE_btnExit";
            BtnExit.Size = new Size(172, 33);
            BtnExit.TabIndex = 7;
            BtnExit.Text = "إغلاق";
            BtnExit.Click += BtnExit_Click;

            cardsLayout.ColumnCount = 6;
            cardsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.66667F));
            cardsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.66667F));
            cardsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.66667F));
            cardsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.66667F));
            cardsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.66667F));
            cardsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.66667F));
            cardsLayout.Controls.Add(cardGrossMargin, 0, 0);
            cardsLayout.Controls.Add(cardNetMargin, 1, 0);
            cardsLayout.Controls.Add(cardCollectionDays, 2, 0);
            cardsLayout.Controls.Add(cardCashCycle, 3, 0);
            cardsLayout.Controls.Add(cardOperatingCash, 4, 0);
            cardsLayout.Controls.Add(cardEndingCash, 5, 0);
            cardsLayout.Dock = DockStyle.Fill;
            cardsLayout.Location = new Point(3, 117);
            cardsLayout.Name = "DAQIQPAGE_cardsLayout";
            cardsLayout.RowCount = 1;
            cardsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            cardsLayout.Size = new Size(1490, 96);
            cardsLayout.TabIndex = 1;

            cardGrossMargin.Controls.Add(lblCardGrossMarginStatus);
            cardGrossMargin.Controls.Add(lblCardGrossMarginValue);
            cardGrossMargin.Controls.Add(lblCardGrossMarginTitle);
            cardGrossMargin.Dock = DockStyle.Fill;
            cardGrossMargin.Location = new Point(1245, 3);
            cardGrossMargin.Name = "DAQIQPAGE_cardGrossMargin";
            cardGrossMargin.Size = new Size(242, 90);
            cardGrossMargin.TabIndex = 0;

            lblCardGrossMarginStatus.Appearance.Font = new Font("Segoe UI", 9F);
            lblCardGrossMarginStatus.Appearance.ForeColor = Color.White;
            lblCardGrossMarginStatus.Appearance.Options.UseFont = true;
            lblCardGrossMarginStatus.Appearance.Options.UseForeColor = true;
            lblCardGrossMarginStatus.Location = new Point(183, 68);
            lblCardGrossMarginStatus.Name = "DAQIQPAGE_lblCardGrossMarginStatus";
            lblCardGrossMarginStatus.Size = new Size(52, 23);
            lblCardGrossMarginStatus.TabIndex = 2;
            lblCardGrossMarginStatus.Text = "—";

            lblCardGrossMarginValue.Appearance.Font = new Font("Bahnschrift SemiBold", 18F, FontStyle.Bold);
            lblCardGrossMarginValue.Appearance.ForeColor = Color.White;
            lblCardGrossMarginValue.Appearance.Options.UseFont = true;
            lblCardGrossMarginValue.Appearance.Options.UseForeColor = true;
            lblCardGrossMarginValue.Location = new Point(127, 37);
            lblCardGrossMarginValue.Name = "DAQIQPAGE_lblCardGrossMarginValue";
            lblCardGrossMarginValue.Size = new Size(70, 32);
            lblCardGrossMarginValue.TabIndex = 1;
            lblCardGrossMarginValue.Text = "—";

            lblCardGrossMarginTitle.Appearance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblCardGrossMarginTitle.Appearance.ForeColor = Color.White;
            lblCardGrossMarginTitle.Appearance.Options.UseFont = true;
            lblCardGrossMarginTitle.Appearance.Options.UseForeColor = true;
            lblCardGrossMarginTitle.Location = new Point(123, 12);
            lblCardGrossMarginTitle.Name = "DAQIQPAGE_lblCardGrossMarginTitle";
            lblCardGrossMarginTitle.Size = new Size(116, 26);
            lblCardGrossMarginTitle.TabIndex = 0;
            lblCardGrossMarginTitle.Text = "الهامش الإجمالي";

            cardNetMargin.Controls.Add(lblCardNetMarginStatus);
            cardNetMargin.Controls.Add(lblCardNetMarginValue);
            cardNetMargin.Controls.Add(lblCardNetMarginTitle);
            cardNetMargin.Dock = DockStyle.Fill;
            cardNetMargin.Location = new Point(997, 3);
            cardNetMargin.Name = "DAQIQPAGE_cardNetMargin";
            cardNetMargin.Size = new Size(242, 90);
            cardNetMargin.TabIndex = 1;

            lblCardNetMarginStatus.Appearance.Font = new Font("Segoe UI", 9F);
            lblCardNetMarginStatus.Appearance.ForeColor = Color.White;
            lblCardNetMarginStatus.Appearance.Options.UseFont = true;
            lblCardNetMarginStatus.Appearance.Options.UseForeColor = true;
            lblCardNetMarginStatus.Location = new Point(183, 68);
            lblCardNetMarginStatus.Name = "DAQIQPAGE_lblCardNetMarginStatus";
            lblCardNetMarginStatus.Size = new Size(52, 23);
            lblCardNetMarginStatus.TabIndex = 2;
            lblCardNetMarginStatus.Text = "—";

            lblCardNetMarginValue.Appearance.Font = new Font("Bahnschrift SemiBold", 18F, FontStyle.Bold);
            lblCardNetMarginValue.Appearance.ForeColor = Color.White;
            lblCardNetMarginValue.Appearance.Options.UseFont = true;
            lblCardNetMarginValue.Appearance.Options.UseForeColor = true;
            lblCardNetMarginValue.Location = new Point(127, 37);
            lblCardNetMarginValue.Name = "DAQIQPAGE_lblCardNetMarginValue";
            lblCardNetMarginValue.Size = new Size(70, 32);
            lblCardNetMarginValue.TabIndex = 1;
            lblCardNetMarginValue.Text = "—";

            lblCardNetMarginTitle.Appearance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblCardNetMarginTitle.Appearance.ForeColor = Color.White;
            lblCardNetMarginTitle.Appearance.Options.UseFont = true;
            lblCardNetMarginTitle.Appearance.Options.UseForeColor = true;
            lblCardNetMarginTitle.Location = new Point(124, 12);
            lblCardNetMarginTitle.Name = "DAQIQPAGE_lblCardNetMarginTitle";
            lblCardNetMarginTitle.Size = new Size(115, 26);
            lblCardNetMarginTitle.TabIndex = 0;
            lblCardNetMarginTitle.Text = "الهامش الصافي";

            cardCollectionDays.Controls.Add(lblCardCollectionDaysStatus);
            cardCollectionDays.Controls.Add(lblCardCollectionDaysValue);
            cardCollectionDays.Controls.Add(lblCardCollectionDaysTitle);
            cardCollectionDays.Dock = DockStyle.Fill;
            cardCollectionDays.Location = new Point(749, 3);
            cardCollectionDays.Name = "DAQIQPAGE_cardCollectionDays";
            cardCollectionDays.Size = new Size(242, 90);
            cardCollectionDays.TabIndex = 2;

            lblCardCollectionDaysStatus.Appearance.Font = new Font("Segoe UI", 9F);
            lblCardCollectionDaysStatus.Appearance.ForeColor = Color.White;
            lblCardCollectionDaysStatus.Appearance.Options.UseFont = true;
            lblCardCollectionDaysStatus.Appearance.Options.UseForeColor = true;
            lblCardCollectionDaysStatus.Location = new Point(183, 68);
            lblCardCollectionDaysStatus.Name = "DAQIQPAGE_lblCardCollectionDaysStatus";
            lblCardCollectionDaysStatus.Size = new Size(52, 23);
            lblCardCollectionDaysStatus.TabIndex = 2;
            lblCardCollectionDaysStatus.Text = "—";

            lblCardCollectionDaysValue.Appearance.Font = new Font("Bahnschrift SemiBold", 18F, FontStyle.Bold);
            lblCardCollectionDaysValue.Appearance.ForeColor = Color.White;
            lblCardCollectionDaysValue.Appearance.Options.UseFont = true;
            lblCardCollectionDaysValue.Appearance.Options.UseForeColor = true;
            lblCardCollectionDaysValue.Location = new Point(109, 37);
            lblCardCollectionDaysValue.Name = "DAQIQPAGE_lblCardCollectionDaysValue";
            lblCardCollectionDaysValue.Size = new Size(76, 32);
            lblCardCollectionDaysValue.TabIndex = 1;
            lblCardCollectionDaysValue.Text = "—";

            lblCardCollectionDaysTitle.Appearance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblCardCollectionDaysTitle.Appearance.ForeColor = Color.White;
            lblCardCollectionDaysTitle.Appearance.Options.UseFont = true;
            lblCardCollectionDaysTitle.Appearance.Options.UseForeColor = true;
            lblCardCollectionDaysTitle.Location = new Point(123, 12);
            lblCardCollectionDaysTitle.Name = "DAQIQPAGE_lblCardCollectionDaysTitle";
            lblCardCollectionDaysTitle.Size = new Size(106, 26);
            lblCardCollectionDaysTitle.TabIndex = 0;
            lblCardCollectionDaysTitle.Text = "متوسط فترة التحصيل";

            cardCashCycle.Controls.Add(lblCardCashCycleStatus);
            cardCashCycle.Controls.Add(lblCardCashCycleValue);
            cardCashCycle.Controls.Add(lblCardCashCycleTitle);
            cardCashCycle.Dock = DockStyle.Fill;
            cardCashCycle.Location = new Point(501, 3);
            cardCashCycle.Name = "DAQIQPAGE_cardCashCycle";
            cardCashCycle.Size = new Size(242, 90);
            cardCashCycle.TabIndex = 3;

            lblCardCashCycleStatus.Appearance.Font = new Font("Segoe UI", 9F);
            lblCardCashCycleStatus.Appearance.ForeColor = Color.White;
            lblCardCashCycleStatus.Appearance.Options.UseFont = true;
            lblCardCashCycleStatus.Appearance.Options.UseForeColor = true;
            lblCardCashCycleStatus.Location = new Point(183, 68);
            lblCardCashCycleStatus.Name = "DAQIQPAGE_lblCardCashCycleStatus";
            lblCardCashCycleStatus.Size = new Size(52, 23);
            lblCardCashCycleStatus.TabIndex = 2;
            lblCardCashCycleStatus.Text = "—";

            lblCardCashCycleValue.Appearance.Font = new Font("Bahnschrift SemiBold", 18F, FontStyle.Bold);
            lblCardCashCycleValue.Appearance.ForeColor = Color.White;
            lblCardCashCycleValue.Appearance.Options.UseFont = true;
            lblCardCashCycleValue.Appearance.Options.UseForeColor = true;
            lblCardCashCycleValue.Location = new Point(109, 37);
            lblCardCashCycleValue.Name = "DAQIQPAGE_lblCardCashCycleValue";
            lblCardCashCycleValue.Size = new Size(76, 32);
            lblCardCashCycleValue.TabIndex = 1;
            lblCardCashCycleValue.Text = "—";

            lblCardCashCycleTitle.Appearance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblCardCashCycleTitle.Appearance.ForeColor = Color.White;
            lblCardCashCycleTitle.Appearance.Options.UseFont = true;
            lblCardCashCycleTitle.Appearance.Options.UseForeColor = true;
            lblCardCashCycleTitle.Location = new Point(99, 12);
            lblCardCashCycleTitle.Name = "DAQIQPAGE_lblCardCashCycleTitle";
            lblCardCashCycleTitle.Size = new Size(132, 26);
            lblCardCashCycleTitle.TabIndex = 0;
            lblCardCashCycleTitle.Text = "دورة التحويل النقدي";

            cardOperatingCash.Controls.Add(lblCardOperatingCashStatus);
            cardOperatingCash.Controls.Add(lblCardOperatingCashValue);
            cardOperatingCash.Controls.Add(lblCardOperatingCashTitle);
            cardOperatingCash.Dock = DockStyle.Fill;
            cardOperatingCash.Location = new Point(253, 3);
            cardOperatingCash.Name = "DAQIQPAGE_cardOperatingCash";
            cardOperatingCash.Size = new Size(242, 90);
            cardOperatingCash.TabIndex = 4;

            lblCardOperatingCashStatus.Appearance.Font = new Font("Segoe UI", 9F);
            lblCardOperatingCashStatus.Appearance.ForeColor = Color.White;
            lblCardOperatingCashStatus.Appearance.Options.UseFont = true;
            lblCardOperatingCashStatus.Appearance.Options.UseForeColor = true;
            lblCardOperatingCashStatus.Location = new Point(183, 68);
            lblCardOperatingCashStatus.Name = "DAQIQPAGE_lblCardOperatingCashStatus";
            lblCardOperatingCashStatus.Size = new Size(52, 23);
            lblCardOperatingCashStatus.TabIndex = 2;
            lblCardOperatingCashStatus.Text = "—";

            lblCardOperatingCashValue.Appearance.Font = new Font("Bahnschrift SemiBold", 18F, FontStyle.Bold);
            lblCardOperatingCashValue.Appearance.ForeColor = Color.White;
            lblCardOperatingCashValue.Appearance.Options.UseFont = true;
            lblCardOperatingCashValue.Appearance.Options.UseForeColor = true;
            lblCardOperatingCashValue.Location = new Point(132, 37);
            lblCardOperatingCashValue.Name = "DAQIQPAGE_lblCardOperatingCashValue";
            lblCardOperatingCashValue.Size = new Size(49, 32);
            lblCardOperatingCashValue.TabIndex = 1;
            lblCardOperatingCashValue.Text = "—";

            lblCardOperatingCashTitle.Appearance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblCardOperatingCashTitle.Appearance.ForeColor = Color.White;
            lblCardOperatingCashTitle.Appearance.Options.UseFont = true;
            lblCardOperatingCashTitle.Appearance.Options.UseForeColor = true;
            lblCardOperatingCashTitle.Location = new Point(110, 12);
            lblCardOperatingCashTitle.Name = "DAQIQPAGE_lblCardOperatingCashTitle";
            lblCardOperatingCashTitle.Size = new Size(136, 26);
            lblCardOperatingCashTitle.TabIndex = 0;
            lblCardOperatingCashTitle.Text = "الصافي من التشغيل";

            cardEndingCash.Controls.Add(lblCardEndingCashStatus);
            cardEndingCash.Controls.Add(lblCardEndingCashValue);
            cardEndingCash.Controls.Add(lblCardEndingCashTitle);
            cardEndingCash.Dock = DockStyle.Fill;
            cardEndingCash.Location = new Point(3, 3);
            cardEndingCash.Name = "DAQIQPAGE_cardEndingCash";
            cardEndingCash.Size = new Size(244, 90);
            cardEndingCash.TabIndex = 5;

            lblCardEndingCashStatus.Appearance.Font = new Font("Segoe UI", 9F);
            lblCardEndingCashStatus.Appearance.ForeColor = Color.White;
            lblCardEndingCashStatus.Appearance.Options.UseFont = true;
            lblCardEndingCashStatus.Appearance.Options.UseForeColor = true;
            lblCardEndingCashStatus.Location = new Point(183, 68);
            lblCardEndingCashStatus.Name = "DAQIQPAGE_lblCardEndingCashStatus";
            lblCardEndingCashStatus.Size = new Size(52, 23);
            lblCardEndingCashStatus.TabIndex = 2;
            lblCardEndingCashStatus.Text = "—";

            lblCardEndingCashValue.Appearance.Font = new Font("Bahnschrift SemiBold", 18F, FontStyle.Bold);
            lblCardEndingCashValue.Appearance.ForeColor = Color.White;
            lblCardEndingCashValue.Appearance.Options.UseFont = true;
            lblCardEndingCashValue.Appearance.Options.UseForeColor = true;
            lblCardEndingCashValue.Location = new Point(132, 37);
            lblCardEndingCashValue.Name = "DAQIQPAGE_lblCardEndingCashValue";
            lblCardEndingCashValue.Size = new Size(49, 32);
            lblCardEndingCashValue.TabIndex = 1;
            lblCardEndingCashValue.Text = "—";

            lblCardEndingCashTitle.Appearance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblCardEndingCashTitle.Appearance.ForeColor = Color.White;
            lblCardEndingCashTitle.Appearance.Options.UseFont = true;
            lblCardEndingCashTitle.Appearance.Options.UseForeColor = true;
            lblCardEndingCashTitle.Location = new Point(115, 12);
            lblCardEndingCashTitle.Name = "DAQIQPAGE_lblCardEndingCashTitle";
            lblCardEndingCashTitle.Size = new Size(129, 26);
            lblCardEndingCashTitle.TabIndex = 0;
            lblCardEndingCashTitle.Text = "رصيد النقدية نهاية الفترة";

            tabMainContent.Dock = DockStyle.Fill;
            tabMainContent.Location = new Point(3, 219);
            tabMainContent.Name = "DAQIQPAGE_tabMainContent";
            tabMainContent.SelectedTabPage = tabPageGrid;
            tabMainContent.Size = new Size(1490, 546);
            tabMainContent.TabIndex = 2;
            tabMainContent.TabPages.AddRange(new[] { tabPageGrid, tabPageCharts });

            tabPageGrid.Appearance.Header.Font = new Font("Segoe UI", 9F);
            tabPageGrid.Appearance.Header.Options.UseFont = true;
            tabPageGrid.Appearance.HeaderActive.Font = new Font("Segoe UI", 10F);
            tabPageGrid.Appearance.HeaderActive.Options.UseFont = true;
            tabPageGrid.Appearance.PageClient.Font = new Font("Segoe UI", 9F);
            tabPageGrid.Appearance.PageClient.Options.UseFont = true;
            tabPageGrid.Controls.Add(cardGrid);
            tabPageGrid.Name = "DAQIQPAGE_tabPageGrid";
            tabPageGrid.Size = new Size(1488, 508);
            tabPageGrid.Text = "شبكة المؤشرات التفصيلية";

            cardGrid.Controls.Add(gridLayout);
            cardGrid.Dock = DockStyle.Fill;
            cardGrid.Location = new Point(0, 0);
            cardGrid.Name = "DAQIQPAGE_cardGrid";
            cardGrid.Size = new Size(1488, 508);
            cardGrid.TabIndex = 0;

            gridLayout.ColumnCount = 1;
            gridLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            gridLayout.Controls.Add(lblGridTitle, 0, 0);
            gridLayout.Controls.Add(Gc, 0, 1);
            gridLayout.Controls.Add(lblFootnote, 0, 2);
            gridLayout.Dock = DockStyle.Fill;
            gridLayout.Location = new Point(2, 2);
            gridLayout.Name = "DAQIQPAGE_gridLayout";
            gridLayout.Padding = new Padding(12, 9, 12, 9);
            gridLayout.RowCount = 3;
            gridLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            gridLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            gridLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            gridLayout.Size = new Size(1484, 504);
            gridLayout.TabIndex = 0;

            lblGridTitle.Appearance.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            lblGridTitle.Appearance.Options.UseFont = true;
            lblGridTitle.Dock = DockStyle.Fill;
            lblGridTitle.Location = new Point(15, 12);
            lblGridTitle.Name = "DAQIQPAGE_lblGridTitle";
            lblGridTitle.Size = new Size(1454, 22);
            lblGridTitle.TabIndex = 0;
            lblGridTitle.Text = "تفاصيل المؤشرات المالية (القيمة وشكل العرض والحالة والإجراء المقترح)";

            Gc.Dock = DockStyle.Fill;
            Gc.Location = new Point(15, 40);
            Gc.MainView = Gv;
            Gc.Name = "DAQIQPAGE_Gc";
            Gc.Size = new Size(1454, 417);
            Gc.TabIndex = 1;
            Gc.ViewCollection.AddRange(new BaseView[] { Gv });

            Gv.DetailHeight = 306;
            Gv.GridControl = Gc;
            Gv.Name = "DAQIQPAGE_Gv";
            Gv.OptionsView.ShowGroupPanel = false;

            lblFootnote.Appearance.Font = new Font("Segoe UI", 9F);
            lblFootnote.Appearance.Options.UseFont = true;
            lblFootnote.Dock = DockStyle.Fill;
            lblFootnote.Location = new Point(15, 463);
            lblFootnote.Name = "DAQIQPAGE_lblFootnote";
            lblFootnote.Size = new Size(1454, 29);
            lblFootnote.TabIndex = 2;
            lblFootnote.Text = "اللوحة الداخلية المالية لقياس الأداء والسيولة ورأس المال العامل.";

            tabPageCharts.Appearance.Header.Font = new Font("Segoe UI", 9F);
            tabPageCharts.Appearance.Header.Options.UseFont = true;
            tabPageCharts.Appearance.HeaderActive.Font = new Font("Segoe UI", 10F);
            tabPageCharts.Appearance.HeaderActive.Options.UseFont = true;
            tabPageCharts.Appearance.PageClient.Font = new Font("Segoe UI", 9F);
            tabPageCharts.Appearance.PageClient.Options.UseFont = true;
            tabPageCharts.Controls.Add(chartsLayout);
            tabPageCharts.Name = "DAQIQPAGE_tabPageCharts";
            tabPageCharts.Size = new Size(1488, 515);
            tabPageCharts.Text = "المخططات البيانية";

            chartsLayout.ColumnCount = 2;
            chartsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            chartsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            chartsLayout.Controls.Add(cardChartProfitability, 0, 0);
            chartsLayout.Controls.Add(cardChartWorkingCapital, 1, 0);
            chartsLayout.Controls.Add(cardChartCashFlow, 0, 1);
            chartsLayout.Controls.Add(cardChartLiquidity, 1, 1);
            chartsLayout.Dock = DockStyle.Fill;
            chartsLayout.Location = new Point(0, 0);
            chartsLayout.Name = "DAQIQPAGE_chartsLayout";
            chartsLayout.RowCount = 2;
            chartsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            chartsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            chartsLayout.Size = new Size(1488, 515);
            chartsLayout.TabIndex = 0;

            cardChartProfitability.Controls.Add(chartProfitability);
            cardChartProfitability.Controls.Add(lblChartProfitability);
            cardChartProfitability.Dock = DockStyle.Fill;
            cardChartProfitability.Location = new Point(747, 3);
            cardChartProfitability.Name = "DAQIQPAGE_cardChartProfitability";
            cardChartProfitability.Size = new Size(738, 251);
            cardChartProfitability.TabIndex = 0;

            chartProfitability.Dock = DockStyle.Bottom;
            chartProfitability.Location = new Point(2, 41);
            chartProfitability.Name = "DAQIQPAGE_chartProfitability";
            chartProfitability.SeriesSerializable = new Series[0];
            chartProfitability.Size = new Size(734, 208);
            chartProfitability.TabIndex = 1;

            lblChartProfitability.Appearance.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            lblChartProfitability.Appearance.Options.UseFont = true;
            lblChartProfitability.Location = new Point(606, 9);
            lblChartProfitability.Name = "DAQIQPAGE_lblChartProfitability";
            lblChartProfitability.Size = new Size(82, 26);
            lblChartProfitability.TabIndex = 0;
            lblChartProfitability.Text = "الربحية %";

            cardChartWorkingCapital.Controls.Add(chartWorkingCapital);
            cardChartWorkingCapital.Controls.Add(lblChartWorkingCapital);
            cardChartWorkingCapital.Dock = DockStyle.Fill;
            cardChartWorkingCapital.Location = new Point(3, 3);
            cardChartWorkingCapital.Name = "DAQIQPAGE_cardChartWorkingCapital";
            cardChartWorkingCapital.Size = new Size(738, 251);
            cardChartWorkingCapital.TabIndex = 1;

            chartWorkingCapital.Dock = DockStyle.Bottom;
            chartWorkingCapital.Location = new Point(2, 41);
            chartWorkingCapital.Name = "DAQIQPAGE_chartWorkingCapital";
            chartWorkingCapital.SeriesSerializable = new Series[0];
            chartWorkingCapital.Size = new Size(734, 208);
            chartWorkingCapital.TabIndex = 1;

            lblChartWorkingCapital.Appearance.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            lblChartWorkingCapital.Appearance.Options.UseFont = true;
            lblChartWorkingCapital.Location = new Point(571, 9);
            lblChartWorkingCapital.Name = "DAQIQPAGE_lblChartWorkingCapital";
            lblChartWorkingCapital.Size = new Size(107, 26);
            lblChartWorkingCapital.TabIndex = 0;
            lblChartWorkingCapital.Text = "رأس المال العامل";

            cardChartCashFlow.Controls.Add(chartCashFlow);
            cardChartCashFlow.Controls.Add(lblChartCashFlow);
            cardChartCashFlow.Dock = DockStyle.Fill;
            cardChartCashFlow.Location = new Point(747, 260);
            cardChartCashFlow.Name = "DAQIQPAGE_cardChartCashFlow";
            cardChartCashFlow.Size = new Size(738, 252);
            cardChartCashFlow.TabIndex = 2;

            chartCashFlow.Dock = DockStyle.Bottom;
            chartCashFlow.Location = new Point(2, 41);
            chartCashFlow.Name = "DAQIQPAGE_chartCashFlow";
            chartCashFlow.SeriesSerializable = new Series[0];
            chartCashFlow.Size = new Size(734, 209);
            chartCashFlow.TabIndex = 1;

            lblChartCashFlow.Appearance.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            lblChartCashFlow.Appearance.Options.UseFont = true;
            lblChartCashFlow.Location = new Point(569, 9);
            lblChartCashFlow.Name = "DAQIQPAGE_lblChartCashFlow";
            lblChartCashFlow.Size = new Size(106, 26);
            lblChartCashFlow.TabIndex = 0;
            lblChartCashFlow.Text = "التدفقات النقدية";

            cardChartLiquidity.Controls.Add(chartLiquidity);
            cardChartLiquidity.Controls.Add(lblChartLiquidity);
            cardChartLiquidity.Dock = DockStyle.Fill;
            cardChartLiquidity.Location = new Point(3, 260);
            cardChartLiquidity.Name = "DAQIQPAGE_cardChartLiquidity";
            cardChartLiquidity.Size = new Size(738, 252);
            cardChartLiquidity.TabIndex = 3;

            chartLiquidity.Dock = DockStyle.Bottom;
            chartLiquidity.Location = new Point(2, 41);
            chartLiquidity.Name = "DAQIQPAGE_chartLiquidity";
            chartLiquidity.SeriesSerializable = new Series[0];
            chartLiquidity.Size = new Size(734, 209);
            chartLiquidity.TabIndex = 1;

            lblChartLiquidity.Appearance.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            lblChartLiquidity.Appearance.Options.UseFont = true;
            lblChartLiquidity.Location = new Point(600, 9);
            lblChartLiquidity.Name = "DAQIQPAGE_lblChartLiquidity";
            lblChartLiquidity.Size = new Size(107, 26);
            lblChartLiquidity.TabIndex = 0;
            lblChartLiquidity.Text = "السيولة";

            // Form
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1520, 788);
            Controls.Add(panelMain);
            Name = "r040_KPIs_Dashboard";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "لوحة مؤشرات الأداء المالية - Northwind | inside dashboard dosh";

            panelMain.ResumeLayout(false);
            tableRoot.ResumeLayout(false);
            ((ISupportInitialize)cardFilters).EndInit();
            cardFilters.ResumeLayout(false);
            headerLayout.ResumeLayout(false);
            headerLayout.PerformLayout();
            filterActionsLayout.ResumeLayout(false);
            filterActionsLayout.PerformLayout();
            ((ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)TxtDateFrom.Properties).EndInit();
            ((ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)TxtDateTo.Properties).EndInit();
            cardsLayout.ResumeLayout(false);
            ((ISupportInitialize)cardGrossMargin).EndInit();
            cardGrossMargin.ResumeLayout(false);
            cardGrossMargin.PerformLayout();
            ((ISupportInitialize)cardNetMargin).EndInit();
            cardNetMargin.ResumeLayout(false);
            cardNetMargin.PerformLayout();
            ((ISupportInitialize)cardCollectionDays).EndInit();
            cardCollectionDays.ResumeLayout(false);
            cardCollectionDays.PerformLayout();
            ((ISupportInitialize)cardCashCycle).EndInit();
            cardCashCycle.ResumeLayout(false);
            cardCashCycle.PerformLayout();
            ((ISupportInitialize)cardOperatingCash).EndInit();
            cardOperatingCash.ResumeLayout(false);
            cardOperatingCash.PerformLayout();
            ((ISupportInitialize)cardEndingCash).EndInit();
            cardEndingCash.ResumeLayout(false);
            cardEndingCash.PerformLayout();
            ((ISupportInitialize)tabMainContent).EndInit();
            tabMainContent.ResumeLayout(false);
            tabPageGrid.ResumeLayout(false);
            ((ISupportInitialize)cardGrid).EndInit();
            cardGrid.ResumeLayout(false);
            gridLayout.ResumeLayout(false);
            gridLayout.PerformLayout();
            ((ISupportInitialize)Gc).EndInit();
            ((ISupportInitialize)Gv).EndInit();
            tabPageCharts.ResumeLayout(false);
            chartsLayout.ResumeLayout(false);
            ((ISupportInitialize)cardChartProfitability).EndInit();
            cardChartProfitability.ResumeLayout(false);
            cardChartProfitability.PerformLayout();
            ((ISupportInitialize)chartProfitability).EndInit();
            ((ISupportInitialize)cardChartWorkingCapital).EndInit();
            cardChartWorkingCapital.ResumeLayout(false);
            cardChartWorkingCapital.PerformLayout();
            ((ISupportInitialize)chartWorkingCapital).EndInit();
            ((ISupportInitialize)cardChartCashFlow).EndInit();
            cardChartCashFlow.ResumeLayout(false);
            cardChartCashFlow.PerformLayout();
            ((ISupportInitialize)chartCashFlow).EndInit();
            ((ISupportInitialize)cardChartLiquidity).EndInit();
            cardChartLiquidity.ResumeLayout(false);
            cardChartLiquidity.PerformLayout();
            ((ISupportInitialize)chartLiquidity).EndInit();
            ResumeLayout(false);
        }

        /// <summary>
        /// Component container that Dispose checks before disposing.
        /// </summary>
        private IContainer components;

        private Panel panelMain;
        private TableLayoutPanel tableRoot;

        /// <summary>
        /// Header card: title, subtitle, the period label each load rewrites, the two date editors
        /// read by LoadKpisAsync and CreateReportContext, and the four buttons switched by
        /// SetUiEnabled.
        /// </summary>
        private PanelControl cardFilters;
        private TableLayoutPanel headerLayout;
        private LabelControl lblTitle;
        private LabelControl lblSubtitle;
        private LabelControl lblPeriodInfo;
        private TableLayoutPanel filterActionsLayout;
        private LabelControl lblFilterFrom;
        private DateEdit TxtDateFrom;
        private LabelControl lblFilterTo;
        private DateEdit TxtDateTo;
        private SimpleButton BtnLoad;
        private SimpleButton BtnPrint;
        private SimpleButton BtnExport;
        private SimpleButton BtnExit;

        /// <summary>
        /// Six KPI cards, each with a fixed title plus value and status labels that UpdateCard
        /// fills from the matching KpiName row.
        /// </summary>
        private TableLayoutPanel cardsLayout;
        private PanelControl cardGrossMargin;
        private LabelControl lblCardGrossMarginTitle;
        private LabelControl lblCardGrossMarginValue;
        private LabelControl lblCardGrossMarginStatus;

        private PanelControl cardNetMargin;
        private LabelControl lblCardNetMarginTitle;
        private LabelControl lblCardNetMarginValue;
        private LabelControl lblCardNetMarginStatus;

        private PanelControl cardCollectionDays;
        private LabelControl lblCardCollectionDaysTitle;
        private LabelControl lblCardCollectionDaysValue;
        private LabelControl lblCardCollectionDaysStatus;

        private PanelControl cardCashCycle;
        private LabelControl lblCardCashCycleTitle;
        private LabelControl lblCardCashCycleValue;
        private LabelControl lblCardCashCycleStatus;

        private PanelControl cardOperatingCash;
        private LabelControl lblCardOperatingCashTitle;
        private LabelControl lblCardOperatingCashValue;
        private LabelControl lblCardOperatingCashStatus;

        private PanelControl cardEndingCash;
        private LabelControl lblCardEndingCashTitle;
        private LabelControl lblCardEndingCashValue;
        private LabelControl lblCardEndingCashStatus;

        /// <summary>
        /// Tab control holding the grid page and the charts page; the grid page is selected at
        /// start.
        /// </summary>
        private DevExpress.XtraTab.XtraTabControl tabMainContent;
        private DevExpress.XtraTab.XtraTabPage tabPageGrid;
        private DevExpress.XtraTab.XtraTabPage tabPageCharts;

        /// <summary>
        /// Four chart cards, each pairing a title label with a chart that its Update*Chart method
        /// rebuilds on every bind.
        /// </summary>
        private TableLayoutPanel chartsLayout;
        private PanelControl cardChartProfitability;
        private LabelControl lblChartProfitability;
        private ChartControl chartProfitability;
        private PanelControl cardChartWorkingCapital;
        private LabelControl lblChartWorkingCapital;
        private ChartControl chartWorkingCapital;
        private PanelControl cardChartCashFlow;
        private LabelControl lblChartCashFlow;
        private ChartControl chartCashFlow;
        private PanelControl cardChartLiquidity;
        private LabelControl lblChartLiquidity;
        private ChartControl chartLiquidity;

        /// <summary>
        /// Grid card: Gv is Gc's main view, reached through Gc.MainView by ConfigureGrid and
        /// BindKpiResult, and the footnote label's text is set by BindKpiResult on each bind.
        /// </summary>
        private PanelControl cardGrid;
        private TableLayoutPanel gridLayout;
        private LabelControl lblGridTitle;
        private DevExpress.XtraGrid.GridControl Gc;
        private GridView Gv;
        private LabelControl lblFootnote;

        #endregion
    }
}
