/*
 * A mutable bag of settings with no logic or validation; every string property starts null and
 * both flags start false.
 */
namespace RalveDor.AppClasses.TreeJournal
{
    public sealed class TreeJournalTemplateOptions
    {
        public string OutputPath { get; set; }
        public string CompanyName { get; set; }
        public string FiscalYearText { get; set; }
        public string CurrencyName { get; set; }
        public bool LeafAccountsOnly { get; set; }
        public bool IncludeCurrentBalances { get; set; }
    }
}
