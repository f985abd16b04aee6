/*
 * These constants also take their values from nameof. Each value is a single identifier word, with
 * no spaces, operators, quotes or parameter markers. Joining two of them therefore gives
 * run-together text; for example, NotDeletedHeader + OrSeparator yields
 * "NotDeletedHeaderOrSeparator".
 */
namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class SqlFragments
    {
        /// <summary>
        /// The Middle and Close endings of the BalanceSheet entries exist only in the identifiers.
        /// For instance, BalanceSheetNonCurrentAssetsSelectClose holds exactly that word and
        /// nothing more.
        /// </summary>
        public const string BalanceSheetCashSelectMiddle = nameof(BalanceSheetCashSelectMiddle);
        public const string BalanceSheetCurrentAssetsSelectMiddle = nameof(BalanceSheetCurrentAssetsSelectMiddle);
        public const string BalanceSheetEquitySelectMiddle = nameof(BalanceSheetEquitySelectMiddle);
        public const string BalanceSheetNonCurrentAssetsSelectClose = nameof(BalanceSheetNonCurrentAssetsSelectClose);
        public const string BalanceSheetOtherLiabilitiesSelectMiddle = nameof(BalanceSheetOtherLiabilitiesSelectMiddle);
        public const string BalanceSheetPayablesSelectMiddle = nameof(BalanceSheetPayablesSelectMiddle);
        public const string BalanceSheetReceivablesSelectMiddle = nameof(BalanceSheetReceivablesSelectMiddle);
        public const string BalanceSheetRegulatoryDeferralCreditSelectClose = nameof(BalanceSheetRegulatoryDeferralCreditSelectClose);
        public const string BalanceSheetRegulatoryDeferralDebitSelectMiddle = nameof(BalanceSheetRegulatoryDeferralDebitSelectMiddle);
        public const string BalanceSheetSelectList = nameof(BalanceSheetSelectList);
        public const string DateAndCenterAnd = nameof(DateAndCenterAnd);
        /// <summary>
        /// Neither value holds a wildcard character or a parameter prefix. Their text is just
        /// "LikePrefixParam" and "LikeWildcardSuffix".
        /// </summary>
        public const string LikePrefixParam = nameof(LikePrefixParam);
        public const string LikeWildcardSuffix = nameof(LikeWildcardSuffix);
        public const string NotDeletedHeader = nameof(NotDeletedHeader);
        public const string OrSeparator = nameof(OrSeparator);
        public const string TotalQuantitiesFrom = nameof(TotalQuantitiesFrom);
        public const string TotalQuantitiesSelect = nameof(TotalQuantitiesSelect);
        public const string TrendGroupOrder = nameof(TrendGroupOrder);
        public const string TrendQuarterPrefix = nameof(TrendQuarterPrefix);
        public const string TrendSelectWhere = nameof(TrendSelectWhere);
    }
}
