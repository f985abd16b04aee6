/*
 * Holds the string keys of the transfer list screen and the lookup that turns a key into display
 * text. The keys are const strings, so they are fixed at compile time and can serve as switch
 * cases or attribute arguments. LN.Get keeps no state, so its calls need no set-up and may come in
 * any order.
 */
namespace App.Transfers.Views
{
    /// <summary>
    /// Text keys of the transfer list. The texts of the keys are not part of the source: as with
    /// the hidden-string classes, each key is its own name and LN.Get returns the key.
    /// </summary>
    internal static class LK
    {
        /// <summary>
        /// Keys with the LN_APP_ prefix are shared application texts, and the rest carry
        /// LN_STORE_TR_ with sub-prefixes such as _BTN_, _DENY_, _DET_ and _TT_. Each value equals
        /// its identifier, so renaming one without the other makes them disagree.
        /// </summary>
        public const string LN_APP_DATE = "LN_APP_DATE";
        public const string LN_APP_DATETIME = "LN_APP_DATETIME";
        public const string LN_APP_LOADING = "LN_APP_LOADING";
        public const string LN_APP_PROCESSING = "LN_APP_PROCESSING";
        public const string LN_STORE_TR_BTN_EDIT = "LN_STORE_TR_BTN_EDIT";
        public const string LN_STORE_TR_BTN_VIEW = "LN_STORE_TR_BTN_VIEW";
        /// <summary>
        /// The delete denial has a general key and two narrower keys, one for the closed-year case
        /// and one for the posted case.
        /// </summary>
        public const string LN_STORE_TR_DENY_DELETE = "LN_STORE_TR_DENY_DELETE";
        public const string LN_STORE_TR_DENY_DELETE_CLOSED_YEAR = "LN_STORE_TR_DENY_DELETE_CLOSED_YEAR";
        public const string LN_STORE_TR_DENY_DELETE_POSTED = "LN_STORE_TR_DENY_DELETE_POSTED";
        public const string LN_STORE_TR_DENY_PDF = "LN_STORE_TR_DENY_PDF";
        public const string LN_STORE_TR_DENY_PRINT = "LN_STORE_TR_DENY_PRINT";
        public const string LN_STORE_TR_DENY_VIEW = "LN_STORE_TR_DENY_VIEW";
        /// <summary>
        /// LN.Get returns this key as it is, so the text holds no placeholders, and string.Format
        /// on it returns the key text and ignores any arguments.
        /// </summary>
        public const string LN_STORE_TR_DETAILS_LINE_COUNT_FORMAT = "LN_STORE_TR_DETAILS_LINE_COUNT_FORMAT";
        public const string LN_STORE_TR_DETAILS_LOADING = "LN_STORE_TR_DETAILS_LOADING";
        public const string LN_STORE_TR_DETAILS_LOAD_FAILED = "LN_STORE_TR_DETAILS_LOAD_FAILED";
        public const string LN_STORE_TR_DET_COST_TOTAL = "LN_STORE_TR_DET_COST_TOTAL";
        public const string LN_STORE_TR_DET_CREATOR = "LN_STORE_TR_DET_CREATOR";
        public const string LN_STORE_TR_DET_EMPTY_VALUE = "LN_STORE_TR_DET_EMPTY_VALUE";
        public const string LN_STORE_TR_DET_FC_STATUS = "LN_STORE_TR_DET_FC_STATUS";
        public const string LN_STORE_TR_DET_FC_TYPE = "LN_STORE_TR_DET_FC_TYPE";
        public const string LN_STORE_TR_DET_FISCAL = "LN_STORE_TR_DET_FISCAL";
        public const string LN_STORE_TR_DET_FROM = "LN_STORE_TR_DET_FROM";
        public const string LN_STORE_TR_DET_NOTES = "LN_STORE_TR_DET_NOTES";
        public const string LN_STORE_TR_DET_QTY_TOTAL = "LN_STORE_TR_DET_QTY_TOTAL";
        public const string LN_STORE_TR_DET_TO = "LN_STORE_TR_DET_TO";
        public const string LN_STORE_TR_FILTER_ALL = "LN_STORE_TR_FILTER_ALL";
        public const string LN_STORE_TR_F_NO = "LN_STORE_TR_F_NO";
        public const string LN_STORE_TR_GRID_COUNT_PREFIX = "LN_STORE_TR_GRID_COUNT_PREFIX";
        public const string LN_STORE_TR_GRID_COUNT_ZERO = "LN_STORE_TR_GRID_COUNT_ZERO";
        public const string LN_STORE_TR_GRID_HINT = "LN_STORE_TR_GRID_HINT";
        public const string LN_STORE_TR_LOAD_FAILED = "LN_STORE_TR_LOAD_FAILED";
        public const string LN_STORE_TR_LOAD_FILTERS_FAILED = "LN_STORE_TR_LOAD_FILTERS_FAILED";
        public const string LN_STORE_TR_NO_ADD_PERM = "LN_STORE_TR_NO_ADD_PERM";
        public const string LN_STORE_TR_NO_LINES = "LN_STORE_TR_NO_LINES";
        public const string LN_STORE_TR_OPERATION_FAILED = "LN_STORE_TR_OPERATION_FAILED";
        public const string LN_STORE_TR_QUICK_OF = "LN_STORE_TR_QUICK_OF";
        public const string LN_STORE_TR_QUICK_SUFFIX = "LN_STORE_TR_QUICK_SUFFIX";
        public const string LN_STORE_TR_SELECT_FIRST = "LN_STORE_TR_SELECT_FIRST";
        public const string LN_STORE_TR_SELECT_TO_VIEW_DETAILS = "LN_STORE_TR_SELECT_TO_VIEW_DETAILS";
        public const string LN_STORE_TR_TT_DELETE = "LN_STORE_TR_TT_DELETE";
        public const string LN_STORE_TR_TT_LIST_EXCEL = "LN_STORE_TR_TT_LIST_EXCEL";
        public const string LN_STORE_TR_TT_LIST_PDF = "LN_STORE_TR_TT_LIST_PDF";
        public const string LN_STORE_TR_TT_LIST_PRINT = "LN_STORE_TR_TT_LIST_PRINT";
        public const string LN_STORE_TR_TT_NEW = "LN_STORE_TR_TT_NEW";
        public const string LN_STORE_TR_TT_OPEN = "LN_STORE_TR_TT_OPEN";
        public const string LN_STORE_TR_TT_PDF = "LN_STORE_TR_TT_PDF";
        public const string LN_STORE_TR_TT_PRINT = "LN_STORE_TR_TT_PRINT";
        public const string LN_STORE_TR_TT_PRINT_SETTINGS = "LN_STORE_TR_TT_PRINT_SETTINGS";
    }

    internal static class LN
    {
        /// <summary>
        /// Returns its argument unchanged. Get(LK.LN_STORE_TR_TT_NEW) yields "LN_STORE_TR_TT_NEW",
        /// and a null key yields null instead of throwing.
        /// </summary>
        public static string Get(string key)
        {
            return key;
        }
    }
}
