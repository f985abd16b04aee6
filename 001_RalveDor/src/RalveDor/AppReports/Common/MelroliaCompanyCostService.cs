/*
 * Shapes a table of account balances into a company-cost breakdown by account type. Prepare runs
 * the steps in order: ComputeTotals sums Balance for Asset, Liability and Equity,
 * EnsureRatioColumns adds the share columns, and ApplyRatios fills them row by row. When only net
 * investment is wanted, BuildNetInvestmentTable then replaces the result with a single summary
 * row. If a source table is given, Prepare changes it in place rather than copying it. The other
 * helpers map account types to Arabic captions, add a caption column to a copy, recognise total
 * rows and sum grand totals.
 */
global using DaqiqCompanyCostService = RalveDor.AppReports.Common.MelroliaCompanyCostService;
using System;
using System.Data;

namespace RalveDor.AppReports.Common
{
    /// <summary>
    /// منطق مشترك لتقطيع تكلفة استخدام الشركة (أصول / التزامات / حقوق ملكية + نسب).
    /// </summary>
    public static class MelroliaCompanyCostService
    {
        /// <summary>
        /// Filter expression matching detail rows, those whose RowKind is null or empty, which
        /// leaves out TypeTotal and GrandTotal rows.
        /// </summary>
        public const string DetailRowFilter = "(RowKind IS NULL OR RowKind = '')";
        public const string BalanceColumn = "Balance";
        public const string AccountTypeColumn = "AccountType";
        public const string RowKindColumn = "RowKind";
        public const string CategoryColumn = "Category";
        public const string AccountCodeColumn = "AccountCode";
        public const string AccountNameColumn = "AccountName";
        public const string PctSectionColumn = "PctSection";
        public const string PctOfAssetsColumn = "PctOfAssets";

        /// <summary>
        /// Account type values, compared ordinally and case-sensitively with the AccountType
        /// column; the first three also appear as literals in the ComputeTotals filters.
        /// </summary>
        public const string AssetType = "Asset";
        public const string LiabilityType = "Liability";
        public const string EquityType = "Equity";
        public const string SummaryType = "Summary";
        public const string RevenueType = "Revenue";
        public const string ExpenseType = "Expense";
        public const string GrandTotalType = "Total";
        public const string AccountTypeNameColumn = "AccountTypeName";

