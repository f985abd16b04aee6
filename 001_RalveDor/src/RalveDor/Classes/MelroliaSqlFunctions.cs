namespace RalveDor.Classes
{
    /// <summary>SQL fragment catalog named by FrmHomeWelcome (hidden-style: its text is not in the repository, a member returns its own name).</summary>
    public static class MelroliaSqlFunctions
    {
        public static string TrimOrEmpty(string column) => nameof(TrimOrEmpty);
    }
}
