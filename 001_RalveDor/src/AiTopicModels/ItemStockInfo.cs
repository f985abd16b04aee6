/*
 * Stock and pricing row for one item unit, carrying both ItemUnitID and its ItemID: codes and
 * names, purchase price and four sale prices, total stock and its value, minimum, maximum and
 * reorder quantities, a per-store breakdown as one string and a currency label.
 */
namespace AiTopicModels
{
    internal sealed class ItemStockInfo
    {
        public int ItemUnitID { get; set; }
        public int ItemID { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string Barcode { get; set; }
        public string AccountCatName { get; set; }
        public string UnitName { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SalePrice1 { get; set; }
        public decimal SalePrice2 { get; set; }
        public decimal SalePrice3 { get; set; }
        public decimal SalePrice4 { get; set; }
        public decimal TotalStock { get; set; }
        public decimal InventoryValue { get; set; }
        public decimal MinQty { get; set; }
        public decimal MaxQty { get; set; }
        public decimal ReorderQty { get; set; }
        public string StoreBreakdown { get; set; }
        public string CurrencyLabel { get; set; }
    }
}
