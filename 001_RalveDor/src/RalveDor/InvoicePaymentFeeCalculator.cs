using System;

namespace RalveDor
{
    /// <summary>
    /// حساب عمولة الدفع الإلكتروني كقيمة مشتقة.
    /// الصيغة: fee = amount * feePercent/100 + feeFixed
    /// ثم تُقرّب إلى 6 خانات وتُطبّق الحدود (0 ≤ fee ≤ amount).
    /// الصافي = amount − fee .
    /// </summary>
    public static class InvoicePaymentFeeCalculator
    {
        public const int FeeScale = 6;

        public static decimal ComputeFee(decimal amount, decimal feePercent, decimal feeFixed)
        {
            // Example: amount 200, 2.5 percent and fixed 1 give 5 + 1 = 6, leaving a net of 194.
            // The caps then keep the fee between 0 and amount, so a negative fixed part can only
            // pull it down to 0.
            decimal raw = amount * feePercent / 100m + feeFixed;
            raw = decimal.Round(raw, FeeScale, MidpointRounding.AwayFromZero);
            if (raw < 0m) raw = 0m;
            if (raw > amount) raw = amount;
            return raw;
        }

        public static decimal ComputeNetSettlement(decimal amount, decimal fee)
        {
            // Clamps at zero even when a fee larger than amount is passed in directly.
            return Math.Max(0m, amount - fee);
        }
    }
}
