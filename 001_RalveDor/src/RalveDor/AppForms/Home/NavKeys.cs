/*
 * Defines navigation keys as string constants whose values equal their own identifiers, so
 * renaming a member also changes the string every caller compares or passes.
 */
namespace RalveDor.AppForms.Home
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class NavKeys
    {
        /// <summary>
        /// Being const, each value is copied into referencing code at compile time.
        /// </summary>
        public const string AssetClasses = nameof(AssetClasses);
        public const string AssetEvents = nameof(AssetEvents);
        public const string AssetImpairment = nameof(AssetImpairment);
        public const string AssetReconciliation = nameof(AssetReconciliation);
        public const string AssetRegister = nameof(AssetRegister);
        public const string DepreciationForecast = nameof(DepreciationForecast);
        public const string WaReInventoryFreshFood = nameof(WaReInventoryFreshFood);
        public const string WaReInventoryFuel = nameof(WaReInventoryFuel);
        public const string WaReInventoryWarehouse = nameof(WaReInventoryWarehouse);
    }
}
