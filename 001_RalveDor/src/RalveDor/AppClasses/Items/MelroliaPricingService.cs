/*
 * Reads and writes four sale-markup percentages and turns a cost plus one percentage into a sale
 * price. The global alias makes the class usable under a second name across the project.
 * SavePercents writes the settings service first, then raises the change event, then mirrors the
 * values into AppSettings2.Default.
 */
global using DaqiqPricingService = RalveDor.AppClasses.Items.MelroliaPricingService;
using System;
using System.Globalization;
using App;
using RalveDor.AppClasses.MelroliaConstants;
using RalveDor.Models;

namespace RalveDor.AppClasses.Items
{
    public static class MelroliaPricingService
    {
        public const int PriceDecimals = 2;

        public struct PricingPercents
        {
            public decimal P1;
            public decimal P2;
            public decimal P3;
            public decimal P4;

            public bool HasAny
            {
                // True when any of the four percentages is non-zero, negative ones included.
                get { return P1 != 0m || P2 != 0m || P3 != 0m || P4 != 0m; }
            }
        }

        /// <summary>
        /// Settings that are missing come back as 0.
        /// </summary>
        public static PricingPercents LoadPercents()
        {
            return new PricingPercents
            {
                P1 = MelroliaSettingsService.GetDecimal(MelroliaConstant.PercentSale1, 0),
                P2 = MelroliaSettingsService.GetDecimal(MelroliaConstant.PercentSale2, 0),
                P3 = MelroliaSettingsService.GetDecimal(MelroliaConstant.PercentSale3, 0),
                P4 = MelroliaSettingsService.GetDecimal(MelroliaConstant.PercentSale4, 0)
            };
        }

        public static void SavePercents(decimal p1, decimal p2, decimal p3, decimal p4, int userId)
        {
            var ci = CultureInfo.InvariantCulture;
            MelroliaSettingsService.Set(MelroliaConstant.PercentSale1, p1.ToString(ci), userId);
            MelroliaSettingsService.Set(MelroliaConstant.PercentSale2, p2.ToString(ci), userId);
            MelroliaSettingsService.Set(MelroliaConstant.PercentSale3, p3.ToString(ci), userId);
            MelroliaSettingsService.Set(MelroliaConstant.PercentSale4, p4.ToString(ci), userId);

            // The event is raised once, naming only the first key, after all four values are
            // stored.
            AppSettings.AppEvents.RaiseSettingsChanged(MelroliaConstant.PercentSale1);

            // A failure while mirroring is logged and swallowed; by then the settings service
            // already holds the new values.
            try
            {
                AppSettings2.Default.PercentSale1 = p1;
                AppSettings2.Default.PercentSale2 = p2;
                AppSettings2.Default.PercentSale3 = p3;
                AppSettings2.Default.PercentSale4 = p4;
                AppSettings2.Default.Save();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, category: MelroliaErrorCategory.General, operationName: nameof(SavePercents));
            }
        }

        /// <summary>
        /// Returns false with price 0 for a zero percent or a non-positive cost. Negative percents
        /// are allowed and lower the price. For example, cost 19.99 at 10 percent gives 21.989,
        /// which rounds to 21.99.
        /// </summary>
        public static bool TryComputeSale(decimal cost, decimal percent, out decimal price)
        {
            price = 0;
            if (percent == 0m || cost <= 0)
                return false;
            price = Math.Round(cost * (1m + percent / 100m), PriceDecimals, MidpointRounding.AwayFromZero);
            return true;
        }
    }
}
