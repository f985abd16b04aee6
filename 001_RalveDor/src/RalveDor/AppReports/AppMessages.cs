/*
 * Message keys as internal string constants, each holding the text of its own identifier, plus the
 * method ExportFileLockedHint, which also returns its own name. Because the values are the names,
 * no two members share a value, and a rename changes the text.
 */
namespace RalveDor.AppReports
{
    /// <summary>Hidden-string holder named by FinancialStatementValidationService.cs and UnifiedGridReportHelper.cs: each
    /// member returns its own name; nothing is decoded. It stands in RalveDor.AppReports, where the callers' lookup of
    /// AppMessages reaches it before the RalveDor.AppMessages namespace.</summary>
    internal static class AppMessages
    {
        /// <summary>
        /// None of these values contains a brace, so passing any of them to string.Format as the
        /// format string returns the text unchanged and ignores extra arguments.
        /// </summary>
        internal const string ActionExport = nameof(ActionExport);
        internal const string AppCaption = nameof(AppCaption);
        internal const string ExportFailed = nameof(ExportFailed);
        internal const string ExportSaveTitle = nameof(ExportSaveTitle);
        internal const string ExportSuccess = nameof(ExportSuccess);
        internal const string ExportSuccessTitle = nameof(ExportSuccessTitle);
        /// <summary>
        /// FinCurrencyFormat holds the text of its own name, not a numeric pattern.
        /// </summary>
        internal const string FinCurrencyFormat = nameof(FinCurrencyFormat);
        internal const string FinLineAssets = nameof(FinLineAssets);
        internal const string FinLineEndPeriodCash = nameof(FinLineEndPeriodCash);
        internal const string FinLineOperatingActivities = nameof(FinLineOperatingActivities);
        /// <summary>
        /// FinPurchPreSuffix and FinSalesPrefix hold their names, so text joined to either carries
        /// those names verbatim; for example, FinSalesPrefix + "001" gives "FinSalesPrefix001".
        /// </summary>
        internal const string FinPurchPreSuffix = nameof(FinPurchPreSuffix);
        internal const string FinSalesPrefix = nameof(FinSalesPrefix);
        /// <summary>
        /// FinValidationAccountsUnmapped and FinValidationAccountsUnmappedCodes hold different
        /// values even though one name begins the other, so a StartsWith test on the first matches
        /// both.
        /// </summary>
        internal const string FinValidationAccountsUnclassified = nameof(FinValidationAccountsUnclassified);
        internal const string FinValidationAccountsUnmapped = nameof(FinValidationAccountsUnmapped);
        internal const string FinValidationAccountsUnmappedCodes = nameof(FinValidationAccountsUnmappedCodes);
        internal const string FinValidationAddPccManual = nameof(FinValidationAddPccManual);
        internal const string FinValidationAllocationDiscountConflict = nameof(FinValidationAllocationDiscountConflict);
        internal const string FinValidationBalanceMismatch = nameof(FinValidationBalanceMismatch);
        internal const string FinValidationBalanceWorkingNotAdded = nameof(FinValidationBalanceWorkingNotAdded);
        internal const string FinValidationCfOkMsg = nameof(FinValidationCfOkMsg);
        internal const string FinValidationCfUntiedMinus = nameof(FinValidationCfUntiedMinus);
        internal const string FinValidationCfUntiedPlus = nameof(FinValidationCfUntiedPlus);
        /// <summary>
        /// Concatenating FinValidationCodePrefix, the code 12 and FinValidationCodesClose gives
        /// "FinValidationCodePrefix12FinValidationCodesClose".
        /// </summary>
        internal const string FinValidationCodePrefix = nameof(FinValidationCodePrefix);
        internal const string FinValidationCodesClose = nameof(FinValidationCodesClose);
        internal const string FinValidationColMissingPost = nameof(FinValidationColMissingPost);
        internal const string FinValidationColMissingPre = nameof(FinValidationColMissingPre);
        internal const string FinValidationDierySarfatUnmapped = nameof(FinValidationDierySarfatUnmapped);
        internal const string FinValidationDiffInclProfitNew = nameof(FinValidationDiffInclProfitNew);
        internal const string FinValidationDiffPrimaryNote = nameof(FinValidationDiffPrimaryNote);
        /// <summary>
        /// FinValidationEmpty holds "FinValidationEmpty", a non-empty string, so it never satisfies
        /// string.IsNullOrEmpty.
        /// </summary>
        internal const string FinValidationEmpty = nameof(FinValidationEmpty);
        internal const string FinValidationEqAdjSum = nameof(FinValidationEqAdjSum);
        internal const string FinValidationEqLegacy = nameof(FinValidationEqLegacy);
        internal const string FinValidationEqOkMsg = nameof(FinValidationEqOkMsg);
        internal const string FinValidationExpNetDisplay = nameof(FinValidationExpNetDisplay);
        internal const string FinValidationExpenseAccruedUnbalanced = nameof(FinValidationExpenseAccruedUnbalanced);
        internal const string FinValidationFaAccMappingJournal = nameof(FinValidationFaAccMappingJournal);
        internal const string FinValidationFaAccMappingMissing = nameof(FinValidationFaAccMappingMissing);
        /// <summary>
        /// Despite the Fmt suffix, the value has no {0}-style tokens, so string.Format with it
        /// yields "FinValidationLineColumnsMismatchFmt" and drops every argument.
        /// </summary>
        internal const string FinValidationLineColumnsMismatchFmt = nameof(FinValidationLineColumnsMismatchFmt);
        internal const string FinValidationMarketingLiabilityAmount = nameof(FinValidationMarketingLiabilityAmount);
        internal const string FinValidationMarketingLiabilityExcluded = nameof(FinValidationMarketingLiabilityExcluded);
        internal const string FinValidationMovementsUnclassified = nameof(FinValidationMovementsUnclassified);
        internal const string FinValidationMovementsUnclassifiedFix = nameof(FinValidationMovementsUnclassifiedFix);
        /// <summary>
        /// FinValidationNon441Gets and FinValidationNot441Ok keep the digits in their values; for
        /// example, FinValidationNot441Ok holds "FinValidationNot441Ok".
        /// </summary>
        internal const string FinValidationNon441Gets = nameof(FinValidationNon441Gets);
        internal const string FinValidationNot441Ok = nameof(FinValidationNot441Ok);
        /// <summary>
        /// FinValidationOkCode and FinValidationOkMsg differ in value, "FinValidationOkCode" versus
        /// "FinValidationOkMsg", and the Cf, Eq and Pl Ok messages also differ from each other.
        /// </summary>
        internal const string FinValidationOkCode = nameof(FinValidationOkCode);
        internal const string FinValidationOkMsg = nameof(FinValidationOkMsg);
        internal const string FinValidationOpProfitMismatch = nameof(FinValidationOpProfitMismatch);
        internal const string FinValidationPccBindingsMissing = nameof(FinValidationPccBindingsMissing);
        internal const string FinValidationPlLinesMissing = nameof(FinValidationPlLinesMissing);
        internal const string FinValidationPlOkMsg = nameof(FinValidationPlOkMsg);
        internal const string FinValidationPlRevenuesAssigned = nameof(FinValidationPlRevenuesAssigned);
        /// <summary>
        /// FinValidationProcurementClose2 keeps its trailing digit and holds
        /// "FinValidationProcurementClose2".
        /// </summary>
        internal const string FinValidationProcurementClose2 = nameof(FinValidationProcurementClose2);
        internal const string FinValidationProcurementImbalance = nameof(FinValidationProcurementImbalance);
        internal const string FinValidationRevOrExpenseAddParam = nameof(FinValidationRevOrExpenseAddParam);
        internal const string FinValidationRevOrExpenseUnclassified = nameof(FinValidationRevOrExpenseUnclassified);
        internal const string FinValidationSecondaryImproveMapping = nameof(FinValidationSecondaryImproveMapping);
        internal const string FinValidationSecondaryReadMapping = nameof(FinValidationSecondaryReadMapping);
        internal const string NoDataToExport = nameof(NoDataToExport);
        /// <summary>
        /// The fileName argument does not reach the result: any value, null or empty included,
        /// yields "ExportFileLockedHint". Because this is a method rather than a const, it is
        /// evaluated at run time and cannot appear in a case label or an attribute argument.
        /// </summary>
        internal static string ExportFileLockedHint(string fileName) => nameof(ExportFileLockedHint);
    }
}
