/*
 * Internal bucket keys, each set with nameof so a key's value is its own identifier; for example,
 * CashFlowBucketKeys.Receivable is "Receivable". As const fields, they compile into each use and
 * can label switch cases.
 */
namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by CashFlowStatementService.VoucherWalk.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class CashFlowBucketKeys
    {
        /// <summary>
        /// Root keys end in Roots, so a key and its Roots twin, such as Receivable and
        /// ReceivableRoots, are distinct strings where one is a prefix of the other.
        /// </summary>
        internal const string AccruedExpenseRoots = nameof(AccruedExpenseRoots);
        internal const string AdvancesToVendors = nameof(AdvancesToVendors);
        internal const string CashRoots = nameof(CashRoots);
        internal const string CustReceipts = nameof(CustReceipts);
        internal const string Depreciation = nameof(Depreciation);
        /// <summary>
        /// Fx is the two-character text "Fx", and no other key here starts with it, so an ordinal
        /// prefix test on it matches only this key.
        /// </summary>
        internal const string Fx = nameof(Fx);
        internal const string Inventory = nameof(Inventory);
        internal const string InventoryRoots = nameof(InventoryRoots);
        internal const string Other = nameof(Other);
        internal const string OtherCurrentLiab = nameof(OtherCurrentLiab);
        internal const string OtherCurrentLiabRoots = nameof(OtherCurrentLiabRoots);
        internal const string OtherLiabRoots = nameof(OtherLiabRoots);
        internal const string OtherPayments = nameof(OtherPayments);
        internal const string OtherReceipts = nameof(OtherReceipts);
        internal const string OtherReceivableRoots = nameof(OtherReceivableRoots);
        internal const string Payable = nameof(Payable);
        internal const string PayableRoots = nameof(PayableRoots);
        internal const string PrepaymentRoots = nameof(PrepaymentRoots);
        internal const string Receivable = nameof(Receivable);
        internal const string ReceivableRoots = nameof(ReceivableRoots);
        internal const string SuppPayments = nameof(SuppPayments);
        internal const string TaxPaid = nameof(TaxPaid);
        internal const string TaxPay = nameof(TaxPay);
        internal const string TradePayableRoots = nameof(TradePayableRoots);
        internal const string Wages = nameof(Wages);
    }
}
