/*
 * Gathers several partial classes, declared in three blocks of the same namespace, that hold
 * string keys. Unlike the nameof holders, each value is a literal copy of its member's name, so
 * renaming a member leaves its value unchanged unless the literal is edited too. Other parts of
 * these partial classes may add members, and a name repeated across parts fails to compile.
 */
namespace RalveDor.Models
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static partial class DB
    {
        /// <summary>
        /// Nothing links each literal to its member name, so the compiler would not notice if the
        /// two drifted apart.
        /// </summary>
        public const string BaseCost = "BaseCost";
        public const string ItemUnitID = "ItemUnitID";
        public const string OriginDetailID = "OriginDetailID";
        public const string Quantity = "Quantity";
    }

    public static partial class DaqiqAppContracts
    {
        /// <summary>
        /// AuditAction, AuditModule and Setting are nested in DaqiqAppContracts, so callers reach
        /// them through both names, as in DaqiqAppContracts.Setting.KeyRequired.
        /// </summary>
        public static class AuditAction
        {
            public const string Update = "Update";
        }
        public static class AuditModule
        {
            public const string ApplicationSettings = "ApplicationSettings";
        }
        public static class Setting
        {
            /// <summary>
            /// BooleanFalse and BooleanTrue are different strings, so a value compared against one
            /// of them cannot match the other.
            /// </summary>
            public const string BooleanFalse = "BooleanFalse";
            public const string BooleanTrue = "BooleanTrue";
            public const string FirstRunLockMessage = "FirstRunLockMessage";
            public const string KeyRequired = "KeyRequired";
            public const string MaskedPrefix = "MaskedPrefix";
            public const string MaskedSuffix = "MaskedSuffix";
            public const string NoPreviousValue = "NoPreviousValue";
            public const string NoReasonGiven = "NoReasonGiven";
            public const string NullOrEmpty = "NullOrEmpty";
            public const string UpdateNewSeparator = "UpdateNewSeparator";
            public const string UpdateOldNewReasonPrefix = "UpdateOldNewReasonPrefix";
            public const string UpdateReasonSeparator = "UpdateReasonSeparator";
        }
    }

    public static partial class InstallmentPlanConstants
    {
        /// <summary>
        /// The InstallmentPlanConstants values are all distinct, so a status or mode string matches
        /// at most one of them.
        /// </summary>
        public const string InstStatusOverduePrefix = "InstStatusOverduePrefix";
        public const string InstStatusPaid = "InstStatusPaid";
        public const string InstStatusUnpaid = "InstStatusUnpaid";
        public const string InterestBaseOutstanding = "InterestBaseOutstanding";
        public const string InterestBracketRuleRoundUp = "InterestBracketRuleRoundUp";
        public const string InterestModeGeometric = "InterestModeGeometric";
    }
}
namespace RalveDor.Models
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static partial class ClsKeys
    {
        public const string IDisplay = "IDisplay";
    }

    public static partial class DaqiqAppErrorCodes
    {
        /// <summary>
        /// These error codes keep the upper-case spelling of their member names in their literals.
        /// </summary>
        public const string AUDIT_WRITE_FAILED = "AUDIT_WRITE_FAILED";
        public const string INSTALLMENT_PROFIT_REPORT_FAILED = "INSTALLMENT_PROFIT_REPORT_FAILED";
    }

    public static partial class MelroliaCanonicalStrings
    {
        /// <summary>
        /// Catalog is nested in MelroliaCanonicalStrings, so its keys are reached through both
        /// class names.
        /// </summary>
        public static class Catalog
        {
            public const string CostCenterReferenceColumn = "CostCenterReferenceColumn";
            public const string TableName = "TableName";
        }
    }

    public static partial class MelroliaCostCenterConstants
    {
        public const string ErrPointValidateCostCenterDeleteDependencies = "ErrPointValidateCostCenterDeleteDependencies";
    }
}
namespace RalveDor.Models
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static partial class CDataAccess
    {
        public const string DISCOUNT_SCOPE_CATEGORIES = "DISCOUNT_SCOPE_CATEGORIES";
        public const string DISCOUNT_SCOPE_EXCLUDE = "DISCOUNT_SCOPE_EXCLUDE";
        public const string DISCOUNT_STATUS_ACTIVE = "DISCOUNT_STATUS_ACTIVE";
        public const string DISCOUNT_TYPE_PERCENT = "DISCOUNT_TYPE_PERCENT";
    }
}
