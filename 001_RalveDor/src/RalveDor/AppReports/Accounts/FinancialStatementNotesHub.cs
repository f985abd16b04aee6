/*
 * Descriptors for financial statement disclosure notes: column alignment, data type, role, and the
 * kind of report.
 */
using RalveDor.AppClasses.Accounts;

namespace RalveDor.AppReports.Accounts
{
    public enum DisclosureColumnAlign
    {
        /// <summary>Text left; numeric columns right.</summary>
        Default,
        Near,
        Center,
        Far,
    }

    /// <summary>
    /// Starts at 1, so 0 names no data type.
    /// </summary>
    public enum DisclosureColumnDataType
    {
        Text = 1,
        Amount = 2,
        Percentage = 3,
        Integer = 4,
        Date = 5,
    }

    /// <summary>
    /// None (0) is a column with no role. The amount roles run from CurrentAmount 3 through
    /// ChangePercent 6, then Total 7 and DynamicAmount 8.
    /// </summary>
    public enum DisclosureColumnRole
    {
        None = 0,
        GuideNo = 1,
        Description = 2,
        CurrentAmount = 3,
        PreviousAmount = 4,
        ChangeAmount = 5,
        ChangePercent = 6,
        Total = 7,
        DynamicAmount = 8,
    }

    /// <summary>
    /// Numbers are grouped in blocks. 1 to 5 are comparison and aging reports. 100s are asset
    /// schedules, 200s current-asset and financing schedules, and 300 is intangibles. 400s are
    /// payables, dividends and provisions, 500s are expense and revenue schedules, and 600s are the
    /// rest. Numbers run consecutively inside each block, and 0 names no kind.
    /// </summary>
    public enum DisclosureReportKind
    {
        RootComparison = 1,
        GroupComparison = 2,
        DetailComparison = 3,
        AgingReceivables = 4,
        AgingPayables = 5,
        FixedAssetSchedule = 100,
        InvestmentPropertySchedule = 101,
        LeasedAssetsSchedule = 102,
        BiologicalAssetsSchedule = 103,
        CapexSchedule = 104,
        InvestmentPropertyFairValueSchedule = 105,
        InventorySchedule = 200,
        ReceivablesSchedule = 201,
        ReceivablesTotalSchedule = 202,
        CashSchedule = 203,
        LoansSchedule = 204,
        InvestmentsSchedule = 205,
        IntangibleSchedule = 300,
        PayablesSchedule = 400,
        PayablesTotalSchedule = 401,
        DividendsSchedule = 402,
        ProvisionsSchedule = 403,
        SalariesSchedule = 500,
        GoodsSuppliesSchedule = 501,
        ServicesSchedule = 502,
        SubcontractSchedule = 503,
        RevenueSchedule = 504,
        OtherRevenueSchedule = 505,
        CostCentersSchedule = 600,
        BenefitsSchedule = 601,
        ContraSchedule = 602,
        FiveYearComparison = 603,
        FixedCapitalSchedule = 604,
        CommitmentsSchedule = 605,
        ContractsSummarySchedule = 606,
        ContractBalancesSchedule = 607,
        ContractRevenueSchedule = 608,
        RemainingObligationsSchedule = 609,
        ContractProvisionsSchedule = 610,
        CenterResultsSchedule = 611,
        RelatedPartiesSchedule = 612,
        StatementApprovalSchedule = 613,
    }
}
