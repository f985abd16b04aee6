/*
 * Turns a cash-flow DataTable and a CashFlowPrintRequest into a DevExpress XtraReport, using
 * either a coloured analytical layout or a black-and-white official statement as chosen by
 * request.IsOfficial. Both layouts first pass the source through PrepareAnalyticalData. That step
 * turns every amount into display text, routes each row's current amount into CashNote1, CashNote2
 * or TotalAmount by item code, joins comparison-period amounts by ItemCode and drops section
 * headers that have no figures under them. Each layout then picks its column set, turns width
 * ratios into widths and builds its header and detail tables in left-to-right order before
 * reversing them so they read right to left. Per-row bold, total and border styling is applied in
 * BeforePrint handlers that read the current data row through the report. The static TitleFor and
 * BuildOfficialPeriodCaption helpers only produce caption text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

namespace RalveDor.AppReports.Builders
{
    /// <summary>
    /// Instances are created only inside Build; the private constructor and the two readonly fields
    /// carry the inputs for a single report build.
    /// </summary>
    public sealed class CashFlowStatementReportBuilder
    {
        /// <summary>
        /// May be null; PrepareAnalyticalData then returns an empty table with the full schema, so
        /// a report with no detail rows is still produced.
        /// </summary>
        private readonly DataTable _printSource;
        private readonly CashFlowPrintRequest _request;

        private CashFlowStatementReportBuilder(DataTable printSource, CashFlowPrintRequest request)
        {
            _printSource = printSource;
            // A null request is rejected up front because Build reads IsOfficial straight away and
            // every band builder reads titles, captions or flags from it.
            _request = request ?? throw new ArgumentNullException(nameof(request));
        }

        public static XtraReport Build(DataTable printSource, CashFlowPrintRequest request)
        {
            var builder = new CashFlowStatementReportBuilder(printSource, request);
            // Both branches bind the same prepared data and differ only in column choice, margins,
            // fonts and row styling.
            return builder._request.IsOfficial
                ? builder.BuildOfficial()
                : builder.BuildAnalytical();
        }

        public static string TitleFor(CashFlowStatementService.CashFlowMethod method)
        {
            // Only Indirect gets the first suffix, so any other enum value, present or future,
            // falls into the activities branch.
            string suffix = method == CashFlowStatementService.CashFlowMethod.Indirect
                ? "شجرة الحسابات"
                : "الأنشطة";
            return "قائمة التدفقات النقدية - " + suffix;
        }

        public static string BuildOfficialPeriodCaption(
            DateTime fiscalYearStart,
            DateTime fiscalYearEnd,
            DateTime fromDate,
            DateTime toDate,
            CashFlowStatementService.CashFlowMethod method)
        {
            // The method label is appended in parentheses to both caption forms below.
            string method_ar = method == CashFlowStatementService.CashFlowMethod.Indirect
                ? "الطريقة غير المباشرة - شجرة الحسابات"
                : "الطريقة المباشرة - الأنشطة";
            // Time-of-day parts are dropped so that a period starting at midnight compares equal
            // to the fiscal-year bounds.
            DateTime yearStart = fiscalYearStart.Date;
            DateTime yearEnd = fiscalYearEnd.Date;

            // Only an exact full-year match uses the fiscal-year policy caption; a partial range
            // such as the first half of the year falls through to the explicit from/to caption
            // below.
            if (fromDate.Date == yearStart && toDate.Date == yearEnd)
            {
                // The normalized year bounds are passed alongside toDate, which is passed with its
                // time part intact.
                return MelroliaFiscalYearPolicyService.BuildOfficialPeriodCaption(yearStart, yearEnd, toDate)
                       + " (" + method_ar + ")";
            }

            // Any partial or cross-year range is described by its own two dates, each formatted by
            // MelroliaFormats.FormatDate.
            return "للفترة من " + MelroliaFormats.FormatDate(fromDate)
                   + " إلى " + MelroliaFormats.FormatDate(toDate)
                   + " (" + method_ar
                   + ")";
        }

        // ===============================================================
        // النسخة التحليلية - مع شريط عنوان ملوّن
        // ===============================================================
        private XtraReport BuildAnalytical()
        {
            // Columns are chosen first because their count drives the page orientation decision.
            var cols = GetAnalyticalColumns(_request);
            int colCount = cols.Length;
            // With a comparison there are 4 columns, so amountCols is 2; without one there are 3,
            // so amountCols is 1.
            int amountCols = colCount - 2; // عمودا النوع والوصف لا يدخلان في حساب الأعمدة النقدية

            // Orientation comes from the shared helper based on the column counts; the margins are
            // 40 on the left and right and 65 on the top and bottom.
            var report = CreateReport(
                ArabicReportLayoutHelper.ShouldUseSmartLandscape(colCount, amountCols, 0),
                40, 40, 65, 65);
            // Every table below is sized to this printable width, so it spans exactly from margin
            // to margin.
            float contentWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;

            // The prepared table is a new DataTable; the source table is only read.
            var printableData = PrepareAnalyticalData(_printSource, _request);

            // This replaces the RightToLeft.Yes set by CreateReport; the Arabic reading order
            // comes from reversing the table columns instead.
            report.RightToLeft = RightToLeft.No;
            report.DataSource = printableData;
            // DataMember must equal the prepared table's name, CashFlowPrintStatement, for the
            // GetCurrentColumnValue bindings in the detail cells to resolve.
            report.DataMember = printableData.TableName;

            // The report header prints once, the page header repeats the column captions, the
            // detail band prints once per prepared row and the page footer closes each page.
            report.Bands.Add(BuildAnalyticalHeaderBand(contentWidth));
            report.Bands.Add(BuildAnalyticalColumnHeaderBand(contentWidth, cols));
            report.Bands.Add(BuildAnalyticalDetailBand(report, contentWidth, cols));
            report.Bands.Add(BuildAnalyticalFooterBand(contentWidth));

            // Signatures are added after the bands exist, and the request title is passed along.
            FinancialPackageService.ApplyAnalyticalStandaloneSignaturesIfEnabled(report, _request.Title);

            return report;
        }

        /// <summary>
        /// Each field name must be a column of the prepared table. Both sets' ratios add up to
        /// 1.00: 0.13+0.43+0.22+0.22 and 0.15+0.50+0.35. The analytical layout shows CurrentAmount,
        /// so the CashNote and TotalAmount routing does not affect it.
        /// </summary>
        private static CashFlowColumn[] GetAnalyticalColumns(CashFlowPrintRequest request)
        {
            if (request != null && request.HasComparison)
            {
                // The default currency name is resolved once and appended to both amount captions.
                string fy = App.CurrencyFormatter.ResolveDefaultCurrencyName(null);
                return new[]
                {
                    new CashFlowColumn("Guide", "النوع", 0.13f, TextAlignment.MiddleCenter),
                    new CashFlowColumn("AccountName", "البيان", 0.43f, TextAlignment.MiddleRight),
                    new CashFlowColumn("CurrentAmount", "الفترة الحالية (" + fy + ")", 0.22f, TextAlignment.MiddleRight),
                    new CashFlowColumn("PreviousAmount", GetDisplayPreviousCaption(request) + " (" + fy + ")", 0.22f, TextAlignment.MiddleRight)
                };
            }

            // Without a comparison there is a single current-amount column, which gets the widest
            // share at 0.35.
            return new[]
            {
                new CashFlowColumn("Guide", "النوع", 0.15f, TextAlignment.MiddleCenter),
                new CashFlowColumn("AccountName", "البيان", 0.50f, TextAlignment.MiddleRight),
                new CashFlowColumn("CurrentAmount", "المبلغ حسب الفترة (" + App.CurrencyFormatter.ResolveDefaultCurrencyName(null) + ")", 0.35f, TextAlignment.MiddleRight)
            };
        }

        /// <summary>
        /// Shared by the analytical and official layouts so that both label the comparison column
        /// the same way.
        /// </summary>
        private static string GetDisplayPreviousCaption(CashFlowPrintRequest request)
        {
            // A null request, or a caption that is null, empty or whitespace, falls back to the
            // built-in label.
            if (!string.IsNullOrWhiteSpace(request?.PreviousCaption))
                return request.PreviousCaption;
            return "الفترة السابقة";
        }

        /// <summary>
        /// Builds a new string-typed table in three steps: it indexes comparison rows, copies and
        /// routes each source row (skipping zero rows on request), then removes header rows left
        /// with no figures beneath them. Both layouts bind to its output.
        /// </summary>
        private static DataTable PrepareAnalyticalData(DataTable source, CashFlowPrintRequest request)
        {
            // بناء قاموس مبالغ الفترة السابقة بمفتاح الرمز (نص)
            var prevByCode = new Dictionary<string, DataRow>(StringComparer.Ordinal);
            // Comparison rows are keyed by ItemCode using case-sensitive ordinal matching; empty
            // codes are ignored and only the first row for a repeated code is kept.
            if (request != null && request.HasComparison)
            {
                foreach (DataRow prevRow in request.Comparison.Rows)
                {
                    string code = Convert.ToString(prevRow["ItemCode"]) ?? "";
                    if (code.Length > 0 && !prevByCode.ContainsKey(code))
                        prevByCode.Add(code, prevRow);
                }
            }

            // Amounts are stored as text so that formatted numbers, dashes and blanks can be bound
            // directly without format strings. The schema is the same whatever columns the source
            // has.
            var result = new DataTable("CashFlowPrintStatement");
            result.Columns.Add("ItemCode", typeof(string));
            result.Columns.Add("AccountType", typeof(string));
            result.Columns.Add("Guide", typeof(string));
            result.Columns.Add("AccountName", typeof(string));
            result.Columns.Add("CurrentAmount", typeof(string));
            result.Columns.Add("CashNote1", typeof(string));
            result.Columns.Add("CashNote2", typeof(string));
            result.Columns.Add("TotalAmount", typeof(string));
            result.Columns.Add("PreviousAmount", typeof(string));
            result.Columns.Add("IsBold", typeof(bool));
            result.Columns.Add("IsTotal", typeof(bool));

            // A null source yields the empty table with its schema, so binding and band building
            // still succeed.
            if (source == null)
                return result;

            foreach (DataRow src in source.Rows)
            {
                var row = result.NewRow();
                string itemCode = Convert.ToString(src["ItemCode"]) ?? "";
                // AccountType is optional in the source; when it is missing it becomes empty,
                // which means the zero-row skip, which needs type P, never removes that row.
                string accountType = src.Table.Columns.Contains("AccountType")
                    ? (Convert.ToString(src["AccountType"]) ?? "")
                    : "";

                // The current figure comes from the source's CurrentAmount, while the previous
                // figure comes from the comparison row's TotalAmount column; the two tables use
                // different column names.
                string currentAmount = GetAmountText(src, "CurrentAmount", itemCode, accountType);
                string previousAmount = "";
                DataRow prevMatch;
                // Rows without a comparison match keep a blank previous amount. The skip that
                // follows drops a row only when HideZeroRows is on, the type is P in any case, the
                // code is not CASHEND, CASHEND_CURR, NOTE_DATA or ENDC, and both amounts are
                // blank. A zero CASH_MOV row survives because GetAmountText gives it a dash rather
                // than a blank.
                if (prevByCode.TryGetValue(itemCode, out prevMatch))
                    previousAmount = GetAmountText(prevMatch, "TotalAmount", itemCode, accountType);

                // تخطي الصفوف الصفرية في البنود غير الإجمالية
                if (request != null && request.HideZeroRows &&
                    string.Equals(accountType, "P", StringComparison.OrdinalIgnoreCase) &&
                    itemCode != "CASHEND" &&
                    itemCode != "CASHEND_CURR" &&
                    itemCode != "NOTE_DATA" &&
                    itemCode != "ENDC" &&
                    string.IsNullOrWhiteSpace(currentAmount) &&
                    string.IsNullOrWhiteSpace(previousAmount))
                    continue;

                // The row is filled only after the skip check, so skipped rows are never added to
                // the result.
                row["ItemCode"] = itemCode;
                row["AccountType"] = accountType;
                string an = Convert.ToString(src["Guide"]) ?? "";
                // Guide text longer than 10 characters has each tab expanded to four spaces;
                // shorter text is copied as it is.
                row["Guide"] = an.Length > 10 ? an.Replace("\t", "    ") : an;
                row["AccountName"] = Convert.ToString(src["AccountName"]) ?? "";
                row["CurrentAmount"] = currentAmount;
                row["CashNote1"] = "";
                row["CashNote2"] = "";
                row["TotalAmount"] = "";
                row["PreviousAmount"] = previousAmount;
                // A missing column or a DBNull value counts as false for both flags.
                row["IsBold"] = src.Table.Columns.Contains("IsBold") && src["IsBold"] != DBNull.Value && Convert.ToBoolean(src["IsBold"]);
                row["IsTotal"] = src.Table.Columns.Contains("IsTotal") && src["IsTotal"] != DBNull.Value && Convert.ToBoolean(src["IsTotal"]);

                // Blank amounts are never routed. For example, NI goes to CashNote2, BEGIN or
                // CASHEND_CURR goes to TotalAmount, and any other P row goes to CashNote1. Rows of
                // other types, such as A, keep their figure only in CurrentAmount, so the official
                // layout shows none of their current amount.
                if (!string.IsNullOrWhiteSpace(currentAmount))
                {
                    if (itemCode == "NI" || itemCode == "ADJ" || itemCode == "AJTXA")
                        row["CashNote2"] = currentAmount;
                    else if (itemCode == "INTER" || itemCode == "INTERDIV" || itemCode == "INTERINT" ||
                             itemCode == "BEGIN" || itemCode == "ENDC" || itemCode == "CASHEND" || itemCode == "CASHEND_CURR")
                        row["TotalAmount"] = currentAmount;
                    else if (accountType == "P")
                        row["CashNote1"] = currentAmount;
                }

                result.Rows.Add(row);
            }

            // The loop runs backwards so that removing row i leaves the indices of the rows still
            // to be visited, which are all below i, unchanged.
            for (int i = result.Rows.Count - 1; i >= 0; i--)
            {
                DataRow row = result.Rows[i];
                string accountName = (Convert.ToString(row["AccountName"]) ?? "").Trim();
                string accountType = (Convert.ToString(row["AccountType"]) ?? "").Trim();

                // A row counts as a header when its trimmed name ends in ION or HDR
                // (case-sensitive) and it is neither a PERIOD or NOTE row nor named starting with
                // NOTE, NET or IFR.
                bool isHeaderLabel = (accountName.EndsWith("ION", StringComparison.Ordinal) || accountName.EndsWith("HDR", StringComparison.Ordinal)) &&
                                     !string.Equals(accountType, "PERIOD", StringComparison.OrdinalIgnoreCase) &&
                                     !string.Equals(accountType, "NOTE", StringComparison.OrdinalIgnoreCase) &&
                                     !accountName.StartsWith("NOTE", StringComparison.Ordinal) &&
                                     !accountName.StartsWith("NET", StringComparison.Ordinal) &&
                                     !accountName.StartsWith("IFR", StringComparison.Ordinal);

                if (isHeaderLabel)
                {
                    bool hasData = false;
                    // The scan covers only the rows under this header up to the next section
                    // boundary; if the header is the last row, the loop does not run and the
                    // header is removed.
                    for (int j = i + 1; j < result.Rows.Count; j++)
                    {
                        DataRow nextRow = result.Rows[j];
                        string nextAccountType = (Convert.ToString(nextRow["AccountType"]) ?? "").Trim();
                        string nextAccountName = (Convert.ToString(nextRow["AccountName"]) ?? "").Trim();

                        // A PERIOD, NOTE or A row, another name ending in ION, or any bold row
                        // ends the section. A name ending in HDR does not end it unless that row
                        // is bold.
                        if (string.Equals(nextAccountType, "PERIOD", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(nextAccountType, "NOTE", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(nextAccountType, "A", StringComparison.OrdinalIgnoreCase) ||
                            nextAccountName.EndsWith("ION", StringComparison.Ordinal) ||
                            (nextRow["IsBold"] != DBNull.Value && Convert.ToBoolean(nextRow["IsBold"])))
                        {
                            break; // وصلنا إلى بند آخر أو سطر بارز، فلنوقف البحث
                        }

                        // CashNote1 is filled only from a non-blank CurrentAmount, so in practice
                        // the current or previous amount decides. For example, a header followed
                        // only by blank P rows and then a bold row is removed.
                        if (!string.IsNullOrWhiteSpace(Convert.ToString(nextRow["CurrentAmount"])) ||
                            !string.IsNullOrWhiteSpace(Convert.ToString(nextRow["CashNote1"])) ||
                            !string.IsNullOrWhiteSpace(Convert.ToString(nextRow["PreviousAmount"])))
                        {
                            hasData = true;
                            break;
                        }
                    }

                    // إذا لم يوجد أي قيمة مالية تحت العنوان يُحذف العنوان.
                    if (!hasData)
                    {
                        // Because the loop moves downward, this removal does not disturb the
                        // earlier decisions made about rows further down.
                        result.Rows.RemoveAt(i);
                        continue; // تم حذف العنوان بالكامل بسلام
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Converts one amount cell to display text. A missing column or DBNull gives a blank; a
        /// value that is not numeric makes Convert.ToDecimal throw, which ends the build.
        /// </summary>
        private static string GetAmountText(DataRow row, string columnName, string itemCode, string accountType)
        {
            if (!row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
                return "";

            decimal value = Convert.ToDecimal(row[columnName]);
            // Zero prints as a dash for PERIOD rows and for the CASHEND, CASHEND_CURR and CASH_MOV
            // codes, so those lines stay visible. Any other zero becomes blank, which lets the
            // zero-row skip and the header pruning treat it as empty.
            if (value == 0m)
            {
                if (string.Equals(accountType, "PERIOD", StringComparison.OrdinalIgnoreCase) ||
                    itemCode == "CASHEND" ||
                    itemCode == "CASHEND_CURR" ||
                    itemCode == "CASH_MOV")
                    return "—";
                return "";
            }

            // Non-zero values, including negatives, are formatted by the shared helper with the
            // flags shown.
            return ArabicReportLayoutHelper.FormatSmartAmount(value, false, true, -1);
        }

        /// <summary>
        /// Reports whether any row holds real content in the given column. A dash does not count,
        /// so a P row such as CASH_MOV whose zero became a dash in CashNote1 does not by itself
        /// bring in the note columns.
        /// </summary>
        private static bool HasAnyNoteRange(DataTable source, string columnName)
        {
            if (source == null || !source.Columns.Contains(columnName))
                return false;

            foreach (DataRow row in source.Rows)
            {
                string value = Convert.ToString(row[columnName]);
                // Leading and trailing whitespace is ignored when comparing against the dash.
                if (!string.IsNullOrWhiteSpace(value) && value.Trim() != "—")
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns one of four column sets, all tied to the prepared table. Each set's ratios add
        /// up to 1.00; for example, the comparison set with notes is
        /// 0.11+0.40+0.115+0.115+0.125+0.135. Without note columns, only rows whose amount was
        /// routed to TotalAmount show a current figure.
        /// </summary>
        private static CashFlowColumn[] GetOfficialColumns(CashFlowPrintRequest request, bool hasNoteRanges)
        {
            // The currency is added through ComposeLabel only in the two sets without note
            // columns.
            string currency = App.CurrencyFormatter.ResolveDefaultCurrencyName(null);

            if (!hasNoteRanges)
            {
                if (request != null && request.HasComparison)
                {
                    return new[]
                    {
                        new CashFlowColumn("Guide", "النوع", 0.14f, TextAlignment.MiddleCenter),
                        new CashFlowColumn("AccountName", "البيان", 0.48f, TextAlignment.MiddleRight),
                        new CashFlowColumn("TotalAmount", App.CurrencyFormatter.ComposeLabel("الفترة الحالية", currency), 0.19f, TextAlignment.MiddleRight),
                        new CashFlowColumn("PreviousAmount", App.CurrencyFormatter.ComposeLabel(GetDisplayPreviousCaption(request), currency), 0.19f, TextAlignment.MiddleRight)
                    };
                }

                return new[]
                {
                    new CashFlowColumn("Guide", "النوع", 0.15f, TextAlignment.MiddleCenter),
                    new CashFlowColumn("AccountName", "البيان", 0.57f, TextAlignment.MiddleRight),
                    new CashFlowColumn("TotalAmount", App.CurrencyFormatter.ComposeLabel("المبلغ", currency), 0.28f, TextAlignment.MiddleRight)
                };
            }

            // With note columns, the current and comparison captions carry no currency label,
            // unlike the sets above.
            if (request != null && request.HasComparison)
            {
                return new[]
                {
                    new CashFlowColumn("Guide", "النوع", 0.11f, TextAlignment.MiddleCenter),
                    new CashFlowColumn("AccountName", "البيان", 0.40f, TextAlignment.MiddleRight),
                    new CashFlowColumn("CashNote1", "ملاحظة (1)", 0.115f, TextAlignment.MiddleRight),
                    new CashFlowColumn("CashNote2", "ملاحظة (2)", 0.115f, TextAlignment.MiddleRight),
                    new CashFlowColumn("TotalAmount", "نطاق ملاحظات", 0.125f, TextAlignment.MiddleRight),
                    new CashFlowColumn("PreviousAmount", GetDisplayPreviousCaption(request), 0.135f, TextAlignment.MiddleRight)
                };
            }

            return new[]
            {
                new CashFlowColumn("Guide", "النوع", 0.12f, TextAlignment.MiddleCenter),
                new CashFlowColumn("AccountName", "البيان", 0.46f, TextAlignment.MiddleRight),
                new CashFlowColumn("CashNote1", "ملاحظة (1)", 0.135f, TextAlignment.MiddleRight),
                new CashFlowColumn("CashNote2", "ملاحظة (2)", 0.135f, TextAlignment.MiddleRight),
                new CashFlowColumn("TotalAmount", "نطاق ملاحظات", 0.15f, TextAlignment.MiddleRight)
            };
        }

        // ---------- النسخة التحليلية (شريط عنوان ملوّن) ----------
        private ReportHeaderBand BuildAnalyticalHeaderBand(float width)
        {
            // Delegates the coloured title strip to the shared style, passing the request's title,
            // subtitle and company name.
            return MelroliaAnalyticalReportStyle.BuildHeader(
                width,
                _request.Title,
                _request.SubTitle,
                _request.CompanyName);
        }

        private PageHeaderBand BuildAnalyticalColumnHeaderBand(float width, CashFlowColumn[] cols)
        {
            // The band is 36 tall so that the 32-tall caption table built below fits with a little
            // spare space.
            var band = new PageHeaderBand
            {
                HeightF = 36
            };

            var table = BuildAnalyticalTable(
                width,
                cols,
                new Font(ArabicUiFontHelper.GetUiFontFamilyName(), 9.25f, FontStyle.Bold),
                MelroliaAnalyticalReportStyle.HeaderBack,
                MelroliaAnalyticalReportStyle.HeaderFore,
                32,
                true);

            // The shared header styling is applied after the table is built, at the same 9.25 size
            // as the font passed in.
            MelroliaAnalyticalReportStyle.ApplyHeaderTable(table, 9.25f);
            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// Builds a single row of caption cells. It is also used for the official column header,
        /// where bordered is false and the table gets no side or bottom borders.
        /// </summary>
        private XRTable BuildAnalyticalTable(
            float width,
            CashFlowColumn[] cols,
            Font font,
            Color background,
            Color foreground,
            float height,
            bool bordered)
        {
            var table = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new SizeF(width, height),
                Borders = bordered ? BorderSide.Left | BorderSide.Right | BorderSide.Bottom : BorderSide.None,
                BorderWidth = bordered ? 1 : 0,
                BackColor = background,
                ForeColor = foreground,
                Font = font,
                Padding = new PaddingInfo(4, 4, 2, 2),
                TextAlignment = TextAlignment.MiddleCenter
            };

            var row = new XRTableRow
            {
                HeightF = height
            };

            // تطبيق أعمدة العرض مرة واحدة ثم عكسها داخل الجدول لثبات الاتجاه العربي.
            float[] analyticalWidths = AllocateColumnWidths(cols, width);

            for (int i = 0; i < cols.Length; i++)
            {
                var col = cols[i];
                // The AccountName caption is left-aligned inside a right-to-left cell, while every
                // other caption is centred; the field comparison ignores case.
                bool isText = string.Equals(col.FieldName, "AccountName", StringComparison.OrdinalIgnoreCase);

                row.Cells.Add(new XRTableCell
                {
                    Text = col.Caption,
                    WidthF = analyticalWidths[i],
                    RightToLeft = RightToLeft.Yes,
                    Padding = new PaddingInfo(6, 6, 3, 3),
                    TextAlignment = isText
                        ? TextAlignment.MiddleLeft
                        : TextAlignment.MiddleCenter
                });
            }

            table.Rows.Add(row);
            // Reversal happens after all cells exist. The detail table is reversed the same way,
            // so caption and data columns stay aligned.
            ReverseTable(table);
            return table;
        }

        private DetailBand BuildAnalyticalDetailBand(
            XtraReport report,
            float width,
            CashFlowColumn[] cols)
        {
            var band = new DetailBand
            {
                HeightF = 30,
                KeepTogether = true
            };

            // Passing true selects light-gray borders and the coloured bold and total shading in
            // the row handler.
            var table = BuildAnalyticalDataTable(
                report,
                width,
                cols,
                new Font(ArabicUiFontHelper.GetUiFontFamilyName(), 8.75f),
                true);

            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// Builds one template data row whose cells are bound through GetCurrentColumnValue and
        /// evaluated for each prepared row at BeforePrint. The analytical flag switches between
        /// bordered, shaded styling and plain styling.
        /// </summary>
        private XRTable BuildAnalyticalDataTable(
            XtraReport report,
            float width,
            CashFlowColumn[] cols,
            Font font,
            bool analytical)
        {
            var table = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new SizeF(width, 30),
                Borders = analytical ? BorderSide.Left | BorderSide.Right | BorderSide.Bottom : BorderSide.None,
                BorderColor = analytical ? Color.LightGray : Color.Transparent,
                BorderWidth = analytical ? 0.7f : 0,
                Font = font,
                Padding = new PaddingInfo(3, 3, 2, 2),
                // تم تفعيل الاتجاه الأيسر لليمين حفاظاً على بنيان الصفوف المبرمج.
                RightToLeft = RightToLeft.No
            };

            var dataRow = new XRTableRow
            {
                HeightF = 30
            };

            float[] analyticalWidths = AllocateColumnWidths(cols, width);

            for (int i = 0; i < cols.Length; i++)
            {
                // تطبيق أعمدة العرض مرة واحدة ثم عكسها داخل الجدول لثبات الاتجاه العربي.
                var col = cols[i];
                // Field name and caption are combined so that the helper's alignment and field
                // classification can match on either one.
                string fieldDescriptor = col.FieldName + " " + col.Caption;

                var cell = new XRTableCell
                {
                    WidthF = analyticalWidths[i],
                    TextAlignment = ArabicReportLayoutHelper.NormalizeReportAlignment(fieldDescriptor, col.Alignment),
                    CanGrow = true,
                    WordWrap = true,
                    Multiline = true,
                    Padding = new PaddingInfo(3, 3, 2, 2),
                    Font = font
                };

                // Amount cells get the no-wrap treatment. Text cells are switched to
                // right-to-left, left-aligned and given wider padding; any other cell keeps its
                // normalized alignment.
                if (ArabicReportLayoutHelper.IsAmountField(fieldDescriptor))
                {
                    ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);
                }
                else if (ArabicReportLayoutHelper.IsTextField(fieldDescriptor))
                {
                    cell.RightToLeft = RightToLeft.Yes;
                    cell.TextAlignment = TextAlignment.MiddleLeft;
                    cell.Padding = new PaddingInfo(6, 6, 3, 3);
                }

                // The binding uses the column's FieldName, so every name in cols must exist in the
                // prepared table.
                cell.ExpressionBindings.Add(new ExpressionBinding(
                    "BeforePrint",
                    "Text",
                    "GetCurrentColumnValue('" + col.FieldName + "')"));

                dataRow.Cells.Add(cell);
            }

            // The same cell objects print every row, so the handler first resets all cells to the
            // base style; otherwise a bold or total row's styling would carry over to the rows
            // after it.
            dataRow.BeforePrint += delegate (object sender, CancelEventArgs e)
            {
                var currentRow = sender as XRTableRow;
                // Styling is skipped when the current row is not a DataRowView, leaving the cells
                // in their previous state.
                var currentRowView = report.GetCurrentRow() as DataRowView;
                if (currentRow == null || currentRowView == null)
                    return;

                bool isBold = currentRowView.Row.Table.Columns.Contains("IsBold") &&
                              currentRowView["IsBold"] != DBNull.Value &&
                              Convert.ToBoolean(currentRowView["IsBold"]);

                bool isTotal = currentRowView.Row.Table.Columns.Contains("IsTotal") &&
                               currentRowView["IsTotal"] != DBNull.Value &&
                               Convert.ToBoolean(currentRowView["IsTotal"]);

                foreach (XRTableCell cell in currentRow.Cells)
                {
                    cell.Borders = analytical ? BorderSide.Left | BorderSide.Right | BorderSide.Bottom : BorderSide.None;
                    cell.BorderWidth = analytical ? 0.7f : 0;
                    cell.BorderColor = analytical ? Color.LightGray : Color.Transparent;
                    cell.Font = font;
                    cell.BackColor = Color.Transparent;
                    cell.ForeColor = Color.Black;
                }

                // IsTotal takes precedence over IsBold. In analytical mode totals get TotalBack
                // and bold rows get BoldBack; with analytical off the background stays transparent
                // and only the font becomes bold.
                if (isTotal)
                {
                    foreach (XRTableCell cell in currentRow.Cells)
                    {
                        cell.Font = new Font(font, FontStyle.Bold);
                        if (analytical)
                            cell.BackColor = MelroliaAnalyticalReportStyle.TotalBack;
                    }
                }
                else if (isBold)
                {
                    foreach (XRTableCell cell in currentRow.Cells)
                    {
                        cell.Font = new Font(font, FontStyle.Bold);
                        if (analytical)
                            cell.BackColor = MelroliaAnalyticalReportStyle.BoldBack;
                    }
                }
            };

            table.Rows.Add(dataRow);
            // After reversal, cell positions run opposite to cols, which BuildOfficialDetailBand
            // relies on when it looks up cells by index.
            ReverseTable(table);
            return table;
        }

        private PageFooterBand BuildAnalyticalFooterBand(float width)
        {
            // The footer is built explicitly as non-official, while the official layout uses the
            // footer's default options.
            return MelroliaReportFooter.Build(width, new MelroliaReportFooter.FooterOptions { IsOfficial = false });
        }

        // ---------- النسخة الرسمية (أسود وأبيض) ----------
        private XtraReport BuildOfficial()
        {
            // The official statement is always portrait, with margins of 40 on the left and right
            // and 44 on the top and bottom.
            var report = CreateReport(
                false,
                40, 40, 44, 44);
            float contentWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;

            report.RightToLeft = RightToLeft.No;

            // The same preparation is reused, so the official layout inherits the zero-row skip,
            // the header pruning and the amount routing.
            var printableData = PrepareAnalyticalData(_printSource, _request);
            // The note columns appear if either note column holds any real content anywhere in the
            // prepared data.
            bool hasNoteRanges = HasAnyNoteRange(printableData, "CashNote1") || HasAnyNoteRange(printableData, "CashNote2");
            var cols = GetOfficialColumns(_request, hasNoteRanges);

            report.DataSource = printableData;
            report.DataMember = printableData.TableName;

            report.Bands.Add(BuildOfficialHeaderBand(contentWidth));
            report.Bands.Add(BuildOfficialColumnHeaderBand(contentWidth, cols));
            report.Bands.Add(BuildOfficialDetailBand(report, contentWidth, cols));
            report.Bands.Add(BuildOfficialFooterBand(contentWidth));

            // The official chrome is applied last, once all bands are in place, and the request
            // title is passed along.
            FinancialPackageService.ApplyOfficialStatementChrome(report, _request.Title);

            return report;
        }


        private ReportHeaderBand BuildOfficialHeaderBand(float width)
        {
            // The title comes from FinancialPackageService rather than from the request, while the
            // period caption and company name come from the request.
            return MelroliaAnalyticalReportStyle.BuildOfficialHeader(
                width,
                FinancialPackageService.BuildCashFlowTitle(),
                _request.OfficialPeriodCaption,
                FinancialPackageService.BuildIas151RoundingSubtitle(),
                _request.CompanyName);
        }

        private PageHeaderBand BuildOfficialColumnHeaderBand(
            float width,
            CashFlowColumn[] cols)
        {
            // The band is 52 tall for a 48-tall caption table, leaving room for long captions to
            // wrap onto two lines.
            var band = new PageHeaderBand
            {
                HeightF = 52
            };

            var table = BuildAnalyticalTable(
                width,
                cols,
                new Font(ArabicUiFontHelper.GetStatementBodyFontFamilyName(), 9.5f, FontStyle.Bold),
                Color.White,
                Color.Black,
                48,
                false);

            // After building, each caption cell's borders are replaced by a single bottom rule,
            // and wrapping is enabled for long captions.
            foreach (XRTableCell cell in table.Rows[0].Cells)
            {
                cell.Borders = BorderSide.Bottom;
                cell.BorderWidth = 1.0f;
                cell.Multiline = true;
                cell.WordWrap = true;
            }

            band.Controls.Add(table);
            return band;
        }

        private DetailBand BuildOfficialDetailBand(
            XtraReport report,
            float width,
            CashFlowColumn[] cols)
        {
            // الجدول معكوس الأعمدة، لذا يُحسب الفهرس من النهاية.
            Func<string, int> findColumnIndex = fieldName =>
            {
                for (int c = 0; c < cols.Length; c++)
                {
                    if (string.Equals(cols[c].FieldName, fieldName, StringComparison.OrdinalIgnoreCase))
                        return cols.Length - 1 - c;
                }
                return -1;
            };

            var band = new DetailBand
            {
                HeightF = 25,
                KeepTogether = true
            };

            // Passing false produces borderless, transparent base styling; the table-level
            // settings below then adjust it further.
            var table = BuildAnalyticalDataTable(
                report,
                width,
                cols,
                new Font(ArabicUiFontHelper.GetStatementBodyFontFamilyName(), 9.2f),
                false);

            // The table is forced to the band's height of 25 so the detail band stays compact.
            table.LocationF = new PointF(0f, 0f);
            table.SizeF = new SizeF(width, 25);
            table.Borders = BorderSide.None;
            table.BorderWidth = 0f;
            table.Padding = new PaddingInfo(2, 2, 1, 1);

            if (table.Rows.Count > 0)
            {
                var row = table.Rows[0];
                row.HeightF = 25;

                int idxLine = findColumnIndex("AccountName");
                int idxGuide = findColumnIndex("Guide");
                int idxCol1 = findColumnIndex("CashNote1");
                int idxCol2 = findColumnIndex("CashNote2");
                int idxCol3 = findColumnIndex("TotalAmount");
                int idxPrev = findColumnIndex("PreviousAmount");

                // The Guide column uses a smaller 8-point regular font and may grow and wrap.
                if (idxGuide >= 0)
                {
                    row.Cells[idxGuide].Font = new Font(ArabicUiFontHelper.GetStatementBodyFontFamilyName(), 8.0f, FontStyle.Regular);
                    row.Cells[idxGuide].CanGrow = true;
                    row.Cells[idxGuide].Multiline = true;
                    row.Cells[idxGuide].WordWrap = true;
                }

                if (idxLine >= 0)
                {
                    row.Cells[idxLine].CanGrow = true;
                    row.Cells[idxLine].Multiline = true;
                    row.Cells[idxLine].WordWrap = true;
                    row.Cells[idxLine].RightToLeft = RightToLeft.Yes;
                    row.Cells[idxLine].TextAlignment = TextAlignment.MiddleLeft;
                    row.Cells[idxLine].Padding = new PaddingInfo(6, 6, 2, 2);
                }

                // The table-level handler fully resets each row's cells to white, borderless,
                // regular text, then applies styling by item code. Each branch checks its index so
                // that column sets without that column are skipped.
                table.BeforePrint += delegate (object sender, CancelEventArgs e)
                {
                    var rowView = report.GetCurrentRow() as DataRowView;
                    if (rowView == null)
                        return;

                    // A missing ItemCode column leaves the code empty, so none of the code-based
                    // branches match.
                    string itemCode = rowView.Row.Table.Columns.Contains("ItemCode")
                        ? (Convert.ToString(rowView["ItemCode"]) ?? "")
                        : "";
                    bool isBold = rowView.Row.Table.Columns.Contains("IsBold") &&
                                  rowView["IsBold"] != DBNull.Value &&
                                  Convert.ToBoolean(rowView["IsBold"]);
                    bool isTotal = rowView.Row.Table.Columns.Contains("IsTotal") &&
                                   rowView["IsTotal"] != DBNull.Value &&
                                   Convert.ToBoolean(rowView["IsTotal"]);

                    for (int i = 0; i < row.Cells.Count; i++)
                    {
                        var cell = (XRControl)row.Cells[i];

                        cell.Borders = BorderSide.None;
                        cell.BorderWidth = 0f;
                        cell.BorderColor = Color.Black;
                        cell.BackColor = Color.White;
                        cell.ForeColor = Color.Black;

                        cell.Font = i == idxGuide
                            ? new Font(ArabicUiFontHelper.GetStatementBodyFontFamilyName(), 8.0f, FontStyle.Regular)
                            : new Font(ArabicUiFontHelper.GetStatementBodyFontFamilyName(), 9.2f, FontStyle.Regular);
                    }

                    // Bold rows that are not totals get a bold label with a bottom rule; total
                    // rows are emphasised through the item-code branches below.
                    if (isBold && !isTotal && idxLine >= 0)
                    {
                        row.Cells[idxLine].Font = new Font(ArabicUiFontHelper.GetStatementBodyFontFamilyName(), 9.5f, FontStyle.Bold);
                        row.Cells[idxLine].Borders = BorderSide.Bottom;
                        row.Cells[idxLine].BorderWidth = 1.1f;
                    }

                    // These codes' amounts were routed to CashNote2, so that cell gets a bold font
                    // and a top rule.
                    if (itemCode == "NI" || itemCode == "ADJ" || itemCode == "AJTXA")
                    {
                        if (idxCol2 >= 0)
                        {
                            row.Cells[idxCol2].Font = new Font(ArabicUiFontHelper.GetStatementBodyFontFamilyName(), 9.4f, FontStyle.Bold);
                            row.Cells[idxCol2].Borders = BorderSide.Top;
                            row.Cells[idxCol2].BorderWidth = 1.2f;
                        }
                    }

                    // These codes' amounts sit in TotalAmount, which gets a bold font and a bottom
                    // rule. The label becomes bold only when the row is also flagged IsTotal.
                    // CASHEND_CURR is styled separately below.
                    if (itemCode == "INTER" || itemCode == "INTERDIV" || itemCode == "INTERINT" ||
                        itemCode == "BEGIN" || itemCode == "ENDC" || itemCode == "CASHEND")
                    {
                        if (idxCol3 >= 0)
                        {
                            row.Cells[idxCol3].Font = new Font(ArabicUiFontHelper.GetStatementBodyFontFamilyName(), 9.5f, FontStyle.Bold);
                            row.Cells[idxCol3].Borders = BorderSide.Bottom;
                            row.Cells[idxCol3].BorderWidth = 1.2f;

                            if (idxLine >= 0 && isTotal)
                            {
                                row.Cells[idxLine].Font = new Font(ArabicUiFontHelper.GetStatementBodyFontFamilyName(), 9.4f, FontStyle.Bold);
                            }
                        }
                    }

                    // CASHEND_CURR uses the largest sizes, 9.8 for the amount and 9.6 for the
                    // label, and its label is bold whether or not the row is flagged as a total.
                    if (itemCode == "CASHEND_CURR")
                    {
                        if (idxCol3 >= 0)
                        {
                            row.Cells[idxCol3].Font = new Font(ArabicUiFontHelper.GetStatementBodyFontFamilyName(), 9.8f, FontStyle.Bold);
                            row.Cells[idxCol3].Borders = BorderSide.Bottom;
                            row.Cells[idxCol3].BorderWidth = 1.2f;

                            if (idxLine >= 0)
                            {
                                row.Cells[idxLine].Font = new Font(ArabicUiFontHelper.GetStatementBodyFontFamilyName(), 9.6f, FontStyle.Bold);
                            }
                        }
                    }

                    if (itemCode == "NOTE_DATA" && idxLine >= 0)
                    {
                        row.Cells[idxLine].Font = new Font(ArabicUiFontHelper.GetStatementBodyFontFamilyName(), 9.0f, FontStyle.Italic);
                    }

                    // Alignment is reapplied on every row after the resets above, so AccountName
                    // stays left-aligned and Guide stays centred.
                    if (idxLine >= 0)
                    {
                        row.Cells[idxLine].TextAlignment = TextAlignment.MiddleLeft;
                    }

                    if (idxGuide >= 0)
                    {
                        row.Cells[idxGuide].TextAlignment = TextAlignment.MiddleCenter;
                    }

                    // The no-wrap treatment is applied to each amount column on every row, after
                    // the style resets above.
                    if (idxCol1 >= 0) ArabicReportLayoutHelper.ApplyAmountCellNoWrap(row.Cells[idxCol1]);
                    if (idxCol2 >= 0) ArabicReportLayoutHelper.ApplyAmountCellNoWrap(row.Cells[idxCol2]);
                    if (idxCol3 >= 0) ArabicReportLayoutHelper.ApplyAmountCellNoWrap(row.Cells[idxCol3]);

                    if (idxPrev >= 0)
                    {
                        ArabicReportLayoutHelper.ApplyAmountCellNoWrap(row.Cells[idxPrev]);
                        // The comparison figure is bold for total rows and for the two
                        // closing-cash codes.
                        if (isTotal || itemCode == "CASHEND_CURR" || itemCode == "CASHEND")
                        {
                            row.Cells[idxPrev].Font = new Font(ArabicUiFontHelper.GetStatementBodyFontFamilyName(), 9.5f, FontStyle.Bold);
                        }
                    }
                };
            }

            band.Controls.Add(table);
            return band;
        }

        private PageFooterBand BuildOfficialFooterBand(float width)
        {
            // Uses the footer's default options, unlike the analytical footer, which passes
            // IsOfficial false.
            return MelroliaReportFooter.Build(width);
        }

        // ---------- الهياكل المساعدة ----------
        private static XtraReport CreateReport(bool landscape, int left, int right, int top, int bottom)
        {
            // Every report is A4, with the margins given in the report's units.
            var report = new XtraReport
            {
                Landscape = landscape,
                PaperKind = DXPaperKind.A4,
                Margins = new DXMargins(left, right, top, bottom)
            };

            // اتجاه RTL عام للقالب (الجداول تبقى LTR مع عكس الأعمدة)
            report.RightToLeft = RightToLeft.Yes;
            return report;
        }

        /// <summary>
        /// All table reversal goes through the shared helper, and the detail-band index mapping
        /// depends on it.
        /// </summary>
        private static void ReverseTable(XRTable table)
        {
            ArabicReportLayoutHelper.ReverseTable(table);
        }

        // توزيع نسب عرض الأعمدة عبر المساعد المشترك.
        private static float[] AllocateColumnWidths(CashFlowColumn[] cols, float totalWidth)
        {
            // A null or empty column set gives an empty width array.
            if (cols == null || cols.Length == 0)
                return new float[0];

            // The descriptors use the same field-plus-caption format as the detail cells, but
            // trimmed and null-safe, so the helper can classify each column when sizing it.
            string[] fieldDescriptors = cols
                .Select(c => ((c.FieldName ?? "") + " " + (c.Caption ?? "")).Trim())
                .ToArray();

            // Ratios are passed in column order, so each width lines up with its descriptor.
            float[] ratios = cols.Select(c => c.WidthRatio).ToArray();

            return ArabicReportLayoutHelper.AllocateColumnWidths(fieldDescriptors, ratios, totalWidth);
        }

        // ---------- الخصائص المساعدة ----------
        private sealed class CashFlowColumn
        {
            /// <summary>
            /// Must match a column name in the prepared table, because the cell binding and
            /// findColumnIndex both look it up by this name.
            /// </summary>
            public string FieldName { get; }
            public string Caption { get; }
            /// <summary>
            /// A fraction of the content width; each column set's ratios add up to 1.
            /// </summary>
            public float WidthRatio { get; }
            /// <summary>
            /// A starting alignment that goes through NormalizeReportAlignment and may be
            /// overridden for amount or text cells.
            /// </summary>
            public TextAlignment Alignment { get; }

            public CashFlowColumn(string fieldName, string caption, float widthRatio, TextAlignment alignment)
            {
                FieldName = fieldName;
                Caption = caption;
                WidthRatio = widthRatio;
                Alignment = alignment;
            }
        }
    }
}
