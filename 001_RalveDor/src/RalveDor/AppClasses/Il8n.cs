namespace RalveDor.AppClasses
{
    /// <summary>Text helper named by DaqiqFiscalYearPolicyService.cs: the given text is shown as it is; Char_Comma returns its own name.</summary>
    internal static class Il8n
    {
        internal static string QuField(string text) => text;
        internal static string Char_Comma() => nameof(Char_Comma);
    }
}
