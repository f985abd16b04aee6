/*
 * Binds invoice values into the legacy graphical invoice templates. Bind sends the two 80 mm
 * template types to typed binders that first normalise the detail table. Any other template goes
 * through a public LoadInvoiceData method found by reflection, whose arguments are filled by
 * position, and only that path hides near-zero amount rows afterwards. Every path takes its
 * discount, total and net from ComputeTotals, so all templates agree for one context. Each path
 * ends with ApplyCompatibleCashierDisplay.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DevExpress.XtraReports.UI;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Classes
{
    /// <summary>
    /// Calculation and binding bridge for the legacy DevExpress graphical invoice
    /// templates.
    /// </summary>
    public static class MelroliaInvoiceLegacyReportBinder
    {
        public static void Bind(XtraReport report, DataTable details, InvoicePrintContext context)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            // A null context is replaced with an empty one, because the binders below read its
            // members directly; for example, NormalizeInvoiceDetailsForLegacyTemplate reads
            // CurrencyCaption without a null check.
            if (context == null) context = new InvoicePrintContext();

            // Each typed branch returns early, so neither the reflective lookup nor
            // HideZeroAmountRows runs for these two report types.
            if (report is RalveDor.AppReborts.Foater.FatoraReport80mm eng)
            {
                BindFatora80mm(eng, NormalizeInvoiceDetailsForLegacyTemplate(details, context), context);
                ApplyCompatibleCashierDisplay(report, context);
                return;
            }
            if (report is RalveDor.AppReborts.Foater.FatoraReport80mmBar bar)
            {
                BindFatora80mmBarcode(bar, NormalizeInvoiceDetailsForLegacyTemplate(details, context), context);
                ApplyCompatibleCashierDisplay(report, context);
                return;
            }

            // Support any other legacy Fatora report by order of parameters.
            MethodInfo method = report.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => string.Equals(m.Name, "LoadInvoiceData", StringComparison.Ordinal)
                                     && m.GetParameters().Length >= 23);
            // Reflection takes the first public instance method named exactly LoadInvoiceData
            // (case-sensitive) that has at least 23 parameters. If there is none, nothing is bound
            // and MissingMethodException is thrown.
            if (method == null) throw new MissingMethodException(report.GetType().FullName, "LoadInvoiceData");

            object[] args = BuildArgumentsForOrderedLegacyTemplate(method.GetParameters(), details, context);
            // Exceptions thrown inside the template reach the caller wrapped in
            // TargetInvocationException.
            method.Invoke(report, args);
            HideZeroAmountRows(report, context);
            ApplyCompatibleCashierDisplay(report, context);
        }

        /// <summary>
        /// Replaces the signed-in user's name on the cashier labels with the
        /// cashier recorded on the invoice.
        /// </summary>
        private static void ApplyCompatibleCashierDisplay(XtraReport report, InvoicePrintContext context)
        {
            string sourceCashier = (context?.CashierName ?? string.Empty).Trim();
            string currentUser = (global::App.AppSettings2.Default?.CurrUserFullName ?? string.Empty).Trim();
            // Nothing changes when either name is blank or the two are equal. The comparison is
            // ordinal, so names that differ only in case, such as "ADMIN" and "admin", still cause
            // replacement.
            if (report == null || sourceCashier.Length == 0 || currentUser.Length == 0
                || string.Equals(sourceCashier, currentUser, StringComparison.Ordinal)) return;

            string[] cashierLabels =
            {
                "c0",
                "Lblcsh",
                "lblcsh"
            };
            foreach (string label in cashierLabels)
            {
                // The label is searched for through nested controls as well. A label that is
                // missing, empty or does not contain the current user's name is left alone.
                XRControl control = report.FindControl(label, true);
                if (control == null || string.IsNullOrEmpty(control.Text)) continue;
                if (control.Text.IndexOf(currentUser, StringComparison.Ordinal) < 0) continue;

                // Every occurrence is replaced and the rest of the text is kept, so "Cashier:
                // admin" becomes "Cashier: " followed by the invoice's cashier.
                control.Text = control.Text.Replace(currentUser, sourceCashier);
            }
        }

        private static DataTable NormalizeInvoiceDetailsForLegacyTemplate(DataTable source, InvoicePrintContext context)
        {
            // A table without the TaxLabel column, or a null table, is rebuilt by ReportHelpers
            // instead of being changed here.
            if (source == null || !source.Columns.Contains(UiStrings.TaxLabel()))
                return global::App.ReportHelpers.BuildReportTableWithCurrency(
                    source, false, true, context.CurrencyCaption);

            // Work is done on a copy of the schema and rows, so the caller's table is never
            // changed.
            DataTable details = source.Copy();

            // Columns are added only when missing, but the loop below fills all four in every live
            // row either way, overwriting any values already there.
            if (!details.Columns.Contains(UiStrings.mI()))
                details.Columns.Add(UiStrings.mI(), typeof(decimal));
            if (!details.Columns.Contains(UiStrings.zk()))
                details.Columns.Add(UiStrings.zk(), typeof(decimal));
            if (!details.Columns.Contains(UiStrings.aEW()))
                details.Columns.Add(UiStrings.aEW(), typeof(string));
            if (!details.Columns.Contains(UiStrings.aEw()))
                details.Columns.Add(UiStrings.aEw(), typeof(string));

            foreach (DataRow row in details.Rows)
            {
                // Deleted rows are skipped because reading their current values throws.
                if (row.RowState == DataRowState.Deleted) continue;

                // The source must contain the QuantityField, TotalField and xF columns; the row
                // indexer throws ArgumentException for a column that does not exist.
                row[UiStrings.mI()] =
                    global::App.ReportHelpers.ConvertToDecimal(row[UiStrings.QuantityField()]);
                row[UiStrings.zk()] =
                    global::App.ReportHelpers.ConvertToDecimal(row[UiStrings.TotalField()]);
                row[UiStrings.aEW()] = row[UiStrings.xF()];
                row[UiStrings.aEw()] = row[UiStrings.TaxLabel()];
            }

            return details;
        }

        private static void BindFatora80mm(RalveDor.AppReborts.Foater.FatoraReport80mm report, DataTable details, InvoicePrintContext context)
        {
            // The barcode binder repeats this same argument list, so any change to these values or
            // their order has to be made in both methods.
            var totals = ComputeTotals(context);
            long invoiceCode = ParseInvoiceCode(context.InvoiceReference);
            string customerName = FirstNonEmpty(context.CustomerName, context.OrderCustomerName, context.PosNo, string.Empty);
            string notes = ComposeHeaderNotes(context);
            string posType = FirstNonEmpty(global::App.ReportHelpers.ClassifyPaymentKind(context.InvoiceTypeName, context.PayTypeName),
                context.InvoiceTypeName, UiStrings.SimplifiedInvoiceTitle());
            // The payment method is left blank when ReportHelpers classifies the payment as card
            // or transfer; otherwise the pay type name is used.
            string paymentMethod = global::App.ReportHelpers.IsCardOrTransfer(posType, context.PayTypeName) ? string.Empty : (context.PayTypeName ?? string.Empty);
            string wordsEn = FirstNonEmpty(context.AmountInWordsArabic, context.AmountInWordsEnglish, context.AmountInWordsTurkish, string.Empty);
            // Arguments are passed by position. An unset date (DateTime.MinValue) prints as the
            // current time, and the remaining amount is not passed here. Currency uses ??, which
            // skips only null, so an empty but non-null symbol is passed as empty instead of
            // falling back to the currency name.
            report.LoadInvoiceData(
                details,
                context.InvoiceDate == DateTime.MinValue ? DateTime.Now : context.InvoiceDate,
                context.InvoiceCode ?? string.Empty,
                customerName,
                context.CustomerPhone ?? string.Empty,
                notes,
                paymentMethod,
                posType,
                global::App.AppSettings2.Default?.DefultMsgTarheeb ?? string.Empty,
                context.CurrencySymbol ?? context.CurrencyName ?? string.Empty,
                totals.Total,
                context.PaidAmount,
                totals.Net,
                totals.Discount,
                context.ExtraAmount,
                context.TaxAmount,
                SumLineQuantities(details),
                invoiceCode,
                wordsEn,
                null,
                null,
                null,
                null);
        }

        private static void BindFatora80mmBarcode(RalveDor.AppReborts.Foater.FatoraReport80mmBar report, DataTable details, InvoicePrintContext context)
        {
            var totals = ComputeTotals(context);
            long invoiceCode = ParseInvoiceCode(context.InvoiceReference);
            string customerName = FirstNonEmpty(context.CustomerName, context.OrderCustomerName, context.PosNo, string.Empty);
            string notes = ComposeHeaderNotes(context);
            string posType = FirstNonEmpty(global::App.ReportHelpers.ClassifyPaymentKind(context.InvoiceTypeName, context.PayTypeName),
                context.InvoiceTypeName, UiStrings.SimplifiedInvoiceTitle());
            string paymentMethod = global::App.ReportHelpers.IsCardOrTransfer(posType, context.PayTypeName) ? string.Empty : (context.PayTypeName ?? string.Empty);
            string wordsEn = FirstNonEmpty(context.AmountInWordsArabic, context.AmountInWordsEnglish, context.AmountInWordsTurkish, string.Empty);
            report.LoadInvoiceData(
                details,
                context.InvoiceDate == DateTime.MinValue ? DateTime.Now : context.InvoiceDate,
                context.InvoiceCode ?? string.Empty,
                customerName,
                context.CustomerPhone ?? string.Empty,
                notes,
                paymentMethod,
                posType,
                global::App.AppSettings2.Default?.DefultMsgTarheeb ?? string.Empty,
                context.CurrencySymbol ?? context.CurrencyName ?? string.Empty,
                totals.Total,
                context.PaidAmount,
                totals.Net,
                totals.Discount,
                context.ExtraAmount,
                context.TaxAmount,
                SumLineQuantities(details),
                invoiceCode,
                wordsEn,
                null,
                null,
                null,
                null);

            // Barcode texts are set after LoadInvoiceData, and only when the barcode value is not
            // blank or white space.
            if (!string.IsNullOrWhiteSpace(context.BarcodeValue))
                global::App.ReportHelpers.SetBarcodeTexts(report, context.BarcodeValue);
        }

        private static void HideZeroAmountRows(XtraReport report, InvoicePrintContext context)
        {
            if (report == null || context == null) return;
            // Uses the discount and remaining amount that ComputeTotals passes to the template.
            // Example: GrandTotal 0, NetAmount 100, withholding 5, paid 95 gives a remaining 0, so
            // that row is hidden.
            var totals = ComputeTotals(context);
            // Discount and remaining come from ComputeTotals; the other rows use the context
            // values as they are.
            HidePosShiftAmountRow(report, UiStrings.wX(), totals.Discount);
            HidePosShiftAmountRow(report, UiStrings.wz(), context.ExpensesAmount);
            HidePosShiftAmountRow(report, UiStrings.XC(), context.TaxAmount);
            HidePosShiftAmountRow(report, UiStrings.Zx(), context.WithholdingAmount);
            HidePosShiftAmountRow(report, UiStrings.zy(), context.ExtraAmount);
            HidePosShiftAmountRow(report, UiStrings.Xe(), context.PaidAmount);
            HidePosShiftAmountRow(report, UiStrings.Wv(), totals.Remaining);
        }

        private static void HidePosShiftAmountRow(XtraReport report, string rowKey, decimal value)
        {
            // Only amounts below half a cent in absolute value hide a row: 0.004 and -0.004 are
            // hidden, while 0.005 and any larger negative amount stay visible.
            if (Math.Abs(value) >= 0.005m) return;
            // A key that is missing or that names something other than a table row is ignored, and
            // rows are never made visible again here.
            XRTableRow row = report.FindControl(rowKey, true) as XRTableRow;
            if (row != null) row.Visible = false;
        }

        private static decimal SumLineQuantities(DataTable details)
        {
            if (details == null || details.Rows.Count == 0) return decimal.Zero;
            // Columns are listed in priority order. Each row adds only the first column that
            // exists, is not DBNull and parses as a number.
            string[] columns =
            {
                UiStrings.xF(), UiStrings.QuantityField(), UiStrings.QuantityAltField(),
                UiStrings.XP(), UiStrings.mI(), UiStrings.aEW()
            };
            decimal sum = decimal.Zero;
            foreach (DataRow row in details.Rows)
            {
                // Deleted and detached rows are not counted.
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) continue;
                foreach (string column in columns)
                {
                    decimal value;
                    // Example: a row whose xF value is DBNull and whose QuantityField holds 3 adds
                    // 3. A row with no usable column adds nothing, and an empty table sums to 0.
                    if (details.Columns.Contains(column) && row[column] != DBNull.Value
                        && decimal.TryParse(Convert.ToString(row[column]), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                    {
                        sum += value;
                        break;
                    }
                }
            }
            return sum;
        }

        internal static global::App.InvoiceTotals ComputeTotals(InvoicePrintContext context)
        {
            if (context == null) context = new InvoicePrintContext();
            // A negative plan discount is clamped to 0.
            decimal planDiscount = Math.Max(decimal.Zero, context.PlanDiscountTotal);
            decimal discount = context.InvoiceDiscount + context.LineDiscountTotal + planDiscount;
            // A zero in any context amount means "not supplied" and switches to the computed
            // fallback. The plan discount is added to both the total and the discount, so it
            // cancels out of net.
            decimal total = (context.TotalBeforeDiscount != decimal.Zero ? context.TotalBeforeDiscount : CalculatedGross(context)) + planDiscount;
            // Example: TotalBeforeDiscount 200, invoice discount 10, line discount 5, plan
            // discount 15 and tax 14 give discount 30, total 215 and net max(0, 215 - 30 + 14) =
            // 199. Net is never negative when it is computed here.
            decimal net = context.NetAmount != decimal.Zero ? context.NetAmount : Math.Max(decimal.Zero, total - discount + context.TaxAmount + context.ExpensesAmount + context.ExtraAmount);
            decimal grand = context.GrandTotal != decimal.Zero ? context.GrandTotal : net;
            // Remaining can go negative: a grand total of 199 with 250 paid gives -51.
            decimal remaining = context.RemainingAmount != decimal.Zero ? context.RemainingAmount : grand - context.WithholdingAmount - context.PaidAmount;
            return new global::App.InvoiceTotals(total, discount, net, grand, remaining);
        }

        private static object[] BuildArgumentsForOrderedLegacyTemplate(ParameterInfo[] parameters, DataTable details, InvoicePrintContext context)
        {
            var totals = ComputeTotals(context);
            decimal discount = totals.Discount;
            decimal total = totals.Total;
            decimal net = totals.Net;
            decimal remaining = totals.Remaining;
            long invoiceCode = ParseInvoiceCode(context.InvoiceReference);
            string currencyName = FirstNonEmpty(context.CurrencyName, context.CurrencySymbol, context.CurrencyCaption);
            string customerName = FirstNonEmpty(context.CustomerName, context.OrderCustomerName, context.PosNo, string.Empty);
            string wordsAr = FirstNonEmpty(context.AmountInWordsArabic, context.AmountInWordsEnglish, context.AmountInWordsTurkish, string.Empty);
            string notes = ComposeHeaderNotes(context);
            string posType = FirstNonEmpty(global::App.ReportHelpers.ClassifyPaymentKind(context.InvoiceTypeName, context.PayTypeName),
                context.InvoiceTypeName, UiStrings.SimplifiedInvoiceTitle());
            string paymentMethod = global::App.ReportHelpers.IsCardOrTransfer(posType, context.PayTypeName) ? string.Empty : (context.PayTypeName ?? string.Empty);
            // The order must match the template's LoadInvoiceData parameters position by position.
            // The list has 33 entries, and its null slots fill parameters that get no value.
            object[] known = new object[]
            {
                details, context.InvoiceDate == DateTime.MinValue ? DateTime.Now : context.InvoiceDate,
                context.InvoiceCode ?? string.Empty, context.ReceiptNo ?? string.Empty,
                customerName, context.CustomerPhone ?? string.Empty, context.CustomerAddress ?? string.Empty,
                notes, paymentMethod, posType, total, context.PaidAmount, remaining, net,
                discount, context.ExtraAmount, context.TaxAmount, invoiceCode, currencyName,
                context.CustomerName ?? string.Empty, SumLineQuantities(details), wordsAr,
                null,
                null,
                null,
                null,
                context.ExpensesAmount,
                null,
                context.CurrencySymbol,
                context.JournalEntryCode,
                context.CostCenterName,
                context.WithholdingAmount,
                context.WithholdingPercent
            };

            // The result always has the template's parameter count. A shorter signature drops the
            // trailing known values, and a longer one gets default values for the extra positions.
            object[] result = new object[parameters.Length];
            for (int i = 0; i < result.Length; i++)
            {
                if (i < known.Length) result[i] = known[i];
                else {
                    // Nullable types are unwrapped, so an int? parameter gets 0 rather than null,
                    // while reference types get null.
                    Type type = Nullable.GetUnderlyingType(parameters[i].ParameterType) ?? parameters[i].ParameterType;
                    result[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
                }
            }
            return result;
        }

        private static decimal CalculatedGross(InvoicePrintContext context)
        {
            if (context == null) return decimal.Zero;
            if (context.TotalBeforeDiscount != decimal.Zero) return context.TotalBeforeDiscount;
            // The fallbacks are tried in order: GrandTotal, then NetAmount, each with both
            // discounts added back. For example, GrandTotal 0, NetAmount 90 and discounts of 10
            // and 0 give 100.
            if (context.GrandTotal != decimal.Zero) return context.GrandTotal + context.InvoiceDiscount + context.LineDiscountTotal;
            if (context.NetAmount != decimal.Zero) return context.NetAmount + context.InvoiceDiscount + context.LineDiscountTotal;
            return decimal.Zero;
        }

        private static string ComposeHeaderNotes(InvoicePrintContext context)
        {
            if (context == null) return string.Empty;
            return FirstNonEmpty(context.InvoiceNote, context.OrderNotes, string.Empty);
        }

        private static long ParseInvoiceCode(string value)
        {
            long code;
            // Null, blank, non-numeric or overflowing text gives 0. NumberStyles.Any accepts
            // surrounding spaces and thousands separators, so " 1,204 " gives 1204.
            return long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out code) ? code : 0L;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return string.Empty;
            // Returns the first value that is not white space, trimmed, and an empty string if
            // there is none.
            foreach (string value in values)
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            return string.Empty;
        }
    }
}
