namespace RalveDor.Classes
{
    /// <summary>SQL that CompanyInfo runs before adding a company (written from that caller).</summary>
    public static class MultiCurrencyHardening
    {
        public const string FirstCompanyIdSql = "SELECT CompanyID FROM company ORDER BY CompanyID LIMIT 1";
    }
}
