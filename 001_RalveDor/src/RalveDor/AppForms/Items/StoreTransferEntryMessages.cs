/*
 * Holds string constants whose values, through nameof, are exactly their own identifiers. Any
 * caller that shows, compares or runs one of them gets that identifier text.
 */
namespace RalveDor.AppForms.Items
{
    /// <summary>Texts and the post-lock SQL of the store transfer service, named by their callers; none
    /// was shipped, so each returns its own name.</summary>
    internal static class StoreTransferEntryMessages
    {
        /// <summary>
        /// No two members share a value, because identifiers within one class are distinct, so
        /// callers can tell these apart by value.
        /// </summary>
        public const string AlreadyPostedRace = nameof(AlreadyPostedRace);
        public const string AuditTitleCreate = nameof(AuditTitleCreate);
        public const string AuditTitleDelete = nameof(AuditTitleDelete);
        public const string AuditTitlePost = nameof(AuditTitlePost);
        public const string AuditTitleUnknown = nameof(AuditTitleUnknown);
        public const string AuditTitleUnpost = nameof(AuditTitleUnpost);
        public const string AuditTitleUpdate = nameof(AuditTitleUpdate);
        public const string CostCenterUnavailable = nameof(CostCenterUnavailable);
        public const string DuplicateNumber = nameof(DuplicateNumber);
        public const string IncompleteData = nameof(IncompleteData);
        public const string PostCheckFailed = nameof(PostCheckFailed);
        public const string PostFailed = nameof(PostFailed);
        public const string PostFiscalYearClosed = nameof(PostFiscalYearClosed);
        public const string PostNoOpenFiscalYear = nameof(PostNoOpenFiscalYear);
        public const string PostRequiresLogin = nameof(PostRequiresLogin);
        public const string SaveCancelled = nameof(SaveCancelled);
        public const string SaveFailed = nameof(SaveFailed);
        /// <summary>
        /// Its value is the identifier text itself, like every other member here.
        /// </summary>
        public const string SqlTransferPostLock = nameof(SqlTransferPostLock);
    }
}
