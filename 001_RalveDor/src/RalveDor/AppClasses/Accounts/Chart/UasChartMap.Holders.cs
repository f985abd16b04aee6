/*
 * Adds string constants to the partial UasChartMap and to its nested Position and CashFlow
 * classes, and nameof sets each one to its own identifier text.
 */
namespace RalveDor.AppClasses.Accounts.Chart;

/// <summary>Hidden code prefixes and categories named by CashFlowStatementService.VoucherWalk.cs and
/// ProjectInsightsDataService.cs: each returns its own name; nothing is decoded.</summary>
public static partial class UasChartMap
{
    public static partial class Position
    {
        /// <summary>
        /// AllFamilies reaches this nested type by walking down from Position. Reading these
        /// constants yields strings, which are neither families nor groups and are skipped as
        /// collections, so nothing from here is reported.
        /// </summary>
        public static class CashAndEquivalents
        {
            public const string Code = nameof(Code);
            public const string Name = nameof(Name);
        }
    }

    public static partial class CashFlow
    {
        public const string OpPrefix = nameof(OpPrefix);
        public const string InvPrefix = nameof(InvPrefix);
        public const string FinPrefix = nameof(FinPrefix);

        public static class Openings
        {
            public const string EquityCapitalRoot = nameof(EquityCapitalRoot);
            public const string FinancialAssetPrefix = nameof(FinancialAssetPrefix);
            public const string FixedAssetRoot = nameof(FixedAssetRoot);
            public const string LongTermLiabilityRoot = nameof(LongTermLiabilityRoot);
            public const string OtherCurrentAssetPrefix = nameof(OtherCurrentAssetPrefix);
        }

        public static class Prefixes
        {
            /// <summary>
            /// Asset and Equity here hold the same text as AccountTypeCatalog.Asset and
            /// AccountTypeCatalog.Equity, because nameof gives only the simple name.
            /// </summary>
            public const string Asset = nameof(Asset);
            public const string Equity = nameof(Equity);
            public const string ExpenseSpecial = nameof(ExpenseSpecial);
        }
    }

    public static class EquityCategory
    {
        public const string Retained = nameof(Retained);
    }

    public static class RevenueCategory
    {
        public const string Other = nameof(Other);
    }
}
