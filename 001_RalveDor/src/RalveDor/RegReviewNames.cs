namespace RalveDor
{
    /// <summary>Screen nav name of the tree-sheet journal (the name its surface and RegTypePolicy use).</summary>
    public static class MelroliaScreenKind
    {
        public const string TreeSheetJournal = RegTypePolicy.SourceTreeSheetJournal;
    }

    // Names their callers use whose values were not shipped: each returns its own name.
    public static class SanadPermissionKeys
    {
        public const string JournalHeader = "JournalHeader";
    }
}
