namespace RalveDor.AppForms
{
    /// <summary>Static helper that TreeSheetJournalWpfSurface.EditingTools.cs imports with "using static"; its members follow from the calls that file makes.</summary>
    public static class RegsActionLogHelper
    {
    }
}
