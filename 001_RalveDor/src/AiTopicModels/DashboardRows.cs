using System;

namespace AiTopicModels
{
    /// <summary>One customer or supplier account with its invoice count, total and last invoice date.</summary>
    internal sealed class AccountActivityRow
    {
        public int AccountID { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public int InvoiceCount { get; set; }
        public decimal TotalAmount { get; set; }
        public DateTime? LastInvoiceDate { get; set; }
    }

    /// <summary>Stock held in one store: item count, quantity and value.</summary>
    internal sealed class StockSummaryRow
    {
        public int StoreID { get; set; }
        public string StoreName { get; set; }
        public int ItemCount { get; set; }
        public decimal TotalQty { get; set; }
        public decimal InventoryValue { get; set; }
    }

    /// <summary>One item's quantity on hand, value and last sale date.</summary>
    internal sealed class ItemStockRow
    {
        public string ItemName { get; set; }
        public decimal CurrentQty { get; set; }
        public decimal InventoryValue { get; set; }
        public DateTime? LastSaleDate { get; set; }
    }

    /// <summary>A currency with its rate to the base currency.</summary>
    internal sealed class CurrencyRate
    {
        public int CurrencyID { get; set; }
        public string CurrencyCode { get; set; }
        public string CurrencyName { get; set; }
        public decimal RateToBase { get; set; }
        public bool IsBase { get; set; }
        public bool IsActive { get; set; }
    }
}
