/*
 * Builds a right-to-left A4 portrait report that compares each account row's current and previous
 * period amounts, their difference and a percentage. Build first flattens the caller's DataTable
 * into a print table of preformatted strings plus a total flag, then adds the title, column
 * header, detail and footer bands. Detail cells bind to the print table's columns by name through
 * expression bindings, so the column names used in BuildPrintRows and BuildDetail must match. Both
 * tables are built in logical left-to-right order and mirrored afterwards for right-to-left
 * layout, and a formatting rule restyles rows whose condition holds as totals.
 */
using System;
using System.Data;
using System.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppReports.Builders
{
    public static class RootDisclosureComparisonReportBuilder
    {
        /// <summary>
        /// Only the request is required; a null dataSource still yields a report with headers and
        /// no detail rows, because BuildPrintRows returns an empty table that has the full schema.
        /// </summary>
        public static XtraReport Build(DataTable dataSource, RootDisclosureComparisonPrintRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(UiStrings.RequestParameterName());

            var report = new XtraReport
            {
                Landscape = false,
                PaperKind = DXPaperKind.A4,
                Margins = new System.Drawing.Printing.Margins(50, 50, 70, 70)
            };
            report.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;

            // Printable width is the page width minus the 50-unit left and right margins. For
            // example, a page width of 827 gives 727.
            float width = report.PageWidth - report.Margins.Left - report.Margins.Right;
            // The six fractions sum to 1.00, so the columns fill the printable width exactly. With
            // 727, the name column gets 727 × 0.32 = 232.64.
            var widths = new[]
            {
                width * 0.14f,
                width * 0.32f,
                width * 0.16f,
                width * 0.16f,
                width * 0.12f,
                width * 0.10f
            };

            // DateTime.MinValue is treated as "no date", so the header shows the fallback text
            // instead of a formatted minimum date.
            string currentLabel = request.CurrentAsOfDate == DateTime.MinValue
                ? UiStrings.CurrentPeriodFallback()
                : MelroliaFormats.FormatDate(request.CurrentAsOfDate);
            string previousLabel = request.PreviousAsOfDate.HasValue
                ? MelroliaFormats.FormatDate(request.PreviousAsOfDate.Value)
                : UiStrings.PreviousPeriodFallback();
            var headers = new[]
            {
                UiStrings.CodeHeader(),
                UiStrings.NameHeader(),
                currentLabel,
                previousLabel,
                UiStrings.DifferenceHeader(),
                UiStrings.PercentHeader()
            };

            // The print table must exist before the bands are built, because the detail cells
            // reference its column names.
            DataTable printTable = BuildPrintRows(dataSource);
            report.DataSource = printTable;
            report.DataMember = printTable.TableName;

            report.Bands.Add(BuildHeader(width, request));
            report.Bands.Add(BuildTableHeader(width, headers, widths));
            report.Bands.Add(BuildDetail(report, width, widths));
            report.Bands.Add(BuildFooter(width));

            return report;
        }

        /// <summary>
        /// Each source column is optional. A missing or DBNull value becomes placeholder text, or
        /// false for the total flag, so the bindings always find a value. The Contains check runs
        /// first and short-circuits, so a missing column is never indexed.
        /// </summary>
        private static DataTable BuildPrintRows(DataTable source)
        {
            var table = new DataTable(UiStrings.PrintTableName());
            table.Columns.Add(UiStrings.CodeColumn(), typeof(string)); table.Columns.Add(UiStrings.NameColumn(), typeof(string)); table.Columns.Add(UiStrings.CurrentColumn(), typeof(string)); table.Columns.Add(UiStrings.PreviousColumn(), typeof(string)); table.Columns.Add(UiStrings.DifferenceColumn(), typeof(string)); table.Columns.Add(UiStrings.PercentColumn(), typeof(string)); table.Columns.Add(UiStrings.TotalFlagColumn(), typeof(bool));
            if (source == null) return table;
            foreach (DataRow row in source.Rows)
            {
                DataRow printRow = table.NewRow();
                printRow[UiStrings.CodeColumn()] = source.Columns.Contains(UiStrings.CodeColumn()) && row[UiStrings.CodeColumn()] != DBNull.Value ? row[UiStrings.CodeColumn()].ToString() : UiStrings.EmptyValueText();
                // The name prefers the primary name column, then the alternate name column, and
                // only then the empty-value text.
                printRow[UiStrings.NameColumn()] = source.Columns.Contains(UiStrings.NameColumn()) && row[UiStrings.NameColumn()] != DBNull.Value ? row[UiStrings.NameColumn()].ToString() : source.Columns.Contains(UiStrings.AlternateNameColumn()) && row[UiStrings.AlternateNameColumn()] != DBNull.Value ? row[UiStrings.AlternateNameColumn()].ToString() : UiStrings.EmptyValueText();
                printRow[UiStrings.CurrentColumn()] = Amount(source, row, UiStrings.SourceCurrentColumn());
                printRow[UiStrings.PreviousColumn()] = Amount(source, row, UiStrings.SourcePreviousColumn());
                printRow[UiStrings.DifferenceColumn()] = Amount(source, row, UiStrings.SourceDifferenceColumn());
                printRow[UiStrings.PercentColumn()] = Percent(source, row, UiStrings.SourcePercentColumn());
                printRow[UiStrings.TotalFlagColumn()] = source.Columns.Contains(UiStrings.TotalFlagColumn()) && row[UiStrings.TotalFlagColumn()] != DBNull.Value ? Convert.ToBoolean(row[UiStrings.TotalFlagColumn()]) : false;
                table.Rows.Add(printRow);
            }
            return table;
        }

        /// <summary>
        /// Missing, DBNull and zero amounts all print as the same marker, so a zero balance looks
        /// identical to an absent one. Other values go through the shared amount format string.
        /// </summary>
        private static string Amount(DataTable source, DataRow row, string column)
        {
            if (!source.Columns.Contains(column) || row[column] == DBNull.Value) return UiStrings.EmptyMarker();
            decimal amount = Convert.ToDecimal(row[column]);
            return amount == 0 ? UiStrings.EmptyMarker() : string.Format(UiStrings.AmountFormat(), amount);
        }

        /// <summary>
        /// The rules match Amount, except that a nonzero value also gets the percent suffix after
        /// the amount format is applied.
        /// </summary>
        private static string Percent(DataTable source, DataRow row, string column)
        {
            if (!source.Columns.Contains(column) || row[column] == DBNull.Value) return UiStrings.EmptyMarker();
            decimal percent = Convert.ToDecimal(row[column]);
            return percent == 0 ? UiStrings.EmptyMarker() : string.Format(UiStrings.AmountFormat(), percent) + UiStrings.PercentSuffix();
        }

        /// <summary>
        /// The title chooses the income-statement or financial-position wording from the request
        /// flag and wraps it in the shared prefix and suffix before the common analytical header
        /// lays it out.
        /// </summary>
        private static ReportHeaderBand BuildHeader(float w, RootDisclosureComparisonPrintRequest request)
        {
            string basis = request.IsIncomeStatement
                ? UiStrings.IncomeStatementTitle()
                : UiStrings.FinancialPositionTitle();
            string title = UiStrings.ComparisonTitlePrefix() + basis + UiStrings.TitleSuffix();

            return MelroliaAnalyticalReportStyle.BuildHeader(
                w,
                title,
                request.SubTitle,
                null,
                true);
        }

        /// <summary>
        /// The header texts and widths are indexed together, so the two arrays must have the same
        /// length, which is six as Build passes them. The band is a page header, so it repeats on
        /// every page.
        /// </summary>
        private static PageHeaderBand BuildTableHeader(float w, string[] h, float[] wid)
        {
            var band = new PageHeaderBand { HeightF = 36 };
            var t = new XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new SizeF(w, 32),
                Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                BorderWidth = 1f,
                BackColor = MelroliaAnalyticalReportStyle.HeaderBack,
                ForeColor = MelroliaAnalyticalReportStyle.HeaderFore,
                Font = new Font(UiStrings.DefaultFontFamily(), 9, FontStyle.Bold),
                Padding = new PaddingInfo(4, 4, 2, 2),
                TextAlignment = TextAlignment.MiddleCenter
            };
            var row = new XRTableRow { HeightF = 32 };
            for (int i = 0; i < h.Length; i++)
                row.Cells.Add(new XRTableCell { Text = h[i], WidthF = wid[i], TextAlignment = ArabicReportLayoutHelper.NormalizeReportAlignment(h[i], TextAlignment.MiddleCenter) });
            t.Rows.Add(row);
            // Cells are added in logical order and then mirrored, so the code column ends up on
            // the right in the right-to-left layout.
            Reverse(t);
            band.Controls.Add(t);
            return band;
        }

        private static DetailBand BuildDetail(XtraReport report, float w, float[] wid)
        {
            // KeepTogether stops a single row from splitting across pages.
            var d = new DetailBand { HeightF = 26, KeepTogether = true };
            var t = new XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new SizeF(w, 26),
                Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                BorderColor = Color.LightGray,
                BorderWidth = 0.7f,
                Font = new Font(UiStrings.DefaultFontFamily(), 9),
                Padding = new PaddingInfo(5, 5, 2, 2)
            };
            var row = new XRTableRow { HeightF = 26 };
            // The widths are used in the same order as the header, so each value sits under its
            // own heading once both tables are reversed.
            row.Cells.Add(Cell(UiStrings.CodeColumn(), wid[0], TextAlignment.MiddleCenter));
            row.Cells.Add(Cell(UiStrings.NameColumn(), wid[1], TextAlignment.MiddleLeft));
            row.Cells.Add(Cell(UiStrings.CurrentColumn(), wid[2], TextAlignment.MiddleRight));
            row.Cells.Add(Cell(UiStrings.PreviousColumn(), wid[3], TextAlignment.MiddleRight));
            row.Cells.Add(Cell(UiStrings.DifferenceColumn(), wid[4], TextAlignment.MiddleRight));
            row.Cells.Add(Cell(UiStrings.PercentColumn(), wid[5], TextAlignment.MiddleRight));
            t.Rows.Add(row);
            // Reversing here as well as in the header keeps the data columns aligned with their
            // headings.
            Reverse(t);
            d.Controls.Add(t);

            // The rule is registered in the report's rule sheet and attached to the table, so each
            // row where the condition holds gets the total background and a bold font.
            var totalRule = new FormattingRule { Condition = UiStrings.TotalRowCondition() };
            totalRule.Formatting.BackColor = MelroliaAnalyticalReportStyle.TotalBack;
            totalRule.Formatting.Font = new Font(UiStrings.DefaultFontFamily(), 9, FontStyle.Bold);
            report.FormattingRuleSheet.Add(totalRule);
            t.FormattingRules.Add(totalRule);
            return d;
        }

        private static XRTableCell Cell(string c, float w, TextAlignment a)
        {
            // Growing and wrapping are turned off and long text is trimmed with an ellipsis, so
            // every detail row stays at the fixed height of 26.
            var cell = new XRTableCell { WidthF = w, TextAlignment = ArabicReportLayoutHelper.NormalizeReportAlignment(c, a), CanGrow = false, WordWrap = false, TextTrimming = DevExpress.Drawing.DXStringTrimming.EllipsisCharacter };
            // The binding expression wraps the column name in the field-reference prefix and
            // suffix, so the cell's text property is filled from that print-table column for each
            // row.
            cell.ExpressionBindings.Add(new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.FieldReferencePrefix() + c + UiStrings.FieldReferenceSuffix()));
            return cell;
        }

        private static PageFooterBand BuildFooter(float w) => MelroliaReportFooter.Build(w);

        /// <summary>
        /// The mirroring is routed through one helper so that both tables are reversed the same
        /// way.
        /// </summary>
        private static void Reverse(XRTable t)
        {
            ArabicReportLayoutHelper.ReverseTable(t);
        }
    }
}
