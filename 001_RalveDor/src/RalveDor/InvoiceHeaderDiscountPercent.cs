#nullable disable
using System;

namespace RalveDor
{
    /// <summary>
    /// Percent ↔ amount for a sales/purchase invoice HEADER discount only.
    /// Not line item discount. Base = line total (grid subtotal) for all invoice types.
    /// Single rule: percent × base = amount; amount ÷ base = percent.
    /// </summary>
    public static class InvoiceHeaderDiscountPercent
    {
        /// <summary>
        /// Amounts round to 2 decimals and percents to 4, both with midpoint away from zero.
        /// </summary>
        public const int AmountScale = 2;
        public const int PercentScale = 4;

        /// <summary>Total amount the header % applies to (never negative).</summary>
        public static decimal ResolveBase(decimal totalAmount)
        {
            return Math.Max(0m, totalAmount);
        }

        public static decimal ClampPercent(decimal percent)
        {
            if (percent < 0m)
                return 0m;
            if (percent > 100m)
                return 100m;
            return percent;
        }

        /// <summary>discount = (base × percent) ÷ 100</summary>
        public static decimal AmountFromPercent(decimal totalAmount, decimal percent)
        {
            var baseAmount = ResolveBase(totalAmount);
            if (baseAmount <= 0m)
                return 0m;

            var pct = ClampPercent(percent);
            // Base 1234.50 at 7.5% gives 92.5875, which rounds to 92.59. A percent outside 0–100
            // is clamped first.
            return Math.Round(baseAmount * pct / 100m, AmountScale, MidpointRounding.AwayFromZero);
        }

        /// <summary>percent = (discount ÷ base) × 100</summary>
        public static decimal PercentFromAmount(decimal totalAmount, decimal discountAmount)
        {
            var baseAmount = ResolveBase(totalAmount);
            if (baseAmount <= 0m)
                return 0m;

            // 92.59 on base 1234.50 gives 7.5002, not 7.5, so the round trip is not exact. A
            // discount above the base clamps to 100, and a negative one clamps to 0.
            var percent = discountAmount / baseAmount * 100m;
            return ClampPercent(Math.Round(percent, PercentScale, MidpointRounding.AwayFromZero));
        }

        /// <summary>Keep the loaded percent when the amount still matches it.</summary>
        public static decimal? PreservePercentIfUntouched(
            decimal? initialPercent,
            decimal totalAmount,
            decimal currentDiscountAmount)
        {
            // Null, zero or negative means nothing to preserve, and the caller derives the percent
            // from the amount.
            if (!initialPercent.HasValue || initialPercent.Value <= 0m)
                return null;

            var expected = AmountFromPercent(totalAmount, initialPercent.Value);
            var current = Math.Round(currentDiscountAmount, AmountScale, MidpointRounding.AwayFromZero);
            // The comparison is at amount scale, so an untouched 92.59 keeps the loaded 7.5
            // instead of the derived 7.5002.
            if (current != expected)
                return null;

            return ClampPercent(initialPercent.Value);
        }
    }
}
