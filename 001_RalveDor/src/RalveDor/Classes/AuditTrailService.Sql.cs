namespace RalveDor.Classes
{
    public sealed partial class AuditTrailService
    {
        /// <summary>The audit row Log writes (written from Log's parameters; the table is audit_trail, as the mode-lock screen names it).</summary>
        private const string SqlInsert =
            "INSERT INTO audit_trail (ActionCode, EntityName, EntityRef, FiscalYearID, CostCenterID, UserID, Details) VALUES (@A, @E, @R, @FY, @CC, @U, @D);";
    }
}
