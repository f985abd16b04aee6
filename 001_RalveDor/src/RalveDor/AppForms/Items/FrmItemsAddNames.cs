namespace RalveDor.AppForms.Items
{
    // Hidden names the item card's pieces use (column names, message texts by number, SQL by name,
    // resource texts by key): none was shipped, so each returns its own name or key.

    public static class clsItemsStores
    {
        public const string _Model_Default = nameof(_Model_Default);
        public const string _Q_Max = nameof(_Q_Max);
        public const string _Q_Min = nameof(_Q_Min);
        public const string _Store_Code = nameof(_Store_Code);
    }

    public static class cUnitCode
    {
        public const string cUnitCodeIDName = nameof(cUnitCodeIDName);
    }

    public static class cUnitID
    {
        public const string cUnitIDName = nameof(cUnitIDName);
    }

    public static class cUnitDelete
    {
        public const string cUnitDeleteCaption = nameof(cUnitDeleteCaption);
    }

    public static class cUnitAutoAllocate
    {
        public const string cGetName = nameof(cGetName);
    }

    public static class cUnitShortcut
    {
        public const string cUnitShortcutLabel = nameof(cUnitShortcutLabel);
    }

    public static class cUnitModel
    {
        public const string cUnitModelLabel = nameof(cUnitModelLabel);
    }

    public static class cStoreID
    {
        public const string MasterName = nameof(MasterName);
    }

    public static class MgtItemUnitColumns
    {
        public const string id = nameof(id);
        public const string nItemID = nameof(nItemID);
    }

    public static class ClsConstants
    {
        public const string Items_AdditionCostPerUnit = nameof(Items_AdditionCostPerUnit);
        public const string Items_ConsumptionPercentage = nameof(Items_ConsumptionPercentage);
    }

    public static class cShared
    {
        public static string GetNumberFormat => nameof(GetNumberFormat);
    }

    public static class MelroliaDbMysql
    {
        public static string AppFontName => nameof(AppFontName);
    }

    /// <summary>Texts by number: each number returns itself.</summary>
    public static class clsMsg_Frmadditem
    {
        public static readonly KeyedTexts value = new KeyedTexts();
    }

    /// <summary>Resource texts by key: each key returns itself.</summary>
    public static class clsMain
    {
        public static readonly KeyedTexts ResourceManager = new KeyedTexts();
    }

    public sealed class KeyedTexts
    {
        public string this[string key] => key;
        public string GetString(string key) => key;
    }

    /// <summary>SQL of the item card's advanced pages, by name (the text was not shipped).</summary>
    public static class clsQryFrmItemsAdd
    {
        public static string CreateAdvancedAccountSettings() => nameof(CreateAdvancedAccountSettings);
        public static string CreateAdvancedComposition() => nameof(CreateAdvancedComposition);
        public static string CreateAdvancedCompositionLine() => nameof(CreateAdvancedCompositionLine);
        public static string DeleteAdvancedAccountSettingsForItem() => nameof(DeleteAdvancedAccountSettingsForItem);
        public static string DeleteAdvancedCompositionLinesForItem() => nameof(DeleteAdvancedCompositionLinesForItem);
        public static string DeleteAdvancedCompositionsForItem() => nameof(DeleteAdvancedCompositionsForItem);
        public static string LoadAdvancedAccountSettingsForUnit() => nameof(LoadAdvancedAccountSettingsForUnit);
        public static string LoadAdvancedCompositionLinesForUnit() => nameof(LoadAdvancedCompositionLinesForUnit);
        public static string LoadAdvancedCompositionsForUnit() => nameof(LoadAdvancedCompositionsForUnit);
    }
}

namespace RalveDor.AppForms.Items
{
    /// <summary>SQL of the serial balancing dropdowns, by name (the text was not shipped).</summary>
    public static class ItemsSmartV2MelroliaSql
    {
        public static string SelectBalancingItemsDropdown() => nameof(SelectBalancingItemsDropdown);
        public static string SelectBalancingStoresDropdown() => nameof(SelectBalancingStoresDropdown);
    }
}

namespace RalveDor.AppForms.Items.DTO
{
    /// <summary>A row of the item-unit composition view; the item card reads its column names by nameof.</summary>
    public sealed class ViewItemsUnitsComposition
    {
        public string UnitName { get; set; }
    }
}
