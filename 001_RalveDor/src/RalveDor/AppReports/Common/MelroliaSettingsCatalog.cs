namespace RalveDor.AppReports.Common
{
    /// <summary>Hidden-string holder named by CpaAuditWorkingPaperService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaSettingsCatalog
    {
        internal static class Keys
        {
            internal const string CPA_AUDITOR_FIRM_NAME = nameof(CPA_AUDITOR_FIRM_NAME);
            internal const string CPA_CLIENT_FILE_NO = nameof(CPA_CLIENT_FILE_NO);
            internal const string CPA_COMPANY_COMMERCIAL_REGISTER = nameof(CPA_COMPANY_COMMERCIAL_REGISTER);
            internal const string CPA_COMPANY_TAX_NUMBER = nameof(CPA_COMPANY_TAX_NUMBER);
        }
    }
}
