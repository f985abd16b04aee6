/*
 * Two plain data holders with no behaviour: one describes a single pending card-paid split share
 * tied to an invoice, and the other carries the totals from settling a batch of such shares.
 * Nothing here reads or writes the database.
 */
using System;
using MySql.Data.MySqlClient;
using RalveDor.Classes;


namespace RalveDor.AppClasses.Restaurant
{
    /// <summary>حصة معلقة مرتبطة ببطاقة</summary>
    public sealed class PendingCardSplitInfo
    {
        public long SplitID { get; set; }
        public int InvoiceID { get; set; }
        /// <summary>
        /// String properties start non-null, so readers need no null check; PayMethod and
        /// MethodKind both default to the same card label.
        /// </summary>
        public string InvoiceCode { get; set; } = string.Empty;
        public DateTime InvoiceDate { get; set; }
        public decimal Amount { get; set; }
        public string PayMethod { get; set; } = "بطاقة";
        public string MethodKind { get; set; } = "بطاقة";
        public int? PaymentMethodID { get; set; }
        public int? ShiftID { get; set; }
        public string Notes { get; set; } = string.Empty;
    }

    /// <summary>نتيجة تسوية باقة دفعات بطاقة</summary>
    public sealed class CardSettlementBatchResult
    {
        public int RegHeadID { get; set; }
        public long BatchRef { get; set; }
        public decimal GrossAmount { get; set; }
        public decimal CommissionAmount { get; set; }
        public decimal NetDepositAmount { get; set; }
        public int SettledSplitsCount { get; set; }
    }
}
