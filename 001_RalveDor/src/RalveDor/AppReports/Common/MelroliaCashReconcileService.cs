/*
 * Builds the printable form of a cash report table and supplies the numeric checks used around it.
 * BuildPrintableTable copies the source, adds the RowKind and IsBold marker columns, and appends
 * one bold total row. That row is shaped as a journal total when IsJournalDataset finds Debit,
 * Credit and RunningBalance, and as a cashbox footer otherwise, with SumColumn supplying the sums.
 * IsTotalRow later recognises the appended row by its RowKind value, while TryReadDecimal,
 * IsOutOfBalance and IsOverdrawn judge single cell values.
 */
global using DaqiqCashReconcileService = RalveDor.AppReports.Common.MelroliaCashReconcileService;
using System;
using System.Data;
using System.Globalization;

namespace RalveDor.AppReports.Common
{
    /// <summary>
    /// منطق مشترك للإجماليات والتسوية (لا يعتمد على نماذج WinForms).
    /// </summary>
    public static class MelroliaCashReconcileService
    {
        /// <summary>Hidden column caption named by RptDailyReconcile.cs: returns its own name.</summary>
        public const string HeaderAction = nameof(HeaderAction);

        /// <summary>
        /// Marker columns added to the copied table when absent; in a table that lacked them, only
        /// the appended total row gets values here and the data rows keep null.
        /// </summary>
        public const string RowKindColumn = "RowKind";
        public const string IsBoldColumn = "IsBold";
        public const string TotalRowKind = "Total";
        public const string TotalCaption = "الإجمالي";
        public const string TotalPeriodCaption = "إجمالي الفترة";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool IsJournalDataset(DataTable table)
        {
            return table != null && table.Columns.Contains("Debit") && 
                   table.Columns.Contains("Credit") && table.Columns.Contains("RunningBalance");
        }

        /// <summary>
        /// يضيف صف إجمالي في النهاية (العرض والطباعة).
        /// </summary>
        public static DataTable BuildPrintableTable(DataTable source, bool isAllCashboxesMode, string selectedCashboxCode)
        {
            if (source == null) return null;
            // Copy takes both schema and rows, so the marker columns and the total row never reach
            // the caller's table.
            DataTable dt = source.Copy();

            // إضافة عمود العلامة للإجمالي (إذا لم يكن موجوداً)
            if (!dt.Columns.Contains(RowKindColumn))
                dt.Columns.Add(RowKindColumn, typeof(string));
            if (!dt.Columns.Contains(IsBoldColumn))
                dt.Columns.Add(IsBoldColumn, typeof(bool));

            // An empty table still gets the marker columns but no total row.
            if (dt.Rows.Count == 0) return dt;

            // Journal data takes priority: when it matches, the cashbox footer logic below is
            // skipped entirely.
            if (IsJournalDataset(dt))
            {
                DataRow jr = dt.NewRow();
                jr["DocumentNumber"] = "الإجماليات";
                // The sums run while jr is still detached from the table, so the total row is not
                // counted in its own sum.
                jr["Debit"] = SumColumn(dt, "Debit");
                jr["Credit"] = SumColumn(dt, "Credit");
                // The running balance is carried from the last data row, not summed: rows ending
                // at 350 give a total row balance of 350.
                jr["RunningBalance"] = dt.Rows[dt.Rows.Count - 1]["RunningBalance"];
                jr[RowKindColumn] = TotalRowKind;
                jr[IsBoldColumn] = true;
                dt.Rows.Add(jr);
                return dt;
            }

            DataRow footer = dt.NewRow();
            // In all-cashboxes mode the footer's account code stays empty; in single-box mode a
            // null selected code becomes an empty string.
            if (dt.Columns.Contains("AccountCode") && !isAllCashboxesMode)
            {
                footer["AccountCode"] = selectedCashboxCode ?? string.Empty;
            }
            if (dt.Columns.Contains("AccountName")) footer["AccountName"] = "الإجماليات";
            if (dt.Columns.Contains("DocumentNumber"))
            {
                footer["DocumentNumber"] = isAllCashboxesMode ? "JE_TOTAL" : "BOX_TOTAL";
            }
            if (dt.Columns.Contains("SubTotal")) footer["SubTotal"] = SumColumn(dt, "SubTotal");
            if (dt.Columns.Contains("VAT15")) footer["VAT15"] = SumColumn(dt, "VAT15");
            if (dt.Columns.Contains("TotalAmount")) footer["TotalAmount"] = SumColumn(dt, "TotalAmount");

            // Opening balance is taken from the first row and closing balance from the last, in
            // the table's row order; in all-cashboxes mode both stay empty.
            if (!isAllCashboxesMode)
            {
                if (dt.Columns.Contains("OpeningBalance") && dt.Rows.Count > 0)
                    footer["OpeningBalance"] = dt.Rows[0]["OpeningBalance"];
                if (dt.Columns.Contains("ClosingBalance") && dt.Rows.Count > 0)
                    footer["ClosingBalance"] = dt.Rows[dt.Rows.Count - 1]["ClosingBalance"];
            }
            footer[RowKindColumn] = TotalRowKind;
            footer[IsBoldColumn] = true;
            dt.Rows.Add(footer);
            return dt;
        }

        public static decimal SumColumn(DataTable table, string columnName)
        {
            if (table == null || !table.Columns.Contains(columnName) || table.Rows.Count == 0)
                return 0m;
            // The column name is bracketed so names with spaces still parse in the expression.
            // Compute yields DBNull when every value is null, which maps to 0; values 10, null and
            // 5.5 sum to 15.5.
            object o = table.Compute("Sum([" + columnName + "])", string.Empty);
            return o != null && o != DBNull.Value ? Convert.ToDecimal(o) : 0m;
        }

        public static bool IsTotalRow(DataRow row)
        {
            if (row == null || !row.Table.Columns.Contains(RowKindColumn))
                return false;
            // Matching ignores case, so 'total' and 'TOTAL' also count as total rows.
            return string.Equals(Convert.ToString(row[RowKindColumn], Inv), TotalRowKind, StringComparison.OrdinalIgnoreCase);
        }

        public static bool TryReadDecimal(object value, out decimal result)
        {
            result = 0m;
            if (value == null || value == DBNull.Value)
                return false;
            if (value is decimal)
            {
                result = (decimal)value;
                return true;
            }
            // Values that are not already decimal go through invariant-culture text with
            // NumberStyles.Any, so thousands separators, a sign or parentheses are accepted:
            // "1,234.50" reads as 1234.50. On failure TryParse leaves result at 0 and returns
            // false.
            return decimal.TryParse(Convert.ToString(value, Inv), NumberStyles.Any, Inv, out result);
        }

        /// <summary>
        /// حد التسوية الافتراضي لفارق فتح/إقفال الصندوق.
        /// </summary>
        public const decimal BalanceTolerance = 0.000001m;

        /// <summary>
        /// هل فارق الرصيد يتجاوز حد التسوية.
        /// </summary>
        public static bool IsOutOfBalance(decimal difference)
        {
            // The comparison is strict: a difference of exactly 0.000001 in either direction still
            // counts as balanced, while 0.0000011 does not.
            return Math.Abs(difference) > BalanceTolerance;
        }

        public static bool IsOverdrawn(decimal runningBalance)
        {
            // A zero balance is not overdrawn; only a strictly negative one is.
            return runningBalance < 0m;
        }
    }
}
