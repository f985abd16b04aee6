/*
 * Holds the invoice, customer, company and policy values that WarrantyTermsRenderer merges into a
 * terms body. Strings start empty, so a fresh instance passes no null into the merge context.
 */
using System;

namespace RalveDor.AppClasses.Warranty
{
    /// <summary>
    /// Invoice-level values merged into a warranty terms block.
    /// </summary>
    public sealed class WarrantyTermsInvoiceValues
    {
        /// <summary>
        /// Null when the invoice has no date; BuildContext then merges an empty invoice date.
        /// </summary>
        public DateTime? InvoiceDate { get; set; }

        public string InvoiceNo { get; set; } = string.Empty;

        public string CustomerName { get; set; } = string.Empty;

        public string CustomerPhone { get; set; } = string.Empty;

        public string CustomerAddress { get; set; } = string.Empty;

        public string CompanyName { get; set; } = string.Empty;

        public string CompanyAddress { get; set; } = string.Empty;

        public string CompanyPhone { get; set; } = string.Empty;

        public string CompanyEmail { get; set; } = string.Empty;

        public string CompanyActivity { get; set; } = string.Empty;

        public string PolicyName { get; set; } = string.Empty;
    }
}
