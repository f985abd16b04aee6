/*
 * Builds a per-period revenue, expense and net income report screen.
 * FrmRevenueExpenseSummaryWpfHost only supplies the permission key and title, and creates
 * RevenueExpenseSurface, which does the work. The base surface is expected to call BuildContent to
 * create the grid, LoadData to read rows from KashfHisab into a RevenueExpenseData, HasData to
 * pick the empty state, and ApplyResult to fill the grid. That same RevenueExpenseData later comes
 * back as the print payload. BuildContent must run before ApplyResult, because ApplyResult uses
 * _grid without a null check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using SalesStatements;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmRevenueExpenseSummaryWpfHost : DaqiqReportHost
    {
        protected override string LegacyPermissionKey { get { return Localization2.UiStrings.ahP(); } }
        protected override string TitleText { get { return "قائمة الدخل"; } }
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new ProjectReports.RevenueExpenseSurface(this, permissions);
        }
    }
}

namespace ProjectReports
{
    /// <summary>
    /// Result handed from LoadData to ApplyResult and to printing. Total stays null unless the
    /// engine returned a total row and at least one period row. Format keeps its two-decimal
    /// default only when LoadData returns early.
    /// </summary>
    internal sealed class RevenueExpenseData
    {
        public StatementRow Total;
        /// <summary>
        /// Kept as the raw engine row, so both the on-screen total and the printed total row read
        /// their figures from it rather than summing the periods.
        /// </summary>
        public DataRow EngineTotalRow;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }

    internal sealed class RevenueExpenseSurface : ReportSurfaceBase<RevenueExpenseData>
    {
        /// <summary>
        /// Column names of the DataTable that Build_RevenueExpenseSummary fills; they are also
        /// reused as StatementRow field names and as print column field names.
        /// </summary>
        private const string KeyGroup = "group";
        private const string ColPeriod = "PeriodLabel";
        private const string ColRevenues = "Revenues";
        private const string ColExpenses = "Expenses";
        private const string ColNetIncome = "NetIncome";
        private const string ColRowKind = "RowKind";
        private const string TotalRowKind = "Total";
        /// <summary>
        /// Assigned in BuildContent and also published as PrimaryGrid.
        /// </summary>
        private StatementGrid _grid;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public RevenueExpenseSurface(DaqiqReportHost host, ReportPermissions permissions)
            : base(host, permissions, Localization2.UiStrings.ahP(), "قائمة الدخل")
        {
        }

        protected override string NoDataTitle { get { return "لا توجد بيانات في الفترة"; } }
        protected override string NoDataHint { get { return "لم يتم العثور على حركات إيرادات أو مصروفات ضمن النطاق الزمني المحدد."; } }
        protected override string LoadFailedMessage { get { return "تعذر تحميل قائمة الدخل"; } }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // The choice keyed "العرض" defaults to "الأشهر". LoadData and GetModeText read it with
            // that same key and default, so the four item values here must match the strings
            // GetModeText compares against.
            bar.UseFiscalYear("السنة المالية")
                .UseDateRange(ReportDateMode.Range, null)
                .AddChoice("العرض", "الفترة",
                    new[]
                    {
                        ReportOptions.Item("الأشهر", "شهريًا"),
                        ReportOptions.Item("أرباع السنة", "ربعيًا"),
                        ReportOptions.Item("السنوات", "سنويًا"),
                        ReportOptions.Item("نصف السنة", "نصف سنوي")
                    },
                    "الأشهر", Localization2.UiStrings.JbR(), true)
                .UseCostCenter("مركز التكلفة");
            // Lets the cost center filter also cover child centers.
            bar.CostCenter.AllowIncludeChildren = true;
        }

        protected override System.Windows.UIElement BuildContent()
        {
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = "رقم الفترة",
                CodeWidth = 54,
                CaptionHeader = "الفترة",
                CaptionMinWidth = 220
            };
            _grid.ShowDrillColumn = false;
            PrimaryGrid = _grid;
            return _grid;
        }

        /// <summary>
        /// Runs the statement engine for the query's dates, cost center and fiscal year. It turns
        /// each non-total row into a leaf StatementRow and keeps the total row aside, then derives
        /// the amount format from every period amount.
        /// </summary>
        protected override RevenueExpenseData LoadData(ReportQuery query, System.Threading.CancellationToken cancellationToken)
        {
            RevenueExpenseData data = new RevenueExpenseData();
            KashfHisab source = new KashfHisab
            {
                DateFrom = query.DateFrom,
                DateTo = query.DateTo,
                CurrentCostCenterID = query.CostCenterId,
                CurrentFiscalYearID = query.FiscalYearId
            };
            source.Build_RevenueExpenseSummary(query.Choice("العرض", "الأشهر"));
            // The engine call takes no token, so cancellation is only observed after it finishes.
            cancellationToken.ThrowIfCancellationRequested();

            DataTable dt = source.Dt_RevExp;
            if (dt == null || dt.Rows.Count == 0)
            {
                // An empty result has no rows, so HasData returns false and the base shows the
                // no-data texts.
                return data;
            }

            List<decimal> values = new List<decimal>();
            // Codes count only period rows. For engine rows Jan, Feb, Total, Mar the codes are 1,
            // 2, 3, and the total row consumes no number.
            int code = 0;
            foreach (DataRow row in dt.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (IsTotalRow(row))
                {
                    // If several rows are marked as totals, the last one wins.
                    data.EngineTotalRow = row;
                    continue;
                }

                code++;
                string label = ReportHelpers4.GetStringValue(row, ColPeriod);
                decimal revenues = ReportHelpers4.GetDecimalValue(row, ColRevenues);
                decimal expenses = ReportHelpers4.GetDecimalValue(row, ColExpenses);
                decimal netIncome = ReportHelpers4.GetDecimalValue(row, ColNetIncome);
                StatementRow statementRow = new StatementRow(StatementRowKind.Leaf, label, 0)
                {
                    Key = ReportHelpers4.GetStringValue(row, KeyGroup),
                    Code = code.ToString(Inv)
                };
                statementRow.Set(ColPeriod, label).Set(ColRevenues, revenues).Set(ColExpenses, expenses).Set(ColNetIncome, netIncome);
                data.Rows.Add(statementRow);
                // Three amounts per period go into the list; the total row's figures are left out
                // of the format calculation.
                values.Add(revenues);
                values.Add(expenses);
                values.Add(netIncome);
            }

            data.Format = ReportAmountFormat.ForValues(values, null);
            // A total is shown only when there are period rows to go with it. An engine total
            // alone leaves Total null and the report empty.
            if (data.EngineTotalRow != null && data.Rows.Count > 0)
            {
                data.Total = new StatementRow(StatementRowKind.Grand, "الإجمالي", 0) { Key = "grand-total" };
                data.Total.Set(ColRevenues, ReportHelpers4.GetDecimalValue(data.EngineTotalRow, ColRevenues))
                    .Set(ColExpenses, ReportHelpers4.GetDecimalValue(data.EngineTotalRow, ColExpenses))
                    .Set(ColNetIncome, ReportHelpers4.GetDecimalValue(data.EngineTotalRow, ColNetIncome));
            }
            return data;
        }

        protected override bool HasData(RevenueExpenseData result)
        {
            // Only period rows count; a result holding just an engine total row is treated as
            // empty.
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, RevenueExpenseData result)
        {
            _grid.AmountFormat = result.Format;
            _grid.SetColumns(BuildColumns());
            // The footer array is passed only when a grand total exists; otherwise null.
            _grid.SetRows(result.Rows, result.Total != null ? new[] { result.Total } : null);
            SetChips(query.BuildChips(null, false).ToList());
            // Title is the fixed caption, the mode text and the cost center text, for example
            // "قائمة الدخل شهريًا - الكل".
            SetDynamicTitle("قائمة الدخل " + GetModeText(query) + " - " + GetCenterText(query));
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // Rebuilds the printable report from the payload that was loaded. A missing payload or
            // query, or zero rows, raises InvalidOperationException instead of printing an empty
            // sheet.
            return new DelegateReportPrintBuilder((request, settings) =>
            {
                RevenueExpenseData data = request.Payload as RevenueExpenseData;
                ReportQuery query = request.Query;
                if (data == null || query == null || data.Rows.Count == 0)
                {
                    throw new InvalidOperationException(Localization2.UiStrings.JBG());
                }
                List<StandardGridPrintExportService.GridColumnDefinition> printColumns = BuildPrintColumns();
                // Only the Official template maps to the service's Official layout; every other
                // template value prints as Analytical.
                return new StandardGridPrintExportService().CreateReport(ReportHelpers4.CreateReportContext(Localization2.UiStrings.ahP(), "قائمة الدخل", GetCenterText(query), query, false, Localization2.UiStrings.dWf()), CreatePrintTable(data, printColumns), printColumns, settings.Template == DaqiqPrintTemplate.Official ? StandardGridPrintExportService.ReportTemplate.Official : StandardGridPrintExportService.ReportTemplate.Analytical);
            }, null);
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                // Print and export default to the analytical template in portrait.
                request.DefaultTemplate = DaqiqPrintTemplate.Analytical;
                request.PreferLandscape = false;
            }
            return request;
        }

        /// <summary>
        /// Only the amount columns are declared; the period number and label show in the grid's own
        /// code and caption columns set up in BuildContent.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> BuildColumns()
        {
            yield return ReportColumnDefinition.Amount(ColRevenues, "الإيرادات", null, 132);
            yield return ReportColumnDefinition.Amount(ColExpenses, "المصروفات", null, 132);
            yield return ReportColumnDefinition.Amount(ColNetIncome, "صافي الدخل", null, 136);
        }

        /// <summary>
        /// Amounts print with a fixed "N2" format, independent of the Format derived in LoadData.
        /// The first column takes its field name from Localization2.UiStrings.Dak().
        /// </summary>
        private static List<StandardGridPrintExportService.GridColumnDefinition> BuildPrintColumns()
        {
            return new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = Localization2.UiStrings.Dak(), Caption = "رقم الفترة", DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.55f, Alignment = DevExpress.Utils.HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = ColPeriod, Caption = "الفترة", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.5f, Alignment = DevExpress.Utils.HorzAlignment.Center },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = ColRevenues, Caption = "الإيرادات", DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.1f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = "N2" },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = ColExpenses, Caption = "المصروفات", DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.1f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = "N2" },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = ColNetIncome, Caption = "صافي الدخل", DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.15f, Alignment = DevExpress.Utils.HorzAlignment.Far, FormatString = "N2" }
            };
        }

        private static DataTable CreatePrintTable(RevenueExpenseData data, IEnumerable<StandardGridPrintExportService.GridColumnDefinition> columns)
        {
            // The total row is appended after the period rows. It sets only the label and the
            // three amounts, so the number column stays empty for it.
            DataTable table = ReportHelpers4.BuildStatementTable(data.Rows, columns);
            if (data.EngineTotalRow != null)
            {
                DataRow row = table.NewRow();
                row[ColPeriod] = "الإجمالي";
                row[ColRevenues] = ReportHelpers4.GetDecimalValue(data.EngineTotalRow, ColRevenues);
                row[ColExpenses] = ReportHelpers4.GetDecimalValue(data.EngineTotalRow, ColExpenses);
                row[ColNetIncome] = ReportHelpers4.GetDecimalValue(data.EngineTotalRow, ColNetIncome);
                table.Rows.Add(row);
            }
            return table;
        }

        private static bool IsTotalRow(DataRow row)
        {
            // Without a RowKind column no row is treated as a total, so every engine row becomes a
            // period.
            if (row == null || !row.Table.Columns.Contains(ColRowKind))
            {
                return false;
            }
            // Matches "Total" ignoring case, so "TOTAL" or "total" also count.
            return string.Equals(ReportHelpers4.GetStringValue(row, ColRowKind), TotalRowKind, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetCenterText(ReportQuery query)
        {
            // Falls back to "الكل" when there is no query, the id is zero or negative, or the name
            // is blank. Note that the name is what is tested, while the caption is what is shown.
            if (query == null || query.CostCenterId <= 0 || string.IsNullOrWhiteSpace(query.CostCenterName))
            {
                return "الكل";
            }
            return "مركز: " + query.CostCenterCaption;
        }

        private static string GetModeText(ReportQuery query)
        {
            // Any value other than the three matched below, including "السنوات" or an unknown
            // string, yields the yearly text "سنويًا".
            string mode = query.Choice("العرض", "الأشهر");
            if (mode == "الأشهر") return "شهريًا";
            if (mode == "أرباع السنة") return "ربعيًا";
            if (mode == "نصف السنة") return "نصف سنوي";
            return "سنويًا";
        }
    }
}
