/*
 * Supplies the settings code's query, table and parameter keys as strings named after each member,
 * in two forms. Some are constants; others are methods that take params object[] but read none of
 * their arguments. A call such as QueryOfficeCompanyName(x, y) therefore returns
 * "QueryOfficeCompanyName" whatever x and y are. Backtick is the only member whose result depends
 * on its input.
 */
namespace RalveDor.AppForms.Settings
{
    /// <summary>Hidden SQL catalog named by its callers: each member returns its own name (the query text is not in the repo); nothing is decoded. Backtick quotes an identifier.</summary>
    internal static class CpaOfficeSqlCatalog
    {
        /// <summary>
        /// Constants are used without parentheses and the params members with them, so turning one
        /// form into the other changes every call site.
        /// </summary>
        internal const string AccountAccountCodeTextById = nameof(AccountAccountCodeTextById);
        internal const string AccountSelectIdAccCodeByNameTrimmed = nameof(AccountSelectIdAccCodeByNameTrimmed);
        internal const string AccountSetContactPersonForAccId = nameof(AccountSetContactPersonForAccId);
        internal const string AccountSetKostForAccId = nameof(AccountSetKostForAccId);
        internal const string AccountSetKostIfNullForAccId = nameof(AccountSetKostIfNullForAccId);
        internal const string AccountsBodyInsertDefaultCostType0 = nameof(AccountsBodyInsertDefaultCostType0);
        internal const string AccountsHeadInsertDefaultIncomeTypeO14 = nameof(AccountsHeadInsertDefaultIncomeTypeO14);
        internal const string AccountsTable = nameof(AccountsTable);
        /// <summary>
        /// Wraps a name in backticks and doubles each backtick inside it. For example, "my`col"
        /// becomes "my``col" after Replace and "`my``col`" in the end. A null name is treated as
        /// empty, giving just the pair of enclosing backticks.
        /// </summary>
        internal static string Backtick(string name) => "`" + (name ?? string.Empty).Replace("`", "``") + "`";
        internal const string CountAccountsWhereAccCodeEquals = nameof(CountAccountsWhereAccCodeEquals);
        internal const string CountAccountsWhereAccNameEqualsAndIdNotEquals = nameof(CountAccountsWhereAccNameEqualsAndIdNotEquals);
        internal const string CountColumnInSchema = nameof(CountColumnInSchema);
        internal const string CurrencySelectBaseIdRateAndDigits = nameof(CurrencySelectBaseIdRateAndDigits);
        /// <summary>
        /// The arguments are never read: zero arguments, a null array or any values all give the
        /// same result, which never includes them.
        /// </summary>
        internal static string InsertAccountClientSubLeafFlags(params object[] args) => nameof(InsertAccountClientSubLeafFlags);
        internal const string Natures = nameof(Natures);
        internal const string NextAccountsHeadJournalNumberDefaultIncomeType14 = nameof(NextAccountsHeadJournalNumberDefaultIncomeType14);
        internal const string OfficeFileCodePrefix = nameof(OfficeFileCodePrefix);
        /// <summary>
        /// The Param constants follow the same rule, e.g. ParamAccType is "ParamAccType", so a
        /// caller using one as a parameter name passes exactly that text.
        /// </summary>
        internal const string ParamAccAddress = nameof(ParamAccAddress);
        internal const string ParamAccKostId = nameof(ParamAccKostId);
        internal const string ParamAccNatures = nameof(ParamAccNatures);
        internal const string ParamAccStaffGroup = nameof(ParamAccStaffGroup);
        internal const string ParamAccType = nameof(ParamAccType);
        internal const string QueryCandidateDatabasesUsingSchemaCompat = nameof(QueryCandidateDatabasesUsingSchemaCompat);
        /// <summary>
        /// As with the other params members, the argument count does not matter and only the
        /// method's name comes back.
        /// </summary>
        internal static string QueryCostCentersIdCodeNameParentIdThreeColumns(params object[] args) => nameof(QueryCostCentersIdCodeNameParentIdThreeColumns);
        internal static string QueryFingerprintTablesWithStaging(params object[] args) => nameof(QueryFingerprintTablesWithStaging);
        internal static string QueryOfficeCompanyName(params object[] args) => nameof(QueryOfficeCompanyName);
        internal static string QuerySettingsKeyValueWhereKeyIn(params object[] args) => nameof(QuerySettingsKeyValueWhereKeyIn);
        internal const string SelectAccCodeWhereParIdEqualsAnyTradingOrNonTrading = nameof(SelectAccCodeWhereParIdEqualsAnyTradingOrNonTrading);
        internal const string SelectAccountByNameTrimmedTop1 = nameof(SelectAccountByNameTrimmedTop1);
        internal static string SelectAccountIdByAccCodePrefixFallback(params object[] args) => nameof(SelectAccountIdByAccCodePrefixFallback);
        internal static string SelectAccountIdByBaseCode(params object[] args) => nameof(SelectAccountIdByBaseCode);
        internal const string SelectAccountIdByNameTrimmedTop1 = nameof(SelectAccountIdByNameTrimmedTop1);
        internal const string SelectFinancialYearPeriodForCompany = nameof(SelectFinancialYearPeriodForCompany);
        internal const string SelectIdCostCenterWhereIdEqualsLimitOne = nameof(SelectIdCostCenterWhereIdEqualsLimitOne);
        internal static string SelectLeafAccountIdUnderParentId(params object[] args) => nameof(SelectLeafAccountIdUnderParentId);
        internal static string SelectParentCodesAccountByParentId(params object[] args) => nameof(SelectParentCodesAccountByParentId);
        internal const string SelectTopAccountByQuickKeyLikeSubKey = nameof(SelectTopAccountByQuickKeyLikeSubKey);
    }
}
