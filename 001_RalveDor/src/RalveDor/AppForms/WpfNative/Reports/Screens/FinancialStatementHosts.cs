using RalveDor.AppReports.Builders;
using SalesStatements;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// The income statement hosts the classic menu opens; like the balance-sheet pair they differ
    /// only in the flag passed to the surface (comprehensive or summary).
    /// </summary>
    public sealed class FrmIncomeStatementComprehensiveWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey { get { return IncomeStatementSurface.LegacyKey; } }
        protected override string TitleText { get { return IncomeStatementReportBuilder.StatementTitleFor(true); } }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new IncomeStatementSurface(this, permissions, true);
        }
    }

    public sealed class FrmIncomeStatementSummaryWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey { get { return IncomeStatementSurface.LegacyKey; } }
        protected override string TitleText { get { return IncomeStatementReportBuilder.StatementTitleFor(false); } }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new IncomeStatementSurface(this, permissions, false);
        }
    }

    /// <summary>Hosts the statement of changes in equity.</summary>
    public sealed class FrmEquityChangesWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey { get { return typeof(RalveDor.AppReports.Accounts.RptEquityChangesComparison).Name; } }
        /// <summary>Hidden-style title: its own name.</summary>
        protected override string TitleText { get { return nameof(FrmEquityChangesWpfHost); } }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new EquityChangesComparisonReport(this, permissions);
        }
    }
}
