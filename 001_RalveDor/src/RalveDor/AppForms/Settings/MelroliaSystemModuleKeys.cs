namespace RalveDor.AppForms.Settings
{
    /// <summary>Module keys named by their callers: each key is its own name.</summary>
    internal static class MelroliaSystemModuleKeys
    {
        internal const string Administration = nameof(Administration);
    }
}
