/*
 * Collects mutable report filter state, including the date range, fiscal year, comparison mode,
 * cost center, account and report-specific options, and turns it into a ReportQuery via Build.
 */
using System;
using System.Collections.Generic;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public sealed class ReportQueryBuilder
    {
        public List<int> CostCenterIds { get; set; } = new List<int>();

        public string ReportKey { get; set; }
        public ReportFiscalYear FiscalYear { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }

        public ReportComparisonMode ComparisonMode { get; set; }
        public int? ComparisonFiscalYearId { get; set; }

        public int CostCenterId { get; set; }
        public string CostCenterName { get; set; }
        public bool IncludeChildCenters { get; set; }
        public bool ChildCentersAvailable { get; set; }
        public int AccountId { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }

        // Report-specific toggles / choices.
        public Dictionary<string, bool> Toggles { get; } =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Choices { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> ChoiceCaptions { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Produces the validated ReportQuery.
        public ReportQuery Build()
        {
            // Only a reversed range is rejected. Equal dates pass, so a one-day range such as
            // DateFrom = DateTo is valid.
            if (DateTo < DateFrom)
            {
                throw new InvalidOperationException(Localization2.UiStrings.itL());
            }
            return new ReportQuery(this);
        }
    }
}
