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
