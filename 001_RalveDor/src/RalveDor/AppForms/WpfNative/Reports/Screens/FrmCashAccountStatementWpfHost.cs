/*
 * Defines the cash-account statement screen: the host supplies the permission key, title and
 * surface, and the surface turns one cash box's account statement into grid rows and a printable
 * grid report. A query must name a cash box before it is valid. LoadData builds a KashfHisab
 * statement for that account, then walks its DataTable: opening and total rows go to Summaries,
 * all other rows go to Rows, and normal rows can carry a journal-entry drill. ApplyResult pushes
 * the rows, the amount format, the filter chips and the title into the grid. The print builder
 * reuses the raw table with the PdfColumns layout. RowValues and ReportHelpers3 supply lenient
 * cell readers and column factories.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using RalveDor.Classes;
using DevExpress.Utils;
using DevExpress.XtraReports.UI;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>WPF host + surface for cash-account statement (legacy RptKashefHisabNaqdyq).</summary>
    public sealed class FrmCashAccountStatementWpfHost : MelroliaReportHost
    {
        #region Report-specific overrides

        /// <summary>
        /// Same localized string the surface passes as its first base constructor argument, so the
        /// host and the surface agree on the key.
        /// </summary>
        protected override string LegacyPermissionKey => Localization2.UiStrings.ReportsCashAccountStatement();

        /// <summary>
        /// Same title string the surface passes to its base constructor.
        /// </summary>
        protected override string TitleText => Localization2.UiStrings.ReportsKashfHisabCashBoxTitle();

        /// <summary>
        /// The surface is bound to this host and receives the permissions unchanged.
        /// </summary>
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
            => new SalesStatements.CashAccountStatementSurface(this, permissions);

        #endregion
    }
}

namespace SalesStatements
{
    /// <summary>
    /// Column factories and report creation shared by the print builder below.
    /// </summary>
    internal static class ReportHelpers3
    {
        /// <summary>
        /// Only Official maps to Official. Every other template value falls back to Analytical.
        /// </summary>
        internal static RalveDor.AppReports.Common.StandardGridPrintExportService.ReportTemplate ToReportTemplate(
            RalveDor.AppForms.WpfNative.DaqiqPrintTemplate template)
        {
            if (template != RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Official)
                return RalveDor.AppReports.Common.StandardGridPrintExportService.ReportTemplate.Analytical;

            return RalveDor.AppReports.Common.StandardGridPrintExportService.ReportTemplate.Official;
        }

        /// <summary>
        /// A null or row-less table throws InvalidOperationException with emptyMessage, or with a
        /// default localized text when emptyMessage is null, so callers never get a blank report.
        /// settings is dereferenced without a check and must be non-null. A new export service is
        /// created for each call.
        /// </summary>
        internal static XtraReport CreateGridReport(
            RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext context,
            System.Data.DataTable table,
            System.Collections.Generic.IEnumerable<RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition> columns,
            RalveDor.AppForms.WpfNative.Reports.ReportPrintSettings settings,
            string emptyMessage)
        {
            if (table == null || table.Rows.Count == 0)
                throw new InvalidOperationException(emptyMessage ?? Localization2.UiStrings.NativeReportGridUnavailable());

            return new RalveDor.AppReports.Common.StandardGridPrintExportService()
                .CreateReport(context, table, columns, ToReportTemplate(settings.Template));
        }

        /// <summary>
        /// Integer, centered column bound to the localized serial field name. weight goes straight
        /// into WidthWeight.
        /// </summary>
        internal static RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition CreateSerialColumn(
            float weight)
        {
            return new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
            {
                FieldName = Localization2.UiStrings.SerialFieldName(),
                Caption = Localization2.UiStrings.NoHeader(),
                DataType = RalveDor.AppReports.Common.StandardGridPrintExportService.ColumnDataType.Integer,
                WidthWeight = weight,
                Alignment = HorzAlignment.Center
            };
        }

        /// <summary>
        /// Text column whose alignment is chosen by the caller; PdfColumns uses Center for
        /// reference numbers and Near for names.
        /// </summary>
        internal static RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition CreateTextColumn(
            string fieldName, string caption, float weight, HorzAlignment alignment)
        {
            return new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
            {
                FieldName = fieldName,
                Caption = caption,
                DataType = RalveDor.AppReports.Common.StandardGridPrintExportService.ColumnDataType.Text,
                WidthWeight = weight,
                Alignment = alignment
            };
        }

        /// <summary>
        /// Date columns are always centered.
        /// </summary>
        internal static RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition CreateDateColumn(
            string fieldName, string caption, float weight)
        {
            return new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
            {
                FieldName = fieldName,
                Caption = caption,
                DataType = RalveDor.AppReports.Common.StandardGridPrintExportService.ColumnDataType.Date,
                WidthWeight = weight,
                Alignment = HorzAlignment.Center
            };
        }

        /// <summary>
        /// Uses the Integer data type, like the serial column, and is always centered.
        /// </summary>
        internal static RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition CreateNumberColumn(
            string fieldName, string caption, float weight)
        {
            return new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
            {
                FieldName = fieldName,
                Caption = caption,
                DataType = RalveDor.AppReports.Common.StandardGridPrintExportService.ColumnDataType.Integer,
                WidthWeight = weight,
                Alignment = HorzAlignment.Center
            };
        }

        /// <summary>
        /// Far-aligned amount column. format falls back to "n2" only when the caller omits it;
        /// PdfColumns always passes a localized format string instead.
        /// </summary>
        internal static RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition CreateAmountColumn(
            string fieldName, string caption, float weight, string format = "n2")
        {
            return new RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition
            {
                FieldName = fieldName,
                Caption = caption,
                DataType = RalveDor.AppReports.Common.StandardGridPrintExportService.ColumnDataType.Amount,
                WidthWeight = weight,
                Alignment = HorzAlignment.Far,
                FormatString = format
            };
        }
    }

    /// <summary>
    /// Lenient cell readers: a null row or a missing column gives a default value instead of an
    /// exception.
    /// </summary>
    internal static class RowValues
    {
        #region Constants and static helpers

        /// <summary>
        /// Conversions do not depend on the user's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        #endregion

        #region Helpers
        /// <summary>
        /// Returns an empty string for a null row, a missing column or DBNull. Otherwise it
        /// converts with the invariant culture, so a decimal 1234.5 becomes "1234.5" under any
        /// locale.
        /// </summary>
        internal static string GetString(System.Data.DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return string.Empty;

            return Convert.ToString(row[column],
                Inv) ?? string.Empty;
        }

        /// <summary>
        /// Does not test DBNull itself. Any null that ToDecimal returns becomes 0m, so debit and
        /// credit are never null.
        /// </summary>
        internal static decimal GetDecimal(System.Data.DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column))
                return 0m;

            return RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat
                .ToDecimal(row[column]).GetValueOrDefault();
        }

        /// <summary>
        /// Keeps null apart from zero, so a blank balance cell is not added to the amounts list and
        /// stays blank in the grid.
        /// </summary>
        internal static decimal? GetNullableDecimal(System.Data.DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return null;

            return RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat.ToDecimal(row[column]);
        }

        /// <summary>
        /// Returns 0 for missing or DBNull cells and also for failed conversions. For example,
        /// "abc" gives FormatException and 3000000000 as a long gives OverflowException, and both
        /// end as 0.
        /// </summary>
        internal static int GetInt(System.Data.DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0;

            try
            {
                return Convert.ToInt32(row[column], Inv);
            }
            catch (FormatException)
            {
                return 0;
            }
            catch (InvalidCastException)
            {
                return 0;
            }
            catch (OverflowException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Yields a value only when the cell holds a boxed DateTime. Any other type, such as a date
        /// stored as text, becomes null through the as cast.
        /// </summary>
        internal static DateTime? GetNullableDate(System.Data.DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return null;

            return row[column] as DateTime?;
        }

        #endregion

        /// <summary>
        /// A null query gives an empty string. Otherwise the result is the from-label, then
        /// DateFrom, then the to-label, then DateTo, with both dates formatted by the legacy
        /// display format under the invariant culture.
        /// </summary>
        internal static string DescribePeriod(RalveDor.AppForms.WpfNative.Reports.ReportQuery q) => q == null
            ? string.Empty
            : Localization2.UiStrings.RptFromLabel()
              + q.DateFrom.ToString(Localization2.UiStrings.LegacyDateDisplayFormat(), Inv)
              + Localization2.UiStrings.RptToLabel()
              + q.DateTo.ToString(Localization2.UiStrings.LegacyDateDisplayFormat(), Inv);
    }

    /// <summary>
    /// Payload built by LoadData and read by HasData, ApplyResult and the print builder.
    /// </summary>
    internal sealed class StatementData2
    {
        #region Fields
        /// <summary>
        /// Raw statement table. It is stored even when empty, so the print path can throw its own
        /// no-data message.
        /// </summary>
        public DataTable PrintTable;

        /// <summary>
        /// Non-summary rows, in table order.
        /// </summary>
        public readonly System.Collections.Generic.List<RalveDor.AppForms.WpfNative.Reports.StatementRow> Rows =
            new System.Collections.Generic.List<RalveDor.AppForms.WpfNative.Reports.StatementRow>();

        /// <summary>
        /// Opening and total rows, kept apart so the grid can render them separately.
        /// </summary>
        public readonly System.Collections.Generic.List<RalveDor.AppForms.WpfNative.Reports.StatementRow>
            Summaries = new System.Collections.Generic.List<RalveDor.AppForms.WpfNative.Reports.StatementRow>();

        /// <summary>
        /// Default format. It is kept only when LoadData returns early; otherwise ForValues
        /// replaces it.
        /// </summary>
        public RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat
            Format =
                RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat.FromDecimals(2, true, true);
        #endregion
    }

    internal sealed class CashAccountStatementSurface : RalveDor.AppForms.WpfNative.Reports.ReportSurfaceBase<StatementData2>
    {
        #region Constants and static helpers

        private const string
            ReportCode = "RptKashefHisabNaqdyq";

        private const string KeyDate = "Date";
        private const string KeyAccCode = "AccCode";
        private const string KeyAccName = "AccName";
        private const string KeyDebit = "Debit";
        private const string KeyCredit = "Credit";
        private const string KeyBalance = "Balance";

        /// <summary>
        /// Formats the numeric suffix of row keys.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        #endregion

        #region Fields
        /// <summary>
        /// Created in BuildContent. ApplyResult dereferences it, so BuildContent must run first.
        /// </summary>
        private RalveDor.AppForms.WpfNative.Reports.StatementGrid _grid;

        /// <summary>
        /// Layout for printing and export. It binds to the PrintTable's own column names
        /// (BalanceDate, RefNo, ShortName and so on), not to the keys set on StatementRow. A new
        /// list is built on each call, and the weights add up to 10.1.
        /// </summary>
        private static System.Collections.Generic.List<RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition>
            PdfColumns() =>
            new System.Collections.Generic.List<RalveDor.AppReports.Common.StandardGridPrintExportService.
                GridColumnDefinition>
            {
                ReportHelpers3.CreateSerialColumn(0.5f),
                ReportHelpers3.CreateDateColumn(Localization2.UiStrings.BalanceDate(), Localization2.UiStrings.ColumnDate(),
                    0.9f),
                ReportHelpers3.CreateTextColumn(Localization2.UiStrings.RefNo(), Localization2.UiStrings.ReferenceNumberHeader(),
                    0.85f, HorzAlignment.Center),
                ReportHelpers3.CreateTextColumn(Localization2.UiStrings.FieldBillNumber(), Localization2.UiStrings.BillNumberCaption(),
                    0.9f, HorzAlignment.Center),
                ReportHelpers3.CreateTextColumn(Localization2.UiStrings.ShortName(), Localization2.UiStrings.ShortNameCaption(),
                    1.6f, HorzAlignment.Near),
                ReportHelpers3.CreateTextColumn(Localization2.UiStrings.Description(), Localization2.UiStrings.AccountName(),
                    2.25f, HorzAlignment.Near),
                ReportHelpers3.CreateAmountColumn(Localization2.UiStrings.Debit(), Localization2.UiStrings.RptDebitLimitHeader(),
                    1.0f, Localization2.UiStrings.ColumnFormatString2()),
                ReportHelpers3.CreateAmountColumn(Localization2.UiStrings.Credit(), Localization2.UiStrings.RptCreditRemainingHeader(),
                    1.0f, Localization2.UiStrings.ColumnFormatString2()),
                ReportHelpers3.CreateAmountColumn(Localization2.UiStrings.Balance(), Localization2.UiStrings.BalanceHeader(),
                    1.1f, Localization2.UiStrings.ColumnFormatString2())
            };

        #endregion

        #region Constructors
        /// <summary>
        /// The permission key and title go to the base class; the surface keeps no state of its own
        /// beyond _grid.
        /// </summary>
        public CashAccountStatementSurface(
            RalveDor.AppForms.WpfNative.Reports.DaqiqReportHost host,
            RalveDor.AppForms.WpfNative.Reports.ReportPermissions permissions)
            : base(host, permissions, Localization2.UiStrings.ReportsCashAccountStatement(),
                Localization2.UiStrings.ReportsKashfHisabCashBoxTitle())
        {
        }
        #endregion

        /// <summary>
        /// Text the base surface shows for the idle, empty and failed-load states.
        /// </summary>
        protected override string IdleTitle => Localization2.UiStrings.RptKashefHisabNaqdyqSelectFilters();

        protected override string NoDataTitle => Localization2.UiStrings.RptKashefHisabNaqdyqNoData();

        protected override string NoDataHint => Localization2.UiStrings.RptKashefHisabNaqdyqNoDataHint();

        protected override string LoadFailedMessage => Localization2.UiStrings.RptKashefHisabNaqdyqLoadFailed();

        /// <summary>
        /// Filters are added in this order: fiscal year, date range, cash box, cost center.
        /// </summary>
        protected override void ConfigureFilters(RalveDor.AppForms.WpfNative.Reports.ReportFilterBar bar)
        {
            bar.UseFiscalYear(Localization2.UiStrings.TreeFiscalYear())
                .UseDateRange(RalveDor.AppForms.WpfNative.Reports.ReportDateMode.Range)
                .UseCashBox(Localization2.UiStrings.RptKashefHisabNaqdyqCashBox(), Localization2.UiStrings.ToolTipShowLinkedAccount())
                .UseCostCenter(Localization2.UiStrings.TreeCostCenter());

            // Only the selected cost center is offered, without its children.
            bar.CostCenter.AllowIncludeChildren = false;

            // Minimum widths are applied by position to the first five flow-panel children. With
            // fewer than five children, none are set.
            if (bar.FlowPanel.Children.Count >= 5)
            {
                RalveDor.AppForms.WpfNative.Reports.FilterFlowPanel.SetMinItemWidth(bar.FlowPanel.Children[0],
                    135.0);
                RalveDor.AppForms.WpfNative.Reports.FilterFlowPanel.SetMinItemWidth(bar.FlowPanel.Children[1],
                    212.0);
                RalveDor.AppForms.WpfNative.Reports.FilterFlowPanel.SetMinItemWidth(bar.FlowPanel.Children[2],
                    305.0);
                RalveDor.AppForms.WpfNative.Reports.FilterFlowPanel.SetMinItemWidth(bar.FlowPanel.Children[3],
                    165.0);
                RalveDor.AppForms.WpfNative.Reports.FilterFlowPanel.SetMinItemWidth(bar.FlowPanel.Children[4],
                    150.0);
            }
        }

        /// <summary>
        /// A cash box account id of 0 or less counts as no selection and returns the error message.
        /// null means the query is valid.
        /// </summary>
        protected override string ValidateQuery(RalveDor.AppForms.WpfNative.Reports.ReportQuery query)
        {
            if (RalveDor.AppForms.WpfNative.Reports.ReportQueryLookups.CashBoxAccountId(query) <= 0)
                return Localization2.UiStrings.RptKashefHisabNaqdyqNeedCashBox();

            return null;
        }

        /// <summary>
        /// Sorting is off, so rows keep the statement table's order. Assigning PrimaryGrid hands
        /// the grid to the base surface.
        /// </summary>
        protected override System.Windows.UIElement BuildContent()
        {
            _grid = new RalveDor.AppForms.WpfNative.Reports.StatementGrid
            {
                AllowSorting = false,
                CodeHeader = Localization2.UiStrings.ReferenceNumberHeader(),
                CodeWidth = 100.0,
                CaptionHeader = Localization2.UiStrings.AccountName(),
                CaptionMinWidth = 220.0,
                CaptionMaxLines = 3
            };
            _grid.DrillRequested += OnGridDrillRequested;

            PrimaryGrid = _grid;
            return _grid;
        }

        protected override StatementData2 LoadData(RalveDor.AppForms.WpfNative.Reports.ReportQuery query,
            System.Threading.CancellationToken cancellationToken)
        {
            StatementData2 result = new StatementData2();

            // Covers the single cash-box account without child accounts. .Date drops the time of
            // day, so a range ending at 17:30 on a day still ends at midnight of that day.
            RalveDor.Classes.KashfHisab statement = new RalveDor.Classes.KashfHisab
            {
                AccountIDFilter = RalveDor.AppForms.WpfNative.Reports.ReportQueryLookups.CashBoxAccountId(query),
                IncludeChildren = false,
                DateFrom = query.DateFrom.Date,
                DateTo = query.DateTo.Date,
                CurrentCostCenterID = query.CostCenterId,
                CurrentFiscalYearID = query.FiscalYearId
            };
            // The build runs synchronously. Cancellation is checked only after it returns.
            statement.Build_AccountStatement();
            cancellationToken.ThrowIfCancellationRequested();

            System.Data.DataTable dt = statement.Dt_AccountStatement;
            // Runs on dt before it is stored in PrintTable, so the print path and the row loop
            // read the same table after this call.
            global::App.ReportFormatHelper.NormalizeRegTypeColumn(dt, Localization2.UiStrings.RegType());
            result.PrintTable = dt;

            // A null or empty table leaves Rows empty, which HasData treats as no data.
            if (dt == null || dt.Rows.Count == 0)
                return result;

            // Drill permission is probed once with a sample drill. When the probe fails, no row
            // gets a Drill and ApplyResult hides the drill column.
            bool drillable = CanDrill(new RalveDor.AppForms.WpfNative.Reports.JournalEntryDrill(1, string.Empty));

            // Collects every debit and credit and every non-null balance, including those on
            // summary rows, so ForValues sees all amounts that will be shown.
            System.Collections.Generic.List<decimal> amounts = new System.Collections.Generic.List<decimal>();
            foreach (System.Data.DataRow row in dt.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string kind =
                    RowValues.GetString(row, Localization2.UiStrings.ColumnDescription());
                string caption = RowValues.GetString(row,
                    Localization2.UiStrings.RegType());
                decimal debit = RowValues.GetDecimal(row, Localization2.UiStrings.Debit());
                decimal credit = RowValues.GetDecimal(row, Localization2.UiStrings.Credit());
                amounts.Add(debit);
                amounts.Add(credit);
                decimal? balance = RowValues.GetNullableDecimal(row, Localization2.UiStrings.Balance());
                if (balance.HasValue)
                    amounts.Add(balance.Value);

                // A description equal to TotalField, ignoring case, marks the opening row. The
                // report-specific total label marks the total row.
                bool summary =
                    string.Equals(kind, Localization2.UiStrings.TotalField(), StringComparison.OrdinalIgnoreCase);
                bool total = string.Equals(kind, Localization2.UiStrings.RptKashefHisabNaqdyqTotal(),
                    StringComparison.OrdinalIgnoreCase);

                // Total is tested first and gets the Summary tone, opening gets Opening, and
                // everything else gets Normal.
                RalveDor.AppForms.WpfNative.Reports.StatementRowKind tone;
                if (total)
                {
                    tone = RalveDor.AppForms.WpfNative.Reports.StatementRowKind.Summary;
                }
                else
                {
                    if (summary)
                        tone = RalveDor.AppForms.WpfNative.Reports.StatementRowKind.Opening;
                    else
                        tone = RalveDor.AppForms.WpfNative.Reports.StatementRowKind.Normal;
                }

                // Opening and total rows show their RegType caption in the first column and no
                // code. Normal rows show the Description text and the RefNo.
                string date = summary || total
                    ? caption
                    : RowValues.GetString(row, Localization2.UiStrings.Description());
                string code = summary || total ? string.Empty : RowValues.GetString(row, Localization2.UiStrings.RefNo());

                // Normal rows are keyed by prefix plus their index in Rows before the add, so the
                // third normal row gets the prefix followed by "2". Tag keeps the source DataRow.
                RalveDor.AppForms.WpfNative.Reports.StatementRow statementRow =
                    new RalveDor.AppForms.WpfNative.Reports.StatementRow(
                        tone,
                        date, 0)
                {
                    Key = summary
                        ? Localization2.UiStrings.OpeningRowKey()
                        : total
                            ? Localization2.UiStrings.TotalRowKey()
                            : Localization2.UiStrings.RowKeyPrefix() + result.Rows.Count.ToString(Inv),
                    Code = summary || total ? string.Empty : code,
                    Tag = row
                };
                // These keys match the on-screen Columns(). The date is null when BalanceDate is
                // not a DateTime, and the balance may be null so the cell stays blank.
                statementRow.Set(Localization2.UiStrings.DateKey(),
                    RowValues.GetNullableDate(row, Localization2.UiStrings.BalanceDate()))
                    .Set(Localization2.UiStrings.ReferenceKey(),
                    RowValues.GetString(row, Localization2.UiStrings.FieldBillNumber()))
                    .Set(Localization2.UiStrings.AccountKey(), RowValues.GetString(row,
                    Localization2.UiStrings.ShortName()))
                    .Set(Localization2.UiStrings.DebitKey(), debit)
                    .Set(Localization2.UiStrings.CreditKey(), credit)
                    .Set(Localization2.UiStrings.BalanceKey(), balance);
                // Both flags are already computed, so the non-short-circuit | gives the same
                // result as ||.
                if (summary | total)
                {
                    result.Summaries.Add(statementRow);
                }
                else
                {
                    // A RefType that is missing or fails to convert reads as 0, so that row gets
                    // no drill.
                    int refType = RowValues.GetInt(row, Localization2.UiStrings.RefType());
                    if (drillable && refType > 0)
                    {
                        statementRow.Drill = new RalveDor.AppForms.WpfNative.Reports.JournalEntryDrill(refType,
                            RowValues.GetString(row, Localization2.UiStrings.RefNo()));
                    }

                    result.Rows.Add(statementRow);
                }
            }

            // The format is sized from the collected amounts and replaces the default.
            result.Format = RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat.ForValues(amounts);
            return result;
        }

        /// <summary>
        /// Only normal rows count: a statement with just opening and total rows is shown as no
        /// data.
        /// </summary>
        protected override bool HasData(StatementData2 result) => result != null && result.Rows.Count > 0;

        /// <summary>
        /// The amount format is set before columns and rows, so the rows render with it.
        /// </summary>
        protected override void ApplyResult(RalveDor.AppForms.WpfNative.Reports.ReportQuery query, StatementData2 result)
        {
            _grid.AmountFormat = result.Format;

            // The drill column appears only if at least one row carries a Drill.
            _grid.ShowDrillColumn = result.Rows.Any(r => r.Drill != null);
            _grid.SetColumns(Columns());
            // Summaries are passed only when normal rows exist; otherwise null is passed.
            _grid.SetRows(result.Rows, result.Rows.Count > 0 ? result.Summaries : null);

            // Rebuilds the filter chips, clears validation and sets the title to the report title
            // plus the cash box label.
            SetChips(query.BuildChips().ToList());
            Shell.SetValidation(RalveDor.AppForms.WpfNative.Reports.ReportValidationState.Empty);

            string timeRange = BuildTimeRangeLabel(query);
            SetDynamicTitle(Localization2.UiStrings.RptKashefHisabNaqdyqTitle() + timeRange);
        }

        /// <summary>
        /// Reads the payload and query from p and throws the same message if either is missing. The
        /// subtitle is a prefix plus the cash box label. CreateGridReport throws again when
        /// PrintTable has no rows.
        /// </summary>
        protected override RalveDor.AppForms.WpfNative.Reports.IReportPrintBuilder
            CreatePrintBuilder() =>
            new RalveDor.AppForms.WpfNative.Reports.DelegateReportPrintBuilder((p, settings) =>
            {
                StatementData2 result = p.Payload as StatementData2;
                RalveDor.AppForms.WpfNative.Reports.ReportQuery query = p.Query;
                if (result == null || query == null)
                    throw new InvalidOperationException(
                        Messages.MessageTexts.NativeReportPreviewPayloadUnavailable());

                RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext context =
                    new RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext
                    {
                        Code = Localization2.UiStrings
                            .ReportsCashAccountStatement(),
                        Title = Localization2.UiStrings.RptKashefHisabNaqdyqPrintTitle(),
                        SubTitle = Localization2.UiStrings
                                       .RptKashefHisabNaqdyqSelectionSummaryPrefix() +
                                   BuildTimeRangeLabel(query),
                        DateFrom = query.DateFrom,
                        DateTo = query.DateTo,
                        PreferLandscape = true,
                        FooterNote = null
                    };

                return ReportHelpers3.CreateGridReport(context, result.PrintTable, PdfColumns(),
                    settings,
                    Messages.MessageTexts.NativeReportPreviewPayloadUnavailable());
            });

        /// <summary>
        /// The base request is adjusted only when it is non-null: Analytical becomes the default
        /// template and landscape is preferred.
        /// </summary>
        protected override RalveDor.AppForms.WpfNative.Reports.ReportOutputRequest
            BuildOutputRequest(RalveDor.AppForms.WpfNative.Reports.ReportOutputAction action)
        {
            RalveDor.AppForms.WpfNative.Reports.ReportOutputRequest request =
                base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }

            return request;
        }

        /// <summary>
        /// Despite its name, returns the selected cash box name, or the all-boxes label when the
        /// name is null or whitespace.
        /// </summary>
        private static string BuildTimeRangeLabel(RalveDor.AppForms.WpfNative.Reports.ReportQuery input)
        {
            string selected = RalveDor.AppForms.WpfNative.Reports.ReportQueryLookups.CashBoxName(input);
            return string.IsNullOrWhiteSpace(selected)
                ? Localization2.UiStrings.RptKashefHisabNaqdyqAllBoxes()
                : selected;
        }

        #region Columns
        /// <summary>
        /// On-screen columns keyed by the same keys that LoadData sets on each row. As an iterator,
        /// it is rebuilt each time it is enumerated.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition>
            Columns()
        {
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Date(
                Localization2.UiStrings.DateKey(), Localization2.UiStrings.ColumnDate(),
                104.0);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Code(
                Localization2.UiStrings.ReferenceKey(), Localization2.UiStrings.BillNumberHeader(), 128.0);

            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Text(
                Localization2.UiStrings.AccountKey(), Localization2.UiStrings.ShortNameCaption(),
                0.8);

            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(
                Localization2.UiStrings.DebitKey(), Localization2.UiStrings.RptDebitLimitHeader(),
                null,
                124.0);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(
                Localization2.UiStrings.CreditKey(), Localization2.UiStrings.RptCreditRemainingHeader(),
                null,
                124.0);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(
                Localization2.UiStrings.BalanceKey(), Localization2.UiStrings.BalanceHeader(),
                null,
                132.0);
        }

        #endregion

        #region Drilldown
        /// <summary>
        /// Passes the Drill that LoadData set on the row to the base OpenDrill.
        /// </summary>
        private void OnGridDrillRequested(RalveDor.AppForms.WpfNative.Reports.StatementRow row)
        {
            OpenDrill(row.Drill);
        }

        #endregion
    }
}
