/*
 * Plain data record that ties an invoice detail to a batch of an item unit in a store, with the
 * batch's dates, the allocated and available quantities, the unit cost, the expiry-alert window
 * and an expired flag.
 */
using System;

namespace RalveDor.AppForms.Invoice
{
    public sealed class InvoiceBatchAllocation
    {
        public int DetailID { get; set; }
        public int BatchID { get; set; }
        public int ItemUnitID { get; set; }
        public int StoreID { get; set; }
        public string BatchNo { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a batch can have no production or expiry date.
        /// </summary>
        public DateTime? ProductionDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>The quantity the batch still holds when it is offered for allocation.</summary>
        public decimal AvailableQty { get; set; }
        public decimal UnitCost { get; set; }
        /// <summary>
        /// Set to 30 unless the caller gives another value.
        /// </summary>
        public int ExpiryAlertDays { get; set; } = 30;
        public bool IsExpired { get; set; }
        public string Notes { get; set; } = string.Empty;
    }
}
