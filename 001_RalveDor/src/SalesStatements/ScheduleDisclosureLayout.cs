namespace SalesStatements
{
    /// <summary>How a disclosure schedule lays out its table (chosen in ScheduleDisclosureSurface).</summary>
    internal enum ScheduleDisclosureLayout
    {
        SingleAmount,
        Comparison,
        Matrix,
        AssetMovement
    }
}
