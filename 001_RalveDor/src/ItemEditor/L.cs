namespace ItemEditor
{
    /// <summary>Text lookup named by OpeningBalanceControl.2.cs: the given text is shown as it is.</summary>
    internal static class L
    {
        internal static string T(string text) => text;
    }
}
