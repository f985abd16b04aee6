namespace RalveDor.Models.MelroliaModels
{
    /// <summary>Constants that TreeSheetJournalWpfSurface.EditingTools.cs imports with "using static"; its members follow from the calls that file makes.</summary>
    public static class LogConstants
    {
    }
}
