namespace Melrolia.MobileGateway.Models;

/// <summary>
/// InvoiceType falls back to 1 and CostCenterId to null when omitted; the other parameters have no
/// defaults.
/// </summary>
public sealed record CreateSalesInvoiceRequest(
    string? ClientOperationKey,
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

/// <summary>
/// One invoice line as the app sends it: the unit (or its code/barcode), quantity, price and line
/// discount; a line may name its own store.
/// </summary>
public sealed record SalesInvoiceLineInput(
    int ItemUnitId,
    string ItemCode,
    string? Barcode,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount = 0,
    int? StoreId = null,
    bool IsGift = false,
    bool IsPackagingMaterial = false)
{
    public decimal LineDiscount => Discount;
}
