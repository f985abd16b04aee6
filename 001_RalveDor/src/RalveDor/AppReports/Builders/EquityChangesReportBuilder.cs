/*
 * Turns an equity-changes DataTable and a print request into a DevExpress XtraReport in one of
 * four shapes: official or analytical, each detailed or consolidated. Build picks the shape. Each
 * Build*Report method copies the source rows into a string-only print table, adding rows from an
 * optional second table found in the source's extended properties. It then picks the visible
 * columns, sets the orientation from them, and adds header, page-header, detail and footer bands
 * sized to the printable width. Detail rows restyle themselves as each record prints, based on
 * boolean flag columns carried in the print table.
 */
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using static RalveDor.AppReports.Accounts.EquityChangesComparisonService;
using RalveDor.AppReports.Common;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Builders
{
    /// <summary>
    /// Builders are created only through the static Build method. Each instance serves a single
    /// report and keeps its inputs read-only for that build.
    /// </summary>
    public sealed class EquityChangesReportBuilder
    {
        /// <summary>
        /// Raw source table. It may be null: every reader checks for null and falls back to an
        /// empty print table, default captions or no footer note.
        /// </summary>
        private readonly DataTable _dataSource;
        /// <summary>
        /// Supplies the official/analytical choice, the layout mode, the titles and the company
        /// name. It can never be null after construction.
        /// </summary>
        private readonly EquityChangesPrintRequest _request;

        /// <summary>
        /// Only the request is checked here; a null data source is allowed and handled further
        /// down.
        /// </summary>
        private EquityChangesReportBuilder(DataTable dataSource, EquityChangesPrintRequest request)
        {
            _dataSource = dataSource;
            _request = request ?? throw new ArgumentNullException(nameof(request));
        }

        /// <summary>
        /// Entry point. A null request throws ArgumentNullException from the constructor before any
        /// report is made.
        /// </summary>
        public static XtraReport Build(DataTable dataSource, EquityChangesPrintRequest request)
        {
            var builder = new EquityChangesReportBuilder(dataSource, request);
            // Official and analytical reports share the column builders, but each has its own
            // header, page-header, detail and footer styling and its own post-processing call.
            if (builder._request.IsOfficial)
                return builder._request.LayoutMode == EquityChangesLayoutMode.Detailed
                    ? builder.BuildOfficialDetailedReport()
                    : builder.BuildOfficialConsolidatedReport();
            return builder._request.LayoutMode == EquityChangesLayoutMode.Detailed
                ? builder.BuildAnalyticalDetailedReport()
                : builder.BuildAnalyticalConsolidatedReport();
        }

        /// <summary>
        /// Returns UiStrings.DGr() for the Detailed layout and UiStrings.DGR() for every other
        /// layout value.
        /// </summary>
        public static string TitleFor(EquityChangesLayoutMode layoutMode)
        {
            return layoutMode == EquityChangesLayoutMode.Detailed
                ? UiStrings.DGr()
                : UiStrings.DGR();
        }

        /// <summary>
        /// Delegates unchanged to the fiscal-year policy service, so callers can build the official
        /// period caption without referencing that service.
        /// </summary>
        public static string BuildOfficialPeriodCaption(DateTime fiscalYearStart, DateTime? fiscalYearEnd, DateTime asOfDate)
        {
            return MelroliaFiscalYearPolicyService.BuildOfficialPeriodCaption(fiscalYearStart, fiscalYearEnd, asOfDate);
        }

        /// <summary>
        /// Returns the UiStrings.DGS() prefix plus the formatted date part of the extended property
        /// only when the table exists, has the key, and the stored value is a DateTime. In every
        /// other case, such as a missing key or a string value, it returns the fallback caption.
        /// </summary>
        private string FormatDatePropertyOrFallback(string propertyName, string fallback)
        {
            var printData = _dataSource;
            if (printData != null &&
                printData.ExtendedProperties.ContainsKey(propertyName) &&
                printData.ExtendedProperties[propertyName] is DateTime)
            {
                // The .Date call drops the time of day, so 2024-03-31 17:45 prints the same as
                // midnight on that day.
                return UiStrings.DGS() + MelroliaFormats.FormatDate(((DateTime)printData.ExtendedProperties[propertyName]).Date);
            }

            return fallback;
        }

        /// <summary>
        /// Caption for the opening-balance column of the detailed layouts. It is taken from the
        /// bFf() date property when one is present.
        /// </summary>
        private string OpeningCaption
            => FormatDatePropertyOrFallback(UiStrings.bFf(), UiStrings.Daa());

        /// <summary>
        /// Optional second table stored inside the source's extended properties. It is null when
        /// the source is null, when the key is absent, or when the stored value is not a DataTable.
        /// </summary>
        private DataTable PreviousTable
        {
            get
            {
                var printData = _dataSource;
                if (printData == null || !printData.ExtendedProperties.ContainsKey(UiStrings.DGs()))
                    return null;

                // The 'as' cast returns null instead of throwing when something other than a
                // DataTable was stored under this key.
                return printData.ExtendedProperties[UiStrings.DGs()] as DataTable;
            }
        }

        /// <summary>
        /// Shared null-safe reader for date-valued extended properties. It returns null for a
        /// missing table, a missing key or a non-DateTime value.
        /// </summary>
        private static DateTime? GetDateProperty(DataTable table, string propertyName)
        {
            if (table == null || !table.ExtendedProperties.ContainsKey(propertyName))
                return null;

            var value = table.ExtendedProperties[propertyName];
            if (!(value is DateTime))
                return null;

            // Only the date part is returned, so the formatted captions never show a time.
            return ((DateTime)value).Date;
        }

        /// <summary>
        /// Builds the label placed above the current-period rows. Both the bFf() and bEM() dates
        /// are needed to show a range; if either one is missing, the fixed text UiStrings.DGT() is
        /// used instead.
        /// </summary>
        private static string BuildValueSummary(DataTable printData)
        {
            var fromDate = GetDateProperty(printData, UiStrings.bFf());
            var toDate = GetDateProperty(printData, UiStrings.bEM());
            // If only one end of the range is known, the fixed text is used rather than a
            // half-formed range.
            if (!fromDate.HasValue || !toDate.HasValue)
                return UiStrings.DGT();

            return UiStrings.DGt() + MelroliaFormats.FormatDate(fromDate.Value) + UiStrings.aYe() + MelroliaFormats.FormatDate(toDate.Value);
        }

        /// <summary>
        /// Builds the label placed above the second table's rows. It starts from UiStrings.DGW(),
        /// may add a closing date or a date range, and then may add a basis text read from the
        /// current table.
        /// </summary>
        private static string BuildTotalsSummary(DataTable printData, DataTable previousData)
        {
            var currentOpening = GetDateProperty(printData, UiStrings.DGU());
            var currentClosing = GetDateProperty(printData, UiStrings.DGu());
            // The 'same as previous' case is taken only when the second table's DGV() property,
            // turned into a string, matches UiStrings.DGv() exactly, including case.
            var sameAsPrevious = previousData != null &&
                                 previousData.ExtendedProperties.ContainsKey(UiStrings.DGV()) &&
                                 string.Equals(Convert.ToString(previousData.ExtendedProperties[UiStrings.DGV()]), UiStrings.DGv(), StringComparison.Ordinal);

            // This prefix is always present, even when neither branch below adds anything.
            var segments = UiStrings.DGW();

            // In this branch the opening date is never used. With no closing date, the fixed text
            // UiStrings.DGw() is appended instead.
            if (sameAsPrevious)
            {
                segments += currentClosing.HasValue
                    ? UiStrings.DGX() + MelroliaFormats.FormatDate(currentClosing.Value) + UiStrings.DGx()
                    : UiStrings.DGw();
            }
            else if (currentOpening.HasValue && currentClosing.HasValue)
            {
                // Otherwise a range is added only when both dates exist. With only one of them,
                // nothing follows the prefix.
                segments += UiStrings.DGY() + MelroliaFormats.FormatDate(currentOpening.Value) + UiStrings.aYe() + MelroliaFormats.FormatDate(currentClosing.Value);
            }

            // A missing key gives an empty string. A stored value that converts to whitespace is
            // also skipped by the check below.
            var basis = printData != null && printData.ExtendedProperties.ContainsKey(UiStrings.DGy())
                ? Convert.ToString(printData.ExtendedProperties[UiStrings.DGy()])
                : string.Empty;

            // The basis text is appended after UiStrings.PayTypeSeparator(), so a non-blank basis
            // always ends the label.
            if (!string.IsNullOrWhiteSpace(basis))
                segments += UiStrings.PayTypeSeparator() + basis;

            return segments;
        }

        /// <summary>
        /// Adds a label row that has text in one field only. Every other string column gets an
        /// empty string and every other bool column gets false, while columns of any other type
        /// stay DBNull. The row is then flagged with DGN() and DGZ().
        /// </summary>
        private static void AppendPeriodLabelRow(DataTable table, string text, string fieldName)
        {
            var row = table.NewRow();
            // Pre-filling the columns keeps the flag checks and amount checks from meeting DBNull
            // in these columns later.
            foreach (DataColumn column in table.Columns)
            {
                if (column.DataType == typeof(string))
                    row[column] = string.Empty;
                else if (column.DataType == typeof(bool))
                    row[column] = false;
            }

            // The target table must already contain fieldName, DGN() and DGZ(); otherwise the
            // DataRow indexer throws.
            row[fieldName] = text;
            // Because DGN() is true, the detail row's BeforePrint handler prints this label in the
            // bold total style.
            row[UiStrings.DGN()] = true;
            // Because DGZ() is true, NormalizeGroupedRows treats this as a total row. It is
            // removed if it ends up last in the table or directly before another DGZ() row.
            row[UiStrings.DGZ()] = true;
            table.Rows.Add(row);
        }

        /// <summary>
        /// Describes one printed column. FieldName must match a column of the print table, because
        /// the detail cells bind to it by name. Caption is the header text. Alignment is passed
        /// through the layout helper before it is used.
        /// </summary>
        private sealed class ReportColumn
        {
            public string FieldName { get; }
            public string Caption { get; }
            public float WidthRatio { get; }
            public TextAlignment Alignment { get; }

            public ReportColumn(string fieldName, string caption, float widthRatio, TextAlignment alignment)
            {
                FieldName = fieldName;
                Caption = caption;
                WidthRatio = widthRatio;
                Alignment = alignment;
            }
        }

        /// <summary>
        /// Caption for the closing-balance column of the detailed layouts. It comes from the bEM()
        /// date, with UiStrings.DGz() as the fallback.
        /// </summary>
        private string ClosingCaption
            => FormatDatePropertyOrFallback(UiStrings.bEM(), UiStrings.DGz());

        /// <summary>
        /// Analytical, detailed layout: twelve candidate columns are built, filtered by
        /// BuildAnalyticalDisplayColumns, and then laid out. Of the fixed captions, only the Dgh()
        /// column's differs from the official detailed set (DgI versus DgO).
        /// </summary>
        private XtraReport BuildAnalyticalDetailedReport()
        {
            var baseColumns = new[]
            {
                new ReportColumn(UiStrings.DGF(), UiStrings.DAs(), 0.07f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.aa(), UiStrings.aB(), 0.18f, TextAlignment.MiddleRight),
                new ReportColumn(UiStrings.DgA(), OpeningCaption, 0.09f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dga(), UiStrings.DgB(), 0.09f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgb(), UiStrings.DgC(), 0.085f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgc(), UiStrings.DgD(), 0.075f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgd(), UiStrings.DgE(), 0.08f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dge(), UiStrings.DgF(), 0.08f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgf(), UiStrings.DgG(), 0.085f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgg(), UiStrings.DgH(), 0.085f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgh(), UiStrings.DgI(), 0.085f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgi(), ClosingCaption, 0.095f, TextAlignment.MiddleCenter)
            };

            // The print data is built before the columns are chosen. Filtering, orientation and
            // widths all depend on the formatted strings in this table, not on the raw source.
            var printData = BuildPrintData(_dataSource, PreviousTable);
            // The detailed flag keeps the DgA(), Dgb() and Dgi() columns even when all of their
            // values are zero.
            var cols = BuildAnalyticalDisplayColumns(baseColumns, printData, HideNonControllingInterests, true);
            // Orientation is decided from the columns that survive filtering, so hiding empty
            // columns can switch a report back to portrait.
            var useLandscape = ShouldUseLandscape(cols);
            // The left and right margins shrink in landscape (36 here, versus 38 in portrait); the
            // top and bottom margins stay fixed at 65.
            var report = CreateAnalyticalReport(useLandscape, useLandscape ? 36 : 38, useLandscape ? 36 : 38, 65, 65);
            // Printable width. Every band, table and column-width calculation below shares it, so
            // the header and detail tables come out the same width.
            var pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;

            report.DataSource = printData;
            report.DataMember = printData.TableName;
            report.Bands.Add(CreateAnalyticalHeader(pageWidth));
            report.Bands.Add(CreateAnalyticalPageHeader(pageWidth, cols, printData));
            report.Bands.Add(CreateAnalyticalDetail(report, pageWidth, cols, printData));
            report.Bands.Add(CreateAnalyticalFooter(pageWidth));
            // Post-processing is applied only after all four bands have been added.
            FinancialPackageService.ApplyAnalyticalStandaloneSignaturesIfEnabled(report, UiStrings.Fs());
            return report;
        }

        /// <summary>
        /// Analytical, consolidated layout. It uses one row per DgJ() line item and eight candidate
        /// columns, built from BuildConsolidatedPrintData.
        /// </summary>
        private XtraReport BuildAnalyticalConsolidatedReport()
        {
            var baseColumns = new[]
            {
                new ReportColumn(UiStrings.DgJ(), UiStrings.cle(), 0.22f, TextAlignment.MiddleRight),
                new ReportColumn(UiStrings.Dge(), UiStrings.Dgj(), 0.10f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.DgK(), UiStrings.Dgk(), 0.10f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.DgL(), UiStrings.Dgl(), 0.10f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dga(), UiStrings.DgM(), 0.10f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgm(), UiStrings.DgN(), 0.10f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgh(), UiStrings.Dgn(), 0.10f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.NY(), UiStrings.bfi(), 0.14f, TextAlignment.MiddleCenter)
            };

            // The consolidated print table has different column keys than the detailed one. The
            // baseColumns field names above must match those keys, or the bound cells stay empty.
            var printData = BuildConsolidatedPrintData(_dataSource, PreviousTable);
            // With the detailed flag false, BuildAnalyticalDisplayColumns may fall back to a fixed
            // minimum set of consolidated columns.
            var cols = BuildAnalyticalDisplayColumns(baseColumns, printData, HideNonControllingInterests, false);
            var useLandscape = ShouldUseLandscape(cols);
            var report = CreateAnalyticalReport(useLandscape, useLandscape ? 36 : 40, useLandscape ? 36 : 40, 65, 65);
            var pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;

            report.DataSource = printData;
            report.DataMember = printData.TableName;
            report.Bands.Add(CreateAnalyticalHeader(pageWidth));
            report.Bands.Add(CreateAnalyticalPageHeader(pageWidth, cols, printData));
            report.Bands.Add(CreateAnalyticalDetail(report, pageWidth, cols, printData));
            report.Bands.Add(CreateAnalyticalFooter(pageWidth));
            FinancialPackageService.ApplyAnalyticalStandaloneSignaturesIfEnabled(report, UiStrings.Fs());
            return report;
        }

        /// <summary>
        /// Official, detailed layout. It uses the same column set and print data as the analytical
        /// detailed layout, with different captions for the Dgh() column, tighter margins and
        /// official styling.
        /// </summary>
        private XtraReport BuildOfficialDetailedReport()
        {
            var baseColumns = new[]
            {
                new ReportColumn(UiStrings.DGF(), UiStrings.DAs(), 0.07f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.aa(), UiStrings.aB(), 0.18f, TextAlignment.MiddleRight),
                new ReportColumn(UiStrings.DgA(), OpeningCaption, 0.09f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dga(), UiStrings.DgB(), 0.09f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgb(), UiStrings.DgC(), 0.085f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgc(), UiStrings.DgD(), 0.075f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgd(), UiStrings.DgE(), 0.08f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dge(), UiStrings.DgF(), 0.08f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgf(), UiStrings.DgG(), 0.085f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgg(), UiStrings.DgH(), 0.085f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgh(), UiStrings.DgO(), 0.085f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgi(), ClosingCaption, 0.095f, TextAlignment.MiddleCenter)
            };

            // The same print data builder is used as for the analytical detailed layout, so both
            // detailed variants show identical rows.
            var printData = BuildPrintData(_dataSource, PreviousTable);
            var cols = BuildAnalyticalDisplayColumns(baseColumns, printData, HideNonControllingInterests, true);
            var useLandscape = ShouldUseLandscape(cols);
            // For example, in landscape this gives margins of 30 left, 30 right, 50 top and 55
            // bottom; in portrait the sides widen to 40.
            var report = CreateAnalyticalReport(useLandscape, useLandscape ? 30 : 40, useLandscape ? 30 : 40, 50, 55);
            var pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;

            report.DataSource = printData;
            report.DataMember = printData.TableName;
            // Official bands use plain black-on-white styling. The footer may also gain an extra
            // note (see CreateOfficialFooter).
            report.Bands.Add(CreateOfficialHeader(pageWidth));
            report.Bands.Add(CreateOfficialPageHeader(pageWidth, cols, printData));
            report.Bands.Add(CreateOfficialDetail(report, pageWidth, cols, printData));
            report.Bands.Add(CreateOfficialFooter(pageWidth));
            // Official chrome is applied here instead of the analytical signature step.
            FinancialPackageService.ApplyOfficialStatementChrome(report, UiStrings.Fs());
            return report;
        }

        /// <summary>
        /// Official, consolidated layout. It has seven candidate columns; the Dgm() column present
        /// in the analytical consolidated set is not offered here.
        /// </summary>
        private XtraReport BuildOfficialConsolidatedReport()
        {
            var baseColumns = new[]
            {
                new ReportColumn(UiStrings.DgJ(), UiStrings.cle(), 0.24f, TextAlignment.MiddleRight),
                new ReportColumn(UiStrings.Dge(), UiStrings.Dgj(), 0.11f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.DgK(), UiStrings.Dgk(), 0.11f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.DgL(), UiStrings.Dgl(), 0.11f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dga(), UiStrings.DgM(), 0.11f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.Dgh(), UiStrings.Dgn(), 0.11f, TextAlignment.MiddleCenter),
                new ReportColumn(UiStrings.NY(), UiStrings.bfi(), 0.14f, TextAlignment.MiddleCenter)
            };

            // Dgm() is still created in the print table even though no column here binds to it.
            var printData = BuildConsolidatedPrintData(_dataSource, PreviousTable);
            var cols = BuildAnalyticalDisplayColumns(baseColumns, printData, HideNonControllingInterests, false);
            var useLandscape = ShouldUseLandscape(cols);
            // The page setup comes from the same factory as the analytical reports; only the
            // margins differ.
            var report = CreateAnalyticalReport(useLandscape, useLandscape ? 35 : 42, useLandscape ? 35 : 42, 55, 55);
            var pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;

            report.DataSource = printData;
            report.DataMember = printData.TableName;
            report.Bands.Add(CreateOfficialHeader(pageWidth));
            report.Bands.Add(CreateOfficialPageHeader(pageWidth, cols, printData));
            report.Bands.Add(CreateOfficialDetail(report, pageWidth, cols, printData));
            report.Bands.Add(CreateOfficialFooter(pageWidth));
            FinancialPackageService.ApplyOfficialStatementChrome(report, UiStrings.Fs());
            return report;
        }

        /// <summary>
        /// Creates an A4, right-to-left report with the given orientation and margins. Callers read
        /// back PageWidth and Margins to work out the printable width.
        /// </summary>
        private static XtraReport CreateAnalyticalReport(bool useLandscape, int left, int right, int top, int bottom)
        {
            var report = new XtraReport
            {
                Landscape = useLandscape,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
                Margins = new System.Drawing.Printing.Margins(left, right, top, bottom)
            };
            // With right-to-left set on the report, child controls inherit the layout direction
            // unless a cell overrides it.
            report.RightToLeft = RightToLeft.Yes;
            return report;
        }

        /// <summary>
        /// Builds the detailed print table. Its twelve string columns hold already formatted text,
        /// and its three bool columns hold the DGN(), DGn() and DGZ() flags. Current rows come
        /// first. If the second table has rows, each block is preceded by its own label row.
        /// </summary>
        private static DataTable BuildPrintData(DataTable printData, DataTable previousData)
        {
            var table = new DataTable(UiStrings.Dgo());
            table.Columns.Add(UiStrings.aa(), typeof(string));
            table.Columns.Add(UiStrings.DGF(), typeof(string));
            table.Columns.Add(UiStrings.DgA(), typeof(string));
            table.Columns.Add(UiStrings.Dga(), typeof(string));
            table.Columns.Add(UiStrings.Dgb(), typeof(string));
            table.Columns.Add(UiStrings.Dgc(), typeof(string));
            table.Columns.Add(UiStrings.Dgd(), typeof(string));
            table.Columns.Add(UiStrings.Dge(), typeof(string));
            table.Columns.Add(UiStrings.Dgf(), typeof(string));
            table.Columns.Add(UiStrings.Dgg(), typeof(string));
            table.Columns.Add(UiStrings.Dgh(), typeof(string));
            table.Columns.Add(UiStrings.Dgi(), typeof(string));
            table.Columns.Add(UiStrings.DGN(), typeof(bool));
            table.Columns.Add(UiStrings.DGn(), typeof(bool));
            table.Columns.Add(UiStrings.DGZ(), typeof(bool));

            // A null source gives an empty table with the full schema. Column filtering and
            // binding still work, and the report prints no detail rows.
            if (printData == null)
                return table;

            // A second table with zero rows is treated as absent, so neither label row is added.
            var includePrevious = previousData != null && previousData.Rows.Count > 0;
            if (includePrevious)
                AppendPeriodLabelRow(table, BuildValueSummary(printData), UiStrings.aa());

            // Current-period rows are copied in their source order.
            AppendAnalyticalRows(table, printData);

            // The second label row is built from the current table's properties plus the second
            // table's DGV() flag, and is placed directly before the second table's rows.
            if (includePrevious)
            {
                AppendPeriodLabelRow(table, BuildTotalsSummary(printData, previousData), UiStrings.aa());
                AppendAnalyticalRows(table, previousData);
            }

            // Pruning runs once over the combined table, so label rows left without data beneath
            // them can be dropped.
            NormalizeGroupedRows(table);
            return table;
        }

        /// <summary>
        /// Consolidated counterpart of BuildPrintData. It has eight string columns keyed for the
        /// consolidated layout, uses the same three flag columns, and the label text goes into the
        /// DgJ() column.
        /// </summary>
        private static DataTable BuildConsolidatedPrintData(DataTable printData, DataTable previousData)
        {
            var table = new DataTable(UiStrings.DgT());
            table.Columns.Add(UiStrings.DgJ(), typeof(string));
            table.Columns.Add(UiStrings.Dge(), typeof(string));
            table.Columns.Add(UiStrings.DgK(), typeof(string));
            table.Columns.Add(UiStrings.DgL(), typeof(string));
            table.Columns.Add(UiStrings.Dga(), typeof(string));
            table.Columns.Add(UiStrings.Dgm(), typeof(string));
            table.Columns.Add(UiStrings.Dgh(), typeof(string));
            table.Columns.Add(UiStrings.NY(), typeof(string));
            table.Columns.Add(UiStrings.DGN(), typeof(bool));
            table.Columns.Add(UiStrings.DGn(), typeof(bool));
            table.Columns.Add(UiStrings.DGZ(), typeof(bool));

            if (printData == null)
                return table;

            // The rule for including the second table is the same as in BuildPrintData: it must
            // exist and have at least one row.
            var includePrevious = previousData != null && previousData.Rows.Count > 0;
            if (includePrevious)
                AppendPeriodLabelRow(table, BuildValueSummary(printData), UiStrings.DgJ());

            AppendConsolidatedRows(table, printData);

            if (includePrevious)
            {
                AppendPeriodLabelRow(table, BuildTotalsSummary(printData, previousData), UiStrings.DgJ());
                AppendConsolidatedRows(table, previousData);
            }

            NormalizeGroupedRows(table);
            return table;
        }

        /// <summary>
        /// Copies source rows into the detailed print table. The source column names (avg(), DgP()
        /// and so on) differ from the target keys; this method is the only place that maps one to
        /// the other.
        /// </summary>
        private static void AppendAnalyticalRows(DataTable table, DataTable source)
        {
            foreach (DataRow src in source.Rows)
            {
                var row = table.NewRow();
                // The source must contain the aa() and DGF() columns: these are read without a
                // Contains check, and the DataRow indexer throws if a column is missing.
                row[UiStrings.aa()] = Convert.ToString(src[UiStrings.aa()]) ?? UiStrings.EmptyValueText();
                row[UiStrings.DGF()] = Convert.ToString(src[UiStrings.DGF()]) ?? UiStrings.EmptyValueText();
                // Amount columns go through FormatValue. A missing column or a DBNull value
                // becomes UiStrings.EmptyMarker() instead of throwing.
                row[UiStrings.DgA()] = FormatValue(src, UiStrings.avg());
                row[UiStrings.Dga()] = FormatValue(src, UiStrings.DgP());
                row[UiStrings.Dgb()] = FormatValue(src, UiStrings.Dgp());
                row[UiStrings.Dgc()] = FormatValue(src, UiStrings.DgQ());
                row[UiStrings.Dgd()] = FormatValue(src, UiStrings.Dgq());
                row[UiStrings.Dge()] = FormatValue(src, UiStrings.DgR());
                row[UiStrings.Dgf()] = FormatValue(src, UiStrings.Dgr());
                row[UiStrings.Dgg()] = FormatValue(src, UiStrings.DgS());
                row[UiStrings.Dgh()] = FormatValue(src, UiStrings.Dgs());
                row[UiStrings.Dgi()] = FormatValue(src, UiStrings.DFN());
                // Flags are copied only when the source has the column and a non-null value;
                // otherwise they are false. DGZ() is never set here, so copied rows keep DBNull
                // there and count as non-total rows during pruning.
                row[UiStrings.DGN()] = src.Table.Columns.Contains(UiStrings.DGN()) && src[UiStrings.DGN()] != DBNull.Value && Convert.ToBoolean(src[UiStrings.DGN()]);
                row[UiStrings.DGn()] = src.Table.Columns.Contains(UiStrings.DGn()) && src[UiStrings.DGn()] != DBNull.Value && Convert.ToBoolean(src[UiStrings.DGn()]);
                table.Rows.Add(row);
            }
        }

        /// <summary>
        /// Consolidated counterpart of AppendAnalyticalRows. The DgJ() text is copied directly, and
        /// seven amount columns are mapped through FormatValue.
        /// </summary>
        private static void AppendConsolidatedRows(DataTable table, DataTable source)
        {
            foreach (DataRow src in source.Rows)
            {
                var row = table.NewRow();
                row[UiStrings.DgJ()] = Convert.ToString(src[UiStrings.DgJ()]) ?? UiStrings.EmptyValueText();
                // Dge() exists in both layouts, but here it is filled from Dgt() instead of DgR().
                row[UiStrings.Dge()] = FormatValue(src, UiStrings.Dgt());
                row[UiStrings.DgK()] = FormatValue(src, UiStrings.DgU());
                row[UiStrings.DgL()] = FormatValue(src, UiStrings.Dgu());
                row[UiStrings.Dga()] = FormatValue(src, UiStrings.DgV());
                row[UiStrings.Dgm()] = FormatValue(src, UiStrings.Dgv());
                row[UiStrings.Dgh()] = FormatValue(src, UiStrings.DgW());
                row[UiStrings.NY()] = FormatValue(src, UiStrings.eN());
                row[UiStrings.DGN()] = src.Table.Columns.Contains(UiStrings.DGN()) && src[UiStrings.DGN()] != DBNull.Value && Convert.ToBoolean(src[UiStrings.DGN()]);
                row[UiStrings.DGn()] = src.Table.Columns.Contains(UiStrings.DGn()) && src[UiStrings.DGn()] != DBNull.Value && Convert.ToBoolean(src[UiStrings.DGn()]);
                table.Rows.Add(row);
            }
        }

        /// <summary>
        /// The analytical header shows the request's title, subtitle and company name. The style
        /// class supplies the layout.
        /// </summary>
        private ReportHeaderBand CreateAnalyticalHeader(float pageWidth)
        {
            return MelroliaAnalyticalReportStyle.BuildHeader(
                pageWidth,
                _request.Title,
                _request.SubTitle,
                _request.CompanyName,
                true);
        }

        /// <summary>
        /// The official header uses the fixed title UiStrings.Dgw(), the period caption precomputed
        /// on the request, and a rounding subtitle built by the package service.
        /// </summary>
        private ReportHeaderBand CreateOfficialHeader(float pageWidth)
        {
            return MelroliaAnalyticalReportStyle.BuildOfficialHeader(
                pageWidth,
                UiStrings.Dgw(),
                _request.OfficialPeriodCaption,
                FinancialPackageService.BuildIas151RoundingSubtitle(null, UiStrings.DFA()),
                _request.CompanyName,
                true,
                true);
        }

        /// <summary>
        /// Column header band for analytical reports. The font drops to 7.6pt when more than ten
        /// columns are shown, otherwise 9.2pt. The same size is passed to ApplyHeaderTable so its
        /// styling matches.
        /// </summary>
        private PageHeaderBand CreateAnalyticalPageHeader(float pageWidth, ReportColumn[] cols, DataTable printData)
        {
            var band = new PageHeaderBand { HeightF = 38 };
            // The cut-off is strictly greater than ten: ten columns still get 9.2pt, eleven get
            // 7.6pt.
            var headerSize = cols.Length > 10 ? 7.6f : 9.2f;
            var table = CreateTable(
                pageWidth,
                cols,
                new Font(UiStrings.DefaultFontFamily(), headerSize, FontStyle.Bold),
                MelroliaAnalyticalReportStyle.HeaderBack,
                MelroliaAnalyticalReportStyle.HeaderFore,
                34f,
                printData);
            MelroliaAnalyticalReportStyle.ApplyHeaderTable(table, headerSize);
            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// Column header band for official reports. It is taller than the analytical one (52 versus
        /// 38) so that wrapped captions have room.
        /// </summary>
        private PageHeaderBand CreateOfficialPageHeader(float pageWidth, ReportColumn[] cols, DataTable printData)
        {
            var band = new PageHeaderBand { HeightF = 52 };
            var table = CreateTable(
                pageWidth,
                cols,
                new Font(UiStrings.wM(), cols.Length > 10 ? 7.4f : 9.5f, FontStyle.Bold),
                Color.White,
                Color.Black,
                48f,
                printData);
            // Each cell's borders are replaced with a single bottom rule. This overrides the
            // all-sides border that CreateTable sets on the table.
            foreach (XRTableCell cell in table.Rows[0].Cells)
            {
                cell.Borders = BorderSide.Bottom;
                cell.BorderWidth = 1f;
                cell.Multiline = true;
                cell.WordWrap = true;
            }
            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// Builds the one-row caption table shared by both page-header styles. Widths come from
        /// BuildColumnWidths using the same columns and print data that CreateDataTable uses, so
        /// header cells line up with detail cells.
        /// </summary>
        private XRTable CreateTable(float pageWidth, ReportColumn[] cols, Font headerFont, Color backColor, Color foreColor, float headerHeight, DataTable printData)
        {
            var table = new XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new SizeF(pageWidth, headerHeight),
                Borders = BorderSide.All,
                BorderWidth = 1f,
                BackColor = backColor,
                ForeColor = foreColor,
                Font = headerFont,
                Padding = new PaddingInfo(4, 4, 2, 2),
                TextAlignment = TextAlignment.MiddleCenter
            };
            var row = new XRTableRow { HeightF = headerHeight };
            // widths has one entry per column, in column order, so widths[i] belongs to cols[i].
            var widths = BuildColumnWidths(cols, pageWidth, printData);
            for (var i = 0; i < cols.Length; i++)
            {
                var col = cols[i];
                // Only the aa() and DgJ() columns are left-aligned in the header; all other
                // captions are centered.
                var isText = string.Equals(col.FieldName, UiStrings.aa(), StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(col.FieldName, UiStrings.DgJ(), StringComparison.OrdinalIgnoreCase);
                row.Cells.Add(new XRTableCell
                {
                    Text = col.Caption,
                    WidthF = widths[i],
                    RightToLeft = RightToLeft.Yes,
                    Padding = new PaddingInfo(5, 5, 3, 3),
                    TextAlignment = isText ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter
                });
            }
            table.Rows.Add(row);
            // The header is reversed after all cells are added. Detail tables get the same
            // treatment, which keeps both tables in the same column order.
            ReverseTable(table);
            return table;
        }

        /// <summary>
        /// Detail band for analytical reports, using bordered cells 30 units tall. KeepTogether
        /// stops a single record from being split across pages.
        /// </summary>
        private DetailBand CreateAnalyticalDetail(XtraReport report, float pageWidth, ReportColumn[] cols, DataTable printData)
        {
            var band = new DetailBand { HeightF = 30, KeepTogether = true };
            var table = CreateDataTable(report, pageWidth, cols, new Font(UiStrings.DefaultFontFamily(), cols.Length > 10 ? 7.2f : 8.75f), true, printData);
            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// Detail band for official reports: 26 units tall, borderless, with a different font
        /// family and base size.
        /// </summary>
        private DetailBand CreateOfficialDetail(XtraReport report, float pageWidth, ReportColumn[] cols, DataTable printData)
        {
            var band = new DetailBand { HeightF = 26, KeepTogether = true };
            var table = CreateDataTable(report, pageWidth, cols, new Font(UiStrings.wM(), cols.Length > 10 ? 7.2f : 9.3f), false, printData);
            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// Builds the single bound detail row. Each cell is bound by expression to its FieldName,
        /// sized from the solved widths, and restyled in BeforePrint from the current record's
        /// flags. The analytical argument switches borders, heights and highlight colours.
        /// </summary>
        private XRTable CreateDataTable(XtraReport report, float pageWidth, ReportColumn[] cols, Font font, bool analytical, DataTable printData)
        {
            var table = new XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new SizeF(pageWidth, analytical ? 30 : 26),
                Borders = analytical ? BorderSide.Left | BorderSide.Right | BorderSide.Bottom : BorderSide.None,
                BorderColor = Color.LightGray,
                BorderWidth = 0.7f,
                Font = font,
                Padding = new PaddingInfo(3, 3, 2, 2)
            };
            var row = new XRTableRow { HeightF = analytical ? 30 : 26 };
            var widths = BuildColumnWidths(cols, pageWidth, printData);

            for (var i = 0; i < cols.Length; i++)
            {
                var col = cols[i];
                // The layout key combines the field name and the caption. The helper classifies
                // columns by this key, so changing a caption can change whether a column counts as
                // an amount or as text.
                var layoutKey = col.FieldName + UiStrings.FieldSeparator() + col.Caption;
                // Amount cells get their own font, shrunk by width and column count through
                // AdjustContentFontSize, and are passed to the helper's amount-cell setup.
                var isAmount = ArabicReportLayoutHelper.IsAmountField(layoutKey);
                var cell = new XRTableCell
                {
                    WidthF = widths[i],
                    TextAlignment = ArabicReportLayoutHelper.NormalizeReportAlignment(layoutKey, col.Alignment),
                    CanGrow = true,
                    WordWrap = true,
                    Multiline = true,
                    Padding = new PaddingInfo(3, 3, 2, 2),
                    Font = isAmount ? new Font(font.FontFamily, AdjustContentFontSize(widths[i], cols.Length, font.Size), font.Style) : font
                };
                // Amount handling takes precedence; a column classified as both amount and text
                // gets only the amount treatment.
                if (isAmount)
                    ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);
                else if (ArabicReportLayoutHelper.IsTextField(layoutKey))
                    cell.RightToLeft = RightToLeft.Yes;
                // The expression wraps the field name between UiStrings.Li() and UiStrings.KB(),
                // so FieldName must match a column in the DataMember table.
                cell.ExpressionBindings.Add(new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.Li() + col.FieldName + UiStrings.KB()));
                row.Cells.Add(cell);
            }

            // The same row object prints every record, so each call first resets borders, font and
            // colours. Without the reset, styling applied to a total or label record would carry
            // over to the rows after it.
            row.BeforePrint += (sender, e) =>
            {
                var bandRow = sender as XRTableRow;
                // The current record is read from the report, not from the band. Records that are
                // not DataRowView, or a sender that is not a row, leave the cells as they are.
                var drv = report.GetCurrentRow() as DataRowView;
                if (bandRow == null || drv == null)
                    return;

                var isOfficialTotal = drv.Row.Table.Columns.Contains(UiStrings.DGN()) &&
                                      drv[UiStrings.DGN()] != DBNull.Value &&
                                      Convert.ToBoolean(drv[UiStrings.DGN()]);
                var isPeriodHeader = drv.Row.Table.Columns.Contains(UiStrings.DGn()) &&
                                     drv[UiStrings.DGn()] != DBNull.Value &&
                                     Convert.ToBoolean(drv[UiStrings.DGn()]);

                foreach (XRTableCell cell in bandRow.Cells)
                {
                    // Cells with both WordWrap and Multiline off get a width-adjusted font size;
                    // all other cells return to the base font.
                    var isAutoWidth = !cell.WordWrap && !cell.Multiline;
                    cell.Borders = analytical ? BorderSide.Left | BorderSide.Right | BorderSide.Bottom : BorderSide.None;
                    cell.BorderWidth = analytical ? 0.7f : 0f;
                    cell.Font = isAutoWidth ? new Font(font.FontFamily, AdjustContentFontSize(cell.WidthF, cols.Length, font.Size), font.Style) : font;
                    cell.BackColor = Color.Transparent;
                    cell.ForeColor = Color.Black;
                }

                // The period-header flag DGn() is checked first, so a record flagged as both
                // header and total gets the header style.
                if (isPeriodHeader)
                {
                    foreach (XRTableCell cell in bandRow.Cells)
                    {
                        var isAutoWidth = !cell.WordWrap && !cell.Multiline;
                        cell.Font = new Font(font.FontFamily, isAutoWidth ? AdjustContentFontSize(cell.WidthF, cols.Length, font.Size) : font.Size, FontStyle.Bold);
                        cell.BackColor = analytical ? MelroliaAnalyticalReportStyle.TotalBack : Color.Transparent;
                        if (!analytical)
                        {
                            cell.Borders = BorderSide.Bottom;
                            cell.BorderWidth = 1.2f;
                        }
                    }
                }
                else if (isOfficialTotal)
                {
                    // Label rows from AppendPeriodLabelRow reach this branch because they carry
                    // DGN(). Official totals get a 1.0 bottom rule, slightly thinner than the 1.2
                    // used for period headers.
                    foreach (XRTableCell cell in bandRow.Cells)
                    {
                        var isAutoWidth = !cell.WordWrap && !cell.Multiline;
                        cell.Font = new Font(font.FontFamily, isAutoWidth ? AdjustContentFontSize(cell.WidthF, cols.Length, font.Size) : font.Size, FontStyle.Bold);
                        cell.BackColor = analytical ? MelroliaAnalyticalReportStyle.BoldBack : Color.Transparent;
                        if (!analytical)
                        {
                            cell.Borders = BorderSide.Bottom;
                            cell.BorderWidth = 1f;
                        }
                    }
                }
            };

            table.Rows.Add(row);
            ReverseTable(table);
            return table;
        }

        private PageFooterBand CreateAnalyticalFooter(float pageWidth)
        {
            return MelroliaReportFooter.Build(pageWidth, new MelroliaReportFooter.FooterOptions
            {
                IsOfficial = false
            });
        }

        /// <summary>
        /// Official footer. When the source holds a non-zero value in a matching adjustment column,
        /// the footer grows by 16 units and the UiStrings.DgX() note is added.
        /// </summary>
        private PageFooterBand CreateOfficialFooter(float pageWidth)
        {
            var footer = MelroliaReportFooter.Build(pageWidth);
            // The raw _dataSource is scanned here, not the print table, so this check does not
            // depend on which columns are shown.
            if (!RepresentsMaterialCompensatingAdjustment())
                return footer;

            // The height is increased first. Placing the label at the new height minus 16 then
            // puts it in the newly added strip at the bottom.
            footer.HeightF += 16;
            footer.Controls.Add(new XRLabel
            {
                LocationF = new DevExpress.Utils.PointFloat(0, footer.HeightF - 16),
                SizeF = new SizeF(pageWidth, 15),
                Font = new Font(UiStrings.wM(), 8.5f, FontStyle.Bold),
                RightToLeft = RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleLeft,
                Text = UiStrings.DgX()
            });
            return footer;
        }

        /// <summary>
        /// Returns true on the first non-null value found in a column whose lower-cased name
        /// contains Dgx() or DgY() and whose magnitude is above 0.0005. Any exception during the
        /// scan gives false.
        /// </summary>
        private bool RepresentsMaterialCompensatingAdjustment()
        {
            try
            {
                if (_dataSource == null || _dataSource.Rows.Count == 0)
                    return false;

                foreach (DataColumn column in _dataSource.Columns)
                {
                    // Column names are lower-cased with the invariant culture before the substring
                    // test. Dgx() and DgY() are used as they are, so only their lower-case forms
                    // can ever match.
                    var name = (column.ColumnName ?? UiStrings.EmptyValueText()).ToLowerInvariant();
                    if (!(name.Contains(UiStrings.Dgx()) || name.Contains(UiStrings.DgY())))
                        continue;

                    foreach (DataRow row in _dataSource.Rows)
                    {
                        if (row[column] == DBNull.Value)
                            continue;

                        // Numeric columns are compared directly. For example, 0.0004 does not
                        // count and 0.001 does. Columns of other types, such as int, are skipped.
                        if (column.DataType == typeof(decimal) || column.DataType == typeof(double))
                        {
                            if (Math.Abs(Convert.ToDecimal(row[column])) > 0.0005m)
                                return true;
                            continue;
                        }

                        // String cells that are blank or equal to EmptyMarker() are skipped. Other
                        // text is parsed after ld() is removed from it.
                        if (column.DataType == typeof(string))
                        {
                            var text = (Convert.ToString(row[column]) ?? UiStrings.EmptyValueText()).Trim();
                            decimal parsed;
                            if (text.Length == 0 || text == UiStrings.EmptyMarker())
                                continue;
                            // Parsing uses the current culture, and text that cannot be parsed is
                            // ignored instead of counting.
                            if (decimal.TryParse(text.Replace(UiStrings.ld(), UiStrings.EmptyValueText()), out parsed) && Math.Abs(parsed) > 0.0005m)
                                return true;
                        }
                    }
                }

                return false;
            }
            catch
            {
                // A failure during the scan means the footer note is left out; it does not stop
                // the report from being produced.
                return false;
            }
        }

        /// <summary>
        /// Thin wrapper, so that both table builders share one reversal step.
        /// </summary>
        private static void ReverseTable(XRTable table)
        {
            ArabicReportLayoutHelper.ReverseTable(table);
        }

        /// <summary>
        /// True only when the Dgy() extended property is a bool set to false. A missing key or a
        /// value of another type keeps the Dgh() column available.
        /// </summary>
        private bool HideNonControllingInterests
        {
            get
            {
                var value = _dataSource != null && _dataSource.ExtendedProperties.ContainsKey(UiStrings.Dgy())
                    ? _dataSource.ExtendedProperties[UiStrings.Dgy()]
                    : null;
                // Boxed bool check: a string "False" stored under the key does not hide the
                // column.
                if (value is bool)
                {
                    var includesMinority = (bool)value;
                    return !includesMinority;
                }

                return false;
            }
        }

        /// <summary>
        /// A null or empty column list stays portrait. Otherwise, the decision is left to the
        /// layout helper, based on the total column count and the count of columns that
        /// IsMoneyColumn rejects.
        /// </summary>
        private static bool ShouldUseLandscape(ReportColumn[] cols)
        {
            if (cols == null || cols.Length == 0)
                return false;

            // null entries are not counted here, but they still count toward cols.Length.
            var textCount = cols.Count(c => c != null && !IsMoneyColumn(c.FieldName));
            return ArabicReportLayoutHelper.ShouldUseSmartLandscape(cols.Length, textCount);
        }

        /// <summary>
        /// Picks the columns to show. It first optionally removes Dgh(), then keeps the structural
        /// columns plus any column whose print data holds a non-zero amount. If fewer than three
        /// columns remain, it goes back to the list left after the Dgh() step.
        /// </summary>
        private static ReportColumn[] BuildAnalyticalDisplayColumns(ReportColumn[] cols, DataTable printData, bool hideNonControllingInterests, bool detailedMode)
        {
            // Nothing to filter. A null input becomes an empty array so that callers can read
            // Length safely.
            if (cols == null || cols.Length == 0)
                return cols ?? new ReportColumn[0];

            // The list is reassigned here, so the fallbacks below draw from the list with Dgh()
            // already removed.
            if (hideNonControllingInterests)
            {
                cols = cols.Where(c => c != null && !string.Equals(c.FieldName, UiStrings.Dgh(), StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            // Columns accepted by IsMoneyColumn, the NY() column, and (in detailed mode) DgA(),
            // Dgb() and Dgi() are kept even when every value is zero.
            var required = cols.Where(c =>
            {
                if (c == null)
                    return false;
                if (IsMoneyColumn(c.FieldName) ||
                    string.Equals(c.FieldName, UiStrings.NY(), StringComparison.OrdinalIgnoreCase))
                    return true;

                if (detailedMode)
                {
                    if (string.Equals(c.FieldName, UiStrings.DgA(), StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.FieldName, UiStrings.Dgb(), StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.FieldName, UiStrings.Dgi(), StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                return HasMeaningfulValues(printData, c.FieldName);
            }).ToArray();

            // Consolidated mode has a minimum set. If at most one kept column is rejected by
            // IsMoneyColumn, the list is rebuilt as IsMoneyColumn columns plus Dge(), DgK(), DgL()
            // and NY(), whether or not those hold values.
            if (!detailedMode)
            {
                // Example: if only DgJ() and NY() survive, one column is rejected by IsMoneyColumn
                // (NY()), so the minimum set replaces them.
                var moneyVisibleCount = required.Count(c => !IsMoneyColumn(c.FieldName));
                if (moneyVisibleCount <= 1)
                {
                    required = cols.Where(c =>
                        c != null &&
                        (IsMoneyColumn(c.FieldName) ||
                        string.Equals(c.FieldName, UiStrings.Dge(), StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.FieldName, UiStrings.DgK(), StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.FieldName, UiStrings.DgL(), StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.FieldName, UiStrings.NY(), StringComparison.OrdinalIgnoreCase))).ToArray();
                }
            }

            // With fewer than three columns the report falls back to all columns left after the
            // Dgh() step, rather than printing an almost empty table.
            return required.Length >= 3 ? required : cols;
        }

        /// <summary>
        /// Prunes the assembled print table in two passes. First it drops rows without amounts, but
        /// only if some rows do have amounts. Then it drops DGZ() rows that end the table or sit
        /// directly before another DGZ() row. It finishes with AcceptChanges.
        /// </summary>
        private static void NormalizeGroupedRows(DataTable table)
        {
            if (table == null || table.Rows.Count == 0)
                return;

            // Amount-checking columns are the string columns that IsMoneyColumn rejects and whose
            // names end with BindingPropertyName(). If none match, the method returns early, so
            // neither pass runs.
            var moneyColumns = table.Columns.Cast<DataColumn>()
                .Where(c => c.DataType == typeof(string)
                            && !IsMoneyColumn(c.ColumnName)
                            && c.ColumnName.EndsWith(UiStrings.BindingPropertyName(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (moneyColumns.Count == 0)
                return;

            // Candidate rows are collected first and removed afterwards, because removing rows
            // while enumerating table.Rows would break the loop.
            var representativeRows = new System.Collections.Generic.List<DataRow>();
            foreach (DataRow row in table.Rows)
            {
                var isTotal = table.Columns.Contains(UiStrings.DGZ()) && row[UiStrings.DGZ()] != DBNull.Value && Convert.ToBoolean(row[UiStrings.DGZ()]);
                var isHeader = table.Columns.Contains(UiStrings.DGn()) && row[UiStrings.DGn()] != DBNull.Value && Convert.ToBoolean(row[UiStrings.DGn()]);
                if (isTotal || isHeader)
                    continue;

                // A row with at least one meaningful amount in any checked column is kept.
                var hasAmounts = moneyColumns.Any(c => IsMeaningfulAmountText(Convert.ToString(row[c]) ?? UiStrings.EmptyValueText()));
                if (!hasAmounts)
                    representativeRows.Add(row);
            }

            // Counts every row not flagged DGZ(), including period-header rows. The candidates are
            // compared against this count.
            var totalRows = table.Rows.Cast<DataRow>().Count(r => !table.Columns.Contains(UiStrings.DGZ()) || r[UiStrings.DGZ()] == DBNull.Value || !Convert.ToBoolean(r[UiStrings.DGZ()]));
            // Removal happens only when some, but not all, counted rows are candidates. If every
            // counted row is empty, all of them are kept so the report is not left blank.
            if (representativeRows.Count > 0 && representativeRows.Count < totalRows)
            {
                foreach (var row in representativeRows)
                    table.Rows.Remove(row);
            }

            // The second pass runs only when the DGZ() column exists. It walks backward so that
            // removing a row does not shift rows still waiting to be checked.
            if (table.Columns.Contains(UiStrings.DGZ()))
            {
                for (var i = table.Rows.Count - 1; i >= 0; i--)
                {
                    var row = table.Rows[i];
                    var isTotal = row[UiStrings.DGZ()] != DBNull.Value && Convert.ToBoolean(row[UiStrings.DGZ()]);
                    if (!isTotal)
                        continue;

                    // Example: rows [DGZ, DGZ, data, DGZ]. Index 3 is last and is removed. Index 1
                    // is followed by data and stays. Index 0 is followed by a DGZ row and is
                    // removed. That leaves [DGZ, data].
                    if (i == table.Rows.Count - 1 || (table.Rows[i + 1][UiStrings.DGZ()] != DBNull.Value && Convert.ToBoolean(table.Rows[i + 1][UiStrings.DGZ()])))
                        table.Rows.RemoveAt(i);
                }
            }

            // AcceptChanges commits the removals, so the table bound to the report contains only
            // the remaining rows.
            table.AcceptChanges();
        }

        /// <summary>
        /// Returns true only for the three keys DgJ(), DGF() and aa(), compared case-insensitively.
        /// Column filtering, landscape choice and amount pruning all rely on this test.
        /// </summary>
        private static bool IsMoneyColumn(string fieldName)
        {
            return string.Equals(fieldName, UiStrings.DgJ(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fieldName, UiStrings.DGF(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fieldName, UiStrings.aa(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns each column into a weight and a minimum width, then distributes the total width.
        /// Amount fields are sized from the length of their formatted values, DGF() gets a narrow
        /// fixed share, and other columns are sized from their text length.
        /// </summary>
        private static float[] BuildColumnWidths(ReportColumn[] cols, float totalWidth, DataTable printData)
        {
            if (cols == null || cols.Length == 0)
                return new float[0];

            var weights = new float[cols.Length];
            var minimums = new float[cols.Length];
            for (var i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                var layoutKey = (c.FieldName + UiStrings.FieldSeparator() + c.Caption).Trim();
                if (!ArabicReportLayoutHelper.IsAmountField(layoutKey))
                {
                    // DGF() gets a narrow fixed profile: weight 0.52 and a 56-unit minimum,
                    // whatever its content.
                    if (string.Equals(c.FieldName, UiStrings.DGF(), StringComparison.OrdinalIgnoreCase))
                    {
                        weights[i] = 0.52f;
                        minimums[i] = 56f;
                    }
                    else
                    {
                        // Measurement is capped at 60 characters. For example, a longest entry of
                        // 20 characters falls in the 1.45 weight band. The minimum is 118 units
                        // when eight or more columns are shown, otherwise 150.
                        var textLength = MeasureColumnContentLength(printData, c.FieldName, c.Caption, 60);
                        weights[i] = textLength <= 16 ? 1.15f : (textLength <= 32 ? 1.45f : 1.75f);
                        minimums[i] = cols.Length >= 8 ? 118f : 150f;
                    }
                    continue;
                }

                // Amount measurement is capped at 28 characters, since the weight bands below only
                // tell lengths apart up to 18.
                var valueLength = MeasureColumnContentLength(printData, c.FieldName, c.Caption, 28);
                var hasMeaningful = HasMeaningfulValues(printData, c.FieldName);
                // A column whose values are all zero or empty gets a slim profile: 0.92 / 94 when
                // six or fewer columns are shown, otherwise 0.62 / 68.
                if (!hasMeaningful)
                {
                    weights[i] = cols.Length <= 6 ? 0.92f : 0.62f;
                    minimums[i] = cols.Length <= 6 ? 94f : 68f;
                    continue;
                }

                // Example: a longest value of 15 characters falls in the middle band, with weight
                // 1.18 and a 100-unit minimum.
                weights[i] = valueLength >= 18 ? 1.35f : (valueLength >= 14 ? 1.18f : 1.02f);
                minimums[i] = valueLength >= 18 ? 112f : (valueLength >= 14 ? 100f : 92f);
            }

            return SolveColumnWidths(weights, minimums, totalWidth);
        }

        /// <summary>
        /// Gives each column its minimum plus a weighted share of the leftover width. The result
        /// sums to totalWidth in both branches, up to float rounding.
        /// </summary>
        private static float[] SolveColumnWidths(float[] weights, float[] minimums, float totalWidth)
        {
            var widths = new float[weights.Length];
            var minimumSum = minimums.Sum();
            // When the minimums do not fit, they are scaled down together. For example, minimums
            // of 100 and 100 in a width of 150 become 75 and 75, and the weights are ignored.
            if (minimumSum >= totalWidth)
            {
                var scale = totalWidth / minimumSum;
                for (var i = 0; i < minimums.Length; i++)
                    widths[i] = minimums[i] * scale;
                return widths;
            }

            var remaining = totalWidth - minimumSum;
            // Weights of zero or less are counted as 1, both here and in the share below, so no
            // column gets a negative extra.
            var weightSum = weights.Sum(w => w <= 0 ? 1f : w);
            if (weightSum <= 0)
                weightSum = weights.Length;

            for (var i = 0; i < weights.Length; i++)
            {
                // Example: width 300, minimums 100 + 100 and weights 1 and 3. That leaves 100 to
                // share, split 25 / 75, so the widths are 125 and 175.
                var extra = remaining * ((weights[i] <= 0 ? 1f : weights[i]) / weightSum);
                widths[i] = minimums[i] + extra;
            }

            return widths;
        }

        /// <summary>
        /// Returns the longest trimmed text in the column, counting the caption too, capped at
        /// preferredCap. It stops scanning as soon as the cap is reached.
        /// </summary>
        private static int MeasureColumnContentLength(DataTable printData, string fieldName, string caption, int preferredCap)
        {
            // The caption is the starting length, or the field name when the caption is null,
            // after gc() is replaced with FieldSeparator(). A long caption can therefore widen a
            // column that has short values.
            var max = (caption ?? fieldName ?? UiStrings.EmptyValueText()).Replace(UiStrings.gc(), UiStrings.FieldSeparator()).Trim().Length;
            if (printData != null && printData.Columns.Contains(fieldName))
            {
                foreach (var item in printData.Rows)
                {
                    var row = (DataRow)item;
                    var text = Convert.ToString(row[fieldName]) ?? UiStrings.EmptyValueText();
                    text = text.Replace(UiStrings.gc(), UiStrings.FieldSeparator()).Trim();
                    if (text.Length > max)
                        max = text.Length;
                    // Early exit: once the cap is reached no later row can change the result, so
                    // the remaining rows are not read.
                    if (max >= preferredCap)
                        return preferredCap;
                }
            }

            return Math.Min(max, preferredCap);
        }

        /// <summary>
        /// True when any row holds a meaningful amount in this column. A null table or a missing
        /// column gives false, so such columns count as empty.
        /// </summary>
        private static bool HasMeaningfulValues(DataTable printData, string fieldName)
        {
            if (printData == null || !printData.Columns.Contains(fieldName))
                return false;

            foreach (var item in printData.Rows)
            {
                var row = (DataRow)item;
                var text = Convert.ToString(row[fieldName]) ?? UiStrings.EmptyValueText();
                if (IsMeaningfulAmountText(text))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Decides whether formatted text stands for a non-zero amount. Blank text and
        /// EmptyMarker() give false. Otherwise ld(), lf(), EU(), aal() and aaL() are removed, and
        /// the rest must parse to a decimal whose magnitude exceeds 0.0005.
        /// </summary>
        private static bool IsMeaningfulAmountText(string value)
        {
            value = (value ?? UiStrings.EmptyValueText()).Trim();
            // The empty marker written by FormatValue is rejected before parsing, so a missing
            // value never counts as an amount.
            if (value.Length == 0 || value == UiStrings.EmptyMarker())
                return false;

            decimal amount;
            // Text that still fails to parse after the removals counts as not meaningful. Such a
            // column may then be hidden or have its rows pruned.
            return decimal.TryParse(value.Replace(UiStrings.ld(), UiStrings.EmptyValueText()).Replace(UiStrings.lf(), UiStrings.EmptyValueText()).Replace(UiStrings.EU(), UiStrings.EmptyValueText()).Replace(UiStrings.aal(), UiStrings.EmptyValueText()).Replace(UiStrings.aaL(), UiStrings.EmptyValueText()).Trim(), out amount)
                   && Math.Abs(amount) > 0.0005m;
        }

        /// <summary>
        /// Shrinks the font for crowded or narrow cells. It subtracts 0.75 for ten or more columns
        /// or 0.45 for seven to nine, then 0.35 below width 112 and another 0.3 below 100, and
        /// never goes under 7pt.
        /// </summary>
        private static float AdjustContentFontSize(float width, int columnCount, float baseSize)
        {
            var adjusted = baseSize;
            if (columnCount >= 10)
                adjusted -= 0.75f;
            else if (columnCount >= 7)
                adjusted -= 0.45f;

            if (width < 112f)
                adjusted -= 0.35f;

            if (width < 100f)
                adjusted -= 0.3f;

            // Example: base 9.3, seven columns, width 95 gives 9.3 − 0.45 − 0.35 − 0.3 = 8.2. Base
            // 7.2 with twelve columns at width 90 would reach 5.8 and is clamped to 7.
            return Math.Max(7f, adjusted);
        }

        /// <summary>
        /// Formats one source amount for printing. A missing column or a DBNull value becomes
        /// EmptyMarker(), which the meaningful-amount checks skip.
        /// </summary>
        private static string FormatValue(DataRow row, string fieldName)
        {
            // The column check lets a source table without some amount columns still load; those
            // cells get the marker instead of throwing.
            if (!row.Table.Columns.Contains(fieldName) || row[fieldName] == DBNull.Value)
                return UiStrings.EmptyMarker();

            // The raw value and two true flags are passed to the layout helper. The resulting
            // string is what the widths, pruning and column filters measure.
            return ArabicReportLayoutHelper.FormatSmartAmount(
                row[fieldName],
                true,
                true);
        }
    }
}
