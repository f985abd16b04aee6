namespace RalveDor.Classes
{
    // The event kind the held-for-sale service names, whose value was not shipped: it returns its own name.
    public sealed partial class AssetHeldForSaleService
    {
        public static class AssetEvent
        {
            public const string HeldForSale = "HeldForSale";
        }
    }
}
