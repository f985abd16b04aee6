/*
 * Holds inputs shared by the dashboard views: permission flags for profit, cost and detail data,
 * and a context that bundles the analysis request, its summary and the amount format.
 */
using RalveDor.Classes;
using RalveDor.AppForms.WpfNative.Reports;

namespace AiTopicModels
{
    internal sealed class DashboardPermissions
    {
        public DashboardPermissions(bool profit, bool cost, bool details)
        {
            CanViewProfit = profit;
            CanViewCost = cost;
            CanViewDetails = details;
        }

        public bool CanViewProfit { get; private set; }
        public bool CanViewCost { get; private set; }
        public bool CanViewDetails { get; private set; }

        /// <summary>
        /// True when every required capability is held. For example, requiresProfit true with
        /// CanViewProfit false gives false, and requiring nothing gives true. CanViewDetails plays
        /// no part here.
        /// </summary>
        public bool Permits(bool requiresProfit, bool requiresCost)
        {
            return (CanViewProfit || !requiresProfit) && (CanViewCost || !requiresCost);
        }
    }
}
namespace AiTopicModels
{
    internal sealed class DashboardContext
    {
        public DashboardContext(DashboardAnalysisRequest request, DashboardAnalysisSummary summary, ReportAmountFormat format)
        {
            Request = request;
            Summary = summary;
            // A null format is replaced with the result of ReportAmountFormat.FromDecimals(2,
            // true, true).
            Format = format ?? ReportAmountFormat.FromDecimals(2, true, true);
        }

        public DashboardAnalysisRequest Request { get; private set; }
        public DashboardAnalysisSummary Summary { get; private set; }
        public ReportAmountFormat Format { get; private set; }
    }
}
