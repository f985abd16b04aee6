/*
 * Holds one role's limits on line and invoice discounts, price changes, expenses, gift value,
 * backdating and edit locking, keyed by RoleID; each limit is nullable, so null stays distinct
 * from zero.
 */
namespace RalveDor.Permission
{
    public class RolePolicy
    {
        public int RoleID { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string RoleName { get; set; } = string.Empty;
        public decimal? MaxDiscountPctLine { get; set; }
        public decimal? MaxDiscountPctInvoice { get; set; }
        public decimal? MaxPriceChangePct { get; set; }
        public decimal? MaxExpensesPct { get; set; }
        public decimal? MaxGiftValuePct { get; set; }
        public int? BackdateMaxDays { get; set; }
        public int? EditLockMinutes { get; set; }

        /// <summary>
        /// These read-only short names return the same values as the long-named properties and hold
        /// no state of their own, so values can only be set through the long-named properties.
        /// </summary>
        public decimal? MaxDiscLine { get { return MaxDiscountPctLine; } }
        public decimal? MaxDiscInv { get { return MaxDiscountPctInvoice; } }
        public decimal? MaxPriceChg { get { return MaxPriceChangePct; } }
        public decimal? MaxExp { get { return MaxExpensesPct; } }
        public decimal? MaxGift { get { return MaxGiftValuePct; } }
        public int? BackDays { get { return BackdateMaxDays; } }
        public int? EditLock { get { return EditLockMinutes; } }
    }
}
