/*
 * Groups string constants under lang.MelroliaUiLang. Each is declared with nameof, so its value is
 * exactly its identifier; for example, lang.MelroliaUiLang.UxInvSearch equals "UxInvSearch". No
 * method here transforms them, so any caller that formats, shows or compares these values works
 * with that identifier text. Because nameof follows the identifier, renaming a constant also
 * changes its value.
 */
namespace RalveDor.AppForms.WpfNative
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class lang
    {
        /// <summary>
        /// Callers reach members as lang.MelroliaUiLang.Name, or import the nested class with a
        /// using static directive.
        /// </summary>
        public static class MelroliaUiLang
        {
            /// <summary>
            /// Every value is a compile-time constant, so it is copied into each call site and can
            /// be used as a switch case label.
            /// </summary>
            public const string CsvRowLim2 = nameof(CsvRowLim2);
            public const string ErrInvBalanceFetch = nameof(ErrInvBalanceFetch);
            public const string ErrInvSearch = nameof(ErrInvSearch);
            public const string LikeWildcard = nameof(LikeWildcard);
            public const string MoneyFormat = nameof(MoneyFormat);
            public const string PanelEnterIids = nameof(PanelEnterIids);
            public const string ParamNameLike = nameof(ParamNameLike);
            public const string ReportDash = nameof(ReportDash);
            public const string UxErr = nameof(UxErr);
            /// <summary>
            /// UxErr and UxError are separate constants with the distinct values "UxErr" and
            /// "UxError"; neither aliases the other.
            /// </summary>
            public const string UxError = nameof(UxError);
            public const string UxInvBarcode = nameof(UxInvBarcode);
            public const string UxInvCategory = nameof(UxInvCategory);
            public const string UxInvClear = nameof(UxInvClear);
            public const string UxInvCode = nameof(UxInvCode);
            public const string UxInvCodePlaceholder = nameof(UxInvCodePlaceholder);
            public const string UxInvColor = nameof(UxInvColor);
            public const string UxInvCost = nameof(UxInvCost);
            public const string UxInvDetailMatches = nameof(UxInvDetailMatches);
            public const string UxInvDetailMatchesHint = nameof(UxInvDetailMatchesHint);
            public const string UxInvDetailVariants = nameof(UxInvDetailVariants);
            public const string UxInvDetailVariantsHint = nameof(UxInvDetailVariantsHint);
            public const string UxInvEmptyHint = nameof(UxInvEmptyHint);
            public const string UxInvEmptyTitle = nameof(UxInvEmptyTitle);
            public const string UxInvHideZeroStock = nameof(UxInvHideZeroStock);
            public const string UxInvItemCode = nameof(UxInvItemCode);
            public const string UxInvItemName = nameof(UxInvItemName);
            /// <summary>
            /// Every inventory member starts with UxInv in both name and value, so an ordinal
            /// prefix test on "UxInv" matches all of them.
            /// </summary>
            public const string UxInvMatchesDbl = nameof(UxInvMatchesDbl);
            public const string UxInvMatchesFail = nameof(UxInvMatchesFail);
            public const string UxInvModel = nameof(UxInvModel);
            public const string UxInvNamePlaceholder = nameof(UxInvNamePlaceholder);
            public const string UxInvNoMatches = nameof(UxInvNoMatches);
            public const string UxInvOnHand = nameof(UxInvOnHand);
            public const string UxInvOptionColor = nameof(UxInvOptionColor);
            public const string UxInvOptionModel = nameof(UxInvOptionModel);
            public const string UxInvOptionSize = nameof(UxInvOptionSize);
            public const string UxInvRefreshFail = nameof(UxInvRefreshFail);
            /// <summary>
            /// UxInvSale2, UxInvSale3, UxInvSale4 and UxInvSaleP are four distinct values that
            /// differ only in their last character.
            /// </summary>
            public const string UxInvSale2 = nameof(UxInvSale2);
            public const string UxInvSale3 = nameof(UxInvSale3);
            public const string UxInvSale4 = nameof(UxInvSale4);
            public const string UxInvSaleP = nameof(UxInvSaleP);
            public const string UxInvSearch = nameof(UxInvSearch);
            public const string UxInvSearchFail = nameof(UxInvSearchFail);
            public const string UxInvSearchRunFail = nameof(UxInvSearchRunFail);
            public const string UxInvShowrOrWhr = nameof(UxInvShowrOrWhr);
            public const string UxInvSize = nameof(UxInvSize);
            public const string UxInvStockCol = nameof(UxInvStockCol);
            public const string UxInvVariantName = nameof(UxInvVariantName);
            public const string UxInvWarehouseSplit = nameof(UxInvWarehouseSplit);
            /// <summary>
            /// UxMsgGeneric and UxOpFail follow the same nameof pattern. All values in this class
            /// are distinct because the identifiers are.
            /// </summary>
            public const string UxMsgGeneric = nameof(UxMsgGeneric);
            public const string UxOpFail = nameof(UxOpFail);
        }
    }
}
