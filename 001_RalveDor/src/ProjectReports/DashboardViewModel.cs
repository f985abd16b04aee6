/*
 * Holds dashboard report data in public fields: a financial snapshot plus KPI and statement row
 * lists.
 */
namespace ProjectReports {
    internal sealed class DashboardViewModel {
        /// <summary>
        /// Stays null until assigned.
        /// </summary>
        public RalveDor.Classes.DashboardFinancialSnapshot Snapshot;
        /// <summary>
        /// Starts empty, so rows can be added without a null check.
        /// </summary>
        public System.Collections.Generic.List<RalveDor.Classes.DashboardKpiRow> Kpis = new System.Collections.Generic.List<RalveDor.Classes.DashboardKpiRow>();
        public System.Collections.Generic.List<RalveDor.AppForms.WpfNative.Reports.StatementRow> Rows = new System.Collections.Generic.List<RalveDor.AppForms.WpfNative.Reports.StatementRow>();

        /// <summary>
        /// Empty; the field initializers create both lists.
        /// </summary>
        public DashboardViewModel() {
        }
    }
}
