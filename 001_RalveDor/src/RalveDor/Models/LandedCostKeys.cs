namespace RalveDor.Models
{
    /// <summary>Grouping key (item unit, store) of the landed-cost lines; equal when both parts are equal.</summary>
    public readonly struct ItemStoreKey<TUnit, TStore>
    {
        public ItemStoreKey(TUnit itemUnitId, TStore storeId)
        {
            ItemUnitId = itemUnitId;
            StoreId = storeId;
        }

        public TUnit ItemUnitId { get; }
        public TStore StoreId { get; }
    }

    /// <summary>Grouping key (unit, store) of the stock layers a landed cost is spread over.</summary>
    public readonly struct StockLayerKey<TUnit, TStore>
    {
        public StockLayerKey(TUnit unitId, TStore storeId)
        {
            UnitId = unitId;
            StoreId = storeId;
        }

        public TUnit UnitId { get; }
        public TStore StoreId { get; }
    }
}
