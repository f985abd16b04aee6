/*
 * Builds right-to-left A4 DevExpress reports from a DataTable and column definitions, and writes
 * the same formatted data to CSV. Grid-based entry points first turn a GridView into column
 * definitions and a raw table, then go through the same path as DataTable callers. CreateReport
 * and WriteCsv both pick the display columns, format every cell into a string table with marker
 * columns, and then either lay out the header, page header, detail and footer bands or stream the
 * rows as CSV. The context of the report being built is held in a field that cell formatting
 * reads, so that field must be set before the prepared table is built. The template comes from the
 * caller or from a choice dialog, and None ends every entry point without output.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using DevExpress.Utils;

namespace RalveDor.AppReports.Common
{
    /// <summary>
    /// Each instance carries the context of the report it built last and a one-time logging flag,
    /// and the static WriteCsv works on a new instance so that state starts empty.
    /// </summary>
    public sealed class StandardGridPrintExportService
    {
        /// <summary>The print profile of the people (party) grids, whose key was not shipped: it names itself.</summary>
        public const string PeoplesProfileKey = nameof(PeoplesProfileKey);
        /// <summary>Hidden row-number field names and caption named by the report grids: each returns its own name.</summary>
        public const string ColumnRowNumber = nameof(ColumnRowNumber);
        public const string ColumnRowNumberCaption = nameof(ColumnRowNumberCaption);
        public const string FieldRowNumber = nameof(FieldRowNumber);

        /// <summary>
        /// Set by CreateReport and WriteCsv just before the prepared table is built. It is read by
        /// FormatCellValue through DocumentPrintMoneyFormat when an Amount column has no
        /// FormatString of its own. Before the first build it is null, and the money format is then
        /// looked up with a null currency. Each later build replaces it.
        /// </summary>
        private ReportContext? _activeContext;
        /// <summary>
        /// Passed by ref to LogOnce so that only the first grid cell read failure on an instance is
        /// logged. Later failures are still turned into user-facing exceptions and thrown, just
        /// without another log entry.
        /// </summary>
        private bool _gridCellReadWarningLogged;

        /// <summary>
        /// Sets the flag before calling the logger, so a failing or slow log call is never repeated
        /// for the same flag. Entries go under the Printing category with Error severity and a
        /// generic user message looked up by key.
        /// </summary>
        private void LogOnce(ref bool loggedOnce, Exception ex, string route, string technicalContext)
        {
            if (loggedOnce) return;
            loggedOnce = true;
            RalveDor.Models.DaqiqErrorHandling.TryLogException(
                ex,
                RalveDor.Models.DaqiqErrorCategory.Printing,
                route,
                null,
                Common.ErrorMessageService.Instance.GetMessage("InternalOperationFailedSimple"),
                technicalContext,
                null,
                null,
                null,
                RalveDor.Models.DaqiqErrorSeverity.Error);
        }

        /// <summary>
        /// CreateReport only tells Official apart from the rest. Official gets its own header,
        /// footer, margins and detail styling, and every other value, None excepted, gets the
        /// analytical layout. None makes each entry point return without building anything.
        /// </summary>
        public enum ReportTemplate
        {
            None = 0,
            Analytical = 1,
            Official = 2,
            Standard = 3,
            Elegant = 4,
            Executive = 5,
            A4 = 6,
            A5 = 7,
            // The cash-vs-credit grid's name for the analytical layout.
            Business = Analytical
        }

        /// <summary>
        /// Chooses how FormatCellValue turns a raw value into text and, for grid columns, the
        /// default alignment. Amount, Number and Percentage count as financial columns for the
        /// landscape decision. Text columns other than the serial column wrap in the detail band
        /// and get the formula guard in CSV output.
        /// </summary>
        public enum ColumnDataType
        {
            Text = 0,
            Amount = 1,
            Percentage = 2,
            Date = 3,
            Number = 4,
            Integer = 5
        }

        /// <summary>
        /// Carries the titles, period, currency and company details that the header and footer
        /// bands print. The Show flags and the column-order flag start as true, so a new context
        /// prints the logo, company identity and currency note and reverses the column order.
        /// </summary>
        public sealed class ReportContext
        {
            public string? Code { get; set; }
            public string? Title { get; set; }
            public string? SubTitle { get; set; }
            public DateTime? DateFrom { get; set; }
            public DateTime? DateTo { get; set; }
            public bool PreferLandscape { get; set; }
            public string? FooterNote { get; set; }
            public string? BaseCurrencyName { get; set; }
            public string? DocumentCurrencyName { get; set; }
            public decimal? ExchangeRate { get; set; }
            /// <summary>
            /// When false, DocumentCurrencyNote returns empty, so the header currency line is
            /// hidden and the footer skips the currency step in ResolveFooterNote.
            /// </summary>
            public bool ShowCurrencyNote { get; set; } = true;
            /// <summary>
            /// A non-blank value is printed as is in place of the label that CurrencyFormatter
            /// builds from the currency names and rate.
            /// </summary>
            public string? CurrencyNote { get; set; }
            public string? CompanyName { get; set; }
            public string? CompanyAddress { get; set; }
            public string? CompanyPhone { get; set; }
            public bool ShowCompanyIdentity { get; set; } = true;
            public bool ShowCompanyLogo { get; set; } = true;
            /// <summary>
            /// When true, ForceRightToLeftColumnOrder reverses the cells of the page header and
            /// detail tables, so the first definition lands at the right edge.
            /// </summary>
            public bool ForceRightToLeftColumnOrder { get; set; } = true;
        }

        /// <summary>
        /// Describes one printed column. Definitions from BuildColumnDefinitionsFromGridView are
        /// filled from the grid column, and callers may also build them by hand.
        /// </summary>
        public sealed class GridColumnDefinition
        {
            public string? FieldName { get; set; }
            public string? Caption { get; set; }
            public ColumnDataType DataType { get; set; }
            /// <summary>
            /// Relative share of the content width. BuildColumnWidths treats zero or less as 1 and
            /// raises anything below 0.25 to 0.25.
            /// </summary>
            public float WidthWeight { get; set; } = 1F;
            public string? FormatString { get; set; }
            /// <summary>
            /// When true the raw value is multiplied by 100 before formatting, so a stored 0.125
            /// prints as 12.5 with the percent suffix.
            /// </summary>
            public bool PercentageValueIsFraction { get; set; } = false;
            public DevExpress.Utils.HorzAlignment Alignment { get; set; } = DevExpress.Utils.HorzAlignment.Near;
            /// <summary>
            /// When true a value of exactly zero, after any percentage scaling, prints as the empty
            /// marker instead of a formatted number.
            /// </summary>
            public bool ZeroAsDash { get; set; } = true;
            /// <summary>
            /// Invisible definitions are dropped by BuildDisplayColumns and
            /// BuildDataTableFromGridView, so they reach neither the report nor the CSV.
            /// </summary>
            public bool Visible { get; set; } = true;
        }

        /// <summary>
        /// Pairs a definition with the column name used in the prepared string table. That name
        /// comes from the definition's position among the kept columns, not from its FieldName, and
        /// both the detail binding and the CSV rows read values through it.
        /// </summary>
        private sealed class PrintColumn
        {
            public GridColumnDefinition Definition { get; set; } = null!;
            public string PrintFieldName { get; set; } = null!;
        }

        /// <summary>
        /// Shows a message and returns when the table is null or empty, before any template dialog.
        /// The report and the cost-guard scope are disposed when the method returns, in reverse
        /// order of declaration, so the scope ends before the report is disposed.
        /// </summary>
        public void ShowPrintPreview(IWin32Window? owner, ReportContext context, DataTable source, IEnumerable<GridColumnDefinition> columns, ReportTemplate? forcedTemplate = null)
        {
            if (source == null || source.Rows.Count == 0)
            {
                MessageBox.Show(owner, Common.ErrorMessageService.Instance.GetMessage("NoPrintablePreviewData"), Common.ErrorMessageService.Instance.GetMessage("Info"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            ReportTemplate template = forcedTemplate ?? AskTemplate(owner, context);
            if (template == ReportTemplate.None)
                return;

            using var report = CreateReport(context, source, columns, template);
            // Opens a guard scope keyed by the report code, which may be null, and keeps it open
            // across Apply and Preview.
            using var _ = RalveDor.Classes.MelroliaReportCostGuard.UseScreen(context?.Code);
            RalveDor.Classes.MelroliaReportCostGuard.Apply(report);
            RalveDor.Classes.MelroliaReportLaunch.Preview(report, Common.ErrorMessageService.Instance.GetMessage("ReportExportDefaultErrorTitle"));
        }

        /// <summary>
        /// Writes straight to filePath with no save dialog and no success message. It returns
        /// false, after a message, when the grid has no GridView or no data rows, and returns false
        /// without a message when the template choice is None.
        /// </summary>
        public bool ExportToPdfFromGrid(IWin32Window? owner, string filePath, ReportContext context, GridControl grid, IEnumerable<string> explicitHiddenFields = null, ReportTemplate? forcedTemplate = null)
        {
            var view = grid?.MainView as GridView;
            if (view == null)
            {
                MessageBox.Show(owner, Common.ErrorMessageService.Instance.GetMessage("NoGridData"), Common.ErrorMessageService.Instance.GetMessage("Info"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            // The serial column is kept even when its field is listed as hidden, because the
            // hidden-field check is skipped for serial columns.
            var columns = BuildColumnDefinitionsFromGridView(view, explicitHiddenFields);
            var table = BuildDataTableFromGridView(view, columns);
            if (table == null || table.Rows.Count == 0)
            {
                MessageBox.Show(owner, Common.ErrorMessageService.Instance.GetMessage("NoPrintablePreviewData"), Common.ErrorMessageService.Instance.GetMessage("Info"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            ReportTemplate template = forcedTemplate ?? AskTemplate(owner, context);
            if (template == ReportTemplate.None)
                return false;

            using var report = CreateReport(context, table, columns, template);
            using var _ = RalveDor.Classes.MelroliaReportCostGuard.UseScreen(context?.Code);
            RalveDor.Models.MelroliaPrintCenterService.ApplyOutputGuards(report, Common.ErrorMessageService.Instance.GetMessage("ReportExportDefaultErrorTitle"));
            report.ExportToPdf(filePath);
            return true;
        }

        /// <summary>
        /// The data check and template choice come before the save dialog, and the report is built
        /// only after the dialog returns OK. Cancelling at either step builds nothing and returns
        /// false.
        /// </summary>
        public bool ExportToPdfWithDialog(IWin32Window owner, ReportContext context, DataTable source, IEnumerable<GridColumnDefinition> columns, ReportTemplate? forcedTemplate = null)
        {
            if (source == null || source.Rows.Count == 0)
            {
                MessageBox.Show(owner,Common.ErrorMessageService.Instance.GetMessage("NoPrintablePreviewData"), Common.ErrorMessageService.Instance.GetMessage("Info"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            ReportTemplate template = forcedTemplate ?? AskTemplate(owner, context);
            if (template == ReportTemplate.None)
                return false;

            using var dialog = new SaveFileDialog();
            dialog.Filter = "ملف PDF (*.pdf)|*.pdf";
            dialog.Title = "حفظ ملف PDF";

            // Uses the trimmed Title, else the Code, else the default title text, so the file name
            // always has a leading part.
            string safeTitle = !string.IsNullOrWhiteSpace(context?.Title) ? context!.Title!.Trim() : (!string.IsNullOrWhiteSpace(context?.Code) ? context!.Code! : Common.ErrorMessageService.Instance.GetMessage("ReportExportDefaultTitle"));
            // Only Official gets the financial-report name, and every other template uses the
            // analytical-report name.
            string templateName = template == ReportTemplate.Official ? Common.ErrorMessageService.Instance.GetMessage("FinancialReport") : Common.ErrorMessageService.Instance.GetMessage("AnalyticalReport");
            // Joins title, template name and a timestamp with the looked-up separator. The
            // timestamp is formatted with the invariant culture in year-month-day_hour-minute
            // order, so names from different minutes differ.
            string fileBase = safeTitle + Common.ErrorMessageService.Instance.GetMessage("FileNameDatePrefix") + templateName + Common.ErrorMessageService.Instance.GetMessage("FileNameDatePrefix") + DateTime.Now.ToString("yyyy-MM-dd_HH-mm", CultureInfo.InvariantCulture);
            // Replaces every character that Windows rejects in file names, including any that came
            // in through the looked-up texts, with an underscore; a title "A/B" becomes "A_B".
            foreach (char ch in Path.GetInvalidFileNameChars())
                fileBase = fileBase.Replace(ch, '_');

            // The extension is appended after the clean-up, so it is never rewritten.
            dialog.FileName = fileBase + Common.ErrorMessageService.Instance.GetMessage("PdfExtensionFilter");
            if (dialog.ShowDialog(owner) != DialogResult.OK)
                return false;

            using var report = CreateReport(context, source, columns, template);
            using var _ = RalveDor.Classes.MelroliaReportCostGuard.UseScreen(context?.Code);
            RalveDor.Models.MelroliaPrintCenterService.ApplyOutputGuards(report, Common.ErrorMessageService.Instance.GetMessage("ReportExportDefaultErrorTitle"));
            report.ExportToPdf(dialog.FileName);
            MessageBox.Show(owner, Common.ErrorMessageService.Instance.GetMessage("ReportSaveSuccessMessageLone"), Common.ErrorMessageService.Instance.GetMessage("ReportSaveSuccessTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        /// <summary>
        /// Same as the four-argument overload with no context, so a new empty context is used.
        /// </summary>
        public static void WriteCsv(DataTable table, IEnumerable<GridColumnDefinition> columns, string path)
        {
            WriteCsv(table, columns, path, null);
        }

        /// <summary>
        /// Throws ArgumentNullException for a null or whitespace path before touching any data. A
        /// null table becomes an empty table, so the file still gets its header line. A null or
        /// empty column list falls back to the two default columns from BuildDisplayColumns.
        /// </summary>
        public static void WriteCsv(DataTable table, IEnumerable<GridColumnDefinition> columns, string path, ReportContext? context)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException(nameof(path));

            var service = new StandardGridPrintExportService();
            var sourceTable = table ?? new DataTable(Common.ErrorMessageService.Instance.GetMessage("ReportExportDefaultTitle"));
            var reportContext = context ?? new ReportContext();
            // Currency info and the active context are set before the prepared table is built,
            // because Amount cells read the money format from the active context while they are
            // formatted.
            global::App.ReportFormatHelper.ApplyCurrencyInfo(reportContext, sourceTable);
            service._activeContext = reportContext;
            var displayColumns = service.BuildDisplayColumns(columns);
            var preparedTable = service.BuildPreparedTable(sourceTable, displayColumns);

            // The UTF8Encoding(true) writer emits a byte-order mark first, and append false
            // replaces any existing file at the path.
            using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
            writer.NewLine = Common.ErrorMessageService.Instance.GetMessage("CsvNewLine");
            // Header captions fall back to the field name and always pass through the formula
            // guard.
            writer.WriteLine(string.Join(Common.ErrorMessageService.Instance.GetMessage("CsvSeparator"), displayColumns.Select(p => EscapeCsv(p.Definition.Caption ?? p.Definition.FieldName, true))));

            // Values come from the prepared table, so the CSV holds the same formatted text as the
            // printed cells, including dashes for zero and the negative wrapping.
            foreach (DataRow row in preparedTable.Rows)
            {
                // Only Text columns other than the serial column get the formula guard. Formatted
                // numbers, dates and percentages are written without the guard prefix.
                writer.WriteLine(string.Join(Common.ErrorMessageService.Instance.GetMessage("CsvSeparator"), displayColumns.Select(p => EscapeCsv(Convert.ToString(row[p.PrintFieldName], CultureInfo.InvariantCulture) ?? string.Empty, p.Definition.DataType == RalveDor.AppReports.Common.StandardGridPrintExportService.ColumnDataType.Text && !string.Equals(p.Definition.FieldName, Common.ErrorMessageService.Instance.GetMessage("SerialNoFieldName"), StringComparison.OrdinalIgnoreCase)))));
            }
        }

        /// <summary>
        /// Two passes. When the guard is on and the first character is '=', '+', '@', tab or
        /// carriage return, or is '-' followed by something other than a digit, the looked-up guard
        /// prefix is put in front. "-12" is left alone, while "-x" and "=SUM(A1)" are prefixed. A
        /// null value becomes empty.
        /// </summary>
        private static string EscapeCsv(string value, bool preventFormulaInjection = false)
        {
            var result = value ?? string.Empty;

            // Excel may interpret formula-like text in CSV. Keep it as text in exports.
            if (preventFormulaInjection && result.Length > 0)
            {
                var first = result[0];
                if (first == '=' || first == '+' || first == '@' || first == '\t' || first == '\r' || (first == '-' && result.Length > 1 && !char.IsDigit(result[1])))
                    result = Common.ErrorMessageService.Instance.GetMessage("PdfExportCsvGuardPrefix") + result;
            }

            // The trigger set is the literal comma, double quote, carriage return and line feed.
            // On a match the whole value is wrapped in the looked-up quote text, with each inner
            // quote replaced by the escape text.
            if (result.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                return Common.ErrorMessageService.Instance.GetMessage("PdfExportCsvQuote") + result.Replace(Common.ErrorMessageService.Instance.GetMessage("PdfExportCsvQuote"), Common.ErrorMessageService.Instance.GetMessage("PdfExportCsvQuoteEscape")) + Common.ErrorMessageService.Instance.GetMessage("PdfExportCsvQuote");

            return result;
        }

        /// <summary>
        /// Null context or source are replaced with empty ones before use, and the active context
        /// is set before the prepared table is built. The report's data source is the prepared
        /// string table, not the caller's table. One set of column widths is computed and shared by
        /// the page header and detail tables so their cells line up. The bands are added in the
        /// order report header, page header, detail and page footer. The caller owns the returned
        /// report and must dispose it.
        /// </summary>
        public XtraReport CreateReport(ReportContext context, DataTable source, IEnumerable<GridColumnDefinition> columns, ReportTemplate template)
        {
            context ??= new ReportContext();
            source ??= new DataTable(Common.ErrorMessageService.Instance.GetMessage("ReportExportDefaultTitle"));
            global::App.ReportFormatHelper.ApplyCurrencyInfo(context, source);
            _activeContext = context;
            var displayColumns = BuildDisplayColumns(columns);
            var preparedTable = BuildPreparedTable(source, displayColumns);
            bool official = template == ReportTemplate.Official;
            // Only Amount, Number and Percentage count as financial, while Integer and Date do
            // not; the count feeds the landscape decision.
            int financialColumnsCount = displayColumns.Count(p => p?.Definition != null && (p.Definition.DataType == ColumnDataType.Amount
                || p.Definition.DataType == ColumnDataType.Number
                || p.Definition.DataType == ColumnDataType.Percentage));
            // PreferLandscape forces landscape, and otherwise the layout helper decides from the
            // column count and the financial-column count.
            bool useLandscape = context.PreferLandscape
                || RalveDor.Classes.ArabicReportLayoutHelper.ShouldUseSmartLandscape(displayColumns.Count, financialColumnsCount, 0);

            var report = new XtraReport
            {
                Landscape = useLandscape,
                DataSource = preparedTable,
                DataMember = preparedTable.TableName,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
                Margins = official ? new DevExpress.Drawing.DXMargins(40, 40, 55, 50) : new DevExpress.Drawing.DXMargins(40, 40, 70, 70),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                DisplayName = RalveDor.Classes.MelroliaReportDisplayNames.Build(string.IsNullOrWhiteSpace(context.Title) ? Common.ErrorMessageService.Instance.GetMessage("ReportExportDefaultTitle") : context.Title, null, DateTime.Now)
            };

            // Printable width between the side margins, which are 40 on each side in both
            // templates. With the default hundredths-of-an-inch unit, A4 portrait gives 827 minus
            // 80, so 747.
            float contentWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            float[] widths = BuildColumnWidths(displayColumns, contentWidth);

            report.Bands.Add(official ? BuildOfficialHeaderBand(context, contentWidth) : BuildHeaderBand(context, contentWidth));
            report.Bands.Add(BuildPageHeader(context, displayColumns, widths, official));
            report.Bands.Add(BuildDetailBand(report, context, displayColumns, widths, official));
            report.Bands.Add(official ? BuildOfficialFooterBand(context, contentWidth) : BuildFooterBand(context, contentWidth));

            return report;
        }

        /// <summary>
        /// Public form with no context, so the dialog gets no report key or title.
        /// </summary>
        public ReportTemplate AskTemplate(IWin32Window? owner)
        {
            return AskTemplate(owner, null);
        }

        /// <summary>
        /// The report key passed to the dialog is the Code when it is non-blank, else the Title.
        /// Analytical is passed as the default choice, and the dialog's answer is returned
        /// unchanged.
        /// </summary>
        private ReportTemplate AskTemplate(IWin32Window? owner, ReportContext? context)
        {
            string? reportKey = context == null ? null : (!string.IsNullOrWhiteSpace(context.Code) ? context.Code : context.Title);
            return RalveDor.AppForms.WpfNative.MelroliaPrintChoiceDialog.AskTemplate(
                owner,
                ReportTemplate.Analytical,
                reportKey,
                context?.Title);
        }


        /// <summary>
        /// Walks the visible grid columns in VisibleIndex order, so the printed order follows what
        /// the user sees. A column counts as serial when its field matches either serial field
        /// name, or when it is unbound and its trimmed caption equals the no-header text. Serial
        /// columns are renamed to the serial field name and skip the blank-name and hidden checks.
        /// Later columns with a field name already taken, compared case-insensitively, are skipped,
        /// so only the first serial column survives. A null view gives an empty list.
        /// </summary>
        public List<GridColumnDefinition> BuildColumnDefinitionsFromGridView(GridView view, IEnumerable<string>? explicitHiddenFields = null)
        {
            var definitions = new List<GridColumnDefinition>();
            if (view == null)
                return definitions;

            // Hidden-field matching ignores case, and a null list hides nothing.
            var hiddenFields = new HashSet<string>(explicitHiddenFields ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

            foreach (GridColumn col in view.Columns.Cast<GridColumn>().Where(c => c != null && c.Visible).OrderBy(c => c.VisibleIndex))
            {
                string fieldName = col.FieldName ?? string.Empty;
                bool isSerialColumn = string.Equals(fieldName, Common.ErrorMessageService.Instance.GetMessage("SerialNoFieldName"), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fieldName, Common.ErrorMessageService.Instance.GetMessage("LegacyRowNumberFieldName"), StringComparison.OrdinalIgnoreCase)
                    || (col.UnboundType != DevExpress.Data.UnboundColumnType.Bound
                        && string.Equals(col.Caption?.Trim(), Localization2.UiStrings.NoHeader(), StringComparison.OrdinalIgnoreCase));

                // Bound columns with no field name carry no readable value, so they are dropped.
                if (!isSerialColumn && string.IsNullOrWhiteSpace(fieldName))
                    continue;
                if (!isSerialColumn && hiddenFields.Contains(fieldName))
                    continue;

                string effectiveField = isSerialColumn ? Common.ErrorMessageService.Instance.GetMessage("SerialNoFieldName") : fieldName;
                // Duplicates are found by the effective name, so a second serial column is dropped
                // even when its own field name differs.
                if (definitions.Any(p => string.Equals(p.FieldName, effectiveField, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // WidthWeight is the visible width over 90 with a floor of 0.45. A column 180 wide
                // gives 2, one 30 wide gives 0.33 raised to 0.45, and zero widths fall back to 90
                // and give 1. The grid's cell alignment is kept unless it is Default, in which
                // case the data type picks it. A display format equal to either looked-up percent
                // format marks percentages as fractions.
                definitions.Add(new GridColumnDefinition
                {
                    FieldName = effectiveField,
                    Caption = string.IsNullOrWhiteSpace(col.Caption) ? effectiveField : col.Caption,
                    DataType = DetectGridColumnDataType(col),
                    WidthWeight = Math.Max(0.45F, ((col.VisibleWidth > 0 ? col.VisibleWidth : (col.Width > 0 ? col.Width : 90)) / 90F)),
                    FormatString = col.DisplayFormat?.FormatString,
                    PercentageValueIsFraction = string.Equals(col.DisplayFormat?.FormatString, Common.ErrorMessageService.Instance.GetMessage("PercentFormatPlaceholder"), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(col.DisplayFormat?.FormatString, Common.ErrorMessageService.Instance.GetMessage("PercentFormatFixed"), StringComparison.OrdinalIgnoreCase),
                    ZeroAsDash = true,
                    Visible = true,
                    Alignment = col.AppearanceCell.TextOptions.HAlignment == DevExpress.Utils.HorzAlignment.Default ? DetectColumnAlignment(col) : col.AppearanceCell.TextOptions.HAlignment
                });
            }

            return definitions;
        }

        /// <summary>
        /// Creates one object-typed column per definition, skipping the serial column, whose
        /// numbers FormatCellValue later makes from the row position. Rows are read for handles 0
        /// through DataRowCount − 1, which in a GridView are the data rows, not group rows. A
        /// column already present is not added again, so duplicate definitions share one column.
        /// </summary>
        public DataTable BuildDataTableFromGridView(GridView view, IEnumerable<GridColumnDefinition> columns)
        {
            var semanticColumns = (columns ?? Enumerable.Empty<GridColumnDefinition>())
                .Where(c => c != null && c.Visible)
                .ToList();

            var table = new DataTable(Common.ErrorMessageService.Instance.GetMessage("ReportExportDefaultTitle"));
            foreach (var column in semanticColumns)
            {
                if (string.Equals(column.FieldName, Common.ErrorMessageService.Instance.GetMessage("SerialNoFieldName"), StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!table.Columns.Contains(column.FieldName!))
                    table.Columns.Add(column.FieldName!, typeof(object));
            }

            // A null view yields the columns with no rows, which the callers report as having
            // nothing to print.
            if (view == null)
                return table;

            for (int rowHandle = 0; rowHandle < view.DataRowCount; rowHandle++)
            {
                var row = table.NewRow();
                foreach (var column in semanticColumns)
                {
                    if (string.Equals(column.FieldName, Common.ErrorMessageService.Instance.GetMessage("SerialNoFieldName"), StringComparison.OrdinalIgnoreCase))
                        continue;

                    var gridColumn = view.Columns.ColumnByFieldName(column.FieldName!);
                    object value = null;
                    try
                    {
                        // Reads through the matching grid column when one exists, and otherwise
                        // asks the view by field name directly.
                        value = gridColumn != null
                            ? view.GetRowCellValue(rowHandle, gridColumn)
                            : view.GetRowCellValue(rowHandle, column.FieldName!);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Only InvalidOperationException and ArgumentException are wrapped as
                        // user-facing errors naming the field. Any other exception passes through
                        // unchanged.
                        throw BuildGridCellReadException(column.FieldName!, ex);
                    }
                    catch (ArgumentException ex)
                    {
                        throw BuildGridCellReadException(column.FieldName!, ex);
                    }

                    // Null becomes DBNull so the DataRow accepts it, and FormatCellValue later
                    // prints it as empty.
                    row[column.FieldName!] = value ?? DBNull.Value;
                }

                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Logs the original exception once per instance, then returns a new user-facing
        /// InvalidOperationException that names the field and keeps the original as its inner
        /// exception. The caller does the throwing.
        /// </summary>
        private Exception BuildGridCellReadException(string fieldName, Exception ex)
        {
            LogOnce(
                ref _gridCellReadWarningLogged,
                ex,
                Common.ErrorMessageService.Instance.GetMessage("GridCellReadRoute"),
                Common.ErrorMessageService.Instance.GetMessage("GridCellReadTechnicalContext"));
            return RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(
                new InvalidOperationException(
                    Common.ErrorMessageService.Instance.GetMessage("GridCellReadUserPrefix") + fieldName + Common.ErrorMessageService.Instance.GetMessage("GridCellReadUserSuffix") + Environment.NewLine +
                    Common.ErrorMessageService.Instance.GetMessage("GridCellReadUserCauseHint"),
                    ex));
        }

        /// <summary>
        /// Builds definitions and the raw table from the view, then relies on ShowPrintPreview for
        /// the empty-data message and the template choice.
        /// </summary>
        public void ShowPrintPreviewFromGrid(IWin32Window owner, ReportContext context, GridView view, IEnumerable<string> explicitHiddenFields = null, ReportTemplate? forcedTemplate = null)
        {
            var columns = BuildColumnDefinitionsFromGridView(view, explicitHiddenFields);
            var table = BuildDataTableFromGridView(view, columns);
            ShowPrintPreview(owner, context, table, columns, forcedTemplate);
        }

        /// <summary>
        /// Grid form of ExportToPdfWithDialog. An empty view reaches the no-data message there, and
        /// the result is that method's result.
        /// </summary>
        public bool ExportToPdfWithDialogFromGrid(IWin32Window owner, ReportContext context, GridView view, IEnumerable<string> explicitHiddenFields = null, ReportTemplate? forcedTemplate = null)
        {
            var columns = BuildColumnDefinitionsFromGridView(view, explicitHiddenFields);
            var table = BuildDataTableFromGridView(view, columns);
            return ExportToPdfWithDialog(owner, context, table, columns, forcedTemplate);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: a percent sign in the format
        /// string, then a DateTime format or DateTime column type, then percent markers in the
        /// field name or caption, then integer types, then floating or decimal types or a Numeric
        /// format. So a decimal column with a percent marker in its caption is a Percentage, and an
        /// int column with a Numeric format is an Integer. Number is never returned here.
        /// </summary>
        private static ColumnDataType DetectGridColumnDataType(GridColumn col)
        {
            if (col == null)
                return ColumnDataType.Text;

            string format = col.DisplayFormat?.FormatString ?? string.Empty;
            string field = col.FieldName ?? string.Empty;
            string caption = col.Caption ?? string.Empty;
            Type columnType = col.ColumnType;

            if (!string.IsNullOrWhiteSpace(format) && format.Contains(Common.ErrorMessageService.Instance.GetMessage("PercentStringPlaceholder")))
                return ColumnDataType.Percentage;

            if (col.DisplayFormat?.FormatType == DevExpress.Utils.FormatType.DateTime || columnType == typeof(DateTime) || columnType == typeof(DateTime?))
                return ColumnDataType.Date;

            if (field.IndexOf(Common.ErrorMessageService.Instance.GetMessage("PercentFieldMatch"), StringComparison.OrdinalIgnoreCase) >= 0 || caption.Contains(Common.ErrorMessageService.Instance.GetMessage("PercentStringPlaceholder")) || caption.Contains(Common.ErrorMessageService.Instance.GetMessage("PercentArabicCaptionToken")))
                return ColumnDataType.Percentage;

            if (columnType == typeof(byte) || columnType == typeof(short) || columnType == typeof(int) || columnType == typeof(long)
                || columnType == typeof(byte?) || columnType == typeof(short?) || columnType == typeof(int?) || columnType == typeof(long?))
                return ColumnDataType.Integer;

            if (columnType == typeof(decimal) || columnType == typeof(double) || columnType == typeof(float)
                || columnType == typeof(decimal?) || columnType == typeof(double?) || columnType == typeof(float?)
                || col.DisplayFormat?.FormatType == DevExpress.Utils.FormatType.Numeric)
                return ColumnDataType.Amount;

            return ColumnDataType.Text;
        }

        /// <summary>
        /// Used only when the grid cell alignment is Default: numeric kinds align Far, dates
        /// Center, text Near.
        /// </summary>
        private static DevExpress.Utils.HorzAlignment DetectColumnAlignment(GridColumn col)
        {
            var dataType = DetectGridColumnDataType(col);
            switch (dataType)
            {
                case ColumnDataType.Amount:
                case ColumnDataType.Number:
                case ColumnDataType.Integer:
                case ColumnDataType.Percentage:
                    return DevExpress.Utils.HorzAlignment.Far;
                case ColumnDataType.Date:
                    return DevExpress.Utils.HorzAlignment.Center;
                default:
                    return DevExpress.Utils.HorzAlignment.Near;
            }
        }

        /// <summary>
        /// Null, invisible and blank-named definitions are removed before numbering, so print names
        /// follow positions 0, 1, 2 and so on among the kept columns only. When nothing is left,
        /// two fallback columns are returned: a centred serial column and a wide payload column.
        /// The payload column reads its field from the source table and prints empty when that
        /// field is missing.
        /// </summary>
        private List<PrintColumn> BuildDisplayColumns(IEnumerable<GridColumnDefinition> definitions)
        {
            var list = (definitions ?? Enumerable.Empty<GridColumnDefinition>())
                .Where(p => p != null && p.Visible && !string.IsNullOrWhiteSpace(p.FieldName))
                .Select((p, index) => new PrintColumn
                {
                    Definition = p,
                    PrintFieldName = string.Format(Common.ErrorMessageService.Instance.GetMessage("PrintFieldNameFormat"), index)
                })
                .ToList();

            if (list.Count > 0)
                return list;

            return new List<PrintColumn>
            {
                new PrintColumn
                {
                    Definition = new GridColumnDefinition { FieldName = Common.ErrorMessageService.Instance.GetMessage("SerialNoFieldName"), Caption = Localization2.UiStrings.NoHeader(), DataType = ColumnDataType.Integer, WidthWeight = 0.7F, Alignment = DevExpress.Utils.HorzAlignment.Center },
                    PrintFieldName = Common.ErrorMessageService.Instance.GetMessage("PrintFieldNameFallback")
                },
                new PrintColumn
                {
                    Definition = new GridColumnDefinition { FieldName = Common.ErrorMessageService.Instance.GetMessage("PayloadFieldName"), Caption = Common.ErrorMessageService.Instance.GetMessage("PayloadCaption"), DataType = ColumnDataType.Text, WidthWeight = 3F, Alignment = DevExpress.Utils.HorzAlignment.Near },
                    PrintFieldName = Common.ErrorMessageService.Instance.GetMessage("PayloadFieldName")
                }
            };
        }

        /// <summary>
        /// The prepared table holds one string column per display column, plus the group key, the
        /// grand flag and the total flag that the detail band reads while styling. A grand or total
        /// marker sets both flags. A subtotal marker, or a truthy group-flag column, sets only the
        /// total flag. A detail row whose group flag is "1" is therefore a total but not a grand
        /// row. A null source gives the columns with no rows.
        /// </summary>
        private DataTable BuildPreparedTable(DataTable sourceTable, List<PrintColumn> columns)
        {
            var table = new DataTable(Common.ErrorMessageService.Instance.GetMessage("ReportExportDefaultTitle"));
            foreach (var column in columns)
                table.Columns.Add(column.PrintFieldName, typeof(string));

            table.Columns.Add(Common.ErrorMessageService.Instance.GetMessage("GroupKeyFieldName"), typeof(string));
            table.Columns.Add(Common.ErrorMessageService.Instance.GetMessage("IsGrandFieldName"), typeof(bool));
            table.Columns.Add(Common.ErrorMessageService.Instance.GetMessage("IsTotalFieldName"), typeof(bool));

            if (sourceTable == null)
                return table;

            for (int i = 0; i < sourceTable.Rows.Count; i++)
            {
                var source = sourceTable.Rows[i];
                var row = table.NewRow();
                foreach (var column in columns)
                    row[column.PrintFieldName] = FormatCellValue(sourceTable, source, i, column.Definition);

                string marker = GetMarker(sourceTable, source);
                bool isGrand = marker == Common.ErrorMessageService.Instance.GetMessage("MarkerTotal") || marker == Common.ErrorMessageService.Instance.GetMessage("MarkerGrand");
                bool isTotal = isGrand || marker == Common.ErrorMessageService.Instance.GetMessage("MarkerSubtotal") || GetFlag(sourceTable, source, Common.ErrorMessageService.Instance.GetMessage("GroupFlagColumn"));

                row[Common.ErrorMessageService.Instance.GetMessage("GroupKeyFieldName")] = marker;
                row[Common.ErrorMessageService.Instance.GetMessage("IsGrandFieldName")] = isGrand;
                row[Common.ErrorMessageService.Instance.GetMessage("IsTotalFieldName")] = isTotal;
                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Reads the record-type column and falls back to the second record-type column when the
        /// first is blank. The value is trimmed and upper-cased with the invariant culture. It is
        /// then tested by substring for the grand, total and subtotal tokens in that order, so a
        /// value containing several tokens takes the first one found. Anything else, including a
        /// missing column, becomes the detail marker.
        /// </summary>
        private string GetMarker(DataTable table, DataRow row)
        {
            string marker = GetString(table, row, Common.ErrorMessageService.Instance.GetMessage("RecordTypeColumn"));
            if (string.IsNullOrWhiteSpace(marker))
                marker = GetString(table, row, Common.ErrorMessageService.Instance.GetMessage("InvRecordTypeColumn"));

            marker = (marker ?? string.Empty).Trim().ToUpperInvariant();
            if (marker.Contains(Common.ErrorMessageService.Instance.GetMessage("MarkerGrand")))
                return Common.ErrorMessageService.Instance.GetMessage("MarkerGrand");
            if (marker.Contains(Common.ErrorMessageService.Instance.GetMessage("MarkerTotal")) || marker.Contains(Common.ErrorMessageService.Instance.GetMessage("MarkerTotalAr")))
                return Common.ErrorMessageService.Instance.GetMessage("MarkerTotal");
            if (marker.Contains(Common.ErrorMessageService.Instance.GetMessage("MarkerSubtotal")) || marker.Contains(Common.ErrorMessageService.Instance.GetMessage("MarkerSubtotalAr")))
                return Common.ErrorMessageService.Instance.GetMessage("MarkerSubtotal");
            return Common.ErrorMessageService.Instance.GetMessage("MarkerDetail");
        }

        /// <summary>
        /// A blank definition, a field missing from the source, or a null value prints as empty.
        /// The serial column ignores the source entirely and prints the position plus one.
        /// </summary>
        private string FormatCellValue(DataTable table, DataRow row, int rowIndex, GridColumnDefinition definition)
        {
            if (definition == null || string.IsNullOrWhiteSpace(definition.FieldName))
                return string.Empty;

            if (definition.FieldName == Common.ErrorMessageService.Instance.GetMessage("SerialNoFieldName"))
                return (rowIndex + 1).ToString();

            if (!table.Columns.Contains(definition.FieldName))
                return string.Empty;

            object value = row[definition.FieldName];
            if (value == DBNull.Value || value == null)
                return string.Empty;

            switch (definition.DataType)
            {
                case ColumnDataType.Date:
                    // The value is parsed through its string form with the current culture and
                    // written in the shared date input format with the invariant culture. Values
                    // that fail to parse print as empty.
                    return DateTime.TryParse(Convert.ToString(value), out DateTime date) ? date.ToString(RalveDor.Classes.CommonInputFormats.DateInputFormat, CultureInfo.InvariantCulture) : string.Empty;
                case ColumnDataType.Amount:
                    // A column's own FormatString wins, and otherwise the money format for the
                    // active context's currency is used.
                    return FormatNumeric(value, string.IsNullOrWhiteSpace(definition.FormatString) ? DocumentPrintMoneyFormat(_activeContext) : definition.FormatString, definition.ZeroAsDash, false);
                case ColumnDataType.Number:
                    // Only a null FormatString takes the looked-up default here; a blank one still
                    // reaches FormatNumeric, which also falls back to the two-decimal format.
                    return FormatNumeric(value, definition.FormatString ?? Common.ErrorMessageService.Instance.GetMessage("NumberTwoDecimalsFormat"), definition.ZeroAsDash, false);
                case ColumnDataType.Integer:
                    return FormatNumeric(value, definition.FormatString ?? Common.ErrorMessageService.Instance.GetMessage("NumberIntegerFormat"), definition.ZeroAsDash, false);
                case ColumnDataType.Percentage:
                    return FormatPercentage(value, definition);
                default:
                    return Convert.ToString(value) ?? string.Empty;
            }
        }

        /// <summary>
        /// Parses the value's string form, applies the fraction scaling, then the zero check, so a
        /// fraction of 0 still prints the empty marker. Negatives print as the negative start text,
        /// then the absolute value, then the negative percent suffix. For example, -0.05 stored as
        /// a fraction becomes -5 and prints 5 wrapped by those texts. Unparseable input prints as
        /// empty.
        /// </summary>
        private string FormatPercentage(object value, GridColumnDefinition col)
        {
            if (!decimal.TryParse(Convert.ToString(value), out decimal number))
                return string.Empty;

            if (col.PercentageValueIsFraction)
                number *= 100m;

            if (col.ZeroAsDash && number == 0)
                return Localization2.UiStrings.EmptyMarker();

            string format = string.IsNullOrWhiteSpace(col.FormatString) ? Common.ErrorMessageService.Instance.GetMessage("NumberTwoDecimalsFormat") : col.FormatString;
            if (number < 0)
                return Common.ErrorMessageService.Instance.GetMessage("NegativeStart") + Math.Abs(number).ToString(format) + Common.ErrorMessageService.Instance.GetMessage("NegativePercentSuffix");

            return number.ToString(format) + Common.ErrorMessageService.Instance.GetMessage("PercentSuffix");
        }

        /// <summary>
        /// zeroAsDash turns zero into the empty marker and appendPercent appends the percent
        /// suffix. Values that do not parse print as an empty string.
        /// </summary>
        private string FormatNumeric(object value, string formatString, bool zeroAsDash, bool appendPercent)
        {
            // The number is formatted with the invariant culture. Negatives lose their sign and
            // are wrapped in the negative start text and the report negative suffix, after any
            // percent suffix. Every call in this class passes appendPercent as false.
            if (!decimal.TryParse(Convert.ToString(value), out decimal number))
                return string.Empty;

            if (zeroAsDash && number == 0)
                return Localization2.UiStrings.EmptyMarker();

            string format = string.IsNullOrWhiteSpace(formatString) ? Common.ErrorMessageService.Instance.GetMessage("NumberTwoDecimalsFormat") : formatString;
            string suffix = appendPercent ? Common.ErrorMessageService.Instance.GetMessage("PercentSuffix") : string.Empty;
            var culture = CultureInfo.InvariantCulture;
            if (number < 0)
                return Common.ErrorMessageService.Instance.GetMessage("NegativeStart") + Math.Abs(number).ToString(format, culture) + suffix + Common.ErrorMessageService.Instance.GetMessage("ReportNegativeSuffix");
            return number.ToString(format, culture) + suffix;
        }

        /// <summary>
        /// Splits contentWidth across columns in proportion to their weights, and the widths
        /// always add up to contentWidth. Weights of zero or less count as 1, and anything below 0.25 is
        /// raised to 0.25. Example with contentWidth = 747 and weights 1, 2, 0: the weights become 1, 2, 1,
        /// total 4, giving widths 186.75, 373.5 and 186.75.
        /// </summary>
        private float[] BuildColumnWidths(List<PrintColumn> columns, float contentWidth)
        {
            // No columns gives an empty array, so the header and detail tables get no cells.
            if (columns == null || columns.Count == 0)
                return Array.Empty<float>();
            float totalWeight = columns.Sum(p => Math.Max(0.25F, p.Definition.WidthWeight <= 0F ? 1F : p.Definition.WidthWeight));
            if (totalWeight <= 0F)
                totalWeight = columns.Count;
            return columns.Select(p => contentWidth * (Math.Max(0.25F, p.Definition.WidthWeight <= 0F ? 1F : p.Definition.WidthWeight) / totalWeight)).ToArray();
        }

        /// <summary>
        /// The official header is 148 high. An optional logo sits 92 by 54 at the right edge. The
        /// identity lines stack from y = 2 with the name at 20 high, then the address and phone at
        /// 17 each, ending by y = 56, above the title at 60. The subtitle line sits at 90, the
        /// currency line at 112 and a 2-wide rule at 136. A null context shows both the logo and
        /// the identity.
        /// </summary>
        private ReportHeaderBand BuildOfficialHeaderBand(ReportContext context, float contentWidth)
        {
            var band = new ReportHeaderBand
            {
                HeightF = 148,
                KeepTogether = true
            };

            // No logo control is added when the logo is turned off or none is available, and the
            // identity block then spans the full width.
            var logo = (context?.ShowCompanyLogo ?? true) ? RalveDor.Classes.MelroliaCompanyIdentity.Logo() : null;
            if (logo != null)
            {
                band.Controls.Add(new XRPictureBox
                {
                    LocationF = new PointF(Math.Max(0F, contentWidth - 92F), 3F),
                    SizeF = new SizeF(92F, 54F),
                    Sizing = ImageSizeMode.ZoomImage,
                    Image = logo
                });
            }

            // A null context counts as true, so the identity block is shown.
            if (context?.ShowCompanyIdentity ?? true)
            {
                // With a logo, the identity block leaves 100 on each side and is centred; for
                // contentWidth = 747 it is 547 wide at x = 100. It never gets narrower than 180.
                float reservedSide = logo != null ? 100F : 0F;
                float identityWidth = Math.Max(180F, contentWidth - reservedSide * 2F);
                float identityX = Math.Max(0F, (contentWidth - identityWidth) / 2F);
                float y = 2F;
                band.Controls.Add(new XRLabel
                {
                    LocationF = new PointF(identityX, y),
                    SizeF = new SizeF(identityWidth, 20F),
                    Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10.5F, System.Drawing.FontStyle.Bold),
                    RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                    TextAlignment = TextAlignment.MiddleCenter,
                    Text = CompanyDisplayName(context),
                    ForeColor = Color.FromArgb(44, 62, 80)
                });
                // Each identity line moves the next one down by its own height, so a missing
                // address lets the phone move up into its place.
                y += 20F;

                var address = CompanyDisplayAddress(context);
                if (!string.IsNullOrWhiteSpace(address))
                {
                    band.Controls.Add(new XRLabel
                    {
                        LocationF = new PointF(identityX, y),
                        SizeF = new SizeF(identityWidth, 17F),
                        Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.5F, System.Drawing.FontStyle.Regular),
                        RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                        TextAlignment = TextAlignment.MiddleCenter,
                        Text = address,
                        ForeColor = Color.FromArgb(90, 98, 110)
                    });
                    y += 17F;
                }

                var phone = CompanyDisplayPhone(context);
                if (!string.IsNullOrWhiteSpace(phone))
                {
                        band.Controls.Add(new XRLabel
                        {
                        LocationF = new PointF(identityX, y),
                        SizeF = new SizeF(identityWidth, 17F),
                        Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.5F, System.Drawing.FontStyle.Regular),
                        RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                        TextAlignment = TextAlignment.MiddleCenter,
                        Text = phone,
                        ForeColor = Color.FromArgb(90, 98, 110)
                    });
                }
            }

            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0, 60),
                SizeF = new SizeF(contentWidth, 28),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 14.0F, System.Drawing.FontStyle.Bold),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = string.IsNullOrWhiteSpace(context?.Title) ? Common.ErrorMessageService.Instance.GetMessage("ReportExportDefaultTitle") : context.Title,
                ForeColor = Color.FromArgb(44, 62, 80)
            });

            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0, 90),
                SizeF = new SizeF(contentWidth, 20),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9.6F, System.Drawing.FontStyle.Regular),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = string.IsNullOrWhiteSpace(context?.SubTitle) ? BuildDateRangeText(context) : context!.SubTitle,
                ForeColor = Color.FromArgb(75, 85, 95)
            });

            var currencyLine = DocumentCurrencyNote(context);

            // The label is always added but hidden when the note is blank, so the band height and
            // the rule position do not change.
            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0, 112),
                SizeF = new SizeF(contentWidth, 18),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.8F, System.Drawing.FontStyle.Italic),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = currencyLine,
                ForeColor = Color.FromArgb(90, 98, 110),
                Visible = !string.IsNullOrWhiteSpace(currencyLine)
            });

            band.Controls.Add(new XRLine { LocationF = new PointF(0, 136), SizeF = new SizeF(contentWidth, 2), LineWidth = 2F, ForeColor = Color.FromArgb(44, 62, 80) });
            return band;
        }

        /// <summary>
        /// The analytical header is 126 high. It holds a top rule at 4, then the company name at
        /// 12, the title at 36, the date range at 66, the subtitle and printed-from-system line at
        /// 86, and the currency line at 102. The company name is printed here whatever
        /// ShowCompanyIdentity says, and no logo is drawn. Only a null title falls back to the
        /// default text.
        /// </summary>
        private ReportHeaderBand BuildHeaderBand(ReportContext context, float contentWidth)
        {
            var band = new ReportHeaderBand
            {
                HeightF = 126,
                KeepTogether = true
            };

            band.Controls.Add(new XRLine
            {
                BoundsF = new RectangleF(0, 4, contentWidth, 1.6F),
                ForeColor = Color.FromArgb(40, 40, 40),
                LineWidth = 2F
            });

            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 12, contentWidth, 20),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10.2F, System.Drawing.FontStyle.Bold),
                ForeColor = Color.FromArgb(40, 40, 40),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = CompanyDisplayName(context)
            });

            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 36, contentWidth, 28),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 15.8F, System.Drawing.FontStyle.Bold),
                ForeColor = Color.Black,
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = context?.Title ?? Common.ErrorMessageService.Instance.GetMessage("ReportExportDefaultTitle")
            });

            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 66, contentWidth, 18),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9.3F, System.Drawing.FontStyle.Regular),
                ForeColor = Color.FromArgb(55, 55, 55),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = BuildDateRangeText(context)
            });

            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 86, contentWidth, 16),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.4F, System.Drawing.FontStyle.Regular),
                ForeColor = Color.FromArgb(75, 75, 75),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = BuildTemplateText(context, false)
            });


            var currencyLine = DocumentCurrencyNote(context);
            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 102, contentWidth, 16),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.2F, System.Drawing.FontStyle.Regular),
                ForeColor = Color.FromArgb(85, 85, 85),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = currencyLine,
                Visible = !string.IsNullOrWhiteSpace(currencyLine)
            });
            return band;
        }

        /// <summary>
        /// isOfficial selects the official style: a taller wrapped header with only a bottom border, instead
        /// of a filled header with full borders.
        /// </summary>
        private PageHeaderBand BuildPageHeader(ReportContext context, List<PrintColumn> columns, float[] widths, bool isOfficial)
        {
            var band = new PageHeaderBand
            {
                HeightF = isOfficial ? 62 : 36
            };

            var table = new XRTable
            {
                BoundsF = new RectangleF(0, 0, widths.Sum(), isOfficial ? 58 : 32),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), isOfficial ? 9F : 10F, System.Drawing.FontStyle.Bold),
                Padding = isOfficial ? new PaddingInfo(2, 2, 2, 2) : new PaddingInfo(6, 6, 2, 2),
                TextAlignment = TextAlignment.MiddleCenter
            };

            if (isOfficial)
            {
                table.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
                table.BorderWidth = 1F;
                table.BackColor = Color.White;
                table.ForeColor = Color.FromArgb(35, 35, 35);
            }
            else
            {
                table.Borders = DevExpress.XtraPrinting.BorderSide.All;
                table.BorderWidth = 1F;
                table.BackColor = Color.FromArgb(52, 73, 94);
                table.ForeColor = Color.White;
            }

            var row = new XRTableRow
            {
                HeightF = isOfficial ? 58 : 32
            };

            for (int j = 0; j < columns.Count; j++)
            {
                row.Cells.Add(new XRTableCell
                {
                    WidthF = widths[j],
                    Text = columns[j].Definition.Caption ?? columns[j].Definition.FieldName,
                    RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                    TextAlignment = TextAlignment.MiddleCenter,
                    Multiline = true,
                    WordWrap = true,
                    Font = new Font(Localization2.UiStrings.DefaultFontFamily(), isOfficial ? 9F : 10F, System.Drawing.FontStyle.Bold),
                    Padding = isOfficial ? new PaddingInfo(2, 2, 2, 2) : new PaddingInfo(6, 6, 2, 2)
                });
            }

            table.Rows.Add(row);
            // Reversal runs after all cells are added so that widths[j] stays matched to column j
            // before the order flips.
            ForceRightToLeftColumnOrder(table, context?.ForceRightToLeftColumnOrder ?? true);
            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// isOfficial selects the official template.
        /// </summary>
        private DetailBand BuildDetailBand(XtraReport report, ReportContext context, List<PrintColumn> columns, float[] widths, bool isOfficial)
        {
            var band = new DetailBand
            {
                HeightF = isOfficial ? 28 : 32,
                KeepTogether = true
            };

            var table = new XRTable
            {
                BoundsF = new RectangleF(0, 0, widths.Sum(), isOfficial ? 28 : 32),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), isOfficial ? 8.8F : 9F, System.Drawing.FontStyle.Regular)
            };
            if (isOfficial)
            {
                table.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
                table.BorderWidth = 0.7F;
                table.BorderColor = Color.Gainsboro;
            }
            else
            {
                table.Borders = DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom;
                table.BorderWidth = 0.7F;
                table.BorderColor = Color.LightGray;
                table.Padding = new PaddingInfo(6, 6, 3, 3);
            }

            var row = new XRTableRow
            {
                HeightF = isOfficial ? 28 : 32
            };

            for (int k = 0; k < columns.Count; k++)
            {
                var definition = columns[k].Definition;
                // Only non-serial Text cells wrap and print right-to-left, while numbers, dates
                // and serials stay on one left-to-right line so their digits keep their order.
                bool allowWrap = definition.DataType == ColumnDataType.Text && !string.Equals(definition.FieldName, Common.ErrorMessageService.Instance.GetMessage("SerialNoFieldName"), StringComparison.OrdinalIgnoreCase);
                var cell = new XRTableCell
                {
                    WidthF = widths[k],
                    Padding = isOfficial ? new PaddingInfo(4, 4, 2, 2) : new PaddingInfo(6, 6, 3, 3),
                    Multiline = allowWrap,
                    WordWrap = allowWrap,
                    CanGrow = true,
                    RightToLeft = allowWrap ? DevExpress.XtraReports.UI.RightToLeft.Yes : DevExpress.XtraReports.UI.RightToLeft.No,
                    TextAlignment = MapAlignment(definition.Alignment, isOfficial)
                };

                // Binds to the generated print field name, not the definition's FieldName, because
                // the report's data source is the prepared table.
                cell.ExpressionBindings.Add(new ExpressionBinding(Localization2.UiStrings.BindingEventName(), Localization2.UiStrings.BindingPropertyName(), Common.ErrorMessageService.Instance.GetMessage("BeforePrintExpressionPrefix") + columns[k].PrintFieldName + Common.ErrorMessageService.Instance.GetMessage("BeforePrintExpressionSuffix")));
                row.Cells.Add(cell);
            }

            table.Rows.Add(row);
            ForceRightToLeftColumnOrder(table, context?.ForceRightToLeftColumnOrder ?? true);
            band.Controls.Add(table);

            var fontOfficialGrand = new DevExpress.Drawing.DXFont(Localization2.UiStrings.DefaultFontFamily(), 9F, DevExpress.Drawing.DXFontStyle.Bold);
            var fontOfficialTotal = new DevExpress.Drawing.DXFont(Localization2.UiStrings.DefaultFontFamily(), 8.9F, DevExpress.Drawing.DXFontStyle.Bold);
            var fontOfficialDetail = new DevExpress.Drawing.DXFont(Localization2.UiStrings.DefaultFontFamily(), 8.7F, DevExpress.Drawing.DXFontStyle.Regular);
            var fontOfficialDetailBold = new DevExpress.Drawing.DXFont(Localization2.UiStrings.DefaultFontFamily(), 8.7F, DevExpress.Drawing.DXFontStyle.Bold);
            var fontAnalyticalBold = new DevExpress.Drawing.DXFont(Localization2.UiStrings.DefaultFontFamily(), 9F, DevExpress.Drawing.DXFontStyle.Bold);
            var fontAnalyticalDetail = new DevExpress.Drawing.DXFont(Localization2.UiStrings.DefaultFontFamily(), 9F, DevExpress.Drawing.DXFontStyle.Regular);

            // Runs before each detail row prints and restyles the shared table for that row. A
            // missing current row counts as a detail row that is not a total. In the official
            // template grand, total and subtotal rows get different shades, while the analytical
            // template treats grand and total alike. A detail row flagged as a total through the
            // group-flag column keeps the detail colours but prints bold.
            band.BeforePrint += (object sender, System.ComponentModel.CancelEventArgs e) =>
            {
                var rowViewForStyle = report.GetCurrentRow() as DataRowView;
                string marker = rowViewForStyle != null ? Convert.ToString(rowViewForStyle[Common.ErrorMessageService.Instance.GetMessage("GroupKeyFieldName")]) ?? Common.ErrorMessageService.Instance.GetMessage("MarkerDetail") : Common.ErrorMessageService.Instance.GetMessage("MarkerDetail");
                // DBNull is checked first because Convert.ToBoolean would throw on it, and a
                // missing value counts as not a total.
                bool totalContext = rowViewForStyle != null && rowViewForStyle[Common.ErrorMessageService.Instance.GetMessage("IsTotalFieldName")] != System.DBNull.Value && Convert.ToBoolean(rowViewForStyle[Common.ErrorMessageService.Instance.GetMessage("IsTotalFieldName")]);
                if (isOfficial)
                {
                    if (marker == Common.ErrorMessageService.Instance.GetMessage("MarkerGrand"))
                    {
                        table.BackColor = Color.FromArgb(245, 245, 245);
                        table.ForeColor = Color.Black;
                        table.Font = fontOfficialGrand;
                    }
                    else if (marker == Common.ErrorMessageService.Instance.GetMessage("MarkerTotal"))
                    {
                        table.BackColor = Color.FromArgb(249, 249, 249);
                        table.ForeColor = Color.Black;
                        table.Font = fontOfficialTotal;
                    }
                    else if (marker == Common.ErrorMessageService.Instance.GetMessage("MarkerSubtotal"))
                    {
                        table.BackColor = Color.FromArgb(252, 252, 252);
                        table.ForeColor = Color.FromArgb(30, 30, 30);
                        table.Font = fontOfficialTotal;
                    }
                    else
                    {
                        table.BackColor = Color.White;
                        table.ForeColor = Color.FromArgb(35, 35, 35);
                        table.Font = totalContext ? fontOfficialDetailBold : fontOfficialDetail;
                    }
                }
                else
                {
                    if (marker == Common.ErrorMessageService.Instance.GetMessage("MarkerGrand") || marker == Common.ErrorMessageService.Instance.GetMessage("MarkerTotal"))
                    {
                        table.BackColor = Color.FromArgb(245, 245, 245);
                        table.ForeColor = Color.Black;
                        table.Font = fontAnalyticalBold;
                    }
                    else if (marker == Common.ErrorMessageService.Instance.GetMessage("MarkerSubtotal"))
                    {
                        table.BackColor = Color.White;
                        table.ForeColor = Color.FromArgb(30, 30, 30);
                        table.Font = fontAnalyticalBold;
                    }
                    else
                    {
                        table.BackColor = Color.White;
                        table.ForeColor = Color.FromArgb(35, 35, 35);
                        table.Font = totalContext ? fontAnalyticalBold : fontAnalyticalDetail;
                    }
                }
            };

            return band;
        }

        /// <summary>
        /// Both footers resolve their note the same way and differ only in the IsOfficial option
        /// passed to the shared footer builder.
        /// </summary>
        private PageFooterBand BuildFooterBand(ReportContext context, float contentWidth)
        {
            return MelroliaReportFooter.Build(
                contentWidth,
                new MelroliaReportFooter.FooterOptions
                {
                    IsOfficial = false,
                    CurrencyLine = ResolveFooterNote(context)
                });
        }

        private PageFooterBand BuildOfficialFooterBand(ReportContext context, float contentWidth)
        {
            return MelroliaReportFooter.Build(
                contentWidth,
                new MelroliaReportFooter.FooterOptions
                {
                    IsOfficial = true,
                    CurrencyLine = ResolveFooterNote(context)
                });
        }

        /// <summary>
        /// Always sets the table itself to left-to-right, so the cell order alone decides
        /// placement. When enabled, each row's cells are rebuilt in reverse: A, B, C becomes C, B,
        /// A, and each cell keeps its own width. When disabled, the first definition prints at the
        /// left edge.
        /// </summary>
        private static void ForceRightToLeftColumnOrder(XRTable table, bool enabled)
        {
            if (table == null)
                return;

            table.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.No;

            if (!enabled || table.Rows.Count == 0)
                return;

            foreach (XRTableRow row in table.Rows)
            {
                var cells = row.Cells.Cast<XRTableCell>().ToList();
                row.Cells.Clear();
                for (int i = cells.Count - 1; i >= 0; i--)
                    row.Cells.Add(cells[i]);
            }
        }

        private DevExpress.XtraPrinting.TextAlignment MapAlignment(DevExpress.Utils.HorzAlignment alignment, bool isOfficial)
        {
            // Near and Default map to MiddleRight like Far; only Center differs. isOfficial does not
            // change the result.
            switch (alignment)
            {
                case DevExpress.Utils.HorzAlignment.Center:
                    return DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
                case DevExpress.Utils.HorzAlignment.Far:
                    return DevExpress.XtraPrinting.TextAlignment.MiddleRight;
                default:
                    return DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            }
        }

        /// <summary>
        /// Both dates give the start text, the from date, the joining token and the to date. A
        /// single date uses its own from-only or to-only text. With no dates, or no context, the
        /// line is empty.
        /// </summary>
        private string BuildDateRangeText(ReportContext context)
        {
            if (context == null)
                return string.Empty;

            if (context.DateFrom.HasValue && context.DateTo.HasValue)
                return Common.ErrorMessageService.Instance.GetMessage("PeriodStart") + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(context.DateFrom.Value) + Common.ErrorMessageService.Instance.GetMessage("PeriodToken") + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(context.DateTo.Value);

            if (context.DateTo.HasValue)
                return Common.ErrorMessageService.Instance.GetMessage("PeriodToOnly") + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(context.DateTo.Value);

            if (context.DateFrom.HasValue)
                return Common.ErrorMessageService.Instance.GetMessage("PeriodFromOnly") + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(context.DateFrom.Value);

            return string.Empty;
        }

        /// <summary>
        /// The subtitle comes first when present, then the official sign text or the
        /// printed-from-system text chosen by isOfficial. Blank parts are dropped before joining.
        /// </summary>
        private string BuildTemplateText(ReportContext context, bool isOfficial)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(context?.SubTitle))
                parts.Add(context!.SubTitle!);

            parts.Add(isOfficial ? Common.ErrorMessageService.Instance.GetMessage("OfficialSignText") : Common.ErrorMessageService.Instance.GetMessage("PrintedFromSystemText"));
            return string.Join(Common.ErrorMessageService.Instance.GetMessage("PartSeparator"), parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// Prefers the document currency, then the base currency, and hands the result, possibly
        /// null, to MoneyPrintFormat for its display format string.
        /// </summary>
        private string DocumentPrintMoneyFormat(ReportContext context)
        {
            string currency = context?.DocumentCurrencyName;
            if (string.IsNullOrWhiteSpace(currency))
                currency = context?.BaseCurrencyName;
            return RalveDor.Classes.MoneyPrintFormat.For(currency).DisplayFormatString;
        }

        /// <summary>
        /// Only an explicit false on a non-null context suppresses the note, so a null context
        /// still gets a formatted label. An explicit CurrencyNote wins over the label built from
        /// the currency names and exchange rate.
        /// </summary>
        private string DocumentCurrencyNote(ReportContext context)
        {
            if (context != null && !context.ShowCurrencyNote)
                return string.Empty;
            if (!string.IsNullOrWhiteSpace(context?.CurrencyNote))
                return context.CurrencyNote;
            return global::App.CurrencyFormatter.FormatCurrencyLabel(context?.DocumentCurrencyName, context?.BaseCurrencyName, context?.ExchangeRate, true);
        }

        /// <summary>
        /// Footer text precedence: an explicit FooterNote, then the currency note, then fallbackNote, then
        /// the prefixed base currency name.
        /// </summary>
        private string ResolveFooterNote(ReportContext context, string fallbackNote = null)
        {
            if (!string.IsNullOrWhiteSpace(context?.FooterNote))
                return context.FooterNote;
            // When ShowCurrencyNote is false this step yields empty and resolution moves on to the
            // fallback note and the base currency name.
            var currencyLine = DocumentCurrencyNote(context);
            if (!string.IsNullOrWhiteSpace(currencyLine))
                return currencyLine;
            if (!string.IsNullOrWhiteSpace(fallbackNote))
                return fallbackNote;
            return global::App.CurrencyFormatter.PrefixedName(context?.BaseCurrencyName);
        }

        /// <summary>
        /// A non-blank context name wins, and otherwise the company identity's name is printed.
        /// </summary>
        private string CompanyDisplayName(ReportContext context)
        {
            if (!string.IsNullOrWhiteSpace(context?.CompanyName))
                return context.CompanyName;
            return RalveDor.Classes.MelroliaCompanyIdentity.Name;
        }

        /// <summary>
        /// A non-blank context address wins, and otherwise the company identity's address is used.
        /// The official header skips the line when the result is blank.
        /// </summary>
        private string CompanyDisplayAddress(ReportContext context)
        {
            if (!string.IsNullOrWhiteSpace(context?.CompanyAddress))
                return context.CompanyAddress;
            return RalveDor.Classes.MelroliaCompanyIdentity.Address;
        }

        /// <summary>
        /// A non-blank context phone wins, and otherwise the company identity's phone is used. The
        /// official header skips the line when the result is blank.
        /// </summary>
        private string CompanyDisplayPhone(ReportContext context)
        {
            if (!string.IsNullOrWhiteSpace(context?.CompanyPhone))
                return context.CompanyPhone;
            return RalveDor.Classes.MelroliaCompanyIdentity.Phone;
        }

        /// <summary>
        /// A null table or row, a missing column and DBNull all give an empty string, so the caller
        /// never needs to check whether the column exists.
        /// </summary>
        private static string GetString(DataTable table, DataRow row, string columnName)
        {
            if (table == null || row == null || !table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
                return string.Empty;
            return Convert.ToString(row[columnName]) ?? string.Empty;
        }

        /// <summary>
        /// A missing column or DBNull is false, and a real bool is returned as is. Text is tried as
        /// a boolean without regard to case, then as an integer where any non-zero value is true.
        /// So "True" and "1" give true, while "0", "yes" and blank give false.
        /// </summary>
        private static bool GetFlag(DataTable table, DataRow row, string columnName)
        {
            if (table == null || row == null || !table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
                return false;

            object value = row[columnName];
            if (value is bool b)
                return b;

            string raw = Convert.ToString(value)?.Trim();
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            if (bool.TryParse(raw, out bool parsedBool))
                return parsedBool;

            return int.TryParse(raw, out int parsedInt) && parsedInt != 0;
        }
    }
}
