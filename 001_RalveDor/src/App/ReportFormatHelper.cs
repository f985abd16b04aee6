/*
 * Turns coded type values in DataTable rows (invoice, pay, Sh and register-head types) into
 * UiStrings display names, and derives currency metadata that it stores in the table's
 * ExtendedProperties. Each Get…Name method reads a code with TryGetInt and maps known codes to
 * fixed UiStrings texts. An unknown or unreadable code falls back to the raw value or the caller's
 * name, if IsDisplayableName accepts it, and otherwise to a default text. The Fill… methods apply
 * those mappings row by row, skip deleted rows and overwrite the name column. ApplyCurrencyInfo
 * calls InitializeCurrencyInfo first, then copies the stored properties into a report context, but
 * only into fields that are still blank.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Localization2;

namespace App
{
    internal static class ReportFormatHelper
    {
        public const string OpeningLineDisplayName = "قيد افتتاحي";

        /// <summary>
        /// Reads a value as an int without throwing on text. Null and DBNull fail, bool gives 1 or
        /// 0, and numeric types are truncated toward zero, so 3.9 gives 3 and -2.7 gives -2. Text
        /// is tried as an invariant integer, then a current-culture integer, then an invariant
        /// decimal. A failure leaves the out value at 0.
        /// </summary>
        private static bool TryGetInt(object value, out int operationTypeCode)
        {
            operationTypeCode = 0;
            if (value == null || value == DBNull.Value)
                return false;

            if (value is int intValue)
            {
                operationTypeCode = intValue;
                return true;
            }

            if (value is bool boolValue)
            {
                operationTypeCode = boolValue ? 1 : 0;
                return true;
            }

            if (value is long || value is short || value is byte || value is sbyte ||
                value is uint || value is ulong || value is ushort || value is decimal ||
                value is double || value is float)
            {
                decimal decimalValue = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
                // Out-of-range numbers are rejected rather than cast, since the int cast would
                // throw for a decimal outside the int range.
                if (decimalValue < int.MinValue || decimalValue > int.MaxValue)
                    return false;

                operationTypeCode = (int)decimal.Truncate(decimalValue);
                return true;
            }

            string raw = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            raw = raw.Trim();
            // Whitespace is already trimmed, so " 12 " parses to 12 here.
            if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out operationTypeCode))
                return true;
            if (int.TryParse(raw, out operationTypeCode))
                return true;

            // NumberStyles.Any permits thousands separators and a decimal point, so "1,000" gives
            // 1000 and "7.5" gives 7. The range check keeps the truncating cast from throwing.
            if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal invariantDecimal) &&
                invariantDecimal >= int.MinValue && invariantDecimal <= int.MaxValue)
            {
                operationTypeCode = (int)decimal.Truncate(invariantDecimal);
                return true;
            }

            operationTypeCode = 0;
            return false;
        }

        /// <summary>
        /// Acts as a priority chain. Null entries and blank entries are skipped, the first usable
        /// value is returned trimmed, and a null array or an all-blank input gives an empty string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
                return string.Empty;

            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Decides whether fallback text may be shown as a name. It rejects blank text, text
        /// starting with any of the four UiStrings prefixes (ordinal, case-insensitive), and text
        /// that LooksNumeric accepts. This keeps raw codes such as "99" out of the name columns.
        /// </summary>
        private static bool IsDisplayableName(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
                return false;

            if (value.StartsWith(UiStrings.Pt(), StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith(UiStrings.Dsh(), StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith(UiStrings.DsI(), StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith(UiStrings.Dsi(), StringComparison.OrdinalIgnoreCase))
                return false;

            return !LooksNumeric(value);
        }

        /// <summary>
        /// True only when every character is whitespace, a digit, '+', '-', '(', ')' or '/', and at
        /// least one character is not whitespace. So "12/05" and "(3)" count as numeric, but "1.5"
        /// does not because '.' is not allowed. char.IsDigit also accepts any Unicode decimal
        /// digit.
        /// </summary>
        private static bool LooksNumeric(string value)
        {
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (!char.IsWhiteSpace(ch) && !char.IsDigit(ch) && ch != '-' && ch != '+' && ch != '(' && ch != ')' && ch != '/')
                    return false;
            }

            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Codes 0 to 7 map to fixed texts. For any other input, the raw value comes ahead of the
        /// fallback. With value 9 and fallback "X", FirstNonEmpty picks "9", which LooksNumeric
        /// rejects, so DsJ is returned and "X" is ignored. The fallback wins only when the value
        /// converts to blank text, as null and DBNull do.
        /// </summary>
        public static string GetInvoiceTypeName(object invoiceTypeValue, string fallback = null)
        {
            if (TryGetInt(invoiceTypeValue, out int invoiceTypeCode))
            {
                switch (invoiceTypeCode)
                {
                    case 0: return UiStrings.TaxInvoiceKeyword();
                    case 1: return UiStrings.MN();
                    case 2: return UiStrings.fq();
                    case 3: return UiStrings.fQ();
                    case 4: return UiStrings.Mn();
                    case 5: return UiStrings.eB();
                    case 6: return UiStrings.MO();
                    case 7: return UiStrings.Mo();
                }
            }

            string fallbackValue = FirstNonEmpty(Convert.ToString(invoiceTypeValue), fallback);
            return IsDisplayableName(fallbackValue) ? fallbackValue : UiStrings.DsJ();
        }

        /// <summary>
        /// Follows the same pattern as GetInvoiceTypeName with codes 0 to 5. A bool value of true
        /// reads as code 1, and anything unmapped that is not displayable gives Zt.
        /// </summary>
        public static string GetPayTypeName(object payTypeValue, string fallback = null)
        {
            if (TryGetInt(payTypeValue, out int payTypeCode))
            {
                switch (payTypeCode)
                {
                    case 0: return UiStrings.xA();
                    case 1: return UiStrings.lv();
                    case 2: return UiStrings.lW();
                    case 3: return UiStrings.lt();
                    case 4: return UiStrings.lU();
                    case 5: return UiStrings.lu();
                }
            }

            string fallbackValue = FirstNonEmpty(Convert.ToString(payTypeValue), fallback);
            return IsDisplayableName(fallbackValue) ? fallbackValue : UiStrings.Zt();
        }

        /// <summary>
        /// Only codes 1 and 2 are mapped, so code 0 or any other number goes through the fallback
        /// path and ends at avI unless the text is displayable.
        /// </summary>
        public static string GetShTypeName(object shTypeValue, string fallback = null)
        {
            if (TryGetInt(shTypeValue, out int shTypeCode))
            {
                switch (shTypeCode)
                {
                    case 1: return UiStrings.OO();
                    case 2: return UiStrings.EX();
                }
            }

            string fallbackValue = FirstNonEmpty(Convert.ToString(shTypeValue), fallback);
            return IsDisplayableName(fallbackValue) ? fallbackValue : UiStrings.avI();
        }

        /// <summary>
        /// Codes 12 to 19 break out of the switch on purpose and take the same fallback path as
        /// unknown codes. Codes 21 and 70 share one text. Several texts are reused from the other
        /// mappings: 5 gives the same text as Sh type 2, and 9 and 11 give the same texts as
        /// invoice types 3 and 2.
        /// </summary>
        public static string GetRegHeadTypeName(object regHeadTypeValue, string fallback = null)
        {
            if (TryGetInt(regHeadTypeValue, out int regHeadTypeCode))
            {
                switch (regHeadTypeCode)
                {
                    case 1: return UiStrings.EV();
                    case 2: return UiStrings.Ev();
                    case 3: return UiStrings.EW();
                    case 4: return UiStrings.Ew();
                    case 5: return UiStrings.EX();
                    case 6: return UiStrings.Ex();
                    case 7: return UiStrings.EY();
                    case 8: return UiStrings.SimplifiedInvoiceTitle();
                    case 9: return UiStrings.fQ();
                    case 10: return UiStrings.TaxInvoiceTitle();
                    case 11: return UiStrings.fq();
                    case 12:
                    case 13:
                    case 14:
                    case 15:
                    case 16:
                    case 17:
                    case 18:
                    case 19:
                        break;
                    case 20: return UiStrings.ea();
                    case 21:
                    case 70: return UiStrings.eB();
                    case 71: return UiStrings.Od();
                    case 72: return UiStrings.OE();
                    case 73: return UiStrings.Oe();
                    case 74: return UiStrings.OF();
                    case 75: return UiStrings.Ok();
                    case 76: return UiStrings.Dsj();
                }
            }

            string fallbackValue = FirstNonEmpty(Convert.ToString(regHeadTypeValue), fallback);
            return IsDisplayableName(fallbackValue) ? fallbackValue : UiStrings.DsK();
        }

        /// <summary>
        /// The column order takes priority over the row order. Every row of the first listed column
        /// is scanned before the next column is tried, and the first non-blank text found is
        /// returned trimmed. Missing columns and deleted rows are skipped.
        /// </summary>
        private static string FirstColumnText(DataTable dataTable, params string[] columnNames)
        {
            if (dataTable == null || columnNames == null || columnNames.Length == 0)
                return string.Empty;

            foreach (string columnName in columnNames)
            {
                if (string.IsNullOrWhiteSpace(columnName) || !dataTable.Columns.Contains(columnName))
                    continue;

                foreach (DataRow row in dataTable.Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted)
                        continue;

                    string value = Convert.ToString(row[columnName]);
                    if (!string.IsNullOrWhiteSpace(value))
                        return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same scan order as FirstColumnText, but it returns the first non-DBNull cell as its raw
        /// object rather than as text, and null when nothing is found.
        /// </summary>
        private static object FirstColumnValue(DataTable dataTable, params string[] columnNames)
        {
            if (dataTable == null || columnNames == null || columnNames.Length == 0)
                return null;

            foreach (string columnName in columnNames)
            {
                if (string.IsNullOrWhiteSpace(columnName) || !dataTable.Columns.Contains(columnName))
                    continue;

                foreach (DataRow row in dataTable.Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted || row[columnName] == null || row[columnName] == DBNull.Value)
                        continue;

                    return row[columnName];
                }
            }

            return null;
        }

        /// <summary>
        /// Adds the column only when it is absent. An existing column with the same name keeps
        /// whatever data type it already has.
        /// </summary>
        private static void EnsureStringColumn(DataTable dataTable, string columnName)
        {
            if (dataTable != null && !dataTable.Columns.Contains(columnName))
                dataTable.Columns.Add(columnName, typeof(string));
        }

        /// <summary>
        /// After EnsureStringColumn, the name column always exists, so the Contains test on the
        /// next lines is true for every row. When the code column is missing, the existing name
        /// text is fed back in as the source, so existing names are re-checked and replaced by DsJ
        /// if they are not displayable.
        /// </summary>
        public static void FillInvoiceTypeNames(DataTable invoiceTable, string operationTypeColumn = "InvoiceType", string operationTypeNameColumn = "InvoiceTypeName")
        {
            if (invoiceTable == null)
                return;

            EnsureStringColumn(invoiceTable, operationTypeNameColumn);

            foreach (DataRow row in invoiceTable.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                    continue;

                string currentOperationTypeName = invoiceTable.Columns.Contains(operationTypeNameColumn) && row[operationTypeNameColumn] != DBNull.Value
                    ? Convert.ToString(row[operationTypeNameColumn])
                    : null;
                object operationTypeSource = invoiceTable.Columns.Contains(operationTypeColumn)
                    ? row[operationTypeColumn]
                    : currentOperationTypeName;

                // Every non-deleted row is overwritten, including rows whose name cell already
                // held text.
                row[operationTypeNameColumn] = GetInvoiceTypeName(operationTypeSource, currentOperationTypeName);
            }
        }

        /// <summary>
        /// Row-by-row counterpart of GetPayTypeName, with the same column handling as
        /// FillInvoiceTypeNames.
        /// </summary>
        public static void FillInvoicePayTypeNames(DataTable invoiceTable, string invoicePayTypeColumn = "InvoicePayType", string invoicePayTypeNameColumn = "InvoicePayTypeName")
        {
            if (invoiceTable == null)
                return;

            EnsureStringColumn(invoiceTable, invoicePayTypeNameColumn);

            foreach (DataRow row in invoiceTable.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                    continue;

                string currentInvoicePayTypeName = invoiceTable.Columns.Contains(invoicePayTypeNameColumn) && row[invoicePayTypeNameColumn] != DBNull.Value
                    ? Convert.ToString(row[invoicePayTypeNameColumn])
                    : null;
                object invoicePayTypeSource = invoiceTable.Columns.Contains(invoicePayTypeColumn)
                    ? row[invoicePayTypeColumn]
                    : currentInvoicePayTypeName;

                row[invoicePayTypeNameColumn] = GetPayTypeName(invoicePayTypeSource, currentInvoicePayTypeName);
            }
        }

        /// <summary>
        /// Row-by-row counterpart of GetShTypeName, with the same column handling as
        /// FillInvoiceTypeNames.
        /// </summary>
        public static void FillShTypeNames(DataTable invoiceTable, string shTypeColumn = "ShType", string shTypeNameColumn = "ShTypeName")
        {
            if (invoiceTable == null)
                return;

            EnsureStringColumn(invoiceTable, shTypeNameColumn);

            foreach (DataRow row in invoiceTable.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                    continue;

                string currentShTypeName = invoiceTable.Columns.Contains(shTypeNameColumn) && row[shTypeNameColumn] != DBNull.Value
                    ? Convert.ToString(row[shTypeNameColumn])
                    : null;
                object shTypeSource = invoiceTable.Columns.Contains(shTypeColumn)
                    ? row[shTypeColumn]
                    : currentShTypeName;

                row[shTypeNameColumn] = GetShTypeName(shTypeSource, currentShTypeName);
            }
        }

        /// <summary>
        /// Null and DBNull become an empty string. Text equal to bDR, after trimming and ignoring
        /// case, is replaced by EV. Any other value comes back as its invariant text, untrimmed.
        /// </summary>
        public static string NormalizeRegType(object registerTypeValue)
        {
            string value = registerTypeValue != null && registerTypeValue != DBNull.Value
                ? Convert.ToString(registerTypeValue, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
                : string.Empty;

            return string.Equals(value.Trim(), UiStrings.bDR(), StringComparison.OrdinalIgnoreCase)
                ? UiStrings.EV()
                : value;
        }

        /// <summary>
        /// Changes the table in place, and only when the column holds strings and is writable. A
        /// missing, typed or read-only column leaves the table untouched.
        /// </summary>
        public static void NormalizeRegTypeColumn(DataTable invoiceTable, string registerTypeColumn = "RegType")
        {
            if (invoiceTable == null || !invoiceTable.Columns.Contains(registerTypeColumn))
                return;

            DataColumn column = invoiceTable.Columns[registerTypeColumn];
            if (column.DataType != typeof(string) || column.ReadOnly)
                return;

            foreach (DataRow row in invoiceTable.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                    continue;

                object value = row[column];
                // Only string cells are compared, so DBNull cells are left as they are.
                if (value is string stringValue && string.Equals(stringValue.Trim(), UiStrings.bDR(), StringComparison.OrdinalIgnoreCase))
                    row[column] = UiStrings.EV();
            }
        }

        /// <summary>
        /// Row-by-row counterpart of GetRegHeadTypeName, with the same column handling as
        /// FillInvoiceTypeNames.
        /// </summary>
        public static void FillRegHeadTypeNames(DataTable invoiceTable, string registerHeadTypeColumn = "RegHeadType", string registerHeadTypeNameColumn = "RegHeadTypeName")
        {
            if (invoiceTable == null)
                return;

            EnsureStringColumn(invoiceTable, registerHeadTypeNameColumn);

            foreach (DataRow row in invoiceTable.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                    continue;

                string currentRegisterHeadTypeName = invoiceTable.Columns.Contains(registerHeadTypeNameColumn) && row[registerHeadTypeNameColumn] != DBNull.Value
                    ? Convert.ToString(row[registerHeadTypeNameColumn])
                    : null;
                object registerHeadTypeSource = invoiceTable.Columns.Contains(registerHeadTypeColumn)
                    ? row[registerHeadTypeColumn]
                    : currentRegisterHeadTypeName;

                row[registerHeadTypeNameColumn] = GetRegHeadTypeName(registerHeadTypeSource, currentRegisterHeadTypeName);
            }
        }

        /// <summary>
        /// Works out the base currency, whether the rows mix currencies, the document currency, the
        /// exchange rate and a note, and writes each of them into ExtendedProperties under
        /// UiStrings keys.
        /// </summary>
        public static void InitializeCurrencyInfo(DataTable invoiceTable, string baseCurrencyName = null)
        {
            if (invoiceTable == null)
                return;

            // The base-name priority is the existing property, then the first non-blank cell from
            // four candidate columns, then the parameter, then ResolveDefaultCurrencyName. Because
            // a property stored earlier comes first, a second call keeps that name even when it is
            // given a different parameter.
            string detectedBaseCurrencyName = FirstNonEmpty(
                Convert.ToString(invoiceTable.ExtendedProperties[UiStrings.nE()]),
                FirstColumnText(invoiceTable, UiStrings.nE(), UiStrings.ne(), UiStrings.clM(), UiStrings.nF()),
                baseCurrencyName,
                CurrencyFormatter.ResolveDefaultCurrencyName(baseCurrencyName));
            detectedBaseCurrencyName = CurrencyFormatter.GetDefaultCurrencyName(detectedBaseCurrencyName);
            invoiceTable.ExtendedProperties[UiStrings.nE()] = detectedBaseCurrencyName;

            // For an empty table only the note and a false mixed flag are written. The
            // document-currency and rate properties are not set in this case.
            if (invoiceTable.Rows.Count == 0)
            {
                invoiceTable.ExtendedProperties[UiStrings.Dsk()] = CurrencyFormatter.PrefixedName(detectedBaseCurrencyName);
                invoiceTable.ExtendedProperties[UiStrings.DsL()] = bool.FalseString;
                return;
            }

            HashSet<int> currencyIds = new HashSet<int>();
            HashSet<string> currencyDescriptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (DataRow row in invoiceTable.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                    continue;

                int currencyId = 0;
                // The currency id comes from iO when it is present and non-null, otherwise from
                // CVn. Only positive ids are counted toward the distinct set.
                if (invoiceTable.Columns.Contains(UiStrings.iO()) && row[UiStrings.iO()] != DBNull.Value)
                    currencyId = CurrencyFormatter.ToInt(row[UiStrings.iO()]);
                else if (invoiceTable.Columns.Contains(UiStrings.CVn()) && row[UiStrings.CVn()] != DBNull.Value)
                    currencyId = CurrencyFormatter.ToInt(row[UiStrings.CVn()]);

                if (currencyId > 0)
                    currencyIds.Add(currencyId);

                // The row's currency description is the first non-blank value among nine candidate
                // columns, taken in the listed order.
                string description = FirstNonEmpty(
                    invoiceTable.Columns.Contains(UiStrings.bPT()) && row[UiStrings.bPT()] != DBNull.Value ? Convert.ToString(row[UiStrings.bPT()]) : null,
                    invoiceTable.Columns.Contains(UiStrings.mu()) && row[UiStrings.mu()] != DBNull.Value ? Convert.ToString(row[UiStrings.mu()]) : null,
                    invoiceTable.Columns.Contains(UiStrings.nG()) && row[UiStrings.nG()] != DBNull.Value ? Convert.ToString(row[UiStrings.nG()]) : null,
                    invoiceTable.Columns.Contains(UiStrings.iY()) && row[UiStrings.iY()] != DBNull.Value ? Convert.ToString(row[UiStrings.iY()]) : null,
                    invoiceTable.Columns.Contains(UiStrings.CVO()) && row[UiStrings.CVO()] != DBNull.Value ? Convert.ToString(row[UiStrings.CVO()]) : null,
                    invoiceTable.Columns.Contains(UiStrings.CVo()) && row[UiStrings.CVo()] != DBNull.Value ? Convert.ToString(row[UiStrings.CVo()]) : null,
                    invoiceTable.Columns.Contains(UiStrings.mV()) && row[UiStrings.mV()] != DBNull.Value ? Convert.ToString(row[UiStrings.mV()]) : null,
                    invoiceTable.Columns.Contains(UiStrings.nf()) && row[UiStrings.nf()] != DBNull.Value ? Convert.ToString(row[UiStrings.nf()]) : null,
                    invoiceTable.Columns.Contains(UiStrings.CVP()) && row[UiStrings.CVP()] != DBNull.Value ? Convert.ToString(row[UiStrings.CVP()]) : null);

                string normalizedCurrencyDescription = CurrencyFormatter.ResolveNameOrFallback(currencyId, description, detectedBaseCurrencyName);
                if (!string.IsNullOrWhiteSpace(normalizedCurrencyDescription))
                    currencyDescriptions.Add(normalizedCurrencyDescription);
            }

            // The rows count as mixed when there is more than one distinct positive id, or more
            // than one distinct resolved name compared case-insensitively. For example, rows with
            // ids 1 and 2 make the table mixed even if their names resolve alike.
            bool isMixed = currencyIds.Count > 1 || currencyDescriptions.Count > 1;
            invoiceTable.ExtendedProperties[UiStrings.DsL()] = isMixed ? bool.TrueString : bool.FalseString;

            // With mixed currencies there is no single document currency. That property is set to
            // empty, the rate to DBNull, and the note to Dsl followed by the base name.
            if (isMixed)
            {
                invoiceTable.ExtendedProperties[UiStrings.CVp()] = string.Empty;
                invoiceTable.ExtendedProperties[UiStrings.nD()] = DBNull.Value;
                invoiceTable.ExtendedProperties[UiStrings.Dsk()] = UiStrings.Dsl() + detectedBaseCurrencyName;
                return;
            }

            // If no row produced a name, the base currency serves as the document currency.
            string documentCurrencyName = currencyDescriptions.Count == 1
                ? currencyDescriptions.First()
                : detectedBaseCurrencyName;
            // The rate is the first non-null cell found across four candidate columns, in column
            // priority. If none is found, it defaults to 1m.
            object exchangeRateValue = FirstColumnValue(invoiceTable, UiStrings.nD(), UiStrings.nd(), UiStrings.DsM(), UiStrings.Dsm()) ?? 1m;

            invoiceTable.ExtendedProperties[UiStrings.CVp()] = documentCurrencyName;
            invoiceTable.ExtendedProperties[UiStrings.nD()] = exchangeRateValue;
            invoiceTable.ExtendedProperties[UiStrings.Dsk()] = CurrencyFormatter.FormatCurrencyLabel(documentCurrencyName, detectedBaseCurrencyName, exchangeRateValue, true);
        }

        /// <summary>
        /// Returns without touching the table when the context is null. Otherwise it passes the
        /// context's base name into InitializeCurrencyInfo, which returns at once for a null table.
        /// </summary>
        public static void ApplyCurrencyInfo(RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext reportContext, DataTable reportTable)
        {
            if (reportContext == null)
                return;

            InitializeCurrencyInfo(reportTable, reportContext.BaseCurrencyName);

            if (reportTable != null)
            {
                // Each context field is filled from the stored properties only when it is blank,
                // so values already set on the context win over the derived ones.
                if (string.IsNullOrWhiteSpace(reportContext.BaseCurrencyName))
                    reportContext.BaseCurrencyName = Convert.ToString(reportTable.ExtendedProperties[UiStrings.nE()]);
                if (string.IsNullOrWhiteSpace(reportContext.DocumentCurrencyName))
                    reportContext.DocumentCurrencyName = Convert.ToString(reportTable.ExtendedProperties[UiStrings.CVp()]);
                if (string.IsNullOrWhiteSpace(reportContext.CurrencyNote))
                    reportContext.CurrencyNote = Convert.ToString(reportTable.ExtendedProperties[UiStrings.Dsk()]);
                // A rate that converts to zero or less is stored as no rate. In the mixed case the
                // stored DBNull skips this block, so ExchangeRate stays unset.
                if (!reportContext.ExchangeRate.HasValue)
                {
                    object exchangeRateValue = reportTable.ExtendedProperties[UiStrings.nD()];
                    if (exchangeRateValue != null && exchangeRateValue != DBNull.Value)
                    {
                        decimal exchangeRate = CurrencyFormatter.ToDecimal(exchangeRateValue);
                        reportContext.ExchangeRate = exchangeRate > 0m ? exchangeRate : (decimal?)null;
                    }
                }
            }

            // This last fallback covers a null table, and a table whose stored base name turned
            // out blank.
            if (string.IsNullOrWhiteSpace(reportContext.BaseCurrencyName))
                reportContext.BaseCurrencyName = CurrencyFormatter.ResolveDefaultCurrencyName(null);
        }
    }
}
