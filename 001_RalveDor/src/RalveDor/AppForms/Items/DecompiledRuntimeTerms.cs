namespace RalveDor.AppForms.Items
{
    /// <summary>Column and field names of the quick journal entry; a name is used as written.</summary>
    internal static class DecompiledRuntimeTerms
    {
        public static string GetActiveString(string name) => name;
    }
}
