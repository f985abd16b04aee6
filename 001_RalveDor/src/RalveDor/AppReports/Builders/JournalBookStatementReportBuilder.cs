/*
 * Turns a data set of journal heads and journal detail lines into a printable right-to-left A4
 * landscape DevExpress report. Build picks one of two layouts from the request's IsOfficial flag.
 * Both layouts flatten the data through BuildDataTable into one ordered table of typed lines. They
 * then size the amount columns from the longest formatted amount and attach one detail band that
 * redraws its controls for every row. The detail band's BeforePrint handler sends each row to a
 * header, column-heading, data or total builder by its line type, so the amount width must be set
 * before printing starts.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppReports.Common;
using RalveDor.Classes;

namespace RalveDor.AppReports.Builders
{
    /// <summary>
    /// Instances are made only inside Build, so each builder serves one report and its width field
    /// is never shared across reports.
    /// </summary>
    public sealed class JournalBookStatementReportBuilder
    {
        /// <summary>
        /// Source data, which may be null; BuildDataTable then returns an empty table that still
        /// has the full column schema.
        /// </summary>
        private readonly DataSet _reportData;
        private readonly JournalBookPrintRequest _request;
        /// <summary>
        /// Width shared by both amount columns. Each Build* method overwrites it before any band
        /// prints, and BuildColumnWidths reads it again for every row at print time; 96 is only the
        /// starting value.
        /// </summary>
        private float _journalAmountColumnWidth = 96f;
        private JournalBookStatementReportBuilder(DataSet reportData, JournalBookPrintRequest request)
        {
            _reportData = reportData;
            // The request is required because Build reads IsOfficial and the header builders read
            // its titles and company name; a null data set is accepted.
            _request = request ?? throw new ArgumentNullException(nameof(request));
        }
        /// <summary>
        /// Non-official requests get the grid layout, whose rows are drawn with analytical set to
        /// true; official requests get the official layout with analytical set to false.
        /// </summary>
        public static XtraReport Build(DataSet reportData, JournalBookPrintRequest request)
        {
            var builder = new JournalBookStatementReportBuilder(reportData, request);
            if (!builder._request.IsOfficial)
                return builder.BuildGridReport();
            return builder.BuildOfficialReport();
        }
        /// <summary>
        /// Produces one flat table in which each journal head becomes a header line, a
        /// column-heading line, one data line per matching detail, and a total line. A running
        /// sort_order records that sequence, for example 1, 2, 3, 4, 5 for a head with two details.
        /// </summary>
        private DataTable BuildDataTable()
        {
            var table = new DataTable("JournalBookRows");
            table.Columns.Add("ReportLineType", typeof(string));
            table.Columns.Add(MelroliaDatabaseSchema.JeRegHeadId, typeof(int));
            table.Columns.Add("str_number", typeof(string));
            table.Columns.Add("str_date", typeof(string));
            table.Columns.Add("str_desc", typeof(string));
            table.Columns.Add("str_add_desc", typeof(string));
            table.Columns.Add("str_debit", typeof(string));
            table.Columns.Add("str_credit", typeof(string));
            table.Columns.Add("str_header_debit", typeof(string));
            table.Columns.Add(ReportStyleHelper.HeaderDebitSortColumn, typeof(decimal));
            table.Columns.Add("str_account_no", typeof(string));
            table.Columns.Add("str_account_name", typeof(string));
            table.Columns.Add("str_line_debit", typeof(string));
            table.Columns.Add("str_line_credit", typeof(string));
            table.Columns.Add("str_note", typeof(string));
            table.Columns.Add("str_cost_center_name", typeof(string));
            table.Columns.Add("str_su_project_name", typeof(string));
            table.Columns.Add("sort_order", typeof(int));
            // If either source table is missing, the empty table keeps the report's field bindings
            // valid and the report prints no rows.
            if (_reportData == null || !_reportData.Tables.Contains(MelroliaDatabaseSchema.JournalHeadTable) || !_reportData.Tables.Contains(MelroliaDatabaseSchema.JournalDetailTable))
                return table;
            var headers = _reportData.Tables[MelroliaDatabaseSchema.JournalHeadTable];
            var details = _reportData.Tables[MelroliaDatabaseSchema.JournalDetailTable];
            int sort = 0;
            // Heads are ordered by date, with a null date treated as DateTime.MinValue so undated
            // heads print first, then by registration head id. The id is converted with
            // Convert.ToInt32, so every head needs a numeric id.
            foreach (DataRow head in headers.AsEnumerable().OrderBy(r => r[MelroliaDatabaseSchema.JeDate] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r[MelroliaDatabaseSchema.JeDate])).ThenBy(r => Convert.ToInt32(r[MelroliaDatabaseSchema.JeRegHeadId])))
            {
                int regHeadId = Convert.ToInt32(head[MelroliaDatabaseSchema.JeRegHeadId]);
                decimal totalDebit = head[MelroliaDatabaseSchema.TotalDebit] == DBNull.Value ? 0m : Convert.ToDecimal(head[MelroliaDatabaseSchema.TotalDebit]);
                decimal totalCredit = head[MelroliaDatabaseSchema.TotalCredit] == DBNull.Value ? 0m : Convert.ToDecimal(head[MelroliaDatabaseSchema.TotalCredit]);
                // The HeaderDebitSortColumn value is kept both as formatted text and as a raw
                // decimal, because BuildHeaderRow and BuildTotalRow test the raw value for zero.
                decimal sortAmount = head[ReportStyleHelper.HeaderDebitSortColumn] == DBNull.Value ? 0m : Convert.ToDecimal(head[ReportStyleHelper.HeaderDebitSortColumn]);
                var headerRow = table.NewRow();
                headerRow["ReportLineType"] = ReportStyleHelper.Line_Header;
                headerRow[MelroliaDatabaseSchema.JeRegHeadId] = regHeadId;
                headerRow["str_number"] = Convert.ToString(head["str_number"]) ?? string.Empty;
                // Dates are formatted with the invariant culture as dd/MM/yyyy, so the printed
                // form does not depend on the machine's culture.
                headerRow["str_date"] = head[MelroliaDatabaseSchema.JeDate] == DBNull.Value ? string.Empty : Convert.ToDateTime(head[MelroliaDatabaseSchema.JeDate]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                headerRow["str_desc"] = Convert.ToString(head["str_desc"]) ?? string.Empty;
                headerRow["str_add_desc"] = Convert.ToString(head["str_add_desc"]) ?? string.Empty;
                headerRow["str_debit"] = FormatMoney(totalDebit);
                headerRow["str_credit"] = FormatMoney(totalCredit);
                headerRow["str_header_debit"] = FormatMoney(sortAmount);
                headerRow[ReportStyleHelper.HeaderDebitSortColumn] = sortAmount;
                // The project name column is optional in the source; when it is absent the field
                // gets an empty string.
                headerRow["str_su_project_name"] = head.Table.Columns.Contains("str_su_project_name") ? (Convert.ToString(head["str_su_project_name"]) ?? string.Empty) : string.Empty;
                headerRow["sort_order"] = ++sort;
                table.Rows.Add(headerRow);
                // This row holds no data. Its line type alone makes the detail band draw the
                // column headings before the entry lines of this head.
                var detailRow = table.NewRow();
                detailRow["ReportLineType"] = ReportStyleHelper.Line_TableHeader;
                detailRow[MelroliaDatabaseSchema.JeRegHeadId] = regHeadId;
                detailRow["sort_order"] = ++sort;
                table.Rows.Add(detailRow);
                // Details are matched to the head by registration head id, then ordered by line
                // number and, within a line, by the analytical flag. A head with no matching
                // details still gets its header, heading and total lines.
                foreach (DataRow entry in
                    details.AsEnumerable()
                        .Where(r => Convert.ToInt32(r[MelroliaDatabaseSchema.JeRegHeadId]) == regHeadId)                        .OrderBy(r => Convert.ToInt32(r[MelroliaDatabaseSchema.JeLine]))                        .ThenBy(r => Convert.ToInt32(r[MelroliaDatabaseSchema.JeIsAnalytical])))
                {
                    decimal debit = entry[MelroliaDatabaseSchema.JeDebit] == DBNull.Value ? 0m : Convert.ToDecimal(entry[MelroliaDatabaseSchema.JeDebit]);
                    decimal credit = entry[MelroliaDatabaseSchema.JeCredit] == DBNull.Value ? 0m : Convert.ToDecimal(entry[MelroliaDatabaseSchema.JeCredit]);
                    var detailData = table.NewRow();
                    detailData["ReportLineType"] = ReportStyleHelper.Line_Data;
                    detailData[MelroliaDatabaseSchema.JeRegHeadId] = regHeadId;
                    detailData["str_date"] = entry[MelroliaDatabaseSchema.JeDate] == DBNull.Value ? string.Empty : Convert.ToDateTime(entry[MelroliaDatabaseSchema.JeDate]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                    detailData["str_account_no"] = Convert.ToString(entry["str_account_no"]) ?? string.Empty;
                    detailData["str_account_name"] = Convert.ToString(entry["str_account_name"]) ?? string.Empty;
                    detailData["str_note"] = Convert.ToString(entry["str_note"]) ?? string.Empty;
                    // The cost center column is optional, so it is checked with Columns.Contains
                    // before it is read.
                    detailData["str_cost_center_name"] = entry.Table.Columns.Contains("str_cost_center_name") ? (Convert.ToString(entry["str_cost_center_name"]) ?? string.Empty) : string.Empty;
                    detailData["str_line_debit"] = FormatMoney(debit);
                    detailData["str_line_credit"] = FormatMoney(credit);
                    detailData["sort_order"] = ++sort;
                    table.Rows.Add(detailData);
                }
                // The total line repeats the head's debit, credit and sort amount, because
                // BuildTotalRow reads them from its own row and not from the header row.
                var footerRow = table.NewRow();
                footerRow["ReportLineType"] = ReportStyleHelper.Line_Total;
                footerRow[MelroliaDatabaseSchema.JeRegHeadId] = regHeadId;
                footerRow["str_debit"] = FormatMoney(totalDebit);
                footerRow["str_credit"] = FormatMoney(totalCredit);
                footerRow["str_header_debit"] = FormatMoney(sortAmount);
                footerRow[ReportStyleHelper.HeaderDebitSortColumn] = sortAmount;
                footerRow["sort_order"] = ++sort;
                table.Rows.Add(footerRow);
            }
            // The rows were already added in sort_order order. Sorting the default view and
            // copying it with ToTable returns a new table in that same order.
            table.DefaultView.Sort = "sort_order";
            return table.DefaultView.ToTable();
        }
        private XtraReport BuildGridReport()
        {
            var dt = BuildDataTable();
            // The amount width has to be computed before the bands are added, because the detail
            // band's handler reads it while each row prints. The estimate is clamped to the range
            // 92 to 132.
            _journalAmountColumnWidth = CalculateJournalAmountColumnWidth(dt, 92f, 132f);
            var report = new XtraReport { Landscape = true, PaperKind = DXPaperKind.A4, Margins = new DevExpress.Drawing.DXMargins(35, 35, 55, 55), RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes };
            // Usable width is the landscape page width minus the 35-unit left and right margins.
            // Every table and label below is sized to this width.
            float contentWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            report.DataSource = dt;
            report.DataMember = dt.TableName;
            report.Bands.Add(BuildHeader(contentWidth));
            // The grid layout passes analytical as true, which selects the dark column heading,
            // blue total row and wider remark column.
            report.Bands.Add(BuildDetailBand(report, contentWidth, true));
            report.Bands.Add(BuildFooter(contentWidth));
            return report;
        }
        private XtraReport BuildOfficialReport()
        {
            var dt = BuildDataTable();
            _journalAmountColumnWidth = CalculateJournalAmountColumnWidth(dt, 92f, 132f);
            var report = new XtraReport { Landscape = true, PaperKind = DXPaperKind.A4, Margins = new DevExpress.Drawing.DXMargins(35, 35, 55, 55), RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes };
            float contentWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            report.DataSource = dt;
            report.DataMember = dt.TableName;
            report.Bands.Add(BuildHeaderOfficial(contentWidth));
            // The official layout passes analytical as false: grey styling, bold font family and a
            // 220-wide remark column.
            report.Bands.Add(BuildDetailBand(report, contentWidth, false));
            report.Bands.Add(BuildFooterOfficial(contentWidth));
            return report;
        }
        /// <summary>
        /// Uses one detail band for every line type. BeforePrint clears whatever the previous row
        /// left and rebuilds controls for the current row. A row whose line type matches none of
        /// the four constants prints an empty band of fixed height.
        /// </summary>
        private DetailBand BuildDetailBand(XtraReport report, float contentWidth, bool analytical)
        {
            // The band is 34 or 32 high, and the tallest control built into it is 32 or 30, so
            // every line type fits the band.
            var band = new DetailBand { HeightF = analytical ? 34 : 32, KeepTogether = true };
            band.BeforePrint += (_, __) =>
            {
                band.Controls.Clear();
                // Without a current DataRowView nothing is added, and the band has already been
                // cleared.
                var current = report.GetCurrentRow() as DataRowView;
                if (current == null)
                    return;
                string lineType = Convert.ToString(current["ReportLineType"]) ?? string.Empty;
                if (lineType == ReportStyleHelper.Line_Header)
                    BuildHeaderRow(band, current, contentWidth, analytical);
                else if (lineType == ReportStyleHelper.Line_TableHeader)
                    BuildTableHeader(band, contentWidth, analytical);
                else if (lineType == ReportStyleHelper.Line_Data)
                    BuildDataRow(band, current, contentWidth, analytical);
                else if (lineType == ReportStyleHelper.Line_Total)
                    BuildTotalRow(band, current, contentWidth, analytical);
            };
            return band;
        }
        /// <summary>
        /// Returns six widths: date, account number, description, debit, credit and remark. The
        /// description column gets what is left and has a floor. For example, with a width of 1000
        /// and an amount width of 96, the official layout gives 1000-78-96-96-96-220 = 414, and the
        /// analytical layout gives 1000-76-92-96-96-260 = 380.
        /// </summary>
        private float[] BuildColumnWidths(float width, bool analytical)
        {
            // A zero or negative amount width falls back to 96.
            float accountAmount = _journalAmountColumnWidth <= 0f ? 96f : _journalAmountColumnWidth;
            if (!analytical)
            {
                return new[]
                {
                    78f,
                    96f,
                    Math.Max(230f, width - 78f - 96f - accountAmount - accountAmount - 220f),
                    accountAmount,
                    accountAmount,
                    220f
                };
            }
            return new[]
            {
                76f,
                92f,
                Math.Max(210f, width - 76f - 92f - accountAmount - accountAmount - 260f),
                accountAmount,
                accountAmount,
                260f
            };
        }
        /// <summary>
        /// Draws the column heading line. Both branches add the same six captions; only the table's
        /// colours, height and font family depend on analytical.
        /// </summary>
        private void BuildTableHeader(DetailBand band, float width, bool analytical)
        {
            float[] widths = BuildColumnWidths(width, analytical);
            var table = new XRTable { LocationF = new PointF(0, 0), SizeF = new SizeF(width, analytical ? 30 : 28), BackColor = analytical ? Color.FromArgb(52, 73, 94) : Color.FromArgb(230, 230, 230), ForeColor = analytical ? Color.White : Color.Black, Borders = DevExpress.XtraPrinting.BorderSide.All, BorderWidth = 1, Font = new DevExpress.Drawing.DXFont(analytical ? ReportStyleHelper.Font_Normal : ReportStyleHelper.Font_Bold, 8.2f, DevExpress.Drawing.DXFontStyle.Bold), TextAlignment = TextAlignment.MiddleCenter };
            var row = new XRTableRow { HeightF = analytical ? 30 : 28 };
            if (analytical)
            {
                row.Cells.Add(new XRTableCell { Text = ReportStyleHelper.Date, WidthF = widths[0] });
                row.Cells.Add(new XRTableCell { Text = ReportStyleHelper.AccNumber, WidthF = widths[1] });
                row.Cells.Add(new XRTableCell { Text = ReportStyleHelper.ColAccName, WidthF = widths[2] });
                row.Cells.Add(new XRTableCell { Text = ReportStyleHelper.Debit, WidthF = widths[3] });
                row.Cells.Add(new XRTableCell { Text = ReportStyleHelper.Credit, WidthF = widths[4] });
                row.Cells.Add(new XRTableCell { Text = ReportStyleHelper.Remark, WidthF = widths[5] });
            }
            else
            {
                row.Cells.Add(new XRTableCell { Text = ReportStyleHelper.Date, WidthF = widths[0] });
                row.Cells.Add(new XRTableCell { Text = ReportStyleHelper.AccNumber, WidthF = widths[1] });
                row.Cells.Add(new XRTableCell { Text = ReportStyleHelper.ColAccName, WidthF = widths[2] });
                row.Cells.Add(new XRTableCell { Text = ReportStyleHelper.Debit, WidthF = widths[3] });
                row.Cells.Add(new XRTableCell { Text = ReportStyleHelper.Credit, WidthF = widths[4] });
                row.Cells.Add(new XRTableCell { Text = ReportStyleHelper.Remark, WidthF = widths[5] });
            }
            // ReverseRow runs before the row is added and ReverseTable after, so the cell indexes
            // ReverseRow tests still follow the order the cells were added in.
            ReverseRow(row, analytical, true);
            table.Rows.Add(row);
            ReverseTable(table);
            band.Controls.Add(table);
        }
        /// <summary>
        /// Draws one entry line from the flattened row. The remark column shows the note joined
        /// with the cost center through FormatAnalyticalAccountDisplay.
        /// </summary>
        private void BuildDataRow(DetailBand band, DataRowView current, float width, bool analytical)
        {
            float[] widths = BuildColumnWidths(width, analytical);
            var table = new XRTable { LocationF = new PointF(0, 0), SizeF = new SizeF(width, analytical ? 28 : 26), Borders = DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom, BorderWidth = 0.7f, BorderColor = Color.LightGray, Font = new DevExpress.Drawing.DXFont(analytical ? ReportStyleHelper.Font_Normal : ReportStyleHelper.Font_Bold, 8.1f), TextAlignment = TextAlignment.MiddleCenter };
            var row = new XRTableRow { HeightF = analytical ? 28 : 26 };
            if (analytical)
            {
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_date"]) ?? string.Empty, WidthF = widths[0], TextAlignment = TextAlignment.MiddleCenter });
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_account_no"]) ?? string.Empty, WidthF = widths[1], TextAlignment = TextAlignment.MiddleCenter });
                // The padding and no-wrap settings given here are replaced by ReverseRow, which
                // makes this cell and the remark cell grow and wrap because the row is not bold.
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_account_name"]) ?? string.Empty, WidthF = widths[2], TextAlignment = TextAlignment.MiddleRight, Multiline = false, WordWrap = false, CanGrow = false, Padding = new PaddingInfo(2,8,2,2) });
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_line_debit"]) ?? string.Empty, WidthF = widths[3], TextAlignment = TextAlignment.MiddleRight, Padding = new PaddingInfo(2,8,2,2) });
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_line_credit"]) ?? string.Empty, WidthF = widths[4], TextAlignment = TextAlignment.MiddleRight, Padding = new PaddingInfo(2,8,2,2) });
                row.Cells.Add(new XRTableCell { Text = FormatAnalyticalAccountDisplay(current), WidthF = widths[5], TextAlignment = TextAlignment.MiddleRight, Multiline = false, WordWrap = false, CanGrow = false, Padding = new PaddingInfo(2,8,2,2) });
            }
            else
            {
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_date"]) ?? string.Empty, WidthF = widths[0], TextAlignment = TextAlignment.MiddleCenter });
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_account_no"]) ?? string.Empty, WidthF = widths[1], TextAlignment = TextAlignment.MiddleCenter });
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_account_name"]) ?? string.Empty, WidthF = widths[2], TextAlignment = TextAlignment.MiddleRight, Multiline = false, WordWrap = false, CanGrow = false, Padding = new PaddingInfo(2,8,2,2) });
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_line_debit"]) ?? string.Empty, WidthF = widths[3], TextAlignment = TextAlignment.MiddleRight, Padding = new PaddingInfo(2,8,2,2) });
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_line_credit"]) ?? string.Empty, WidthF = widths[4], TextAlignment = TextAlignment.MiddleRight, Padding = new PaddingInfo(2,8,2,2) });
                row.Cells.Add(new XRTableCell { Text = FormatAnalyticalAccountDisplay(current), WidthF = widths[5], TextAlignment = TextAlignment.MiddleRight, Multiline = false, WordWrap = false, CanGrow = false, Padding = new PaddingInfo(2,8,2,2) });
            }
            // Passing bold as false leaves the cells in regular weight and lets the description
            // and remark cells wrap.
            ReverseRow(row, analytical, false);
            table.Rows.Add(row);
            ReverseTable(table);
            band.Controls.Add(table);
        }
        /// <summary>
        /// Draws a head's total line. The description column shows the sort amount, while the debit
        /// and credit columns show the head totals copied into this row.
        /// </summary>
        private void BuildTotalRow(DetailBand band, DataRowView current, float width, bool analytical)
        {
            float[] widths = BuildColumnWidths(width, analytical);
            var table = new XRTable { LocationF = new PointF(0, 0), SizeF = new SizeF(width, analytical ? 30 : 28), Borders = DevExpress.XtraPrinting.BorderSide.All, BorderWidth = 1, BorderColor = analytical ? Color.FromArgb(31, 78, 121) : Color.Gray, BackColor = analytical ? Color.FromArgb(221, 235, 247) : Color.FromArgb(245, 245, 245), Font = new DevExpress.Drawing.DXFont(analytical ? ReportStyleHelper.Font_Normal : ReportStyleHelper.Font_Bold, 8.2f, DevExpress.Drawing.DXFontStyle.Bold), TextAlignment = TextAlignment.MiddleCenter };
            var row = new XRTableRow { HeightF = analytical ? 30 : 28 };
            decimal headerDebit = current[ReportStyleHelper.HeaderDebitSortColumn] == DBNull.Value ? 0m : Convert.ToDecimal(current[ReportStyleHelper.HeaderDebitSortColumn]);
            // A zero amount prints the HeaderZero text. Any other amount prints DebitMarker
            // followed by FormatMoney, so 250.5 becomes the marker followed by 250.5 in
            // MoneyFormat.
            string headerAmount = headerDebit == 0m ? ReportStyleHelper.HeaderZero : ReportStyleHelper.DebitMarker + FormatMoney(headerDebit);
            if (analytical)
            {
                row.Cells.Add(new XRTableCell { Text = string.Empty, WidthF = widths[0] });
                row.Cells.Add(new XRTableCell { Text = string.Empty, WidthF = widths[1] });
                row.Cells.Add(new XRTableCell { Text = headerAmount, WidthF = widths[2], TextAlignment = TextAlignment.MiddleRight, Padding = new PaddingInfo(6,6,2,2) });
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_debit"]) ?? string.Empty, WidthF = widths[3], TextAlignment = TextAlignment.MiddleRight, Padding = new PaddingInfo(2,8,2,2) });
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_credit"]) ?? string.Empty, WidthF = widths[4], TextAlignment = TextAlignment.MiddleRight, Padding = new PaddingInfo(2,8,2,2) });
                row.Cells.Add(new XRTableCell { Text = string.Empty, WidthF = widths[5] });
            }
            else
            {
                row.Cells.Add(new XRTableCell { Text = string.Empty, WidthF = widths[0] });
                row.Cells.Add(new XRTableCell { Text = string.Empty, WidthF = widths[1] });
                row.Cells.Add(new XRTableCell { Text = headerAmount, WidthF = widths[2], TextAlignment = TextAlignment.MiddleRight, Padding = new PaddingInfo(6,6,2,2) });
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_debit"]) ?? string.Empty, WidthF = widths[3], TextAlignment = TextAlignment.MiddleRight, Padding = new PaddingInfo(2,8,2,2) });
                row.Cells.Add(new XRTableCell { Text = Convert.ToString(current["str_credit"]) ?? string.Empty, WidthF = widths[4], TextAlignment = TextAlignment.MiddleRight, Padding = new PaddingInfo(2,8,2,2) });
                row.Cells.Add(new XRTableCell { Text = string.Empty, WidthF = widths[5] });
            }
            // Although the table asks for a bold font, ReverseRow with bold set to false resets
            // every cell to regular weight and lets cells 2 and 5 wrap.
            ReverseRow(row, analytical, false);
            table.Rows.Add(row);
            ReverseTable(table);
            band.Controls.Add(table);
        }
        /// <summary>
        /// Draws the head as one full-width label instead of a table. It joins the label constants
        /// and the row's number, date, descriptions, debit, credit and sort amount in a fixed
        /// order. The label cannot grow or wrap, so long text is cut to one line.
        /// </summary>
        private void BuildHeaderRow(DetailBand band, DataRowView current, float width, bool analytical)
        {
            decimal total = current[ReportStyleHelper.HeaderDebitSortColumn] == DBNull.Value ? 0m : Convert.ToDecimal(current[ReportStyleHelper.HeaderDebitSortColumn]);
            // A zero sort amount prints TotalZero; any other amount prints DebitMarker followed by
            // the formatted amount.
            string text = total == 0m ? ReportStyleHelper.TotalZero : ReportStyleHelper.DebitMarker + FormatMoney(total);
            var label = new XRLabel { BoundsF = new RectangleF(0f, 0f, width, analytical ? 32f : 30f), Font = new DevExpress.Drawing.DXFont(analytical ? ReportStyleHelper.Font_Normal : ReportStyleHelper.Font_Bold, 8.4f, DevExpress.Drawing.DXFontStyle.Bold), CanGrow = false, Multiline = false, WordWrap = false, BackColor = Color.FromArgb(221, 235, 247), ForeColor = Color.FromArgb(31, 78, 121), Borders = DevExpress.XtraPrinting.BorderSide.All, BorderWidth = 1, Padding = new PaddingInfo(6,6,2,2), TextAlignment = TextAlignment.MiddleRight, Text = ReportStyleHelper.DocumentLabel + Convert.ToString(current["str_number"]) + ReportStyleHelper.DateLabel + Convert.ToString(current["str_date"]) + ReportStyleHelper.BalanceLabel + Convert.ToString(current["str_desc"]) + ReportStyleHelper.DetailsLabel + Convert.ToString(current["str_add_desc"]) + ReportStyleHelper.ChequeNoLabel + Convert.ToString(current["str_debit"]) + ReportStyleHelper.ChequeBelongsLabel + Convert.ToString(current["str_credit"]) + ReportStyleHelper.TotalLabel + text };
            band.Controls.Add(label);
        }
        /// <summary>
        /// Combines the note and cost center for the remark column. A blank or missing cost center
        /// returns the note alone. If both are present, the result is note, then TotalLabel, then
        /// cost center; for example "Rent" and "Admin" give "Rent" + TotalLabel + "Admin". If only
        /// the cost center is present, it is returned alone.
        /// </summary>
        private static string FormatAnalyticalAccountDisplay(DataRowView current)
        {
            string noteText = Convert.ToString(current["str_note"]) ?? string.Empty;
            string analyticalText;
            // Rows from a source without a cost center column reach here too, so the column is
            // checked before it is read.
            if (!current.Row.Table.Columns.Contains("str_cost_center_name"))
            {
                analyticalText = string.Empty;
            }
            else
            {
                analyticalText = Convert.ToString(current["str_cost_center_name"]) ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(analyticalText))
                return noteText;
            if (!string.IsNullOrWhiteSpace(noteText))
                return noteText + ReportStyleHelper.TotalLabel + analyticalText;
            return analyticalText;
        }
        /// <summary>
        /// Turns an amount into display text. Null, DBNull or unparseable input gives an empty
        /// string, and zero gives the configured zero text. Whole values use IntegerFormat and
        /// fractional ones use MoneyFormat: 1500m takes the integer format and 12.5m the money
        /// format.
        /// </summary>
        private string FormatMoney(object value)
        {
            if (value == null || value == DBNull.Value)
                return string.Empty;
            decimal parsed;
            // Decimals are used as they are. Any other value is turned into invariant text and
            // parsed with NumberStyles.Any, so a string such as "1,250.75" parses.
            if (value is decimal decimalValue)
                parsed = decimalValue;
            else if (!decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
                return string.Empty;
            if (parsed == 0m)
                return MelroliaConfiguration.ZeroMoneyText;
            // Truncate equals the value only when there is no fractional part. This is what
            // chooses the integer format over the money format.
            if (decimal.Truncate(parsed) == parsed)
                return parsed.ToString(MelroliaConfiguration.IntegerFormat);
            return parsed.ToString(MelroliaConfiguration.MoneyFormat);
        }
        /// <summary>
        /// Applies the final per-cell styling after the cells are built and overrides the font,
        /// padding and wrapping set earlier. Cells 2 and 5 (description and remark) may grow and
        /// wrap only in non-bold rows. Right-to-left applies to every cell in bold rows but only to
        /// those two cells otherwise, so dates, numbers and amounts keep left-to-right order.
        /// </summary>
        private void ReverseRow(XRTableRow row, bool analytical, bool bold)
        {
            if (row == null) return;
            for (int i = 0; i < row.Cells.Count; i++)
            {
                var cell = row.Cells[i];
                if (cell == null) continue;
                bool isAnalyticalCell = !bold && (i == 2 || i == 5);
                cell.CanGrow = isAnalyticalCell;
                cell.Multiline = isAnalyticalCell;
                cell.WordWrap = isAnalyticalCell;
                cell.RightToLeft = bold || isAnalyticalCell ? DevExpress.XtraReports.UI.RightToLeft.Yes : DevExpress.XtraReports.UI.RightToLeft.No;
                // Every cell's padding is replaced by 3,3,1,1, whatever padding the row builders
                // gave it.
                cell.Padding = new PaddingInfo(3, 3, 1, 1);
                // The font is always Font_Normal here, so the bold font family chosen for official
                // tables does not reach the cells. Size 8.2 bold marks the heading line and 8.1
                // regular marks the other lines.
                cell.Font = new DevExpress.Drawing.DXFont(ReportStyleHelper.Font_Normal, bold ? 8.2f : 8.1f, bold ? DevExpress.Drawing.DXFontStyle.Bold : DevExpress.Drawing.DXFontStyle.Regular);
                // Setting UseTextAlignment keeps each cell's own alignment in force over the
                // table's centred alignment.
                cell.StylePriority.UseTextAlignment = true;
            }
        }
        /// <summary>
        /// Estimates the amount column width as 18 plus 6.1 per character of the longest formatted
        /// amount in any of the five amount columns, then clamps it between the minimum and
        /// maximum. With limits of 92 and 132, a 12-character amount gives 91.2 and is raised to
        /// 92, 16 characters give 115.6, and 19 characters give 133.9 and are cut to 132.
        /// </summary>
        private float CalculateJournalAmountColumnWidth(DataTable table, float minimumWidth, float maximumWidth)
        {
            int longestText = 0;
            string[] amountColumns =
            {
                "str_line_debit",
                "str_line_credit",
                "str_debit",
                "str_credit",
                "str_header_debit"
            };
            // A null table or an absent column adds nothing, so the width falls back to the
            // minimum.
            if (table != null)
            {
                foreach (string column in amountColumns)
                {
                    if (!table.Columns.Contains(column))
                        continue;
                    foreach (DataRow row in table.Rows)
                    {
                        string text = Convert.ToString(row[column]) ?? string.Empty;
                        if (text.Length > longestText)
                            longestText = text.Length;
                    }
                }
            }
            float estimatedWidth = 18f + (longestText * 6.1f);
            if (estimatedWidth < minimumWidth)
                estimatedWidth = minimumWidth;
            if (estimatedWidth > maximumWidth)
                estimatedWidth = maximumWidth;
            return estimatedWidth;
        }
        /// <summary>
        /// The grid layout uses the shared analytical header style with the journal book title and
        /// the request's subtitle.
        /// </summary>
        private ReportHeaderBand BuildHeader(float width)
        {
            return MelroliaAnalyticalReportStyle.BuildHeader(
                width,
                RalveDor.Classes.MelroliaProductIdentity.JournalBookTitle,
                _request.SubTitle,
                null,
                true);
        }
        private ReportHeaderBand BuildHeaderOfficial(float width)
        {
            return BuildHeaderCommon(width, RalveDor.Classes.MelroliaProductIdentity.JournalBookTitle, _request.SubTitle);
        }
        /// <summary>
        /// Builds the official header: company name, title and subtitle stacked at y 4, 28 and 58,
        /// with a rule at 86 inside a 106-high band. The labels are centred across the full width.
        /// </summary>
        private ReportHeaderBand BuildHeaderCommon(float width, string mainTitle, string subTitle)
        {
            var band = new ReportHeaderBand { HeightF = 106f, KeepTogether = true };
            // A null, empty or whitespace company name in the request falls back to the configured
            // company identity name.
            string companyName = (_request.CompanyName ?? string.Empty).Trim();
            if (String.IsNullOrWhiteSpace(companyName))
                companyName = RalveDor.Classes.MelroliaCompanyIdentity.Name;
            band.Controls.Add(new XRLabel() { LocationF = new PointF(0,4), SizeF = new SizeF(width,20), Font = new DevExpress.Drawing.DXFont(ReportStyleHelper.Font_Normal, 10.5f, DevExpress.Drawing.DXFontStyle.Bold), TextAlignment = TextAlignment.MiddleCenter, Text = companyName });
            band.Controls.Add(new XRLabel() { LocationF = new PointF(0,28), SizeF = new SizeF(width,28), Font = new DevExpress.Drawing.DXFont(ReportStyleHelper.Font_Normal, 14f, DevExpress.Drawing.DXFontStyle.Bold), TextAlignment = TextAlignment.MiddleCenter, Text = mainTitle ?? string.Empty });
            band.Controls.Add(new XRLabel() { LocationF = new PointF(0,58), SizeF = new SizeF(width,18), Font = new DevExpress.Drawing.DXFont(ReportStyleHelper.Font_Normal, 9f), TextAlignment = TextAlignment.MiddleCenter, Text = subTitle ?? string.Empty });
            band.Controls.Add(new XRLine() { LocationF = new PointF(0,86), SizeF = new SizeF(width,1), LineWidth = 2, ForeColor = Color.Black });
            return band;
        }
        private PageFooterBand BuildFooter(float width)
        {
            // The grid footer asks for non-official footer options, while the official footer uses
            // the overload that takes no options.
            return MelroliaReportFooter.Build(width, new MelroliaReportFooter.FooterOptions { IsOfficial = false });
        }
        private PageFooterBand BuildFooterOfficial(float width)
        {
            return MelroliaReportFooter.Build(width);
        }
        /// <summary>
        /// Hands the table to the shared layout helper. It is called only after the row has been
        /// added, so the helper sees the finished cells.
        /// </summary>
        private void ReverseTable(XRTable table)
        {
            RalveDor.Classes.ArabicReportLayoutHelper.ReverseTable(table);
        }
    }
}
