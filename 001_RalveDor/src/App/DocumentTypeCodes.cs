/*
 * Names the integer codes 0 to 7 for document kinds as plain int constants rather than an enum.
 */
namespace App
{
    internal static class DocumentTypeCodes
    {
        public const int Purchase = 0;
        public const int Sale = 1;
        public const int PurchaseReturn = 2;
        public const int SaleReturn = 3;
        public const int OpeningStock = 4;
        public const int StockIssue = 5;
        public const int ConsumablePurchase = 6;
        public const int ServiceSale = 7;
    }
}
