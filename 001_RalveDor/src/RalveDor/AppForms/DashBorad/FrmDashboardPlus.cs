/*
 * Drives a tabbed dashboard form: it builds a filter from the date, period, store, region and
 * central-order editors, loads data for each tab through DashboardDataService, and paints each
 * registered chart panel itself with GDI+. The constructor registers chart panels once into a
 * panel-to-binding map. SetChartPoints replaces a binding's points and invalidates the panel, and
 * OnChartPaint then picks the donut, trend or bar renderer from the binding's kind. Per-tab load
 * state and a case-insensitive result cache are keyed by strings built from the database epoch,
 * the filter's cache key and the tab code. Filter edits made while the form sets its own defaults,
 * or before the first load, are ignored; later edits only mark the filter dirty and update the tab
 * status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraTab;
using DevExpress.XtraEditors;
using RalveDor.Classes;
using RalveDor.AppForms;
using RalveDor.AppReports.Common;
using RalveDor.Models;
using RalveDor.Properties;
using Localization2;

namespace RalveDor.AppForms.DashBorad
{
    public partial class FrmDashboardPlus : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Loaded results keyed by the strings from BuildTabCacheKey and BuildFilterCacheKey.
        /// Matching ignores case, so keys differing only in letter case share one entry.
        /// </summary>
        private readonly Dictionary<string, object> _cache = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds one entry for every DashboardTabCode value once InitializeTabStates has run, so
        /// code that indexes it directly by a tab code does not throw.
        /// </summary>
        private readonly Dictionary<DashboardTabCode, DashboardTabLoadState> _tabStates = new Dictionary<DashboardTabCode, DashboardTabLoadState>();
        /// <summary>
        /// Maps each registered chart panel to its chart kind and current points; OnChartPaint
        /// draws only panels that have an entry here.
        /// </summary>
        private readonly Dictionary<Panel, ChartBinding> _chartBindings = new Dictionary<Panel, ChartBinding>();
        private ThemePalette _theme;
        private RalveDor.Permission.PermissionRecord _permission;
        /// <summary>
        /// Token source for the running load; CancelLoads cancels it, disposes it and clears this
        /// field.
        /// </summary>
        private CancellationTokenSource _loadCts;
        /// <summary>
        /// While false, OnFilterChanged ignores edits, so filter changes made before the first load
        /// do not flag the filter as changed.
        /// </summary>
        private bool _loadedOnce;
        /// <summary>
        /// Set by OnFilterChanged when the user edits a filter after the first load.
        /// </summary>
        private bool _filterDirty;
        /// <summary>
        /// Set while the form writes filter values itself, so the EditValueChanged handlers wired
        /// in BindEvents do not treat those writes as user edits.
        /// </summary>
        private bool _changingFilterValues;
        private bool _darkMode;

        public FrmDashboardPlus()
        {
            InitializeComponent();
            // Runs before ConfigureCharts. RegisterChart skips null panels, so any chart panel
            // that is still null at that point never gets a binding or a Paint handler.
            BuildFinancialTab();
            Text = T("لوحة القيادة", "Painel de Controlo");
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            // Must run before anything indexes _tabStates, because InitializeAsync reads
            // _tabStates[tab] without checking for the key.
            InitializeTabStates();
            ConfigureCharts();
            BindEvents();
            EnableDoubleBufferingOnAll();
            // Runs last. OnChartPaint draws nothing while _theme is null, so charts painted before
            // a theme is set stay blank.
            ApplyTheme(false);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // In the designer the method stops here, so no defaults are set and no store lookup is
            // run.
            if (MelroliaErrorHandling.IsDesignTime(this)) return;

            // Every default written below raises EditValueChanged. The flag makes OnFilterChanged
            // ignore those events, and the finally block clears it even if LoadLookups throws.
            _changingFilterValues = true;
            try
            {
                // Fills deFrom and deTo with the default report range before the combo boxes get
                // their defaults.
                MelroliaReportDateGuard.ApplyDefaultRange(deFrom, deTo, 0);
                cboPeriod.EditValue = T("العام", "Ano");
                cboRegion.EditValue = T("الكل", "Todas");
                cboCentralOrder.EditValue = T("الكل", "Todos");
                LoadLookups();
            }
            finally
            {
                _changingFilterValues = false;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Any running load is cancelled first, then chart data is cleared, and only then does
            // the base close handling run.
            CancelLoads();
            ResetCharts();
            base.OnFormClosing(e);
        }

        private void InitializeTabStates()
        {
            // Adds one state object for each enum value, each tagged with its own code.
            foreach (DashboardTabCode tabCode in Enum.GetValues(typeof(DashboardTabCode)))
            {
                _tabStates[tabCode] = new DashboardTabLoadState { TabCode = tabCode };
            }
        }

        private void BindEvents()
        {
            btnRefresh.Click += OnRefreshClickedAsync;
            btnTheme.Click += ToggleDarkMode;

            // A tab switch and a refresh click use async handlers; the date, combo and store
            // editors all go to OnFilterChanged, which only marks the filter dirty.
            tabMain.SelectedPageChanged += OnTabPageChangedAsync;
            deFrom.EditValueChanged += OnFilterChanged;
            deTo.EditValueChanged += OnFilterChanged;
            cboPeriod.EditValueChanged += OnFilterChanged;
            lueStore.EditValueChanged += OnFilterChanged;
            cboRegion.EditValueChanged += OnFilterChanged;
            cboCentralOrder.EditValueChanged += OnFilterChanged;
        }

        private void ConfigureCharts()
        {
            RegisterChart(chartFinancialIncome, DashboardChartKind.Donut);
            RegisterChart(chartFinancialPosition, DashboardChartKind.Donut);
            RegisterChart(chartFinancialTrend, DashboardChartKind.Area);
            RegisterChart(chartFinancialRatios, DashboardChartKind.Bar);
            RegisterChart(chartCashFlow, DashboardChartKind.Bar);
            RegisterChart(chartRevenueExpense, DashboardChartKind.Line);
            RegisterChart(chartSalesByCategory, DashboardChartKind.Donut);
            RegisterChart(chartDailyTrend, DashboardChartKind.Area);
            RegisterChart(chartSlowItems, DashboardChartKind.HorizontalBar);
            RegisterChart(chartInventoryDetails, DashboardChartKind.HorizontalBar);
            RegisterChart(chartUsers, DashboardChartKind.HorizontalBar);
            RegisterChart(chartProfitAnalysis, DashboardChartKind.Donut);
            RegisterChart(chartInventoryMix, DashboardChartKind.Donut);
            RegisterChart(chartCashDaily, DashboardChartKind.Area);
            RegisterChart(chartPaymentMethods, DashboardChartKind.Donut);
            RegisterChart(chartDebtAging, DashboardChartKind.Donut);
            RegisterChart(chartDebtTop, DashboardChartKind.HorizontalBar);
            RegisterChart(chartCustomersTop, DashboardChartKind.HorizontalBar);
            RegisterChart(chartCustomersBalance, DashboardChartKind.HorizontalBar);
            RegisterChart(chartTopItems, DashboardChartKind.HorizontalBar);
            RegisterChart(chartBottomItems, DashboardChartKind.HorizontalBar);
            RegisterChart(chartCurrencies, DashboardChartKind.Donut);
            RegisterChart(chartSuppliers, DashboardChartKind.HorizontalBar);
            RegisterChart(chartSuppliersBalance, DashboardChartKind.HorizontalBar);
            RegisterChart(chartUsersTab, DashboardChartKind.HorizontalBar);
            RegisterChart(chartTimeTrend, DashboardChartKind.Line);
            RegisterChart(chartProjectTopProfit, DashboardChartKind.HorizontalBar);
            RegisterChart(chartProjectLowProfit, DashboardChartKind.HorizontalBar);
            RegisterChart(chartProjectCostCenters, DashboardChartKind.Donut);
            RegisterChart(chartProjectCompletion, DashboardChartKind.Bar);
            RegisterChart(chartProjectStatus, DashboardChartKind.Donut);
        }

        private void RegisterChart(Panel panel, DashboardChartKind kind)
        {
            // A null panel is skipped, so it gets no handlers and no binding.
            if (panel == null) return;

            panel.Paint += OnChartPaint;
            // Redraws the chart at the new client size whenever the panel is resized.
            panel.Resize += delegate { panel.Invalidate(); };
            EnableDoubleBuffering(panel);
            // Each panel starts with an empty point list, so OnChartPaint draws the "no data" text
            // until SetChartPoints supplies points.
            _chartBindings[panel] = new ChartBinding
            {
                Kind = kind,
                Points = new List<DashboardChartPointDto>()
            };
        }

        private void OnFilterChanged(object sender, EventArgs e)
        {
            // Only user edits made after the first load count; edits during OnLoad's default setup
            // or before any load are dropped.
            if (_changingFilterValues || !_loadedOnce) return;

            _filterDirty = true;
            // Only the status of the selected tab is updated here; other tabs keep their status
            // text.
            SetTabStatus(GetSelectedTabCode(), T("تغيّرت الفلاتر", "Filtros alterados"), false);
        }

        private void LoadLookups()
        {
            try
            {
                DashboardDataService service = new DashboardDataService();
                // The service call runs on the UI thread with no cancellation.
                List<DashboardLookupDto> stores = service.LoadStores(CancellationToken.None);
                // Adds an Id 0 "all stores" entry at the top. BuildFilter turns any id of 0 or
                // less into no store filter, so this entry means every store.
                stores.Insert(0, new DashboardLookupDto { Id = 0, Name = T("كل المخازن", "Todos os armazéns") });

                lueStore.Properties.DataSource = stores;
                lueStore.Properties.DisplayMember = "Name";
                lueStore.Properties.ValueMember = "Id";
                // Selects the all-stores entry by its Id 0.
                lueStore.EditValue = 0;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "FrmDashboardStores.LoadStores", "تحميل المخازن", null, "LOAD_DASHBOARD_STORES_FAILED", null, null, null, MelroliaErrorSeverity.Error);
                lueStore.Properties.DataSource = new List<DashboardLookupDto>
                {
                    new DashboardLookupDto { Id = 0, Name = T("كل المخازن", "Todos os armazéns") }
                };
                lueStore.EditValue = 0;

                MessageBox.Show(this,
                    T("تعذر تحميل قائمة المخازن. سيعمل فلتر كل المخازن حتى تعود الاتصالات إلى وضعها الطبيعي.",
                      "Não foi possível carregar a lista de armazéns. O filtro Todos os armazéns continuará disponível até normalizar as ligações."),
                    T("تحذير", "Aviso"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private async Task InitializeAsync()
        {
            // The tabs whose load state is reset before the forced refresh.
            List<DashboardTabCode> tabs = new List<DashboardTabCode>
            {
                DashboardTabCode.Financial,
                DashboardTabCode.Overview,
                DashboardTabCode.Cash,
                DashboardTabCode.Debts,
                DashboardTabCode.Customers,
                DashboardTabCode.Items,
                DashboardTabCode.Currencies,
                DashboardTabCode.Suppliers,
                DashboardTabCode.Users,
                DashboardTabCode.Time,
                DashboardTabCode.Projects
            };

            foreach (DashboardTabCode tab in tabs)
            {
                DashboardTabLoadState state = _tabStates[tab];
                // Marking each listed tab dirty and clearing its last load time and filter key
                // makes the refresh treat none of them as already loaded.
                state.IsDirty = true;
                state.LastLoadedUtc = null;
                state.LastFilterKey = null;
            }

            // The refresh is called with true after every listed tab has been reset.
            await RefreshAsync(true);
        }

        private object LoadTabData(DashboardDataService service, DashboardTabCode tabCode, DashboardFilterDto filter, CancellationToken cancellationToken)
        {
            // Picks the service call for the tab. Overview and any code without its own case fall
            // through to LoadOverview, matching GetSelectedTabCode, which returns Overview for any
            // unrecognised page.
            switch (tabCode)
            {
                case DashboardTabCode.Financial: return service.LoadFinancialStatements(filter, cancellationToken);
                case DashboardTabCode.Cash: return service.LoadCashTab(filter, cancellationToken);
                case DashboardTabCode.Debts: return service.LoadDebtsTab(filter, cancellationToken);
                case DashboardTabCode.Customers: return service.LoadCustomersTab(filter, cancellationToken);
                case DashboardTabCode.Items: return service.LoadItemsTab(filter, cancellationToken);
                case DashboardTabCode.Currencies: return service.LoadCurrenciesTab(filter, cancellationToken);
                case DashboardTabCode.Suppliers: return service.LoadSuppliersTab(filter, cancellationToken);
                case DashboardTabCode.Users: return service.LoadUsersTab(filter, cancellationToken);
                case DashboardTabCode.Time: return service.LoadTimeTab(filter, cancellationToken);
                case DashboardTabCode.Projects: return service.LoadProjects(filter, cancellationToken);
                default: return service.LoadOverview(filter, cancellationToken);
            }
        }

        private DashboardFilterDto BuildFilter()
        {
            // An empty or DBNull date editor falls back to today. For example, with deFrom empty
            // and deTo empty the filter covers only today.
            DateTime from = DateTime.Today;
            if (deFrom.EditValue != null && deFrom.EditValue != DBNull.Value)
            {
                from = Convert.ToDateTime(deFrom.EditValue).Date;
            }

            DateTime to = DateTime.Today;
            if (deTo.EditValue != null && deTo.EditValue != DBNull.Value)
            {
                to = Convert.ToDateTime(deTo.EditValue).Date;
            }

            // A range ending before it starts is rejected with FilterDateException rather than
            // being swapped. Callers such as ClearCachedResults catch this.
            if (to < from)
            {
                throw new FilterDateException(T("تاريخ النهاية يجب ألا يسبق تاريخ البداية.", "A data de fim não pode anteceder a data de início."));
            }

            int? storeId = null;
            if (lueStore.EditValue != null && lueStore.EditValue != DBNull.Value)
            {
                int parsedStoreId = Convert.ToInt32(lueStore.EditValue);
                // Id 0 (the all-stores entry) and negative ids leave StoreId null, which means no
                // store restriction. A value Convert.ToInt32 cannot convert throws here.
                if (parsedStoreId > 0)
                {
                    storeId = parsedStoreId;
                }
            }

            return new DashboardFilterDto
            {
                DateFrom = from,
                DateTo = to,
                PeriodCode = ResolvePeriodCode(Convert.ToString(cboPeriod.EditValue)),
                StoreId = storeId,
                RegionCode = Convert.ToString(cboRegion.EditValue),
                CentralOrderCode = Convert.ToString(cboCentralOrder.EditValue)
            };
        }

        private static string ResolvePeriodCode(string displayValue)
        {
            // Empty input defaults to the year period code. Otherwise the display text is checked
            // for the custom word first and then the month word, and anything else falls back to
            // the year code.
            if (string.IsNullOrWhiteSpace(displayValue)) return T("العام", "Ano");
            if (displayValue.Contains(T("مخصص", "Person")))
            {
                return T("مخصص", "Person");
            }

            if (displayValue.Contains(T("شهر", "mês")))
            {
                return T("شهر", "mês");
            }

            return T("العام", "Ano");
        }

        private static string CacheKeyPrefix()
        {
            // The database epoch is part of every cache key, so keys built after the epoch changes
            // never match entries stored under an earlier epoch.
            return "V=" + MelroliaDatabaseContext.Epoch.ToString(CultureInfo.InvariantCulture) + UiStrings.ColonSuffix();
        }

        private string BuildTabCacheKey(DashboardFilterDto filter, DashboardTabCode tabCode)
        {
            // A tab's key is the epoch prefix, the filter's own key, the colon suffix and the tab
            // code name, so each tab under each filter gets its own cache slot.
            return CacheKeyPrefix() + filter.CacheKey + UiStrings.ColonSuffix() + tabCode.ToString();
        }

        private string BuildFilterCacheKey(DashboardFilterDto filter)
        {
            // The filter-wide key uses the fixed "::ACASH" suffix in place of a tab code.
            return CacheKeyPrefix() + filter.CacheKey + "::ACASH";
        }

        private void ClearCachedResults()
        {
            DashboardFilterDto filter;
            try
            {
                // If the current filter can't be built, for example because the end date is before
                // the start date, the whole cache is dropped, since there is no filter key to
                // clear selectively.
                filter = BuildFilter();
            }
            catch (Exception)
            {
                _cache.Clear();
                return;
            }

            // Any key containing the filter's cache key followed by the colon suffix is removed.
            // This covers every per-tab key from BuildTabCacheKey for this filter, whatever the
            // epoch.
            string filterPrefix = filter.CacheKey + UiStrings.ColonSuffix();
            List<string> keys = _cache.Keys
                .Where(delegate(string key) { return key.IndexOf(filterPrefix, StringComparison.OrdinalIgnoreCase) >= 0; })
                .ToList();

            foreach (string key in keys)
            {
                _cache.Remove(key);
            }

            foreach (DashboardTabLoadState state in _tabStates.Values)
            {
                // Clearing LastFilterKey on tabs last loaded with this filter means they no longer
                // record a load under the current filter.
                if (string.Equals(state.LastFilterKey, filter.CacheKey, StringComparison.OrdinalIgnoreCase))
                {
                    state.LastFilterKey = null;
                }
            }
        }

        private void CancelLoads()
        {
            // The field is cleared before cancelling, so a second call, for example a close right
            // after a refresh, finds null and returns instead of cancelling or disposing the same
            // source twice.
            CancellationTokenSource cts = _loadCts;
            _loadCts = null;
            if (cts == null) return;

            try
            {
                // Exceptions from an already disposed source or from cancellation callbacks are
                // swallowed, so closing or reloading goes on regardless.
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (AggregateException)
            {
            }

            cts.Dispose();
        }

        private DashboardTabCode GetSelectedTabCode()
        {
            XtraTabPage page = tabMain.SelectedTabPage;
            // Each known page maps to its code; the overview page and any page not listed map to
            // Overview.
            if (page == tpFinancial) return DashboardTabCode.Financial;
            if (page == tpCash) return DashboardTabCode.Cash;
            if (page == tpDebts) return DashboardTabCode.Debts;
            if (page == tpCustomers) return DashboardTabCode.Customers;
            if (page == tpItems) return DashboardTabCode.Items;
            if (page == tpCurrencies) return DashboardTabCode.Currencies;
            if (page == tpSuppliers) return DashboardTabCode.Suppliers;
            if (page == tpUsers) return DashboardTabCode.Users;
            if (page == tpTime) return DashboardTabCode.Time;
            if (page == tpProjects) return DashboardTabCode.Projects;
            return DashboardTabCode.Overview;
        }

        private void ResetKpiValues()
        {
            // An ellipsis shows in every KPI value while data loads; ShowKpiHints replaces these
            // with a dash when there is nothing to show.
            lblSalesValue.Text = "…";
            lblExpensesValue.Text = "…";
            lblGrossValue.Text = "…";
            lblNetValue.Text = "…";
            lblKpiCashValue.Text = "…";
            lblKpiReceivablesValue.Text = "…";
            lblKpiPayablesValue.Text = "…";
            lblKpiInventoryValue.Text = "…";
        }

        private void ShowKpiHints(string notes, string hint = null)
        {
            string dash = "—";
            lblSalesValue.Text = dash;
            lblExpensesValue.Text = dash;
            lblGrossValue.Text = dash;
            lblNetValue.Text = dash;
            lblKpiCashValue.Text = dash;
            lblKpiReceivablesValue.Text = dash;
            lblKpiPayablesValue.Text = dash;
            lblKpiInventoryValue.Text = dash;

            // With no hint the text is the "no data" message. Notes, when present, are trimmed and
            // appended after a dash with a trailing ellipsis, for example hint "X" and notes "
            // late " give "X — late…".
            string message = string.IsNullOrWhiteSpace(hint) ? T("لا توجد بيانات", "Sem dados") : hint;
            if (!string.IsNullOrWhiteSpace(notes))
            {
                message = message + " — " + notes.Trim() + "…";
            }

            // The same message goes to all four KPI hint labels, and the four change labels are
            // set to the monthly-average caption.
            lblKpiCashHint.Text = message;
            lblKpiReceivablesHint.Text = message;
            lblKpiPayablesHint.Text = message;
            lblKpiInventoryHint.Text = message;
            lblSalesChange.Text = T("متوسط شهري", "/ mês");
            lblExpensesChange.Text = T("متوسط شهري", "/ mês");
            lblGrossChange.Text = T("متوسط شهري", "/ mês");
            lblNetChange.Text = T("متوسط شهري", "/ mês");
        }

        private void DrawTrendChart(Graphics g, Rectangle area, List<DashboardChartPointDto> points, bool fill)
        {
            // The plot is inset 16 px left and right, 12 px at the top and 24 px at the bottom for
            // labels. For a 300×200 area the plot is at (16,12) with size 268×164, so its bottom
            // is 176.
            Rectangle plot = new Rectangle(area.Left + 16, area.Top + 12, area.Width - 32, area.Height - 36);
            // One point would divide by zero in the x spacing below, so it is drawn as a single
            // bar instead. An empty list never gets here because OnChartPaint checks for it first.
            if (points.Count == 1)
            {
                DrawVerticalBars(g, area, points);
                return;
            }

            decimal minValue = points.Min(delegate(DashboardChartPointDto point) { return point.Value; });
            decimal maxValue = points.Max(delegate(DashboardChartPointDto point) { return point.Value; });
            // A flat series would divide by zero. Widening the range by 1 each way puts every
            // point at mid-height, so values 5,5 become min 4, max 6 and ratio 0.5.
            if (maxValue == minValue)
            {
                maxValue += 1;
                minValue -= 1;
            }

            using (Pen gridPen = new Pen(_theme.GridLine))
            {
                for (int i = 0; i < 4; i++)
                {
                    // Four grid lines at 0, 1/3, 2/3 and the full plot height.
                    float y = plot.Top + (plot.Height * i / 3f);
                    g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
                }
            }

            PointF[] pointsArray = new PointF[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                // Points are spread evenly from the plot's left to right edge and scaled between
                // min and max. With the 268×164 plot and values 10,20,30, the points land at x 16,
                // 150, 284 and y 176, 94, 12.
                float x = plot.Left + ((float)(plot.Width * i) / (points.Count - 1));
                float yRatio = (float)((points[i].Value - minValue) / (maxValue - minValue));
                float y = plot.Bottom - yRatio * plot.Height;
                pointsArray[i] = new PointF(x, y);
            }

            if (fill)
            {
                // The area fill is the line's points closed with two extra points on the plot
                // bottom under the first and last x, drawn at alpha 38 of the primary colour.
                PointF[] fillPoints = new PointF[pointsArray.Length + 2];
                fillPoints[0] = new PointF(pointsArray[0].X, plot.Bottom);
                Array.Copy(pointsArray, 0, fillPoints, 1, pointsArray.Length);
                fillPoints[fillPoints.Length - 1] = new PointF(pointsArray[pointsArray.Length - 1].X, plot.Bottom);

                using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(38, _theme.Primary)))
                {
                    g.FillPolygon(fillBrush, fillPoints);
                }
            }

            using (Pen linePen = new Pen(_theme.Primary, 2.4f))
            {
                g.DrawLines(linePen, pointsArray);
            }

            using (SolidBrush dotBrush = new SolidBrush(_theme.Primary))
            {
                foreach (PointF p in pointsArray)
                {
                    g.FillEllipse(dotBrush, p.X - 3, p.Y - 3, 6, 6);
                }
            }

            using (SolidBrush textBrush = new SolidBrush(_theme.MutedText))
            using (Font labelFont = new Font(UiStrings.DefaultFontFamily(), 7.3f))
            {
                // At most about six x labels. With 12 points the step is 2, so points 0,2,4,6,8,10
                // are labelled. Fewer than 12 points gives a step of 1.
                int step = Math.Max(1, points.Count / 6);
                for (int i = 0; i < points.Count; i += step)
                {
                    string label = TrimLabel(points[i].Label, 8);
                    SizeF size = g.MeasureString(label, labelFont);
                    g.DrawString(label, labelFont, textBrush, pointsArray[i].X - size.Width / 2, plot.Bottom + 5);
                }
            }
        }

        private void DrawDonutChart(Graphics g, Rectangle area, List<DashboardChartPointDto> points)
        {
            // Slices use absolute values, so negatives take space by size. A total of zero,
            // including an empty list, shows the "no data" text.
            decimal total = points.Sum(delegate(DashboardChartPointDto point) { return Math.Abs(point.Value); });
            if (total <= 0)
            {
                using (SolidBrush emptyBrush = new SolidBrush(_theme.MutedText))
                using (Font emptyFont = new Font(UiStrings.DefaultFontFamily(), 8.5f, FontStyle.Bold))
                {
                    DrawCenteredText(g, T("لا توجد بيانات", "Sem dados"), emptyFont, emptyBrush, area);
                }
                return;
            }

            // The ring is as tall as the area less 24 px, but no wider than half the area so the
            // legend fits. A 300×200 area gives min(176,150)=150. Below 70 px it uses the smaller
            // side less 20, so 100×80 gives 50, then 60.
            int size = Math.Min(area.Height - 24, area.Width / 2);
            if (size < 70) size = Math.Min(area.Width, area.Height) - 20;

            Rectangle pieBounds = new Rectangle(area.Left + 16, area.Top + (area.Height - size) / 2, size, size);
            // Slices start at the top (-90°) and go clockwise. Values 30, -10 and 60 (total 100)
            // sweep 108°, 36° and 216°.
            float startAngle = -90;

            for (int i = 0; i < points.Count; i++)
            {
                float sweep = (float)(Math.Abs(points[i].Value) / total * 360m);
                using (SolidBrush sliceBrush = new SolidBrush(GetSeriesColor(i)))
                {
                    g.FillPie(sliceBrush, pieBounds, startAngle, sweep);
                }
                startAngle += sweep;
            }

            // Covering 56% of the diameter with the card background turns the pie into a ring, so
            // a 150 px pie gets an 84 px hole.
            int holeSize = (int)(size * 0.56);
            Rectangle holeBounds = new Rectangle(
                pieBounds.Left + (size - holeSize) / 2,
                pieBounds.Top + (size - holeSize) / 2,
                holeSize,
                holeSize);

            using (SolidBrush holeBrush = new SolidBrush(_theme.CardBack))
            {
                g.FillEllipse(holeBrush, holeBounds);
            }

            Rectangle legendBounds = new Rectangle(
                pieBounds.Right + 18,
                area.Top + 10,
                area.Right - pieBounds.Right - 22,
                area.Height - 20);

            using (Font legendFont = new Font(UiStrings.DefaultFontFamily(), 7.8f, FontStyle.Bold))
            using (SolidBrush textBrush = new SolidBrush(_theme.Text))
            {
                int y = legendBounds.Top + 4;
                // The legend lists at most six entries, one per series colour, 20 px apart. Slices
                // past the sixth are drawn but not listed.
                for (int i = 0; i < points.Count && i < 6; i++)
                {
                    using (SolidBrush colorBrush = new SolidBrush(GetSeriesColor(i)))
                    {
                        g.FillEllipse(colorBrush, legendBounds.Left, y + 4, 9, 9);
                    }

                    // Each legend entry is the label cut to 18 characters, the reference
                    // separator, and the slice's share of the absolute total.
                    string legend = TrimLabel(points[i].Label, 18) + UiStrings.ReferenceSeparator() +
                                    FormatPercentage(points[i].Value, total);

                    g.DrawString(legend, legendFont, textBrush, legendBounds.Left + 16, y);
                    y += 20;
                }
            }
        }

        private void DrawCenteredText(Graphics g, string text, Font font, Brush brush, Rectangle bounds)
        {
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.DrawString(text, font, brush, bounds, format);
            }
        }

        private Color GetSeriesColor(int index)
        {
            Color[] colors = {
                _theme.Primary, _theme.Success, _theme.Danger, _theme.Purple, _theme.Orange, _theme.Cyan
            };
            // Colours repeat every six series, so index 7 gets Success. The absolute value keeps a
            // negative index in range.
            return colors[Math.Abs(index) % colors.Length];
        }

        private string TrimLabel(string text, int maxLength)
        {
            // Null or blank labels show the empty marker. Longer labels are cut and get an
            // ellipsis, so "Electronics" with a limit of 8 becomes "Electron…".
            if (string.IsNullOrWhiteSpace(text)) return UiStrings.EmptyMarker();
            text = text.Trim();
            if (text.Length <= maxLength) return text;
            return text.Substring(0, maxLength) + "…";
        }

        private string FormatCompactValue(decimal value)
        {
            decimal abs = Math.Abs(value);
            // The thresholds use the absolute value, so negatives scale too. For example, -1500 is
            // divided by 1000 and shown with the thousands word, and 2,500,000 is divided by one
            // million. Values under 1000 use the currency format.
            if (abs >= 1000000000m) return (value / 1000000000m).ToString(MelroliaReportSharedTextRenderer.QuantityFormat) + " " + T("مليار", "mil milhões");
            if (abs >= 1000000m) return (value / 1000000m).ToString(MelroliaReportSharedTextRenderer.QuantityFormat) + " " + T("مليون", "milhões");
            if (abs >= 1000m) return (value / 1000m).ToString(MelroliaReportSharedTextRenderer.QuantityFormat) + " " + T("ألف", "mil");
            return value.ToString(MelroliaReportCommonSchema.CurrencyFormat);
        }

        private string FormatPercentage(decimal value, decimal total)
        {
            if (total == 0) return "0%";
            // Math.Round uses banker's rounding here, so 12.5 becomes 12 and 13.5 becomes 14. The
            // value's sign is dropped, matching the donut's absolute slices.
            return (Math.Round(Math.Abs(value) / total * 100m, 0)).ToString(MelroliaReportCommonSchema.CurrencyFormat) + "%";
        }

        private void EnableDoubleBufferingOnAll()
        {
            EnableDoubleBuffering(root);
            EnableDoubleBuffering(kpiTable);

            // Double buffering is turned on for the root, the KPI table and each tab's scroll and
            // layout containers.
            EnableDoubleBuffering(scrollFinancial);
            EnableDoubleBuffering(scrollOverview);
            EnableDoubleBuffering(scrollCash);
            EnableDoubleBuffering(scrollDebts);
            EnableDoubleBuffering(scrollCustomers);
            EnableDoubleBuffering(scrollItems);
            EnableDoubleBuffering(scrollCurrencies);
            EnableDoubleBuffering(scrollSuppliers);
            EnableDoubleBuffering(scrollUsers);
            EnableDoubleBuffering(scrollTime);
            EnableDoubleBuffering(scrollProjects);

            EnableDoubleBuffering(layoutFinancial);
            EnableDoubleBuffering(layoutOverview);
            EnableDoubleBuffering(layoutCash);
            EnableDoubleBuffering(layoutDebts);
            EnableDoubleBuffering(layoutCustomers);
            EnableDoubleBuffering(layoutItems);
            EnableDoubleBuffering(layoutCurrencies);
            EnableDoubleBuffering(layoutSuppliers);
            EnableDoubleBuffering(layoutUsers);
            EnableDoubleBuffering(layoutTime);
            EnableDoubleBuffering(layoutProjects);
        }

        private void EnableDoubleBuffering(Control control)
        {
            if (control == null) return;
            // Nothing happens unless the shared DoubleBuffered property accessor is present and
            // writable; disposed or disposing controls are skipped as well.
            if (_doubleBufferedProperty == null || !_doubleBufferedProperty.CanWrite) return;
            if (control.IsDisposed || control.Disposing) return;

            _doubleBufferedProperty.SetValue(control, true, null);
        }

        private void HandleChartPaint(object sender, PaintEventArgs e)
        {
        }

        private static string T(string arabic, string portuguese) => RalveDor.Localization.MelroliaLocalizationCatalog.T(arabic, portuguese);

        private static string FormatMoney(decimal value) => MelroliaMoneyPrint.FormatBase(value);

        private static bool IsProfitRateRow(DashboardFinancialRowDto row) => row != null && row.IsProfitFigure;

        private static bool IsCostFinancialRow(DashboardFinancialRowDto row) => row != null && row.IsCostFigure;

        /// <summary>A null list draws as empty; the panel repaints with the new points.</summary>
        private void SetChartPoints(Panel panel, List<DashboardChartPointDto> points)
        {
            ChartBinding binding;
            // Panels that were never registered are ignored.
            if (panel == null || !_chartBindings.TryGetValue(panel, out binding)) return;
            binding.Points = points ?? new List<DashboardChartPointDto>();
            panel.Invalidate();
        }

        private void ResetCharts()
        {
            // Each binding gets a new empty list; no repaint is requested here.
            foreach (ChartBinding binding in _chartBindings.Values)
                binding.Points = new List<DashboardChartPointDto>();
        }

        private void InvalidateCharts()
        {
            foreach (Panel panel in _chartBindings.Keys)
                panel.Invalidate();
        }

        private void OnChartPaint(object sender, PaintEventArgs e)
        {
            Panel panel = sender as Panel;
            ChartBinding binding;
            // Painting is skipped for unregistered panels and while no theme is set.
            if (panel == null || _theme == null || !_chartBindings.TryGetValue(panel, out binding)) return;

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Rectangle area = panel.ClientRectangle;
            List<DashboardChartPointDto> points = binding.Points ?? new List<DashboardChartPointDto>();
            // Donuts are checked before the empty-list test because DrawDonutChart shows its own
            // "no data" text when the total is zero.
            if (binding.Kind == DashboardChartKind.Donut)
            {
                DrawDonutChart(e.Graphics, area, points);
                return;
            }

            if (points.Count == 0)
            {
                using (SolidBrush brush = new SolidBrush(_theme.MutedText))
                using (Font font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.5f, FontStyle.Bold))
                {
                    DrawCenteredText(e.Graphics, T("لا توجد بيانات", "Sem dados"), font, brush, area);
                }
                return;
            }

            // Line and Area both go through DrawTrendChart, and only Area fills under the line.
            // Bar, HorizontalBar and any other kind are drawn as vertical bars.
            if (binding.Kind == DashboardChartKind.Line || binding.Kind == DashboardChartKind.Area)
                DrawTrendChart(e.Graphics, area, points, binding.Kind == DashboardChartKind.Area);
            else
                DrawVerticalBars(e.Graphics, area, points);
        }

        /// <summary>Bars stand on a zero baseline; a negative value hangs below it in the danger colour.</summary>
        private void DrawVerticalBars(Graphics g, Rectangle area, List<DashboardChartPointDto> points)
        {
            Rectangle plot = new Rectangle(area.Left + 16, area.Top + 12, area.Width - 32, area.Height - 36);
            // Clamping max to at least 0 and min to at most 0 keeps the zero baseline inside the
            // plot. If every value is 0, max becomes 1 and the baseline sits on the plot bottom.
            decimal maxValue = Math.Max(0m, points.Max(delegate(DashboardChartPointDto point) { return point.Value; }));
            decimal minValue = Math.Min(0m, points.Min(delegate(DashboardChartPointDto point) { return point.Value; }));
            if (maxValue == minValue) maxValue = minValue + 1;

            // With values 40 and -10 on a 164 px plot ending at 176, the range is 50 and the
            // baseline is at 176 - 10/50×164 = 143.2. The 40 bar runs from y 12 down to the
            // baseline; the -10 bar runs from the baseline to 176.
            float zeroY = plot.Bottom - (float)((0m - minValue) / (maxValue - minValue)) * plot.Height;
            // Each point gets an equal slot, and its bar fills the middle 60% with a 20% gap on
            // each side.
            float slot = (float)plot.Width / points.Count;
            using (Font labelFont = new Font(Localization2.UiStrings.DefaultFontFamily(), 7.3f))
            using (SolidBrush textBrush = new SolidBrush(_theme.MutedText))
            {
                for (int i = 0; i < points.Count; i++)
                {
                    float y = plot.Bottom - (float)((points[i].Value - minValue) / (maxValue - minValue)) * plot.Height;
                    RectangleF bar = new RectangleF(plot.Left + i * slot + slot * 0.2f, Math.Min(y, zeroY), slot * 0.6f, Math.Abs(zeroY - y));
                    using (SolidBrush barBrush = new SolidBrush(points[i].Value < 0 ? _theme.Danger : GetSeriesColor(i)))
                    {
                        g.FillRectangle(barBrush, bar);
                    }

                    string label = TrimLabel(points[i].Label, 8);
                    SizeF size = g.MeasureString(label, labelFont);
                    g.DrawString(label, labelFont, textBrush, bar.Left + bar.Width / 2 - size.Width / 2, plot.Bottom + 5);
                }
            }
        }

        private void ApplyGridTheme()
        {
            // Each grid control found under the form gets the theme's card background and text
            // colour.
            foreach (DevExpress.XtraGrid.GridControl grid in EnumerateControls<DevExpress.XtraGrid.GridControl>(this))
            {
                grid.BackColor = _theme.CardBack;
                grid.ForeColor = _theme.Text;
            }
        }
    }
}
