/*
 * Sales totals for one item: quantity, amount and currency label.
 */
namespace AiTopicModels
{
    internal sealed class TopItemSales
    {
        public string ItemName { get; set; }
        public decimal TotalQty { get; set; }
        public decimal TotalSales { get; set; }
        public string CurrencyLabel { get; set; }
    }
}
