/*
 * Static helpers that turn report rows and amounts into printable text for DevExpress reports. Row
 * readers such as GetRowText, GetRowDecimal and FirstColumnValue take candidate column names in
 * order and read from the first usable one. Nearly every numeric read goes through
 * ConvertToDecimal, so null and DBNull count as zero. BuildReportTableWithCurrency copies a line
 * table, adds any missing columns, chooses base or foreign amount columns for each row, and fills
 * text columns through MoneyPrintFormat instances built from the whole table's amounts. Payment,
 * currency and voucher helpers build labels from UiStrings pieces, and a voucher number can come
 * from a database lookup when none is supplied.
 */
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraReports.UI;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using UiStrings = Localization2.UiStrings;

namespace App
{
    internal static class ReportHelpers
    {
        private const string DynamicNumberFormat = "#,0.############################";
        /// <summary>
        /// Threshold for SetControlsVisible, compared against the absolute amount so negative
        /// amounts count too. For example, 0.004 hides the controls, while 0.005 and -0.005 show
        /// them.
        /// </summary>
        private const decimal WithholdingVisibilityEpsilon = 0.005m;

        /// <summary>
        /// All named controls get the same visibility from one amount. FindControl is called with
        /// true, so controls nested inside bands and panels are found. Blank names and names that
        /// match no control are skipped without error.
        /// </summary>
        public static void SetControlsVisible(XtraReport report, decimal amount, params string[] controlNames)
        {
            if (report == null || controlNames == null)
            {
                return;
            }

            bool isVisible = Math.Abs(amount) >= WithholdingVisibilityEpsilon;
            foreach (string controlName in controlNames)
            {
                if (string.IsNullOrWhiteSpace(controlName))
                {
                    continue;
                }

                XRControl control = report.FindControl(controlName, true);
                if (control != null)
                {
                    control.Visible = isVisible;
                }
            }
        }

        /// <summary>
        /// A null or zero amount returns only the prefix, with a null prefix becoming empty.
        /// Otherwise the amount is formatted with the invariant culture and placed between the
        /// UiStrings Er() and adX() pieces after the prefix.
        /// </summary>
        public static string AppendFormattedAmount(string prefix, decimal? amount)
        {
            string value = prefix ?? string.Empty;
            if (!amount.HasValue || amount.Value == 0m)
            {
                return value;
            }

            return value + UiStrings.Er() + amount.Value.ToString(UiStrings.adw(), CultureInfo.InvariantCulture) + UiStrings.adX();
        }

        /// <summary>
        /// Null and DBNull become zero here before MelroliaDecimalPrecision.ToDecimalOrZero is
        /// called, so that helper only ever receives a real value. Nearly every reader and
        /// formatter in this class relies on this to turn missing database values into 0.
        /// </summary>
        public static decimal ConvertToDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0m;
            }

