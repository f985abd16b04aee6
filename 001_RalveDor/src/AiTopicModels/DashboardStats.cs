/*
 * Counts and totals for a dashboard: accounts, customers, suppliers, items, item units and
 * invoices, plus inventory value, sales, purchases and the latest invoice code and date.
 */
using System;

namespace AiTopicModels
{
    internal sealed class DashboardStats
    {
        public int AccountCount { get; set; }
        public int CustomerCount { get; set; }
        public int SupplierCount { get; set; }
        public int ItemCount { get; set; }
        public int ItemUnitCount { get; set; }
        public int InvoiceCount { get; set; }
        public decimal InventoryValue { get; set; }
        public decimal TotalSales { get; set; }
        public decimal TotalPurchases { get; set; }
        public string LatestInvoiceCode { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value reads as DateTime.MinValue.
        /// </summary>
        public DateTime LatestInvoiceDate { get; set; }
    }
}
