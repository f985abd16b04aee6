/*
 * Holds the cost drawn from inventory layers: one slice per layer consumed, running totals, the
 * preferred-origin share and any shortfall.
 */
using System.Collections.Generic;

namespace RalveDor.Models
{
    // شريحة تكلفة مستهلكة من طبقة مخزون واحدة.
    public sealed class CostConsumptionSlice
    {
        public long LayerID { get; set; }
        public decimal Qty { get; set; }
        public decimal UnitCost { get; set; }
        public decimal TotalCost { get; set; }
    }

    public sealed class CostConsumptionResult
    {
        public decimal TotalQty { get; set; }
        public decimal TotalCost { get; set; }
        /// <summary>
        /// Average cost per unit; for example, 10 units costing 25 give 2.5, and zero or negative
        /// quantity gives 0 instead of dividing.
        /// </summary>
        public decimal UnitCost => TotalQty > 0 ? TotalCost / TotalQty : 0m;
        public List<CostConsumptionSlice> Slices { get; } = new();
        public decimal QtyFromPreferredOrigin { get; set; }
        public decimal ShortfallQty { get; set; }
        public decimal ShortfallUnitCost { get; set; }
    }
}
