/*
 * Builds a right-to-left A4 printout of a point-of-sale shift reconciliation from a reconciliation
 * result, with content that changes depending on whether the current user is an admin. BindData is
 * the only entry point. It takes the first header row, then calls one builder per table, and each
 * builder clears its table and refills it between BeginInit and EndInit. Admins also get the
 * ledger and diagnostics tables and detailed notes; everyone else gets a filtered difference list,
 * with those two sections hidden and emptied. Static helpers read DataRow columns tolerantly and
 * make uniformly styled cells, and any failure during binding is logged and shown as an error note
 * instead of being thrown.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using AiTopicModels;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppReports.Report
{
    /// <summary>
    /// A4 Portrait Print Version with Supervisor Differences Block
    /// </summary>
    public class RptPosShiftReconciliationA4 : XtraReport
    {
        /// <summary>
        /// Designer-created controls placed at fixed positions in the single detail band; the
        /// tables start empty and are filled only by the Build methods during BindData.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private DetailBand Detail;
        private XRLabel lblCompanyName;
        private XRLabel lblTitle;
        private XRLabel lblPaymentsTitle;
        private XRLabel lblDiffTitle;
        private XRLabel lblLedgerTitle;
        private XRLabel lblDiagnosticsTitle;
        private XRLabel lblNotes;
        private XRLabel lblSignatures;
        private XRTable tblHeaderInfo;
        private XRTable tblKpiCards;
        private XRTable tblPayments;
        private XRTable tblDiff;
        private XRTable tblLedger;
        private XRTable tblDiagnostics;
        private TopMarginBand topMarginBand1;
        private BottomMarginBand bottomMarginBand1;

        public RptPosShiftReconciliationA4()
        {
            InitializeComponent();
            // Runs once on the empty layout here, and BindData runs it again after the tables have
            // been filled with their rows.
            ReportLayoutFitter.AdjustBandControls(this, 10f);
        }

        /// <summary>
        /// Shared palette for the builders; HeaderBg and HeaderText go both on header rows and on
        /// each header cell, so the cell colours win even where the row colours would not.
        /// </summary>
        private static readonly System.Drawing.Color HeaderBg   = System.Drawing.Color.FromArgb(30, 41, 59);
        private static readonly System.Drawing.Color HeaderText = System.Drawing.Color.White;
        private static readonly System.Drawing.Color BorderCol  = System.Drawing.Color.FromArgb(226, 232, 240);
        private static readonly System.Drawing.Color AltRowBg   = System.Drawing.Color.FromArgb(248, 250, 252);
        private static readonly System.Drawing.Color SummaryBg  = System.Drawing.Color.FromArgb(241, 245, 249);

        /// <summary>
        /// Must be called before the report is shown or exported. A null result is replaced by an
        /// empty one, so missing tables produce the "no data" rows rather than an exception.
        /// currencyCaption may be null, and amounts then print without a suffix.
        /// </summary>
        public void BindData(PosShiftReconciliationResult result, string companyName, string currencyCaption)
        {
            try
            {
                result = result ?? new PosShiftReconciliationResult();
                // Only the first header row is used. When the header is null or has no rows,
                // headerRow is null, and every helper then gives 0, an empty string or the empty
                // marker, so the report prints with zeroed cards instead of failing.
                var headerRow  = result.Header != null && result.Header.Rows.Count > 0 ? result.Header.Rows[0] : null;
                // Read once and passed to each builder, so the header info, difference filter and
                // extra sections all follow the same decision even if the admin state changed
                // partway through.
                bool isSupervisor = AdminCheck.IsCurrentUserAdmin();

                lblCompanyName.Text = string.IsNullOrWhiteSpace(companyName) ? "Al Melrolia Trading" : companyName;
                lblTitle.Text = "تقرير مطابقة وردية نقاط البيع";
                BuildHeaderInfoTable(headerRow, isSupervisor);
                BuildKpiTable(headerRow, currencyCaption);
                BuildPaymentsTable(result.PaymentSummary, currencyCaption);
                BuildDifferenceTable(result.DifferenceSummary, currencyCaption, isSupervisor);

                if (isSupervisor)
                {
                    lblDiffTitle.Text = "الفروقات تحت الملاحظة والمعالجة (للمشرف)";
                    lblLedgerTitle.Visible = true;
                    lblLedgerTitle.Text = "الحركة المحاسبية للصندوق والبنك";
                    tblLedger.Visible = true;
                    BuildLedgerTable(result.LedgerSummary, currencyCaption);

                    lblDiagnosticsTitle.Visible = true;
                    lblDiagnosticsTitle.Text = "مؤشرات تدقيق الردم والتحصيل";
                    tblDiagnostics.Visible = true;
                    BuildDiagnosticsTable(result.Diagnostics);

                    // Each bullet appends a ledger name from the header row; a missing column or
                    // null value adds an empty string and never fails.
                    lblNotes.Text =
                        "• تم إثبات الردم تلقائيًا في حساب الشبكة المنفصل: " + TextValue(headerRow, "BankLedgerAccountName") + "\r\n" +
                        "• تم إثبات تحصيل المصروفات الخاصة بالكاشير في حساب صندوقه النثري: " + TextValue(headerRow, "ShiftCashExpensesLedger") + "\r\n" +
                        "• تم إثبات عجز الكاشير في حساب: " + TextValue(headerRow, "CashierVarianceLedger") + "\r\n" +
                        "• تم إثبات زيادة الكاشير في حساب: " + TextValue(headerRow, "CashierVarianceLedger") + "\r\n" +
                        "• في حالة البيع النقدي القديم يتم خصم المصروفات من نقدية الصندوق الفعلية مع تنبيه صريح للمشرف.";
                }
                else
                {
                    lblDiffTitle.Text = "الفروقات للتقرير (مقبولة الطباعة)";
                    // Hiding alone is not enough when the same instance was bound earlier as an
                    // admin: clearing the rows and title keeps that earlier ledger and diagnostics
                    // content from staying in the report.
                    lblLedgerTitle.Visible = false;
                    lblLedgerTitle.Text = string.Empty;
                    tblLedger.Visible = false;
                    tblLedger.Rows.Clear();

                    lblDiagnosticsTitle.Visible = false;
                    lblDiagnosticsTitle.Text = string.Empty;
                    tblDiagnostics.Visible = false;
                    tblDiagnostics.Rows.Clear();

                    lblNotes.Text = "ملاحظة: الفروقات التشغيلية المعلقة والتحليلات الداخلية المطبّقة على حساب الصندوق تظهر بالكامل في نسخة (المشرف).";
                }

                lblSignatures.Text = "توقيع الكاشير: ........................      اعتماد مدير الفرع: ........................";
                // Runs again because the Build methods have just changed the number of rows in
                // each table.
                ReportLayoutFitter.AdjustBandControls(this, 10f);

            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so a caller gets a report that may be
                // only partly filled. Any table built before the failure stays as it was, and the
                // notes label is overwritten with an error message.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "PosShiftReconciliationA4.BindData", null, "Reports", "RptPosShiftReconciliationA4", null, null, null, MelroliaErrorSeverity.Error);
                if (lblNotes != null)
                {
                    lblNotes.Text = "تعذر تحميل بيانات الجرد. يرجى مراجعة سجل الأخطاء أو المحاسب.";
                }
            }
        }

        #region Sections Generators

        /// <summary>
        /// Column widths in each row add up to 737, the printable width (page width 827 minus 45 +
        /// 45 margins). Row 1 is 184 + 184 + 184 + 185 and row 2 is 368 + 184 + 185.
        /// </summary>
        private void BuildHeaderInfoTable(DataRow headerRow, bool isSupervisor)
        {
            tblHeaderInfo.Rows.Clear();
            tblHeaderInfo.BeginInit();

            var row1 = new XRTableRow { HeightF = 28 };
            row1.Cells.Add(MakeInfoCell("الكاشير المسؤول: " + TextValue(headerRow, "CashierName"), 184f, isBold: true));
            row1.Cells.Add(MakeInfoCell("رمز الوردية: " + TextValue(headerRow, "ShiftCode"), 184f, false));
            row1.Cells.Add(MakeInfoCell("الفرع / العهدة: " + TextValue(headerRow, "BranchName"), 184f, false));
            // The raw ShiftStatus text goes through the service helper, so the printed label comes
            // from there and not from the stored value.
            row1.Cells.Add(MakeInfoCell("حالة الوردية: " + PosShiftReconciliationService.ShiftStatusText(TextValue(headerRow, "ShiftStatus")), 185f, isBold: true));
            tblHeaderInfo.Rows.Add(row1);

            var row2 = new XRTableRow { HeightF = 28 };
            // This single 368-wide cell spans the two 184-wide columns of the row above, so the
            // open and close times share one cell.
            row2.Cells.Add(MakeInfoCell("وقت الفتح: " + FormatDateForPrint(headerRow, "StartTimeLocal") + " / الإغلاق: " + FormatDateForPrint(headerRow, "EndTimeLocal"), 368f, false));
            if (isSupervisor)
            {
                row2.Cells.Add(MakeInfoCell("المستودع: " + TextValue(headerRow, "WarehouseName") + " / الصندوق: " + TextValue(headerRow, "CashRegisterID"), 184f, false));
            }
            else
            {
                // Non-admins get a blank cell of the same width in place of warehouse and register
                // details, which keeps row 2 at the full 737 width.
                row2.Cells.Add(MakeInfoCell("", 184f, false, TextAlignment.MiddleCenter));
            }
            // Stamped with the local clock when the report is bound, not with any time taken from
            // the shift data, using a fixed en-US culture so the digits and separators do not
            // depend on the machine's culture.
            row2.Cells.Add(MakeInfoCell("تاريخ إصدار الوثيقة: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", new CultureInfo("en-US")), 185f, false));
            tblHeaderInfo.Rows.Add(row2);

            tblHeaderInfo.EndInit();
        }

        /// <summary>
        /// Five cards in one 56-high row, 147 × 4 + 149 = 737. With a header row present, a missing
        /// column throws from DecimalValue and ends the whole BindData through its catch.
        /// </summary>
        private void BuildKpiTable(DataRow headerRow, string currencyCaption)
        {
            tblKpiCards.Rows.Clear();
            tblKpiCards.BeginInit();

            decimal openingBalance = DecimalValue(headerRow, "OpeningCashBalance");
            decimal cashSales      = DecimalValue(headerRow, "TotalCashSales");
            decimal bankSales      = DecimalValue(headerRow, "TotalBankSales");
            decimal cashExpenses   = DecimalValue(headerRow, "CashExpensesPaidBySales");
            decimal diffCash       = DecimalValue(headerRow, "DifferenceCash");

            var row = new XRTableRow { HeightF = 56 };
            row.Cells.Add(CreateKpiCell("عهدة الصندوق الافتتاحية", FormatAmount(openingBalance, currencyCaption), 147f, System.Drawing.Color.FromArgb(248, 250, 252), System.Drawing.Color.FromArgb(15, 23, 42)));
            row.Cells.Add(CreateKpiCell("مجموع مبيعات الكاش الخالصة", FormatAmount(cashSales, currencyCaption), 147f, System.Drawing.Color.FromArgb(239, 246, 255), System.Drawing.Color.FromArgb(29, 78, 216)));
            row.Cells.Add(CreateKpiCell("مجموع مبيعات الشبكة", FormatAmount(bankSales, currencyCaption), 147f, System.Drawing.Color.FromArgb(240, 253, 244), System.Drawing.Color.FromArgb(21, 128, 61)));
            row.Cells.Add(CreateKpiCell("المصروفات المخصومة من الكاشير", FormatAmount(cashExpenses, currencyCaption), 147f, System.Drawing.Color.FromArgb(250, 245, 255), System.Drawing.Color.FromArgb(126, 34, 206)));

            // The fifth card's colour and wording are chosen by the sign of DifferenceCash. 0
            // gives the green "matched" style, for example −250 gives the red shortage style, and
            // +250 gives the amber surplus style, with the value text coloured to match.
            var diffColor = (diffCash == 0) ? System.Drawing.Color.FromArgb(220, 252, 231) : (diffCash < 0 ? System.Drawing.Color.FromArgb(254, 226, 226) : System.Drawing.Color.FromArgb(254, 243, 199));
            var diffText  = (diffCash == 0) ? "متطابق" : (diffCash < 0 ? "عجز نقدي" : "زيادة نقدية");
            row.Cells.Add(CreateKpiCell("المطابقة النقدية: " + diffText, FormatAmount(diffCash, currencyCaption), 149f, diffColor, (diffCash == 0 ? System.Drawing.Color.FromArgb(22, 101, 52) : (diffCash < 0 ? System.Drawing.Color.FromArgb(153, 27, 27) : System.Drawing.Color.FromArgb(146, 64, 14)))));

            tblKpiCards.Rows.Add(row);
            tblKpiCards.EndInit();
        }

        /// <summary>
        /// Uses the invariant culture and rounds to whole units with group separators. For example
        /// 12345.6m with caption "X" gives "12,346 X", and -500m with a null caption gives "-500"
        /// once Trim removes the trailing space.
        /// </summary>
        private static string FormatAmount(decimal value, string currencyCaption)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:N0} {1}", value, currencyCaption ?? "").Trim();
        }

        /// <summary>
        /// The first row is a coloured header, followed by one row per payment type and a totals
        /// row. Column widths add to 737, and the totals row merges the first two columns into one
        /// 270-wide cell (120 + 150).
        /// </summary>
        private void BuildPaymentsTable(DataTable dt, string currencyCaption)
        {
            tblPayments.Rows.Clear();
            tblPayments.BeginInit();

            var headerRow = new XRTableRow { HeightF = 26, BackColor = HeaderBg, ForeColor = HeaderText };
            headerRow.Cells.Add(MakeHeaderCell("طريقة الدفع", 120f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            headerRow.Cells.Add(MakeHeaderCell("الحساب المقيد", 150f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            headerRow.Cells.Add(MakeHeaderCell("العدد", 70f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            headerRow.Cells.Add(MakeHeaderCell("إجمالي المبالغ", 115f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            headerRow.Cells.Add(MakeHeaderCell("المصاريف المرتبطة", 85f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            headerRow.Cells.Add(MakeHeaderCell("الصافي للصندوق", 115f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            headerRow.Cells.Add(MakeHeaderCell("ملاحظات مالية", 82f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            tblPayments.Rows.Add(headerRow);

            // A null or empty table prints one full-width message row and no totals row.
            if (dt == null || dt.Rows.Count == 0)
            {
                var empty = new XRTableRow { HeightF = 28 };
                empty.Cells.Add(MakeHeaderCell("لا توجد حركات تحصيل مالية مسجلة في هذه الوردية", 737f, TextAlignment.MiddleCenter, isBold: false));
                tblPayments.Rows.Add(empty);
            }
            else
            {
                // Totals add up the per-row values exactly as they were read, so the totals row
                // always agrees with the rows printed above it. alt flips after each row to
                // alternate the background.
                bool alt = false;
                int totalCount = 0;
                decimal totalAmount = 0;
                decimal totalFees = 0;
                decimal totalNet = 0;
                int totalOmitted = 0;

                foreach (DataRow dr in dt.Rows)
                {
                    // Count columns are read through DecimalValue, so DBNull or values that cannot
                    // be converted count as 0, and the result is then converted to int.
                    int count = Convert.ToInt32(DecimalValue(dr, "TransactionCount"));
                    decimal amount = DecimalValue(dr, "Amount");
                    decimal fee = DecimalValue(dr, "CommissionTotal");
                    decimal net = DecimalValue(dr, "NetCash");
                    int omitted = Convert.ToInt32(DecimalValue(dr, "OmittedReceiptNosCount"));

                    totalCount += count;
                    totalAmount += amount;
                    totalFees += fee;
                    totalNet += net;
                    totalOmitted += omitted;

                    var r = new XRTableRow { HeightF = 24, BackColor = alt ? AltRowBg : System.Drawing.Color.White };
                    r.Cells.Add(MakeHeaderCell(TextValue(dr, "PaymentType"), 120f, TextAlignment.MiddleRight, isBold: true));
                    r.Cells.Add(MakeHeaderCell(TextValue(dr, "AccountName"), 150f, TextAlignment.MiddleRight));
                    r.Cells.Add(MakeHeaderCell(count.ToString(CultureInfo.InvariantCulture), 70f, TextAlignment.MiddleCenter));
                    r.Cells.Add(MakeHeaderCell(FormatAmount(amount, currencyCaption), 115f, TextAlignment.MiddleLeft, isBold: true));
                    // A zero fee prints the shared empty marker rather than "0", and the totals
                    // row applies the same rule to the fee total.
                    r.Cells.Add(MakeHeaderCell(fee != 0 ? FormatAmount(fee, currencyCaption) : UiStrings.EmptyMarker(), 85f, TextAlignment.MiddleLeft));
                    r.Cells.Add(MakeHeaderCell(FormatAmount(net, currencyCaption), 115f, TextAlignment.MiddleLeft, isBold: true));
                    // Any omitted receipts are shown as a count in red; otherwise a fixed "sound"
                    // label is printed in the default colour, because Color.Empty is passed and
                    // MakeHeaderCell then applies it with no style priority.
                    r.Cells.Add(MakeHeaderCell(omitted > 0 ? "إيصالات ملغاة: " + omitted.ToString() : "سليم", 82f, TextAlignment.MiddleCenter, foreColor: omitted > 0 ? System.Drawing.Color.Red : System.Drawing.Color.Empty));
                    tblPayments.Rows.Add(r);
                    alt = !alt;
                }

                var totalRow = new XRTableRow { HeightF = 26, BackColor = SummaryBg };
                totalRow.Cells.Add(MakeHeaderCell("الإجمالي العام للمقبوضات", 270f, TextAlignment.MiddleCenter, isBold: true));
                totalRow.Cells.Add(MakeHeaderCell(totalCount.ToString(CultureInfo.InvariantCulture), 70f, TextAlignment.MiddleCenter, isBold: true));
                totalRow.Cells.Add(MakeHeaderCell(FormatAmount(totalAmount, currencyCaption), 115f, TextAlignment.MiddleLeft, isBold: true));
                totalRow.Cells.Add(MakeHeaderCell(totalFees != 0 ? FormatAmount(totalFees, currencyCaption) : UiStrings.EmptyMarker(), 85f, TextAlignment.MiddleLeft, isBold: true));
                totalRow.Cells.Add(MakeHeaderCell(FormatAmount(totalNet, currencyCaption), 115f, TextAlignment.MiddleLeft, isBold: true));
                totalRow.Cells.Add(MakeHeaderCell(totalOmitted > 0 ? totalOmitted.ToString(CultureInfo.InvariantCulture) : "سليم", 82f, TextAlignment.MiddleCenter, isBold: true));
                tblPayments.Rows.Add(totalRow);
            }

            tblPayments.EndInit();
        }

        /// <summary>
        /// Admins see every difference row. Other users never see the row with code
        /// RECONCILIATION_SUMMARY, or any row whose Reason contains one of three marker phrases.
        /// </summary>
        private void BuildDifferenceTable(DataTable dt, string currencyCaption, bool isSupervisor)
        {
            tblDiff.Rows.Clear();
            tblDiff.BeginInit();

            var headerRow = new XRTableRow { HeightF = 26, BackColor = HeaderBg, ForeColor = HeaderText };
            headerRow.Cells.Add(MakeHeaderCell(isSupervisor ? "بيان الفرق التشغيلي / التحليلي" : "بيان الفرق التشغيلي", 487f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            headerRow.Cells.Add(MakeHeaderCell("المبلغ", 250f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            tblDiff.Rows.Add(headerRow);

            if (dt == null || dt.Rows.Count == 0)
            {
                var empty = new XRTableRow { HeightF = 28 };
                empty.Cells.Add(MakeHeaderCell("لا توجد فروقات ملاحظة في هذه الوردية", 737f, TextAlignment.MiddleCenter, isBold: false));
                tblDiff.Rows.Add(empty);
            }
            else
            {
                bool alt = false;
                foreach (DataRow dr in dt.Rows)
                {
                    var reasonCode = TextValue(dr, "DifferenceReasonCode");
                    var reasonText = TextValue(dr, "Reason");

                    // The summary row is recognised by its exact reason code and is drawn bold on
                    // a light blue background instead of the alternating colours.
                    bool isSummary  = (reasonCode == "RECONCILIATION_SUMMARY");

                    // The filter uses plain substring matching on the reason text, so any reason
                    // containing one of those phrases is dropped for non-admins whatever its
                    // amount. If filtering removes every row, the table shows only its header,
                    // with no empty-message row.
                    if (isSupervisor || (!isSummary && !reasonText.Contains("تحليلي") && !reasonText.Contains("محسوب") && !reasonText.Contains("غير مؤثر")))
                    {
                        decimal amount = DecimalValue(dr, "Amount");
                        var r = new XRTableRow { HeightF = 24, BackColor = isSummary ? System.Drawing.Color.FromArgb(239, 246, 255) : (alt ? AltRowBg : System.Drawing.Color.White) };
                        bool isBold = isSummary || reasonText.Contains("صافي الصندوق");
                        r.Cells.Add(MakeHeaderCell(reasonText, 487f, TextAlignment.MiddleRight, isBold: isBold));
                        r.Cells.Add(MakeHeaderCell(FormatAmount(amount, currencyCaption), 250f, TextAlignment.MiddleLeft, isBold: isBold));
                        tblDiff.Rows.Add(r);
                        // alt changes only when a row is actually added, so the striping stays
                        // regular even when rows in between are filtered out.
                        alt = !alt;
                    }
                }
            }

            tblDiff.EndInit();
        }

        /// <summary>
        /// Admin-only table of ledger lines, with widths 247 + 70 + 140 × 3 = 737. Debit, credit
        /// and balance are printed as supplied and are not recalculated here.
        /// </summary>
        private void BuildLedgerTable(DataTable dt, string currencyCaption)
        {
            tblLedger.Rows.Clear();
            tblLedger.BeginInit();

            var headerRow = new XRTableRow { HeightF = 26, BackColor = HeaderBg, ForeColor = HeaderText };
            headerRow.Cells.Add(MakeHeaderCell("اسم الحساب المحاسبي", 247f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            headerRow.Cells.Add(MakeHeaderCell("نوع القيد", 70f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            headerRow.Cells.Add(MakeHeaderCell("قيمة المدين", 140f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            headerRow.Cells.Add(MakeHeaderCell("قيمة الدائن", 140f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            headerRow.Cells.Add(MakeHeaderCell("الرصيد الصافي", 140f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            tblLedger.Rows.Add(headerRow);

            if (dt == null || dt.Rows.Count == 0)
            {
                var empty = new XRTableRow { HeightF = 28 };
                empty.Cells.Add(MakeHeaderCell("لا توجد أرصدة محاسبية مسجلة", 737f, TextAlignment.MiddleCenter, isBold: false));
                tblLedger.Rows.Add(empty);
            }
            else
            {
                bool alt = false;
                foreach (DataRow dr in dt.Rows)
                {
                    var r = new XRTableRow { HeightF = 24, BackColor = alt ? AltRowBg : System.Drawing.Color.White };
                    r.Cells.Add(MakeHeaderCell(TextValue(dr, "AccountName"), 247f, TextAlignment.MiddleRight, isBold: true));
                    // The narrow second column shows AccountCode.
                    r.Cells.Add(MakeHeaderCell(TextValue(dr, "AccountCode"), 70f, TextAlignment.MiddleCenter));
                    r.Cells.Add(MakeHeaderCell(FormatAmount(DecimalValue(dr, "LedgerDebit"), currencyCaption), 140f, TextAlignment.MiddleLeft));
                    r.Cells.Add(MakeHeaderCell(FormatAmount(DecimalValue(dr, "LedgerCredit"), currencyCaption), 140f, TextAlignment.MiddleLeft));
                    r.Cells.Add(MakeHeaderCell(FormatAmount(DecimalValue(dr, "LedgerBalance"), currencyCaption), 140f, TextAlignment.MiddleLeft, isBold: true));
                    tblLedger.Rows.Add(r);
                    alt = !alt;
                }
            }
            tblLedger.EndInit();
        }

        /// <summary>
        /// Admin-only list of audit checks. Each row shows a result label, the check name and its
        /// detail, with widths 70 + 220 + 447 = 737.
        /// </summary>
        private void BuildDiagnosticsTable(DataTable dt)
        {
            tblDiagnostics.Rows.Clear();
            tblDiagnostics.BeginInit();

            var headerRow = new XRTableRow { HeightF = 26, BackColor = HeaderBg, ForeColor = HeaderText };
            headerRow.Cells.Add(MakeHeaderCell("النتيجة", 70f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            headerRow.Cells.Add(MakeHeaderCell("وصف الفحص", 220f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            headerRow.Cells.Add(MakeHeaderCell("التفاصيل المعاينة", 447f, TextAlignment.MiddleCenter, isBold: true, isHeader: true));
            tblDiagnostics.Rows.Add(headerRow);

            if (dt == null || dt.Rows.Count == 0)
            {
                var empty = new XRTableRow { HeightF = 28 };
                empty.Cells.Add(MakeHeaderCell("لا توجد بيانات تشخيصية", 737f, TextAlignment.MiddleCenter, isBold: false));
                tblDiagnostics.Rows.Add(empty);
            }
            else
            {
                bool alt = false;
                foreach (DataRow dr in dt.Rows)
                {
                    // Only the exact text "SUCCESS" counts as a pass, and any other CheckType,
                    // empty included, is shown as a warning in red.
                    bool isSuccess = TextValue(dr, "CheckType") == "SUCCESS";
                    var r = new XRTableRow { HeightF = 24, BackColor = alt ? AltRowBg : System.Drawing.Color.White };

                    var checkLabel = isSuccess ? "سليم" : "تنبيه";
                    var checkColor = isSuccess ? System.Drawing.Color.FromArgb(22, 101, 52) : System.Drawing.Color.FromArgb(185, 28, 28);

                    r.Cells.Add(MakeHeaderCell(checkLabel, 70f, TextAlignment.MiddleCenter, isBold: true, foreColor: checkColor));
                    r.Cells.Add(MakeHeaderCell(TextValue(dr, "CheckName"), 220f, TextAlignment.MiddleRight, isBold: true));
                    r.Cells.Add(MakeHeaderCell(TextValue(dr, "CheckDetail"), 447f, TextAlignment.MiddleRight));
                    tblDiagnostics.Rows.Add(r);
                    alt = !alt;
                }
            }
            tblDiagnostics.EndInit();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Used for header, data and total cells alike. Non-header cells set no background of their
        /// own, so they show the background of the row that holds them.
        /// </summary>
        private static XRTableCell MakeHeaderCell(string text, float width, TextAlignment alignment = TextAlignment.MiddleRight, bool isBold = false, float fontSize = 8.5f, System.Drawing.Color? foreColor = null, bool isHeader = false)
        {
            var cell = new XRTableCell
            {
                Text = text ?? string.Empty,
                WidthF = width,
                Font = new DXFont("Cairo, Arial", fontSize, isBold ? DXFontStyle.Bold : DXFontStyle.Regular),
                TextAlignment = alignment,
                Borders = BorderSide.All,
                BorderColor = BorderCol,
                BorderWidth = 1f,
                Padding = new PaddingInfo(4, 4, 2, 2)
            };

            // isHeader is checked first, so a foreColor passed along with isHeader: true is
            // ignored.
            if (isHeader)
            {
                cell.BackColor = HeaderBg;
                cell.ForeColor = HeaderText;
                cell.StylePriority.UseBackColor = true;
                cell.StylePriority.UseForeColor = true;
            }
            else if (foreColor.HasValue)
            {
                // Setting the style priority makes this colour win over the colour inherited from
                // the row.
                cell.ForeColor = foreColor.Value;
                cell.StylePriority.UseForeColor = true;
            }

            return cell;
        }

        /// <summary>
        /// Cells of the info block above the tables: a fixed light background, dark text and wider
        /// side padding than the table cells.
        /// </summary>
        private static XRTableCell MakeInfoCell(string text, float width, bool isBold, TextAlignment alignment = TextAlignment.MiddleRight)
        {
            return new XRTableCell
            {
                Text = text ?? string.Empty,
                WidthF = width,
                Font = new DXFont("Cairo, Arial", 8.5f, isBold ? DXFontStyle.Bold : DXFontStyle.Regular),
                TextAlignment = alignment,
                BackColor = AltRowBg,
                ForeColor = System.Drawing.Color.FromArgb(30, 41, 59),
                Borders = BorderSide.All,
                BorderColor = BorderCol,
                BorderWidth = 1f,
                Padding = new PaddingInfo(6, 6, 2, 2)
            };
        }

        /// <summary>
        /// Title and value are joined with a line break and shown through Multiline, and the whole
        /// cell, title included, is coloured valueColor.
        /// </summary>
        private static XRTableCell CreateKpiCell(string title, string value, float width, System.Drawing.Color bg, System.Drawing.Color valueColor)
        {
            return new XRTableCell
            {
                Text = title + "\r\n" + value,
                WidthF = width,
                Font = new DXFont("Cairo, Arial", 9, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Multiline = true,
                BackColor = bg,
                ForeColor = valueColor,
                Borders = BorderSide.All,
                BorderColor = BorderCol,
                BorderWidth = 1f,
                Padding = new PaddingInfo(4, 4, 4, 4)
            };
        }

        /// <summary>
        /// A null row gives 0, so a missing header just zeroes the values. A missing column on an
        /// existing row throws an exception marked as user-facing, while DBNull or a value that
        /// cannot be converted gives 0.
        /// </summary>
        private static decimal DecimalValue(DataRow row, string column)
        {
            if (row == null || row.Table == null) return 0m;
            if (!row.Table.Columns.Contains(column))
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("عمود البيانات المطلوب غير موجود في التقرير: " + column + "."));
            if (row[column] == DBNull.Value) return 0m;
            // Uses the invariant culture, so a string value such as "1,234.50" reads as 1234.5
            // whatever the machine's culture.
            try { return Convert.ToDecimal(row[column], CultureInfo.InvariantCulture); }
            catch { return 0m; }
        }

        /// <summary>
        /// Unlike DecimalValue, a missing column, null row or DBNull gives an empty string, and any
        /// exception is swallowed, so text columns never stop the report.
        /// </summary>
        private static string TextValue(DataRow row, string column)
        {
            try
            {
                return (row != null && row.Table.Columns.Contains(column) && row[column] != DBNull.Value) ? Convert.ToString(row[column]) : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// A missing row or column, DBNull or an unparsable value all print the shared empty
        /// marker.
        /// </summary>
        private static string FormatDateForPrint(DataRow row, string column)
        {
            try
            {
                if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return UiStrings.EmptyMarker();
                // A DateTime column value passes through unchanged; a string value is parsed with
                // the current culture before it is formatted in the fixed en-US pattern.
                var dt = Convert.ToDateTime(row[column]);
                return dt.ToString("dd/MM/yyyy HH:mm", new CultureInfo("en-US"));
            }
            catch { return UiStrings.EmptyMarker(); }
        }

        #endregion

        /// <summary>
        /// Frees the designer component container, if there is one, and then lets the base report
        /// free its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out every control at an absolute position in one detail band that is 737 wide, in
        /// the report's default hundredths of an inch. The A4 page is 827 × 1169 with margins
        /// 45/45/35/30, so the printable height is 1104 and the 1100-high band just fits. The title
        /// texts set here for the difference, ledger and diagnostics sections are replaced by
        /// BindData.
        /// </summary>
        private void InitializeComponent()
        {
            this.Detail = new DetailBand();
            this.lblCompanyName = new XRLabel();
            this.lblTitle = new XRLabel();
            this.tblHeaderInfo = new XRTable();
            this.tblKpiCards = new XRTable();
            this.lblPaymentsTitle = new XRLabel();
            this.tblPayments = new XRTable();
            this.lblDiffTitle = new XRLabel();
            this.tblDiff = new XRTable();
            this.lblLedgerTitle = new XRLabel();
            this.tblLedger = new XRTable();
            this.lblDiagnosticsTitle = new XRLabel();
            this.tblDiagnostics = new XRTable();
            this.lblNotes = new XRLabel();
            this.lblSignatures = new XRLabel();
            this.topMarginBand1 = new TopMarginBand();
            this.bottomMarginBand1 = new BottomMarginBand();
            ((System.ComponentModel.ISupportInitialize)(this.tblHeaderInfo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblKpiCards)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblPayments)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblDiff)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblLedger)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblDiagnostics)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            //
            // Detail
            //
            this.Detail.Controls.AddRange(new XRControl[] {
                this.lblCompanyName,
                this.lblTitle,
                this.tblHeaderInfo,
                this.tblKpiCards,
                this.lblPaymentsTitle,
                this.tblPayments,
                this.lblDiffTitle,
                this.tblDiff,
                this.lblLedgerTitle,
                this.tblLedger,
                this.lblDiagnosticsTitle,
                this.tblDiagnostics,
                this.lblNotes,
                this.lblSignatures});
            this.Detail.HeightF = 1100f;
            this.Detail.Name = "Detail";
            //
            // lblCompanyName
            //
            this.lblCompanyName.Font = new DXFont("Cairo, Arial", 16f, DXFontStyle.Bold);
            this.lblCompanyName.ForeColor = System.Drawing.Color.FromArgb(15, 23, 42);
            this.lblCompanyName.LocationFloat = new DevExpress.Utils.PointFloat(0f, 0f);
            this.lblCompanyName.Name = "lblCompanyName";
            this.lblCompanyName.SizeF = new System.Drawing.SizeF(737f, 38f);
            this.lblCompanyName.TextAlignment = TextAlignment.MiddleCenter;
            //
            // lblTitle
            //
            this.lblTitle.BackColor = System.Drawing.Color.FromArgb(30, 41, 59);
            this.lblTitle.Font = new DXFont("Cairo, Arial", 13f, DXFontStyle.Bold);
            this.lblTitle.ForeColor = System.Drawing.Color.White;
            this.lblTitle.LocationFloat = new DevExpress.Utils.PointFloat(0f, 44f);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.SizeF = new System.Drawing.SizeF(737f, 36f);
            this.lblTitle.Text = "تقرير مطابقة وردية نقاط البيع";
            this.lblTitle.TextAlignment = TextAlignment.MiddleCenter;
            //
            // tblHeaderInfo
            //
            this.tblHeaderInfo.LocationFloat = new DevExpress.Utils.PointFloat(0f, 86f);
            this.tblHeaderInfo.Name = "tblHeaderInfo";
            this.tblHeaderInfo.SizeF = new System.Drawing.SizeF(737f, 60f);
            //
            // tblKpiCards
            //
            this.tblKpiCards.LocationFloat = new DevExpress.Utils.PointFloat(0f, 154f);
            this.tblKpiCards.Name = "tblKpiCards";
            this.tblKpiCards.SizeF = new System.Drawing.SizeF(737f, 56f);
            //
            // lblPaymentsTitle
            //
            this.lblPaymentsTitle.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            this.lblPaymentsTitle.Font = new DXFont("Cairo, Arial", 10f, DXFontStyle.Bold);
            this.lblPaymentsTitle.ForeColor = System.Drawing.Color.White;
            this.lblPaymentsTitle.LocationFloat = new DevExpress.Utils.PointFloat(0f, 220f);
            this.lblPaymentsTitle.Name = "lblPaymentsTitle";
            this.lblPaymentsTitle.SizeF = new System.Drawing.SizeF(737f, 28f);
            this.lblPaymentsTitle.Text = "ملخص المقبوضات حسب طريقة الدفع";
            this.lblPaymentsTitle.TextAlignment = TextAlignment.MiddleCenter;
            //
            // tblPayments
            //
            this.tblPayments.LocationFloat = new DevExpress.Utils.PointFloat(0f, 252f);
            this.tblPayments.Name = "tblPayments";
            this.tblPayments.SizeF = new System.Drawing.SizeF(737f, 30f);
            //
            // lblDiffTitle
            //
            this.lblDiffTitle.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            this.lblDiffTitle.Font = new DXFont("Cairo, Arial", 10f, DXFontStyle.Bold);
            this.lblDiffTitle.ForeColor = System.Drawing.Color.White;
            this.lblDiffTitle.LocationFloat = new DevExpress.Utils.PointFloat(0f, 290f);
            this.lblDiffTitle.Name = "lblDiffTitle";
            this.lblDiffTitle.SizeF = new System.Drawing.SizeF(737f, 28f);
            this.lblDiffTitle.Text = "الفروقات تحت الملاحظة والمعالجة (للمشرف)";
            this.lblDiffTitle.TextAlignment = TextAlignment.MiddleCenter;
            //
            // tblDiff
            //
            this.tblDiff.LocationFloat = new DevExpress.Utils.PointFloat(0f, 322f);
            this.tblDiff.Name = "tblDiff";
            this.tblDiff.SizeF = new System.Drawing.SizeF(737f, 30f);
            //
            // lblLedgerTitle
            //
            this.lblLedgerTitle.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            this.lblLedgerTitle.Font = new DXFont("Cairo, Arial", 10f, DXFontStyle.Bold);
            this.lblLedgerTitle.ForeColor = System.Drawing.Color.White;
            this.lblLedgerTitle.LocationFloat = new DevExpress.Utils.PointFloat(0f, 360f);
            this.lblLedgerTitle.Name = "lblLedgerTitle";
            this.lblLedgerTitle.SizeF = new System.Drawing.SizeF(737f, 28f);
            this.lblLedgerTitle.Text = "الحركة المحاسبية";
            this.lblLedgerTitle.TextAlignment = TextAlignment.MiddleCenter;
            //
            // tblLedger
            //
            this.tblLedger.LocationFloat = new DevExpress.Utils.PointFloat(0f, 392f);
            this.tblLedger.Name = "tblLedger";
            this.tblLedger.SizeF = new System.Drawing.SizeF(737f, 30f);
            //
            // lblDiagnosticsTitle
            //
            this.lblDiagnosticsTitle.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            this.lblDiagnosticsTitle.Font = new DXFont("Cairo, Arial", 10f, DXFontStyle.Bold);
            this.lblDiagnosticsTitle.ForeColor = System.Drawing.Color.White;
            this.lblDiagnosticsTitle.LocationFloat = new DevExpress.Utils.PointFloat(0f, 430f);
            this.lblDiagnosticsTitle.Name = "lblDiagnosticsTitle";
            this.lblDiagnosticsTitle.SizeF = new System.Drawing.SizeF(737f, 28f);
            this.lblDiagnosticsTitle.Text = "مؤشرات التدقيق";
            this.lblDiagnosticsTitle.TextAlignment = TextAlignment.MiddleCenter;
            //
            // tblDiagnostics
            //
            this.tblDiagnostics.LocationFloat = new DevExpress.Utils.PointFloat(0f, 462f);
            this.tblDiagnostics.Name = "tblDiagnostics";
            this.tblDiagnostics.SizeF = new System.Drawing.SizeF(737f, 30f);
            //
            // lblNotes
            //
            this.lblNotes.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.lblNotes.BorderColor = System.Drawing.Color.FromArgb(203, 213, 225);
            this.lblNotes.Borders = BorderSide.All;
            this.lblNotes.Font = new DXFont("Cairo, Arial", 8.5f);
            this.lblNotes.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this.lblNotes.LocationFloat = new DevExpress.Utils.PointFloat(0f, 500f);
            this.lblNotes.Multiline = true;
            this.lblNotes.Name = "lblNotes";
            this.lblNotes.Padding = new PaddingInfo(8, 8, 6, 6);
            this.lblNotes.SizeF = new System.Drawing.SizeF(737f, 48f);
            this.lblNotes.TextAlignment = TextAlignment.TopRight;
            //
            // lblSignatures
            //
            this.lblSignatures.Font = new DXFont("Cairo, Arial", 9f);
            this.lblSignatures.LocationFloat = new DevExpress.Utils.PointFloat(0f, 558f);
            this.lblSignatures.Multiline = true;
            this.lblSignatures.Name = "lblSignatures";
            this.lblSignatures.SizeF = new System.Drawing.SizeF(737f, 56f);
            this.lblSignatures.TextAlignment = TextAlignment.MiddleCenter;
            //
            // topMarginBand1
            //
            this.topMarginBand1.HeightF = 35f;
            this.topMarginBand1.Name = "topMarginBand1";
            //
            // bottomMarginBand1
            //
            this.bottomMarginBand1.HeightF = 30f;
            this.bottomMarginBand1.Name = "bottomMarginBand1";
            //
            // RptPosShiftReconciliationA4
            //
            this.Bands.AddRange(new Band[] {
                this.Detail,
                this.topMarginBand1,
                this.bottomMarginBand1});
            this.Margins = new DXMargins(45f, 45f, 35f, 30f);
            this.PageHeight = 1169;
            this.PageWidth = 827;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4;
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = RightToLeftLayout.Yes;
            this.Version = "24.2";
            ((System.ComponentModel.ISupportInitialize)(this.tblHeaderInfo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblKpiCards)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblPayments)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblDiff)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblLedger)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tblDiagnostics)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }
    }
}
