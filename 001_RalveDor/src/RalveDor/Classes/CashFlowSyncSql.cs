/*
 * Defines thirty-one string constants for cash-flow syncing: column names, parameter names, three
 * query members, one lookup query and a message part. Each holds its own identifier through
 * nameof. The members are sorted by name, so the Col, Param and Sql groups sit in their own
 * blocks.
 */
namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class CashFlowSyncSql
    {
        /// <summary>
        /// The value is the bare identifier, so CashFlow_ColAccountCode holds
        /// "CashFlow_ColAccountCode". Renaming a member changes its value too.
        /// </summary>
        public const string CashFlow_ColAccountCode = nameof(CashFlow_ColAccountCode);
        public const string CashFlow_ColAccountId = nameof(CashFlow_ColAccountId);
        public const string CashFlow_ColAccountName = nameof(CashFlow_ColAccountName);
        public const string CashFlow_ColAutoRuleCode = nameof(CashFlow_ColAutoRuleCode);
        public const string CashFlow_ColBucket = nameof(CashFlow_ColBucket);
        /// <summary>
        /// The column is named ExcludeFromCashFlow but its parameter partner is
        /// CashFlow_ParamExclude, so pairs are not always spelled alike.
        /// </summary>
        public const string CashFlow_ColExcludeFromCashFlow = nameof(CashFlow_ColExcludeFromCashFlow);
        public const string CashFlow_ColIsNonCash = nameof(CashFlow_ColIsNonCash);
        public const string CashFlow_ColNotes = nameof(CashFlow_ColNotes);
        public const string CashFlow_ColRegId = nameof(CashFlow_ColRegId);
        public const string CashFlow_ColRegNo = nameof(CashFlow_ColRegNo);
        public const string CashFlow_ColSection = nameof(CashFlow_ColSection);
        public const string CashFlow_ColSourceDocId = nameof(CashFlow_ColSourceDocId);
        public const string CashFlow_ColSourceDocType = nameof(CashFlow_ColSourceDocType);
        public const string CashFlow_ColSourceModule = nameof(CashFlow_ColSourceModule);
        /// <summary>
        /// CashFlow_GetRegHeadIdByRefSql sorts between the Col and Param blocks because of its
        /// name, not because of its role.
        /// </summary>
        public const string CashFlow_GetRegHeadIdByRefSql = nameof(CashFlow_GetRegHeadIdByRefSql);
        public const string CashFlow_MessageClosingQuote = nameof(CashFlow_MessageClosingQuote);
        /// <summary>
        /// Column and parameter names are separate members even where they pair, as
        /// CashFlow_ColBucket with CashFlow_ParamBucket. Renaming one leaves the other unchanged.
        /// Some parameters, such as CashFlow_ParamHeadRef, have no column partner.
        /// </summary>
        public const string CashFlow_ParamAutoRuleCode = nameof(CashFlow_ParamAutoRuleCode);
        public const string CashFlow_ParamBucket = nameof(CashFlow_ParamBucket);
        public const string CashFlow_ParamExclude = nameof(CashFlow_ParamExclude);
        public const string CashFlow_ParamHeadRef = nameof(CashFlow_ParamHeadRef);
        public const string CashFlow_ParamHeadRegId = nameof(CashFlow_ParamHeadRegId);
        public const string CashFlow_ParamIsNonCash = nameof(CashFlow_ParamIsNonCash);
        public const string CashFlow_ParamNotes = nameof(CashFlow_ParamNotes);
        public const string CashFlow_ParamRegHeadId = nameof(CashFlow_ParamRegHeadId);
        public const string CashFlow_ParamSectionId = nameof(CashFlow_ParamSectionId);
        public const string CashFlow_ParamSourceDocId = nameof(CashFlow_ParamSourceDocId);
        public const string CashFlow_ParamSourceDocType = nameof(CashFlow_ParamSourceDocType);
        public const string CashFlow_ParamSourceModule = nameof(CashFlow_ParamSourceModule);
        /// <summary>
        /// All three query members end in Sql and share the same nameof pattern as the column and
        /// parameter names.
        /// </summary>
        public const string CashFlow_SelectManualLinesSql = nameof(CashFlow_SelectManualLinesSql);
        public const string CashFlow_SelectRegHeadLineCandidatesSql = nameof(CashFlow_SelectRegHeadLineCandidatesSql);
        public const string CashFlow_UpdateManualLineMetaSql = nameof(CashFlow_UpdateManualLineMetaSql);
    }
}
