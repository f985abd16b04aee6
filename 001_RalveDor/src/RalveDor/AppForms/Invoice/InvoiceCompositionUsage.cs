/*
 * Plain data record for one component used by an invoice line. It names the parent item unit, the
 * composition and component, the store, the quantity, the waste percentage and the cost, along
 * with line pricing and discount data. It also carries flags that say whether the component moves
 * stock, adds cost, or is operational only.
 */
namespace RalveDor.AppForms.Invoice
{
    public sealed class InvoiceCompositionUsage
    {
        public int DetailID { get; set; }
        public int LineNo { get; set; }
        public int ParentItemUnitID { get; set; }
        public int CompositionID { get; set; }
        public int CompositionType { get; set; }
        public int ComponentItemUnitID { get; set; }
        public int StoreID { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>
        /// Stored as given, with no range check in this class.
        /// </summary>
        public decimal WastePct { get; set; }
        public decimal UnitCost { get; set; }
        public int PricingMode { get; set; }
        public decimal LineDiscountPct { get; set; }
        public decimal LineDiscountValue { get; set; }
        public bool IsFreeComponent { get; set; }
        /// <summary>
        /// The component's own line kind, which can differ from the parent line's kind.
        /// </summary>
        public InvoiceLineKind ComponentLineKind { get; set; }
        public bool AffectsStock { get; set; }
        public bool AffectsCost { get; set; }
        public bool OperationalOnly { get; set; }
        public bool IsRawMaterial { get; set; }
        /// <summary>
        /// Plain int, so callers must choose how to treat 0 as "no account".
        /// </summary>
        public int InventoryAccountID { get; set; }
        public string Notes { get; set; } = string.Empty;
    }
}
