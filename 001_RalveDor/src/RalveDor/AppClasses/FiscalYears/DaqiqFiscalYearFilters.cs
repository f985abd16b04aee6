namespace RalveDor.AppClasses.FiscalYears
{
    /// <summary>Written from DaqiqFiscalYearPolicyService: the creator id of fiscal-year rows it opens (the administrator, user 1 in db/schema.sql).</summary>
    public static class DaqiqFiscalYearFilters
    {
        public const int AdminUserId = 1;
    }
}
