/*
 * Builds and post-processes the DataTable that disclosure reports bind to, keyed by a fixed set of
 * column names. ToDataTable fills a table from CreateStandardTable with the rows in SortOrder. It
 * rounds the amounts and derives the difference and percentage columns from the rounded values.
 * ApplyIndent rewrites the display text from Description and RowType. RemoveZeroRows drops
 * all-zero detail rows and then prunes zero captions left without children. RecalculateChanges
 * recomputes the difference columns after amounts are edited in place. All of these methods rely
 * on the column names set up by CreateStandardTable.
 */
using System;
using System.Data;
using System.Linq;
using RalveDor.AppReports.Common;
using RalveDor.Classes;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// The class is stateless. Every method either creates a table or changes the one it is given.
    /// </summary>
    public static class DisclosureDataTableFactory
    {
        /// <summary>
        /// Builds an empty table with the standard disclosure columns.
        /// </summary>
        public static DataTable CreateStandardTable(string tableName = "DisclosureData")
        {
            // The other methods read and write these columns by name, so renaming a column or
            // changing its type breaks them.
            return new DataTable(tableName)
            {
                Columns =
                {
                    { "GuideNo",            typeof(string)  },
                    { "Description",        typeof(string)  },
                    { "DisplayDescription", typeof(string)  },
                    { "Level",              typeof(int)     },
                    { "SortOrder",          typeof(int)     },
                    { "RowType",            typeof(string)  },
                    { "IsBold",             typeof(bool)    },
                    { "IsTotal",            typeof(bool)    },
                    { "CurrentAmount",      typeof(decimal) },
                    { "PreviousAmount",     typeof(decimal) },
                    { "CurrentDiff",        typeof(decimal) },
                    { "DiffPercent",        typeof(decimal) },
                }
            };
        }

        /// <summary>
        /// Converts a list of DisclosureStandardRow objects, ordered by SortOrder, into the standard DataTable.
        /// </summary>
        public static DataTable ToDataTable(System.Collections.Generic.IEnumerable<DisclosureStandardRow> rows, string tableName = "DisclosureData")
        {
            var dt = CreateStandardTable(tableName);

            // Rows are added in SortOrder, and OrderBy is stable, so rows with the same SortOrder
            // keep their input order.
            foreach (var r in rows.OrderBy(x => x.SortOrder))
            {
                var row = dt.NewRow();

                // Amounts are rounded before the differences are computed, so CurrentDiff and
                // DiffPercent agree with the rounded figures that are shown.
                decimal current  = MelroliaDecimalPrecision.RoundStatement(r.CurrentAmount);
                decimal previous = MelroliaDecimalPrecision.RoundStatement(r.PreviousAmount);

                row["GuideNo"]            = r.GuideNo            ?? "";
                row["Description"]        = r.Description        ?? "";
                // DisplayDescription falls back to Description, then to an empty string.
                row["DisplayDescription"] = r.DisplayDescription ?? r.Description ?? "";
                row["Level"]              = r.Level;
                row["SortOrder"]          = r.SortOrder;
                // A null RowType becomes Detail. Such rows are then indented by ApplyIndent and
                // can be dropped by RemoveZeroRows.
                row["RowType"]            = r.RowType            ?? UasStatementMap.Disclosures.UasDisclosureRowKinds.Detail;
                row["IsBold"]             = r.IsBold;
                row["IsTotal"]            = r.IsTotal;
                row["CurrentAmount"]      = current;
                row["PreviousAmount"]     = previous;
                // Dividing by the absolute value of previous makes the sign show the direction of
                // change. For example, current 150 and previous -100 give a diff of 250 and 250 /
                // 100 * 100 = 250.00. Percentages are rounded to two places with midpoints away
                // from zero, and a previous of zero yields 0 even when current is non-zero.
                row["CurrentDiff"]        = current - previous;

                // DiffPercent: avoid division by zero
                row["DiffPercent"] = previous != 0
                    ? Math.Round((current - previous) / Math.Abs(previous) * 100, 2, MidpointRounding.AwayFromZero)
                    : 0m;

                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// Prefixes DisplayDescription with Level * 4 non-breaking spaces and a bullet;
        /// header rows keep the plain description.
        /// </summary>
        public static void ApplyIndent(DataTable dt)
        {
            // A null or empty table is left unchanged.
            if (dt == null || dt.Rows.Count == 0) return;

            foreach (DataRow row in dt.Rows)
            {
                // The text is rebuilt from Description rather than the current DisplayDescription,
                // so calling this twice does not stack indents.
                string original = Convert.ToString(row["Description"]) ?? "";
                string rowType  = Convert.ToString(row["RowType"])     ?? "";
                // A DBNull level counts as 0. Such rows get the bullet with no leading spaces.
                int    level    = row["Level"] == DBNull.Value ? 0 : Convert.ToInt32(row["Level"]);

                // Header rows do not get indented
                if (rowType == UasStatementMap.Disclosures.UasDisclosureRowKinds.SectionHeader ||
                    rowType == UasStatementMap.Disclosures.UasDisclosureRowKinds.Variance     ||
                    rowType == UasStatementMap.Disclosures.UasDisclosureRowKinds.Caption)
                {
                    row["DisplayDescription"] = original;
                    continue;
                }

                // Level 2 gives eight non-breaking spaces, then the bullet and a space, then the
                // description. A negative Level makes the string constructor throw.
                string indent = new string('\u00A0', level * 4);
                row["DisplayDescription"] = indent + "● " + original;
            }
        }

        /// <summary>
        /// Recalculates the difference columns from the current and previous amounts.
        /// </summary>
        public static void RecalculateChanges(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            foreach (DataRow row in dt.Rows)
            {
                // DBNull amounts are read as zero.
                decimal current = row["CurrentAmount"] != DBNull.Value ? Convert.ToDecimal(row["CurrentAmount"]) : 0m;
                decimal previous = row["PreviousAmount"] != DBNull.Value ? Convert.ToDecimal(row["PreviousAmount"]) : 0m;
                decimal diff = current - previous;
                decimal diffPct = 0m;

                // The percentage here is left unrounded. A previous of zero leaves it at 0.
                if (previous != 0)
                    diffPct = (diff / Math.Abs(previous)) * 100m;

                row["CurrentDiff"] = diff;
                row["DiffPercent"] = diffPct;
            }
        }

        /// <summary>
        /// إزالة الأسطر التي لا تحتوي على أي بيانات (فارغة).
        /// </summary>
        public static void RemoveZeroRows(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;

            // Rows to delete are gathered into a list first, because removing rows from the table
            // while enumerating it would end the enumeration with an exception.
            var rowsToRemove = dt.AsEnumerable().Where(row =>
            {
                var rowType = Convert.ToString(row["RowType"]) ?? "";

                // نبقي العناوين والفروقات حتى لو كانت أصفارًا
                if (rowType == UasStatementMap.Disclosures.UasDisclosureRowKinds.SectionHeader ||
                    rowType == UasStatementMap.Disclosures.UasDisclosureRowKinds.Variance ||
                    rowType == UasStatementMap.Disclosures.UasDisclosureRowKinds.Caption)
                {
                    return false;
                }

                // DBNull amounts count as zero, so a detail row with both amounts null is removed.
                decimal current = row["CurrentAmount"] != DBNull.Value ? Convert.ToDecimal(row["CurrentAmount"]) : 0m;
                decimal previous = row["PreviousAmount"] != DBNull.Value ? Convert.ToDecimal(row["PreviousAmount"]) : 0m;

                // الصف يُحذف فقط إذا كان المبلغ الحالي والسابق أصفاراً
                return current == 0m && previous == 0m;
            }).ToList();

            // Detail rows are removed before the caption pass, so that pass sees the table without
            // them.
            foreach (var row in rowsToRemove)
                dt.Rows.Remove(row);

            // Then drop zero caption rows that are left without detail rows.
            RemoveEmptyCaptionsWithoutChildren(dt);
        }

        /// <summary>
        /// Removes zero caption rows with a guide number whose next row (by SortOrder) is not a deeper detail row.
        /// </summary>
        private static void RemoveEmptyCaptionsWithoutChildren(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;
            // The caption pass is skipped when Level or SortOrder is missing. A table from
            // CreateStandardTable always has both columns.
            if (!dt.Columns.Contains("Level") || !dt.Columns.Contains("SortOrder")) return;

            // The pass works on a copy sorted by SortOrder, because the physical row order can
            // differ. A DBNull SortOrder sorts as 0.
            var sortedRows = dt.AsEnumerable()
                .OrderBy(r => r["SortOrder"] != DBNull.Value ? Convert.ToInt32(r["SortOrder"]) : 0)
                .ToList();

            var captionsToRemove = new System.Collections.Generic.List<DataRow>();

            for (int i = 0; i < sortedRows.Count; i++)
            {
                var row = sortedRows[i];
                string rowType = Convert.ToString(row["RowType"]) ?? "";

                if (!string.Equals(rowType, UasStatementMap.Disclosures.UasDisclosureRowKinds.Caption, StringComparison.Ordinal))
                    continue;

                // Captions without a guide number are never removed here, even when their amounts
                // are zero.
                if (string.IsNullOrWhiteSpace(Convert.ToString(row["GuideNo"])))
                    continue;

                decimal current = row["CurrentAmount"] != DBNull.Value ? Convert.ToDecimal(row["CurrentAmount"]) : 0m;
                decimal previous = row["PreviousAmount"] != DBNull.Value ? Convert.ToDecimal(row["PreviousAmount"]) : 0m;

                // لو إجمالي الصف ذاته أصبح صفرًا
                if (current == 0m && previous == 0m)
                {
                    int totalLevel = row["Level"] != DBNull.Value ? Convert.ToInt32(row["Level"]) : 0;

                    // Only the directly following row counts, and a variance row is not a child.
                    bool hasChildren = false;
                    // A zero caption in the last sorted position has no next row, so it counts as
                    // childless and is removed.
                    if (i + 1 < sortedRows.Count)
                    {
                        var next = sortedRows[i + 1];
                        // For example, a zero caption at Level 1 followed by a Level 2 detail is
                        // kept. If the next row is at Level 1, or is a Variance row at any level,
                        // the caption is removed. All decisions use the sorted list before any
                        // removal, so a caption followed by a deeper zero caption is kept even
                        // when that deeper caption is removed in the same pass.
                        hasChildren = next["Level"] != DBNull.Value
                            && Convert.ToInt32(next["Level"]) > totalLevel
                            && !string.Equals(Convert.ToString(next["RowType"]), UasStatementMap.Disclosures.UasDisclosureRowKinds.Variance, StringComparison.Ordinal);
                    }

                    if (!hasChildren)
                    {
                        captionsToRemove.Add(row);
                    }
                }
            }

            // Rows are removed only after the scan, so the indexes in sortedRows stay valid
            // throughout the loop.
            foreach (var r in captionsToRemove)
                dt.Rows.Remove(r);
        }
    }
}
