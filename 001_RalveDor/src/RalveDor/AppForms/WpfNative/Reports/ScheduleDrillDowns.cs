/*
 * Defines two drill targets. ScheduleDisclosureDrill is a schedule disclosure at a given date with
 * an optional prior-period comparison, and NavScreenDrill names a navigation screen. Each supplies
 * Kind, PermissionKey, Title and its identifying values through Parameters, and DrillDownService
 * picks a handler by the concrete type.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RalveDor.AppForms.Accounts;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Permission;
using RalveDor.Permission.Services;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public sealed class ScheduleDisclosureDrill : DrillTarget
    {
        public ScheduleDisclosureDrill(
            string definitionCode,
            string displayName,
            int fiscalYearId,
            int? previousFiscalYearId,
            DateTime asOf,
            DateTime? previousAsOf,
            bool useManualPrevious,
            int costCenterId = 0)
        {
            // Null strings are normalized to empty, so Title and Parameters never see null.
            DefinitionCode = definitionCode ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            FiscalYearId = fiscalYearId;
            PreviousFiscalYearId = previousFiscalYearId;
            // Time of day is dropped, so two targets for the same day carry identical dates.
            AsOf = asOf.Date;
            PreviousAsOf = previousAsOf?.Date;
            UseManualPrevious = useManualPrevious;
            // Defaults to 0 when the caller omits a cost center.
            CostCenterId = costCenterId;
        }

        public string DefinitionCode { get; }
        public string DisplayName { get; }
        public int FiscalYearId { get; }
        public int? PreviousFiscalYearId { get; }
        public DateTime AsOf { get; }
        public DateTime? PreviousAsOf { get; }
        public bool UseManualPrevious { get; }
        public int CostCenterId { get; }

        public static ScheduleDisclosureDrill FromQuery(
            ReportQuery query,
            ReportComparisonResolution comparison,
            string definitionCode,
            string displayName)
        {
            if (query == null)
                throw new ArgumentNullException(nameof(query));

            // A null comparison is treated as disabled.
            ReportComparisonResolution r = comparison ?? ReportComparisonResolution.Disabled();
            // Without a comparison, both previous values become null even if the resolution holds
            // them. UseManual is passed through either way.
            return new ScheduleDisclosureDrill(
                definitionCode,
                displayName,
                query.FiscalYearId,
                r.HasComparison ? r.PreviousFiscalYearId : (int?)null,
                query.AsOf,
                r.HasComparison ? r.PreviousAsOf : (DateTime?)null,
                r.UseManual,
                query.CostCenterId);
        }

        /// <summary>
        /// Kind also appears in the log keys DrillDownService writes on failure.
        /// </summary>
        public override string Kind => "schedule-disclosure";
        /// <summary>
        /// Every schedule uses the same schedules-report permission key, whatever its code.
        /// </summary>
        public override string PermissionKey => RptSchedulesPermissionKeys.Report;
        /// <summary>
        /// Example: a blank DisplayName with code "X" gives the prefix followed by "X".
        /// </summary>
        public override string Title =>
            !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : "تفاصيل الجدول " + DefinitionCode;

        protected override IEnumerable<KeyValuePair<string, string>> Parameters()
        {
            // Seven named values are yielded, including nulls for an absent comparison.
            yield return BuildParameter("scheduleCode", DefinitionCode);
            yield return BuildParameter("fiscalYearId", FiscalYearId);
            yield return BuildParameter("previousFiscalYearId", PreviousFiscalYearId);
            yield return BuildParameter("asOf", AsOf);
            yield return BuildParameter("previousAsOf", PreviousAsOf);
            yield return BuildParameter("useManual", UseManualPrevious);
            yield return BuildParameter("costCenterId", CostCenterId);
        }
    }

    /// <summary>
    /// Routed to NavScreenDrillHandler, which builds the screen from NavName.
    /// </summary>
    public sealed class NavScreenDrill : DrillTarget
    {
        public NavScreenDrill(string navName, string permissionKey, string title)
        {
            NavName = navName ?? string.Empty;
            // An empty permission key makes NavScreenDrillHandler skip the permission check.
            ScreenPermissionKey = permissionKey ?? string.Empty;
            ScreenTitle = title ?? string.Empty;
        }

        public string NavName { get; }
        public string ScreenPermissionKey { get; }
        public string ScreenTitle { get; }

        public override string Kind => "nav-screen";
        public override string PermissionKey => ScreenPermissionKey;
        public override string Title => ScreenTitle;

        protected override IEnumerable<KeyValuePair<string, string>> Parameters()
        {
            // Only NavName is yielded. The permission key and title are not among the parameters.
            yield return BuildParameter("navName", NavName);
        }
    }
}
