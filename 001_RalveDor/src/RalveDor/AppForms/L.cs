namespace RalveDor.AppForms
{
    /// <summary>Interface text given in Arabic at the call site; the program's interface is Arabic, so it is shown as written.</summary>
    internal static class L
    {
        public static string s(string arabic) => arabic;
    }
}
