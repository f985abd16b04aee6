/*
 * Holds the home dashboard tab's state and turns a loaded summary into labels, KPI values and
 * charts. ApplySummary takes one summary object and passes its parts to the header, KPI, financial
 * and chart steps in a fixed order. Each chart step clears its chart and builds new series on
 * every call. ApplyPalette walks the whole control tree and picks colors mostly from control name
 * suffixes. It stores the palette in _palette, which StyleButton, StyleChart and GetSeriesColor
 * then read, so a theme change only reaches controls that are styled again afterwards.
 */
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using RalveDor.Classes;
using RalveDor.Models;
using App.Transfers.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RalveDor.AppForms.Home
{
    public partial class FrmHomeTab : XtraForm
    {
        private LabelControl _lblFinRegulatoryDeferral;
        private bool _dashboardLoadFaultReported;
        private string _dashboardLoadFaultCode;
        private readonly RalveDor.Classes.DatabaseAccess _db = new RalveDor.Classes.DatabaseAccess();
        private readonly RalveDor.Classes.HomeTabDataService _dataService;
        /// <summary>
        /// Source for the dashboard load currently running; CancelDashboardLoad reads it once into
        /// a local so the null check and the Cancel call act on the same instance.
        /// </summary>
        private CancellationTokenSource _loadCts;
        private bool _canViewDashboardData;
        private bool _dashboardLoadedOnce;
        private bool _isReloadingDashboard;
        private bool _reloadRequested;
        private bool _forceReloadRequested;
        private bool _formClosed;
        private bool _suppressClosingPrompt;

        /// <summary>
        /// Row heights of the dashboard layout; the fixed sections add up to the root height: 250 +
        /// 175 + 125 + 300 + 360 + 360 + 120 = 1690.
        /// </summary>
        private const int DashboardRootMinimumWidth = 980;
        private const int DashboardWelcomeHeight = 250;
        private const int DashboardQuickHeight = 175;
        private const int DashboardKpiHeight = 125;
        private const int DashboardSummaryHeight = 300;
        private const int DashboardChartsTopHeight = 360;
        private const int DashboardChartsBottomHeight = 360;
        private const int DashboardAboutHeight = 120;
        private const int DashboardRootHeight = 1690;

        /// <summary>
        /// Starts with the light palette; ApplyPalette replaces it when the skin is dark.
        /// </summary>
        private ThemePalette _palette = ThemePalette.PaletteFor(false);

        private IContainer components;
        private Panel panelMain;
        private TableLayoutPanel tableRoot;
        private HomeTabCardPanel cardWelcome;
        private HomeTabCardPanel cardLogo;
        private PictureEdit picLogo;
        private LabelControl lblLogoText;
        private LabelControl lblWelcomeTitle;
        private LabelControl lblWelcomeSubTitle;
        private HomeTabCardPanel cardHeaderCompany;
        private LabelControl lblHeaderCompanyIcon;
        private LabelControl lblHeaderCompanyCaption;
        private LabelControl lblHeaderCompanyValue;
        private HomeTabCardPanel cardHeaderDate;
        private LabelControl lblHeaderDateIcon;
        private LabelControl lblHeaderDateCaption;
        private LabelControl lblHeaderDateValue;
        private HomeTabCardPanel cardHeaderTime;
        private LabelControl lblHeaderTimeIcon;
        private LabelControl lblHeaderTimeCaption;
        private LabelControl lblHeaderTimeValue;
        private HomeTabCardPanel cardCompliance;
        private LabelControl lblComplianceIcon;
        private LabelControl lblCompliance;
        private HomeTabCardPanel cardQuick;
        private LabelControl lblQuickTitle;
        private TableLayoutPanel tableQuick;
        private SimpleButton btnQuickItems;
        private SimpleButton btnQuickSaleInvoice;
        private SimpleButton btnQuickPurchaseInvoice;
        private SimpleButton btnQuickPaymentVoucher;
        private SimpleButton btnQuickReceiptVoucher;
        private SimpleButton btnQuickTrialBalance;
        private SimpleButton btnAiChat;
        private SimpleButton btnAboutHub;
        private SimpleButton btnRestart;
        private TableLayoutPanel kpiGrid;
        private HomeTabCardPanel cardKpiItems;
        private LabelControl lblKpiItemsTitle;
        private LabelControl lblKpiItemsValue;
        private LabelControl lblKpiItemsUnit;
        private HomeTabCardPanel cardKpiCash;
        private LabelControl lblKpiCashTitle;
        private LabelControl lblKpiCashValue;
        private LabelControl lblKpiCashUnit;
        private HomeTabCardPanel cardKpiInventory;
        private LabelControl lblKpiInventoryTitle;
        private LabelControl lblKpiInventoryValue;
        private LabelControl lblKpiInventoryUnit;
        private HomeTabCardPanel cardKpiReceivables;
        private LabelControl lblKpiReceivablesTitle;
        private LabelControl lblKpiReceivablesValue;
        private LabelControl lblKpiReceivablesUnit;
        private HomeTabCardPanel cardKpiTotalQuantities;
        private LabelControl lblKpiTotalQuantitiesTitle;
        private LabelControl lblKpiTotalQuantitiesValue;
        private LabelControl lblKpiTotalQuantitiesUnit;
        private HomeTabCardPanel cardKpiAccountsPayable;
        private LabelControl lblKpiAccountsPayableTitle;
        private LabelControl lblKpiAccountsPayableValue;
        private LabelControl lblKpiAccountsPayableUnit;
        private TableLayoutPanel tableSummary;
        private HomeTabCardPanel cardFinancialSummary;
        private LabelControl lblFinancialSummaryTitle;
        private TableLayoutPanel tableFinancialMini;
        private HomeTabCardPanel finBoxLiabilities;
        private LabelControl lblFinLiabilitiesTitle;
        private LabelControl lblFinLiabilitiesValue;
        private LabelControl lblFinLiabilitiesUnit;
        private HomeTabCardPanel finBoxOtherLiabilities;
        private LabelControl lblFinOtherLiabilitiesTitle;
        private LabelControl lblFinOtherLiabilitiesValue;
        private LabelControl lblFinOtherLiabilitiesUnit;
        private HomeTabCardPanel finBoxEquity;
        private LabelControl lblFinEquityTitle;
        private LabelControl lblFinEquityValue;
        private LabelControl lblFinEquityUnit;
        private HomeTabCardPanel finBoxGrossProfit;
        private LabelControl lblFinGrossProfitTitle;
        private LabelControl lblFinGrossProfitValue;
        private LabelControl lblFinGrossProfitUnit;
        private HomeTabCardPanel cardIncomeSummary;
        private LabelControl lblIncomeSummaryTitle;
        private LabelControl lblIncomeRevenueCaption;
        private LabelControl lblIncomeRevenueValue;
        private LabelControl lblIncomeExpensesCaption;
        private LabelControl lblIncomeExpensesValue;
        private LabelControl lblIncomeNetCaption;
        private LabelControl lblIncomeNetProfitValue;
        private HomeTabCardPanel cardRatios;
        private LabelControl lblRatioTitle;
        private LabelControl lblRatio1Caption;
        private LabelControl lblRatio1Value;
        private LabelControl lblRatio2Caption;
        private LabelControl lblRatio2Value;
        private LabelControl lblRatioHint;
        private TableLayoutPanel tableChartsTop;
        private HomeTabCardPanel cardIncomeChart;
        private LabelControl lblIncomeChartTitle;
        private ChartControl chartIncome;
        private HomeTabCardPanel cardTrendChart;
        private LabelControl lblTrendTitle;
        private ChartControl chartTrend;
        private LabelControl lblTrendNote;
        private TableLayoutPanel tableChartsBottom;
        private HomeTabCardPanel cardBarsChart;
        private LabelControl lblBarsTitle;
        private ChartControl chartBars;
        private HomeTabCardPanel cardPositionChart;
        private LabelControl lblPositionTitle;
        private ChartControl chartPosition;
        private HomeTabCardPanel cardAbout;
        private LabelControl lblAboutTitle;
        private LabelControl lblAboutText;

        /// <summary>
        /// True in designer mode, or when the process name contains the designer process name in
        /// any letter case (IndexOf returning anything but -1).
        /// </summary>
        private static bool IsDesignOrAllowedProcess()
        {
            return LicenseManager.UsageMode == LicenseUsageMode.Designtime
                || !Process.GetCurrentProcess().ProcessName.IndexOf(Localization2.UiStrings.DesignerProcessName(), StringComparison.OrdinalIgnoreCase).Equals(-1);
        }

        #region Handlers and helpers

        /// <summary>
        /// The source may already be disposed when Cancel runs; that exception is swallowed so
        /// cancelling twice, or after teardown, does nothing.
        /// </summary>
        private void CancelDashboardLoad()
        {
            var loadCts = _loadCts;
            if (loadCts == null) return;
            try { loadCts.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Queues the action on the UI thread without waiting. It is skipped once the form is
        /// disposing or has no window handle, because BeginInvoke throws without a handle; the
        /// catches cover the form closing between the check and the call.
        /// </summary>
        private void InvokeSafely(Action action)
        {
            if (action == null || IsDisposed || Disposing || !IsHandleCreated) return;
            try { BeginInvoke(action); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Invariant culture keeps digit and decimal separators the same whatever the machine's
        /// regional settings.
        /// </summary>
        private static string FormatCurrency(decimal value)
        {
            return value.ToString(Localization2.UiStrings.CurrencyFormat(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// When no message is given, builds one from prefix + operation (or the unknown-operation
        /// text) + suffix. It returns the logger's result, or an empty string if logging itself
        /// throws, so a UI error path never raises a second exception.
        /// </summary>
        private static string LogUiException(Exception exception, string operation, DaqiqErrorSeverity severity, string message = null)
        {
            var fullMessage = string.IsNullOrWhiteSpace(message) ? Localization2.UiStrings.UiErrorPrefix() + (operation ?? Localization2.UiStrings.UnknownOperation()) + Localization2.UiStrings.UiErrorSuffix() : message;
            try
            {
                return DaqiqErrorHandling.LogException(exception, DaqiqErrorCategory.Ui, operation, Localization2.UiStrings.HomeTabSourceName(), null, fullMessage, null, null, null, severity);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Same message rule as LogUiException, but it returns nothing and has no catch of its own
        /// around the logging call.
        /// </summary>
        private static void TryLogUiException(Exception exception, string operation, DaqiqErrorSeverity severity, string message = null)
        {
            var fullMessage = string.IsNullOrWhiteSpace(message) ? Localization2.UiStrings.UiErrorPrefix() + (operation ?? Localization2.UiStrings.UnknownOperation()) + Localization2.UiStrings.UiErrorSuffix() : message;
            DaqiqErrorHandling.TryLogException(exception, DaqiqErrorCategory.Ui, operation, Localization2.UiStrings.HomeTabSourceName(), null, fullMessage, null, null, null, severity);
        }

        /// <summary>
        /// Reads the active skin name, then the saved setting when that is blank, then falls back
        /// to "". Any name containing "Dark", "Black" or "Dim" in any case counts as dark, so a
        /// name like "Graphite Dim" gives true.
        /// </summary>
        private bool IsDarkSkinActive()
        {
            var n = DevExpress.LookAndFeel.UserLookAndFeel.Default?.ActiveSkinName;
            if (string.IsNullOrWhiteSpace(n)) n = global::App.AppSettings2.Default?.UiSkinName;
            if (n == null) n = "";
            return n.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Black", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Dim", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        #endregion

        #region Styling and charts

        /// <summary>
        /// Overwrites the palette first, because every styling call below reads _palette.
        /// </summary>
        private void ApplyPalette(bool isDark)
        {
            _palette = ThemePalette.PaletteFor(isDark);
            panelMain.BackColor = _palette.Background;

            // KPI cards (names starting with "cardKpi") and the quick-actions card get the softer
            // fill; every other card gets the normal card fill.
            foreach (var card in EnumerateControls(this).OfType<HomeTabCardPanel>())
            {
                var isSoft = card.Name != null
                             && (card.Name.StartsWith("cardKpi", StringComparison.OrdinalIgnoreCase)
                                 || card.Name == "cardQuick");
                card.FillColor = isSoft ? _palette.CardSoft : _palette.Card;
                card.BorderColor = _palette.Border;
            }

            foreach (var label in EnumerateControls(this).OfType<LabelControl>())
            {
                var name = label.Name ?? string.Empty;
                var muted = label == lblWelcomeSubTitle
                            || label == lblRatioHint
                            || label == lblAboutText
                            || name.EndsWith("Unit", StringComparison.OrdinalIgnoreCase)
                            || name.EndsWith("Caption", StringComparison.OrdinalIgnoreCase);
                // A name ending in "Value" takes the accent color even if it also matched the
                // muted rules; anything left over gets the plain text color.
                var accent = name.EndsWith("Value", StringComparison.OrdinalIgnoreCase);
                SetLabelColor(label, accent ? _palette.Accent : (muted ? _palette.Muted : _palette.Text));
            }
            // These overrides must come after the generic loop, which would otherwise repaint
            // them. For example, lblIncomeRevenueValue gets the accent in the loop and then
            // Success here.
            SetLabelColor(lblCompliance, _palette.Accent);
            SetLabelColor(lblFinancialSummaryTitle, _palette.Accent);
            SetLabelColor(lblIncomeSummaryTitle, _palette.Accent);
            SetLabelColor(lblIncomeRevenueValue, _palette.Success);
            SetLabelColor(lblIncomeExpensesValue, _palette.Danger);
            SetLabelColor(lblRatio1Value, _palette.Accent);
            SetLabelColor(lblRatio2Value, _palette.Accent);

            foreach (var button in EnumerateActionButtons())
            {
                StyleButton(button);
            }

            foreach (var chart in EnumerateCharts())
            {
                StyleChart(chart);
            }
        }

        /// <summary>
        /// Turning off the default look and feel, and setting each Use* option, is what makes these
        /// Appearance values win over the global skin. The fore color follows Enabled only at the
        /// time of styling, so enabling a button later keeps the muted color until it is styled
        /// again.
        /// </summary>
        private void StyleButton(SimpleButton button)
        {
            if (button == null) return;
            button.AllowFocus = false;
            button.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.UltraFlat;
            button.LookAndFeel.UseDefaultLookAndFeel = false;
            button.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9F, FontStyle.Bold);
            button.Appearance.BackColor = _palette.CardSoft;
            button.Appearance.ForeColor = button.Enabled ? _palette.Text : _palette.Muted;
            button.Appearance.BorderColor = _palette.Border;
            button.Appearance.Options.UseFont = true;
            button.Appearance.Options.UseBackColor = true;
            button.Appearance.Options.UseForeColor = true;
            button.Appearance.Options.UseBorderColor = true;
            button.AppearanceHovered.BackColor = _palette.Hover;
            button.AppearanceHovered.ForeColor = _palette.Accent;
            button.AppearanceHovered.Options.UseBackColor = true;
            button.AppearanceHovered.Options.UseForeColor = true;
            button.ImageOptions.SvgImageSize = new Size(20, 20);
        }

        /// <summary>
        /// The UseForeColor flag is needed; without it the label keeps its skin color.
        /// </summary>
        private static void SetLabelColor(LabelControl label, Color color)
        {
            if (label == null) return;
            label.Appearance.ForeColor = color;
            label.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Depth-first, parent before its children, recursing through every nested container; the
        /// root itself is not yielded.
        /// </summary>
        private static IEnumerable<Control> EnumerateControls(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (var nested in EnumerateControls(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Yields the four chart fields as they are, which may be null or disposed; ClearCharts
        /// checks for both.
        /// </summary>
        private IEnumerable<ChartControl> EnumerateCharts()
        {
            yield return chartIncome;
            yield return chartTrend;
            yield return chartBars;
            yield return chartPosition;
        }

        /// <summary>
        /// Detaches data and series before the optional Dispose. Charts that are already disposed
        /// are skipped, so calling this again after a disposing call does nothing.
        /// </summary>
        private void ClearCharts(bool dispose)
        {
            foreach (var chart in EnumerateCharts())
            {
                if (chart == null || chart.IsDisposed) continue;
                chart.DataSource = null;
                chart.Series.Clear();
                if (dispose) chart.Dispose();
            }
        }

        /// <summary>
        /// Builds one doughnut series from the first eight non-zero points, drawn by magnitude. For
        /// example, values -50, 0, 30 give slices of 50 and 30 with colors 0 and 1. Layout is
        /// suspended during the rebuild and always resumed in the finally block.
        /// </summary>
        private void PopulateDoughnutChart(ChartControl chart, IEnumerable<HomeTabChartPointDto> points, bool incomePalette)
        {
            chart.SuspendLayout();
            try
            {
                chart.DataSource = null;
                chart.Series.Clear();

                var series = new Series(Localization2.UiStrings.DoughnutSeriesName(), ViewType.Doughnut)
                {
                    LabelsVisibility = DevExpress.Utils.DefaultBoolean.False,
                    LegendTextPattern = Localization2.UiStrings.DoughnutLegendPattern()
                };

                var colorIndex = 0;
                foreach (var point in (points ?? Enumerable.Empty<HomeTabChartPointDto>()).Where(x => Math.Abs(x.Value) > 0).Take(8))
                {
                    series.Points.Add(new SeriesPoint(point.Argument, Convert.ToDouble(Math.Abs(point.Value), CultureInfo.InvariantCulture))
                    {
                        Color = GetSeriesColor(colorIndex++, incomePalette)
                    });
                }

                // When nothing remains, one slice of value 1 in the border color keeps a full gray
                // ring visible instead of an empty chart.
                if (series.Points.Count == 0)
                {
                    series.Points.Add(new SeriesPoint(Localization2.UiStrings.NoDataArgument(), 1d) { Color = _palette.Border });
                }

                if (series.View is DoughnutSeriesView donut)
                {
                    donut.HoleRadiusPercent = 58;
                    donut.Rotation = 0;
                }

                chart.Legend.Visibility = DevExpress.Utils.DefaultBoolean.True;
                chart.Legend.AlignmentHorizontal = LegendAlignmentHorizontal.Right;
                chart.Legend.AlignmentVertical = LegendAlignmentVertical.Center;
                chart.Series.Add(series);
                StyleChart(chart);
            }
            finally
            {
                chart.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Shows up to eight periods as two line series that share the same arguments, so revenue
        /// and expenses for a period sit at the same x position. Unlike the doughnut and bar
        /// charts, values are drawn with their sign.
        /// </summary>
        private void PopulateTrendChart(IEnumerable<HomeTabTrendPointDto> trend)
        {
            chartTrend.SuspendLayout();
            try
            {
                chartTrend.DataSource = null;
                chartTrend.Series.Clear();

                var revenue = new Series(Localization2.UiStrings.RevenueSeriesName(), ViewType.Line)
                {
                    LabelsVisibility = DevExpress.Utils.DefaultBoolean.False
                };
                var expenses = new Series(Localization2.UiStrings.ExpensesSeriesName(), ViewType.Line)
                {
                    LabelsVisibility = DevExpress.Utils.DefaultBoolean.False
                };

                foreach (var item in (trend ?? Enumerable.Empty<HomeTabTrendPointDto>()).Take(8))
                {
                    // A blank period label would leave a nameless x position, so the
                    // unknown-period text stands in for it.
                    var label = string.IsNullOrWhiteSpace(item.PeriodLabel) ? Localization2.UiStrings.UnknownPeriodLabel() : item.PeriodLabel;
                    revenue.Points.Add(new SeriesPoint(label, Convert.ToDouble(item.Revenue, CultureInfo.InvariantCulture)) { Color = _palette.Accent });
                    expenses.Points.Add(new SeriesPoint(label, Convert.ToDouble(item.Expenses, CultureInfo.InvariantCulture)) { Color = _palette.Success });
                }

                // Both series always get a point at the same time, so checking revenue alone
                // covers both; an empty trend shows a single zero point for each line.
                if (revenue.Points.Count == 0)
                {
                    revenue.Points.Add(new SeriesPoint(Localization2.UiStrings.NoDataArgument(), 0d));
                    expenses.Points.Add(new SeriesPoint(Localization2.UiStrings.NoDataArgument(), 0d));
                }

                // The series-level color is set as well as each point's color, so the line
                // segments match their markers.
                if (revenue.View is LineSeriesView theLine)
                {
                    theLine.Color = _palette.Accent;
                    theLine.MarkerVisibility = DevExpress.Utils.DefaultBoolean.True;
                }
                if (expenses.View is LineSeriesView theLine2)
                {
                    theLine2.Color = _palette.Success;
                    theLine2.MarkerVisibility = DevExpress.Utils.DefaultBoolean.True;
                }

                chartTrend.Series.Add(revenue);
                chartTrend.Series.Add(expenses);
                chartTrend.Legend.Visibility = DevExpress.Utils.DefaultBoolean.True;
                StyleChart(chartTrend);
                lblTrendNote.Text = Localization2.UiStrings.TrendNoteText();
            }
            finally
            {
                chartTrend.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Up to eight non-null indicators as bars of absolute value, each colored in turn from the
        /// general palette. The legend is hidden because there is only one series.
        /// </summary>
        private void PopulateBarChart(IEnumerable<HomeTabChartPointDto> indicators)
        {
            chartBars.SuspendLayout();
            try
            {
                chartBars.DataSource = null;
                chartBars.Series.Clear();

                var series = new Series(Localization2.UiStrings.IndicatorsSeriesName(), ViewType.Bar)
                {
                    LabelsVisibility = DevExpress.Utils.DefaultBoolean.False
                };

                var colorIndex = 0;
                foreach (var point in (indicators ?? Enumerable.Empty<HomeTabChartPointDto>()).Where(x => x != null).Take(8))
                {
                    series.Points.Add(new SeriesPoint(point.Argument, Convert.ToDouble(Math.Abs(point.Value), CultureInfo.InvariantCulture))
                    {
                        Color = GetSeriesColor(colorIndex++, false)
                    });
                }

                // An empty input still shows one zero bar under the no-data label, so the axes
                // keep drawing.
                if (series.Points.Count == 0)
                {
                    series.Points.Add(new SeriesPoint(Localization2.UiStrings.NoDataArgument(), 0d));
                }

                chartBars.Legend.Visibility = DevExpress.Utils.DefaultBoolean.False;
                chartBars.Series.Add(series);
                StyleChart(chartBars);
            }
            finally
            {
                chartBars.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Chart and legend colors apply to every chart. The axis and grid settings apply only to
        /// charts whose diagram is an XYDiagram (the line and bar charts); doughnut charts don't
        /// use that diagram type and skip this block.
        /// </summary>
        private void StyleChart(ChartControl chart)
        {
            chart.BackColor = _palette.Card;
            chart.ForeColor = _palette.Text;
            chart.BorderOptions.Visibility = DevExpress.Utils.DefaultBoolean.False;
            chart.Legend.BackColor = _palette.Card;
            chart.Legend.TextColor = _palette.Text;
            chart.Legend.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 7.5F, FontStyle.Bold);

            if (chart.Diagram is XYDiagram diagram)
            {
                diagram.DefaultPane.BackColor = _palette.Card;
                diagram.DefaultPane.BorderVisible = false;
                diagram.AxisX.Color = _palette.Border;
                diagram.AxisY.Color = _palette.Border;
                diagram.AxisX.Label.TextColor = _palette.Muted;
                diagram.AxisY.Label.TextColor = _palette.Muted;
                diagram.AxisX.GridLines.Visible = false;
                diagram.AxisY.GridLines.Visible = true;
                diagram.AxisY.GridLines.Color = _palette.Border;
            }
        }

        /// <summary>
        /// Both palettes have six colors and the index wraps around: index 7 gives 7 % 6 = 1, which
        /// is Cyan for the income palette and Success otherwise. Math.Abs keeps a negative index
        /// inside the array.
        /// </summary>
        private Color GetSeriesColor(int index, bool incomePalette)
        {
            var palette = incomePalette
                ? new[] { _palette.Accent, _palette.Cyan, _palette.Success, _palette.Orange, _palette.Purple, _palette.Danger }
                : new[] { _palette.Accent, _palette.Success, _palette.Orange, _palette.Purple, _palette.Cyan, _palette.Danger };
            return palette[Math.Abs(index) % palette.Length];
        }

        /// <summary>
        /// Replaces the value with the failure mask when the failure set reports a match for the
        /// given keys; a null set leaves every value unchanged.
        /// </summary>
        private static string MaskIfFailed(DaqiqCardFailureSet failures, string value, params string[] parts)
        {
            return failures != null && failures.Has(parts) ? Localization2.UiStrings.FailedValueMask() : value;
        }

        /// <summary>
        /// A null summary switches to the message state and returns early, so labels and charts
        /// keep their previous content. Otherwise each section is filled in turn while both layout
        /// containers are suspended, and they are resumed in reverse order even if a step throws.
        /// </summary>
        private void ApplySummary(HomeTabSummaryDto summary)
        {
            if (summary == null)
            {
                ShowMessageState(null, Localization2.UiStrings.NoDataMessage());
                return;
            }

            DaqiqCardFailureSet failures = summary.Failures;
            panelMain.SuspendLayout();
            tableRoot.SuspendLayout();
            try
            {
                // A blank company or currency name falls back to the localized defaults, so the
                // header never shows an empty value.
                lblHeaderCompanyValue.Text = string.IsNullOrWhiteSpace(summary.CompanyName) ? Localization2.UiStrings.DefaultCompanyName() : summary.CompanyName;
                ApplyCurrencyUnit(string.IsNullOrWhiteSpace(summary.CurrencyName) ? Localization2.UiStrings.DefaultCurrencyName() : summary.CurrencyName);
                ApplyKpis(summary.Kpis, failures);
                ApplyFinancialSummary(summary.Financial, failures);
                ApplyIncomeSummary(summary.Financial, failures);
                ApplyRatios(summary.Financial, failures);
                PopulateDoughnutChart(chartIncome, summary.IncomeBreakdown, true);
                PopulateTrendChart(summary.Trend);
                PopulateBarChart(summary.MainIndicators);
                PopulateDoughnutChart(chartPosition, summary.FinancialPositionBreakdown, false);
            }
            finally
            {
                tableRoot.ResumeLayout(true);
                panelMain.ResumeLayout(true);
            }
        }

        /// <summary>
        /// A null KPI object is swapped for a new default one, so every label still gets text (and
        /// masking still applies) instead of throwing.
        /// </summary>
        private void ApplyKpis(HomeTabKpiDto kpis, DaqiqCardFailureSet failures)
        {
            if (kpis == null)
            {
                kpis = new HomeTabKpiDto();
            }

            // "N0" with invariant culture groups thousands and drops decimals: 1234 becomes
            // "1,234".
            lblKpiItemsValue.Text = MaskIfFailed(failures, kpis.ItemsCount.ToString("N0", CultureInfo.InvariantCulture), Localization2.UiStrings.ItemsCardKey());
            // Cash, receivables and payables share the accounts card key, so one failure there
            // masks all three values together.
            lblKpiCashValue.Text = MaskIfFailed(failures, FormatCurrency(kpis.CashValue), Localization2.UiStrings.AccountsCardKey());
            lblKpiInventoryValue.Text = MaskIfFailed(failures, FormatCurrency(kpis.InventoryValue), Localization2.UiStrings.InventoryCardKey());
            lblKpiReceivablesValue.Text = MaskIfFailed(failures, FormatCurrency(kpis.ReceivablesValue), Localization2.UiStrings.AccountsCardKey());
            // The total quantities value goes through the currency format like the monetary KPIs.
            lblKpiTotalQuantitiesValue.Text = MaskIfFailed(failures, FormatCurrency(kpis.TotalQuantities), Localization2.UiStrings.QuantitiesCardKey());
            lblKpiAccountsPayableValue.Text = MaskIfFailed(failures, FormatCurrency(kpis.AccountsPayableValue), Localization2.UiStrings.AccountsCardKey());
        }

        #endregion
    }
}
