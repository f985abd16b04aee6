/*
 * Reads typed values out of DataRow cells and DataTable extended properties, turning missing
 * columns, missing keys, null and DBNull into one neutral result per type: an empty string, null
 * or false. Each row reader checks the row, its table and the column before indexing, so callers
 * can pass any column name without a Contains check of their own. Each extended-property reader
 * goes through GetExtendedProperty, which folds a stored DBNull into null. FindKeyColumn picks the
 * line-key column, and LookupDecimal and HasLineKey use it to find rows by key ignoring case, so a
 * table with neither key column gives null or false.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace App
{
    internal static class DataValueReader
    {
        /// <summary>
        /// Values are converted with the invariant culture and then trimmed, so a decimal 12.5
        /// reads as "12.5" whatever the UI culture, and "  A1 " becomes "A1".
        /// </summary>
        public static string GetRowString(DataRow row, string column)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column))
            {
                return string.Empty;
            }

            var value = row[column];
            if (value != null && value != DBNull.Value)
            {
                return (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
            }

            return string.Empty;
        }

        public static decimal? GetRowDecimal(DataRow row, string column)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column))
            {
                return null;
            }

            var value = row[column];
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            if (value is decimal d)
            {
                return d;
            }

            if (value is double || value is float || value is int || value is long || value is short)
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }

            // Any other type, such as a string or a byte, goes through its invariant text and a
            // NumberStyles.Number parse, so "1,234.50" gives 1234.50, while "(5)" or "1e3" fails
            // and yields null instead of throwing.
            decimal parsed;
            if (!decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
            {
                return null;
            }

            return parsed;
        }

        public static bool GetRowBool(DataRow row, string column)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column))
            {
                return false;
            }

            var value = row[column];
            // A real bool is returned before the DBNull check. Any other value is compared as
            // invariant text: an exact match with Ro() or a case-insensitive match with BIx()
            // gives true, and anything else gives false.
            if (value is bool b)
            {
                return b;
            }

            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            return text == Localization2.UiStrings.Ro() || text.Equals(Localization2.UiStrings.BIx(), StringComparison.OrdinalIgnoreCase);
        }

        public static int? GetRowInt(DataRow row, string column)
        {
            var value = GetRowDecimal(row, column);
            if (!value.HasValue)
            {
                return null;
            }

            // The explicit decimal-to-int cast truncates toward zero, so 2.7 gives 2 and -2.7
            // gives -2. A value beyond the int range throws OverflowException instead of returning
            // null.
            return (int)value.Value;
        }

        public static object GetExtendedProperty(DataTable table, string key)
        {
            if (table == null || !table.ExtendedProperties.ContainsKey(key))
            {
                return null;
            }

            var value = table.ExtendedProperties[key];
            // A DBNull stored as a property value is reported as null, so every extended reader
            // treats it the same as an absent key.
            if (value != DBNull.Value)
            {
                return value;
            }

            return null;
        }

        public static decimal? GetExtendedDecimal(DataTable table, string key)
        {
            var value = GetExtendedProperty(table, key);
            if (value == null)
            {
                return null;
            }

            // Uses the same conversion order as GetRowDecimal: a decimal first, then the listed
            // numeric types, then an invariant NumberStyles.Number parse of the text, with a
            // failed parse giving null.
            if (value is decimal d)
            {
                return d;
            }

            if (value is double || value is float || value is int || value is long)
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }

            decimal parsed;
            if (!decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
            {
                return null;
            }

            return parsed;
        }

        public static bool GetExtendedBool(DataTable table, string key)
        {
            var value = GetExtendedProperty(table, key);
            if (value is bool b)
            {
                return b;
            }

            if (value == null)
            {
                return false;
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            return text == Localization2.UiStrings.Ro() || text.Equals(Localization2.UiStrings.BIx(), StringComparison.OrdinalIgnoreCase);
        }

        public static string GetExtendedString(DataTable table, string key)
        {
            var value = GetExtendedProperty(table, key);
            if (value != null)
            {
                return (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
            }

            return string.Empty;
        }

        public static DateTime? GetExtendedDate(DataTable table, string key)
        {
            var value = GetExtendedProperty(table, key);
            // The time of day is dropped both for a stored DateTime and for parsed text. Text that
            // DateTime.TryParse cannot read under the invariant culture gives null.
            if (value is DateTime date)
            {
                return date.Date;
            }

            if (value == null)
            {
                return null;
            }

            DateTime parsed;
            if (!DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return null;
            }

            return parsed.Date;
        }

        public static string FindKeyColumn(DataTable table)
        {
            if (table == null)
            {
                return null;
            }

            // bpU() is preferred over bpu() when a table has both columns.
            if (table.Columns.Contains(Localization2.UiStrings.bpU()))
            {
                return Localization2.UiStrings.bpU();
            }

            if (table.Columns.Contains(Localization2.UiStrings.bpu()))
            {
                return Localization2.UiStrings.bpu();
            }

            return null;
        }

        public static decimal? LookupDecimal(DataTable table, string lineKey, string column, bool zeroWhenMissing = true)
        {
            var keyColumn = FindKeyColumn(table);
            // A null table comes back from FindKeyColumn as null and returns here, before
            // table.Columns is touched.
            if (keyColumn == null || !table.Columns.Contains(column))
            {
                return null;
            }

            // The first row whose key matches, ignoring case, wins. A matched row with an empty or
            // unparsable cell gives 0 through GetValueOrDefault even when zeroWhenMissing is
            // false, because that flag only covers the case where no row matches.
            foreach (DataRow row in table.Rows)
            {
                if (string.Equals(GetRowString(row, keyColumn), lineKey, StringComparison.OrdinalIgnoreCase))
                {
                    return GetRowDecimal(row, column).GetValueOrDefault();
                }
            }

            if (!zeroWhenMissing)
            {
                return null;
            }

            return 0m;
        }

        public static bool HasLineKey(DataTable table, string lineKey)
        {
            var keyColumn = FindKeyColumn(table);
            if (keyColumn == null)
            {
                return false;
            }

            return table.Rows.Cast<DataRow>()
                .Any(row => string.Equals(GetRowString(row, keyColumn), lineKey, StringComparison.OrdinalIgnoreCase));
        }
    }
}
