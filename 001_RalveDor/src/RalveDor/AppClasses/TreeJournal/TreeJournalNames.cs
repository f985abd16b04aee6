namespace RalveDor.AppClasses.TreeJournal
{
    // Names the tree-sheet journal uses whose values were not shipped: each returns its own name.
    public static class RealTimeHub
    {
        public const string CurrentBusinessType = "CurrentBusinessType";
    }
}