        /// <summary>
        /// RowKind values that IsTotalRow treats as totals; detail rows leave RowKind empty.
        /// </summary>
        public const string TypeTotalRowKind = "TypeTotal";
        public const string GrandTotalRowKind = "GrandTotal";
        public const string NetInvestmentCategory = "ملخص";
        public const string NetInvestmentCaption = "صافي الاستثمار (الأصول − الالتزامات)";
        // Column names under the names CompanyCostReportSurface.cs uses; the texts below are hidden: each returns its own name.
        public const string ColumnBalance = BalanceColumn;
        public const string ColumnAccountType = AccountTypeColumn;
        public const string ColumnAccountTypeName = AccountTypeNameColumn;
        public const string ColumnCode = AccountCodeColumn;
        public const string ColumnName = AccountNameColumn;
        public const string ColumnSection = CategoryColumn;
        public const string ColumnPercentSection = PctSectionColumn;
        public const string ColumnPercentBase = PctOfAssetsColumn;
        public const string AccountHeader = nameof(AccountHeader);
        public const string BalanceHeader = nameof(BalanceHeader);
        public const string ChipComposition = nameof(ChipComposition);
        public const string ChipNetOnly = nameof(ChipNetOnly);
        public const string ChipNote = nameof(ChipNote);
        public const string CodeHeader = nameof(CodeHeader);
        public const string ColumnNumber = nameof(ColumnNumber);
        public const string CompositionAssetsOnly = nameof(CompositionAssetsOnly);
        public const string CompositionWithLiabilities = nameof(CompositionWithLiabilities);
        public const string CostCenterLabel = nameof(CostCenterLabel);
        public const string DateToLabel = nameof(DateToLabel);
        public const string Format2 = nameof(Format2);
        public const string GrandTotalLabel = nameof(GrandTotalLabel);
        public const string IncludeEquityHint = nameof(IncludeEquityHint);
        public const string IncludeEquityLabel = nameof(IncludeEquityLabel);
        public const string IncludeLiabilitiesHint = nameof(IncludeLiabilitiesHint);
        public const string IncludeLiabilitiesLabel = nameof(IncludeLiabilitiesLabel);
        public const string NetOnlyHint = nameof(NetOnlyHint);
        public const string NetOnlyLabel = nameof(NetOnlyLabel);
        public const string PercentBaseHeader = nameof(PercentBaseHeader);
        public const string PercentSectionHeader = nameof(PercentSectionHeader);
        public const string ReportTitle = nameof(ReportTitle);
        public const string SectionHeader = nameof(SectionHeader);
        public const string SubTitleAssetsOnly = nameof(SubTitleAssetsOnly);
        public const string SubTitleNetSuffix = nameof(SubTitleNetSuffix);
        public const string SubTitlePrefix = nameof(SubTitlePrefix);
        public const string SubTitleWithLiabilities = nameof(SubTitleWithLiabilities);
        public const string TitlePrefix = nameof(TitlePrefix);
        public const string ToleranceScopeAll = nameof(ToleranceScopeAll);
        public const string ToleranceScopePrefix = nameof(ToleranceScopePrefix);
        public const string TotalTypeEquity = nameof(TotalTypeEquity);
        public const string TypeHeader = nameof(TypeHeader);
        public const string ValidationAssetsOnlyDetail = nameof(ValidationAssetsOnlyDetail);
        public const string ValidationAssetsOnlyTitle = nameof(ValidationAssetsOnlyTitle);
        public const string ValidationNetOnlyClosing = nameof(ValidationNetOnlyClosing);
        public const string ValidationNetOnlyDetail = nameof(ValidationNetOnlyDetail);
        public const string ValidationNetOnlyIncludingEquity = nameof(ValidationNetOnlyIncludingEquity);
        public const string ValidationNetOnlyTitle = nameof(ValidationNetOnlyTitle);

        /// <summary>
        /// Per-type balance sums produced by ComputeTotals; the setters are internal, so outside
        /// this assembly the values are read-only.
        /// </summary>
        public sealed class CompanyCostTotals
        {
            public decimal TotalAssets { get; internal set; }
            public decimal TotalLiabilities { get; internal set; }
            public decimal TotalEquity { get; internal set; }
            public decimal TotalAssetsSafe { get; internal set; }
            /// <summary>
            /// Liabilities are subtracted by absolute value, so their stored sign does not matter:
            /// assets of 1000 with liabilities of either 400 or -400 give 600.
            /// </summary>
            public decimal NetInvestment { get { return TotalAssets - Math.Abs(TotalLiabilities); } }
        }

        public static bool IsComputable(DataTable table)
        {
            // Both Balance and AccountType must exist; without either, the totals stay zero and
            // ApplyRatios does nothing.
            return table != null && table.Columns.Contains(BalanceColumn) && table.Columns.Contains(AccountTypeColumn);
        }

        public static DataTable Prepare(DataTable source, bool showNetInvestmentOnly, out CompanyCostTotals totals)
        {
            // A null source becomes an empty table; otherwise the caller's own table receives the
            // new columns and ratios.
            DataTable dt = source ?? new DataTable("CostDashboardData");
            totals = ComputeTotals(dt);
            EnsureRatioColumns(dt);
            // Totals are computed before the ratios are written, and the ratios before the
            // net-only swap, because both later steps divide by these totals.
            ApplyRatios(dt, totals);

            // The net-only result is a new table holding just the summary row; the detail table
            // with its ratios is not returned.
            if (showNetInvestmentOnly)
                dt = BuildNetInvestmentTable(dt, totals);

            return dt;
        }

