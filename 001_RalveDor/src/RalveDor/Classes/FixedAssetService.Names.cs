namespace RalveDor.Classes
{
    // Account-tree roots and the register type the asset disposal names, whose values were not shipped:
    // each returns its own name (an account code prefix that matches no code here).
    public sealed partial class FixedAssetService
    {
        public const string AccumulatedDepreciationRoot = "AccumulatedDepreciationRoot";
        public const string AmortizationExpenseAccountDescendant = "AmortizationExpenseAccountDescendant";
        public const string AssetsInTransitRoot = "AssetsInTransitRoot";
        public const string ConstructionInProgressRoot = "ConstructionInProgressRoot";
        public const string AdvancePaymentsForFixedAssetsRoot = "AdvancePaymentsForFixedAssetsRoot";
        public const string IntangibleAssetsAccountDescendant = "IntangibleAssetsAccountDescendant";
        public const string FinancialAssetsAccountDescendant = "FinancialAssetsAccountDescendant";
        public const string CashOnHandAccountDescendant = "CashOnHandAccountDescendant";
        public const string OtherReceivablesAccountDescendant = "OtherReceivablesAccountDescendant";
        public const string FixedAssetRegType = "FixedAssetRegType";
        public const string PreferPrefixAssetAccounts = "PreferPrefixAssetAccounts";
        public const string PreferPrefixAccumDepAccounts = "PreferPrefixAccumDepAccounts";
        public const string PreferPrefixDepExpenseAccounts = "PreferPrefixDepExpenseAccounts";
        // Table names named by DepreciationForecastService.cs, whose values were not shipped either.
        public const string T_ASSET = "T_ASSET";
        public const string T_RUN_LINES = "T_RUN_LINES";

        /// <summary>Depreciation method codes, as the schedule calculator stores them.</summary>
        public static class Methods
        {
            public const string StraightLine = "StraightLine"; // DepreciationScheduleCalculator.MethodStraightLine
        }
    }

    public static partial class AssetDisposalCategories
    {
        public const string LegacyGainRoleKey = "LegacyGainRoleKey";
        public const string LegacyLossRoleKey = "LegacyLossRoleKey";
    }
}
