/*
 * Holds one serial record's ID, number, unit cost, optional layer and inbound invoice references,
 * and received date, as plain settable data.
 */
using System;

namespace RalveDor.AppClasses.Items
{
    public sealed class AvailableSerial
    {
        public long SerialID { get; set; }
        public string SerialNo { get; set; }
        public decimal UnitCost { get; set; }
        public long? LayerID { get; set; }
        public int? InInvoiceID { get; set; }
        public DateTime ReceivedDate { get; set; }

        /// <summary>
        /// Returns an empty string instead of null when SerialNo is unset.
        /// </summary>
        public override string ToString()
        {
            return SerialNo ?? string.Empty;
        }
    }
}
