namespace RalveDor.AppForms.WpfNative
{
    /// <summary>Column format names the grids pass, whose values were not shipped: each names itself.</summary>
    public static class MelroliaColumnMetadata
    {
        public const string DescriptionText = nameof(DescriptionText);
    }
}
