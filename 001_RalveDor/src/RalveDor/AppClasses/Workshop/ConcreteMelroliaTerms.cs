/*
 * Supplies message and label constants for the concrete dispatch code to read by member name, with
 * no shared state or call order. The class is internal, so other assemblies see none of these
 * names unless this assembly grants them access.
 */
namespace RalveDor.AppClasses.Workshop
{
    /// <summary>
    /// Messages of the concrete dispatch service, named by its callers: each returns its own name, so keys stay distinct and no wording is invented.
    /// </summary>
    internal static class ConcreteMelroliaTerms
    {
        /// <summary>
        /// Values are literals rather than nameof, so renaming a member keeps its old text, and the
        /// value then no longer matches the name.
        /// </summary>
        public const string AuditDispatchVehicleReassign = "AuditDispatchVehicleReassign";
        /// <summary>
        /// Given to string.Format, a Fmt value has no braces, so it is returned unchanged and any
        /// arguments do not appear.
        /// </summary>
        public const string AuditTrailDispatchVehicleOldNewNoteFmt = "AuditTrailDispatchVehicleOldNewNoteFmt";
        public const string AuditTrailDispatchVehicleReassignNoteFmt = "AuditTrailDispatchVehicleReassignNoteFmt";
        public const string AutoDispatchCodePending = "AutoDispatchCodePending";
        /// <summary>
        /// Prefixed to a number, the result is the name followed by the digits. For example,
        /// AutoDispatchCodePrefix + "15" gives "AutoDispatchCodePrefix15".
        /// </summary>
        public const string AutoDispatchCodePrefix = "AutoDispatchCodePrefix";
        public const string AutoTicketNumberPrefix = "AutoTicketNumberPrefix";
        public const string ConcreteOpDispatchSavedAndSnapshotRefreshed = "ConcreteOpDispatchSavedAndSnapshotRefreshed";
        public const string ConcreteOpFleetReassignDone = "ConcreteOpFleetReassignDone";
        public const string ConcreteOpSaved = "ConcreteOpSaved";
        public const string DocTypeDispatch = "DocTypeDispatch";
        public const string ErrDispatchJournalPostedEditConfirmForbidden = "ErrDispatchJournalPostedEditConfirmForbidden";
        public const string ErrDispatchLoadExceedsVehicleCapacity = "ErrDispatchLoadExceedsVehicleCapacity";
        public const string ErrDispatchLoadedExceedsNewVehicleCapacityM3 = "ErrDispatchLoadedExceedsNewVehicleCapacityM3";
        /// <summary>
        /// Used as a suffix, it is appended as it stands, with no leading space, so the preceding
        /// text runs straight into the name.
        /// </summary>
        public const string ErrDispatchNegativeOrAboveLoadedSuffix = "ErrDispatchNegativeOrAboveLoadedSuffix";
        public const string ErrDispatchNewVehicleMissing = "ErrDispatchNewVehicleMissing";
        public const string ErrDispatchNewVehicleRequired = "ErrDispatchNewVehicleRequired";
        public const string ErrDispatchNotFound = "ErrDispatchNotFound";
        public const string ErrDispatchNotIdentified = "ErrDispatchNotIdentified";
        public const string ErrDispatchPostedToJournalEditOrDelete = "ErrDispatchPostedToJournalEditOrDelete";
        public const string ErrDispatchReturnExceedsLoaded = "ErrDispatchReturnExceedsLoaded";
        public const string ErrDispatchVehicleReassignMustDiffer = "ErrDispatchVehicleReassignMustDiffer";
        public const string ErrDispatchVehicleReassignReasonRequired = "ErrDispatchVehicleReassignReasonRequired";
        public const string UiOpFailed = "UiOpFailed";
        public const string UiOpGenericFail = "UiOpGenericFail";
        public const string UiValidationLoadQty = "UiValidationLoadQty";
        public const string UiValidationOrderRequired = "UiValidationOrderRequired";
        public const string UiValidationVehicle = "UiValidationVehicle";
    }
}
