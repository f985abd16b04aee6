/*
 * Works out the prior-year comparison for a statement and turns it into column definitions. It
 * also reads cells and extended properties of the statement's DataTable, returning defaults
 * instead of throwing. ResolveComparison picks the prior year and as-of into a ComparisonSpec;
 * ResolveComparisonResolution merges that with a date stored on the table; BuildColumns reads the
 * result to choose between one amount column and four. All parsing and conversion use the
 * invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;

namespace SalesStatements
{
    /// <summary>
    /// Shared steps of the statement surfaces (income statement, balance sheet, schedules, root
    /// disclosures): the comparison they run with, the table's cells and extended properties, the
    /// amount columns and the title.
    /// </summary>
    internal static class IncomeStatementHelpers
    {
        /// <summary>
        /// Every conversion and parse below uses this, so results do not change with the thread's
        /// culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static ReportFiscalYear FindFiscalYearById(IEnumerable<ReportFiscalYear> years, int? id)
        {
            // A null id or a null list gives null; null entries are skipped, and if two years
            // share an id the first match wins.
            return id.HasValue && years != null ? years.FirstOrDefault(y => y != null && y.Id == id.Value) : null;
        }

        /// <summary>
        /// No comparison for mode None. A chosen year (fiscal-year mode) is used as it is; otherwise
        /// the latest year that ends before the query's year starts. The prior as-of keeps the
        /// query's day in that year, capped at the year's end.
        /// </summary>
        internal static ComparisonSpec ResolveComparison(ReportQuery query, IReadOnlyList<ReportFiscalYear> years, DatabaseAccess db)
        {
            if (query == null || query.ComparisonMode == ReportComparisonMode.None)
                return ComparisonSpec.NoComparison;
            // Any mode other than None and FiscalYear takes the automatic path. In FiscalYear mode
            // a missing ComparisonFiscalYearId gives null. In the automatic path a null
            // query.FiscalYear filters out every year, so it also gives null.
            ReportFiscalYear previous = query.ComparisonMode == ReportComparisonMode.FiscalYear
                ? FindFiscalYearById(years, query.ComparisonFiscalYearId)
                : (years ?? new List<ReportFiscalYear>())
                    .Where(y => y != null && query.FiscalYear != null && y.Id != query.FiscalYear.Id && y.End < query.FiscalYear.Start)
                    .OrderByDescending(y => y.End).FirstOrDefault();
            // When a comparison was requested but no prior year was found, the spec returned is
            // not disabled yet has every value null, unlike NoComparison.
            if (previous == null)
                return new ComparisonSpec(null, null, null, false);
            // AddYears keeps the month and day one year back; a leap day becomes the last day of
            // that month.
            DateTime asOf = query.AsOf.AddYears(-1);
            // An as-of outside the prior year, whether before its start or after its end, is
            // replaced by the year's end. So when the prior year ends more than a year before the
            // query's as-of, the comparison runs to that year's end.
            if (asOf > previous.End || asOf < previous.Start) asOf = previous.End;
            return new ComparisonSpec(previous.Id, asOf, previous, false);
        }

        internal static ReportComparisonResolution ResolveComparisonResolution(DataTable table, ReportQuery query, ComparisonSpec spec)
        {
            if (spec == null || spec.Disabled)
                return ReportComparisonResolution.Disabled();
            // A date stored on the table under the key from UiStrings.DGu() takes precedence over
            // the spec's as-of. HasComparison can therefore be true from that date alone, even
            // when no prior year was found.
            DateTime? previousAsOf = GetExtendedDate(table, UiStrings.DGu()) ?? spec.PreviousAsOf;
            return new ReportComparisonResolution
            {
                Mode = query == null ? ReportComparisonMode.Automatic : query.ComparisonMode,
                HasComparison = spec.PreviousFiscalYearId.HasValue || previousAsOf.HasValue,
                Source = spec.PreviousFiscalYearId.HasValue ? FinancialComparisonPreviousSource.FiscalYear : FinancialComparisonPreviousSource.None,
                PreviousFiscalYearId = spec.PreviousFiscalYearId,
                PreviousFiscalYearName = spec.PreviousYear == null ? null : spec.PreviousYear.Name,
                PreviousFrom = spec.PreviousYear == null ? (DateTime?)null : spec.PreviousYear.Start,
                PreviousAsOf = previousAsOf,
                SourceCaption = GetExtendedString(table, UiStrings.DGy())
            };
        }

        /// <summary>
        /// Used when the comparison is off: the previous column of each row the filter accepts (all
        /// rows without a filter) is cleared, and with hide-zero such a row whose current amount is
        /// zero is dropped.
        /// </summary>
        internal static void PrepareTableForPrint(DataTable table, string currentColumn, string previousColumn, bool hideZero, Func<DataRow, bool> filter)
        {
            if (table == null) return;
            bool hasPrevious = previousColumn != null && table.Columns.Contains(previousColumn);
            // Loops over a copied list because rows are removed inside the loop; enumerating
            // table.Rows directly while removing from it would throw.
            foreach (DataRow row in table.Rows.Cast<DataRow>().ToList())
            {
                // Rows the filter rejects keep both their previous value and their place, even
                // with hide-zero on.
                if (filter != null && !filter(row)) continue;
                // A read-only previous column is left unchanged rather than written.
                if (hasPrevious && !table.Columns[previousColumn].ReadOnly) row[previousColumn] = DBNull.Value;
                // A missing current column or a null value reads as zero here, so such a row is
                // dropped under hide-zero.
                if (hideZero && GetDecimalValue(row, currentColumn).GetValueOrDefault() == 0m) table.Rows.Remove(row);
            }
            // Commits the cleared cells so every remaining row returns to the Unchanged state.
            table.AcceptChanges();
        }

        internal static List<ReportColumnDefinition> BuildColumns(ReportQuery query, ReportComparisonResolution comparison, string currentCaption, string previousCaption)
        {
            // The group caption is null without a comparison; otherwise it is the prior year's
            // name, or the source caption when that name is blank.
            string group = comparison == null || !comparison.HasComparison ? null
                : string.IsNullOrWhiteSpace(comparison.PreviousFiscalYearName) ? comparison.SourceCaption : comparison.PreviousFiscalYearName;
            var columns = new List<ReportColumnDefinition> { ReportColumnDefinition.Amount(UiStrings.ecP(), currentCaption, group, 150) };
            // With a comparison the list grows from one column to four: the previous amount at
            // width 150, then an amount column at 142 and a percent column at 108.
            if (comparison != null && comparison.HasComparison)
            {
                ReportColumnDefinition previous = ReportColumnDefinition.Amount(UiStrings.ecp(), previousCaption, group, 150);
                previous.Tooltip = string.IsNullOrWhiteSpace(comparison.SourceCaption) ? null : comparison.SourceCaption;
                columns.Add(previous);
                columns.Add(ReportColumnDefinition.Amount(UiStrings.aAK(), UiStrings.cLY(), group, 142));
                columns.Add(ReportColumnDefinition.Percent(UiStrings.DGL(), UiStrings.DeF(), group, 108));
            }
            return columns;
        }

        internal static void CollectAmounts(List<decimal> values, StatementRow row)
        {
            if (values == null || row == null) return;
            foreach (object value in row.Values.Values)
            {
                // String values are skipped even if they hold digits; only non-string values that
                // ToDecimal turns into a number are added.
                decimal? amount = value is string ? null : ReportAmountFormat.ToDecimal(value);
                if (amount.HasValue) values.Add(amount.Value);
            }
        }

        internal static string BuildCaptionWithFilters(string title, ReportQuery query)
        {
            // A cost-centre id of zero or below means no filter, so only the title is returned,
            // with a null title given as empty.
            if (query == null || query.CostCenterId <= 0) return title ?? string.Empty;
            return (title ?? string.Empty) + UiStrings.PayTypeSeparator() + query.CostCenterCaption;
        }

        internal static string GetStringValue(DataRow row, string column)
        {
            // A missing row, missing column or DBNull all give an empty string, never null.
            if (row == null || column == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return string.Empty;
            return Convert.ToString(row[column], Inv) ?? string.Empty;
        }

        internal static decimal? GetDecimalValue(DataRow row, string column)
        {
            if (row == null || column == null || !row.Table.Columns.Contains(column)) return null;
            // A missing column gives null, while DBNull is passed to ToDecimal as null.
            return ReportAmountFormat.ToDecimal(row[column] == DBNull.Value ? null : row[column]);
        }

        internal static int GetIntValue(DataRow row, string column, int fallback)
        {
            int value;
            // For example, " 42 " gives 42, while "4.5", an empty cell or a missing column gives
            // the fallback.
            return int.TryParse(GetStringValue(row, column).Trim(), NumberStyles.Integer, Inv, out value) ? value : fallback;
        }

        internal static bool TryParsePositiveInt(string text, out int value)
        {
            // "0" and "-3" parse but return false; value still holds the parsed number, so callers
            // must check the return value.
            return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, Inv, out value) && value > 0;
        }

        internal static string GetExtendedString(DataTable table, string key)
        {
            if (table == null || key == null || !table.ExtendedProperties.ContainsKey(key)) return string.Empty;
            return Convert.ToString(table.ExtendedProperties[key], Inv) ?? string.Empty;
        }

        internal static DateTime? GetExtendedDate(DataTable table, string key)
        {
            if (table == null || key == null || !table.ExtendedProperties.ContainsKey(key)) return null;
            object value = table.ExtendedProperties[key];
            // A stored DateTime keeps only its date part; any other value goes through invariant
            // parsing, and text that does not parse gives null.
            if (value is DateTime) return ((DateTime)value).Date;
            DateTime parsed;
            return DateTime.TryParse(Convert.ToString(value, Inv), Inv, DateTimeStyles.None, out parsed) ? parsed.Date : (DateTime?)null;
        }
    }
}
