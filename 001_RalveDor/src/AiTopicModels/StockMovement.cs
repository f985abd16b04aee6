/*
 * One stock movement: date, invoice code, store name, quantity and transaction type label.
 */
using System;

namespace AiTopicModels
{
    internal sealed class StockMovement
    {
        public DateTime MoveDate { get; set; }
        public string InvoiceCode { get; set; }
        public string StoreName { get; set; }
        public decimal Qty { get; set; }
        public string TransTypeLabel { get; set; }
    }
}