        public static CompanyCostTotals ComputeTotals(DataTable table)
        {
            CompanyCostTotals totals = new CompanyCostTotals();
            if (!IsComputable(table))
                return totals;

            // Each filter selects on AccountType alone, so every row of that type is summed
            // whatever its RowKind. A filter that matches no row makes Compute return DBNull,
            // which SafeCompute turns into 0.
            totals.TotalAssets = SafeCompute(table, "Sum(" + BalanceColumn + ")", AccountTypeColumn + " = 'Asset'");
            totals.TotalLiabilities = SafeCompute(table, "Sum(" + BalanceColumn + ")", AccountTypeColumn + " = 'Liability'");
            totals.TotalEquity = SafeCompute(table, "Sum(" + BalanceColumn + ")", AccountTypeColumn + " = 'Equity'");
            totals.TotalAssetsSafe = totals.TotalAssets == 0m ? 0m : totals.TotalAssets;
            return totals;
        }

        public static void EnsureRatioColumns(DataTable table)
        {
            // Only missing columns are added, so repeat calls are harmless; ApplyRatios calls this
            // again after Prepare already has.
            if (table == null) return;
            if (!table.Columns.Contains(PctSectionColumn))
                table.Columns.Add(PctSectionColumn, typeof(decimal));
            if (!table.Columns.Contains(PctOfAssetsColumn))
                table.Columns.Add(PctOfAssetsColumn, typeof(decimal));
            if (!table.Columns.Contains(RowKindColumn))
                table.Columns.Add(RowKindColumn, typeof(string));
        }

        public static void ApplyRatios(DataTable table, CompanyCostTotals totals)
        {
            if (table == null || totals == null || !IsComputable(table)) return;
            EnsureRatioColumns(table);

            foreach (DataRow dr in table.Rows)
            {
                // A null type converts to an empty string and matches no section, so that row's
                // section share stays 0.
                string type = Convert.ToString(dr[AccountTypeColumn]);
                decimal balance = SafeDecimal(dr[BalanceColumn]);
                decimal pctSection = 0m;
                // Shares are fractions, not percents: an asset of 250 within assets of 1000 gives
                // 0.25. A type whose total is zero keeps 0 instead of dividing by zero.
                if (type == AssetType && totals.TotalAssets != 0m) pctSection = balance / totals.TotalAssets;
                else if (type == LiabilityType && totals.TotalLiabilities != 0m) pctSection = balance / totals.TotalLiabilities;
                else if (type == EquityType && totals.TotalEquity != 0m) pctSection = balance / totals.TotalEquity;

                dr[PctSectionColumn] = pctSection;
                // Every row is also measured against total assets, liabilities and equity
                // included: a liability of -400 against assets of 1000 gives -0.4.
                dr[PctOfAssetsColumn] = totals.TotalAssetsSafe == 0m ? 0m : balance / totals.TotalAssetsSafe;
            }
        }

        public static DataTable BuildNetInvestmentTable(DataTable table, CompanyCostTotals totals)
        {
            if (table == null || totals == null) return table;
            // Clone copies only the schema, so the returned table has exactly one row; each column
            // is set only if the source schema has it.
            DataTable dt = table.Clone();
            DataRow row = dt.NewRow();
            if (dt.Columns.Contains(CategoryColumn)) row[CategoryColumn] = NetInvestmentCategory;
            if (dt.Columns.Contains(AccountCodeColumn)) row[AccountCodeColumn] = DBNull.Value;
            if (dt.Columns.Contains(AccountNameColumn)) row[AccountNameColumn] = NetInvestmentCaption;
            if (dt.Columns.Contains(AccountTypeColumn)) row[AccountTypeColumn] = SummaryType;
            if (dt.Columns.Contains(BalanceColumn)) row[BalanceColumn] = totals.NetInvestment;
            if (dt.Columns.Contains(PctSectionColumn)) row[PctSectionColumn] = DBNull.Value;
            // The share reads back the Balance just written, which is the net investment: assets
            // of 1000 and liabilities of 400 give 600 and a share of 0.6. Without a Balance column
            // the value read is null, which SafeDecimal makes 0.
            if (dt.Columns.Contains(PctOfAssetsColumn))
                row[PctOfAssetsColumn] = totals.TotalAssetsSafe == 0m ? 0m : SafeDecimal(dt.Columns.Contains(BalanceColumn) ? row[BalanceColumn] : null) / totals.TotalAssetsSafe;
            if (dt.Columns.Contains(RowKindColumn)) row[RowKindColumn] = GrandTotalRowKind;
            dt.Rows.Add(row);
            return dt;
        }

