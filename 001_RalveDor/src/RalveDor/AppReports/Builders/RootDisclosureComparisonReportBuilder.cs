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
        /// Only the request must be non-null; a null data table gives an empty report.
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

            // The six fractions add up to 1.00, so the columns fill the printable width exactly,
            // and changing one share means offsetting another. With a printable width of 700, the
            // columns are 98, 224, 112, 112, 84 and 70.
            float width = report.PageWidth - report.Margins.Left - report.Margins.Right;
            var widths = new[]
            {
                width * 0.14f,
                width * 0.32f,
                width * 0.16f,
                width * 0.16f,
                width * 0.12f,
                width * 0.10f
            };

            // DateTime.MinValue is treated as an unset date and shows the fallback label.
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

            // Every value column is a preformatted string, so number formatting happens here and
            // not in the report bindings.
            DataTable printTable = BuildPrintRows(dataSource);
            report.DataSource = printTable;
            report.DataMember = printTable.TableName;

            report.Bands.Add(BuildHeader(width, request));
            report.Bands.Add(BuildTableHeader(width, headers, widths));
            report.Bands.Add(BuildDetail(report, width, widths));
            report.Bands.Add(BuildFooter(width));

            return report;
        }

        private static DataTable BuildPrintRows(DataTable f)
        {
            var t = new DataTable(UiStrings.PrintTableName());
            t.Columns.Add(UiStrings.CodeColumn(), typeof(string)); t.Columns.Add(UiStrings.NameColumn(), typeof(string)); t.Columns.Add(UiStrings.CurrentColumn(), typeof(string)); t.Columns.Add(UiStrings.PreviousColumn(), typeof(string)); t.Columns.Add(UiStrings.DifferenceColumn(), typeof(string)); t.Columns.Add(UiStrings.PercentColumn(), typeof(string)); t.Columns.Add(UiStrings.TotalFlagColumn(), typeof(bool));
            // A null source still returns the full schema with no rows, so the detail bindings
            // resolve and the report prints empty.
            if (f == null) return t;
            foreach (DataRow row in f.Rows)
            {
                DataRow n = t.NewRow();
                n[UiStrings.CodeColumn()] = f.Columns.Contains(UiStrings.CodeColumn()) && row[UiStrings.CodeColumn()] != DBNull.Value ? row[UiStrings.CodeColumn()].ToString() : UiStrings.EmptyValueText();
                // The name falls back to the alternate name column, then to the empty text, when a
                // column is absent or null.
                n[UiStrings.NameColumn()] = f.Columns.Contains(UiStrings.NameColumn()) && row[UiStrings.NameColumn()] != DBNull.Value ? row[UiStrings.NameColumn()].ToString() : f.Columns.Contains(UiStrings.AlternateNameColumn()) && row[UiStrings.AlternateNameColumn()] != DBNull.Value ? row[UiStrings.AlternateNameColumn()].ToString() : UiStrings.EmptyValueText();
                n[UiStrings.CurrentColumn()] = Amount(f, row, UiStrings.SourceCurrentColumn());
                n[UiStrings.PreviousColumn()] = Amount(f, row, UiStrings.SourcePreviousColumn());
                n[UiStrings.DifferenceColumn()] = Amount(f, row, UiStrings.SourceDifferenceColumn());
                n[UiStrings.PercentColumn()] = Percent(f, row, UiStrings.SourcePercentColumn());
                // A missing or null flag counts as an ordinary row. A value that cannot convert to
                // bool throws.
                n[UiStrings.TotalFlagColumn()] = f.Columns.Contains(UiStrings.TotalFlagColumn()) && row[UiStrings.TotalFlagColumn()] != DBNull.Value ? Convert.ToBoolean(row[UiStrings.TotalFlagColumn()]) : false;
                t.Rows.Add(n);
            }
            return t;
        }

        private static string Amount(DataTable f, DataRow r, string c)
        {
            if (!f.Columns.Contains(c) || r[c] == DBNull.Value) return UiStrings.EmptyMarker();
            // Convert.ToDecimal throws when the value cannot be read as a number, so source
            // columns must hold numeric values.
            decimal v = Convert.ToDecimal(r[c]);
            // A zero amount prints the same marker as a missing column or a null value, so a zero
            // balance cannot be told apart from no data.
            return v == 0 ? UiStrings.EmptyMarker() : string.Format(UiStrings.AmountFormat(), v);
        }

        private static string Percent(DataTable f, DataRow r, string c)
        {
            if (!f.Columns.Contains(c) || r[c] == DBNull.Value) return UiStrings.EmptyMarker();
            decimal v = Convert.ToDecimal(r[c]);
            return v == 0 ? UiStrings.EmptyMarker() : string.Format(UiStrings.AmountFormat(), v) + UiStrings.PercentSuffix();
        }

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
            // Cells are added in reading order and then reversed for right-to-left layout. Header
            // and detail tables must both be reversed in the same way, or the headings will sit
            // over the wrong columns.
            Reverse(t);
            band.Controls.Add(t);
            return band;
        }

        private static DetailBand BuildDetail(XtraReport report, float w, float[] wid)
        {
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
            row.Cells.Add(Cell(UiStrings.CodeColumn(), wid[0], TextAlignment.MiddleCenter));
            row.Cells.Add(Cell(UiStrings.NameColumn(), wid[1], TextAlignment.MiddleLeft));
            row.Cells.Add(Cell(UiStrings.CurrentColumn(), wid[2], TextAlignment.MiddleRight));
            row.Cells.Add(Cell(UiStrings.PreviousColumn(), wid[3], TextAlignment.MiddleRight));
            row.Cells.Add(Cell(UiStrings.DifferenceColumn(), wid[4], TextAlignment.MiddleRight));
            row.Cells.Add(Cell(UiStrings.PercentColumn(), wid[5], TextAlignment.MiddleRight));
            t.Rows.Add(row);
            // This reversal must match the header table's, so keep the cell order here the same as
            // the header order.
            Reverse(t);
            d.Controls.Add(t);

            // The rule must be both registered in the report's rule sheet and attached to the
            // table, and it styles the whole row.
            var f = new FormattingRule { Condition = UiStrings.TotalRowCondition() };
            f.Formatting.BackColor = MelroliaAnalyticalReportStyle.TotalBack;
            f.Formatting.Font = new Font(UiStrings.DefaultFontFamily(), 9, FontStyle.Bold);
            report.FormattingRuleSheet.Add(f);
            t.FormattingRules.Add(f);
            return d;
        }

        private static XRTableCell Cell(string c, float w, TextAlignment a)
        {
            // Fixed height with no wrapping keeps every row at 26 and trims long text with an
            // ellipsis instead.
            var cell = new XRTableCell { WidthF = w, TextAlignment = ArabicReportLayoutHelper.NormalizeReportAlignment(c, a), CanGrow = false, WordWrap = false, TextTrimming = DevExpress.Drawing.DXStringTrimming.EllipsisCharacter };
            cell.ExpressionBindings.Add(new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.FieldReferencePrefix() + c + UiStrings.FieldReferenceSuffix()));
            return cell;
        }

        private static PageFooterBand BuildFooter(float w) => MelroliaReportFooter.Build(w);

        private static void Reverse(XRTable t)
        {
            ArabicReportLayoutHelper.ReverseTable(t);
        }
    }
}
