/*
 * Splits a list of per-row parameter arrays into chunks and issues one multi-row parameterized
 * statement per chunk through a caller-supplied delegate. BuildSql writes the quoted table and
 * column list followed by one placeholder group per row. FlattenRows renames each row's parameters
 * with the same suffix and absolute row index, so both must be called with the same startIndex and
 * count. Execute and ExecuteReturnFirstId drive that loop, while the connection and any
 * transaction belong entirely to the delegate.
 */
global using DaqiqMultiRowInsert = RalveDor.Classes.MelroliaMultiRowInsert;
using System;
using System.Collections.Generic;
using System.Text;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// ساخت و اجرای INSERT چندردیفی پارامتری در گروه‌های محدود.
    /// </summary>
    public static class MelroliaMultiRowInsert
    {
        /// <summary>
        /// Default chunk size, also substituted when a caller passes zero or a negative size.
        /// </summary>
        public const int RowsPerStatement = 100;

        /// <summary>
        /// Placeholders use the absolute row index startIndex + row, not the position within the
        /// chunk, so a chunk starting at offset 100 gives its first row the suffix 100. Column
        /// names are quoted in the column list but go unquoted into placeholder names.
        /// </summary>
        public static string BuildSql(string tableName, IReadOnlyList<string> columns, int rowCount, int startIndex, bool returnFirstInsertId)
        {
            if (string.IsNullOrWhiteSpace(tableName))
            {
                throw new ArgumentException(Localization2.UiStrings.cso(), Localization2.UiStrings.csP());
            }

            if (columns == null || columns.Count == 0)
            {
                throw new ArgumentException(Localization2.UiStrings.csp(), Localization2.UiStrings.csQ());
            }

            if (rowCount <= 0)
            {
                throw new ArgumentException(Localization2.UiStrings.csq(), Localization2.UiStrings.csR());
            }

            var sb = new StringBuilder();
            sb.Append(Localization2.UiStrings.BiL()).Append(QuoteIdentifier(tableName)).Append(Localization2.UiStrings.csr());
            for (int col = 0; col < columns.Count; col++)
            {
                if (col > 0)
                {
                    sb.Append(Localization2.UiStrings.jw());
                }

                sb.Append(QuoteIdentifier(columns[col]));
            }

            sb.Append(Localization2.UiStrings.csS());
            for (int row = 0; row < rowCount; row++)
            {
                // The first row's group and each later group get different leading strings, giving
                // one parenthesized value group per row.
                sb.Append(row > 0 ? Localization2.UiStrings.css() : Localization2.UiStrings.cPh());
                for (int col = 0; col < columns.Count; col++)
                {
                    if (col > 0)
                    {
                        sb.Append(Localization2.UiStrings.jw());
                    }

                    sb.Append('@').Append(columns[col]).Append(Localization2.UiStrings.csT()).Append(startIndex + row);
                }

                sb.Append(')');
            }

            sb.Append(';');
            // Only ExecuteReturnFirstId passes true here, and it reads the statement's result as a
            // scalar.
            if (returnFirstInsertId)
            {
                sb.Append(Localization2.UiStrings.cst());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds new parameter objects instead of renaming the originals, so the caller's arrays
        /// keep their names; only name, type and value are carried over. Null rows and null
        /// parameters are skipped. Capacity is estimated as count times the first row's length, or
        /// eight per row when the first row is missing.
        /// </summary>
        public static MySqlParameter[] FlattenRows(IReadOnlyList<MySqlParameter[]> rows, int startIndex, int count)
        {
            var result = new List<MySqlParameter>(count * (rows.Count > 0 && rows[0] != null ? rows[0].Length : 8));
            for (int i = 0; i < count; i++)
            {
                var rowParams = rows[startIndex + i];
                if (rowParams == null)
                {
                    continue;
                }

                foreach (var p in rowParams)
                {
                    if (p == null)
                    {
                        continue;
                    }

                    var copy = new MySqlParameter((p.ParameterName ?? string.Empty) + Localization2.UiStrings.csT() + (startIndex + i).ToString(), p.MySqlDbType)
                    {
                        Value = p.Value
                    };
                    result.Add(copy);
                }
            }

            return result.ToArray();
        }

        public static void Execute(string tableName, IReadOnlyList<string> columns, IReadOnlyList<MySqlParameter[]> rows, Action<string, MySqlParameter[]> exec, int rowsPerStatement = 100)
        {
            if (rows == null || rows.Count == 0)
            {
                return;
            }

            if (exec == null)
            {
                throw new ArgumentNullException(Localization2.UiStrings.csU());
            }

            if (rowsPerStatement <= 0)
            {
                rowsPerStatement = RowsPerStatement;
            }

            // Example: 250 rows at 100 per statement gives chunks of 100, 100 and 50 at offsets 0,
            // 100 and 200, with placeholder suffixes 0-99, 100-199 and 200-249.
            for (int offset = 0; offset < rows.Count; offset += rowsPerStatement)
            {
                int chunk = Math.Min(rowsPerStatement, rows.Count - offset);
                string sql = BuildSql(tableName, columns, chunk, offset, false);
                exec(sql, FlattenRows(rows, offset, chunk));
            }
        }

        /// <summary>
        /// Returns 0 for empty input; otherwise returns the converted scalar from the first chunk
        /// only, while later chunks run but their results are discarded, and a null or DBNull first
        /// result also leaves 0.
        /// </summary>
        public static long ExecuteReturnFirstId(string tableName, IReadOnlyList<string> columns, IReadOnlyList<MySqlParameter[]> rows, Func<string, MySqlParameter[], object> execScalar, int rowsPerStatement = 100)
        {
            if (rows == null || rows.Count == 0)
            {
                return 0L;
            }

            if (execScalar == null)
            {
                throw new ArgumentNullException(Localization2.UiStrings.csu());
            }

            if (rowsPerStatement <= 0)
            {
                rowsPerStatement = RowsPerStatement;
            }

            long firstId = 0L;
            for (int offset = 0; offset < rows.Count; offset += rowsPerStatement)
            {
                int chunk = Math.Min(rowsPerStatement, rows.Count - offset);
                string sql = BuildSql(tableName, columns, chunk, offset, true);
                object result = execScalar(sql, FlattenRows(rows, offset, chunk));
                if (offset == 0 && result != null && result != DBNull.Value)
                {
                    firstId = Convert.ToInt64(result);
                }
            }

            return firstId;
        }

        /// <summary>
        /// Blank names come back unchanged; otherwise the name is wrapped in a quote string, and
        /// every occurrence of that string inside the name is replaced first.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            return Localization2.UiStrings.BhO() + name.Replace(Localization2.UiStrings.BhO(), Localization2.UiStrings.bOW()) + Localization2.UiStrings.BhO();
        }
    }
}
