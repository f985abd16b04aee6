/*
 * Holds the string keys and texts that the movement-schedule disclosure code reads, as constants
 * whose value is each constant's own identifier through nameof, so no text is stored here beyond
 * the names themselves. Column names, role markers, notes, prefixes and row kinds sit side by side
 * in one flat class, and only the three row kinds are grouped, in the nested Rows class. Because
 * each member is const, code in the assembly compiles the text in at each use rather than reading
 * it from this class at run time.
 */
namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by ScheduleDisclosureHelper.MovementSchedules.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class DisclosureExtendedKeys
    {
        /// <summary>
        /// The members ending in Column (AccountCodeColumn through TotalColumn) name table columns,
        /// and each value is its identifier. Renaming a member therefore renames the column for
        /// every table built and read through it. A writer and a reader of the same table stay
        /// matched only while both go through the constant.
        /// </summary>
        internal const string AccountCodeColumn = nameof(AccountCodeColumn);
        internal const string BoldColumn = nameof(BoldColumn);
        internal const string CloseParen = nameof(CloseParen);
        /// <summary>
        /// The Col-prefixed members form a separate set from the Column-suffixed ones. Identifiers
        /// in one class are unique, so a ColX value can never equal an XColumn value or any other
        /// member's value.
        /// </summary>
        internal const string ColClosingBalance = nameof(ColClosingBalance);
        internal const string ColImpairmentCharge = nameof(ColImpairmentCharge);
        internal const string ColOpeningBalance = nameof(ColOpeningBalance);
        internal const string ColPaidDuringPeriod = nameof(ColPaidDuringPeriod);
        internal const string ColProvisionCharge = nameof(ColProvisionCharge);
        internal const string ColProvisionUtilized = nameof(ColProvisionUtilized);
        internal const string ColReversalReleased = nameof(ColReversalReleased);
        internal const string ColShareAmount = nameof(ColShareAmount);
        internal const string ColWriteOff = nameof(ColWriteOff);
        /// <summary>
        /// ColumnRolePrefix, like DividendsPrefix, OtherAccountsPrefix, ProvisionsPrefix,
        /// ReceivablesPrefix and RoleImpairmentPrefix, is the bare name with nothing appended. Any
        /// separator placed between a prefix and what follows has to be supplied by the caller.
        /// </summary>
        internal const string ColumnRolePrefix = nameof(ColumnRolePrefix);
        internal const string DateNote = nameof(DateNote);
        internal const string DateNoteMerged = nameof(DateNoteMerged);
        /// <summary>
        /// Note and tail pairs, such as DebitSplitOnlyNote with DebitSplitOnlyTail, are separate
        /// keys; a caller that wants both texts joins them itself.
        /// </summary>
        internal const string DebitSplitOnlyNote = nameof(DebitSplitOnlyNote);
        internal const string DebitSplitOnlyTail = nameof(DebitSplitOnlyTail);
        internal const string DepthColumn = nameof(DepthColumn);
        internal const string DividendsDocOnly = nameof(DividendsDocOnly);
        internal const string DividendsFooterNote = nameof(DividendsFooterNote);
        internal const string DividendsPrefix = nameof(DividendsPrefix);
        /// <summary>
        /// Dot, CloseParen and ListSeparator follow the same rule as every other member: each value
        /// is the text of the member's own identifier.
        /// </summary>
        internal const string Dot = nameof(Dot);
        internal const string FooterNote = nameof(FooterNote);
        internal const string InventoryChangeHeader = nameof(InventoryChangeHeader);
        internal const string InventoryCostOfSalesCurrent = nameof(InventoryCostOfSalesCurrent);
        internal const string InventoryCostUsed = nameof(InventoryCostUsed);
        internal const string InventoryCostUsedFromCostOfSales = nameof(InventoryCostUsedFromCostOfSales);
        internal const string InventoryCostUsedReversalsTail = nameof(InventoryCostUsedReversalsTail);
        internal const string InventoryCostUsedWithReversals = nameof(InventoryCostUsedWithReversals);
        /// <summary>
        /// None of these values contains a brace placeholder. A string.Format call with one of them
        /// as the format returns the text unchanged and ignores any arguments passed.
        /// </summary>
        internal const string InventoryCoverageRow = nameof(InventoryCoverageRow);
        internal const string InventoryCredit = nameof(InventoryCredit);
        internal const string InventoryDebit = nameof(InventoryDebit);
        internal const string InventoryMappingMismatchRow = nameof(InventoryMappingMismatchRow);
        internal const string InventoryMethodLabel = nameof(InventoryMethodLabel);
        internal const string InventoryMethodNote = nameof(InventoryMethodNote);
        internal const string InventoryMovementSuffix = nameof(InventoryMovementSuffix);
        internal const string InventoryNetAdditions = nameof(InventoryNetAdditions);
        internal const string InventoryNetMovement = nameof(InventoryNetMovement);
        internal const string InventoryNote = nameof(InventoryNote);
        internal const string InventoryPeriodNote = nameof(InventoryPeriodNote);
        internal const string InventoryPurchases = nameof(InventoryPurchases);
        internal const string InventorySiblingTitles = nameof(InventorySiblingTitles);
        internal const string InventoryValueColumn = nameof(InventoryValueColumn);
        internal const string InventoryWriteDown = nameof(InventoryWriteDown);
        internal const string ListSeparator = nameof(ListSeparator);
        internal const string MaterialInThe = nameof(MaterialInThe);
        internal const string MovementSuffix = nameof(MovementSuffix);
        internal const string NoPrefixes = nameof(NoPrefixes);
        internal const string NoProvisionFamilyNote = nameof(NoProvisionFamilyNote);
        internal const string NoProvisionLinesNote = nameof(NoProvisionLinesNote);
        internal const string NoteColumn = nameof(NoteColumn);
        internal const string NoteRevenueReversal = nameof(NoteRevenueReversal);
        internal const string NotesReceivables = nameof(NotesReceivables);
        internal const string OperationalReferenceLabel = nameof(OperationalReferenceLabel);
        internal const string OtherAccountsPrefix = nameof(OtherAccountsPrefix);
        internal const string PeriodNote = nameof(PeriodNote);
        internal const string ProvisionsPrefix = nameof(ProvisionsPrefix);
        internal const string ReceivablesFooterNote = nameof(ReceivablesFooterNote);
        internal const string ReceivablesPrefix = nameof(ReceivablesPrefix);
        internal const string ReceivablesRoleCodes = nameof(ReceivablesRoleCodes);
        internal const string ReversalResultsIn = nameof(ReversalResultsIn);
        /// <summary>
        /// The Role-prefixed members differ in value from the Col-prefixed members of the same
        /// subject (RoleWriteOff against ColWriteOff), so an equality test between a role marker
        /// and a column name never matches.
        /// </summary>
        internal const string RoleAsOf = nameof(RoleAsOf);
        internal const string RoleCurrent = nameof(RoleCurrent);
        internal const string RoleImpairmentCharge = nameof(RoleImpairmentCharge);
        internal const string RoleImpairmentPart = nameof(RoleImpairmentPart);
        internal const string RoleImpairmentPrefix = nameof(RoleImpairmentPrefix);
        internal const string RolePaid = nameof(RolePaid);
        internal const string RoleProvisionCharge = nameof(RoleProvisionCharge);
        internal const string RoleProvisionReversal = nameof(RoleProvisionReversal);
        internal const string RoleProvisionUtilized = nameof(RoleProvisionUtilized);
        internal const string RoleReceivableReversal = nameof(RoleReceivableReversal);
        internal const string RoleShare = nameof(RoleShare);
        internal const string RoleWriteOff = nameof(RoleWriteOff);
        internal const string RowKindColumn = nameof(RowKindColumn);
        internal const string RowLabelColumn = nameof(RowLabelColumn);
        /// <summary>
        /// Rows holds the three row-kind values, read as DisclosureExtendedKeys.Rows.Leaf and so
        /// on. Rows.Total is the text of its own name and is distinct from TotalColumn and
        /// TotalRowLabel.
        /// </summary>
        internal static class Rows
        {
            internal const string Leaf = nameof(Leaf);
            internal const string Section = nameof(Section);
            internal const string Total = nameof(Total);
        }
        internal const string ShareTotalAmount = nameof(ShareTotalAmount);
        internal const string SiblingTitles = nameof(SiblingTitles);
        internal const string SortColumn = nameof(SortColumn);
        internal const string TotalColumn = nameof(TotalColumn);
        internal const string TotalRowLabel = nameof(TotalRowLabel);
    }
}
