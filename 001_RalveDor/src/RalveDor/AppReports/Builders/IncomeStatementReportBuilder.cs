/*
 * Turns an income-statement DataTable into a right-to-left A4 DevExpress XtraReport, in either an
 * official or an analytical layout chosen by the print request. Build creates a private instance
 * holding the source table and request, then one of two report builders runs. Each builder copies
 * the source rows into a string-formatted display table, sizes the columns from page width, and
 * adds header, column-header, detail and footer bands. Whether the comparative columns appear
 * depends on HasOtherComprehensiveIncome. Detail cells bind to display columns by expression, so a
 * builder's column names must match its display table.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using App;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppReports.Common;
using RalveDor.Classes;

namespace RalveDor.AppReports.Builders
{
    /// <summary>
    /// Has no public constructor, so Build is the only entry point; each call uses one new
    /// instance.
    /// </summary>
    public sealed class IncomeStatementReportBuilder
    {
        /// <summary>
        /// The raw statement rows as supplied; may be null, in which case both display builders
        /// return an empty table with no columns.
        /// </summary>
        private readonly DataTable _dataSource;
        /// <summary>
        /// Never null once constructed; supplies titles, year captions, company name and the
        /// official/analytical switch.
        /// </summary>
        private readonly IncomeStatementPrintRequest _request;

        private IncomeStatementReportBuilder(DataTable dataSource, IncomeStatementPrintRequest request)
        {
            _dataSource = dataSource;
            _request = request ?? throw new ArgumentNullException(nameof(request));
        }

        /// <summary>
        /// The constructor runs before IsOfficial is read, so a null request fails with
        /// ArgumentNullException rather than a NullReferenceException.
        /// </summary>
        public static XtraReport Build(DataTable dataSource, IncomeStatementPrintRequest request)
        {
            var builder = new IncomeStatementReportBuilder(dataSource, request);
            return request.IsOfficial ? builder.BuildOfficialStatementReport() : builder.BuildAnalyticalStatementReport();
        }

        /// <summary>
        /// Returns the comprehensive-income title when comprehensiveMode is true, otherwise the
        /// profit-or-loss title.
        /// </summary>
        public static string StatementTitleFor(bool comprehensiveMode)
        {
            return comprehensiveMode ? "قائمة الدخل الشامل" : "قائمة الدخل (الربح أو الخسارة)";
        }

        /// <summary>
        /// Passes null for the last two arguments of the fiscal-year policy helper, so callers only
        /// supply the year bounds and the as-of date.
        /// </summary>
        public static string BuildOfficialPeriodCaption(DateTime fiscalYearStart, DateTime? fiscalYearEnd, DateTime asOfDate)
        {
            return MelroliaFiscalYearPolicyService.BuildOfficialPeriodCaption(fiscalYearStart, fiscalYearEnd, asOfDate, null, null);
        }

        /// <summary>
        /// Null and DBNull both print as a lone em dash; every other value goes to the shared
        /// amount formatter.
        /// </summary>
        private static string FormatAmountText(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return "—";
            }

            return ArabicReportLayoutHelper.FormatSmartAmount(value, true, true, -1);
        }

        /// <summary>
        /// Same null handling as FormatAmountText, with percentages formatted to two decimals.
        /// </summary>
        private static string FormatPercentText(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return "—";
            }

            return ArabicReportLayoutHelper.FormatSmartPercent(value, true, 2);
        }

        /// <summary>
        /// Decides whether the comparative columns are drawn. An OfficialClassified format flag in
        /// ExtendedProperties always turns them off. Otherwise they appear only when the source has
        /// a PreviousAmount column, for example a table with CurrentAmount and PreviousAmount but
        /// no format flag returns true.
        /// </summary>
        private static bool HasOtherComprehensiveIncome(DataTable dataSource)
        {
            if (dataSource == null)
            {
                return false;
            }

            if (dataSource.ExtendedProperties.ContainsKey("IncomeStatementFormat"))
            {
                // Compared case-insensitively, so "officialclassified" also suppresses the extra
                // columns.
                string format = Convert.ToString(dataSource.ExtendedProperties["IncomeStatementFormat"]) ?? string.Empty;
                if (string.Equals(format, "OfficialClassified", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return dataSource.Columns.Contains("PreviousAmount");
        }

        /// <summary>
        /// Builds the analytical display table: every source row is kept, text fields are copied
        /// with DBNull mapped to an empty string, and amounts and percentages become display
        /// strings. Missing source columns are tolerated column by column.
        /// </summary>
        private static DataTable BuildAnalyticalDisplayTable(DataTable dataSource)
        {
            if (dataSource == null)
            {
                return new DataTable("OfficialIncomeStatementDisplay");
            }

            var display = new DataTable("OfficialIncomeStatementDisplay");
            display.Columns.Add("Note", typeof(string));
            display.Columns.Add("Label", typeof(string));
            display.Columns.Add("CurrentAmount", typeof(string));
            display.Columns.Add("CurrentPercent", typeof(string));
            display.Columns.Add("PreviousAmount", typeof(string));
            display.Columns.Add("CurrentChange", typeof(string));
            display.Columns.Add("CurrentReference", typeof(string));
            display.Columns.Add("IsTotal", typeof(bool));
            display.Columns.Add("IsHeader", typeof(bool));
            display.Columns.Add("LineType", typeof(string));

            // The percent base is the CurrentAmount of largest magnitude among Revenue and
            // OperatingProfit rows. For example, Revenue 500000 and OperatingProfit -600000 give a
            // base of -600000; values that fail to parse are skipped.
            decimal percentBase = 0m;
            if (dataSource.Columns.Contains("CurrentAmount") && dataSource.Columns.Contains("LineType"))
            {
                foreach (DataRow source in dataSource.Rows)
                {
                    string type = Convert.ToString(source["LineType"]) ?? string.Empty;
                    if (type == "Revenue" || type == "OperatingProfit")
                    {
                        object baseValue = source["CurrentAmount"];
                        decimal parsed;
                        if (baseValue != DBNull.Value && decimal.TryParse(Convert.ToString(baseValue), out parsed) && Math.Abs(parsed) > Math.Abs(percentBase))
                        {
                            percentBase = parsed;
                        }
                    }
                }
            }

            // Second pass: the percent base is fixed before any row's percentage is computed.
            foreach (DataRow source in dataSource.Rows)
            {
                DataRow row = display.NewRow();
                string lineType = dataSource.Columns.Contains("LineType") && source["LineType"] != DBNull.Value
                    ? (Convert.ToString(source["LineType"]) ?? string.Empty)
                    : string.Empty;

                row["Note"] = dataSource.Columns.Contains("Note") && source["Note"] != DBNull.Value
                    ? (Convert.ToString(source["Note"]) ?? string.Empty)
                    : string.Empty;
                row["Label"] = dataSource.Columns.Contains("Label") && source["Label"] != DBNull.Value
                    ? (Convert.ToString(source["Label"]) ?? string.Empty)
                    : string.Empty;

                // Stays 0 when the column is missing, null or unparsable, which yields a 0.00
                // percent rather than a dash.
                decimal currentParsed = 0m;
                if (dataSource.Columns.Contains("CurrentAmount") && source["CurrentAmount"] != DBNull.Value)
                {
                    decimal.TryParse(Convert.ToString(source["CurrentAmount"]), out currentParsed);
                }

                // Divides by the absolute base so signs follow the row, not the base: with base
                // -600000, a row of 120000 gives 20.00 and a row of -30000 gives -5.00. A base of
                // 0.005 or less in magnitude, or a CommonSection or Screen row, gives a dash.
                decimal? currentPercent = (!(Math.Abs(percentBase) > 0.005m) || lineType == "CommonSection" || lineType == "Screen")
                    ? (decimal?)null
                    : Math.Round(currentParsed / Math.Abs(percentBase) * 100m, 2);

                row["CurrentAmount"] = FormatAmountText(dataSource.Columns.Contains("CurrentAmount") ? source["CurrentAmount"] : null);
                row["CurrentPercent"] = currentPercent.HasValue ? FormatPercentText(currentPercent.Value) : "—";
                row["PreviousAmount"] = FormatAmountText(dataSource.Columns.Contains("PreviousAmount") ? source["PreviousAmount"] : null);
                row["CurrentChange"] = FormatAmountText(dataSource.Columns.Contains("CurrentChange") ? source["CurrentChange"] : null);
                // CurrentReference is treated as a percentage, not an amount.
                row["CurrentReference"] = FormatPercentText(dataSource.Columns.Contains("CurrentReference") ? source["CurrentReference"] : null);
                row["IsTotal"] = dataSource.Columns.Contains("IsTotal") && source["IsTotal"] != DBNull.Value
                    ? Convert.ToBoolean(source["IsTotal"])
                    : false;
                row["IsHeader"] = dataSource.Columns.Contains("IsHeader") && source["IsHeader"] != DBNull.Value
                    ? Convert.ToBoolean(source["IsHeader"])
                    : false;
                row["LineType"] = lineType;
                display.Rows.Add(row);
            }

            return display;
        }

        /// <summary>
        /// Builds the official display table. NetProfit rows are dropped entirely, and the rest are
        /// copied with the same DBNull-to-empty-string and dash rules as the analytical table.
        /// </summary>
        private static DataTable BuildOfficialDisplayTable(DataTable dataSource)
        {
            if (dataSource == null)
            {
                return new DataTable("AnalyticalIncomeStatementDisplay");
            }

            var display = new DataTable("AnalyticalIncomeStatementDisplay");
            display.Columns.Add("Code", typeof(string));
            display.Columns.Add("Note", typeof(string));
            display.Columns.Add("Label", typeof(string));
            display.Columns.Add("CurrentAmount", typeof(string));
            display.Columns.Add("PreviousAmount", typeof(string));
            display.Columns.Add("IsTotal", typeof(bool));
            display.Columns.Add("IsHeader", typeof(bool));
            display.Columns.Add("LineType", typeof(string));

            foreach (DataRow source in dataSource.Rows)
            {
                string lineType = dataSource.Columns.Contains("LineType") && source["LineType"] != DBNull.Value
                    ? (Convert.ToString(source["LineType"]) ?? string.Empty)
                    : string.Empty;
                if (lineType == "NetProfit")
                {
                    continue;
                }

                DataRow row = display.NewRow();
                row["Code"] = dataSource.Columns.Contains("Code") && source["Code"] != DBNull.Value
                    ? (Convert.ToString(source["Code"]) ?? string.Empty)
                    : string.Empty;
                row["Note"] = dataSource.Columns.Contains("Note") && source["Note"] != DBNull.Value
                    ? (Convert.ToString(source["Note"]) ?? string.Empty)
                    : string.Empty;
                row["Label"] = dataSource.Columns.Contains("Label") && source["Label"] != DBNull.Value
                    ? (Convert.ToString(source["Label"]) ?? string.Empty)
                    : string.Empty;
                row["CurrentAmount"] = FormatAmountText(dataSource.Columns.Contains("CurrentAmount") ? source["CurrentAmount"] : null);
                row["PreviousAmount"] = FormatAmountText(dataSource.Columns.Contains("PreviousAmount") ? source["PreviousAmount"] : null);

                bool isTotal = dataSource.Columns.Contains("IsTotal") && source["IsTotal"] != DBNull.Value
                    ? Convert.ToBoolean(source["IsTotal"])
                    : false;
                bool isHeader = dataSource.Columns.Contains("IsHeader") && source["IsHeader"] != DBNull.Value
                    ? Convert.ToBoolean(source["IsHeader"])
                    : false;
                // These line types are always marked as totals, whatever the source IsTotal says.
                if (lineType == "Ebt" || lineType == "Tax" || lineType == "SectionTotal")
                {
                    isTotal = true;
                }

                row["IsTotal"] = isTotal;
                row["IsHeader"] = isHeader;
                row["LineType"] = lineType;
                display.Rows.Add(row);
            }

            return display;
        }

        /// <summary>
        /// Landscape is considered only when comparative columns are present and some formatted
        /// amount is too long; otherwise the page is portrait with narrower margins.
        /// </summary>
        private XtraReport BuildAnalyticalStatementReport()
        {
            bool includeOci = HasOtherComprehensiveIncome(_dataSource);
            DataTable displayTable = BuildAnalyticalDisplayTable(_dataSource);
            bool landscape = includeOci && ShouldUseLandscape(displayTable);

            var report = new XtraReport
            {
                Landscape = landscape,
                PaperKind = DXPaperKind.A4,
                Margins = landscape
                    ? new Margins(40, 40, 70, 70)
                    : new Margins(32, 32, 60, 58),
                RightToLeft = RightToLeft.Yes
            };

            // Usable width between margins. On portrait A4, with the report's default hundredths
            // of an inch, this is 827 - 32 - 32 = 763; on landscape, 1169 - 40 - 40 = 1089.
            float pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            float[] widths;
            string[] headers;
            if (includeOci)
            {
                // The starting proportions add up to 1.00 for both the seven-column and
                // four-column layouts, before the helper adjusts them against the header names.
                widths = new[] { pageWidth * 0.08f, pageWidth * 0.32f, pageWidth * 0.14f, pageWidth * 0.09f, pageWidth * 0.14f, pageWidth * 0.13f, pageWidth * 0.10f };
                widths = ArabicReportLayoutHelper.AllocateColumnWidths(new[] { "الرمز", "البيان", "ملاحظات", "خلال السنة", "السابقة", "التغير", "مرجع" }, widths, pageWidth);
                // The header array must have exactly as many entries as the widths array, because
                // the column-header band indexes widths by header position.
                headers = new[] { "الرمز", "البيان", _request.CurrentYearCaption, "ملاحظات", _request.PreviousYearCaption, "التغير", "مرجع" };
            }
            else
            {
                widths = new[] { pageWidth * 0.11f, pageWidth * 0.53f, pageWidth * 0.22f, pageWidth * 0.14f };
                widths = ArabicReportLayoutHelper.AllocateColumnWidths(new[] { "الرمز", "البيان", "ملاحظات", "خلال السنة" }, widths, pageWidth);
                headers = new[] { "الرمز", "البيان", CurrencyFormatter.ComposeLabel(_request.CurrentYearCaption, CurrencyFormatter.ResolveDefaultCurrencyName(null)), "ملاحظات" };
            }
            // DataMember is the display table's own name, so the detail bindings resolve against
            // that table.
            report.DataSource = displayTable;
            report.DataMember = displayTable.TableName;

            report.Bands.Add(CreateAnalyticalHeaderBand(pageWidth));
            report.Bands.Add(CreateAnalyticalTableHeaderBand(pageWidth, headers, widths));
            // The detail band receives the report so it can register its formatting rules on the
            // report's rule sheet.
            report.Bands.Add(CreateAnalyticalDetailBand(report, pageWidth, widths, includeOci));
            report.Bands.Add(CreateAnalyticalFooterBand(pageWidth));

            FinancialPackageService.ApplyAnalyticalStandaloneSignaturesIfEnabled(report, "قائمة الدخل", null);

            return report;
        }

        /// <summary>
        /// Returns true as soon as any formatted value in CurrentAmount, PreviousAmount or
        /// CurrentChange is longer than 17 characters; absent columns are skipped.
        /// </summary>
        private static bool ShouldUseLandscape(DataTable display)
        {
            if (display == null) return false;
            string[] check = { "CurrentAmount", "PreviousAmount", "CurrentChange" };
            foreach (string col in check)
            {
                if (!display.Columns.Contains(col)) continue;
                foreach (DataRow row in display.Rows)
                {
                    string text = Convert.ToString(row[col]) ?? string.Empty;
                    if (text.Length > 17) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Always portrait A4. Unlike the analytical path, the column layout is chosen before the
        /// display table is built, and every amount header carries the currency name.
        /// </summary>
        private XtraReport BuildOfficialStatementReport()
        {
            bool includeOci = HasOtherComprehensiveIncome(_dataSource);
            var report = new XtraReport
            {
                Landscape = false,
                PaperKind = DXPaperKind.A4,
                Margins = new Margins(45, 45, 55, 55),
                RightToLeft = RightToLeft.Yes
            };

            float pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            string currencyName = CurrencyFormatter.ResolveDefaultCurrencyName(null);
            float[] widths;
            string[] headers;
            if (includeOci)
            {
                // Proportions 0.13+0.13+0.40+0.17+0.17 and 0.135+0.145+0.48+0.24 both sum to 1.00;
                // the five-column set adds the previous-year amount.
                widths = new[] { pageWidth * 0.13f, pageWidth * 0.13f, pageWidth * 0.40f, pageWidth * 0.17f, pageWidth * 0.17f };
                widths = ArabicReportLayoutHelper.AllocateColumnWidths(new[] { "الرمز", "الرمز", "البيان", "ملاحظات", "السابقة" }, widths, pageWidth);
                headers = new[]
                {
                    "الرمز",
                    "ملاحظات",
                    "البيان",
                    CurrencyFormatter.ComposeLabel(_request.CurrentYearCaption, currencyName),
                    CurrencyFormatter.ComposeLabel(_request.PreviousYearCaption, currencyName)
                };
            }
            else
            {
                widths = new[] { pageWidth * 0.135f, pageWidth * 0.145f, pageWidth * 0.48f, pageWidth * 0.24f };
                widths = ArabicReportLayoutHelper.AllocateColumnWidths(new[] { "الرمز", "الرمز", "البيان", "ملاحظات" }, widths, pageWidth);
                headers = new[]
                {
                    "الرمز",
                    "ملاحظات",
                    "البيان",
                    CurrencyFormatter.ComposeLabel(_request.CurrentYearCaption, currencyName)
                };
            }
            DataTable displayTable = BuildOfficialDisplayTable(_dataSource);
            report.DataSource = displayTable;
            report.DataMember = displayTable.TableName;

            report.Bands.Add(CreateOfficialHeaderBand(pageWidth));
            report.Bands.Add(CreateOfficialTableHeaderBand(pageWidth, headers, widths));
            report.Bands.Add(CreateOfficialDetailBand(report, pageWidth, widths, includeOci));
            report.Bands.Add(CreateOfficialFooterBand(pageWidth));

            // Applied after all bands are added, so any chrome it adds sits alongside the four
            // bands built here.
            FinancialPackageService.ApplyOfficialStatementChrome(report, "قائمة الدخل", null);

            return report;
        }

        private ReportHeaderBand CreateAnalyticalHeaderBand(float pageWidth)
        {
            return MelroliaAnalyticalReportStyle.BuildHeader(pageWidth, _request.StatementTitle, _request.SubTitle, _request.CompanyName, true);
        }

        /// <summary>
        /// Uses the official period caption and a rounding subtitle built for the fixed currency
        /// text passed here, not the request's SubTitle.
        /// </summary>
        private ReportHeaderBand CreateOfficialHeaderBand(float pageWidth)
        {
            return MelroliaAnalyticalReportStyle.BuildOfficialHeader(
                pageWidth,
                _request.StatementTitle,
                _request.OfficialPeriodCaption,
                FinancialPackageService.BuildIas151RoundingSubtitle(null, "بالدينار العراقي"),
                _request.CompanyName,
                true,
                true);
        }

        /// <summary>
        /// One header row of 32 units inside a 36-unit band. Each header takes the width at the
        /// same index, so headers must not outnumber widths.
        /// </summary>
        private PageHeaderBand CreateAnalyticalTableHeaderBand(float pageWidth, string[] headers, float[] widths)
        {
            var band = new PageHeaderBand
            {
                HeightF = 36f
            };

            var table = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new SizeF(pageWidth, 32f),
                Padding = new PaddingInfo(6, 6, 2, 2),
                TextAlignment = TextAlignment.MiddleCenter
            };

            var row = new XRTableRow { HeightF = 32f };
            for (int i = 0; i < headers.Length; i++)
            {
                // Only these two captions are left-aligned; every other header is centred.
                bool leftAlign = headers[i] == "البيان" || headers[i] == "مرجع";
                row.Cells.Add(new XRTableCell
                {
                    Text = headers[i],
                    WidthF = widths[i],
                    RightToLeft = RightToLeft.Yes,
                    Padding = new PaddingInfo(6, 6, 3, 3),
                    TextAlignment = leftAlign ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter
                });
            }

            table.Rows.Add(row);
            // Shared header styling is applied before the reverse step, so the reverse helper sees
            // a fully styled table.
            MelroliaAnalyticalReportStyle.ApplyHeaderTable(table, 9.5f);
            // The detail table goes through the same helper, so header and data columns keep the
            // same order.
            ApplyReverseTable(table);
            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// A taller 58-unit row with wrapping, so long captions that include the currency name can
        /// span two lines.
        /// </summary>
        private PageHeaderBand CreateOfficialTableHeaderBand(float pageWidth, string[] headers, float[] widths)
        {
            var band = new PageHeaderBand
            {
                HeightF = 62f
            };

            var table = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new SizeF(pageWidth, 58f),
                Borders = BorderSide.Bottom,
                BorderWidth = 1f,
                Font = new Font(MojibakeMap.ReportArabicFont, 10.5f, FontStyle.Bold),
                Padding = new PaddingInfo(6, 6, 3, 3),
                TextAlignment = TextAlignment.MiddleCenter
            };

            var row = new XRTableRow { HeightF = 58f };
            for (int i = 0; i < headers.Length; i++)
            {
                bool leftAlign = headers[i] == "البيان" || headers[i] == "مرجع";
                row.Cells.Add(new XRTableCell
                {
                    Text = headers[i],
                    WidthF = widths[i],
                    RightToLeft = RightToLeft.Yes,
                    Multiline = true,
                    WordWrap = true,
                    TextAlignment = leftAlign ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter,
                    Font = new Font(MojibakeMap.ReportArabicFont, 10.5f, FontStyle.Bold),
                    Padding = new PaddingInfo(6, 6, 3, 3)
                });
            }

            table.Rows.Add(row);
            ApplyReverseTable(table);
            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// One bound row is repeated per display record; KeepTogether keeps a record's row on a
        /// single page.
        /// </summary>
        private DetailBand CreateAnalyticalDetailBand(XtraReport report, float pageWidth, float[] widths, bool includeOci)
        {
            var detail = new DetailBand
            {
                HeightF = 30f,
                KeepTogether = true
            };

            var table = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new SizeF(pageWidth, 30f),
                Borders = BorderSide.Bottom | BorderSide.Left | BorderSide.Right,
                BorderColor = System.Drawing.Color.LightGray,
                BorderWidth = 0.7f,
                Font = new Font(MojibakeMap.Ios151ArabicFont, 9f),
                Padding = new PaddingInfo(6, 6, 3, 3)
            };

            var row = new XRTableRow
            {
                HeightF = 30f
            };
            // The label cell is created and then overridden to wrap and grow, so long line
            // descriptions increase the row height instead of being clipped.
            var label = CreateAnalyticalCell("Label", widths[1], TextAlignment.MiddleLeft);
            label.WordWrap = true;
            label.Multiline = true;
            label.CanGrow = true;
            label.RightToLeft = RightToLeft.Yes;
            label.TextAlignment = TextAlignment.MiddleLeft;
            label.Padding = new PaddingInfo(6, 6, 2, 2);
            // Cell order is Note, Label, CurrentAmount, CurrentPercent, then the three comparative
            // cells. Widths are indexed 0, 1, 2, 3, then 4, 5, 6, so the comparative cells need
            // the seven-entry widths array.
            row.Cells.Add(CreateAnalyticalCell("Note", widths[0], TextAlignment.MiddleCenter));
            row.Cells.Add(label);
            row.Cells.Add(CreateAnalyticalCell("CurrentAmount", widths[2], TextAlignment.MiddleRight));
            row.Cells.Add(CreateAnalyticalCell("CurrentPercent", widths[3], TextAlignment.MiddleRight));

            if (includeOci)
            {
                var change = CreateAnalyticalCell("CurrentChange", widths[5], TextAlignment.MiddleRight);
                // Colour is decided at print time from the cell's bound text, so each record is
                // judged separately.
                change.BeforePrint += ApplyNegativeColor;
                row.Cells.Add(CreateAnalyticalCell("PreviousAmount", widths[4], TextAlignment.MiddleRight));
                row.Cells.Add(change);
                row.Cells.Add(CreateAnalyticalCell("CurrentReference", widths[6], TextAlignment.MiddleRight));
            }

            table.Rows.Add(row);
            ApplyReverseTable(table);
            detail.Controls.Add(table);

            // Rules are matched on the display table's boolean IsHeader and IsTotal columns and
            // must be added both to the report's rule sheet and to the table that uses them.
            var headerRule = new FormattingRule
            {
                Condition = "[IsHeader] == True"
            };
            headerRule.Formatting.Font = new Font(MojibakeMap.Ios151ArabicFont, 9f, FontStyle.Bold);

            var totalRule = new FormattingRule
            {
                Condition = "[IsTotal] == True"
            };
            totalRule.Formatting.BackColor = MelroliaAnalyticalReportStyle.TotalBack;
            totalRule.Formatting.Font = new Font(MojibakeMap.Ios151ArabicFont, 9f, FontStyle.Bold);

            report.FormattingRuleSheet.Add(headerRule);
            report.FormattingRuleSheet.Add(totalRule);
            table.FormattingRules.Add(headerRule);
            table.FormattingRules.Add(totalRule);

            return detail;
        }

        /// <summary>
        /// Unlike the analytical band, styling here comes from a row BeforePrint handler instead of
        /// formatting rules, and the Label cell uses the expression-bound text cell.
        /// </summary>
        private DetailBand CreateOfficialDetailBand(XtraReport report, float pageWidth, float[] widths, bool includeOci)
        {
            var detail = new DetailBand
            {
                HeightF = 28f,
                KeepTogether = true
            };

            var table = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new SizeF(pageWidth, 28f),
                Borders = BorderSide.None,
                Font = new Font(MojibakeMap.ReportArabicFont, 10f, FontStyle.Regular),
                Padding = new PaddingInfo(2, 2, 1, 1)
            };

            var row = new XRTableRow
            {
                HeightF = 28f
            };

            row.Cells.Add(CreateOfficialCell("Code", widths[0], TextAlignment.MiddleCenter));
            row.Cells.Add(CreateOfficialCell("Note", widths[1], TextAlignment.MiddleCenter));
            row.Cells.Add(CreateReportTextCellWithExpression("Label", widths[2]));
            row.Cells.Add(CreateOfficialCell("CurrentAmount", widths[3], TextAlignment.MiddleRight));

            if (includeOci)
            {
                row.Cells.Add(CreateOfficialCell("PreviousAmount", widths[4], TextAlignment.MiddleRight));
            }

            // The same row and cell objects print every record, so each run first resets borders
            // and fonts. Without that reset, a bold border set for a total row would carry over to
            // the ordinary rows after it.
            row.BeforePrint += delegate(object sender, System.ComponentModel.CancelEventArgs args)
            {
                XRTableRow self = sender as XRTableRow;
                if (self == null) return;
                // Reads the current record from the report's data source; if there is no
                // DataRowView, the cells keep whatever styling they last had.
                System.Data.DataRowView current = report.GetCurrentRow() as System.Data.DataRowView;
                if (current == null) return;
                string lineType = Convert.ToString(current["LineType"]) ?? string.Empty;
                bool isHeader = current["IsHeader"] != DBNull.Value && Convert.ToBoolean(current["IsHeader"]);
                bool isTotal = current["IsTotal"] != DBNull.Value && Convert.ToBoolean(current["IsTotal"]);
                foreach (XRTableCell cell in self.Cells)
                {
                    cell.Borders = BorderSide.None;
                    cell.BorderWidth = 0;
                    // Multiline centred cells whose text is longer than six characters, such as a
                    // seven-character code, drop from 10 to 8.8 points. This also replaces the
                    // font the Label cell was created with.
                    bool isLongWrap = cell.Multiline && cell.TextAlignment == TextAlignment.MiddleCenter && (cell.Text ?? string.Empty).Length > 6;
                    cell.Font = new Font(MojibakeMap.ReportArabicFont, isLongWrap ? 8.8f : 10f, FontStyle.Regular);
                }

                // Headers, Tax and SectionTotal rows get the heavier 1.2 bottom rule. Ebt and
                // other totals get a 1.0 rule. Tax and SectionTotal are flagged as totals too, but
                // this branch is checked first.
                if (isHeader || lineType == "Tax" || lineType == "SectionTotal")
                {
                    foreach (XRTableCell cell in self.Cells)
                    {
                        cell.Borders = BorderSide.Bottom;
                        cell.BorderWidth = 1.2f;
                        bool isLongWrap = cell.Multiline && cell.TextAlignment == TextAlignment.MiddleCenter && (cell.Text ?? string.Empty).Length > 6;
                        cell.Font = new Font(MojibakeMap.ReportArabicFont, isLongWrap ? 8.8f : 10f, FontStyle.Bold);
                    }
                }
                else if (isTotal || lineType == "Ebt")
                {
                    foreach (XRTableCell cell in self.Cells)
                    {
                        cell.Borders = BorderSide.Bottom;
                        cell.BorderWidth = 1f;
                        bool isLongWrap = cell.Multiline && cell.TextAlignment == TextAlignment.MiddleCenter && (cell.Text ?? string.Empty).Length > 6;
                        cell.Font = new Font(MojibakeMap.ReportArabicFont, isLongWrap ? 8.8f : 10f, FontStyle.Bold);
                    }
                }
            };

            table.Rows.Add(row);
            ApplyReverseTable(table);
            detail.Controls.Add(table);
            return detail;
        }

        private PageFooterBand CreateAnalyticalFooterBand(float pageWidth)
        {
            return MelroliaReportFooter.Build(pageWidth, new MelroliaReportFooter.FooterOptions { IsOfficial = false });
        }

        private PageFooterBand CreateOfficialFooterBand(float pageWidth)
        {
            return MelroliaReportFooter.Build(pageWidth);
        }

        /// <summary>
        /// Fields the helper treats as text, and not as amounts, are left-aligned; the rest use the
        /// helper's alignment for the field. Amount fields also get the no-wrap treatment.
        /// </summary>
        private XRTableCell CreateAnalyticalCell(string field, float widthF, TextAlignment alignment)
        {
            bool isText = ArabicReportLayoutHelper.IsTextField(field) && !ArabicReportLayoutHelper.IsAmountField(field);
            var cell = new XRTableCell
            {
                WidthF = widthF,
                TextAlignment = isText ? TextAlignment.MiddleLeft : ArabicReportLayoutHelper.NormalizeReportAlignment(field, alignment),
                RightToLeft = RightToLeft.Yes,
                CanGrow = true,
                WordWrap = false,
                Multiline = false,
                Font = new Font(MojibakeMap.Ios151ArabicFont, 9f),
                Padding = new PaddingInfo(6, 6, 2, 2)
            };
            if (ArabicReportLayoutHelper.IsAmountField(field))
            {
                ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);
            }
            // The text is bound at BeforePrint to the display column of the same name, so field
            // must be a column of the analytical display table.
            cell.ExpressionBindings.Add(new ExpressionBinding(
                "BeforePrint",
                "Text",
                "[" + field + "]"));
            return cell;
        }

        /// <summary>
        /// Only Code and Note (any case) count as text here: they grow, wrap and use 9.2 points.
        /// Other fields stay on a single 10-point line, and amount fields are kept from wrapping.
        /// </summary>
        private XRTableCell CreateOfficialCell(string field, float widthF, TextAlignment alignment)
        {
            bool isAmount = ArabicReportLayoutHelper.IsAmountField(field);
            bool isText = !isAmount && (string.Equals(field, "Code", StringComparison.OrdinalIgnoreCase)
                || string.Equals(field, "Note", StringComparison.OrdinalIgnoreCase));
            var cell = new XRTableCell
            {
                WidthF = widthF,
                TextAlignment = ArabicReportLayoutHelper.NormalizeReportAlignment(field, alignment),
                RightToLeft = RightToLeft.Yes,
                CanGrow = isText,
                WordWrap = isText,
                Multiline = isText,
                Font = new Font(MojibakeMap.ReportArabicFont, isText ? 9.2f : 10f, FontStyle.Regular),
                Padding = new PaddingInfo(2, 2, 1, 1)
            };
            if (isAmount)
            {
                ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);
            }
            cell.ExpressionBindings.Add(new ExpressionBinding(
                "BeforePrint",
                "Text",
                "[" + field + "]"));
            return cell;
        }

        /// <summary>
        /// Creates a wrapping, right-aligned cell with extra right padding, then lets the shared
        /// layout helper adjust it for the given field before the binding is added.
        /// </summary>
        private XRTableCell CreateReportTextCellWithExpression(string field, float widthF)
        {
            var cell = new XRTableCell
            {
                WidthF = widthF,
                TextAlignment = TextAlignment.MiddleRight,
                RightToLeft = RightToLeft.Yes,
                CanGrow = true,
                WordWrap = true,
                Multiline = true,
                Font = new Font(MojibakeMap.Ios151ArabicFont, 10f, FontStyle.Regular),
                Padding = new PaddingInfo(2, 8, 2, 2)
            };
            ArabicReportLayoutHelper.ApplyReportCellLayout(cell, field, TextAlignment.MiddleRight);
            cell.ExpressionBindings.Add(new ExpressionBinding(
                "BeforePrint",
                "Text",
                "[" + field + "]"));
            return cell;
        }

        /// <summary>
        /// Paints the cell red when its printed text starts with "(", or when it is longer than one
        /// character and starts or ends with an em dash. A lone "—" from a null value stays black,
        /// while "(1,250)" turns red.
        /// </summary>
        private static void ApplyNegativeColor(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var cell = sender as XRTableCell;
            if (cell == null)
            {
                return;
            }

            string value = (cell.Text ?? string.Empty).Trim();
            bool isNegative = value.StartsWith("(", System.StringComparison.Ordinal)
                || (value.Length > 1 && (value.StartsWith("—", System.StringComparison.Ordinal)
                    || value.EndsWith("—", System.StringComparison.Ordinal)));

            cell.ForeColor = isNegative ? System.Drawing.Color.Red : System.Drawing.Color.Black;
        }

        /// <summary>
        /// Every table in this class goes through this wrapper, so column order is changed in one
        /// place.
        /// </summary>
        private void ApplyReverseTable(XRTable table)
        {
            ArabicReportLayoutHelper.ReverseTable(table);
        }
    }
}
