/*
 * Supplies the sales forecast screen with label and message names as constants equal to their own
 * identifiers, split between the class itself and the nested More and Rpn groups, which callers
 * reach as MelroliaGeneral_Lib.More.LblItem and so on.
 */
namespace RalveDor.AppReports.Operations
{
    /// <summary>Hidden-string holder named by RptOpsSalesForecast.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaGeneral_Lib
    {
        internal const string LblAmountCurrency = nameof(LblAmountCurrency);
        internal const string LblForecastDisplayDailyProjections = nameof(LblForecastDisplayDailyProjections);
        internal const string LblInformation = nameof(LblInformation);
        internal const string LblWarning = nameof(LblWarning);
        internal const string MessageBoxErrorLoadingSales = nameof(MessageBoxErrorLoadingSales);
        internal const string MessageTitle = nameof(MessageTitle);
        internal static class More
        {
            internal const string LblCategory = nameof(LblCategory);
            internal const string LblForecastTitle = nameof(LblForecastTitle);
            internal const string LblHistory = nameof(LblHistory);
            internal const string LblItem = nameof(LblItem);
            internal const string LblStore = nameof(LblStore);
            internal const string LblType = nameof(LblType);
        }
        /// <summary>
        /// Inside Rpn, nameof(RptOpsSalesForecast) resolves to this constant, which hides the
        /// screen class of the same name. Either way the value is "RptOpsSalesForecast", the same
        /// text as that class's name.
        /// </summary>
        internal static class Rpn
        {
            internal const string RptOpsSalesForecast = nameof(RptOpsSalesForecast);
        }
    }
}
