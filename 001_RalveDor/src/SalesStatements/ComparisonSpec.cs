/*
 * Carries one resolved comparison as four values that the constructor sets once and private-setter
 * properties expose. IncomeStatementHelpers.ResolveComparison builds it, and
 * ResolveComparisonResolution reads it.
 */
using System;
using RalveDor.AppForms.WpfNative.Reports;

namespace SalesStatements
{
    /// <summary>The comparison a statement runs with: the prior fiscal year and date, or none.</summary>
    internal sealed class ComparisonSpec
    {
        /// <summary>
        /// Shared instance with every value null and Disabled true; ResolveComparisonResolution
        /// turns it into ReportComparisonResolution.Disabled().
        /// </summary>
        public static readonly ComparisonSpec NoComparison = new ComparisonSpec(null, null, null, true);

        public ComparisonSpec(int? previousFiscalYearId, DateTime? previousAsOf, ReportFiscalYear previousYear, bool disabled)
        {
            PreviousFiscalYearId = previousFiscalYearId;
            PreviousAsOf = previousAsOf;
            PreviousYear = previousYear;
            Disabled = disabled;
        }

        public int? PreviousFiscalYearId { get; private set; }
        public DateTime? PreviousAsOf { get; private set; }
        public ReportFiscalYear PreviousYear { get; private set; }
        public bool Disabled { get; private set; }
    }
}
