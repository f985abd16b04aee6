namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>Sector nav-group keys of the business-type definitions, as IsSectorGroupVisible tests them.</summary>
    public static class MelroliaSectorPreset
    {
        /// <summary>The pharmacy definition's sector group (MelroliaBusinessTypeService, SectorNavGroups).</summary>
        public const string Pharmacy = "purchase.pharmacy";
    }
}
