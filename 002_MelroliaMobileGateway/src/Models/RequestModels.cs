namespace Melrolia.MobileGateway.Models;

/// <summary>
/// InvoiceType falls back to 1 and CostCenterId to null when omitted; the other parameters have no
/// defaults.
/// </summary>
public sealed record CreateSalesInvoiceRequest(
    string ClientOperationKey,
    int InvoicePayType,
    int? CustomerAccountId,
    string? CustomerName,
    string? CustomerPhone,
    string? CustomerAddress,
    int StoreId,
    int? CashBoxAccountId,
    DateTime? InvoiceDate,
    decimal HeaderDiscount,
    decimal TaxAmount,
    decimal PaidAmount,
    string? Notes,
    IReadOnlyList<SalesInvoiceLineInput> Lines,
    int InvoiceType = 1,
    int? CostCenterId = null);

/// <summary>
/// Same members as the create request except InvoiceType, so an edit carries no invoice kind.
/// </summary>
public sealed record UpdateInvoiceRequest(
    string ClientOperationKey,
    int InvoicePayType,
    int? CustomerAccountId,
    string? CustomerName,
    string? CustomerPhone,
    string? CustomerAddress,
    int StoreId,
    int? CashBoxAccountId,
    DateTime? InvoiceDate,
    decimal HeaderDiscount,
    decimal TaxAmount,
    decimal PaidAmount,
    string? Notes,
    IReadOnlyList<SalesInvoiceLineInput> Lines,
    int? CostCenterId = null);
