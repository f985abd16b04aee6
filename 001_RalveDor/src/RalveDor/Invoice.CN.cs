/*
 * Invoice.CN is a nested static class of literals matching their identifiers.
 * Invoice.CN.OrderServiceID, for example, yields "OrderServiceID".
 */
namespace RalveDor
{
    public partial class Invoice
    {
        // Detail column names the consolidated concrete billing fills, whose values were not shipped:
        // each returns its own name.
        public static class CN
        {
            public const string OrderServiceID = "OrderServiceID";
            public const string OrderServiceName = "OrderServiceName";
            public const string PriceDiscount = "PriceDiscount";
            /// <summary>
            /// The Store_Inv_ prefixed values carry the whole prefix. PriceDiscount and
            /// Store_Inv_Det_PriceDiscount are therefore two different strings.
            /// </summary>
            public const string Store_Inv_StoreID = "Store_Inv_StoreID";
            public const string Store_Inv_Det_QTYSellbase = "Store_Inv_Det_QTYSellbase";
            public const string Store_Inv_Det_NetTotal = "Store_Inv_Det_NetTotal";
            public const string Store_Inv_Det_IsFixed = "Store_Inv_Det_IsFixed";
            public const string Store_Inv_Det_PriceDiscount = "Store_Inv_Det_PriceDiscount";
            public const string Store_Inv_Det_CarTQTY = "Store_Inv_Det_CarTQTY";
            public const string Store_Inv_Det_CarPrice = "Store_Inv_Det_CarPrice";
            public const string Store_Inv_Det_CarNetTotal = "Store_Inv_Det_CarNetTotal";
            public const string Store_Inv_Det_CarDiscount = "Store_Inv_Det_CarDiscount";
        }
    }
}
