namespace Melrolia.MobileGateway.Models;

/// <summary>
/// Omitted trailing arguments give invoice type 1 with its matching label and store 1; keep type
/// and label consistent.
/// </summary>
public sealed record SalesInvoiceSummaryDto(
    int InvoiceId,
    string InvoiceCode,
    DateTime InvoiceDate,
    int InvoicePayType,
    string PaymentTypeLabel,

    int? CustomerAccountId,
    string? CustomerName,

    decimal TotalAmount,
    decimal TotalDiscount,
    decimal TaxAmount,
    decimal NetAmount,
    decimal PaidAmount,
    decimal RemainingAmount,

    string? ClientOperationKey,
    int? RegHeadId,
    string? CustomerPhone = null,
    int InvoiceType = 1,
    string InvoiceTypeLabel = "فاتورة بيع",
    int StoreId = 1,
    int? CashBoxAccountId = null,
    string? Notes = null
);

/// <summary>
/// IsIdempotentReplay is false unless a caller passes true for a repeated submission.
/// </summary>
public sealed record SalesInvoiceDetailDto(
    SalesInvoiceSummaryDto Header,
    IReadOnlyList<SalesInvoiceLineDto> Lines,
    IReadOnlyList<JournalEntryLineDto> JournalLines,
    bool IsIdempotentReplay = false
);
