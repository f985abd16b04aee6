namespace ItemEditor
{
    /// <summary>Text lookup named by OpeningBalanceControl.Layout.cs: the given text is shown as it is.</summary>
    internal static class L
    {
        internal static string T(string text) => text;
    }
}
