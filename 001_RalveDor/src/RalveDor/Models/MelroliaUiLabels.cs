/*
 * Holds the cost center label keys as internal constants, so only code in this assembly can use
 * them. Each value is its member's identifier through nameof, which keeps all eleven values
 * distinct and makes a rename change the text callers receive. As constants, they are copied into
 * each caller when it compiles.
 */
namespace RalveDor.Models
{
    /// <summary>Hidden-string holder named by CostCenter.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaUiLabels
    {
        /// <summary>
        /// The five DeleteStructuralDependency labels differ only in their middle word, and that
        /// word alone keeps their values apart.
        /// </summary>
        internal const string CostCenterDeleteBoqStructuralDependency = nameof(CostCenterDeleteBoqStructuralDependency);
        internal const string CostCenterDeleteEmployeesStructuralDependency = nameof(CostCenterDeleteEmployeesStructuralDependency);
        internal const string CostCenterDeleteItemsStructuralDependency = nameof(CostCenterDeleteItemsStructuralDependency);
        internal const string CostCenterDeleteJournalStructuralDependency = nameof(CostCenterDeleteJournalStructuralDependency);
        internal const string CostCenterDeleteProjectMasterStructuralDependency = nameof(CostCenterDeleteProjectMasterStructuralDependency);
        internal const string CostCenterDeleteTargetMissing = nameof(CostCenterDeleteTargetMissing);
        internal const string CostCenterParentCircular = nameof(CostCenterParentCircular);
        internal const string CostCenterParentMissing = nameof(CostCenterParentMissing);
        internal const string CostCenterParentRelationInvalid = nameof(CostCenterParentRelationInvalid);
        internal const string CostCenterSelfParent = nameof(CostCenterSelfParent);
        internal const string CostCenterStandardModeCover = nameof(CostCenterStandardModeCover);
    }
}
