/*
 * Display summary of one invoice: code, type, date, total, paid and remaining amounts, currency
 * label and item lines.
 */
using System;
using System.Collections.Generic;

namespace AiTopicModels
{
    internal sealed class InvoiceSummary
    {
        public int InvoiceID { get; set; }
        public string InvoiceCode { get; set; }
        public string InvoiceTypeName { get; set; }
        public DateTime InvoiceDate { get; set; }
        public decimal TotalAmountDisplay { get; set; }
        public decimal PaidAmountDisplay { get; set; }
        public decimal RemainingAmountDisplay { get; set; }
        public string CurrencyLabel { get; set; }
        /// <summary>
        /// Not initialized here, so it stays null until assigned.
        /// </summary>
        public List<string> ItemsSummary { get; set; }
    }
}
