/*
 * Aggregated sales: invoice count, sales, paid and remaining totals, and the last invoice code and
 * date.
 */
using System;

namespace AiTopicModels
{
    internal sealed class SalesSummary
    {
        public int InvoiceCount { get; set; }
        public decimal TotalSales { get; set; }
        public decimal TotalPaid { get; set; }
        public decimal TotalRemaining { get; set; }
        public string LastInvoiceCode { get; set; }
        public DateTime LastInvoiceDate { get; set; }
    }
}