        public static decimal GrandTotal(DataTable table)
        {
            if (table == null || !table.Columns.Contains(BalanceColumn)) return 0m;
            decimal grand = 0m;
            // With a RowKind column only GrandTotal rows are added up, so on the net-only table
            // the result is the net investment; without that column every row's balance counts.
            if (table.Columns.Contains(RowKindColumn))
            {
                // Balance is turned into text and parsed back with the current culture; empty or
                // non-numeric cells fail to parse and are skipped.
                foreach (DataRow row in table.Rows)
                    if (Convert.ToString(row[RowKindColumn]) == GrandTotalRowKind &&
                        decimal.TryParse(Convert.ToString(row[BalanceColumn]), out decimal v)) grand += v;
            }
            else
            {
                foreach (DataRow row in table.Rows)
                    if (decimal.TryParse(Convert.ToString(row[BalanceColumn]), out decimal v)) grand += v;
            }
            return grand;
        }

        public static string SectionName(string accountType)
        {
            // Section headings for grouping. 'Income' is accepted as an alias of Revenue, unknown
            // types are returned unchanged, and null becomes an empty string.
            if (accountType == AssetType) return "الأصول";
            if (accountType == LiabilityType) return "الالتزامات";
            if (accountType == EquityType) return "حقوق الملكية";
            if (accountType == RevenueType || accountType == "Income") return "الإيرادات";
            if (accountType == ExpenseType) return "المصروفات";
            return accountType ?? string.Empty;
        }

        public static string TypeDisplayName(string accountType)
        {
            // Unlike SectionName, this also names the Summary and Total types; matching is exact
            // and case-sensitive.
            switch (accountType)
            {
                case AssetType: return "أصول";
                case LiabilityType: return "التزامات";
                case EquityType: return "حقوق ملكية";
                case SummaryType: return "ملخص";
                case RevenueType:
                case "Income": return "الإيرادات";
                case ExpenseType: return "المصروفات";
                case GrandTotalType: return "الإجمالي";
                default: return accountType ?? string.Empty;
            }
        }

        public static DataTable WithTypeNames(DataTable table)
        {
            if (table == null) return null;
            // Works on a copy, so the caller's table is unchanged. An existing AccountTypeName
            // column is overwritten in every row, and without an AccountType column every name is
            // empty.
            DataTable dt = table.Copy();
            if (!dt.Columns.Contains(AccountTypeNameColumn))
                dt.Columns.Add(AccountTypeNameColumn, typeof(string));
            bool hasType = dt.Columns.Contains(AccountTypeColumn);
            foreach (DataRow row in dt.Rows)
                row[AccountTypeNameColumn] = hasType ? TypeDisplayName(Convert.ToString(row[AccountTypeColumn])) : string.Empty;
            return dt;
        }

        public static bool IsTotalRow(DataRow row)
        {
            if (row == null || !row.Table.Columns.Contains(RowKindColumn))
                return false;
            string rk = Convert.ToString(row[RowKindColumn]);
            // Matching is case-sensitive, unlike the cash service's IsTotalRow; rows in a table
            // with no RowKind column are never totals.
            return rk == TypeTotalRowKind || rk == GrandTotalRowKind;
        }

        public static decimal SafeCompute(DataTable table, string expression, string filter)
        {
            // Compute gives DBNull when no row passes the filter or all values are null, and that
            // maps to 0; the table must not be null.
            object o = table.Compute(expression, filter);
            return o != null && o != DBNull.Value ? Convert.ToDecimal(o) : 0m;
        }

        public static decimal SafeDecimal(object value)
        {
            // Null and DBNull become 0; other values go through Convert.ToDecimal, which throws on
            // text that is not a number.
            return value != null && value != DBNull.Value ? Convert.ToDecimal(value) : 0m;
        }
    }
}
