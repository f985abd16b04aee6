using System;
using System.Data;
using System.Globalization;

namespace RalveDor
{
    /// <summary>Reads a decimal from a data row column for the posting totals; a missing column, null or unreadable value is 0.</summary>
    public static class OperationResolutionHelper
    {
        public static decimal DataRowTryGetDecimal(DataRow row, string column)
        {
            if (row == null || string.IsNullOrEmpty(column) || !row.Table.Columns.Contains(column))
                return 0m;
            object value = row[column];
            if (value == null || value == DBNull.Value)
                return 0m;
            decimal result;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0m;
        }
    }
}
