namespace RalveDor.Classes
{
    // Column names, rate types and formats named by the settlement voucher screen, whose values were not
    // shipped: each returns its own name.

    public static class ClsExchange
    {
        public const string DocumentRateTypeOfficial = nameof(DocumentRateTypeOfficial);
        public const string InvoiceSettlementRateColumn = nameof(InvoiceSettlementRateColumn);
    }

    public static class ClsCustomer
    {
        public const string OtherAccntINV_InvoiceType = nameof(OtherAccntINV_InvoiceType);
    }

    public static class ClsFinance
    {
        public const string RegsNewMainInvCode = nameof(RegsNewMainInvCode);
    }

    public static class ClsMoneyService
    {
        public const string MoneyDigitString = nameof(MoneyDigitString);
    }
}

namespace RalveDor.Classes
{
    /// <summary>Hidden messages named by the store form: each returns its own name.</summary>
    public static class MelroliaOperationMessages
    {
        public const string DataAdded = nameof(DataAdded);
        public const string DataUpdated = nameof(DataUpdated);
    }

    /// <summary>Hidden tooltips named by the account lookup: each returns its own name.</summary>
    public static class MelroliaAppMessages
    {
        public const string QuickAdd = nameof(QuickAdd);
        public const string SearchResultsHint = nameof(SearchResultsHint);
    }
}
