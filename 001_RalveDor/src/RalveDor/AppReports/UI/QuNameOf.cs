/*
 * Supplies string constants that each equal their own identifier through nameof, so LANG_ACCOUNT
 * holds exactly the twelve characters LANG_ACCOUNT. Because they are const, the compiler copies
 * each value into every place that uses it. They can also appear where C# demands a constant, such
 * as switch case labels and attribute arguments. No member reads any state or resource.
 */
namespace RalveDor.AppReports.UI
{
    /// <summary>Hidden-string holder named by RptOpsCashVouchers.cs and its designer: each member returns its own name; nothing is decoded.</summary>
    internal static class QuNameOf
    {
        /// <summary>
        /// Renaming any member here changes its value as well as its name, so text keyed or
        /// compared by the old value will no longer match. The class offers no other lookup by key.
        /// </summary>
        internal const string LANG_ACCOUNT = nameof(LANG_ACCOUNT);
        /// <summary>
        /// Distinct from LANG_ACCOUNT because the _COLON suffix is part of the value: an exact
        /// comparison between the two never succeeds, while a test for text starting with
        /// LANG_ACCOUNT matches both.
        /// </summary>
        internal const string LANG_ACCOUNT_COLON = nameof(LANG_ACCOUNT_COLON);
        internal const string LANG_ACC_CODE = nameof(LANG_ACC_CODE);
        internal const string LANG_ACC_NAME = nameof(LANG_ACC_NAME);
        /// <summary>
        /// The numeric suffix stays in the value exactly as written, giving LANG_ACC_NAME_36 rather
        /// than LANG_ACC_NAME. Nothing in this class parses or uses that number.
        /// </summary>
        internal const string LANG_ACC_NAME_36 = nameof(LANG_ACC_NAME_36);
        internal const string LANG_ACC_TYPE = nameof(LANG_ACC_TYPE);
        internal const string LANG_ALL = nameof(LANG_ALL);
        internal const string LANG_AMOUNT_45 = nameof(LANG_AMOUNT_45);
        internal const string LANG_CASHBOX = nameof(LANG_CASHBOX);
        internal const string LANG_CASHBOX_CODE = nameof(LANG_CASHBOX_CODE);
        internal const string LANG_CASHBOX_NAME = nameof(LANG_CASHBOX_NAME);
        internal const string LANG_CASH_VOUCHERS = nameof(LANG_CASH_VOUCHERS);
        internal const string LANG_CASH_VOUCHERS_DATE = nameof(LANG_CASH_VOUCHERS_DATE);
        internal const string LANG_CASH_VOUCHERS_DETAILS = nameof(LANG_CASH_VOUCHERS_DETAILS);
        internal const string LANG_COLLECTIVE = nameof(LANG_COLLECTIVE);
        internal const string LANG_CONVERT_AMOUNT = nameof(LANG_CONVERT_AMOUNT);
        internal const string LANG_CONVERT_AMOUNT_ACC = nameof(LANG_CONVERT_AMOUNT_ACC);
        internal const string LANG_CONVERT_AMOUNT_LOC = nameof(LANG_CONVERT_AMOUNT_LOC);
        internal const string LANG_CURRENCY_45 = nameof(LANG_CURRENCY_45);
        internal const string LANG_DATE = nameof(LANG_DATE);
        internal const string LANG_DESC = nameof(LANG_DESC);
        internal const string LANG_DETAILED = nameof(LANG_DETAILED);
        internal const string LANG_ERROR = nameof(LANG_ERROR);
        internal const string LANG_ERROR_ALERT = nameof(LANG_ERROR_ALERT);
        internal const string LANG_EXPORT_PDF = nameof(LANG_EXPORT_PDF);
        internal const string LANG_FAILED_TO_LOAD_DATA = nameof(LANG_FAILED_TO_LOAD_DATA);
        internal const string LANG_FROM_DATE = nameof(LANG_FROM_DATE);
        internal const string LANG_FUND_COLON = nameof(LANG_FUND_COLON);
        internal const string LANG_ID = nameof(LANG_ID);
        internal const string LANG_INFORMATION = nameof(LANG_INFORMATION);
        internal const string LANG_LEVEL = nameof(LANG_LEVEL);
        internal const string LANG_NAME = nameof(LANG_NAME);
        internal const string LANG_NAME_AR = nameof(LANG_NAME_AR);
        internal const string LANG_NO_DATA_2 = nameof(LANG_NO_DATA_2);
        internal const string LANG_NUMBER_45 = nameof(LANG_NUMBER_45);
        internal const string LANG_OPP_ACC_NAME = nameof(LANG_OPP_ACC_NAME);
        internal const string LANG_PAYMENT_OP = nameof(LANG_PAYMENT_OP);
        internal const string LANG_PRINT = nameof(LANG_PRINT);
        internal const string LANG_RANGE = nameof(LANG_RANGE);
        internal const string LANG_RECEIPT_OP = nameof(LANG_RECEIPT_OP);
        internal const string LANG_REC_OR_PAY = nameof(LANG_REC_OR_PAY);
        internal const string LANG_SEARCH_CRITERIA = nameof(LANG_SEARCH_CRITERIA);
        internal const string LANG_SHOW_DETAILS = nameof(LANG_SHOW_DETAILS);
        /// <summary>
        /// The value is the identifier spelled out, LANG_SPACE_PIPE_SPACE, and not any characters
        /// its words describe.
        /// </summary>
        internal const string LANG_SPACE_PIPE_SPACE = nameof(LANG_SPACE_PIPE_SPACE);
        internal const string LANG_SYSTEM = nameof(LANG_SYSTEM);
        internal const string LANG_TO_DATE = nameof(LANG_TO_DATE);
        internal const string LANG_TYPE_COLON = nameof(LANG_TYPE_COLON);
        internal const string LANG_USER_28 = nameof(LANG_USER_28);
        internal const string LANG_USER_COLON = nameof(LANG_USER_COLON);
        internal const string LANG_USER_NAME = nameof(LANG_USER_NAME);
        internal const string LANG_VIEW = nameof(LANG_VIEW);
        /// <summary>
        /// Identifiers within one class must be unique, so each of these constants holds a
        /// different string and no two values in this class can collide.
        /// </summary>
        internal const string LANG_VOU_AMOUNT = nameof(LANG_VOU_AMOUNT);
    }
}
