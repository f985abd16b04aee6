namespace RalveDor.AppForms.Settings
{
    /// <summary>Icon glyph holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    internal static class FA
    {
        internal const string Close = nameof(Close);
        internal const string Database = nameof(Database);
        internal const string Handshake = nameof(Handshake);
        internal const string Info = nameof(Info);
        internal const string TaxPercent = nameof(TaxPercent);
        internal const string Users = nameof(Users);
    }
}
