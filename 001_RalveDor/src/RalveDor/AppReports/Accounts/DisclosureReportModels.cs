/*
 * Builds a DataTable for a disclosure matrix report from MatrixDisclosureRow objects, then adjusts
 * that table in place. CreateTable lays down seven fixed columns, named by Localization2.UiStrings
 * calls, followed by one decimal column per distinct value field. ToDataTable fills that shape row
 * by row. ApplyIndent and RemoveZeroRows then work on the filled table and find the fixed columns
 * through the same UiStrings calls, so those calls must stay in step with CreateTable. A flag in
 * the table's ExtendedProperties can switch RemoveZeroRows off.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// One line of the matrix: fixed text and layout fields plus amounts keyed by value field name,
    /// later copied into one DataRow by ToDataTable.
    /// </summary>
    public sealed class MatrixDisclosureRow
    {
        public string GuideNo { get; set; }
        public string Description { get; set; }
        public string DisplayDescription { get; set; }
        public int SortOrder { get; set; }
        public string RowType { get; set; }
        public bool IsBold { get; set; }
        public bool IsTotal { get; set; }
        /// <summary>
        /// Keys are matched against the value field list passed to ToDataTable; keys not in that
        /// list are ignored, and a missing key or a null amount both end up as DBNull.
        /// </summary>
        public Dictionary<string, decimal?> Values { get; set; } = new Dictionary<string, decimal?>();
    }

    /// <summary>
    /// The property getters call the same UiStrings methods that CreateTable uses for its columns,
    /// so GuideNoFieldName and CreateTable's first column come from the same DGF() call.
    /// </summary>
    public static class MatrixDisclosureDataTableFactory
    {
        // The table's own column names (CreateTable) and the other hidden field names: each of the latter returns its own name.
        public static string GuideNoFieldName => Localization2.UiStrings.DGF();
        public static string OriginalDescriptionFieldName => Localization2.UiStrings.awV();
        public static string DescriptionColumnName => Localization2.UiStrings.DOB();
        public static string SortOrderFieldName => Localization2.UiStrings.bxt();
        public static string RowTypeFieldName => Localization2.UiStrings.DFk();
        public static string IsBoldFieldName => Localization2.UiStrings.DGN();
        public static string IsTotalFieldName => Localization2.UiStrings.DGn();
        public static string DetailRowType => Localization2.UiStrings.DSv();
        public const string AccumulatedDepreciationFieldName = nameof(AccumulatedDepreciationFieldName);
        public const string CarryingAmountFieldName = nameof(CarryingAmountFieldName);
        public const string CreditSuffix = nameof(CreditSuffix);
        public const string CurrentAmountFieldName = nameof(CurrentAmountFieldName);
        public const string DebitSuffix = nameof(DebitSuffix);
        public const string FairValueSurplusDeficitFieldName = nameof(FairValueSurplusDeficitFieldName);
        public const string Guide10401FieldName = nameof(Guide10401FieldName);
        public const string Guide10402FieldName = nameof(Guide10402FieldName);
        public const string Guide10403FieldName = nameof(Guide10403FieldName);
        public const string Guide10404FieldName = nameof(Guide10404FieldName);
        public const string Guide10405FieldName = nameof(Guide10405FieldName);
        public const string Guide104TotalFieldName = nameof(Guide104TotalFieldName);
        public const string HeaderRowType = nameof(HeaderRowType);
        public const string LastFairValueFieldName = nameof(LastFairValueFieldName);
        public const string LastHierarchyLevelFieldName = nameof(LastHierarchyLevelFieldName);
        public const string LastValuationApproachFieldName = nameof(LastValuationApproachFieldName);
        public const string LastValuationDateFieldName = nameof(LastValuationDateFieldName);
        public const string SubtotalRowType = nameof(SubtotalRowType);
        public const string TotalRowType = nameof(TotalRowType);
        public const string YearPrefix = nameof(YearPrefix);

        /// <summary>
        /// Column order is fixed first, value fields last; a value field whose name matches a fixed
        /// column (DataTable names compare case-insensitively by default) would make Columns.Add
        /// throw.
        /// </summary>
        public static DataTable CreateTable(IEnumerable<string> valueFields, string tableName = "DisclosureMatrixData")
        {
            DataTable dt = new DataTable(tableName);
            dt.Columns.Add(Localization2.UiStrings.DGF(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.awV(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.DOB(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.bxt(), typeof(int));
            dt.Columns.Add(Localization2.UiStrings.DFk(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.DGN(), typeof(bool));
            dt.Columns.Add(Localization2.UiStrings.DGn(), typeof(bool));

            // Distinct keeps a repeated field from throwing a duplicate-column error; a null list
            // yields only the fixed columns.
            foreach (string field in (valueFields ?? Enumerable.Empty<string>()).Distinct())
                dt.Columns.Add(field, typeof(decimal));

            return dt;
        }

        /// <summary>
        /// The field list is de-duplicated once and reused both for the columns and for each row's
        /// cell loop, so every column is filled.
        /// </summary>
        public static DataTable ToDataTable(IEnumerable<MatrixDisclosureRow> rows, IEnumerable<string> valueFields, string tableName = "DisclosureMatrixData")
        {
            List<string> fields = (valueFields ?? Enumerable.Empty<string>()).Distinct().ToList();
            DataTable dt = CreateTable(fields, tableName);

            // OrderBy is stable, so rows with equal SortOrder keep their input order, e.g. sort
            // keys 2, 1, 2 become the rows at indexes 1, 0, 2.
            foreach (MatrixDisclosureRow src in (rows ?? Enumerable.Empty<MatrixDisclosureRow>()).OrderBy(f => f.SortOrder))
            {
                DataRow row = dt.NewRow();
                row[Localization2.UiStrings.DGF()] = src.GuideNo ?? string.Empty;
                row[Localization2.UiStrings.awV()] = src.Description ?? string.Empty;
                // The display text falls back to Description, then to an empty string, so the
                // column is never null.
                row[Localization2.UiStrings.DOB()] = src.DisplayDescription ?? src.Description ?? string.Empty;
                row[Localization2.UiStrings.bxt()] = src.SortOrder;
                // A null RowType is stored as the same value DetailRowType returns.
                row[Localization2.UiStrings.DFk()] = src.RowType ?? Localization2.UiStrings.DSv();
                row[Localization2.UiStrings.DGN()] = src.IsBold;
                row[Localization2.UiStrings.DGn()] = src.IsTotal;

                foreach (string field in fields)
                {
                    decimal? v = null;
                    // Checking the key first avoids a KeyNotFoundException for fields this row
                    // lacks.
                    if (src.Values != null && src.Values.ContainsKey(field))
                        v = src.Values[field];
                    row[field] = v.HasValue ? (object)v.Value : DBNull.Value;
                }

                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// Whatever the row type, the display column is overwritten with the stored original
        /// description, so any earlier change to it is replaced.
        /// </summary>
        public static void ApplyIndent(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0)
                return;

            foreach (DataRow row in dt.Rows)
            {
                string desc = Convert.ToString(row[Localization2.UiStrings.awV()]) ?? Localization2.UiStrings.EmptyValueText();
                string rowType = Convert.ToString(row[Localization2.UiStrings.DFk()]) ?? Localization2.UiStrings.EmptyValueText();

                if (rowType == Localization2.UiStrings.Dff() || rowType == Localization2.UiStrings.DTX() || rowType == Localization2.UiStrings.CUc() || rowType == Localization2.UiStrings.DGP())
                    row[Localization2.UiStrings.DOB()] = desc;
                else
                    row[Localization2.UiStrings.DOB()] = desc;
            }
        }

        /// <summary>
        /// Deletes rows whose every value column is empty or zero, except rows of the four types
        /// checked below, which are always kept.
        /// </summary>
        public static void RemoveZeroRows(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0)
                return;

            // When the flag under DLi() converts to true, the table is left untouched; a missing
            // key lets removal go ahead.
            if (dt.ExtendedProperties.ContainsKey(Localization2.UiStrings.DLi()) &&
                Convert.ToBoolean(dt.ExtendedProperties[Localization2.UiStrings.DLi()], CultureInfo.InvariantCulture))
                return;

            // Value columns are all columns other than the seven fixed ones, so they are found by
            // exclusion instead of from a passed list.
            var valueFields = dt.Columns.Cast<DataColumn>()
                .Where(f => f.ColumnName != Localization2.UiStrings.DGF() &&
                            f.ColumnName != Localization2.UiStrings.awV() &&
                            f.ColumnName != Localization2.UiStrings.DOB() &&
                            f.ColumnName != Localization2.UiStrings.bxt() &&
                            f.ColumnName != Localization2.UiStrings.DFk() &&
                            f.ColumnName != Localization2.UiStrings.DGN() &&
                            f.ColumnName != Localization2.UiStrings.DGn())
                .Select(f => f.ColumnName)
                .ToList();

            if (valueFields.Count == 0)
                return;

            // Matches are gathered with ToList before any removal, since removing rows while
            // enumerating dt.Rows would fail.
            foreach (DataRow row in dt.AsEnumerable().Where(f =>
            {
                string rowType = Convert.ToString(f[Localization2.UiStrings.DFk()]) ?? Localization2.UiStrings.EmptyValueText();
                if (rowType == Localization2.UiStrings.Dff() || rowType == Localization2.UiStrings.DTX() || rowType == Localization2.UiStrings.CUc() || rowType == Localization2.UiStrings.DGP())
                    return false;

                foreach (string valueField in valueFields)
                {
                    // A row with values DBNull and 0 is removed, while one holding 0.01 in any
                    // column returns false here and stays.
                    if (f[valueField] != DBNull.Value && Convert.ToDecimal(f[valueField]) != decimal.Zero)
                        return false;
                }

                return true;
            }).ToList())
            {
                dt.Rows.Remove(row);
            }
        }
    }
}
