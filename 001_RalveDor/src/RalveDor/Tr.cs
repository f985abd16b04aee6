namespace RalveDor
{
    /// <summary>Text in two wordings or by key, written from its callers; no key table was shipped:
    /// of two wordings the first (the program's own language) is kept, a named text returns its name.</summary>
    public static class Tr
    {
        public static string S(string ownLanguage, string english) => ownLanguage;

        // Callers inside RalveDor.* that import RalveDor.AppForms.Forms.Common reach this class first.
        public static string Get(string key, string fallback) => RalveDor.AppForms.Forms.Common.Tr.Get(key, fallback);

        public static string ContentControl_Content_Total => nameof(ContentControl_Content_Total);
        public static string AccountStatementDrill_Title_حركة_الحساب => nameof(AccountStatementDrill_Title_حركة_الحساب);
        public static string RootDisclosureForm_Text_تفكيك => nameof(RootDisclosureForm_Text_تفكيك);
        public static string JournalEntryDrill_Title_سند => nameof(JournalEntryDrill_Title_سند);
        public static string CashFlowReviewDrillTitle => nameof(CashFlowReviewDrillTitle);
    }
}
