/*
 * Holds packaging-item KPI figures: the item count, on-hand quantity and cost value totals, and
 * this month's consumed quantity and cost.
 */
using System.Windows.Forms;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using System.Text.Json;

namespace AiTopicModels
{
    // Metrics for packaging items KPI
    internal sealed class InventorySummary
    {
        /// <summary>
        /// The count is an int; every quantity and cost is a decimal.
        /// </summary>
        public int PackagingItemsCount { get; set; }
        public decimal TotalOnHandQty { get; set; }
        public decimal TotalOnHandCostValue { get; set; }
        public decimal ThisMonthConsumedQty { get; set; }
        public decimal ThisMonthConsumedCost { get; set; }
    }
}
