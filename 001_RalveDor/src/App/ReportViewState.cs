/*
 * Holds a loaded sales snapshot with cost and profit visibility flags and a subtitle.
 */
using RalveDor.AppReports.Operations;

namespace App
{
    internal sealed class ReportViewState
    {
        public SalesAnalyticsSnapshot Snapshot;
        public bool ShowCost;
        public bool ShowProfit;
        public string SubTitle;
    }
}
