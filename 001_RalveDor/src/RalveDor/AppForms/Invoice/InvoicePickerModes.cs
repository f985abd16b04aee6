namespace RalveDor.AppForms.Invoice
{
    public enum InvoiceBatchPickerMode
    {
        SaleAllocate = 0,
        PurchaseReceive = 1
    }

    public enum InvoicePickerSelectionMode
    {
        Normal = 0,
        Bundle = 1,
        Recipe = 2,
        // Modes the posting code passes; ResolveLineKind treats each of them like Normal.
        Direct = 3,
        MainUnitConversion = 4,
        Sales = 5,
        Purchase = 6,
        Service = 7,
        Consumable = 8
    }

    public enum InvoiceSerialPickerMode
    {
        /// <summary>
        /// There is no zero member here, unlike the other two picker enums.
        /// </summary>
        Receive = 1,
        Issue = 2
    }
}
