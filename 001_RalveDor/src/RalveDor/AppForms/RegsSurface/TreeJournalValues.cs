namespace RalveDor.AppForms.RegsSurface
{
    /// <summary>Marker names of the tree-sheet's periodic-adjustment engines, named (through nameof) by TreeSheetJournalWpfSurface.Notices.cs.</summary>
    internal static class TreeJournalValues
    {
        internal const string PrdAdjustmentMarker = nameof(PrdAdjustmentMarker);
        internal const string PrdInventoryMarker = nameof(PrdInventoryMarker);
        internal const string PrdProvisionMarker = nameof(PrdProvisionMarker);
        internal const string PrdPreviewMarker = nameof(PrdPreviewMarker);
    }
}
