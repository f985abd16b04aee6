/*
 * Provides a fixed set of string constants whose values are their own identifiers, so referring
 * code gets compiler-checked names instead of free-typed literals. The class holds no state and no
 * methods, and each value is fixed at compile time.
 */
namespace RalveDor.AppReports.Common
{
    /// <summary>Hidden-string holder named by CpaAuditWorkingPaperService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MasterAccounts
    {
        /// <summary>
        /// nameof yields the identifier text, so Family11 holds "Family11". Renaming a constant
        /// also changes its value, so any stored text matching the old name would stop matching.
        /// </summary>
        internal const string Family11 = nameof(Family11);
        internal const string Family1103 = nameof(Family1103);
        internal const string Family1120 = nameof(Family1120);
        internal const string Family1140 = nameof(Family1140);
        internal const string Family12 = nameof(Family12);
        internal const string Family2112 = nameof(Family2112);
        internal const string Family21211 = nameof(Family21211);
        internal const string Family21241 = nameof(Family21241);
        internal const string Family221 = nameof(Family221);
        internal const string Family2212 = nameof(Family2212);
        internal const string Family2651 = nameof(Family2651);
        internal const string Family281 = nameof(Family281);
        internal const string Family31 = nameof(Family31);
        internal const string Family3101 = nameof(Family3101);
        internal const string Family3103 = nameof(Family3103);
        internal const string Family32012 = nameof(Family32012);
        internal const string Family3315 = nameof(Family3315);
        internal const string Family52 = nameof(Family52);
        internal const string Family5201 = nameof(Family5201);
        internal const string Family5202 = nameof(Family5202);
        internal const string Family521 = nameof(Family521);
        internal const string Family522 = nameof(Family522);
        /// <summary>
        /// Prefixed names follow the same rule: FamilyLegacyFx2116 holds exactly
        /// "FamilyLegacyFx2116", with no part stripped or shortened.
        /// </summary>
        internal const string FamilyCore1106 = nameof(FamilyCore1106);
        internal const string FamilyLegacy211 = nameof(FamilyLegacy211);
        internal const string FamilyLegacy3209 = nameof(FamilyLegacy3209);
        internal const string FamilyLegacyCurrentYearActivity = nameof(FamilyLegacyCurrentYearActivity);
        internal const string FamilyLegacyFx2116 = nameof(FamilyLegacyFx2116);
        internal const string FamilyLegacyRevenue5201 = nameof(FamilyLegacyRevenue5201);
        /// <summary>
        /// Root entries are separate values, and no link between any Root entry and any Family
        /// entry is expressed here.
        /// </summary>
        internal const string Root1 = nameof(Root1);
        internal const string Root2 = nameof(Root2);
        internal const string Root3 = nameof(Root3);
        internal const string Root4 = nameof(Root4);
        internal const string RootAssetsSecondary = nameof(RootAssetsSecondary);
        internal const string RootEquityNumeric = nameof(RootEquityNumeric);
        /// <summary>
        /// Every identifier differs, so every value is distinct. A repeated value would need a
        /// repeated member name, which the compiler rejects.
        /// </summary>
        internal const string RootLiabilities = nameof(RootLiabilities);
    }
}
