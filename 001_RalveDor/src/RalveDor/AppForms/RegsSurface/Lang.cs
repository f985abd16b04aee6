namespace RalveDor.AppForms.RegsSurface
{
    /// <summary>Arabic/English text pair named by TreeSheetJournalWpfSurface.cs; the program's interface is Arabic, so the Arabic text is shown.</summary>
    internal static class Lang
    {
        internal static string t(string arabic, string english) => arabic;
    }
}
