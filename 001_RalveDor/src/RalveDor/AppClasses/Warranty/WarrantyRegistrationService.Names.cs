/*
 * Gathers the named constants the warranty registration code refers to: SQL entries, column and
 * parameter names, setting keys, messages and savepoint stamps. It also adds one constant each to
 * two other partial classes in this namespace. Every value equals its member's name. Most are
 * private, so only the other parts of WarrantyRegistrationService can use them; the public ones
 * are compile-time constants, copied into each caller's compiled code.
 */
namespace RalveDor.AppClasses.Warranty
{
    // The warranty registration's SQL, column and parameter names, setting keys and messages, whose text was
    // not shipped: each returns its own name, so nothing is invented and the queries cannot run here.
    public static partial class WarrantyRegistrationService
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string DisplayTitleCustomerConfirmation = nameof(DisplayTitleCustomerConfirmation);
        /// <summary>
        /// From here on the values are string literals, not nameof as on the line above. Renaming
        /// one of these members leaves its old text in place, so the name and the value can drift
        /// apart, whereas DisplayTitleCustomerConfirmation follows its member on a rename.
        /// </summary>
        private const string DefaultCertSerialFormat = "DefaultCertSerialFormat";
        private const string HashMismatchDetail = "HashMismatchDetail";
        private const string InvoiceTypeParam = "InvoiceTypeParam";
        private const string LastInsertIdSql = "LastInsertIdSql";
        private const string MsgLogCodePrefix = "MsgLogCodePrefix";
        private const string MsgLogCodeSuffix = "MsgLogCodeSuffix";
        private const string MsgLogUnavailable = "MsgLogUnavailable";
        private const string MsgTemplateSaveLevel = "MsgTemplateSaveLevel";
        private const string MsgTransientLockRetry = "MsgTransientLockRetry";
        private const string OriginDetailColumn = "OriginDetailColumn";
        private const string PrefixLengthParam = "PrefixLengthParam";
        private const string QueuePolicyParam = "QueuePolicyParam";
        private const string QueueSourceTextParam = "QueueSourceTextParam";
        private const string ReturnInvoiceColumn = "ReturnInvoiceColumn";
        private const string SettingCertSerialFormat = "SettingCertSerialFormat";
        /// <summary>
        /// The constants are in alphabetical order, so the Sql-prefixed query entries form one run
        /// from here to SqlTermsInsertStagedSnapshot, in no order of use.
        /// </summary>
        private const string SqlCertificateTermsByInvoice = "SqlCertificateTermsByInvoice";
        private const string SqlMaxCertSuffix = "SqlMaxCertSuffix";
        private const string SqlQueueDeleteForTexts = "SqlQueueDeleteForTexts";
        private const string SqlQueueInsertRefresh = "SqlQueueInsertRefresh";
        private const string SqlRegistrationActivate = "SqlRegistrationActivate";
        private const string SqlRegistrationActivationState = "SqlRegistrationActivationState";
        private const string SqlRegistrationInsert = "SqlRegistrationInsert";
        private const string SqlRegistrationUpdate = "SqlRegistrationUpdate";
        private const string SqlRegistrationVoidByInvoice = "SqlRegistrationVoidByInvoice";
        private const string SqlRegistrationVoidByReturn = "SqlRegistrationVoidByReturn";
        private const string SqlRegistrationVoidNoCert = "SqlRegistrationVoidNoCert";
        private const string SqlRegistrationsReportLimit = "SqlRegistrationsReportLimit";
        private const string SqlRegistrationsReportSelect = "SqlRegistrationsReportSelect";
        private const string SqlRegistrationsSearch = "SqlRegistrationsSearch";
        private const string SqlRegistrationsSearchAll = "SqlRegistrationsSearchAll";
        private const string SqlRegistrationsSearchFiltered = "SqlRegistrationsSearchFiltered";
        /// <summary>
        /// Only the release half of the advisory-lock pair lives in this class. The get half is the
        /// public SqlGetAdvisoryLock of DbIntrospectionService further down this file.
        /// </summary>
        private const string SqlReleaseAdvisoryLock = "SqlReleaseAdvisoryLock";
        private const string SqlReturnOriginDetails = "SqlReturnOriginDetails";
        private const string SqlSaleDetailReturnedExcludingInvoice = "SqlSaleDetailReturnedExcludingInvoice";
        private const string SqlSaleDetailSoldQty = "SqlSaleDetailSoldQty";
        private const string SqlSelectInvoiceRegsForUpdate = "SqlSelectInvoiceRegsForUpdate";
        private const string SqlSerialReturnInvoice = "SqlSerialReturnInvoice";
        private const string SqlTermsByContentHash = "SqlTermsByContentHash";
        private const string SqlTermsDeleteSnapshot = "SqlTermsDeleteSnapshot";
        private const string SqlTermsHeader = "SqlTermsHeader";
        private const string SqlTermsInsertPersonalSnapshot = "SqlTermsInsertPersonalSnapshot";
        private const string SqlTermsInsertStagedSnapshot = "SqlTermsInsertStagedSnapshot";
        private const string SrcDetailColumn = "SrcDetailColumn";
        /// <summary>
        /// The three Stamp constants name the savepoint, release and rollback steps as written.
        /// Each holds its own name, so the three values are distinct.
        /// </summary>
        private const string StampFlashbackRelease = "StampFlashbackRelease";
        private const string StampFlashbackRollback = "StampFlashbackRollback";
        private const string StampFlashbackSavepoint = "StampFlashbackSavepoint";
        private const string TerminologyCreatedFrom = "TerminologyCreatedFrom";
        private const string TermsColumnId = "TermsColumnId";
        private const string TermsColumnPlainBody = "TermsColumnPlainBody";
        private const string TermsColumnStagedBody = "TermsColumnStagedBody";
        private const string TermsFormatColumn = "TermsFormatColumn";
        private const string TermsPersonalTitle = "TermsPersonalTitle";
        /// <summary>
        /// Like MsgLogCodePrefix and MsgLogCodeSuffix, this pair comes as two separate constants,
        /// each holding its own name rather than a shared piece of text.
        /// </summary>
        private const string TermsStagingNotePrefix = "TermsStagingNotePrefix";
        private const string TermsStagingNoteSuffix = "TermsStagingNoteSuffix";
        private const string TermsTemplateColumn = "TermsTemplateColumn";
        private const string TokenSerial = "TokenSerial";
        private const string UnitFactorColumn = "UnitFactorColumn";
        private const string WarrantyReportModuleName = "WarrantyReportModuleName";
    }

    public static partial class DbIntrospectionService
    {
        /// <summary>
        /// A public const of the DbIntrospectionService partial class. Code in other assemblies
        /// that reads it gets the value copied in when that code is compiled, so changing it here
        /// needs those callers rebuilt.
        /// </summary>
        public const string SqlGetAdvisoryLock = "SqlGetAdvisoryLock";
    }

    public static partial class MelroliaEditorDocumentFormat
    {
        /// <summary>
        /// This is public as well, so the same compile-time copying applies. An ordinal comparison
        /// against it matches only the exact, case-sensitive text "RichFormatted".
        /// </summary>
        public const string RichFormatted = "RichFormatted";
    }
}
