namespace RalveDor.AppClasses.Restaurant
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static class MelroliaReceiptPaymentStubText
    {
        public const string CustomerPaidSubtitle = "CustomerPaidSubtitle";
    }
}
