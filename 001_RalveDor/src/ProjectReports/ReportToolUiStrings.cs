/*
 * Holds the texts as read-only static properties, not const fields, so none of them can be used in
 * switch labels or attribute arguments. Each literal is typed by hand rather than produced by
 * nameof. Renaming a property therefore leaves its returned text unchanged, and a typo in a
 * literal would go unnoticed by the compiler. Every read returns the same literal.
 */
namespace ProjectReports
{
    /// <summary>
    /// Hidden strings of the project position report, declared where its callers name them: each
    /// member returns its own name, nothing is decoded.
    /// </summary>
    internal static class ReportToolUiStrings
    {
        /// <summary>
        /// To add a member, write its name both as the property and as the literal, keeping the two
        /// identical like every existing pair.
        /// </summary>
        public static string AdvancesHeader => "AdvancesHeader";
        public static string ByCategoryAggregate => "ByCategoryAggregate";
        public static string CodeHeader => "CodeHeader";
        public static string ColBilled => "ColBilled";
        public static string ColCostPercent => "ColCostPercent";
        public static string ColEstimateAccepted => "ColEstimateAccepted";
        public static string ColExpectedCost => "ColExpectedCost";
        public static string ColExpectedProfit => "ColExpectedProfit";
        public static string ColFunding => "ColFunding";
        public static string ColLossProvision => "ColLossProvision";
        public static string ColProfit => "ColProfit";
        public static string ColRetention => "ColRetention";
        public static string ColStatus => "ColStatus";
        /// <summary>
        /// Members follow ordinal order, where uppercase sorts before lowercase. That is why
        /// ColStatus precedes CollectedHeader and ColsAll.
        /// </summary>
        public static string CollectedHeader => "CollectedHeader";
        public static string ColsAll => "ColsAll";
        public static string ColsBasic => "ColsBasic";
        public static string ColumnsHint => "ColumnsHint";
        public static string CompletionHeader => "CompletionHeader";
        public static string ContractNoHeader => "ContractNoHeader";
        public static string ContractValueHeader => "ContractValueHeader";
        public static string CostHeader => "CostHeader";
        public static string CostRatioHeader => "CostRatioHeader";
        public static string CustomerHeader => "CustomerHeader";
        public static string FilterColumns => "FilterColumns";
        public static string FilterGroup => "FilterGroup";
        public static string FilterYear => "FilterYear";
        /// <summary>
        /// GrandKey and GrandTotal are separate members with different texts, so swapping them at a
        /// call site would compile silently.
        /// </summary>
        public static string GrandKey => "GrandKey";
        public static string GrandTotal => "GrandTotal";
        public static string GridCodeHeader => "GridCodeHeader";
        public static string GroupByCustomer => "GroupByCustomer";
        public static string GroupByYear => "GroupByYear";
        public static string GroupHint => "GroupHint";
        public static string GroupNone => "GroupNone";
        public static string IdleTitle => "IdleTitle";
        public static string LoadFailedMessage => "LoadFailedMessage";
        public static string NoCustomer => "NoCustomer";
        public static string NoDataHint => "NoDataHint";
        public static string NoDataTitle => "NoDataTitle";
        public static string ParentColumn => "ParentColumn";
        public static string ProductionHeader => "ProductionHeader";
        public static string ProjectCaption => "ProjectCaption";
        public static string ProjectPositionTitle => "ProjectPositionTitle";
        public static string ProjectUnit => "ProjectUnit";
        public static string RemainingHeader => "RemainingHeader";
        public static string TitlePrefix => "TitlePrefix";
        public static string UnsupportedOutputRequest => "UnsupportedOutputRequest";
        public static string WipHeader => "WipHeader";
    }
}
