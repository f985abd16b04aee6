/*
 * Supplies the cost-center code with thirteen named compile-time strings, visible only inside this
 * assembly. That code looks each one up by member, and the value of each is its own identifier.
 */
namespace RalveDor.Models
{
    /// <summary>Hidden-string holder named by CostCenter.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaCommandSql
    {
        /// <summary>
        /// Because nameof yields the identifier, renaming a member here also changes its string.
        /// Any stored or compared copy of the old text then no longer matches.
        /// </summary>
        internal const string CostCenterAllowDeletes = nameof(CostCenterAllowDeletes);
        internal const string CostCenterAllowInserts = nameof(CostCenterAllowInserts);
        internal const string CostCenterBusinessProfileParentCheckListSelect = nameof(CostCenterBusinessProfileParentCheckListSelect);
        /// <summary>
        /// The five Dependency…Check members share one prefix and differ only in the middle word,
        /// e.g. CostCenterDependencyBoqMasterCheck versus CostCenterDependencyJournalEntryCheck.
        /// </summary>
        internal const string CostCenterDependencyBoqMasterCheck = nameof(CostCenterDependencyBoqMasterCheck);
        internal const string CostCenterDependencyEmployeeCoverCheck = nameof(CostCenterDependencyEmployeeCoverCheck);
        internal const string CostCenterDependencyItemMasterCheck = nameof(CostCenterDependencyItemMasterCheck);
        internal const string CostCenterDependencyJournalEntryCheck = nameof(CostCenterDependencyJournalEntryCheck);
        internal const string CostCenterDependencyProjectMasterCheck = nameof(CostCenterDependencyProjectMasterCheck);
        internal const string CostCenterHardDelete = nameof(CostCenterHardDelete);
        internal const string CostCenterInsert = nameof(CostCenterInsert);
        internal const string CostCenterUpdateCenterFunctionSetClause = nameof(CostCenterUpdateCenterFunctionSetClause);
        internal const string CostCenterUpdateTargetId = nameof(CostCenterUpdateTargetId);
        internal const string CostCenterUpdateTargetIdWhereClause = nameof(CostCenterUpdateTargetIdWhereClause);
    }
}
