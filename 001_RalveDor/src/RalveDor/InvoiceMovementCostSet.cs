namespace RalveDor
{
    /// <summary>Rounded movement cost in base and document currency (InvoiceMovementCost.Build).</summary>
    public sealed class InvoiceMovementCostSet
    {
        public decimal Quantity;
        public decimal CostBC;
        public decimal TotalCostBC;
        public decimal CostFC;
        public decimal TotalCostFC;
    }

    /// <summary>How foreign amounts are filled when the document is in base currency.</summary>
    public enum InvoiceMovementForeignMode
    {
        MirrorBase,
        ZeroWhenBaseCurrency
    }
}
