namespace RalveDor.AppClasses.Accounts.Chart
{
    /// <summary>The chart family in force (ChartStandardResolver).</summary>
    public enum ChartStandard
    {
        Legacy,
        Uas2026
    }
}
