/*
 * Holds the settings for printing a statement of changes in equity: a layout mode and three
 * caption strings set once in the constructor and exposed read-only, with the template and company
 * name passed on to the base request.
 */
using RalveDor.AppReports.Accounts;

namespace RalveDor.AppReports.Builders
{
    public sealed class EquityChangesPrintRequest : StatementPrintRequest
    {
        public EquityChangesPrintRequest(
            StatementPrintTemplate template,
            EquityChangesComparisonService.EquityChangesLayoutMode layoutMode,
            string title,
            string subTitle,
            string officialPeriodCaption,
            string companyName)
            : base(template, companyName)
        {
            // Values are stored as given, and the strings are not checked for null or empty.
            LayoutMode = layoutMode;
            Title = title;
            SubTitle = subTitle;
            OfficialPeriodCaption = officialPeriodCaption;
        }

        public EquityChangesComparisonService.EquityChangesLayoutMode LayoutMode { get; }
        public string Title { get; }
        public string SubTitle { get; }
        public string OfficialPeriodCaption { get; }
    }
}
