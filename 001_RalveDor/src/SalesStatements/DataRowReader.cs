/*
 * Reads values from a DataRow by column name. A null row or a missing column gives an empty string
 * or zero instead of an exception. Conversion uses the invariant culture.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using RalveDor.Models;

namespace SalesStatements
{
    internal static class DataRowReader
    {
        internal static string ReadString(DataRow row, string column)
        {
            // DBNull also maps to the empty string, as does a null result from Convert.ToString.
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return string.Empty;
            return Convert.ToString(row[column], Inv) ?? string.Empty;
        }

        internal static decimal ReadDecimal(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column)) return 0m;
            // DBNull is not checked here. The raw value goes to ReportAmountFormat.ToDecimal, and
            // a null result becomes 0.
            return ReportAmountFormat.ToDecimal(row[column]) ?? 0m;
        }

        private static readonly global::System.Globalization.CultureInfo Inv = global::System.Globalization.CultureInfo.InvariantCulture;
    }
}
