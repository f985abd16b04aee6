/*
 * Builds a DevExpress XtraReport that prints a cost-center statement from a ledger DataTable.
 * There are two layouts: a landscape analytical one with ten columns and a portrait official one
 * with seven. CreateReport picks the layout. Each layout method derives column widths from the
 * printable width and copies the source rows into a string-only table through BuildReportTable. It
 * then stacks the report header, column header, detail, note and page footer bands in that order.
 * All amounts are rounded and formatted with one MoneyPrintFormat derived from every money value
 * in the source, and rows whose TransType marks an opening, profit-and-loss or closing summary are
 * laid out differently and highlighted by formatting rules.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using MelroliaBrandColor = System.Drawing.Color;
using MelroliaBrandFont = System.Drawing.Font;
using MelroliaBrandFontStyle = System.Drawing.FontStyle;
using RalveDor.AppReports.Common;
using RalveDor.Classes;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Each call to CreateReport builds a fresh report object from its arguments, and nothing from
    /// one call is kept for the next.
    /// </summary>
    public sealed class CostCenterStatementPrintExportService
    {
        /// <summary>
        /// Only Official changes the output, because CreateReport sends every other value,
        /// including None and Executive, to the analytical layout. Analytical is 1 and the
        /// following members count on from it, so Official is 2 and Executive is 3, while None is
        /// 0.
        /// </summary>
        public enum CostCenterPdfTemplate
        {
            Analytical = 1,
            Official,
            Executive,
            None = 0
        }

        private readonly CompanyInfo _companyInfo = new CompanyInfo();

        /// <summary>
        /// Throws ArgumentNullException on a null source before any layout work. costCenterName and
        /// the dates are only placed into header text and are not checked. A null name concatenates
        /// as empty, so the label prefix prints alone.
        /// </summary>
        public XtraReport CreateReport(DataTable source, string costCenterName, DateTime dateFrom, DateTime dateTo, CostCenterPdfTemplate template)
        {
            if (source == null) throw new ArgumentNullException("source");
            return template == CostCenterPdfTemplate.Official
                ? CreateOfficialReport(source, costCenterName, dateFrom, dateTo)
                : CreateAnalyticalReport(source, costCenterName, dateFrom, dateTo);
        }

        // ========================================
        // ✅ PDF تحليلي — أفقي
        // ========================================
        private XtraReport CreateAnalyticalReport(DataTable source, string costCenterName, DateTime df, DateTime dt)
        {
            // Margins take left, right, top and bottom in that order, so this page keeps 35 units
            // on each side, 65 at the top and 70 at the bottom.
            XtraReport report = new XtraReport
            {
                Landscape = true,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
                Margins = new System.Drawing.Printing.Margins(35, 35, 65, 70)
            };
            // Right-to-left is set on the report itself, and each band, table and cell below also
            // sets its own direction or alignment.
            report.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;

            // Every band and column size is derived from this width. For example, a landscape page
            // width of 1169 units gives 1169 - 35 - 35 = 1099, so the 0.21 share of the details
            // column is about 230.8 units.
            float printableWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;

            // 10 columns
            float[] w = new float[] {
                printableWidth * 0.08f, printableWidth * 0.09f, printableWidth * 0.09f,
                printableWidth * 0.21f, printableWidth * 0.09f, printableWidth * 0.09f,
                printableWidth * 0.09f, printableWidth * 0.09f, printableWidth * 0.10f,
                printableWidth * 0.07f
            };

            // Labels line up index for index with w and with the ten cells BuildDetailBand adds,
            // so a column change has to touch all three. The ten fractions in w add up to exactly
            // 1.0, so the table spans the whole printable width.
            string[] hl = new string[] {
                global::App.AppSettings2.Default.C1,  global::App.AppSettings2.Default.C2,  global::App.AppSettings2.Default.C3,
                global::App.AppSettings2.Default.C4,  global::App.AppSettings2.Default.C6,  global::App.AppSettings2.Default.C7,
                global::App.AppSettings2.Default.C8,  global::App.AppSettings2.Default.C9_p, "إجمالي الرصيد", global::App.AppSettings2.Default.C10
            };

            // Passing true makes ordinary rows that have an account id show the account and item
            // names together in the details column.
            DataTable data = BuildReportTable(source, true);
            report.DataSource = data;
            // The DataMember is the name BuildReportTable gave the table, so bound fields such as
            // [Details] resolve against it.
            report.DataMember = data.TableName;

            // The note band gets the original source, not the copied table, because it reads
            // SelectionNote from the source's ExtendedProperties, which BuildReportTable does not
            // copy.
            report.Bands.Add(BuildHeaderBand(printableWidth, costCenterName, df, dt));
            report.Bands.Add(BuildColumnHeaderBand(printableWidth, hl, w, true));
            report.Bands.Add(BuildDetailBand(report, printableWidth, w));
            report.Bands.Add(BuildGrandTotalBand(printableWidth, source, true));
            report.Bands.Add(BuildFooterBand(printableWidth));
            return report;
        }

        // ========================================
        // ✅ PDF رسمي — عمودي
        // ========================================
        private XtraReport CreateOfficialReport(DataTable source, string costCenterName, DateTime df, DateTime dt)
        {
            // Portrait page with 40 units on each side and 55 at the top and bottom.
            XtraReport report = new XtraReport
            {
                Landscape = false,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
                Margins = new System.Drawing.Printing.Margins(40, 40, 55, 55)
            };
            report.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;

            // For example, a portrait width of 827 units gives 827 - 40 - 40 = 747 units.
            float printableWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;

            // 7 columns
            float[] w = new float[] {
                printableWidth * 0.12f, printableWidth * 0.13f, printableWidth * 0.27f,
                printableWidth * 0.12f, printableWidth * 0.12f, printableWidth * 0.11f, printableWidth * 0.13f
            };

            // These seven labels match w and the seven cells of BuildOfficialDetailBand. This
            // layout prints no receipt, running-balance or quantity column, although
            // BuildReportTable still fills those fields. The fractions in w also add up to 1.0.
            string[] hl = new string[] {
                global::App.AppSettings2.Default.C1, global::App.AppSettings2.Default.C2, global::App.AppSettings2.Default.C4,
                global::App.AppSettings2.Default.C6, global::App.AppSettings2.Default.C7, global::App.AppSettings2.Default.C9_p, "إجمالي الرصيد"
            };

            // Passing false sends rows through the non-analytical naming branch, so they show the
            // account name or the item name, never both.
            DataTable data = BuildReportTable(source, false);
            report.DataSource = data;
            report.DataMember = data.TableName;

            report.Bands.Add(BuildOfficialHeaderBand(printableWidth, costCenterName, df, dt));
            report.Bands.Add(BuildColumnHeaderBand(printableWidth, hl, w, false));
            report.Bands.Add(BuildOfficialDetailBand(report, printableWidth, w));
            report.Bands.Add(BuildGrandTotalBand(printableWidth, source, false));
            report.Bands.Add(BuildOfficialFooterBand(printableWidth));
            return report;
        }

        // ========================================
        // ✅ بيانات التقرير
        // ========================================
        private DataTable BuildReportTable(DataTable source, bool analytical)
        {
            // Every column is a string because dates, amounts and quantities are formatted here
            // once, and the report prints the bound text as it is. The table name depends on the
            // layout, and the caller uses it as DataMember.
            DataTable t = new DataTable(analytical ? "CCAnalytical" : "CCOfficial");
            t.Columns.Add("DDate",     typeof(string));
            t.Columns.Add("VoucherNumber", typeof(string));
            t.Columns.Add("ReceiptID", typeof(string));
            t.Columns.Add("Details",   typeof(string));
            t.Columns.Add("Credit",    typeof(string));
            t.Columns.Add("Debit",     typeof(string));
            t.Columns.Add("RunningCC",    typeof(string));
            t.Columns.Add("TotalSalaryCC",typeof(string));
            t.Columns.Add("ALLTOTALER",typeof(string));
            t.Columns.Add("IncomeQty", typeof(string));
            t.Columns.Add("TransType", typeof(string));
            // CreateReport already rejects null, so a null source yields an empty table with the
            // full column set only for other callers.
            if (source == null) return t;

            // The format is computed once from the whole source, so every row and every money
            // column share the same rounding and currency display.
            MoneyPrintFormat c = BuildCostCenterPrintFormat(source);
            foreach (DataRow sr in source.Rows)
            {
                DataRow dr = t.NewRow();
                // Each optional column falls back to an empty string when the source lacks it or
                // holds DBNull. A source without AccountID, AccountName, ItemName, NotesText or
                // TransType therefore still prints.
                string rawTransType = sr.Table.Columns.Contains("TransType") && sr["TransType"] != DBNull.Value
                    ? Convert.ToString(sr["TransType"]) : string.Empty;
                string rawAccountId = sr.Table.Columns.Contains("AccountID") && sr["AccountID"] != DBNull.Value
                    ? Convert.ToString(sr["AccountID"]) : string.Empty;
                string rawAccountName = sr.Table.Columns.Contains("AccountName") && sr["AccountName"] != DBNull.Value
                    ? Convert.ToString(sr["AccountName"]) : string.Empty;
                string rawItemName = sr.Table.Columns.Contains("ItemName") && sr["ItemName"] != DBNull.Value
                    ? Convert.ToString(sr["ItemName"]) : string.Empty;
                string rawNotesText = sr.Table.Columns.Contains("NotesText") && sr["NotesText"] != DBNull.Value
                    ? Convert.ToString(sr["NotesText"]) : string.Empty;

                // These three TransType values mark opening, profit-and-loss and closing summary
                // rows. AddRowFormattingRules tests the same literals, so a new summary type has to be added in
                // both places.
                bool isClosingSummary = rawTransType == "OpeningBalance"
                                        || rawTransType == "ProfitLoss"
                                        || rawTransType == "FiscalClosingBalance";
                // Summary rows show only the item name. Analytical rows with a non-blank account
                // id join the account and item names with " - ", so account "Cash" and item "Rent"
                // give "Cash - Rent". All other rows show the account name, or the item name when
                // the account name is blank.
                string operationName;
                if (isClosingSummary) operationName = rawItemName;
                else if (analytical && !string.IsNullOrWhiteSpace(rawAccountId)) operationName = rawAccountName + " - " + rawItemName;
                else operationName = string.IsNullOrWhiteSpace(rawAccountName) ? rawItemName : rawAccountName;

                // Summary rows take their description from NotesText instead of
                // VoucherDescription.
                string voucherDescription = isClosingSummary
                    ? rawNotesText
                    : (sr.Table.Columns.Contains("VoucherDescription") && sr["VoucherDescription"] != DBNull.Value
                        ? Convert.ToString(sr["VoucherDescription"]) : string.Empty);

                // nDate, VoucherNumber and IncomeQty are read without a Contains check, so the
                // source must have these columns or the indexer throws. A non-null nDate must
                // convert to DateTime, and dates print as yyyy-MM-dd.
                dr["DDate"]     = sr["nDate"]     == DBNull.Value ? string.Empty : Convert.ToDateTime(sr["nDate"]).ToString("yyyy-MM-dd");
                // On summary rows the voucher-number cell carries the notes text and the receipt
                // cell stays blank. On ordinary rows the voucher description goes to ReceiptID
                // instead.
                dr["VoucherNumber"] = isClosingSummary ? voucherDescription : (sr["VoucherNumber"] == DBNull.Value ? string.Empty : Convert.ToString(sr["VoucherNumber"]));
                dr["ReceiptID"] = isClosingSummary ? string.Empty : voucherDescription;
                dr["Details"]   = operationName;
                // Earning maps to Credit and Spending to Debit. GetRawValue returns DBNull for an
                // absent column, which Fmt turns into an empty cell.
                dr["Credit"]    = Fmt(GetRawValue(sr, "Earning"), c);
                dr["Debit"]     = Fmt(GetRawValue(sr, "Spending"), c);
                dr["RunningCC"]    = Fmt(GetRawValue(sr, "CumulativeBalance"), c);
                dr["TotalSalaryCC"]= Fmt(GetRawValue(sr, "TotalSalaryCostCenter"), c);
                dr["ALLTOTALER"]= Fmt(GetRawValue(sr, "EarningTotal"), c);
                dr["IncomeQty"] = sr["IncomeQty"] == DBNull.Value ? string.Empty : Convert.ToString(sr["IncomeQty"]);
                // TransType is copied unchanged because the formatting-rule conditions test this
                // field on every printed row.
                dr["TransType"] = rawTransType;
                t.Rows.Add(dr);
            }
            return t;
        }

        /// <summary>
        /// Returns DBNull.Value instead of throwing when the column is absent, so Fmt treats a
        /// missing column like an empty value.
        /// </summary>
        private static object GetRawValue(DataRow r, string col)
        {
            if (!r.Table.Columns.Contains(col))
            {
                return DBNull.Value;
            }

            return r[col];
        }

        /// <summary>
        /// A null or DBNull value gives an empty string. Any other value is rounded with the shared
        /// format first, then a value that rounds to zero prints "-", and a negative value prints
        /// its absolute value in parentheses. For example, -250 becomes "(" + c.Format(250) + ")".
        /// Convert.ToDecimal throws for a non-numeric value.
        /// </summary>
        private string Fmt(object value, MoneyPrintFormat c)
        {
            if (value == null || value == DBNull.Value) return string.Empty;
            decimal n = c.Round(Convert.ToDecimal(value));
            // Because the test runs after rounding, a tiny amount that rounds to zero also prints
            // as "-", not as a formatted zero.
            if (n == 0m) return "-";
            return n < 0m ? ("(" + c.Format(Math.Abs(n)) + ")") : c.Format(n);
        }

        /// <summary>
        /// Gathers every non-null value of the five money columns across all rows and passes them
        /// with the base currency display to MoneyPrintFormat.ForValues. Columns absent from the
        /// source are skipped. A null source, or one without rows, gives an empty list.
        /// </summary>
        private static MoneyPrintFormat BuildCostCenterPrintFormat(DataTable source)
        {
            var values = new System.Collections.Generic.List<decimal>();
            if (source != null)
            {
                // These are the same five columns BuildReportTable passes through Fmt, so the
                // format is built from exactly the amounts that get printed.
                string[] moneyColumns = { "Earning", "Spending", "CumulativeBalance", "TotalSalaryCostCenter", "EarningTotal" };
                foreach (DataRow row in source.Rows)
                {
                    foreach (string columnName in moneyColumns)
                    {
                        if (!source.Columns.Contains(columnName) || row[columnName] == DBNull.Value) continue;
                        values.Add(Convert.ToDecimal(row[columnName]));
                    }
                }
            }
            return MoneyPrintFormat.ForValues(MoneyPrintFormat.Base().CurrencyDisplay, values);
        }

        /// <summary>
        /// This band prints no totals; it only shows the SelectionNote string from the source's
        /// ExtendedProperties. With no note or a blank one, the band is an empty 5-unit spacer.
        /// With a note, it is 70 units tall and holds a gray rule above an italic, wrapping,
        /// centered label.
        /// </summary>
        private DevExpress.XtraReports.UI.ReportFooterBand BuildGrandTotalBand(float printableWidth, DataTable source, bool analytical)
        {
            // The as-cast gives null when the property is absent or does not hold a string, and
            // null then takes the spacer path.
            string note = source != null ? source.ExtendedProperties["SelectionNote"] as string : null;
            DevExpress.XtraReports.UI.ReportFooterBand band = new DevExpress.XtraReports.UI.ReportFooterBand { HeightF = string.IsNullOrWhiteSpace(note) ? 5f : 70f, KeepTogether = true };
            if (string.IsNullOrWhiteSpace(note)) return band;
            band.Controls.Add(new XRLine { LocationF = new DevExpress.Utils.PointFloat(0, 4), SizeF = new System.Drawing.SizeF(printableWidth, 1), LineWidth = 1, ForeColor = System.Drawing.Color.Gray });
            band.Controls.Add(new XRLabel { LocationF = new DevExpress.Utils.PointFloat(0, 12), SizeF = new System.Drawing.SizeF(printableWidth, 52), Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 8.5f, MelroliaBrandFontStyle.Italic), TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter, ForeColor = System.Drawing.Color.FromArgb(160, 80, 0), RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes, Multiline = true, WordWrap = true, CanGrow = true, Text = note });
            return band;
        }

        // ========================================
        // ✅ Headers
        // ========================================
        private DevExpress.XtraReports.UI.ReportHeaderBand BuildHeaderBand(float printableWidth, string costCenterName, DateTime df, DateTime dt)
        {
            // A fixed 136-unit band, from top to bottom: an optional logo at the left, the company
            // name right-aligned in a 320-unit box at the right, the title, the cost-center line,
            // the date range, and a 2-unit rule at 128.
            DevExpress.XtraReports.UI.ReportHeaderBand band = new DevExpress.XtraReports.UI.ReportHeaderBand { HeightF = 136, KeepTogether = true };

            System.Drawing.Image logo = MelroliaCompanyIdentity.Logo();
            // When no logo is returned, the picture box is left out and the labels keep their
            // fixed positions.
            if (logo != null)
            {
                band.Controls.Add(new XRPictureBox
                {
                    LocationF = new DevExpress.Utils.PointFloat(0, 3),
                    SizeF = new System.Drawing.SizeF(96, 54),
                    Sizing = ImageSizeMode.ZoomImage,
                    Image = logo
                });
            }

            band.Controls.Add(new XRLabel { LocationF = new DevExpress.Utils.PointFloat(printableWidth - 320, 6), SizeF = new System.Drawing.SizeF(320, 22), Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 11, MelroliaBrandFontStyle.Bold), RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight, Text = MelroliaCompanyIdentity.NameOrEmpty, ForeColor = System.Drawing.Color.FromArgb(44, 62, 80) });
            band.Controls.Add(new XRLabel { LocationF = new DevExpress.Utils.PointFloat(0, 58), SizeF = new System.Drawing.SizeF(printableWidth, 26), Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 14, MelroliaBrandFontStyle.Bold), RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter, Text = global::App.AppSettings2.Default.C10_p, ForeColor = System.Drawing.Color.FromArgb(44, 62, 80) });
            band.Controls.Add(new XRLabel { LocationF = new DevExpress.Utils.PointFloat(0, 86), SizeF = new System.Drawing.SizeF(printableWidth, 20), Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 9.8f), RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter, Text = global::App.AppSettings2.Default.C11_p + costCenterName });
            // string.Format receives df as argument 0 and dt as argument 1, so the format setting
            // decides which placeholders and date formats appear.
            band.Controls.Add(new XRLabel { LocationF = new DevExpress.Utils.PointFloat(0, 106), SizeF = new System.Drawing.SizeF(printableWidth, 18), Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 9.5f), RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter, Text = string.Format(global::App.AppSettings2.Default.C12_p, df, dt) });
            band.Controls.Add(new XRLine { LocationF = new DevExpress.Utils.PointFloat(0, 128), SizeF = new System.Drawing.SizeF(printableWidth, 2), LineWidth = 2, ForeColor = System.Drawing.Color.FromArgb(44, 62, 80) });

            return band;
        }

        private DevExpress.XtraReports.UI.ReportHeaderBand BuildOfficialHeaderBand(float printableWidth, string costCenterName, DateTime df, DateTime dt)
        {
            // The official header has no logo: it shows four centered bold lines in a 104-unit
            // band.
            DevExpress.XtraReports.UI.ReportHeaderBand band = new DevExpress.XtraReports.UI.ReportHeaderBand { HeightF = 104f, KeepTogether = true };
            // The company name falls back in two steps. A blank identity name is replaced by the
            // ComName setting, and a null ComName by a fixed literal.
            string company = (MelroliaCompanyIdentity.NameOrEmpty ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(company)) company = global::App.AppSettings2.Default.ComName ?? "شركة الجودة";

            band.Controls.Add(new XRLabel { LocationF = new DevExpress.Utils.PointFloat(0, 5), SizeF = new System.Drawing.SizeF(printableWidth, 20), Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 11, MelroliaBrandFontStyle.Bold), RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter, Text = global::App.AppSettings2.Default.C15_p + company });
            band.Controls.Add(new XRLabel { LocationF = new DevExpress.Utils.PointFloat(0, 30), SizeF = new System.Drawing.SizeF(printableWidth, 24), Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 13, MelroliaBrandFontStyle.Bold), RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter, Text = global::App.AppSettings2.Default.C10_p });
            band.Controls.Add(new XRLabel { LocationF = new DevExpress.Utils.PointFloat(0, 58), SizeF = new System.Drawing.SizeF(printableWidth, 18), Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 10, MelroliaBrandFontStyle.Bold), RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter, Text = global::App.AppSettings2.Default.C13_p + costCenterName });
            band.Controls.Add(new XRLabel { LocationF = new DevExpress.Utils.PointFloat(0, 78), SizeF = new System.Drawing.SizeF(printableWidth, 18), Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 10, MelroliaBrandFontStyle.Bold), RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter, Text = string.Format(global::App.AppSettings2.Default.C14_p, df, dt) });
            return band;
        }

        // ========================================
        // ✅ Column header — للنوعين
        // ========================================
        private DevExpress.XtraReports.UI.PageHeaderBand BuildColumnHeaderBand(float printableWidth, string[] headers, float[] widths, bool forLandscape)
        {
            // forLandscape selects the analytical look: dark fill, white bold text at 9.5, all
            // borders, and a 30-unit row in a 34-unit band. Otherwise the header is white with
            // black bold text at 10, a bottom border only, and a 50-unit row in a 55-unit band.
            DevExpress.XtraReports.UI.PageHeaderBand b = new DevExpress.XtraReports.UI.PageHeaderBand { HeightF = forLandscape ? 34 : 55 };
            int rowH = forLandscape ? 30 : 50;
            DevExpress.XtraReports.UI.XRTable t = new DevExpress.XtraReports.UI.XRTable
            {
                LocationF  = new DevExpress.Utils.PointFloat(0, 0),
                SizeF      = new System.Drawing.SizeF(printableWidth, rowH),
                Borders    = forLandscape ? BorderSide.All : BorderSide.Bottom,
                BorderWidth = 1,
                BackColor  = forLandscape ? MelroliaBrandColor.FromArgb(44, 62, 80) : MelroliaBrandColor.White,
                ForeColor  = forLandscape ? MelroliaBrandColor.White : MelroliaBrandColor.Black,
                Font       = (DevExpress.Drawing.DXFont)(forLandscape ? new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 9.5f, MelroliaBrandFontStyle.Bold) : new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 10, MelroliaBrandFontStyle.Bold)),
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter
            };
            DevExpress.XtraReports.UI.XRTableRow r = new DevExpress.XtraReports.UI.XRTableRow { HeightF = rowH };
            // widths[i] is read for each header, so widths must have at least as many entries as
            // headers or an IndexOutOfRangeException is thrown.
            for (int i = 0; i < headers.Length; i++) r.Cells.Add(new DevExpress.XtraReports.UI.XRTableCell { Text = headers[i], WidthF = widths[i], Multiline = true, WordWrap = true, RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes });
            t.Rows.Add(r);
            // Cells are added in reading order and then pass through the same ReverseTable call as
            // the detail tables, which keeps each header above its data column.
            ReverseTable(t);
            b.Controls.Add(t);
            return b;
        }

        // ========================================
        // ✅ Detail band — تحليلي
        // ========================================
        private DevExpress.XtraReports.UI.DetailBand BuildDetailBand(DevExpress.XtraReports.UI.XtraReport report, float printableWidth, float[] widths)
        {
            // The 26-unit row can still grow where a cell allows it, and KeepTogether is set on
            // the band.
            DevExpress.XtraReports.UI.DetailBand b = new DevExpress.XtraReports.UI.DetailBand { HeightF = 26, KeepTogether = true };
            DevExpress.XtraReports.UI.XRTable t = new DevExpress.XtraReports.UI.XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0), SizeF = new System.Drawing.SizeF(printableWidth, 26),
                Borders = BorderSide.Bottom | BorderSide.Left | BorderSide.Right,
                BorderColor = System.Drawing.Color.LightGray, BorderWidth = 0.7f,
                Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 8.8f), Padding = new DevExpress.XtraPrinting.PaddingInfo(4, 4, 2, 2)
            };
            DevExpress.XtraReports.UI.XRTableRow r = new DevExpress.XtraReports.UI.XRTableRow { HeightF = 26 };
            // Each field name must match a column created in BuildReportTable, because the cell
            // binds its Text to [field]. Only VoucherNumber and Details may grow and wrap, and the
            // five money fields are marked as amounts.
            r.Cells.Add(BuildBoundCell("DDate",     widths[0], DevExpress.XtraPrinting.TextAlignment.MiddleCenter));
            r.Cells.Add(BuildBoundCell("VoucherNumber", widths[1], DevExpress.XtraPrinting.TextAlignment.MiddleCenter, true));
            r.Cells.Add(BuildBoundCell("ReceiptID", widths[2], DevExpress.XtraPrinting.TextAlignment.MiddleCenter));
            r.Cells.Add(BuildBoundCell("Details",   widths[3], DevExpress.XtraPrinting.TextAlignment.MiddleRight, true));
            r.Cells.Add(BuildBoundCell("Credit",    widths[4], DevExpress.XtraPrinting.TextAlignment.MiddleRight, false, true));
            r.Cells.Add(BuildBoundCell("Debit",     widths[5], DevExpress.XtraPrinting.TextAlignment.MiddleRight, false, true));
            r.Cells.Add(BuildBoundCell("RunningCC",    widths[6], DevExpress.XtraPrinting.TextAlignment.MiddleRight, false, true));
            r.Cells.Add(BuildBoundCell("TotalSalaryCC",widths[7], DevExpress.XtraPrinting.TextAlignment.MiddleRight, false, true));
            r.Cells.Add(BuildBoundCell("ALLTOTALER",widths[8], DevExpress.XtraPrinting.TextAlignment.MiddleRight, false, true));
            r.Cells.Add(BuildBoundCell("IncomeQty", widths[9], DevExpress.XtraPrinting.TextAlignment.MiddleCenter));
            t.Rows.Add(r);
            ReverseTable(t);
            b.Controls.Add(t);
            // The rules go on the table, so a matching row restyles all of its cells together.
            AddRowFormattingRules(report, t);
            return b;
        }

        // ========================================
        // ✅ Detail band — رسمي
        // ========================================
        private DevExpress.XtraReports.UI.DetailBand BuildOfficialDetailBand(DevExpress.XtraReports.UI.XtraReport report, float printableWidth, float[] widths)
        {
            // Same structure as BuildDetailBand, but with seven cells, a 28-unit row, a bottom
            // border only and smaller padding.
            DevExpress.XtraReports.UI.DetailBand b = new DevExpress.XtraReports.UI.DetailBand { HeightF = 28, KeepTogether = true };
            DevExpress.XtraReports.UI.XRTable t = new DevExpress.XtraReports.UI.XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0), SizeF = new System.Drawing.SizeF(printableWidth, 28),
                Borders = BorderSide.Bottom, BorderColor = System.Drawing.Color.Gainsboro, BorderWidth = 0.6f,
                Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 9.2f), Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 1, 1)
            };
            DevExpress.XtraReports.UI.XRTableRow r = new DevExpress.XtraReports.UI.XRTableRow { HeightF = 28 };
            r.Cells.Add(BuildBoundCell("DDate",     widths[0], DevExpress.XtraPrinting.TextAlignment.MiddleCenter));
            r.Cells.Add(BuildBoundCell("VoucherNumber", widths[1], DevExpress.XtraPrinting.TextAlignment.MiddleCenter, true));
            r.Cells.Add(BuildBoundCell("Details",   widths[2], DevExpress.XtraPrinting.TextAlignment.MiddleRight, true));
            r.Cells.Add(BuildBoundCell("Credit",    widths[3], DevExpress.XtraPrinting.TextAlignment.MiddleRight, false, true));
            r.Cells.Add(BuildBoundCell("Debit",     widths[4], DevExpress.XtraPrinting.TextAlignment.MiddleRight, false, true));
            r.Cells.Add(BuildBoundCell("TotalSalaryCC",widths[5], DevExpress.XtraPrinting.TextAlignment.MiddleRight, false, true));
            r.Cells.Add(BuildBoundCell("ALLTOTALER",widths[6], DevExpress.XtraPrinting.TextAlignment.MiddleRight, false, true));
            t.Rows.Add(r);
            ReverseTable(t);
            b.Controls.Add(t);
            AddRowFormattingRules(report, t);
            return b;
        }

        // ========================================
        // ✅ Formatting rules
        // ========================================
        private void AddRowFormattingRules(DevExpress.XtraReports.UI.XtraReport report, DevExpress.XtraReports.UI.XRTable table)
        {
            // Three rules make the summary rows bold on tinted backgrounds, and the
            // profit-and-loss rule also turns the text green. costCenterScope gives gray text to
            // every other TransType, including an empty one. These literals must stay the same as
            // the ones isClosingSummary tests in BuildReportTable.
            DevExpress.XtraReports.UI.FormattingRule openingRule = new DevExpress.XtraReports.UI.FormattingRule { Condition = "[TransType] = 'OpeningBalance'" };
            openingRule.Formatting.Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 9.5f, MelroliaBrandFontStyle.Bold);
            openingRule.Formatting.BackColor = MelroliaBrandColor.FromArgb(235, 245, 255);

            DevExpress.XtraReports.UI.FormattingRule closingRule = new DevExpress.XtraReports.UI.FormattingRule { Condition = "[TransType] = 'FiscalClosingBalance'" };
            closingRule.Formatting.Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 9.5f, MelroliaBrandFontStyle.Bold);
            closingRule.Formatting.BackColor = MelroliaBrandColor.FromArgb(228, 236, 246);

            DevExpress.XtraReports.UI.FormattingRule plRule = new DevExpress.XtraReports.UI.FormattingRule { Condition = "[TransType] = 'ProfitLoss'" };
            plRule.Formatting.Font = (DevExpress.Drawing.DXFont)new MelroliaBrandFont(global::App.AppSettings2.Default.C33_p, 9.5f, MelroliaBrandFontStyle.Bold);
            plRule.Formatting.BackColor = MelroliaBrandColor.FromArgb(245, 250, 245);
            plRule.Formatting.ForeColor = MelroliaBrandColor.FromArgb(0, 97, 0);

            DevExpress.XtraReports.UI.FormattingRule costCenterScope = new DevExpress.XtraReports.UI.FormattingRule { Condition = "[TransType] <> 'OpeningBalance' AND [TransType] <> 'FiscalClosingBalance' AND [TransType] <> 'ProfitLoss'" };
            costCenterScope.Formatting.ForeColor = MelroliaBrandColor.FromArgb(90, 100, 115);

            // Each rule is registered in the report's FormattingRuleSheet and also attached to the
            // table. Each call creates new rule objects, so the Contains check only stops the same
            // object from being added twice, not two rules with equal conditions.
            AddReportRule(report, openingRule);
            AddReportRule(report, closingRule);
            AddReportRule(report, costCenterScope);
            AddReportRule(report, plRule);

            table.FormattingRules.Add(openingRule);
            table.FormattingRules.Add(closingRule);
            table.FormattingRules.Add(costCenterScope);
            table.FormattingRules.Add(plRule);
        }

        // ========================================
        // ✅ Footer
        // ========================================
        private DevExpress.XtraReports.UI.PageFooterBand BuildOfficialFooterBand(float printableWidth) { return MelroliaReportFooter.Build(printableWidth); }
        /// <summary>
        /// The analytical footer passes options with IsOfficial = false, while the official footer
        /// relies on the default options of MelroliaReportFooter.Build.
        /// </summary>
        private DevExpress.XtraReports.UI.PageFooterBand BuildFooterBand(float printableWidth) { return MelroliaReportFooter.Build(printableWidth, new MelroliaReportFooter.FooterOptions { IsOfficial = false }); }

        /// <summary>
        /// Amount cells always use MiddleRight, whatever alignment is passed, and get the helper's
        /// no-wrap settings. Other cells use the alignment as normalized by
        /// ArabicReportLayoutHelper and become right-to-left when the helper marks the field as
        /// text. canGrow turns on CanGrow, Multiline and WordWrap together.
        /// </summary>
        private DevExpress.XtraReports.UI.XRTableCell BuildBoundCell(string field, float width, DevExpress.XtraPrinting.TextAlignment alignment, bool canGrow = false, bool amount = false)
        {
            DevExpress.XtraReports.UI.XRTableCell c = new DevExpress.XtraReports.UI.XRTableCell
            {
                WidthF        = width,
                TextAlignment = amount
                    ? DevExpress.XtraPrinting.TextAlignment.MiddleRight
                    : ArabicReportLayoutHelper.NormalizeReportAlignment(field, alignment),
                CanGrow       = canGrow,
                Multiline     = canGrow,
                WordWrap      = canGrow
            };
            if (amount) ArabicReportLayoutHelper.ApplyAmountCellNoWrap(c);
            else if (ArabicReportLayoutHelper.IsTextField(field)) c.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            // The binding fills Text from the row's field in the BeforePrint event, so each detail
            // row prints its own value.
            c.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[" + field + "]"));
            return c;
        }

        /// <summary>
        /// Every table in this class goes through this one call, so header and detail tables get
        /// the same column treatment.
        /// </summary>
        private void ReverseTable(DevExpress.XtraReports.UI.XRTable table)
        {
            ArabicReportLayoutHelper.ReverseTable(table);
        }

        /// <summary>
        /// Adds the rule to the report's sheet unless that same rule is already there, so
        /// registering one rule twice leaves a single entry.
        /// </summary>
        private void AddReportRule(DevExpress.XtraReports.UI.XtraReport report, DevExpress.XtraReports.UI.FormattingRule rule)
        {
            if (!report.FormattingRuleSheet.Contains(rule))
            {
                report.FormattingRuleSheet.Add(rule);
            }
        }
    }
}
