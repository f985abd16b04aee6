namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// The setup message its callers name when a posting role has no account: built from the
    /// caller's own label, role key and screen, no wording invented.
    /// </summary>
    internal static class ProjectSetupMessages
    {
        public static string PostingRuleMissing(string label, string roleKey, string screen) =>
            label + " (" + roleKey + ") - " + screen;
    }
}
