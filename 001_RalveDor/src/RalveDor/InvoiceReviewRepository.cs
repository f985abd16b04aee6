using System;
using System.Collections.Generic;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    /// <summary>Filter DTO for the invoice review / update screen.</summary>
    public sealed class InvoiceReviewQuery
    {
        /// <summary>
        /// Every filter defaults to null or empty. The only defaults set here are PageSize 200,
        /// PageIndex 0 and SortDescending false.
        /// </summary>
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int? AccountId { get; set; }
        public int? CashBoxId { get; set; }
        public int? UserId { get; set; }
        public int? InvoiceType { get; set; }
        public int? PayType { get; set; }
        public int? PaidStatus { get; set; }
        public int? CenterId { get; set; }
        public string InvoiceCode { get; set; }
        public string ReceiptNo { get; set; }
        /// <summary>
        /// InvoiceRef is text in the query, while the row and delete DTOs carry it as a long.
        /// </summary>
        public string InvoiceRef { get; set; }
        public string CustomerName { get; set; }
        /// <summary>When set (non-empty), only these invoice ids are returned.</summary>
        public IReadOnlyList<int> InvoiceIds { get; set; }
        public string SortField { get; set; }
        public bool SortDescending { get; set; }
        public int PageIndex { get; set; }
        /// <summary>
        /// Nothing in this class rejects a zero or negative page size or index.
        /// </summary>
        public int PageSize { get; set; } = 200;
    }

    /// <summary>Totals over all rows matching the filter (not only the loaded page).</summary>
    public sealed class InvoiceReviewTotalsDto
    {
        /// <summary>
        /// MatchingCount and the sums cover the whole filtered set, so they can exceed the loaded
        /// page.
        /// </summary>
        public int MatchingCount { get; set; }
        public decimal TotalAmountSum { get; set; }
        public decimal PaidSum { get; set; }
        public decimal RemainingSum { get; set; }
    }

    /// <summary>One grid row for invoice review.</summary>
    public sealed class InvoiceReviewRowDto
    {
        public int InvoiceId { get; set; }
        public long InvoiceRef { get; set; }
        public string InvoiceCode { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public int InvoiceType { get; set; }
        public string InvoiceTypeName { get; set; }
        public int PayType { get; set; }
        public string PayTypeName { get; set; }
        public string AccountName { get; set; }
        public int AccountId { get; set; }
        public string CashBoxName { get; set; }
        public string UserName { get; set; }
        public string ReceiptNo { get; set; }
        public string RegHeadCode { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal RemainingAmount { get; set; }
        /// <summary>1 = unpaid, 2 = partial, 3 = paid.</summary>
        public int PaidStatusCode { get; set; }
        /// <summary>Localized label for UI; not for business logic.</summary>
        public string PaidStatusName { get; set; }
        public bool IsFiscalYearClosed { get; set; }
        /// <summary>Empty string (not null) by default.</summary>
        public string OriginInvoiceCode { get; set; } = string.Empty;
        public string CurrencyCode { get; set; }
        /// <summary>
        /// DocumentRate, TotalAmountFC and RemainingFC are separate values. Nothing here derives
        /// the FC amounts from the rate.
        /// </summary>
        public decimal DocumentRate { get; set; }
        public decimal TotalAmountFC { get; set; }
        public decimal RemainingFC { get; set; }
        public int InstallmentCount { get; set; }
    }

    public sealed class InvoiceLineDto
    {
        public string ItemName { get; set; }
        public string UnitName { get; set; }
        public string StoreName { get; set; }
        /// <summary>
        /// Cost fields default to zero. Read CostFieldsIncluded on the parent to tell hidden cost
        /// from a real zero cost.
        /// </summary>
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Discount { get; set; }
        public decimal Total { get; set; }
        /// <summary>Line cost per unit — returned only when cost access is allowed.</summary>
        public decimal UnitCost { get; set; }
        /// <summary>Line total cost — returned only when cost access is allowed.</summary>
        public decimal TotalCost { get; set; }
        public string Notes { get; set; }
    }

    public sealed class InvoiceLinesDto
    {
        /// <summary>
        /// Lines has no initializer and stays null unless the producer sets it, including when
        /// Found is false.
        /// </summary>
        public bool Found { get; set; }
        public string InvoiceCode { get; set; }
        public IReadOnlyList<InvoiceLineDto> Lines { get; set; }
        public decimal LinesTotal { get; set; }
        public int LinesCount { get; set; }
        /// <summary>True when UnitCost / TotalCost are included.</summary>
        public bool CostFieldsIncluded { get; set; }
    }

    /// <summary>Role-based field visibility hints.</summary>
    public sealed class InvoiceReviewFieldAccess
    {
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool CanViewCost { get; set; }
    }

    /// <summary>Minimal fields to delete an invoice.</summary>
    public sealed class InvoiceDeleteTargetDto
    {
        public int InvoiceId { get; set; }
        public long InvoiceRef { get; set; }
        public string InvoiceCode { get; set; }
    }

    public sealed class DeleteInvoicesResultDto
    {
        /// <summary>
        /// UserMessage and RejectedInvoiceCodes have no initializers and stay null unless set.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>Stable reason code for UI messages.</summary>
        public string ReasonCode { get; set; }
        public string UserMessage { get; set; }
        public IReadOnlyList<string> RejectedInvoiceCodes { get; set; }
    }

    /// <summary>One invoice eligible for tasdeed (remaining > 0).</summary>
    public sealed class InvoiceTasdedInfoDto
    {
        public int InvoiceId { get; set; }
        public long InvoiceRef { get; set; }
        public string InvoiceCode { get; set; }
        public decimal Remaining { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public decimal RemainingFC { get; set; }
        /// <summary>Invoice currency id.</summary>
        public int InvoiceCurrencyId { get; set; }
        /// <summary>Base currency id for FC conversion.</summary>
        public int BaseCurrencyId { get; set; }
        /// <summary>Invoice exchange rate.</summary>
        public decimal InvoiceRate { get; set; }
        public string InvoiceCurrencyCode { get; set; }
    }

    public sealed class SettlementPrecheckDto
    {
        public bool Ok { get; set; }
        public string UserMessage { get; set; }
        public int AccountId { get; set; }
        public string AccountName { get; set; }
        /// <summary>
        /// TotalRemaining is a stored value, not computed here from Invoices. Invoices defaults to
        /// null.
        /// </summary>
        public decimal TotalRemaining { get; set; }
        public IReadOnlyList<InvoiceTasdedInfoDto> Invoices { get; set; }
    }
}
