/*
 * Builds a fixed catalog of help records for the application's reports and offers two ways to read
 * it. Each record pairs a report key with a title, a category, a short description, guidance on
 * when to use the report, a note for the owner, and sometimes a set of tags. All of this text
 * comes from UiStrings calls made once, when the static dictionary is first initialized. Get looks
 * up a single record by key. GetByCategory filters the same dictionary by category and sorts the
 * matches by title. Neither method writes to the catalog, so the dictionary built here is the only
 * state they share.
 */
using System.Collections.Generic;
using System.Linq;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Models
{
    /// <summary>
    /// فهرست ملاحظات/معاني خانات كل تقرير.
    /// </summary>
    public static class ReportHelpCatalog
    {
        /// <summary>
        /// The collection initializer adds each entry through Dictionary.Add when the class is
        /// first touched. If two UiStrings key methods return equal strings, or one returns null,
        /// Add throws. That aborts type initialization, and every later use of ReportHelpCatalog
        /// then fails with a TypeInitializationException. Keys use the default string comparer, so
        /// matching is ordinal and case-sensitive. Each entry sets its Key property from the same
        /// UiStrings method as its dictionary key. Entries without a Tags initializer keep whatever
        /// default ReportHelpInfo gives. Tag methods are often shared across reports, such as
        /// ProjectsTag, so one tag string can group several reports. readonly stops the field from
        /// being reassigned, but the dictionary itself stays mutable.
        /// </summary>
        public static readonly Dictionary<string, ReportHelpInfo> Items = new Dictionary<string, ReportHelpInfo>
        {
            {
                UiStrings.DashboardKey(), new ReportHelpInfo
                {
                    Key = UiStrings.DashboardKey(),
                    Title = UiStrings.DashboardTitle(),
                    Category = ReportCategory.Analytical,
                    ShortDescription = UiStrings.DashboardDescription(),
                    WhenToUse = UiStrings.DashboardWhenToUse(),
                    ForOwner = UiStrings.DashboardForOwner(),
                }
            },
            {
                UiStrings.HealthKey(), new ReportHelpInfo
                {
                    Key = UiStrings.HealthKey(),
                    Title = UiStrings.HealthTitle(),
                    Category = ReportCategory.Analytical,
                    ShortDescription = UiStrings.HealthDescription(),
                    WhenToUse = UiStrings.HealthWhenToUse(),
                    ForOwner = UiStrings.HealthForOwner(),
                }
            },
            {
                UiStrings.AgendaKey(), new ReportHelpInfo
                {
                    Key = UiStrings.AgendaKey(),
                    Title = UiStrings.AgendaTitle(),
                    Category = ReportCategory.Analytical,
                    ShortDescription = UiStrings.AgendaDescription(),
                    WhenToUse = UiStrings.AgendaWhenToUse(),
                    ForOwner = UiStrings.AgendaForOwner(),
                }
            },
            {
                UiStrings.LedgerKey(), new ReportHelpInfo
                {
                    Key = UiStrings.LedgerKey(),
                    Title = UiStrings.LedgerTitle(),
                    Category = ReportCategory.Accounts,
                    ShortDescription = UiStrings.LedgerDescription(),
                    WhenToUse = UiStrings.LedgerWhenToUse(),
                    ForOwner = UiStrings.LedgerForOwner(),
                }
            },
            {
                UiStrings.TrialBalanceKey(), new ReportHelpInfo
                {
                    Key = UiStrings.TrialBalanceKey(),
                    Title = UiStrings.TrialBalanceTitle(),
                    Category = ReportCategory.Accounts,
                    ShortDescription = UiStrings.TrialBalanceDescription(),
                    WhenToUse = UiStrings.TrialBalanceWhenToUse(),
                    ForOwner = UiStrings.TrialBalanceForOwner(),
                }
            },
            {
                UiStrings.IncomeStatementKey(), new ReportHelpInfo
                {
                    Key = UiStrings.IncomeStatementKey(),
                    Title = UiStrings.IncomeStatementTitle(),
                    Category = ReportCategory.Accounts,
                    ShortDescription = UiStrings.IncomeStatementDescription(),
                    WhenToUse = UiStrings.IncomeStatementWhenToUse(),
                    ForOwner = UiStrings.IncomeStatementForOwner(),
                }
            },
            {
                UiStrings.BalanceSheetKey(), new ReportHelpInfo
                {
                    Key = UiStrings.BalanceSheetKey(),
                    Title = UiStrings.BalanceSheetTitle(),
                    Category = ReportCategory.Accounts,
                    ShortDescription = UiStrings.BalanceSheetDescription(),
                    WhenToUse = UiStrings.BalanceSheetWhenToUse(),
                    ForOwner = UiStrings.BalanceSheetForOwner(),
                }
            },
            {
                UiStrings.SiteProfitKey(), new ReportHelpInfo
                {
                    Key = UiStrings.SiteProfitKey(),
                    Title = UiStrings.SiteProfitTitle(),
                    Category = ReportCategory.Accounts,
                    ShortDescription = UiStrings.SiteProfitDescription(),
                    WhenToUse = UiStrings.SiteProfitWhenToUse(),
                    ForOwner = UiStrings.SiteProfitForOwner(),
                }
            },
            {
                UiStrings.TransactionCardKey(), new ReportHelpInfo
                {
                    Key = UiStrings.TransactionCardKey(),
                    Title = UiStrings.TransactionCardTitle(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.TransactionCardDescription(),
                    WhenToUse = UiStrings.TransactionCardWhenToUse(),
                    ForOwner = UiStrings.TransactionCardForOwner(),
                }
            },
            {
                UiStrings.SiteCostBreakdownKey(), new ReportHelpInfo
                {
                    Key = UiStrings.SiteCostBreakdownKey(),
                    Title = UiStrings.SiteCostBreakdownTitle(),
                    Category = ReportCategory.Accounts,
                    ShortDescription = UiStrings.SiteCostBreakdownDescription(),
                    WhenToUse = UiStrings.SiteCostBreakdownWhenToUse(),
                    ForOwner = UiStrings.SiteCostBreakdownForOwner(),
                }
            },
            {
                UiStrings.ComparativeIncomeKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ComparativeIncomeKey(),
                    Title = UiStrings.ComparativeIncomeTitle(),
                    Category = ReportCategory.Accounts,
                    ShortDescription = UiStrings.ComparativeIncomeDescription(),
                    WhenToUse = UiStrings.ComparativeIncomeWhenToUse(),
                    ForOwner = UiStrings.ComparativeIncomeForOwner(),
                }
            },
            {
                UiStrings.CashflowKey(), new ReportHelpInfo
                {
                    Key = UiStrings.CashflowKey(),
                    Title = UiStrings.CashflowTitle(),
                    Category = ReportCategory.Accounts,
                    ShortDescription = UiStrings.CashflowDescription(),
                    WhenToUse = UiStrings.CashflowWhenToUse(),
                    ForOwner = UiStrings.CashflowForOwner(),
                }
            },
            {
                UiStrings.CashflowMonthlyMatrixKey(), new ReportHelpInfo
                {
                    Key = UiStrings.CashflowMonthlyMatrixKey(),
                    Title = UiStrings.CashflowMonthlyMatrixTitle(),
                    Category = ReportCategory.Accounts,
                    ShortDescription = UiStrings.CashflowMonthlyMatrixDescription(),
                    WhenToUse = UiStrings.CashflowMonthlyMatrixWhenToUse(),
                    ForOwner = UiStrings.CashflowMonthlyMatrixForOwner(),
                }
            },
            {
                UiStrings.TreasuryKey(), new ReportHelpInfo
                {
                    Key = UiStrings.TreasuryKey(),
                    Title = UiStrings.TreasuryTitle(),
                    Category = ReportCategory.Accounts,
                    ShortDescription = UiStrings.TreasuryDescription(),
                    WhenToUse = UiStrings.TreasuryWhenToUse(),
                    ForOwner = UiStrings.TreasuryForOwner(),
                }
            },
            {
                UiStrings.InvestorsReportKey(), new ReportHelpInfo
                {
                    Key = UiStrings.InvestorsReportKey(),
                    Title = UiStrings.InvestorsReportTitle(),
                    Category = ReportCategory.Accounts,
                    ShortDescription = UiStrings.InvestorsReportDescription(),
                    WhenToUse = UiStrings.InvestorsReportWhenToUse(),
                    ForOwner = UiStrings.InvestorsReportForOwner(),
                }
            },
            {
                UiStrings.ProjectConsolidatedKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ProjectConsolidatedKey(),
                    Title = UiStrings.ProjectConsolidatedTitle(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProjectConsolidatedDescription(),
                    WhenToUse = UiStrings.ProjectConsolidatedWhenToUse(),
                    ForOwner = UiStrings.ProjectConsolidatedForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.ProjectConsolidatedTag2(), UiStrings.ProjectConsolidatedTag3(), UiStrings.ProjectConsolidatedTag4() },
                }
            },
            {
                UiStrings.ProgressKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ProgressKey(),
                    Title = UiStrings.ProgressTitle(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProgressDescription(),
                    WhenToUse = UiStrings.ProgressWhenToUse(),
                    ForOwner = UiStrings.ProgressForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.ProgressTag2(), UiStrings.ProgressTag3(), UiStrings.ProgressTag4() },
                }
            },
            {
                UiStrings.ProgressExtKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ProgressExtKey(),
                    Title = UiStrings.ProgressExtTitle(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProgressExtDescription(),
                    WhenToUse = UiStrings.ProgressExtWhenToUse(),
                    ForOwner = UiStrings.ProgressExtForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.ProgressExtTag2(), UiStrings.ProgressExtTag3(), UiStrings.ProjectConsolidatedTag4() },
                }
            },
            {
                UiStrings.SiteStageProgressKey(), new ReportHelpInfo
                {
                    Key = UiStrings.SiteStageProgressKey(),
                    Title = UiStrings.SiteStageProgressTitle(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.SiteStageProgressDescription(),
                    WhenToUse = UiStrings.SiteStageProgressWhenToUse(),
                    ForOwner = UiStrings.SiteStageProgressForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.SiteStageProgressTag2(), UiStrings.SiteStageProgressTag3(), UiStrings.SiteStageProgressTag4(), UiStrings.SiteStageProgressTag5(), UiStrings.SiteStageProgressTag6() },
                }
            },
            {
                UiStrings.ProjectStageAllSitesKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ProjectStageAllSitesKey(),
                    Title = UiStrings.ProjectStageAllSitesTitle(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProjectStageAllSitesDescription(),
                    WhenToUse = UiStrings.ProjectStageAllSitesWhenToUse(),
                    ForOwner = UiStrings.ProjectStageAllSitesForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.SiteStageProgressTag3(), UiStrings.ProjectStageAllSitesTag3(), UiStrings.ProjectStageAllSitesTag4(), UiStrings.ProjectStageAllSitesTag5() },
                }
            },
            {
                UiStrings.ProjectStageAllSitesCostProgressKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ProjectStageAllSitesCostProgressKey(),
                    Title = UiStrings.ProjectStageAllSitesCostProgressTitle(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProjectStageAllSitesCostProgressDescription(),
                    WhenToUse = UiStrings.ProjectStageAllSitesCostProgressWhenToUse(),
                    ForOwner = UiStrings.ProjectStageAllSitesCostProgressForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.ProjectStageAllSitesCostProgressTag2(), UiStrings.ProjectStageAllSitesCostProgressTag3(), UiStrings.ProjectStageAllSitesCostProgressTag4(), UiStrings.SiteStageProgressTag3() },
                }
            },
            {
                UiStrings.ProjectStageComparativeKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ProjectStageComparativeKey(),
                    Title = UiStrings.ProjectStageComparativeTitle(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProjectStageComparativeDescription(),
                    WhenToUse = UiStrings.ProjectStageComparativeWhenToUse(),
                    ForOwner = UiStrings.ProjectStageComparativeForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.ProjectStageComparativeTag2(), UiStrings.ProjectStageComparativeTag3(), UiStrings.ProjectStageComparativeTag4() },
                }
            },
            {
                UiStrings.ProjectStageAnalysisKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ProjectStageAnalysisKey(),
                    Title = UiStrings.ProjectStageAnalysisTitle(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProjectStageAnalysisDescription(),
                    WhenToUse = UiStrings.ProjectStageAnalysisWhenToUse(),
                    ForOwner = UiStrings.ProjectStageAnalysisForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.ProjectStageAnalysisTag2(), UiStrings.SiteStageProgressTag5(), UiStrings.SiteStageProgressTag4(), UiStrings.SiteStageProgressTag6(), UiStrings.ProjectStageAnalysisTag6(), UiStrings.ProjectStageAnalysisTag7() },
                }
            },
            {
                UiStrings.ProjectCostProgressKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ProjectCostProgressKey(),
                    Title = UiStrings.ProjectCostProgressTitle(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProjectCostProgressDescription(),
                    WhenToUse = UiStrings.ProjectCostProgressWhenToUse(),
                    ForOwner = UiStrings.ProjectCostProgressForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.ProjectCostProgressTag2(), UiStrings.SiteStageProgressTag5(), UiStrings.ProjectCostProgressTag4(), UiStrings.ProjectCostProgressTag5() },
                }
            },
            {
                UiStrings.ProjectCostAnalysisKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ProjectCostAnalysisKey(),
                    Title = UiStrings.ProjectCostAnalysisTitle(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProjectCostAnalysisDescription(),
                    WhenToUse = UiStrings.ProjectCostAnalysisWhenToUse(),
                    ForOwner = UiStrings.ProjectCostAnalysisForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.ProjectCostAnalysisTag2(), UiStrings.ProjectConsolidatedTag2(), UiStrings.ProjectCostAnalysisTag4(), UiStrings.ProjectCostAnalysisTag5(), UiStrings.ProjectCostAnalysisTag6() },
                }
            },
            {
                UiStrings.TreasuryForecast7Key(), new ReportHelpInfo
                {
                    Key = UiStrings.TreasuryForecast7Key(),
                    Title = UiStrings.TreasuryForecast7Title(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.TreasuryForecast7Description(),
                    WhenToUse = UiStrings.TreasuryForecast7WhenToUse(),
                    ForOwner = UiStrings.TreasuryForecast7ForOwner(),
                }
            },
            {
                UiStrings.ContractStatementKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ContractStatementKey(),
                    Title = UiStrings.ContractStatementTitle(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.ContractStatementDescription(),
                    WhenToUse = UiStrings.ContractStatementWhenToUse(),
                    ForOwner = UiStrings.ContractStatementForOwner(),
                }
            },
            {
                UiStrings.TreasuryForecast30Key(), new ReportHelpInfo
                {
                    Key = UiStrings.TreasuryForecast30Key(),
                    Title = UiStrings.TreasuryForecast30Title(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.TreasuryForecast30Description(),
                    WhenToUse = UiStrings.TreasuryForecast30WhenToUse(),
                    ForOwner = UiStrings.TreasuryForecast30ForOwner(),
                }
            },
            {
                UiStrings.BudgetVsActualKey(), new ReportHelpInfo
                {
                    Key = UiStrings.BudgetVsActualKey(),
                    Title = UiStrings.BudgetVsActualTitle(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.BudgetVsActualDescription(),
                    WhenToUse = UiStrings.BudgetVsActualWhenToUse(),
                    ForOwner = UiStrings.BudgetVsActualForOwner(),
                }
            },
            {
                UiStrings.GLTraceKey(), new ReportHelpInfo
                {
                    Key = UiStrings.GLTraceKey(),
                    Title = UiStrings.GLTraceTitle(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.GLTraceDescription(),
                    WhenToUse = UiStrings.GLTraceWhenToUse(),
                    ForOwner = UiStrings.GLTraceForOwner(),
                }
            },
            {
                UiStrings.KpiReportKey(), new ReportHelpInfo
                {
                    Key = UiStrings.KpiReportKey(),
                    Title = UiStrings.KpiReportTitle(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.KpiReportDescription(),
                    WhenToUse = UiStrings.KpiReportWhenToUse(),
                    ForOwner = UiStrings.KpiReportForOwner(),
                }
            },
            {
                UiStrings.ContradictionsKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ContradictionsKey(),
                    Title = UiStrings.ContradictionsTitle(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.ContradictionsDescription(),
                    WhenToUse = UiStrings.ContradictionsWhenToUse(),
                    ForOwner = UiStrings.ContradictionsForOwner(),
                }
            },
            {
                UiStrings.RegisterLogKey(), new ReportHelpInfo
                {
                    Key = UiStrings.RegisterLogKey(),
                    Title = UiStrings.RegisterLogTitle(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.RegisterLogDescription(),
                    WhenToUse = UiStrings.RegisterLogWhenToUse(),
                    ForOwner = UiStrings.RegisterLogForOwner(),
                }
            },
            {
                UiStrings.TransactionsLogKey(), new ReportHelpInfo
                {
                    Key = UiStrings.TransactionsLogKey(),
                    Title = UiStrings.TransactionsLogTitle(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.TransactionsLogDescription(),
                    WhenToUse = UiStrings.TransactionsLogWhenToUse(),
                    ForOwner = UiStrings.TransactionsLogForOwner(),
                }
            },
            {
                UiStrings.AccountsLoginLogKey(), new ReportHelpInfo
                {
                    Key = UiStrings.AccountsLoginLogKey(),
                    Title = UiStrings.AccountsLoginLogTitle(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.AccountsLoginLogDescription(),
                    WhenToUse = UiStrings.AccountsLoginLogWhenToUse(),
                    ForOwner = UiStrings.AccountsLoginLogForOwner(),
                }
            },
            {
                UiStrings.ResourcesKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ResourcesKey(),
                    Title = UiStrings.ResourcesTitle(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.ResourcesDescription(),
                    WhenToUse = UiStrings.ResourcesWhenToUse(),
                    ForOwner = UiStrings.ResourcesForOwner(),
                }
            },
            {
                UiStrings.KpiDailyKey(), new ReportHelpInfo
                {
                    Key = UiStrings.KpiDailyKey(),
                    Title = UiStrings.KpiDailyTitle(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.KpiDailyDescription(),
                    WhenToUse = UiStrings.KpiDailyWhenToUse(),
                    ForOwner = UiStrings.KpiDailyForOwner(),
                }
            },
            {
                UiStrings.KpiHistoryKey(), new ReportHelpInfo
                {
                    Key = UiStrings.KpiHistoryKey(),
                    Title = UiStrings.KpiHistoryTitle(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.KpiHistoryDescription(),
                    WhenToUse = UiStrings.KpiHistoryWhenToUse(),
                    ForOwner = UiStrings.KpiHistoryForOwner(),
                }
            },
            {
                UiStrings.ActivityStatsKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ActivityStatsKey(),
                    Title = UiStrings.ActivityStatsTitle(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.ActivityStatsDescription(),
                    WhenToUse = UiStrings.ActivityStatsWhenToUse(),
                    ForOwner = UiStrings.ActivityStatsForOwner(),
                }
            },
            {
                UiStrings.WorkQualityKey(), new ReportHelpInfo
                {
                    Key = UiStrings.WorkQualityKey(),
                    Title = UiStrings.WorkQualityTitle(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.WorkQualityDescription(),
                    WhenToUse = UiStrings.WorkQualityWhenToUse(),
                    ForOwner = UiStrings.WorkQualityForOwner(),
                }
            },
            {
                UiStrings.SiteProgressDailyKey(), new ReportHelpInfo
                {
                    Key = UiStrings.SiteProgressDailyKey(),
                    Title = UiStrings.SiteProgressDailyTitle(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.SiteProgressDailyDescription(),
                    WhenToUse = UiStrings.SiteProgressDailyWhenToUse(),
                    ForOwner = UiStrings.SiteProgressDailyForOwner(),
                }
            },
            {
                UiStrings.OperationalReport7Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport7Key(),
                    Title = UiStrings.OperationalReport7Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport7Description(),
                    WhenToUse = UiStrings.OperationalReport7WhenToUse(),
                    ForOwner = UiStrings.OperationalReport7ForOwner(),
                }
            },
            {
                UiStrings.OperationalReport8Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport8Key(),
                    Title = UiStrings.OperationalReport8Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport8Description(),
                    WhenToUse = UiStrings.OperationalReport8WhenToUse(),
                    ForOwner = UiStrings.OperationalReport8ForOwner(),
                }
            },
            {
                UiStrings.OperationalReport9Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport9Key(),
                    Title = UiStrings.OperationalReport9Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport9Description(),
                    WhenToUse = UiStrings.OperationalReport9WhenToUse(),
                    ForOwner = UiStrings.OperationalReport9ForOwner(),
                }
            },
            {
                UiStrings.OperationalReport10Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport10Key(),
                    Title = UiStrings.OperationalReport10Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport10Description(),
                    WhenToUse = UiStrings.OperationalReport10WhenToUse(),
                    ForOwner = UiStrings.OperationalReport10ForOwner(),
                }
            },
            {
                UiStrings.InventoryCurrentRollupKey(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryCurrentRollupKey(),
                    Title = UiStrings.InventoryCurrentRollupTitle(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryCurrentRollupDescription(),
                    WhenToUse = UiStrings.InventoryCurrentRollupWhenToUse(),
                    ForOwner = UiStrings.InventoryCurrentRollupForOwner(),
                }
            },
            {
                UiStrings.InventoryDetailedKey(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryDetailedKey(),
                    Title = UiStrings.InventoryDetailedTitle(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryDetailedDescription(),
                    WhenToUse = UiStrings.InventoryDetailedWhenToUse(),
                    ForOwner = UiStrings.InventoryDetailedForOwner(),
                }
            },
            {
                UiStrings.InventoryMovementKey(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryMovementKey(),
                    Title = UiStrings.InventoryMovementTitle(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryMovementDescription(),
                    WhenToUse = UiStrings.InventoryMovementWhenToUse(),
                    ForOwner = UiStrings.InventoryMovementForOwner(),
                }
            },
            {
                UiStrings.InventoryAvailabilityKey(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryAvailabilityKey(),
                    Title = UiStrings.InventoryAvailabilityTitle(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryAvailabilityDescription(),
                    WhenToUse = UiStrings.InventoryAvailabilityWhenToUse(),
                    ForOwner = UiStrings.InventoryAvailabilityForOwner(),
                }
            },
            {
                UiStrings.InventoryInitialBalanceKey(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryInitialBalanceKey(),
                    Title = UiStrings.InventoryInitialBalanceTitle(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryInitialBalanceDescription(),
                    WhenToUse = UiStrings.InventoryInitialBalanceWhenToUse(),
                    ForOwner = UiStrings.InventoryInitialBalanceForOwner(),
                }
            },
            {
                UiStrings.InventoryCostAnalysisKey(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryCostAnalysisKey(),
                    Title = UiStrings.InventoryCostAnalysisTitle(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryCostAnalysisDescription(),
                    WhenToUse = UiStrings.InventoryCostAnalysisWhenToUse(),
                    ForOwner = UiStrings.InventoryCostAnalysisForOwner(),
                }
            },
            {
                UiStrings.InventoryByGroupKey(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryByGroupKey(),
                    Title = UiStrings.InventoryByGroupTitle(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryByGroupDescription(),
                    WhenToUse = UiStrings.InventoryByGroupWhenToUse(),
                    ForOwner = UiStrings.InventoryByGroupForOwner(),
                }
            },
            {
                UiStrings.OperationalReport11Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport11Key(),
                    Title = UiStrings.OperationalReport11Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport11Description(),
                    WhenToUse = UiStrings.OperationalReport11WhenToUse(),
                    ForOwner = UiStrings.OperationalReport11ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport11Tag1(), UiStrings.OperationalReport11Tag2(), UiStrings.OperationalReport11Tag3(), UiStrings.OperationalReport11Tag4(), UiStrings.OperationalReport11Tag5() },
                }
            },
            {
                UiStrings.OperationalReport12Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport12Key(),
                    Title = UiStrings.OperationalReport12Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport12Description(),
                    WhenToUse = UiStrings.OperationalReport12WhenToUse(),
                    ForOwner = UiStrings.OperationalReport12ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport11Tag1(), UiStrings.OperationalReport11Tag2(), UiStrings.OperationalReport11Tag3(), UiStrings.OperationalReport12Tag4(), UiStrings.OperationalReport11Tag5() },
                }
            },
            {
                UiStrings.OperationalReport13Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport13Key(),
                    Title = UiStrings.OperationalReport13Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport13Description(),
                    WhenToUse = UiStrings.OperationalReport13WhenToUse(),
                    ForOwner = UiStrings.OperationalReport13ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport11Tag1(), UiStrings.OperationalReport11Tag2(), UiStrings.OperationalReport11Tag3(), UiStrings.OperationalReport13Tag4(), UiStrings.OperationalReport11Tag5() },
                }
            },
            {
                UiStrings.OperationalReport14Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport14Key(),
                    Title = UiStrings.OperationalReport14Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport14Description(),
                    WhenToUse = UiStrings.OperationalReport14WhenToUse(),
                    ForOwner = UiStrings.OperationalReport14ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport14Tag1(), UiStrings.OperationalReport11Tag2(), UiStrings.OperationalReport11Tag3(), UiStrings.OperationalReport11Tag5() },
                }
            },
            {
                UiStrings.ControlReport6Key(), new ReportHelpInfo
                {
                    Key = UiStrings.ControlReport6Key(),
                    Title = UiStrings.ControlReport6Title(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.ControlReport6Description(),
                    WhenToUse = UiStrings.ControlReport6WhenToUse(),
                    ForOwner = UiStrings.ControlReport6ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport11Tag2(), UiStrings.ControlReport6Tag2(), UiStrings.ControlReport6Tag3(), UiStrings.ControlReport6Tag4(), UiStrings.OperationalReport11Tag3() },
                }
            },
            {
                UiStrings.ControlReport7Key(), new ReportHelpInfo
                {
                    Key = UiStrings.ControlReport7Key(),
                    Title = UiStrings.ControlReport7Title(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.ControlReport7Description(),
                    WhenToUse = UiStrings.ControlReport7WhenToUse(),
                    ForOwner = UiStrings.ControlReport7ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport11Tag2(), UiStrings.ControlReport6Tag2(), UiStrings.ControlReport6Tag4(), UiStrings.OperationalReport11Tag3(), UiStrings.OperationalReport12Tag4() },
                }
            },
            {
                UiStrings.ControlReport8Key(), new ReportHelpInfo
                {
                    Key = UiStrings.ControlReport8Key(),
                    Title = UiStrings.ControlReport8Title(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.ControlReport8Description(),
                    WhenToUse = UiStrings.ControlReport8WhenToUse(),
                    ForOwner = UiStrings.ControlReport8ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport11Tag2(), UiStrings.ControlReport6Tag2(), UiStrings.ControlReport6Tag4(), UiStrings.ControlReport8Tag4() },
                }
            },
            {
                UiStrings.OperationalReport15Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport15Key(),
                    Title = UiStrings.OperationalReport15Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport15Description(),
                    WhenToUse = UiStrings.OperationalReport15WhenToUse(),
                    ForOwner = UiStrings.OperationalReport15ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport14Tag1(), UiStrings.OperationalReport11Tag2(), UiStrings.OperationalReport11Tag3(), UiStrings.OperationalReport12Tag4() },
                }
            },
            {
                UiStrings.OperationalReport16Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport16Key(),
                    Title = UiStrings.OperationalReport16Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport16Description(),
                    WhenToUse = UiStrings.OperationalReport16WhenToUse(),
                    ForOwner = UiStrings.OperationalReport15ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport14Tag1(), UiStrings.OperationalReport11Tag2(), UiStrings.OperationalReport11Tag3(), UiStrings.OperationalReport13Tag4() },
                }
            },
            {
                UiStrings.OperationalReport17Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport17Key(),
                    Title = UiStrings.OperationalReport17Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport17Description(),
                    WhenToUse = UiStrings.OperationalReport17WhenToUse(),
                    ForOwner = UiStrings.OperationalReport17ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport14Tag1(), UiStrings.OperationalReport17Tag2(), UiStrings.OperationalReport17Tag3() },
                }
            },
            {
                UiStrings.ControlReport9Key(), new ReportHelpInfo
                {
                    Key = UiStrings.ControlReport9Key(),
                    Title = UiStrings.ControlReport9Title(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.ControlReport9Description(),
                    WhenToUse = UiStrings.ControlReport9WhenToUse(),
                    ForOwner = UiStrings.ControlReport9ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport11Tag2(), UiStrings.ControlReport6Tag2(), UiStrings.ControlReport6Tag3(), UiStrings.ControlReport6Tag4(), UiStrings.ControlReport9Tag5() },
                }
            },
            {
                UiStrings.DailyEntryKey(), new ReportHelpInfo
                {
                    Key = UiStrings.DailyEntryKey(),
                    Title = UiStrings.DailyEntryTitle(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.DailyEntryDescription(),
                    WhenToUse = UiStrings.DailyEntryWhenToUse(),
                    ForOwner = UiStrings.DailyEntryForOwner(),
                    Tags = new[] { UiStrings.DailyEntryTag1(), UiStrings.DailyEntryTag2(), UiStrings.DailyEntryTag3(), UiStrings.DailyEntryTag4() },
                }
            },
            {
                UiStrings.FinancialReport8Key(), new ReportHelpInfo
                {
                    Key = UiStrings.FinancialReport8Key(),
                    Title = UiStrings.FinancialReport8Title(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.FinancialReport8Description(),
                    WhenToUse = UiStrings.FinancialReport8WhenToUse(),
                    ForOwner = UiStrings.FinancialReport8ForOwner(),
                    Tags = new[] { UiStrings.DailyEntryTag2(), UiStrings.FinancialReport8Tag2(), UiStrings.DailyEntryTag3(), UiStrings.FinancialReport8Tag4() },
                }
            },
            {
                UiStrings.FinancialReport9Key(), new ReportHelpInfo
                {
                    Key = UiStrings.FinancialReport9Key(),
                    Title = UiStrings.FinancialReport9Title(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.FinancialReport9Description(),
                    WhenToUse = UiStrings.FinancialReport9WhenToUse(),
                    ForOwner = UiStrings.FinancialReport9ForOwner(),
                    Tags = new[] { UiStrings.DailyEntryTag4(), UiStrings.DailyEntryTag3(), UiStrings.FinancialReport9Tag3(), UiStrings.FinancialReport9Tag4() },
                }
            },
            {
                UiStrings.ControlReport10Key(), new ReportHelpInfo
                {
                    Key = UiStrings.ControlReport10Key(),
                    Title = UiStrings.ControlReport10Title(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.ControlReport10Description(),
                    WhenToUse = UiStrings.ControlReport10WhenToUse(),
                    ForOwner = UiStrings.ControlReport10ForOwner(),
                    Tags = new[] { UiStrings.DailyEntryTag4(), UiStrings.ControlReport10Tag2(), UiStrings.ControlReport6Tag4(), UiStrings.ControlReport10Tag4() },
                }
            },
            {
                UiStrings.FinancialReport10Key(), new ReportHelpInfo
                {
                    Key = UiStrings.FinancialReport10Key(),
                    Title = UiStrings.FinancialReport10Title(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.FinancialReport10Description(),
                    WhenToUse = UiStrings.FinancialReport10WhenToUse(),
                    ForOwner = UiStrings.FinancialReport10ForOwner(),
                    Tags = new[] { UiStrings.DailyEntryTag2(), UiStrings.FinancialReport10Tag2(), UiStrings.SiteStageProgressTag3(), UiStrings.DailyEntryTag3() },
                }
            },
            {
                UiStrings.FinancialReport11Key(), new ReportHelpInfo
                {
                    Key = UiStrings.FinancialReport11Key(),
                    Title = UiStrings.FinancialReport11Title(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.FinancialReport11Description(),
                    WhenToUse = UiStrings.FinancialReport11WhenToUse(),
                    ForOwner = UiStrings.FinancialReport11ForOwner(),
                    Tags = new[] { UiStrings.DailyEntryTag1(), UiStrings.FinancialReport11Tag2(), UiStrings.FinancialReport11Tag3(), UiStrings.DailyEntryTag3(), UiStrings.DailyEntryTag4() },
                }
            },
            {
                UiStrings.FinancialReport12Key(), new ReportHelpInfo
                {
                    Key = UiStrings.FinancialReport12Key(),
                    Title = UiStrings.FinancialReport12Title(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.FinancialReport12Description(),
                    WhenToUse = UiStrings.FinancialReport12WhenToUse(),
                    ForOwner = UiStrings.FinancialReport12ForOwner(),
                    Tags = new[] { UiStrings.FinancialReport12Tag1(), UiStrings.FinancialReport12Tag2(), UiStrings.FinancialReport12Tag3(), UiStrings.FinancialReport12Tag4(), UiStrings.FinancialReport12Tag5(), UiStrings.FinancialReport12Tag6() },
                }
            },
            {
                UiStrings.FinancialReport13Key(), new ReportHelpInfo
                {
                    Key = UiStrings.FinancialReport13Key(),
                    Title = UiStrings.FinancialReport13Title(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.FinancialReport13Description(),
                    WhenToUse = UiStrings.FinancialReport13WhenToUse(),
                    ForOwner = UiStrings.FinancialReport13ForOwner(),
                    Tags = new[] { UiStrings.FinancialReport13Tag1(), UiStrings.FinancialReport13Tag2(), UiStrings.FinancialReport13Tag3(), UiStrings.FinancialReport13Tag4() },
                }
            },
            {
                UiStrings.InventoryByBrandKey(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryByBrandKey(),
                    Title = UiStrings.InventoryByBrandTitle(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryByBrandDescription(),
                    WhenToUse = UiStrings.InventoryByBrandWhenToUse(),
                    ForOwner = UiStrings.InventoryByBrandForOwner(),
                    Tags = new[] { UiStrings.InventoryByBrandTag1(), UiStrings.InventoryByBrandTag2(), UiStrings.InventoryByBrandTag3(), UiStrings.InventoryByBrandTag4() },
                }
            },
            {
                UiStrings.InventoryReport9Key(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryReport9Key(),
                    Title = UiStrings.InventoryReport9Title(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryReport9Description(),
                    WhenToUse = UiStrings.InventoryReport9WhenToUse(),
                    ForOwner = UiStrings.InventoryReport9ForOwner(),
                    Tags = new[] { UiStrings.InventoryReport9Tag1(), UiStrings.InventoryReport9Tag2(), UiStrings.InventoryByBrandTag1(), UiStrings.InventoryReport9Tag4(), UiStrings.InventoryReport9Tag5() },
                }
            },
            {
                UiStrings.InventoryReport10Key(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryReport10Key(),
                    Title = UiStrings.InventoryReport10Title(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryReport10Description(),
                    WhenToUse = UiStrings.InventoryReport10WhenToUse(),
                    ForOwner = UiStrings.InventoryReport10ForOwner(),
                    Tags = new[] { UiStrings.InventoryReport10Tag1(), UiStrings.ProjectCostProgressTag4(), UiStrings.ControlReport6Tag4(), UiStrings.ProjectStageAllSitesTag4() },
                }
            },
            {
                UiStrings.FinancialReport14Key(), new ReportHelpInfo
                {
                    Key = UiStrings.FinancialReport14Key(),
                    Title = UiStrings.FinancialReport14Title(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.FinancialReport14Description(),
                    WhenToUse = UiStrings.FinancialReport14WhenToUse(),
                    ForOwner = UiStrings.FinancialReport14ForOwner(),
                    Tags = new[] { UiStrings.FinancialReport14Tag1(), UiStrings.FinancialReport14Tag2(), UiStrings.FinancialReport14Tag3(), UiStrings.FinancialReport14Tag4() },
                }
            },
            {
                UiStrings.FinancialReport15Key(), new ReportHelpInfo
                {
                    Key = UiStrings.FinancialReport15Key(),
                    Title = UiStrings.FinancialReport15Title(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.FinancialReport15Description(),
                    WhenToUse = UiStrings.FinancialReport15WhenToUse(),
                    ForOwner = UiStrings.FinancialReport15ForOwner(),
                    Tags = new[] { UiStrings.FinancialReport14Tag4(), UiStrings.FinancialReport15Tag2(), UiStrings.FinancialReport15Tag3() },
                }
            },
            {
                UiStrings.FinancialReport16Key(), new ReportHelpInfo
                {
                    Key = UiStrings.FinancialReport16Key(),
                    Title = UiStrings.FinancialReport16Title(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.FinancialReport16Description(),
                    WhenToUse = UiStrings.FinancialReport16WhenToUse(),
                    ForOwner = UiStrings.FinancialReport16ForOwner(),
                    Tags = new[] { UiStrings.FinancialReport16Tag1(), UiStrings.FinancialReport16Tag2(), UiStrings.FinancialReport16Tag3() },
                }
            },
            {
                UiStrings.ControlReport11Key(), new ReportHelpInfo
                {
                    Key = UiStrings.ControlReport11Key(),
                    Title = UiStrings.ControlReport11Title(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.ControlReport11Description(),
                    WhenToUse = UiStrings.ControlReport11WhenToUse(),
                    ForOwner = UiStrings.ControlReport11ForOwner(),
                    Tags = new[] { UiStrings.ControlReport11Tag1(), UiStrings.ControlReport11Tag2(), UiStrings.ControlReport6Tag4() },
                }
            },
            {
                UiStrings.InventoryReport11Key(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryReport11Key(),
                    Title = UiStrings.InventoryReport11Title(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryReport11Description(),
                    WhenToUse = UiStrings.InventoryReport11WhenToUse(),
                    ForOwner = UiStrings.InventoryReport11ForOwner(),
                    Tags = new[] { UiStrings.ProjectCostProgressTag2(), UiStrings.InventoryReport11Tag2(), UiStrings.InventoryReport11Tag3() },
                }
            },
            {
                UiStrings.InventoryReport12Key(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryReport12Key(),
                    Title = UiStrings.InventoryReport12Title(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryReport12Description(),
                    WhenToUse = UiStrings.InventoryReport12WhenToUse(),
                    ForOwner = UiStrings.InventoryReport12ForOwner(),
                    Tags = new[] { UiStrings.InventoryReport12Tag1(), UiStrings.InventoryReport12Tag2(), UiStrings.InventoryReport12Tag3(), UiStrings.InventoryReport12Tag4() },
                }
            },
            {
                UiStrings.InventoryReport13Key(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryReport13Key(),
                    Title = UiStrings.InventoryReport13Title(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryReport13Description(),
                    WhenToUse = UiStrings.InventoryReport13WhenToUse(),
                    ForOwner = UiStrings.InventoryReport13ForOwner(),
                    Tags = new[] { UiStrings.InventoryReport12Tag1(), UiStrings.InventoryReport12Tag3(), UiStrings.InventoryReport13Tag3(), UiStrings.InventoryReport13Tag4() },
                }
            },
            {
                UiStrings.InventoryReport14Key(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryReport14Key(),
                    Title = UiStrings.InventoryReport14Title(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryReport14Description(),
                    WhenToUse = UiStrings.InventoryReport14WhenToUse(),
                    ForOwner = UiStrings.InventoryReport14ForOwner(),
                    Tags = new[] { UiStrings.InventoryReport12Tag1(), UiStrings.InventoryReport14Tag2(), UiStrings.ControlReport6Tag4() },
                }
            },
            {
                UiStrings.OperationalReport18Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport18Key(),
                    Title = UiStrings.OperationalReport18Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport18Description(),
                    WhenToUse = UiStrings.OperationalReport18WhenToUse(),
                    ForOwner = UiStrings.OperationalReport18ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport11Tag2(), UiStrings.ControlReport6Tag2(), UiStrings.ControlReport10Tag2(), UiStrings.ControlReport6Tag4() },
                }
            },
            {
                UiStrings.ControlReport12Key(), new ReportHelpInfo
                {
                    Key = UiStrings.ControlReport12Key(),
                    Title = UiStrings.ControlReport12Title(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.ControlReport12Description(),
                    WhenToUse = UiStrings.ControlReport12WhenToUse(),
                    ForOwner = UiStrings.ControlReport12ForOwner(),
                    Tags = new[] { UiStrings.ControlReport12Tag1(), UiStrings.ControlReport12Tag2(), UiStrings.ControlReport6Tag4() },
                }
            },
            {
                UiStrings.ControlReport13Key(), new ReportHelpInfo
                {
                    Key = UiStrings.ControlReport13Key(),
                    Title = UiStrings.ControlReport13Title(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.ControlReport13Description(),
                    WhenToUse = UiStrings.ControlReport13WhenToUse(),
                    ForOwner = UiStrings.ControlReport13ForOwner(),
                    Tags = new[] { UiStrings.ControlReport13Tag1(), UiStrings.ControlReport13Tag2(), UiStrings.ControlReport13Tag3(), UiStrings.ControlReport6Tag4() },
                }
            },
            {
                UiStrings.DashboardExecutiveSingleKey(), new ReportHelpInfo
                {
                    Key = UiStrings.DashboardExecutiveSingleKey(),
                    Title = UiStrings.DashboardExecutiveSingleTitle(),
                    Category = ReportCategory.Analytical,
                    ShortDescription = UiStrings.DashboardExecutiveSingleDescription(),
                    WhenToUse = UiStrings.DashboardExecutiveSingleWhenToUse(),
                    ForOwner = UiStrings.DashboardExecutiveSingleForOwner(),
                    Tags = new[] { UiStrings.DashboardExecutiveSingleTag1(), UiStrings.DashboardExecutiveSingleTag2(), UiStrings.FinancialReport10Tag2() },
                }
            },
            {
                UiStrings.OperationalReport19Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport19Key(),
                    Title = UiStrings.OperationalReport19Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport19Description(),
                    WhenToUse = UiStrings.OperationalReport19WhenToUse(),
                    ForOwner = UiStrings.OperationalReport19ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport19Tag1(), UiStrings.InventoryReport11Tag2(), UiStrings.ProjectStageComparativeTag4(), UiStrings.OperationalReport19Tag4() },
                }
            },
            {
                UiStrings.OperationalReport20Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport20Key(),
                    Title = UiStrings.OperationalReport20Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport20Description(),
                    WhenToUse = UiStrings.OperationalReport20WhenToUse(),
                    ForOwner = UiStrings.OperationalReport20ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport14Tag1(), UiStrings.OperationalReport20Tag2(), UiStrings.OperationalReport11Tag2(), UiStrings.OperationalReport20Tag4() },
                }
            },
            {
                UiStrings.OperationalReport21Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport21Key(),
                    Title = UiStrings.OperationalReport21Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport21Description(),
                    WhenToUse = UiStrings.OperationalReport21WhenToUse(),
                    ForOwner = UiStrings.OperationalReport21ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport14Tag1(), UiStrings.OperationalReport21Tag2(), UiStrings.OperationalReport21Tag3(), UiStrings.OperationalReport21Tag4() },
                }
            },
            {
                UiStrings.OperationalReport22Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport22Key(),
                    Title = UiStrings.OperationalReport22Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport22Description(),
                    WhenToUse = UiStrings.OperationalReport22WhenToUse(),
                    ForOwner = UiStrings.OperationalReport22ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport14Tag1(), UiStrings.OperationalReport11Tag2(), UiStrings.OperationalReport21Tag4(), UiStrings.OperationalReport22Tag4() },
                }
            },
            {
                UiStrings.InventoryReport15Key(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryReport15Key(),
                    Title = UiStrings.InventoryReport15Title(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryReport15Description(),
                    WhenToUse = UiStrings.InventoryReport15WhenToUse(),
                    ForOwner = UiStrings.InventoryReport15ForOwner(),
                    Tags = new[] { UiStrings.InventoryReport9Tag1(), UiStrings.InventoryReport9Tag2(), UiStrings.InventoryReport15Tag3(), UiStrings.InventoryByBrandTag1() },
                }
            },
            {
                UiStrings.InventoryReport16Key(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryReport16Key(),
                    Title = UiStrings.InventoryReport16Title(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryReport16Description(),
                    WhenToUse = UiStrings.InventoryReport16WhenToUse(),
                    ForOwner = UiStrings.InventoryReport16ForOwner(),
                    Tags = new[] { UiStrings.InventoryReport9Tag1(), UiStrings.InventoryByBrandTag1(), UiStrings.InventoryReport16Tag3(), UiStrings.OperationalReport20Tag4() },
                }
            },
            {
                UiStrings.InventoryReport17Key(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryReport17Key(),
                    Title = UiStrings.InventoryReport17Title(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryReport17Description(),
                    WhenToUse = UiStrings.InventoryReport17WhenToUse(),
                    ForOwner = UiStrings.InventoryReport17ForOwner(),
                    Tags = new[] { UiStrings.InventoryReport12Tag1(), UiStrings.InventoryReport17Tag2(), UiStrings.InventoryReport17Tag3(), UiStrings.ProjectCostProgressTag2() },
                }
            },
            {
                UiStrings.InventoryReport18Key(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryReport18Key(),
                    Title = UiStrings.InventoryReport18Title(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryReport18Description(),
                    WhenToUse = UiStrings.InventoryReport18WhenToUse(),
                    ForOwner = UiStrings.InventoryReport18ForOwner(),
                    Tags = new[] { UiStrings.InventoryReport12Tag1(), UiStrings.InventoryReport17Tag3(), UiStrings.InventoryReport12Tag2(), UiStrings.InventoryReport12Tag3() },
                }
            },
            {
                UiStrings.InventoryReport19Key(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryReport19Key(),
                    Title = UiStrings.InventoryReport19Title(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryReport19Description(),
                    WhenToUse = UiStrings.InventoryReport19WhenToUse(),
                    ForOwner = UiStrings.InventoryReport19ForOwner(),
                    Tags = new[] { UiStrings.InventoryReport12Tag1(), UiStrings.OperationalReport17Tag2(), UiStrings.InventoryReport19Tag3(), UiStrings.InventoryReport19Tag4() },
                }
            },
            {
                UiStrings.InventoryReport20Key(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryReport20Key(),
                    Title = UiStrings.InventoryReport20Title(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryReport20Description(),
                    WhenToUse = UiStrings.InventoryReport20WhenToUse(),
                    ForOwner = UiStrings.InventoryReport20ForOwner(),
                    Tags = new[] { UiStrings.InventoryReport12Tag3(), UiStrings.OperationalReport21Tag4(), UiStrings.InventoryReport19Tag4(), UiStrings.InventoryReport20Tag4() },
                }
            },
            {
                UiStrings.FinancialReport17Key(), new ReportHelpInfo
                {
                    Key = UiStrings.FinancialReport17Key(),
                    Title = UiStrings.FinancialReport17Title(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.FinancialReport17Description(),
                    WhenToUse = UiStrings.FinancialReport17WhenToUse(),
                    ForOwner = UiStrings.FinancialReport17ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport19Tag1(), UiStrings.FinancialReport17Tag2(), UiStrings.FinancialReport17Tag3(), UiStrings.ProjectStageComparativeTag4() },
                }
            },
            {
                UiStrings.InventoryReport21Key(), new ReportHelpInfo
                {
                    Key = UiStrings.InventoryReport21Key(),
                    Title = UiStrings.InventoryReport21Title(),
                    Category = ReportCategory.Inventory,
                    ShortDescription = UiStrings.InventoryReport21Description(),
                    WhenToUse = UiStrings.InventoryReport21WhenToUse(),
                    ForOwner = UiStrings.InventoryReport21ForOwner(),
                    Tags = new[] { UiStrings.InventoryReport21Tag1(), UiStrings.InventoryReport21Tag2(), UiStrings.ProjectCostProgressTag4(), UiStrings.InventoryReport21Tag4() },
                }
            },
            {
                UiStrings.ProjectSiteOverviewKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ProjectSiteOverviewKey(),
                    Title = UiStrings.ProjectSiteOverviewTitle(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProjectSiteOverviewDescription(),
                    WhenToUse = UiStrings.ProjectSiteOverviewWhenToUse(),
                    ForOwner = UiStrings.ProjectSiteOverviewForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.OperationalReport17Tag3(), UiStrings.ProjectStageComparativeTag4(), UiStrings.ProgressExtTag2(), UiStrings.ProjectConsolidatedTag4() },
                }
            },
            {
                UiStrings.ProjectCostSummaryKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ProjectCostSummaryKey(),
                    Title = UiStrings.ProjectCostSummaryTitle(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProjectCostSummaryDescription(),
                    WhenToUse = UiStrings.ProjectCostSummaryWhenToUse(),
                    ForOwner = UiStrings.ProjectCostSummaryForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.ProgressTag4(), UiStrings.ProjectStageComparativeTag4(), UiStrings.ProjectCostSummaryTag4(), UiStrings.ProjectConsolidatedTag4() },
                }
            },
            {
                UiStrings.ProjectBudgetComparisonKey(), new ReportHelpInfo
                {
                    Key = UiStrings.ProjectBudgetComparisonKey(),
                    Title = UiStrings.ProjectBudgetComparisonTitle(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProjectBudgetComparisonDescription(),
                    WhenToUse = UiStrings.ProjectBudgetComparisonWhenToUse(),
                    ForOwner = UiStrings.ProjectBudgetComparisonForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.ControlReport11Tag1(), UiStrings.ProjectBudgetComparisonTag3(), UiStrings.ProjectCostAnalysisTag5(), UiStrings.ProjectConsolidatedTag4() },
                }
            },
            {
                UiStrings.ProjectReport14Key(), new ReportHelpInfo
                {
                    Key = UiStrings.ProjectReport14Key(),
                    Title = UiStrings.ProjectReport14Title(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProjectReport14Description(),
                    WhenToUse = UiStrings.ProjectReport14WhenToUse(),
                    ForOwner = UiStrings.ProjectReport14ForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.ProjectReport14Tag2(), UiStrings.ProjectStageAllSitesCostProgressTag2(), UiStrings.OperationalReport17Tag2() },
                }
            },
            {
                UiStrings.ProjectReport15Key(), new ReportHelpInfo
                {
                    Key = UiStrings.ProjectReport15Key(),
                    Title = UiStrings.ProjectReport15Title(),
                    Category = ReportCategory.Projects,
                    ShortDescription = UiStrings.ProjectReport15Description(),
                    WhenToUse = UiStrings.ProjectReport15WhenToUse(),
                    ForOwner = UiStrings.ProjectReport15ForOwner(),
                    Tags = new[] { UiStrings.ProjectsTag(), UiStrings.ProjectReport15Tag2(), UiStrings.ProjectReport15Tag3(), UiStrings.ProjectConsolidatedTag4() },
                }
            },
            {
                UiStrings.OperationalReport23Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport23Key(),
                    Title = UiStrings.OperationalReport23Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport23Description(),
                    WhenToUse = UiStrings.OperationalReport23WhenToUse(),
                    ForOwner = UiStrings.OperationalReport23ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport23Tag1(), UiStrings.OperationalReport23Tag2(), UiStrings.OperationalReport23Tag3(), UiStrings.OperationalReport23Tag4() },
                }
            },
            {
                UiStrings.ControlReport14Key(), new ReportHelpInfo
                {
                    Key = UiStrings.ControlReport14Key(),
                    Title = UiStrings.ControlReport14Title(),
                    Category = ReportCategory.Control,
                    ShortDescription = UiStrings.ControlReport14Description(),
                    WhenToUse = UiStrings.ControlReport14WhenToUse(),
                    ForOwner = UiStrings.ControlReport14ForOwner(),
                    Tags = new[] { UiStrings.ControlReport14Tag1(), UiStrings.ControlReport14Tag2(), UiStrings.ControlReport14Tag3(), UiStrings.ControlReport14Tag4() },
                }
            },
            {
                UiStrings.FinancialReport18Key(), new ReportHelpInfo
                {
                    Key = UiStrings.FinancialReport18Key(),
                    Title = UiStrings.FinancialReport18Title(),
                    Category = ReportCategory.Financial,
                    ShortDescription = UiStrings.FinancialReport18Description(),
                    WhenToUse = UiStrings.FinancialReport18WhenToUse(),
                    ForOwner = UiStrings.FinancialReport18ForOwner(),
                    Tags = new[] { UiStrings.FinancialReport18Tag1(), UiStrings.FinancialReport18Tag2(), UiStrings.FinancialReport18Tag3(), UiStrings.FinancialReport18Tag4() },
                }
            },
            {
                UiStrings.PartyStatementKey(), new ReportHelpInfo
                {
                    Key = UiStrings.PartyStatementKey(),
                    Title = UiStrings.PartyStatementTitle(),
                    Category = ReportCategory.Accounts,
                    ShortDescription = UiStrings.PartyStatementDescription(),
                    WhenToUse = UiStrings.PartyStatementWhenToUse(),
                    ForOwner = UiStrings.PartyStatementForOwner(),
                    Tags = new[] { UiStrings.ControlReport10Tag2(), UiStrings.PartyStatementTag2(), UiStrings.ProjectConsolidatedTag2(), UiStrings.ControlReport6Tag4() },
                }
            },
            {
                UiStrings.OperationalReport24Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport24Key(),
                    Title = UiStrings.OperationalReport24Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport24Description(),
                    WhenToUse = UiStrings.OperationalReport24WhenToUse(),
                    ForOwner = UiStrings.OperationalReport24ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport24Tag1(), UiStrings.OperationalReport23Tag2(), UiStrings.ControlReport14Tag2(), UiStrings.OperationalReport24Tag4() },
                }
            },
            {
                UiStrings.OperationalReport25Key(), new ReportHelpInfo
                {
                    Key = UiStrings.OperationalReport25Key(),
                    Title = UiStrings.OperationalReport25Title(),
                    Category = ReportCategory.Operational,
                    ShortDescription = UiStrings.OperationalReport25Description(),
                    WhenToUse = UiStrings.OperationalReport25WhenToUse(),
                    ForOwner = UiStrings.OperationalReport25ForOwner(),
                    Tags = new[] { UiStrings.OperationalReport25Tag1(), UiStrings.OperationalReport25Tag2(), UiStrings.ProjectCostProgressTag2(), UiStrings.OperationalReport25Tag4() },
                }
            },
        };

        /// <summary>
        /// Returns the catalog record for a report key, or null when there is none. Callers must
        /// check for null before reading fields. No exception is thrown for a missing key: a null,
        /// empty or unknown key all lead to the same null result. Because the stored strings were
        /// captured once at initialization, a key string fetched later from UiStrings matches only
        /// if it is identical, with the same case, to the one used when the dictionary was built.
        /// </summary>
        public static ReportHelpInfo Get(string key)
        {
            // This guard is needed for null. Dictionary.TryGetValue throws ArgumentNullException
            // on a null key, so returning early here turns that into a plain null result. The
            // empty string is also rejected here, before the dictionary is consulted. For example,
            // Get(null) and Get("") both return null at this line without any lookup.
            if (string.IsNullOrEmpty(key)) return null;
            // No initializer is needed here. As an out argument, the variable is always assigned
            // by TryGetValue before it is read on the return line.
            ReportHelpInfo info;
            // The boolean result is ignored on purpose. On a miss, TryGetValue sets info to the
            // default for a reference type, which is null. That null is what Get returns. For
            // example, a key absent from the catalog gives false here, info stays null, and the
            // caller receives null.
            Items.TryGetValue(key, out info);
            return info;
        }

        /// <summary>كل التقارير التي تنتمي لتصنيف معيّن، مرتّبة حسب العنوان.</summary>
        public static System.Collections.Generic.IEnumerable<ReportHelpInfo> GetByCategory(ReportCategory category)
        {
            // Runs lazily: nothing is filtered until the caller enumerates, and each new
            // enumeration scans all of Items again. OrderBy buffers the filtered entries on the
            // first MoveNext and then sorts them by Title with the default string comparer, which
            // is culture-sensitive and puts null titles first. The sort is stable, so entries with
            // equal titles keep the dictionary's enumeration order. A category with no entries
            // yields an empty sequence, never null. For example, Inventory records titled "B",
            // "A", "C" come out as "A", "B", "C".
            return Items.Values
                .Where(x => x.Category == category)
                .OrderBy(x => x.Title);
        }
    }
}
