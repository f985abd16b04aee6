/*
 * Hosts the project spend breakdown report and defines the data holder for its results. The host
 * creates a ProjectSpendBreakdownReport surface. ShowProject sends a center id straight to that
 * surface when it exists; otherwise it parks the id in PendingCostCenterStore under the same afO()
 * key the host uses as its legacy permission key.
 */
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Input;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppForms.WpfNative.Reports.Screens;
using RalveDor.AppReports.Projects;
using RalveDor.Classes;
using ProjectReports;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmProjectSpendBreakdownWpfHost : DaqiqReportHost, IProjectScopedReportHost
    {
        public const string Key = "RptProjectSpendBreakdown";
        public const string NavName = "navBarItemProjectSpendBreakdown";
        protected override string LegacyPermissionKey => Localization2.UiStrings.afO();
        protected override string TitleText => Localization2.UiStrings.afo();
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions) => new ProjectSpendBreakdownReport(this, permissions);

        public void ShowProject(int centerId)
        {
            // The surface may not exist yet when this is called, which is why the id falls back to
            // the pending store.
            if (Surface is ProjectSpendBreakdownReport report)
            {
                report.LoadCenterAsync(centerId);
                return;
            }

            PendingCostCenterStore.Store(Localization2.UiStrings.afO(), centerId);
        }
    }

}
namespace ProjectReports
{
    using System.Runtime.CompilerServices;

    internal sealed class ProjectSpendBreakdownData
    {
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public readonly List<StatementRow> Summaries = new List<StatementRow>();
        public ProjectSpendBreakdown Data;
        public DataTable PrintTable;
        /// <summary>
        /// Results start with a two-decimal amount format and an empty validation state until a
        /// load sets them.
        /// </summary>
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
        public ReportValidationState Validation = ReportValidationState.Empty;
    }

}
