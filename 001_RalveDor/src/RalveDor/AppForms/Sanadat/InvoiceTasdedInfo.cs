/*
 * Plain data holder for one invoice's identifiers, date, remaining amounts and currency details;
 * it has no logic, so each value is whatever the caller assigns.
 */
using System;

namespace RalveDor.AppForms.Sanadat
{
    public class InvoiceTasdedInfo
    {
        public int InvoiceID { get; set; }
        public long InvoiceRef { get; set; }
        public string InvoiceCode { get; set; }
        /// <summary>
        /// Nullable, so an invoice may have no date at all.
        /// </summary>
        public DateTime? InvoiceDate { get; set; }
        public decimal Rimining { get; set; }
        public decimal RemainingBC { get; set; }
        public decimal RemainingFC { get; set; }
        public int InvoiceCurrencyID { get; set; }
        public int BaseCurrencyID { get; set; }
        public decimal InvoiceRate { get; set; }
        public string InvoiceCurrencyCode { get; set; }
    }
}
