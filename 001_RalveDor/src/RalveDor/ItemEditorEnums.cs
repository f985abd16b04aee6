namespace RalveDor
{
    /// <summary>Stock condition filter of the item catalog (ItemCatalogReadService); -1 is "no filter".</summary>
    public enum ItemCatalogStockFilter
    {
        All = -1,
        Available = 0,
        OutOfStock = 1,
        LowStock = 2,
        NearExpiry = 3,
        LowOrOutOfStock = 4
    }

    /// <summary>Composition kind stored in the composition Mode column (0 recipe, 1 kit, 2 menu component).</summary>
    public enum ItemCompositionMode
    {
        None = -1,
        Recipe = 0,
        Kit = 1,
        Bundle = 1,
        MenuComponent = 2,
        /// <summary>The item editor's name for mode 2.</summary>
        Variant = MenuComponent
    }

    /// <summary>Edit state of an item editor child row.</summary>
    public enum ItemEditRowState
    {
        Unchanged,
        Added,
        Modified,
        Deleted
    }

    /// <summary>Severity of an item validation issue.</summary>
    public enum ItemValidationSeverity
    {
        Warning,
        Error
    }

    /// <summary>Item type as the save validator reads it; the numbers are the Item.ITEM_TYPE_* codes (stock 0, service 1, recipe 2, raw material 3).</summary>
    public enum ItemType
    {
        Stockable = 0,
        Service = 1,
        Assembly = 2,
        Raw = 3,
        Services = Service
    }
}
