namespace RalveDor.AppForms.Items
{
    /// <summary>Unit context of the item card's save (additional unit or not).</summary>
    internal static class MelroliaItemUnitService
    {
        /// <summary>The context as taken at save time: true for an additional unit.</summary>
        internal static bool NormalizeUnitContext(bool isAdditionalUnit) => isAdditionalUnit;
    }
}
