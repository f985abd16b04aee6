/*
 * Plain result types: the VAT rate and inclusive-prices flag in force at a date, and the outcome
 * of saving a policy.
 */
using System;

namespace RalveDor.AppForms.Invoice
{
    public sealed class VatPolicyAtDate
    {
        public decimal RatePercent { get; set; }
        public bool PricesIncludeTax { get; set; }
        public DateTime? EffectiveFrom { get; set; }
        public bool FromHistory { get; set; }
    }

    public sealed class VatPolicySaveResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Builds a failed result that carries the given message.
        /// </summary>
        internal static VatPolicySaveResult Error(string message)
        {
            return new VatPolicySaveResult { Success = false, Message = message };
        }
    }
}