            return MelroliaDecimalPrecision.ToDecimalOrZero(value);
        }

        public static decimal ConvertToDecimalOrZero(object value)
        {
            return ConvertToDecimal(value);
        }

        /// <summary>
        /// Unlike FormatAmountWithCurrency, this uses a fixed UiStrings pattern with the invariant
        /// culture, so the output does not depend on currency or on the machine's regional
        /// settings.
        /// </summary>
        public static string FormatAmountInvariant(object value)
        {
            return ConvertToDecimal(value).ToString(UiStrings.adx(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The MoneyPrintFormat is chosen from both the currency code and this single value, so the
        /// layout can differ from value to value. BuildReportTableWithCurrency instead chooses one
        /// format per group of columns.
        /// </summary>
        public static string FormatAmountWithCurrency(object value, string currencyCode)
        {
            decimal decimalValue = ConvertToDecimal(value);
            return MoneyPrintFormat.ForValue(currencyCode, decimalValue).Format(decimalValue);
        }

        public static string FormatBaseAmount(object value)
        {
            decimal decimalValue = ConvertToDecimal(value);
            return MoneyPrintFormat.Base().Format(decimalValue);
        }

        public static string FormatAmountNumeric(object value)
        {
            return ConvertToDecimal(value).ToString(UiStrings.adx(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The trimmed currency code is added after the formatted amount only when it is non-blank;
        /// a blank code returns just the number.
        /// </summary>
        public static string FormatAmountWithNote(object value, string currencyCode)
        {
            string number = FormatAmountWithCurrency(value, currencyCode);
            return string.IsNullOrWhiteSpace(currencyCode) ? number : number + UiStrings.FieldSeparator() + currencyCode.Trim();
        }

        public static string FormatAmountWithLabelAndNote(object value, string currencyCode, string exchangeRate)
        {
            string amount = FormatAmountWithCurrency(value, currencyCode);
            // ResolveCurrencySymbol gets currencyCode as its first argument and exchangeRate as its
            // second. The exchange-rate text is therefore what comes back whenever it differs from
            // the currency code and passes the name check.
            string rate = ResolveCurrencySymbol(currencyCode, exchangeRate);
            // When ResolveCurrencySymbol returns blank, only the formatted amount is returned,
            // with no trailing separator.
            return string.IsNullOrWhiteSpace(rate) ? amount : amount + UiStrings.FieldSeparator() + rate;
        }

        /// <summary>
        /// Resolution runs in order. First, a non-blank currencyCode is returned as is if it
        /// differs (ignoring case) from fallback and does not pass LooksLikeArabicCurrencyName.
        /// Next comes the normalized form of fallback, then the normalized form of currencyCode.
        /// Last, the trimmed currencyCode itself, unless it passes the name check, in which case
        /// the result is empty. For example, when both arguments are equal ignoring case, the first
        /// step is skipped and the normalized fallback wins.
        /// </summary>
        public static string ResolveCurrencySymbol(string fallback, string currencyCode)
        {
            string original = (currencyCode ?? string.Empty).Trim();
            string fallbackCurrency = (fallback ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(original)
                && !string.Equals(original, fallbackCurrency, StringComparison.OrdinalIgnoreCase)
                && !LooksLikeArabicCurrencyName(original))
            {
                return original;
            }

            string normalized = NormalizeKnownCurrencyCode(fallbackCurrency);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }

            normalized = NormalizeKnownCurrencyCode(original);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }

            return LooksLikeArabicCurrencyName(original) ? string.Empty : original;
        }

        /// <summary>
        /// The result is the kind, optionally followed by PayTypeSeparator() and the currency,
        /// optionally followed by adY() and the note. The kind is the classified card or transfer
        /// label if one matches; otherwise it is the trimmed payment method, or MP() when the
        /// method is blank. The currency is left out for card or transfer payments even when a code
        /// is supplied.
        /// </summary>
        public static string ComposePaymentDescription(string paymentMethod, string currencyCode, string note)
        {
            string kind = ClassifyPaymentKind(paymentMethod, currencyCode);
            if (string.IsNullOrWhiteSpace(kind))
            {
                kind = string.IsNullOrWhiteSpace(paymentMethod) ? UiStrings.MP() : paymentMethod.Trim();
            }

            string currency = IsCardOrTransfer(paymentMethod, currencyCode)
                ? string.Empty
                : string.IsNullOrWhiteSpace(currencyCode) ? string.Empty : currencyCode.Trim();
            string cleanNote = string.IsNullOrWhiteSpace(note) ? string.Empty : note.Trim();
            string description = string.IsNullOrWhiteSpace(currency) ? kind : kind + UiStrings.PayTypeSeparator() + currency;
            if (!string.IsNullOrWhiteSpace(cleanNote))
            {
                return description + UiStrings.adY() + cleanNote;
            }

            return description;
        }

        /// <summary>
        /// Returns empty for card or transfer payments and for a blank currency, so callers can
        /// drop the line entirely. Otherwise it returns the trimmed title, or Zt() when the title
        /// is blank, then nT(), then the trimmed currency.
        /// </summary>
        public static string BuildPaymentMethodLine(string paymentMethod, string currencyCode, string title = "طريقة الدفع")
        {
            if (IsCardOrTransfer(paymentMethod, currencyCode))
            {
                return string.Empty;
            }

            string normalizedCurrency = string.IsNullOrWhiteSpace(currencyCode) ? string.Empty : currencyCode.Trim();
            if (string.IsNullOrWhiteSpace(normalizedCurrency))
            {
                return string.Empty;
            }

            return (string.IsNullOrWhiteSpace(title) ? UiStrings.Zt() : title.Trim()) + UiStrings.nT() + normalizedCurrency;
        }

        /// <summary>
        /// The method and currency are joined with FieldSeparator() and searched as one string,
        /// case-insensitively, for any of five UiStrings markers. A marker can therefore match in
        /// either argument. Input that is blank after trimming returns false.
        /// </summary>
        public static bool IsCardOrTransfer(string paymentMethod, string currencyCode = null)
        {
            string value = ((paymentMethod ?? string.Empty) + UiStrings.FieldSeparator() + (currencyCode ?? string.Empty)).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return value.IndexOf(UiStrings.lU(), StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf(UiStrings.aAT(), StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf(UiStrings.lu(), StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf(UiStrings.aAt(), StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf(UiStrings.aAU(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Checks the same combined text and the same five markers as IsCardOrTransfer, in two
        /// groups. The first two markers map to lU() and the last three to lu(). The first group is
        /// tested first, so text that matches both groups gets lU(). No match returns empty.
        /// </summary>
        public static string ClassifyPaymentKind(string paymentMethod, string currencyCode = null)
        {
            string value = ((paymentMethod ?? string.Empty) + UiStrings.FieldSeparator() + (currencyCode ?? string.Empty)).Trim();
            if (value.IndexOf(UiStrings.lU(), StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf(UiStrings.aAT(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return UiStrings.lU();
            }

            if (value.IndexOf(UiStrings.lu(), StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf(UiStrings.aAt(), StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf(UiStrings.aAU(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return UiStrings.lu();
            }

            return string.Empty;
        }

        /// <summary>
        /// When CurrencyFormatter produces no words, the whole result is empty, so the payment
        /// method text is dropped as well.
        /// </summary>
        public static string AppendCurrencyAmount(string paymentMethod, decimal amount, string currencyCode)
        {
            string text = CurrencyFormatter.FormatAmountInWords(amount, currencyCode);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return paymentMethod + UiStrings.nT() + text;
            }

            return string.Empty;
        }

        /// <summary>
        /// ResolveVoucherNumber reports three outcomes. A forced result, from a missing schema or a
        /// failed query, returns ady(). A found number is prefixed with adZ(). An empty number that
        /// was not forced, such as invoiceId 0 with no text, returns adz().
        /// </summary>
        public static string FormatVoucherNumber(long invoiceId, string invoiceNoOrFallback = null)
        {
            string number;
            bool wasForced;
            number = ResolveVoucherNumber(invoiceId, invoiceNoOrFallback, out wasForced);
            if (wasForced)
            {
                return UiStrings.ady();
            }

            if (!string.IsNullOrWhiteSpace(number))
            {
                return UiStrings.adZ() + number;
            }

            return UiStrings.adz();
        }

        /// <summary>
        /// A blank type name returns the voucher text unchanged. Otherwise the type is wrapped
        /// between aEA() and LB() in front of it.
        /// </summary>
        public static string FormatNumberWithCode(long invoiceId, string invoiceNo = null, string invoiceTypeName = null)
        {
            string invoiceNumber = FormatVoucherNumber(invoiceId, invoiceNo);
            string cleanType = (invoiceTypeName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cleanType))
            {
                return invoiceNumber;
            }

            return UiStrings.aEA() + cleanType + UiStrings.LB() + invoiceNumber;
        }

        /// <summary>
        /// The forced flag is discarded, so an invoice that cannot be looked up and one with no
        /// number both give an empty string here.
        /// </summary>
        public static string ResolveStoredVoucherNumber(long invoiceId, string invoiceNo = null)
        {
            bool wasForced;
            return ResolveVoucherNumber(invoiceId, invoiceNo, out wasForced);
        }

        /// <summary>
        /// Supplied text always wins and is only trimmed, so no database query runs. An id of zero
        /// or below returns empty without marking the result forced. Only the database path can set
        /// wasForced.
        /// </summary>
        private static string ResolveVoucherNumber(long invoiceId, string invoiceNoOrFallback, out bool wasForced)
        {
            wasForced = false;
            if (!string.IsNullOrWhiteSpace(invoiceNoOrFallback))
            {
                return invoiceNoOrFallback.Trim();
            }

            if (invoiceId <= 0)
            {
                return string.Empty;
            }

            // A new DatabaseAccess is created on every call, so printing many vouchers without
            // supplied numbers runs one schema check and one query per voucher.
            try
            {
                DatabaseAccess db = new DatabaseAccess();
                MultiCurrencyDbCompat compat = new MultiCurrencyDbCompat(db);
                // If the table or either required column is missing, the query below is not
                // attempted and the caller gets the forced result.
                if (!compat.TableExists(UiStrings.aEa())
                    || !compat.ColumnExists(UiStrings.aEa(), UiStrings.aEB())
                    || !compat.ColumnExists(UiStrings.aEa(), UiStrings.WY()))
                {
                    wasForced = true;
                    return string.Empty;
                }

                // The selected number expression depends on whether the optional aEb() column
                // exists, which keeps the query valid on schemas without it.
                string numberExpression = compat.ColumnExists(UiStrings.aEa(), UiStrings.aEb())
                    ? UiStrings.aEc()
                    : UiStrings.aEC();
                // The SQL text is built only from fixed UiStrings pieces; the invoice id goes in
                // as a typed Int64 parameter rather than being joined into the text.
                object scalar = db.ExecuteScalar(
                    UiStrings.aED() + numberExpression + UiStrings.aEd(),
                    new MySqlParameter[]
                    {
                        new MySqlParameter(UiStrings.aEE(), MySqlDbType.Int64) { Value = invoiceId }
                    });
                return scalar == null || scalar == DBNull.Value ? string.Empty : Convert.ToString(scalar).Trim();
            }
            catch (Exception ex)
            {
                // Any failure during the schema check or the query is logged under the Printing
                // category with the invoice id, then reported as forced and empty instead of being
                // thrown to the report.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Printing,
                    UiStrings.aEe(),
                    null,
                    UiStrings.aEF(),
                    UiStrings.aEf(),
                    null,
                    UiStrings.aEG(),
                    invoiceId.ToString(CultureInfo.InvariantCulture),
                    MelroliaErrorSeverity.Error);
                wasForced = true;
                return string.Empty;
            }
        }

        /// <summary>
        /// Blank input returns false. Text of four characters or fewer returns false unless it
        /// contains FieldSeparator(), so short codes never count as a match. Longer text matches if
        /// it contains any of eight markers (an ordinal, case-sensitive Contains) or the ninth
        /// marker case-insensitively.
        /// </summary>
        private static bool LooksLikeArabicCurrencyName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string normalized = value.Trim();
            if (normalized.Length <= 4 && !normalized.Contains(UiStrings.FieldSeparator()))
            {
                return false;
            }

            return normalized.Contains(UiStrings.aaL())
                || normalized.Contains(UiStrings.aaN())
                || normalized.Contains(UiStrings.aEg())
                || normalized.Contains(UiStrings.aEH())
                || normalized.Contains(UiStrings.aaQ())
                || normalized.Contains(UiStrings.aEh())
                || normalized.Contains(UiStrings.aao())
                || normalized.Contains(UiStrings.aEI())
                || normalized.IndexOf(UiStrings.aEi(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// An ordered table of ten entries. Each entry matches when the text contains its marker,
        /// or markers (ordinal, case-sensitive), or equals its code ignoring case. The first
        /// matching entry decides the result, so text that contains markers from two entries gets
        /// the earlier one. No match returns empty.
        /// </summary>
        private static string NormalizeKnownCurrencyCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string normalized = value.Trim();
            if (normalized.Contains(UiStrings.aEJ())
                || normalized.Equals(UiStrings.aam(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.aal();
            }

            if (normalized.Contains(UiStrings.aaN())
                || normalized.Equals(UiStrings.aaO(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.aan();
            }

            if (normalized.Contains(UiStrings.aao())
                || normalized.Equals(UiStrings.aap(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.aaP();
            }

            if (normalized.Contains(UiStrings.aEj())
                || normalized.Equals(UiStrings.aEK(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.aEk();
            }

            if (normalized.Contains(UiStrings.aEH())
                || normalized.Equals(UiStrings.aEL(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.aEl();
            }

            if (normalized.Contains(UiStrings.aEM())
                || normalized.Equals(UiStrings.aaR(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.aaq();
            }

            if (normalized.Contains(UiStrings.aEm())
                || normalized.Equals(UiStrings.aEN(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.aEn();
            }

            if (normalized.Contains(UiStrings.aEO())
                || normalized.Equals(UiStrings.aEo(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.aEP();
            }

            if (normalized.Contains(UiStrings.aEp())
                || normalized.Contains(UiStrings.aEQ())
                || normalized.Equals(UiStrings.aEq(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.aER();
            }

            if (normalized.Contains(UiStrings.aEr())
                || normalized.Equals(UiStrings.aES(), StringComparison.OrdinalIgnoreCase))
            {
                return UiStrings.aEs();
            }

            return string.Empty;
        }

        /// <summary>
        /// Deleted rows are skipped because reading their values throws. Each remaining row adds
        /// the value of its first existing candidate column, and a DBNull value there adds zero. A
        /// null table, null names or an empty name list gives 0.
        /// </summary>
        public static decimal SumColumnValues(DataTable dataSource, params string[] columnNames)
        {
            if (dataSource == null || columnNames == null || columnNames.Length == 0)
            {
                return 0m;
            }

            decimal total = 0m;
            foreach (DataRow row in dataSource.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                total += GetRowDecimal(row, columnNames);
            }

            return total;
        }

        /// <summary>
        /// The first candidate column that exists decides the result, even when its value is
        /// DBNull, which gives 0. The method does not go on to the next name. If no candidate
        /// exists, the result is also 0.
        /// </summary>
        public static decimal GetRowDecimal(DataRow row, params string[] columnNames)
        {
            if (row == null || row.Table == null || columnNames == null)
            {
                return 0m;
            }

            foreach (string columnName in columnNames)
            {
                if (string.IsNullOrWhiteSpace(columnName) || !row.Table.Columns.Contains(columnName))
                {
                    continue;
                }

                return ConvertToDecimal(row[columnName]);
            }

            return 0m;
        }

        /// <summary>
        /// Unlike GetRowDecimal, a null or DBNull value in the first existing column gives null.
        /// This lets callers tell a stored zero from a missing value. If no candidate column
        /// exists, the result is also null.
        /// </summary>
        public static decimal? TryGetRowDecimal(DataRow row, params string[] columnNames)
        {
            if (row == null || row.Table == null || columnNames == null)
            {
                return null;
            }

            foreach (string columnName in columnNames)
            {
                if (string.IsNullOrWhiteSpace(columnName) || !row.Table.Columns.Contains(columnName))
                {
                    continue;
                }

                if (row[columnName] == null || row[columnName] == DBNull.Value)
                {
                    return null;
                }

                return ConvertToDecimal(row[columnName]);
            }

            return null;
        }

        /// <summary>
        /// Unlike the numeric readers, this moves on to the next candidate when a column is
        /// missing, null, DBNull or blank after conversion. It returns the first non-blank value,
        /// trimmed, and empty if none qualifies.
        /// </summary>
        public static string GetRowText(DataRow row, params string[] columnNames)
        {
            if (row == null || row.Table == null || columnNames == null)
            {
                return string.Empty;
            }

            foreach (string columnName in columnNames)
            {
                if (string.IsNullOrWhiteSpace(columnName)
                    || !row.Table.Columns.Contains(columnName)
                    || row[columnName] == null
                    || row[columnName] == DBNull.Value)
                {
                    continue;
                }

                string value = Convert.ToString(row[columnName]);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Null and DBNull values, and values outside the long range, move on to the next candidate
        /// column. Rounding is to even, so 2.5 becomes 2 and 3.5 becomes 4. No usable column gives
        /// 0.
        /// </summary>
        public static long GetRowLong(DataRow row, params string[] columnNames)
        {
            if (row == null || row.Table == null || columnNames == null)
            {
                return 0L;
            }

            foreach (string columnName in columnNames)
            {
                if (string.IsNullOrWhiteSpace(columnName)
                    || !row.Table.Columns.Contains(columnName)
                    || row[columnName] == null
                    || row[columnName] == DBNull.Value)
                {
                    continue;
                }

                decimal decimalValue = ConvertToDecimal(row[columnName]);
                if (decimalValue > long.MaxValue || decimalValue < long.MinValue)
                {
                    continue;
                }

                return (long)Math.Round(decimalValue, MidpointRounding.ToEven);
            }

            return 0L;
        }

        /// <summary>
        /// A blank name is passed on to CurrencyFormatter.GetDefaultCurrencyName as it is, so the
        /// fallback comes entirely from that helper.
        /// </summary>
        public static string TrimOrFallback(string currencyName)
        {
            if (!string.IsNullOrWhiteSpace(currencyName))
            {
                return currencyName.Trim();
            }

            return CurrencyFormatter.GetDefaultCurrencyName(currencyName);
        }

        /// <summary>
        /// A blank name falls back to the first value picked from fallbackCurrencyName and the
        /// default currency name, in that order.
        /// </summary>
        public static string TrimOrFallbackWithLabel(string currencyName, string fallbackCurrencyName = null)
        {
            if (!string.IsNullOrWhiteSpace(currencyName))
            {
                return currencyName.Trim();
            }

            return CurrencyFormatter.PickFirstValue(null, fallbackCurrencyName, CurrencyFormatter.ResolveDefaultCurrencyName(null));
        }

        /// <summary>
        /// The default name is looked up before the check, so GetDefaultCurrencyName runs even when
        /// currencyName is used.
        /// </summary>
        public static string ChooseCurrencyName(string currencyName, string fallbackCurrencyName, decimal? exchangeRate)
        {
            string defaultCurrencyName = CurrencyFormatter.GetDefaultCurrencyName(fallbackCurrencyName);
            if (!string.IsNullOrWhiteSpace(currencyName))
            {
                return currencyName.Trim();
            }

            return defaultCurrencyName;
        }

        /// <summary>
        /// The title is computed first and passed as the last candidate. preferredText is tried
        /// first, then fallbackCurrencyName, then the title, and the result is trimmed. The title
        /// is returned directly only when the pick comes back blank.
        /// </summary>
        public static string ChooseLabeledText(string preferredText, string fallbackCurrencyName, string currencyName, decimal? exchangeRate)
        {
            string title = TrimOrFallbackWithLabel(currencyName, fallbackCurrencyName);
            string picked = CurrencyFormatter.PickFirstValue(preferredText, fallbackCurrencyName, title);
            if (!string.IsNullOrWhiteSpace(picked))
            {
                return picked.Trim();
            }

            return title;
        }

        public static string FormatInvoiceTypeName(object value, string fallback = "")
        {
            return ReportFormatHelper.GetInvoiceTypeName(value, fallback);
        }

        public static string FormatPayTypeName(object value, string fallback = "")
        {
            return ReportFormatHelper.GetPayTypeName(value, fallback);
        }

        /// <summary>
        /// Uses the first non-blank text among the columns, and passes EmptyValueText() as the
        /// fallback for ReportFormatHelper.
        /// </summary>
        public static string FormatRowInvoiceTypeName(DataRow row, params string[] columnNames)
        {
            return FormatInvoiceTypeName(GetRowText(row, columnNames), UiStrings.EmptyValueText());
        }

        public static string FormatRowPayTypeName(DataRow row, params string[] columnNames)
        {
            return FormatPayTypeName(GetRowText(row, columnNames), UiStrings.EmptyValueText());
        }

        /// <summary>
        /// A null fallback gives an empty string instead of null, so callers can concatenate the
        /// result without checks.
        /// </summary>
        public static string TrimOrDefault(string value, string fallback = "")
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            return fallback?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// A blank kind is replaced by EmptyValueText(), so the kind part is kept unless that text
        /// is blank too. The reference and note parts are dropped when blank. Each remaining part
        /// is prefixed by its own label and joined with PayTypeSeparator(). For example, a blank
        /// reference leaves only the kind and note parts with one separator between them.
        /// </summary>
        public static string JoinLabeledParts(string kind, string reference, string note)
        {
            string cleanKind = TrimOrDefault(kind, UiStrings.EmptyValueText());
            IEnumerable<string> parts = new string[]
            {
                string.IsNullOrWhiteSpace(cleanKind) ? null : UiStrings.aET() + cleanKind,
                string.IsNullOrWhiteSpace(reference) ? null : UiStrings.aEt() + reference.Trim(),
                string.IsNullOrWhiteSpace(note) ? null : UiStrings.aBt() + note.Trim()
            }.Where(part => !string.IsNullOrWhiteSpace(part));
            return string.Join(UiStrings.PayTypeSeparator(), parts);
        }

        public static DataTable BuildReportTable(DataTable dataSource, bool useForeignColumns, bool overrideLineNetTotal)
        {
            return BuildReportTableWithCurrency(dataSource, useForeignColumns, overrideLineNetTotal, null);
        }

        /// <summary>
        /// Works on a copy of the input, so the caller's table is not modified. A null input gives
        /// a new empty table, and a table with no columns is returned before any columns are added.
        /// </summary>
        public static DataTable BuildReportTableWithCurrency(DataTable dataSource, bool useForeignColumns, bool overrideLineNetTotal, string currencyCode)
        {
            DataTable source = dataSource != null ? dataSource.Copy() : new DataTable();
            if (source.Columns.Count == 0)
            {
                return source;
            }

            // mI() and zk() are added as decimal columns because the override branch writes
            // numbers into them. The columns below are text, because they receive
            // already-formatted strings.
            EnsureColumn(source, UiStrings.mI());
            EnsureColumn(source, UiStrings.zk());

            EnsureTextColumn(source, UiStrings.xF());
            EnsureTextColumn(source, UiStrings.PriceFormatLabel());
            EnsureTextColumn(source, UiStrings.DiscountLabel());
            EnsureTextColumn(source, UiStrings.aEu());
            EnsureTextColumn(source, UiStrings.TaxLabel());
            EnsureTextColumn(source, UiStrings.aEV());
            EnsureTextColumn(source, UiStrings.aEv());
            EnsureTextColumn(source, UiStrings.aEW());
            EnsureTextColumn(source, UiStrings.aEw());

            // A blank currency code falls back to the base format's CurrencyDisplay, so both
            // formats always have a currency to work from.
            string printCurrency = string.IsNullOrWhiteSpace(currencyCode)
                ? MoneyPrintFormat.Base().CurrencyDisplay
                : currencyCode;
            // The two formats are created before the loop below writes to the rows. The first is
            // built from the price, discount and total values of all rows, and the second from the
            // debit and credit values, so every column in a group is printed with the same format.
            MoneyPrintFormat normalLineFormat = MoneyPrintFormat.ForValues(printCurrency, PaymentAmountSequence(source, useForeignColumns));
            MoneyPrintFormat bonusLineFormat = MoneyPrintFormat.ForValues(printCurrency, BalanceAmountSequence(source, useForeignColumns));

            foreach (DataRow row in source.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                // sourceTotal tries QuantityField(), then QuantityAltField(), then mI(), and is
                // used both for the xF() text and, when overriding, for mI() itself.
                object sourceTotal = FirstColumnValue(row, UiStrings.QuantityField(), UiStrings.QuantityAltField(), UiStrings.mI());
                decimal lineQuantity = ConvertToDecimal(FirstColumnValue(row, UiStrings.TaxField()));
                decimal resolvedQuantity = lineQuantity;
                // Only when foreign columns are used and the quantity is non-zero is it divided by
                // a conversion factor. The factor comes from the row's nD() or nd() column, or,
                // when that factor is zero or negative, from the table's adH() extended property.
                // For example, a quantity of 10 with a factor of 4 becomes 2.5. If no positive
                // factor is found, the quantity is left unchanged.
                if (useForeignColumns && lineQuantity != 0m)
                {
                    decimal lineConversionFactor = ConvertToDecimal(FirstColumnValue(row, UiStrings.nD(), UiStrings.nd()));
                    if (lineConversionFactor <= 0m && source.ExtendedProperties.ContainsKey(UiStrings.adH()))
                    {
                        lineConversionFactor = ConvertToDecimal(source.ExtendedProperties[UiStrings.adH()]);
                    }

                    if (lineConversionFactor > 0m)
                    {
                        resolvedQuantity = lineQuantity / lineConversionFactor;
                    }
                }

                // Each amount comes from the foreign column when useForeignColumns is set and from
                // the base column otherwise. Either way it falls back to the plain column name, so
                // tables without the specific columns still give values.
                object moneyTotal = useForeignColumns
                    ? FirstColumnValue(row, UiStrings.Np(), UiStrings.PriceField())
                    : FirstColumnValue(row, UiStrings.aEX(), UiStrings.PriceField());
                object equivalentMoneyTotal = useForeignColumns
                    ? FirstColumnValue(row, UiStrings.Nq(), UiStrings.DiscountField())
                    : FirstColumnValue(row, UiStrings.aEx(), UiStrings.DiscountField());
                object salesInvoiceTotal = useForeignColumns
                    ? FirstColumnValue(row, UiStrings.Nr(), UiStrings.TotalField(), UiStrings.xe())
                    : FirstColumnValue(row, UiStrings.aEY(), UiStrings.TotalField(), UiStrings.xe());
                object transactionDebit = useForeignColumns
                    ? FirstColumnValue(row, UiStrings.aEZ(), UiStrings.IF())
                    : FirstColumnValue(row, UiStrings.aEy(), UiStrings.IF());
                object transactionCredit = useForeignColumns
                    ? FirstColumnValue(row, UiStrings.aeA(), UiStrings.ma())
                    : FirstColumnValue(row, UiStrings.aEz(), UiStrings.ma());

                // The chosen values are written back into the plain columns, so report bindings on
                // those names show the foreign or base amounts. Columns the table lacks are
                // skipped.
                SetColumnValue(row, UiStrings.PriceField(), moneyTotal);
                SetColumnValue(row, UiStrings.DiscountField(), equivalentMoneyTotal);
                SetColumnValue(row, UiStrings.TotalField(), salesInvoiceTotal);
                SetColumnValue(row, UiStrings.IF(), transactionDebit);
                SetColumnValue(row, UiStrings.ma(), transactionCredit);

                // Without the override, mI() and zk() keep whatever the table held. For columns
                // added above that is DBNull, which the formatting below prints as zero.
                if (overrideLineNetTotal)
                {
                    row[UiStrings.mI()] = ConvertToDecimal(sourceTotal);
                    row[UiStrings.zk()] = ConvertToDecimal(salesInvoiceTotal);
                }

                row[UiStrings.xF()] = FormatAmountInvariant(sourceTotal);
                // This reads mI() after the optional override, so it shows either the overridden
                // value or the original one.
                row[UiStrings.aEW()] = FormatAmountInvariant(row[UiStrings.mI()]);
                row[UiStrings.PriceFormatLabel()] = normalLineFormat.Format(ConvertToDecimal(moneyTotal));
                row[UiStrings.DiscountLabel()] = normalLineFormat.Format(ConvertToDecimal(equivalentMoneyTotal) + resolvedQuantity);
                row[UiStrings.aEu()] = normalLineFormat.Format(resolvedQuantity);
                row[UiStrings.TaxLabel()] = normalLineFormat.Format(ConvertToDecimal(salesInvoiceTotal));
                row[UiStrings.aEV()] = bonusLineFormat.Format(ConvertToDecimal(transactionDebit));
                row[UiStrings.aEv()] = bonusLineFormat.Format(ConvertToDecimal(transactionCredit));
                row[UiStrings.aEw()] = normalLineFormat.Format(ConvertToDecimal(row[UiStrings.zk()]));
            }

            return source;
        }

        private static IEnumerable<decimal> PaymentAmountSequence(DataTable dt, bool useForeignColumns)
        {
            foreach (DataRow row in dt.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                yield return ConvertToDecimal(useForeignColumns
                    ? FirstColumnValue(row, UiStrings.Np(), UiStrings.PriceField())
                    : FirstColumnValue(row, UiStrings.aEX(), UiStrings.PriceField()));
                yield return ConvertToDecimal(useForeignColumns
                    ? FirstColumnValue(row, UiStrings.Nq(), UiStrings.DiscountField())
                    : FirstColumnValue(row, UiStrings.aEx(), UiStrings.DiscountField()));
                yield return ConvertToDecimal(useForeignColumns
                    ? FirstColumnValue(row, UiStrings.Nr(), UiStrings.TotalField(), UiStrings.xe())
                    : FirstColumnValue(row, UiStrings.aEY(), UiStrings.TotalField(), UiStrings.xe()));
            }
        }

        private static IEnumerable<decimal> BalanceAmountSequence(DataTable dt, bool useForeignColumns)
        {
            foreach (DataRow row in dt.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                yield return ConvertToDecimal(useForeignColumns
                    ? FirstColumnValue(row, UiStrings.aEZ(), UiStrings.IF())
                    : FirstColumnValue(row, UiStrings.aEy(), UiStrings.IF()));
                yield return ConvertToDecimal(useForeignColumns
                    ? FirstColumnValue(row, UiStrings.aeA(), UiStrings.ma())
                    : FirstColumnValue(row, UiStrings.aEz(), UiStrings.ma()));
            }
        }

        /// <summary>
        /// Every band is walked, and a null barcode value is turned into an empty string, so any
        /// barcode left untouched keeps its design-time text only when the report is null.
        /// </summary>
        public static void SetBarcodeTexts(XtraReport report, string barcodeValue)
        {
            if (report == null)
            {
                return;
            }

            foreach (Band band in report.Bands)
            {
                SetBarcodeTextsRecursive(band.Controls, barcodeValue ?? string.Empty);
            }
        }

        /// <summary>
        /// Nested controls are visited recursively, so barcodes inside panels or tables within a
        /// band also get the text. Controls that are not barcodes are left unchanged.
        /// </summary>
        private static void SetBarcodeTextsRecursive(XRControlCollection controls, string barcodeValue)
        {
            if (controls == null)
            {
                return;
            }

            foreach (XRControl control in controls)
            {
                if (control is XRBarCode)
                {
                    control.Text = barcodeValue;
                }

                if (control.Controls != null && control.Controls.Count > 0)
                {
                    SetBarcodeTextsRecursive(control.Controls, barcodeValue);
                }
            }
        }

        /// <summary>
        /// An existing column with the same name is kept whatever its type, so later writes go into
        /// that column as it is.
        /// </summary>
        private static void EnsureColumn(DataTable dt, string name)
        {
            if (!dt.Columns.Contains(name))
            {
                dt.Columns.Add(name, typeof(decimal));
            }
        }

        private static void EnsureTextColumn(DataTable dt, string name)
        {
            if (!dt.Columns.Contains(name))
            {
                dt.Columns.Add(name, typeof(string));
            }
        }

        /// <summary>
        /// Returns the value of the first existing candidate column, with DBNull turned into 0m.
        /// When no candidate exists, or the row or names are null, the result is also 0m, so
        /// callers always get a value they can convert.
        /// </summary>
        private static object FirstColumnValue(DataRow row, params string[] columnNames)
        {
            if (row == null || row.Table == null || columnNames == null)
            {
                return 0m;
            }

            foreach (string columnName in columnNames)
            {
                if (string.IsNullOrWhiteSpace(columnName) || !row.Table.Columns.Contains(columnName))
                {
                    continue;
                }

                return row[columnName] == DBNull.Value ? 0m : row[columnName];
            }

            return 0m;
        }

        /// <summary>
        /// Missing columns are skipped silently, and a null value is stored as 0m instead of
        /// DBNull.
        /// </summary>
        private static void SetColumnValue(DataRow row, string columnName, object value)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName))
            {
                return;
            }

            row[columnName] = value ?? 0m;
        }
    }
}
