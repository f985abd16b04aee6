/*
 * Holds the settings for printing an income statement: the template and company name go to the
 * base request, while this class keeps the comprehensive flag, subtitle and period captions, all
 * fixed at construction.
 */
namespace RalveDor.AppReports.Builders
{
    public sealed class IncomeStatementPrintRequest : StatementPrintRequest
    {
        public IncomeStatementPrintRequest(
            StatementPrintTemplate template,
            bool comprehensiveMode,
            string subTitle,
            string officialPeriodCaption,
            string currentYearCaption,
            string previousYearCaption,
            string companyName) : base(template, companyName)
        {
            ComprehensiveMode = comprehensiveMode;
            SubTitle = subTitle;
            OfficialPeriodCaption = officialPeriodCaption;
            CurrentYearCaption = currentYearCaption;
            PreviousYearCaption = previousYearCaption;
        }

        public bool ComprehensiveMode { get; }
        public string SubTitle { get; }
        public string OfficialPeriodCaption { get; }
        public string CurrentYearCaption { get; }
        public string PreviousYearCaption { get; }
        /// <summary>
        /// The title is computed on each read rather than stored, so it always follows
        /// ComprehensiveMode through the builder's StatementTitleFor.
        /// </summary>
        public string StatementTitle => IncomeStatementReportBuilder.StatementTitleFor(ComprehensiveMode);
    }
}
