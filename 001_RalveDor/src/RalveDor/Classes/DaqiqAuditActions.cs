global using MelroliaAuditActions = RalveDor.Classes.DaqiqAuditActions;

namespace RalveDor.Classes
{
    /// <summary>
    /// Audit action codes that AuditTrailService.Log receives from its callers (DaqiqFiscalYearPolicyService,
    /// SanadPrintService). Written from the callers; each code is its own name.
    /// </summary>
    public static class DaqiqAuditActions
    {
        public const string HistoricalOpen = nameof(HistoricalOpen);
        public const string Print = nameof(Print);
    }
}
