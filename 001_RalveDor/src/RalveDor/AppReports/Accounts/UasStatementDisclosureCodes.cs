/*
 * Thirty-one internal string constants, each holding its own identifier as text, so every value is
 * unique within the class. Several values contain others, which matters to any substring or prefix
 * matching.
 */
namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by DisclosureAccountScope.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class UasStatementDisclosureCodes
    {
        internal const string AccruedExpenses = nameof(AccruedExpenses);
        internal const string ActivityRevenue = nameof(ActivityRevenue);
        internal const string BiologicalAssets = nameof(BiologicalAssets);
        internal const string CapitalExpenditure = nameof(CapitalExpenditure);
        internal const string CashAndCashEquivalents = nameof(CashAndCashEquivalents);
        /// <summary>
        /// "ComprehensiveIncome" is contained in the values of OtherComprehensiveIncome and
        /// TotalComprehensiveIncome, so a Contains test on it matches all three members.
        /// </summary>
        internal const string ComprehensiveIncome = nameof(ComprehensiveIncome);
        internal const string DividendsDue = nameof(DividendsDue);
        internal const string FinalSettlements = nameof(FinalSettlements);
        internal const string GoodsAndSupplies = nameof(GoodsAndSupplies);
        internal const string GrantsReceivable = nameof(GrantsReceivable);
        internal const string Intangibles = nameof(Intangibles);
        internal const string InventoryPossessionOther = nameof(InventoryPossessionOther);
        /// <summary>
        /// "Investment" is a prefix of "InvestmentProperty" and of "InvestmentPropertyDetails", so
        /// StartsWith with it matches three members.
        /// </summary>
        internal const string Investment = nameof(Investment);
        /// <summary>
        /// "InvestmentProperty" is in turn a prefix of "InvestmentPropertyDetails", and only an
        /// exact comparison tells the two apart.
        /// </summary>
        internal const string InvestmentProperty = nameof(InvestmentProperty);
        internal const string InvestmentPropertyDetails = nameof(InvestmentPropertyDetails);
        internal const string LeasedAssets = nameof(LeasedAssets);
        internal const string Loans = nameof(Loans);
        /// <summary>
        /// Four members start with "Other": OtherComprehensiveIncome, OtherReceivables,
        /// OtherRevenues and OtherUse.
        /// </summary>
        internal const string OtherComprehensiveIncome = nameof(OtherComprehensiveIncome);
        /// <summary>
        /// "OtherReceivables" also ends the value of TradeAndOtherReceivables, so EndsWith or
        /// Contains with it matches both members.
        /// </summary>
        internal const string OtherReceivables = nameof(OtherReceivables);
        internal const string OtherRevenues = nameof(OtherRevenues);
        internal const string OtherUse = nameof(OtherUse);
        internal const string PropertyPlantAndEquipment = nameof(PropertyPlantAndEquipment);
        internal const string ProvisionAndReserve = nameof(ProvisionAndReserve);
        internal const string RegulatoryAssetsLiabilities = nameof(RegulatoryAssetsLiabilities);
        internal const string RetainedEarnings = nameof(RetainedEarnings);
        internal const string Salaries = nameof(Salaries);
        internal const string ServiceSupplies = nameof(ServiceSupplies);
        internal const string TaxesPayable = nameof(TaxesPayable);
        internal const string TotalComprehensiveIncome = nameof(TotalComprehensiveIncome);
        /// <summary>
        /// TradeAndOtherPayables and TradeAndOtherReceivables share the prefix "TradeAndOther" and
        /// differ only after it.
        /// </summary>
        internal const string TradeAndOtherPayables = nameof(TradeAndOtherPayables);
        internal const string TradeAndOtherReceivables = nameof(TradeAndOtherReceivables);
    }
}
