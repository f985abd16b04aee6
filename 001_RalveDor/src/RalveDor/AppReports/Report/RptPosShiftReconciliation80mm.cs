/*
 * Fills an 80 mm roll-paper Arabic receipt, laid out right to left, with a POS shift
 * reconciliation. The constructor builds the designer layout and then overrides the page settings.
 * Callers then pass a PosShiftReconciliationResult to BindData, which reads header values from the
 * first header row and turns each summary table into multi-line label text through the static
 * Format helpers. Every cell is read through GetString, GetDecimal or GetDate, which turn a null
 * row or DBNull into empty text or zero. Amounts go through FormatMoney. Admin users get extra
 * period, ledger, diagnostics and print-log lines, while those sections are hidden for everyone
 * else.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using AiTopicModels;
using RalveDor.Models;
using DevExpress.XtraPrinting;

namespace RalveDor.AppReports.Report
{
    public partial class RptPosShiftReconciliation80mm : DevExpress.XtraReports.UI.XtraReport
    {
        public RptPosShiftReconciliation80mm()
        {
            // The designer call must come first: it creates the bands and labels that
            // ConfigurePageSetup and AdjustBandControls work on, and the settings applied
            // afterwards replace the designer's own values.
            InitializeComponent();
            ConfigurePageSetup();
        }

        /// <summary>
        /// Reapplies the page geometry in code, so these values win over the designer file. For
        /// example, the margins become 20/20/10/10 instead of the designer's 50.8/50.8/25.4/25.4.
        /// </summary>
        private void ConfigurePageSetup()
        {
            try
            {
                // The unit is tenths of a millimetre, so 800 is an 80 mm wide roll and 3000 is a
                // 300 mm page height.
                PageWidth = 800;
                PageHeight = 3000;
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
                // With RollPaper set, the page is treated as a continuous roll instead of fixed
                // sheets.
                RollPaper = true;
                ReportUnit = DevExpress.XtraReports.UI.ReportUnit.TenthsOfAMillimeter;
                Margins = new DevExpress.Drawing.DXMargins(20F, 20F, 10F, 10F);

                // دعم العربية RTL.
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
                RightToLeftLayout = DevExpress.XtraReports.UI.RightToLeftLayout.Yes;

                ShowPrintMarginsWarning = false;
                // The same fitter call with 8F runs again at the end of BindData, after the label
                // texts are known.
                ReportLayoutFitter.AdjustBandControls(this, 8F);
            }
            catch (ArgumentException)
            {
                // يحمي من تمرير قيمة حجم غير صالحة.
            }
            catch (InvalidOperationException)
            {
                // يحمي إذا تم استدعاء الدالة في وضع لا يسمح بالتعديل.
            }
        }

        /// <summary>
        /// The only entry point for content. It can be called again on the same instance, because
        /// every label's Text is reassigned and each optional section's Visible flag is set
        /// explicitly in both branches.
        /// </summary>
        public void BindData(PosShiftReconciliationResult result, string companyName, string currencyCaption)
        {
            // يمنع مشاكل عند تمرير نتيجة فارغة في المعاينة مثلاً.
            result = result ?? new PosShiftReconciliationResult();

            // Only the first header row is used. With no header table or no rows, header stays
            // null and every GetString, GetDate or GetDecimal on it gives empty text or 0, so the
            // receipt prints captions with blank values.
            var header = result.Header != null && result.Header.Rows.Count > 0 ? result.Header.Rows[0] : null;

            lblCompanyName.Text = string.IsNullOrWhiteSpace(companyName) ? string.Empty : companyName;
            lblTitle.Text = "تقرير إقفال الوردية";
            // ShiftStatusText receives the raw status code as a string and returns the text that
            // is printed after the status caption.
            lblShift.Text = "رقم الوردية: " + GetString(header, "shift_id") + Environment.NewLine
                          + "الحالة: " + PosShiftReconciliationService.ShiftStatusText(GetString(header, "shift_status")) + Environment.NewLine
                          + "الكاشير: " + GetString(header, "employee_full_name");

            // The admin check picks between two layouts. Both print the same cash box, payment and
            // difference blocks; only the admin branch adds who opened and closed the shift, the
            // ledger and diagnostics sections, and the print-log footer.
            if (AdminCheck.IsCurrentUserAdmin())
            {
                lblPeriod.Text = "بداية الوردية: " + GetDate(header, "shift_start") + Environment.NewLine
                               + "نهاية الوردية: " + GetDate(header, "shift_end") + Environment.NewLine
                               + "فتح بواسطة: " + GetString(header, "opened_by_full_name") + Environment.NewLine
                               + "أغلق بواسطة: " + GetString(header, "closed_by_full_name");
                lblCashBox.Text = "صندوق الكاشير: " + GetString(header, "cashbox_name") + Environment.NewLine
                                + "فاتح الوردية: " + FormatMoney(GetDecimal(header, "opening_cash_cal"), currencyCaption) + Environment.NewLine
                                + "نقد مسجل: " + FormatMoney(GetDecimal(header, "expected_cash_cal"), currencyCaption) + Environment.NewLine
                                + "نقد مؤكد: " + FormatMoney(GetDecimal(header, "counted_cash_cal"), currencyCaption);
                lblPayments.Text = FormatPaymentSummary(result.PaymentSummary, currencyCaption);
                lblDiff.Text = FormatDifferenceSummary(result.DifferenceSummary, currencyCaption);
                lblLedgerTitle.Visible = true;
                lblLedgerTitle.Text = "توازن القيد";
                lblLedger.Visible = true;
                lblLedger.Text = FormatLedgerSummary(result.LedgerSummary, currencyCaption);
                lblDiagnosticsTitle.Visible = true;
                lblDiagnosticsTitle.Text = "تشخيص الإقفال";
                lblDiagnostics.Visible = true;
                lblDiagnostics.Text = FormatDiagnostics(result.Diagnostics);
                // The footer timestamp is the local time of printing, not a stored value.
                // Formatting it with en-US keeps Western digits and the Gregorian calendar
                // whatever culture the machine uses.
                lblFooter.Text = "طُبع بواسطة: " + GetString(header, "printed_employee_full_name") + " | رقم الطباعة: " + GetString(header, "print_log_id") + Environment.NewLine
                               + "رقم الاسترجاع: " + GetString(header, "reprint_of_log_id") + " | نوع التقرير: " + GetString(header, "print_type") + Environment.NewLine
                               + "الوقت: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", new CultureInfo("en-US"))
                               + Environment.NewLine + "— نهاية التقرير —";
            }
            else
            {
                lblPeriod.Text = "بداية الوردية: " + GetDate(header, "shift_start") + Environment.NewLine
                               + "نهاية الوردية: " + GetDate(header, "shift_end");
                lblCashBox.Text = "صندوق الكاشير: " + GetString(header, "cashbox_name") + Environment.NewLine
                                + "فاتح الوردية: " + FormatMoney(GetDecimal(header, "opening_cash_cal"), currencyCaption) + Environment.NewLine
                                + "نقد مسجل: " + FormatMoney(GetDecimal(header, "expected_cash_cal"), currencyCaption) + Environment.NewLine
                                + "نقد مؤكد: " + FormatMoney(GetDecimal(header, "counted_cash_cal"), currencyCaption);
                lblPayments.Text = FormatPaymentSummary(result.PaymentSummary, currencyCaption);
                lblDiff.Text = FormatDifferenceSummary(result.DifferenceSummary, currencyCaption);
                // Besides hiding the ledger and diagnostics labels, their texts are cleared, so
                // nothing from an earlier admin binding on this instance is left in them.
                lblLedgerTitle.Visible = false;
                lblLedgerTitle.Text = string.Empty;
                lblLedger.Visible = false;
                lblLedger.Text = string.Empty;
                lblDiagnosticsTitle.Visible = false;
                lblDiagnosticsTitle.Text = string.Empty;
                lblDiagnostics.Visible = false;
                lblDiagnostics.Text = string.Empty;
                lblFooter.Text = "الوقت: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", new CultureInfo("en-US"))
                               + Environment.NewLine + "— نهاية التقرير —";
            }

            // This runs after every label's text and visibility have been set for either branch.
            ReportLayoutFitter.AdjustBandControls(this, 8F);
        }

        /// <summary>
        /// Builds five lines from one summary row; a null row gives empty text. The last line tags
        /// the difference by its sign. For example, -25 gives "-25" with the deficit tag, 0 gives
        /// the balanced tag and 10.5 gives "10.50" with the surplus tag.
        /// </summary>
        private static string FormatPaymentSummary(DataRow row, string currencyCaption)
        {
            if (row == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            var opening = GetDecimal(row, "opening_cash_cal");
            var expected = GetDecimal(row, "expected_cash_cal");
            var visa = GetDecimal(row, "payments_visa_cal");
            var inClient = GetDecimal(row, "additions_in_account_client_cal");
            var difference = GetDecimal(row, "outcome_diff_cal");

            builder.AppendLine("نقد: " + FormatMoney(opening, currencyCaption));
            builder.AppendLine("دليفري: " + FormatMoney(expected, currencyCaption));
            builder.AppendLine("فيزا: " + FormatMoney(visa, currencyCaption));
            builder.AppendLine("عملاء داخل: " + FormatMoney(inClient, currencyCaption));
            var state = difference == decimal.Zero ? " (متوازن)" : difference < decimal.Zero ? " (عجز)" : " (زيادة)";
            builder.AppendLine("الفرق: " + FormatMoney(difference, currencyCaption) + state);
            // TrimEnd drops the newline left by the last AppendLine, so the label ends without a
            // blank line.
            return builder.ToString().TrimEnd();
        }

        /// <summary>A summary table is read from its first row; an empty or missing table gives empty text.</summary>
        private static string FormatPaymentSummary(DataTable table, string currencyCaption)
            => FormatPaymentSummary(table != null && table.Rows.Count > 0 ? table.Rows[0] : null, currencyCaption);

        /// <summary>
        /// Prints one line per row, in table order. The first row whose section_cd is "DETAIL" adds
        /// a blank line and a details heading before it, and detailsStarted keeps that heading from
        /// appearing more than once.
        /// </summary>
        private static string FormatDifferenceSummary(DataTable differenceSummary, string currencyCaption)
        {
            if (differenceSummary == null || differenceSummary.Rows.Count == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            var detailsStarted = false;
            foreach (DataRow row in differenceSummary.Rows)
            {
                var section = GetString(row, "section_cd");
                var label = GetString(row, "line_caption_dam");
                var amount = GetDecimal(row, "amount_cal");

                if (section == "DETAIL" && !detailsStarted)
                {
                    builder.AppendLine();
                    builder.AppendLine("التفاصيل:");
                    detailsStarted = true;
                }

                // Only the row whose caption is exactly this text gets the sign tag; every other
                // row is printed as a plain dash item.
                if (label == "الفرق")
                {
                    var state = amount == decimal.Zero ? " (متوازن)" : amount < decimal.Zero ? " (عجز)" : " (زيادة)";
                    builder.AppendLine("الحساب: " + label + ": " + FormatMoney(amount, currencyCaption) + state);
                }
                else
                {
                    builder.AppendLine("- " + label + ": " + FormatMoney(amount, currencyCaption));
                }
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Each ledger row takes three lines: the account, then debit and credit, then a blank
        /// line. At most 12 rows are printed. When a 13th row exists, a notice is printed in its
        /// place and the loop stops, so exactly 12 rows print with no notice.
        /// </summary>
        private static string FormatLedgerSummary(DataTable ledgerSummary, string currencyCaption)
        {
            if (ledgerSummary == null || ledgerSummary.Rows.Count == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            var index = 0;
            foreach (DataRow row in ledgerSummary.Rows)
            {
                index++;
                if (index > 12)
                {
                    builder.AppendLine("• توجد قيود إضافية، راجع التقرير الكامل.");
                    break;
                }

                var label = GetString(row, "account_meaning_dam");
                var debit = GetDecimal(row, "total_debit_cal");
                var credit = GetDecimal(row, "total_credit_cal");

                builder.AppendLine("الحساب: " + label);
                builder.AppendLine("مدين: " + FormatMoney(debit, currencyCaption) + " | دائن: " + FormatMoney(credit, currencyCaption));
                builder.AppendLine();
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// An empty or missing diagnostics table means nothing to report, so a fixed
        /// ready-to-archive message is returned in place of empty text.
        /// </summary>
        private static string FormatDiagnostics(DataTable diagnostics)
        {
            if (diagnostics == null || diagnostics.Rows.Count == 0)
            {
                return "✔ الوردية معتمدة وجاهزة للأرشفة والطباعة.";
            }

            var builder = new StringBuilder();
            var index = 0;

            foreach (DataRow row in diagnostics.Rows)
            {
                index++;
                // This is capped at 6 diagnostics. The 7th row is replaced by a notice pointing to
                // the full log, and the loop ends.
                if (index > 6)
                {
                    builder.AppendLine("• توجد ملاحظات إضافية، راجع الفتش أو اللوج الكامل.");
                    break;
                }

                // Only the exact code "WARNING" gets the warning sign; any other level, or a
                // missing column (empty string), is shown with a check mark.
                var prefix = GetString(row, "diagnostic_level_cd") == "WARNING"
                    ? "⚠"
                    : "✔";

                builder.AppendLine("• " + prefix + " " + GetString(row, "diagnostic_text_dam"));
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Whole amounts print without decimals and others print with two, using invariant digits.
        /// For example, 150 becomes "150" and 12.5 becomes "12.50". A null caption leaves only the
        /// number, because Trim removes the trailing space.
        /// </summary>
        private static string FormatMoney(decimal value, string currencyCaption)
        {
            var suffix = currencyCaption == null ? string.Empty : currencyCaption;
            // Either of the two full currency captions from SystemDataInfo is swapped for its
            // short caption, which keeps lines narrow on the 80 mm roll; any other caption is
            // printed as given.
            if (suffix == SystemDataInfo.DefaultMoneyCurrencyCaption || suffix == SystemDataInfo.MoneyCurrencyCaption)
            {
                suffix = SystemDataInfo.MoneyCurrencyShortCaption;
            }

            var number = value % 1 == 0
                ? value.ToString("0", CultureInfo.InvariantCulture)
                : value.ToString("0.00", CultureInfo.InvariantCulture);

            return (number + " " + suffix).Trim();
        }

        /// <summary>
        /// A null row, DBNull or a value that can't be converted all give 0. A column missing from
        /// the table instead throws through MarkUserFacing, unlike GetString and GetDate, which
        /// return empty text.
        /// </summary>
        private static decimal GetDecimal(DataRow row, string columnName)
        {
            if (row == null || row.Table == null)
            {
                return 0m;
            }

            if (!row.Table.Columns.Contains(columnName))
            {
                // Throwing here makes a misnamed or absent column in the reconciliation tables
                // stop the binding, rather than printing a silent zero.
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("عمود تقرير الوردية غير موجود: " + columnName + "."));
            }

            if (row[columnName] == DBNull.Value)
            {
                return 0m;
            }

            try
            {
                return Convert.ToDecimal(row[columnName], CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return 0m;
            }
            catch (InvalidCastException)
            {
                return 0m;
            }
            catch (OverflowException)
            {
                return 0m;
            }
        }

        /// <summary>
        /// Returns empty text for a null row, a missing column or DBNull, so header captions can be
        /// concatenated without null checks.
        /// </summary>
        private static string GetString(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
            {
                return string.Empty;
            }

            return Convert.ToString(row[columnName], CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Dates are converted with the invariant culture and printed as "yyyy-MM-dd HH:mm" with
        /// en-US, the same format as the footer time. A value that can't be converted becomes empty
        /// text.
        /// </summary>
        private static string GetDate(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
            {
                return string.Empty;
            }

            try
            {
                var value = Convert.ToDateTime(row[columnName], CultureInfo.InvariantCulture);
                return value.ToString("yyyy-MM-dd HH:mm", new CultureInfo("en-US"));
            }
            catch (FormatException)
            {
                return string.Empty;
            }
            catch (InvalidCastException)
            {
                return string.Empty;
            }
        }
    }
}
