namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>The product gallery screen as the business-type visibility check names it.</summary>
    internal static class ProductGalleryGate
    {
        internal const string FormName = nameof(ProductGalleryGate);
    }

    /// <summary>The database-preparation settings screen as the business-type visibility check names it.</summary>
    internal static class SettingsUisDatabasePreparationGate
    {
        internal const string FormName = nameof(SettingsUisDatabasePreparationGate);
    }
}
