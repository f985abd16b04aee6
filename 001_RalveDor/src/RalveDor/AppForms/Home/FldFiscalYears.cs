namespace RalveDor.AppForms.Home
{
    /// <summary>Column names of the fiscal-year rows that FrmDisclosureCatalog reads.</summary>
    public static class FldFiscalYears
    {
        public const string end_date = nameof(end_date);
        public const string fiscal_year_id = nameof(fiscal_year_id);
        public const string title = nameof(title);
    }
}
