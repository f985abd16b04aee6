/*
 * Builds a trial-balance report from a source DataTable in one of two layouts picked by the
 * request's IsOfficial flag: a landscape analytical sheet with opening and period debit and credit
 * columns, or a portrait official statement with period columns only. Each path first copies rows
 * into a string-typed ReportData table and drops ordinary accounts whose four amounts all format
 * to the dash. Its Arabic column names serve as both header captions and cell bindings. Column
 * widths come from fractions of the printable width, bands are added in order, and
 * FinancialPackageService finishes the report; a per-row BeforePrint handler restyles total lines.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using RalveDor.AppForms;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

namespace RalveDor.AppReports.Builders
{
    /// <summary>
    /// طلب طباعة ميزان المراجعة.
    /// </summary>
    public sealed class TrialBalancePrintRequest : StatementPrintRequest
    {
        /// <summary>
        /// Stores every value as given with no checks. CostCenterText and PostClosing appear only
        /// in the analytical header, while the fiscal year and both dates appear in both headers,
        /// with the dates passed through DaqiqFormats.FormatDate.
        /// </summary>
        public TrialBalancePrintRequest(StatementPrintTemplate template, string fiscalYearText, bool postClosing, string costCenterText, DateTime dateFrom, DateTime dateTo, string companyName)
            : base(template, companyName)
        {
            FiscalYearText = fiscalYearText;
            PostClosing = postClosing;
            CostCenterText = costCenterText;
            DateFrom = dateFrom;
            DateTo = dateTo;
        }

        public string FiscalYearText { get; }
        public bool PostClosing { get; }
        public string CostCenterText { get; }
        public DateTime DateFrom { get; }
        public DateTime DateTo { get; }
    }

    /// <summary>
    /// بناء تقرير ميزان المراجعة.
    /// </summary>
    public sealed partial class TrialBalanceStatementReportBuilder
    {
        /// <summary>The report face (the one the other builders here write out) and the mark printed for a zero amount.</summary>
        private const string ReportFont = "Tajawal";
        private const string AmountDash = "-";
        /// <summary>Hidden title and statement tag: each returns its own name.</summary>
        private const string ReportTitle = nameof(ReportTitle);
        private const string RecordType = nameof(RecordType);
        /// <summary>
        /// Set once in the constructor and read by the header builders; the choice of layout comes
        /// from its inherited IsOfficial flag.
        /// </summary>
        private readonly TrialBalancePrintRequest _request;

        /// <summary>
        /// Private, so reports are made only through Build; a null request fails here with
        /// ArgumentNullException before any layout work starts.
        /// </summary>
        private TrialBalanceStatementReportBuilder(TrialBalancePrintRequest request)
        {
            _request = request ?? throw new ArgumentNullException(nameof(request));
        }

        /// <summary>
        /// البناء الأساسي.
        /// </summary>
        public static XtraReport Build(DataTable sourceData, TrialBalancePrintRequest request)
        {
            // A new builder per call ties each report to its own request, and since the instance
            // holds no other state, nothing carries over between builds.
            var builder = new TrialBalanceStatementReportBuilder(request);
            // IsOfficial true gives the portrait five-column statement; false gives the landscape
            // seven-column analytical sheet.
            return builder._request.IsOfficial ? builder.BuildOfficial(sourceData) : builder.BuildAnalytical(sourceData);
        }

        /// <summary>
        /// Reads OpeningDebit, OpeningCredit, MovementDebit, MovementCredit, AccountNo, AccountName
        /// and ClosingBalance by name, so a source missing any of them throws on its first row,
        /// while an empty source just yields an empty table. IsTotal alone is optional, and every
        /// output column except IsTotal is a string, so amounts reach the report already formatted.
        /// </summary>
        private DataTable BuildAnalyticalReportData(DataTable sourceData)
        {
            DataTable report = new DataTable("ReportData");
            report.Columns.Add("رقم الحساب", typeof(string));
            report.Columns.Add("اسم الحساب", typeof(string));
            report.Columns.Add("مدين بداية المدة", typeof(string));
            report.Columns.Add("دائن بداية المدة", typeof(string));
            report.Columns.Add("مدين خلال الفترة", typeof(string));
            report.Columns.Add("دائن خلال الفترة", typeof(string));
            report.Columns.Add("الرصيد النهائي", typeof(string));
            // Carried through for the detail band's BeforePrint handler, which reads it per row to
            // switch to total styling; no visible cell binds it.
            report.Columns.Add("IsTotal", typeof(bool));

            foreach (DataRow sourceRow in sourceData.Rows)
            {
                // A missing IsTotal column or a DBNull value both count as an ordinary account
                // row, so sources without total lines still work.
                bool isTotal = sourceRow.Table.Columns.Contains("IsTotal") && sourceRow["IsTotal"] != DBNull.Value && Convert.ToBoolean(sourceRow["IsTotal"]);
                string openingDebit = FormatStatementAmount(sourceRow["OpeningDebit"]);
                string openingCredit = FormatStatementAmount(sourceRow["OpeningCredit"]);
                string movementDebit = FormatStatementAmount(sourceRow["MovementDebit"]);
                string movementCredit = FormatStatementAmount(sourceRow["MovementCredit"]);

                // الصفوف غير الإجمالية ذات الأرصدة الصفرية في كل الخانات تُحذف، ونُبقي فقط الحسابات ذات الحركة.
                if (!isTotal && openingDebit == AmountDash && openingCredit == AmountDash && movementDebit == AmountDash && movementCredit == AmountDash)
                {
                    // Example: opening debit 0, opening credit DBNull and movements 0 and 0 all
                    // become the dash, so the account is left out, whereas a total row with the
                    // same values is kept.
                    continue;
                }

                DataRow row = report.NewRow();
                row["رقم الحساب"] = Convert.ToString(sourceRow["AccountNo"]);
                row["اسم الحساب"] = Convert.ToString(sourceRow["AccountName"]);
                row["مدين بداية المدة"] = openingDebit;
                row["دائن بداية المدة"] = openingCredit;
                row["مدين خلال الفترة"] = movementDebit;
                row["دائن خلال الفترة"] = movementCredit;
                // The closing balance skips FormatStatementAmount and goes through
                // Convert.ToString, so a zero is not turned into the dash, DBNull becomes an empty
                // string, and it plays no part in the filter above.
                row["الرصيد النهائي"] = Convert.ToString(sourceRow["ClosingBalance"]);
                row["IsTotal"] = isTotal;
                report.Rows.Add(row);
            }

            return report;
        }

        /// <summary>
        /// Same copy and filter as the analytical table, but the output has no opening columns,
        /// matching the five columns of the official layout.
        /// </summary>
        private DataTable BuildStatementReportData(DataTable sourceData)
        {
            DataTable report = new DataTable("ReportData");
            report.Columns.Add("رقم الحساب", typeof(string));
            report.Columns.Add("اسم الحساب", typeof(string));
            report.Columns.Add("مدين خلال الفترة", typeof(string));
            report.Columns.Add("دائن خلال الفترة", typeof(string));
            report.Columns.Add("الرصيد النهائي", typeof(string));
            report.Columns.Add("IsTotal", typeof(bool));

            foreach (DataRow sourceRow in sourceData.Rows)
            {
                bool isTotal = sourceRow.Table.Columns.Contains("IsTotal") && sourceRow["IsTotal"] != DBNull.Value && Convert.ToBoolean(sourceRow["IsTotal"]);
                string movementDebit = FormatStatementAmount(sourceRow["MovementDebit"]);
                string movementCredit = FormatStatementAmount(sourceRow["MovementCredit"]);

                // Formatted only to feed the filter below. Because this table has no opening
                // columns, a kept row with an opening balance and no movement prints dashes in
                // both period cells and shows only its closing balance.
                string openingDebit = FormatStatementAmount(sourceRow["OpeningDebit"]);
                string openingCredit = FormatStatementAmount(sourceRow["OpeningCredit"]);

                // Opening and period amounts decide here, as in the analytical report. An
                // account with an opening balance but no movement is kept in this statement.
                if (!isTotal && openingDebit == AmountDash && openingCredit == AmountDash && movementDebit == AmountDash && movementCredit == AmountDash)
                {
                    continue;
                }

                DataRow row = report.NewRow();
                row["رقم الحساب"] = Convert.ToString(sourceRow["AccountNo"]);
                row["اسم الحساب"] = Convert.ToString(sourceRow["AccountName"]);
                row["مدين خلال الفترة"] = movementDebit;
                row["دائن خلال الفترة"] = movementCredit;
                row["الرصيد النهائي"] = Convert.ToString(sourceRow["ClosingBalance"]);
                row["IsTotal"] = isTotal;
                report.Rows.Add(row);
            }

            return report;
        }

        /// <summary>
        /// Hooks one BeforePrint handler that runs for each detail row and restyles every cell of
        /// the given table from that row's IsTotal value. Both branches assign font, background,
        /// borders and width every time, so a total row's look never carries over into the next
        /// ordinary row.
        /// </summary>
        private void ConfigureDynamicTotalRows(DetailBand band, XtraReport report, XRTable table, Font normalFont, Font totalFont, DevExpress.XtraPrinting.BorderSide normalBorders, DevExpress.XtraPrinting.BorderSide totalBorders, Color totalBackColor, float normalBorderWidth, float totalBorderWidth)
        {
            band.BeforePrint += (s, e) =>
            {
                bool isTotal = false;
                // Read from the report's current data row as it prints; null or DBNull leaves the
                // row styled as ordinary.
                object totalValue = report.GetCurrentColumnValue("IsTotal");
                if (totalValue != null && totalValue != DBNull.Value)
                {
                    isTotal = Convert.ToBoolean(totalValue);
                }

                foreach (XRTableRow row in table.Rows)
                {
                    foreach (XRTableCell cell in row.Cells)
                    {
                        // This replaces the per-cell font set in BuildNormalCell, so the fonts
                        // passed into this method are the ones that actually print.
                        cell.Font = isTotal ? totalFont : normalFont;
                        cell.BackColor = isTotal ? totalBackColor : Color.Transparent;
                        cell.Borders = isTotal ? totalBorders : normalBorders;
                        cell.BorderWidth = isTotal ? totalBorderWidth : normalBorderWidth;
                    }
                }
            };
        }

        /// <summary>
        /// Turns one raw amount into display text: null, DBNull and any value equal to zero give
        /// the dash, so 0, 0.00 and a missing value look alike and the row filters can compare
        /// against AmountDash. A value Convert.ToDecimal cannot read throws instead.
        /// </summary>
        private string FormatStatementAmount(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return AmountDash;
            }

            decimal amount = Convert.ToDecimal(value);
            // The decimal compare treats 0 and 0.000 alike; negative amounts are not dashed and go
            // on to FormatBase.
            if (amount == 0m)
            {
                return AmountDash;
            }

            // أرصدة الميزان تُعرض بدون كلمة «دائن/مدين» (تحديد الجهة فقط من خلال نوع الخانة الجدولية).
            return DaqiqMoneyPrint.FormatBase(amount);
        }

        /// <summary>
        /// Landscape A4 gives room for seven columns, and the whole report is laid out
        /// right-to-left.
        /// </summary>
        private XtraReport BuildAnalytical(DataTable sourceData)
        {
            XtraReport report = new XtraReport();
            report.Landscape = true;
            report.PaperKind = DXPaperKind.A4;
            report.Margins = new Margins(40, 40, 70, 70);
            report.RightToLeft = RightToLeft.Yes;

            // Printable width between the side margins; each fraction below is taken of this, and
            // the seven add to exactly 1.00 (0.10 + 0.25 + 4 × 0.11 + 0.21), so the table spans
            // the full width before reallocation.
            float pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            float[] columnWidths =
            {
                pageWidth * 0.10f,
                pageWidth * 0.25f,
                pageWidth * 0.11f,
                pageWidth * 0.11f,
                pageWidth * 0.11f,
                pageWidth * 0.11f,
                pageWidth * 0.21f
            };

            string[] columnNames = { "رقم الحساب", "اسم الحساب", "مدين بداية المدة", "دائن بداية المدة", "مدين خلال الفترة", "دائن خلال الفترة", "الرصيد النهائي" };
            // The field keys must stay in the same order as columnNames and the detail cells,
            // because the returned widths are used by index in both the page header and
            // BuildLedgerDetailBand.
            columnWidths = ArabicReportLayoutHelper.AllocateColumnWidths(new[] { "AccountNo", "AccountName", "OpeningDebit", "OpeningCredit", "MovementDebit", "MovementCredit", "ClosingBalance" }, columnWidths, pageWidth);

            // The data table is built before the bands and becomes the data source; DataMember
            // uses its name, ReportData.
            DataTable reportData = BuildAnalyticalReportData(sourceData);
            report.DataSource = reportData;
            report.DataMember = reportData.TableName;

            // Bands go in as report header, page header, detail and footer; the detail band is
            // given the report itself so its handler can read the current row.
            report.Bands.Add(BuildHeader(pageWidth));
            report.Bands.Add(BuildPageHeader(pageWidth, columnNames, columnWidths));
            report.Bands.Add(BuildLedgerDetailBand(report, pageWidth, columnWidths));
            report.Bands.Add(BuildFooter(pageWidth));
            // Called last, once every band is in place, with RecordType as the tag.
            FinancialPackageService.ApplyAnalyticalStandaloneSignaturesIfEnabled(report, RecordType);
            return report;
        }

        private XtraReport BuildOfficial(DataTable sourceData)
        {
            XtraReport report = new XtraReport();
            // Portrait A4 fits the five official columns; side margins are 45 here against 40 in
            // the analytical layout.
            report.Landscape = false;
            report.PaperKind = DXPaperKind.A4;
            report.Margins = new Margins(45, 45, 55, 55);
            report.RightToLeft = RightToLeft.Yes;

            float pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            // These fractions also total 1.00 (0.12 + 0.38 + 0.15 + 0.15 + 0.20), giving the
            // account name the widest share.
            float[] columnWidths =
            {
                pageWidth * 0.12f,
                pageWidth * 0.38f,
                pageWidth * 0.15f,
                pageWidth * 0.15f,
                pageWidth * 0.20f
            };

            string[] columnNames = { "رقم الحساب", "اسم الحساب", "مدين خلال الفترة", "دائن خلال الفترة", "الرصيد النهائي" };
            // Same index alignment rule as the analytical path, here across five entries used by
            // BuildOfficialPageHeader and BuildOfficialLedgerDetailBand.
            columnWidths = ArabicReportLayoutHelper.AllocateColumnWidths(new[] { "AccountNo", "AccountName", "MovementDebit", "MovementCredit", "ClosingBalance" }, columnWidths, pageWidth);

            DataTable reportData = BuildStatementReportData(sourceData);
            report.DataSource = reportData;
            report.DataMember = reportData.TableName;

            report.Bands.Add(BuildOfficialHeader(pageWidth));
            report.Bands.Add(BuildOfficialPageHeader(pageWidth, columnNames, columnWidths));
            report.Bands.Add(BuildOfficialLedgerDetailBand(report, pageWidth, columnWidths));
            report.Bands.Add(BuildOfficialFooter(pageWidth));
            // Where the analytical path applies signatures, this path applies statement chrome;
            // both receive RecordType.
            FinancialPackageService.ApplyOfficialStatementChrome(report, RecordType);
            return report;
        }

        private ReportHeaderBand BuildHeader(float pageWidth)
        {
            // Joins four parts with vertical bars: fiscal year, the date range, a period label
            // where PostClosing true picks one wording and false the other, and the cost center
            // text as given.
            string subtitle = $"السنة المالية: {_request.FiscalYearText} | من {DaqiqFormats.FormatDate(_request.DateFrom)} إلى {DaqiqFormats.FormatDate(_request.DateTo)} | الفترة: {(_request.PostClosing ? "ترحيلي" : "غير ترحيلي")} | مركز التكلفة: {_request.CostCenterText}";
            return DaqiqAnalyticalReportStyle.BuildHeader(pageWidth, ReportTitle, subtitle, _request.CompanyName);
        }

        private ReportHeaderBand BuildOfficialHeader(float pageWidth)
        {
            // The official subtitle keeps only the year and dates, and the rounding note from
            // FinancialPackageService is passed as a separate argument.
            string subtitle = $"السنة المالية: {_request.FiscalYearText} | من {DaqiqFormats.FormatDate(_request.DateFrom)} إلى {DaqiqFormats.FormatDate(_request.DateTo)}";
            return DaqiqAnalyticalReportStyle.BuildOfficialHeader(pageWidth, ReportTitle, subtitle, FinancialPackageService.BuildIas151RoundingSubtitle(), _request.CompanyName);
        }

        /// <summary>
        /// Captions are the Arabic column names themselves, which keeps them identical to the field
        /// names bound in the detail row.
        /// </summary>
        private PageHeaderBand BuildPageHeader(float pageWidth, string[] columnNames, float[] columnWidths)
        {
            PageHeaderBand band = new PageHeaderBand { HeightF = 36f };
            XRTable table = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new SizeF(pageWidth, 32f),
                Padding = new PaddingInfo(6, 6, 2, 2),
                TextAlignment = TextAlignment.MiddleCenter
            };

            XRTableRow row = new XRTableRow { HeightF = 32f };
            for (int index = 0; index < columnNames.Length; index++)
            {
                // Only the exact account-name caption, matched with an ordinal compare, is
                // left-aligned; every other header cell is centered.
                bool textField = string.Equals(columnNames[index], "اسم الحساب", StringComparison.Ordinal);
                row.Cells.Add(new XRTableCell
                {
                    Text = columnNames[index],
                    WidthF = columnWidths[index],
                    RightToLeft = RightToLeft.Yes,
                    Padding = new PaddingInfo(6, 6, 3, 3),
                    TextAlignment = textField ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter
                });
            }

            table.Rows.Add(row);
            // Shared analytical header styling is applied with 9.5 as the size argument.
            DaqiqAnalyticalReportStyle.ApplyHeaderTable(table, 9.5f);
            // The reversal comes after styling, and the same reversal runs on the detail table, so
            // header and data columns stay in matching order.
            ReverseTableCells(table);
            band.Controls.Add(table);
            return band;
        }

        private PageHeaderBand BuildOfficialPageHeader(float pageWidth, string[] columnNames, float[] columnWidths)
        {
            // The official header sets its own look instead of the shared style: bold 10.5
            // Tajawal, a single bottom rule and wrapping captions in a 38-high row inside a
            // 42-high band.
            PageHeaderBand band = new PageHeaderBand { HeightF = 42f };
            XRTable table = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new SizeF(pageWidth, 38f),
                Borders = DevExpress.XtraPrinting.BorderSide.Bottom,
                BorderWidth = 1f,
                Font = new Font(ReportFont, 10.5f, System.Drawing.FontStyle.Bold),
                Padding = new PaddingInfo(6, 6, 3, 3),
                TextAlignment = TextAlignment.MiddleCenter
            };

            XRTableRow row = new XRTableRow { HeightF = 38f };
            for (int index = 0; index < columnNames.Length; index++)
            {
                bool textField = string.Equals(columnNames[index], "اسم الحساب", StringComparison.Ordinal);
                row.Cells.Add(new XRTableCell
                {
                    Text = columnNames[index],
                    WidthF = columnWidths[index],
                    RightToLeft = RightToLeft.Yes,
                    Multiline = true,
                    WordWrap = true,
                    Padding = new PaddingInfo(6, 6, 3, 3),
                    TextAlignment = textField ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter
                });
            }

            table.Rows.Add(row);
            ReverseTableCells(table);
            band.Controls.Add(table);
            return band;
        }

        private DetailBand BuildLedgerDetailBand(XtraReport report, float pageWidth, float[] columnWidths)
        {
            // KeepTogether keeps a row from splitting across pages; the cells below take
            // columnWidths indexes 0 to 6 and must follow the column-name order.
            DetailBand band = new DetailBand { HeightF = 26f, KeepTogether = true };
            XRTable table = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new SizeF(pageWidth, 26f),
                Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                BorderColor = System.Drawing.Color.LightGray,
                BorderWidth = 0.7f,
                Font = new Font(ReportFont, 9f),
                Padding = new PaddingInfo(6, 6, 2, 2)
            };

            XRTableRow row = new XRTableRow { HeightF = 26f };
            row.Cells.Add(BuildNormalCell("رقم الحساب", columnWidths[0], TextAlignment.MiddleCenter));
            row.Cells.Add(BuildNormalCell("اسم الحساب", columnWidths[1], TextAlignment.MiddleLeft));
            row.Cells.Add(BuildNormalCell("مدين بداية المدة", columnWidths[2], TextAlignment.MiddleRight));
            row.Cells.Add(BuildNormalCell("دائن بداية المدة", columnWidths[3], TextAlignment.MiddleRight));
            row.Cells.Add(BuildNormalCell("مدين خلال الفترة", columnWidths[4], TextAlignment.MiddleRight));
            row.Cells.Add(BuildNormalCell("دائن خلال الفترة", columnWidths[5], TextAlignment.MiddleRight));
            row.Cells.Add(BuildNormalCell("الرصيد النهائي", columnWidths[6], TextAlignment.MiddleCenter));
            table.Rows.Add(row);
            ReverseTableCells(table);
            band.Controls.Add(table);

            // Ordinary and total rows share the side and bottom borders here; totals differ by a
            // bold font, the TotalBack fill and a border width of 1 against 0.7.
            ConfigureDynamicTotalRows(
                band,
                report,
                table,
                new Font(ReportFont, 9f, System.Drawing.FontStyle.Regular),
                new Font(ReportFont, 9f, System.Drawing.FontStyle.Bold),
                DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom,
                DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom,
                DaqiqAnalyticalReportStyle.TotalBack,
                0.7f,
                1f
            );

            return band;
        }

        private DetailBand BuildOfficialLedgerDetailBand(XtraReport report, float pageWidth, float[] columnWidths)
        {
            // Official rows are borderless and 28 high, with a 10-size font and tighter padding
            // than the analytical band.
            DetailBand band = new DetailBand { HeightF = 28f, KeepTogether = true };
            XRTable table = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new SizeF(pageWidth, 28f),
                Borders = DevExpress.XtraPrinting.BorderSide.None,
                Font = new Font(ReportFont, 10f),
                Padding = new PaddingInfo(2, 2, 1, 1)
            };

            XRTableRow row = new XRTableRow { HeightF = 28f };
            row.Cells.Add(BuildNormalCell("رقم الحساب", columnWidths[0], TextAlignment.MiddleCenter));
            row.Cells.Add(BuildNormalCell("اسم الحساب", columnWidths[1], TextAlignment.MiddleLeft));
            row.Cells.Add(BuildNormalCell("مدين خلال الفترة", columnWidths[2], TextAlignment.MiddleRight));
            row.Cells.Add(BuildNormalCell("دائن خلال الفترة", columnWidths[3], TextAlignment.MiddleRight));
            row.Cells.Add(BuildNormalCell("الرصيد النهائي", columnWidths[4], TextAlignment.MiddleCenter));
            table.Rows.Add(row);
            ReverseTableCells(table);
            band.Controls.Add(table);

            // Ordinary official rows get no border and zero width, while total rows gain only a
            // bottom rule of 1.2 and a light gray fill of RGB 245, 245, 245.
            ConfigureDynamicTotalRows(
                band,
                report,
                table,
                new Font(ReportFont, 10f, System.Drawing.FontStyle.Regular),
                new Font(ReportFont, 10f, System.Drawing.FontStyle.Bold),
                DevExpress.XtraPrinting.BorderSide.None,
                DevExpress.XtraPrinting.BorderSide.Bottom,
                System.Drawing.Color.FromArgb(245, 245, 245),
                0f,
                1.2f
            );

            return band;
        }

        private PageFooterBand BuildFooter(float pageWidth)
        {
            // The analytical footer passes IsOfficial false explicitly; the official footer below
            // uses the default overload.
            return DaqiqReportFooter.Build(pageWidth, new DaqiqReportFooter.FooterOptions { IsOfficial = false });
        }

        private PageFooterBand BuildOfficialFooter(float pageWidth)
        {
            return DaqiqReportFooter.Build(pageWidth);
        }

        /// <summary>
        /// Builds one detail cell bound to a report column by its Arabic name. Text fields are
        /// left-aligned and wrap, other fields keep the requested alignment after
        /// NormalizeReportAlignment, and amount fields are also set not to wrap through
        /// ApplyAmountCellNoWrap.
        /// </summary>
        private XRTableCell BuildNormalCell(string fieldName, float width, TextAlignment alignment)
        {
            // A field the helper reports as both text and amount is handled as an amount here.
            bool textField = ArabicReportLayoutHelper.IsTextField(fieldName) && !ArabicReportLayoutHelper.IsAmountField(fieldName);
            XRTableCell cell = new XRTableCell
            {
                WidthF = width,
                TextAlignment = textField ? TextAlignment.MiddleLeft : ArabicReportLayoutHelper.NormalizeReportAlignment(fieldName, alignment),
                RightToLeft = RightToLeft.Yes,
                CanGrow = true,
                WordWrap = textField,
                Multiline = textField,
                Font = new Font(ReportFont, 9f),
                Padding = new PaddingInfo(6, 6, 2, 2)
            };
            if (ArabicReportLayoutHelper.IsAmountField(fieldName))
            {
                ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);
            }

            // The binding is evaluated at BeforePrint, so fieldName must match a column name of
            // the ReportData table exactly.
            cell.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[" + fieldName + "]"));
            return cell;
        }

        /// <summary>
        /// The single point through which header and detail tables pass to
        /// ArabicReportLayoutHelper.ReverseTable, so every table gets the same treatment.
        /// </summary>
        private void ReverseTableCells(XRTable table)
        {
            ArabicReportLayoutHelper.ReverseTable(table);
        }
    }
}
