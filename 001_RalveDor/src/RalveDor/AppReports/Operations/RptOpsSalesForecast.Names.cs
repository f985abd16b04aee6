/*
 * Gives RptOpsSalesForecast private string constants for its captions, chart and history choices,
 * column names, formats and status texts, each equal to its own identifier through nameof. The
 * declaration holds only private constants, so it adds no state or behaviour. The class's other
 * partial declarations read these names unqualified, and nothing outside the class can see them.
 * As compile-time constants they can serve as switch labels and be joined into other constants.
 */
namespace RalveDor.AppReports.Operations
{
    /// <summary>Hidden column names, captions, choices and formats of this screen: each returns its own name; nothing is decoded.</summary>
    public partial class RptOpsSalesForecast
    {
        /// <summary>
        /// Each caption pairs with a column by its ending, for instance CaptionSafetyStock with
        /// ColSafetyStock, but the two values differ, so a caption never matches a column name in
        /// an equality lookup.
        /// </summary>
        private const string CaptionAverageCost = nameof(CaptionAverageCost);
        private const string CaptionCoverageDays = nameof(CaptionCoverageDays);
        private const string CaptionDailyDemand = nameof(CaptionDailyDemand);
        private const string CaptionOrderCount = nameof(CaptionOrderCount);
        private const string CaptionOrderNotes = nameof(CaptionOrderNotes);
        private const string CaptionRecommendation = nameof(CaptionRecommendation);
        private const string CaptionReorderStatus = nameof(CaptionReorderStatus);
        private const string CaptionSafetyStock = nameof(CaptionSafetyStock);
        private const string CaptionServiceLevel = nameof(CaptionServiceLevel);
        private const string CaptionStockoutDays = nameof(CaptionStockoutDays);
        private const string CaptionStoreQuantity = nameof(CaptionStoreQuantity);
        private const string CaptionSuggestedAmount = nameof(CaptionSuggestedAmount);
        private const string CaptionSuggestedQuantity = nameof(CaptionSuggestedQuantity);
        /// <summary>
        /// ChartForecastOption and ChartOrderOption have different values, so a switch or equality
        /// test on the chosen chart option separates them.
        /// </summary>
        private const string ChartForecastOption = nameof(ChartForecastOption);
        private const string ChartOrderOption = nameof(ChartOrderOption);
        private const string ColAdjustedNormalOrder = nameof(ColAdjustedNormalOrder);
        private const string ColAverageCost = nameof(ColAverageCost);
        private const string ColAverageDaily = nameof(ColAverageDaily);
        private const string ColAvgConfidence = nameof(ColAvgConfidence);
        private const string ColAvgDailyOrder = nameof(ColAvgDailyOrder);
        private const string ColCoverageDays = nameof(ColCoverageDays);
        private const string ColDailyDemand = nameof(ColDailyDemand);
        private const string ColDaysDepleted = nameof(ColDaysDepleted);
        private const string ColDaysRemaining = nameof(ColDaysRemaining);
        /// <summary>
        /// ColForecastAmount is the first 17 characters of ColForecastAmountA, and ColRiskAmount is
        /// the first 13 of ColRiskAmountA. StartsWith or Contains on the shorter name therefore
        /// also matches the longer one, and only exact equality tells each pair apart.
        /// </summary>
        private const string ColForecastAmount = nameof(ColForecastAmount);
        private const string ColForecastAmountA = nameof(ColForecastAmountA);
        private const string ColGrowthRate = nameof(ColGrowthRate);
        private const string ColItemNameArabic = nameof(ColItemNameArabic);
        private const string ColMinDaily = nameof(ColMinDaily);
        private const string ColNormalExpectedOrderQuantity = nameof(ColNormalExpectedOrderQuantity);
        private const string ColOfferExpectedOrderQuantity = nameof(ColOfferExpectedOrderQuantity);
        private const string ColOrderCount = nameof(ColOrderCount);
        private const string ColOrderNotes = nameof(ColOrderNotes);
        private const string ColOrderStatus = nameof(ColOrderStatus);
        private const string ColOutOfStockPercentage = nameof(ColOutOfStockPercentage);
        private const string ColPeakDay = nameof(ColPeakDay);
        private const string ColRecommendation = nameof(ColRecommendation);
        private const string ColReorderStatus = nameof(ColReorderStatus);
        private const string ColRiskAmount = nameof(ColRiskAmount);
        private const string ColRiskAmountA = nameof(ColRiskAmountA);
        private const string ColRowStatus = nameof(ColRowStatus);
        private const string ColSafeStockPercentage = nameof(ColSafeStockPercentage);
        private const string ColSafetyStock = nameof(ColSafetyStock);
        private const string ColServiceLevel = nameof(ColServiceLevel);
        private const string ColStatusIcon = nameof(ColStatusIcon);
        private const string ColStockoutDays = nameof(ColStockoutDays);
        private const string ColSuggestedAmount = nameof(ColSuggestedAmount);
        private const string ColSuggestedQuantity = nameof(ColSuggestedQuantity);
        private const string ColTotalForecast = nameof(ColTotalForecast);
        /// <summary>
        /// The five format names are distinct, and PercentFormat and PercentageFormat share only
        /// "Percent", so neither starts with the other.
        /// </summary>
        private const string DecimalFormat = nameof(DecimalFormat);
        private const string DefaultFormat = nameof(DefaultFormat);
        /// <summary>
        /// In ordinal order these four values sort as 12Months, 24Months, 3Months, 6Months, because
        /// the digits are compared character by character. String order does not follow the number
        /// in each name.
        /// </summary>
        private const string HistoryOption12Months = nameof(HistoryOption12Months);
        private const string HistoryOption24Months = nameof(HistoryOption24Months);
        private const string HistoryOption3Months = nameof(HistoryOption3Months);
        private const string HistoryOption6Months = nameof(HistoryOption6Months);
        private const string ItemSelectionOption = nameof(ItemSelectionOption);
        /// <summary>
        /// NegativeStatusPrefix and PositiveStatusPrefix have no common start, so a StartsWith test
        /// using one never matches text that begins with the other.
        /// </summary>
        private const string NegativeStatusPrefix = nameof(NegativeStatusPrefix);
        private const string NumberFormat = nameof(NumberFormat);
        private const string PercentFormat = nameof(PercentFormat);
        private const string PercentageFormat = nameof(PercentageFormat);
        private const string PositiveStatusPrefix = nameof(PositiveStatusPrefix);
        /// <summary>
        /// ReorderStatusOk and ReorderStatusUrgent form one pair, and StockStatusCritical and
        /// StockStatusReorder form another. StockStatusReorder neither equals nor starts with any
        /// ReorderStatus value.
        /// </summary>
        private const string ReorderStatusOk = nameof(ReorderStatusOk);
        private const string ReorderStatusUrgent = nameof(ReorderStatusUrgent);
        private const string StockStatusCritical = nameof(StockStatusCritical);
        private const string StockStatusReorder = nameof(StockStatusReorder);
    }
}
