namespace RalveDor
{
    /// <summary>Texts by key and by name (report guide, quick journal print), written from its callers;
    /// no text table was shipped, so a key returns itself and a named text its name.</summary>
    public static class LocalizationService
    {
        public static string L(string key) => key;

        public static string AccountantApprover => nameof(AccountantApprover);
        public static string Auditor => nameof(Auditor);
        public static string ClsMsgCaption1 => nameof(ClsMsgCaption1);
        public static string ClsMsgJournalEditLoadFailed => nameof(ClsMsgJournalEditLoadFailed);
        public static string ErrorTitle => nameof(ErrorTitle);
        public static string FinancialManager => nameof(FinancialManager);
        public static string JournalCheckPrinter => nameof(JournalCheckPrinter);
        public static string JournalEntryPrintFailed => nameof(JournalEntryPrintFailed);
        public static string JournalLoadEditPrefix => nameof(JournalLoadEditPrefix);
        public static string JournalLoadFlushSuffix => nameof(JournalLoadFlushSuffix);
        public static string JournalPrintHeadless => nameof(JournalPrintHeadless);
        public static string JournalPrintRawSqlSuffix => nameof(JournalPrintRawSqlSuffix);
        public static string JournalWindowEditTitle => nameof(JournalWindowEditTitle);
        public static string JournalWindowNewTitle => nameof(JournalWindowNewTitle);
        public static string Maker => nameof(Maker);
        public static string NotSpecified => nameof(NotSpecified);
    }
}
