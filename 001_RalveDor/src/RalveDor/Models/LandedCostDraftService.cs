/*
 * Data holders for previewing how an extra charge is spread across stock lines. Each line records
 * its quantity, current value and share, split into an inventory part and a cost-of-goods part.
 * The preview collects the lines and totals those parts.
 */
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.Models
{
    /// <summary>
    /// سطر في معاينة توزيع التكلفة الإضافية.
    /// </summary>
    public sealed class LandedCostLine
    {
        public long TransId { get; set; }
        public int ItemUnitId { get; set; }
        public int StoreId { get; set; }
        public string ItemDisplay { get; set; }
        public decimal Quantity { get; set; }
        public decimal CurrentValue { get; set; }
        public decimal Share { get; set; }
        public decimal InventoryPart { get; set; }
        public decimal CogsPart { get; set; }
    }

    /// <summary>
    /// النتيجة الكاملة لمعاينة التكلفة الإضافية.
    /// </summary>
    public sealed class LandedCostPreview
    {
        /// <summary>
        /// Posting is allowed only when there is no block reason and at least one line.
        /// </summary>
        public bool CanPost => string.IsNullOrEmpty(BlockReason) && Lines.Count > 0;
        public string BlockReason { get; set; }
        public string InvoiceCode { get; set; }
        public decimal Charge { get; set; }
        public List<LandedCostLine> Lines { get; } = new List<LandedCostLine>();
        /// <summary>
        /// The totals are summed from Lines on every read, so they always reflect the current list.
        /// </summary>
        public decimal TotalInventory => Lines.Sum(line => line.InventoryPart);
        public decimal TotalCogs => Lines.Sum(line => line.CogsPart);
    }
}
