/*
 * Supplies string constants for the concrete billing code to read by member name; the values share
 * no state and need no call order. Public const values are copied into calling assemblies when
 * those compile, so a changed value reaches another assembly only after that assembly is rebuilt.
 */
namespace RalveDor.AppClasses.Workshop
{
    // Holder of the consolidated concrete billing's SQL and messages, whose text was not shipped: each member returns its own name, so nothing is invented and the queries cannot run here.
    public static partial class ConcreteBillingSql
    {
        /// <summary>
        /// The value is a plain literal, not nameof, so renaming this or any member below keeps its
        /// old text until the literal is edited as well.
        /// </summary>
        public const string AuditCancelTemplate = "AuditCancelTemplate";
        public const string AuditPostedNotes = "AuditPostedNotes";
        public const string CancelSuccessFormat = "CancelSuccessFormat";
        public const string ClosingParen = "ClosingParen";
        /// <summary>
        /// Joined around a value, the pair gives both names with the value between them. For
        /// example, DispatchFilterPrefix + "7" + DispatchFilterSuffix yields
        /// "DispatchFilterPrefix7DispatchFilterSuffix".
        /// </summary>
        public const string DispatchFilterPrefix = "DispatchFilterPrefix";
        public const string DispatchFilterSuffix = "DispatchFilterSuffix";
        /// <summary>
        /// All 41 values in this class are distinct, so an equality test against one member matches
        /// no other.
        /// </summary>
        public const string ErrCancelInvalidInvoice = "ErrCancelInvalidInvoice";
        public const string ErrCancelMissingReason = "ErrCancelMissingReason";
        public const string ErrDispatchAlreadyInvoiced = "ErrDispatchAlreadyInvoiced";
        public const string ErrDispatchUpdateMismatch = "ErrDispatchUpdateMismatch";
        public const string ErrInvoiceSaveFailed = "ErrInvoiceSaveFailed";
        public const string ErrNoRemainingQuantity = "ErrNoRemainingQuantity";
        public const string ErrOrderMissingCustomer = "ErrOrderMissingCustomer";
        public const string ErrOrderMissingQuantity = "ErrOrderMissingQuantity";
        public const string ErrOrderMissingService = "ErrOrderMissingService";
        public const string ErrOrderNotFound = "ErrOrderNotFound";
        public const string ErrTrailCustomer = "ErrTrailCustomer";
        public const string ErrTrailDispatchInvoiced = "ErrTrailDispatchInvoiced";
        public const string ErrTrailNoRemaining = "ErrTrailNoRemaining";
        public const string ErrTrailQuantity = "ErrTrailQuantity";
        public const string ErrTrailService = "ErrTrailService";
        public const string ErrTrailUpdateMismatch = "ErrTrailUpdateMismatch";
        public const string ErrTrailUpdateMissing = "ErrTrailUpdateMissing";
        public const string FailureCancelDefault = "FailureCancelDefault";
        public const string FailureCancelWithDetailPrefix = "FailureCancelWithDetailPrefix";
        public const string FailurePostDefault = "FailurePostDefault";
        public const string FailurePostWithDetailPrefix = "FailurePostWithDetailPrefix";
        public const string GroupDispatchesClause = "GroupDispatchesClause";
        /// <summary>
        /// Handed to string.Format, this text has no braces, so it comes back unchanged and any
        /// arguments are left out; the same holds for SuccessFormat and CancelSuccessFormat.
        /// </summary>
        public const string NotesFormat = "NotesFormat";
        public const string PermDeniedPrefix = "PermDeniedPrefix";
        public const string PermDeniedSuffix = "PermDeniedSuffix";
        public const string ReleaseDispatchesInvoiced = "ReleaseDispatchesInvoiced";
        public const string SelectDefaultStoreMain = "SelectDefaultStoreMain";
        public const string SelectDispatchesByInvoice = "SelectDispatchesByInvoice";
        public const string SelectDispatchesForAggregation = "SelectDispatchesForAggregation";
        public const string SelectFallbackStoreId = "SelectFallbackStoreId";
        public const string SelectOrderHeader = "SelectOrderHeader";
        public const string SelectServicePriceDiscount = "SelectServicePriceDiscount";
        public const string SelectUnbilledDispatches = "SelectUnbilledDispatches";
        public const string SuccessFormat = "SuccessFormat";
        public const string UpdateDispatchesInvoiced = "UpdateDispatchesInvoiced";
    }
}
