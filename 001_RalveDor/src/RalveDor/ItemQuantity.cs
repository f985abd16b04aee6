/// <summary>A requested quantity per item unit, as InventoryMovements groups the lines to check stock.</summary>
public sealed class ItemQuantity<TUnit, TQty>
{
    public ItemQuantity(TUnit itemUnitId, TQty qty)
    {
        ItemUnitID = itemUnitId;
        Qty = qty;
    }

    public TUnit ItemUnitID { get; }
    public TQty Qty { get; }

    public override string ToString() => ItemUnitID + ": " + Qty;
}
