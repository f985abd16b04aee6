/*
 * Supplies the cash denomination buttons for a currency and their captions. A per-currency setting
 * overrides the built-in lists for the two known currency codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveDor.Models;

namespace RalveDor.AppClasses.Invoice
{
    public static class PosCashDenominationsService
    {
        public const string SettingKeyDenominationsPrefix = "Pos.CashDenominations.";

        private static readonly decimal[] DefaultIqdDenominations = new[]
        {
            250m, 500m, 1000m, 5000m, 10000m, 25000m, 50000m
        };

        private static readonly decimal[] DefaultUsdDenominations = new[]
        {
            1m, 5m, 10m, 20m, 50m, 100m
        };

        /// <summary>
        /// The code is trimmed and uppercased, and a blank code means IQD. The setting may separate
        /// values with commas, semicolons or spaces, keeps only positive invariant-culture numbers,
        /// and sorts them: "5000;250, 1000" gives 250, 1000, 5000. When nothing valid is found or
        /// an error occurs, the USD code gets the USD list and any other code gets the IQD list.
        /// </summary>
        public static IReadOnlyList<decimal> GetDenominationsForCurrency(string currencyCode)
        {
            string curr = (currencyCode ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(curr))
                curr = StrMessages.Get("ReceiptCurrencyIqd");

            try
            {
                string key = SettingKeyDenominationsPrefix + curr;
                string raw = DaqiqSettingsService.GetString(key, null);
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    var parts = raw.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var values = new List<decimal>();
                    foreach (var p in parts)
                    {
                        if (decimal.TryParse(p.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0)
                            values.Add(v);
                    }
                    if (values.Count > 0)
                        return values.OrderBy(x => x).ToList();
                }
            }
            catch { }

            return curr == StrMessages.Get("ReceiptCurrencyUsd") ? DefaultUsdDenominations : DefaultIqdDenominations;
        }

        /// <summary>
        /// Whole thousands for IQD, or for a null currency, are passed to the format as a count of
        /// thousands: 25000 gives 25. Any other amount uses the decimal currency format.
        /// </summary>
        public static string FormatDenominationCaption(decimal amount, string currencyCode = null)
        {
            if (amount >= 1000 && (amount % 1000) == 0 && (currencyCode == null || currencyCode.ToUpperInvariant() == StrMessages.Get("ReceiptCurrencyIqd")))
            {
                decimal thousands = amount / 1000m;
                return string.Format(StrMessages.Get("PosCashDenominationHundredsFormat"), thousands);
            }
            return amount.ToString(StrMessages.Get("DecimalCurrencyFormat"));
        }
    }
}
