namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by ScheduleDisclosureHelper.MovementSchedules.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class PostingRuleCatalog
    {
        internal const string SubsidiaryOperatingWriteOff = nameof(SubsidiaryOperatingWriteOff);
    }
}
