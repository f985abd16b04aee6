/*
 * Plain data carriers with no behaviour of their own, shaped for a voucher review search and a
 * multi-line voucher editor. SanadReviewQuery holds the filters, sorting and paging of a search,
 * beside row, totals and line-detail shapes for its answer. Delete types describe targets and
 * outcome. The MultiVoucher types carry lookup lists, an editable draft with its lines, a save
 * outcome and an exchange-rate answer.
 */
using System;
using System.Collections.Generic;

namespace RalveDor
{
    /// <summary>
    /// Unset filters stay null. A query built with no settings carries page size 200, page index 0
    /// and ascending sort.
    /// </summary>
    public sealed class SanadReviewQuery
    {
        public int PageSize { get; set; } = 200;
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int? AccountId { get; set; }
        public int? CashBoxId { get; set; }
        public int? UserId { get; set; }
        public int? CenterId { get; set; }
        public int? ShType { get; set; }
        public string ShCode { get; set; }
        public int? SettlementInvoiceId { get; set; }
        public string EntrySource { get; set; }
        public IReadOnlyList<int> ShIds { get; set; }
        public string SortField { get; set; }
        public bool SortDescending { get; set; }
        public int PageIndex { get; set; }
    }

    /// <summary>
    /// Count and sums for a search, held apart from the row DTOs.
    /// </summary>
    public sealed class SanadReviewTotalsDto
    {
        public int MatchingCount { get; set; }
        public decimal ReceiptSum { get; set; }
        public decimal PaymentSum { get; set; }
    }

    /// <summary>
    /// ShId is an int while ShRef is a long, so the two identifiers do not share a type. ShDate is
    /// nullable, so a row can have no date. TotalAmount and TotalAmountFC sit beside CurrencyCode
    /// and DocumentRate.
    /// </summary>
    public sealed class SanadReviewRowDto
    {
        public int ShId { get; set; }
        public long ShRef { get; set; }
        public string ShCode { get; set; }
        public string ShNoPaper { get; set; }
        public DateTime? ShDate { get; set; }
        public int ShType { get; set; }
        public string ShTypeName { get; set; }
        public string CashBoxName { get; set; }
        public string UserName { get; set; }
        public string Notes { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal TotalAmountFC { get; set; }
        public string CurrencyCode { get; set; }
        public decimal DocumentRate { get; set; }
        public string EntrySource { get; set; }
        public bool HasSettlementLinks { get; set; }
        public int DetailsCount { get; set; }
    }

    public sealed class SanadLineDto
    {
        public string AccountName { get; set; }
        public decimal Amount { get; set; }
        public decimal AmountFC { get; set; }
        public string Notes { get; set; }
        public string CurrencyCode { get; set; }
    }

    /// <summary>
    /// LinesCount and AmountTotal are stored apart from Lines, and nothing in this type keeps them
    /// in step with the list; Found is a separate flag.
    /// </summary>
    public sealed class SanadLinesDto
    {
        public bool Found { get; set; }
        public string ShCode { get; set; }
        public IReadOnlyList<SanadLineDto> Lines { get; set; }
        public int LinesCount { get; set; }
        public decimal AmountTotal { get; set; }
    }

    /// <summary>
    /// Minimal identity of a voucher to delete, with the same settlement-link flag that review rows
    /// carry.
    /// </summary>
    public sealed class SanadDeleteTargetDto
    {
        public int ShId { get; set; }
        public long ShRef { get; set; }
        public string ShCode { get; set; }
        public bool HasSettlementLinks { get; set; }
    }

    /// <summary>
    /// Succeeded codes and ids are separate lists, failures are pairs of strings, and
    /// SettlementLinkedDeleted is a count beside them.
    /// </summary>
    public sealed class DeleteSanadsResultDto
    {
        public bool AnySucceeded { get; set; }
        public IReadOnlyList<string> SucceededCodes { get; set; }
        public IReadOnlyList<int> SucceededIds { get; set; }
        public IReadOnlyList<KeyValuePair<string, string>> FailedItems { get; set; }
        public int SettlementLinkedDeleted { get; set; }
        public string UserMessage { get; set; }
    }

    /// <summary>
    /// Display is its own string, separate from Code and Name, and each item carries a CurrencyId.
    /// </summary>
    public sealed class MultiVoucherLookupDto
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Display { get; set; }
        public int CurrencyId { get; set; }
    }

    /// <summary>
    /// BaseCurrencyId is stored once for the whole set of lookup lists.
    /// </summary>
    public sealed class MultiVoucherLookupsDto
    {
        public IReadOnlyList<MultiVoucherLookupDto> Accounts { get; set; }
        public IReadOnlyList<MultiVoucherLookupDto> CashBoxes { get; set; }
        public IReadOnlyList<MultiVoucherLookupDto> CostCenters { get; set; }
        public IReadOnlyList<MultiVoucherLookupDto> Currencies { get; set; }
        public int BaseCurrencyId { get; set; }
    }

    /// <summary>
    /// ForeignAmount sits beside Amount on each line. CostCenterId is nullable, so a line may have
    /// no cost center, with CostCenterName carried alongside it.
    /// </summary>
    public sealed class MultiVoucherLineDraft
    {
        public int LineNumber { get; set; }
        public int AccountId { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public decimal Amount { get; set; }
        public decimal ForeignAmount { get; set; }
        public int? CostCenterId { get; set; }
        public string CostCenterName { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// Date is not nullable, so an unset draft carries DateTime.MinValue and SanadId 0.
    /// ExchangeRateId and HeaderCostCenterId are nullable. VersionStamp is a string here and in
    /// MultiVoucherSaveResult, so a draft and a save result can carry the same stamp.
    /// </summary>
    public sealed class MultiVoucherDraft
    {
        public int SanadId { get; set; }
        public string Code { get; set; }
        public string ExternalDocumentNo { get; set; }
        public DateTime Date { get; set; }
        public int Type { get; set; }
        public int CashBoxId { get; set; }
        public int CurrencyId { get; set; }
        public int BaseCurrencyId { get; set; }
        public decimal ExchangeRate { get; set; }
        public long? ExchangeRateId { get; set; }
        public string RateSource { get; set; }
        public int? HeaderCostCenterId { get; set; }
        public string Notes { get; set; }
        public bool AllowNegativeCashOverride { get; set; }
        public string EntrySource { get; set; }
        public string VersionStamp { get; set; }
        public IReadOnlyList<MultiVoucherLineDraft> Lines { get; set; }
    }

    public sealed class MultiVoucherSaveResult
    {
        public bool Succeeded { get; set; }
        public int SanadId { get; set; }
        public string Code { get; set; }
        public string UserMessage { get; set; }
        public bool RequiresNegativeCashApproval { get; set; }
        public string NegativeCashDetails { get; set; }
        public string VersionStamp { get; set; }
        /// <summary>
        /// Starts as an empty list, so a result that never sets it can still be enumerated without
        /// a null check.
        /// </summary>
        public IReadOnlyList<int> PostedAccountIds { get; set; } = new List<int>();
    }

    /// <summary>
    /// Rate, ExchangeRateId and RateSource mirror the same-typed fields on MultiVoucherDraft, with
    /// an availability flag and a message beside them.
    /// </summary>
    public sealed class MultiVoucherExchangeRateDto
    {
        public decimal Rate { get; set; }
        public long? ExchangeRateId { get; set; }
        public string RateSource { get; set; }
        public bool IsAvailable { get; set; }
        public string UserMessage { get; set; }
    }
}
