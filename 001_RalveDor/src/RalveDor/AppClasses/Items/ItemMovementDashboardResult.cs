/*
 * Carries the figures from one item movement dashboard load: the movement table, stock and sales
 * totals, derived unit cost and margin, last-movement timing, image path, measure text and an
 * expiry batch page.
 */
using System;
using System.Data;

namespace RalveDor.AppClasses.Items
{
    public sealed class ItemMovementDashboardResult
    {
        public DataTable Movements { get; set; }
        public decimal CurrentQuantity { get; set; }
        public decimal CurrentUnitCost { get; set; }
        public decimal InventoryValue { get; set; }
        public decimal SoldQuantity { get; set; }
        public decimal SalesValue { get; set; }
        public decimal CostOfSales { get; set; }
        public decimal GrossMargin { get; set; }
        public decimal MarginPercent { get; set; }
        public DateTime? LastMovementDate { get; set; }
        public int? DaysSinceLastMovement { get; set; }
        public string ImagePath { get; set; }
        /// <summary>
        /// Both measure strings start empty rather than null, so they can be displayed even when no
        /// measure data was found.
        /// </summary>
        public string CurrentMeasureShort { get; set; } = string.Empty;
        public string CurrentMeasureText { get; set; } = string.Empty;
        public RalveDor.AppReports.Inventory.ItemExpiryBatchPage Expiry { get; set; }
    }
}
