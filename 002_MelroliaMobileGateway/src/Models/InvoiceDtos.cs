/*
 * Immutable positional records that carry invoice data to the mobile client: a summary header, a
 * detail view that nests that header with its item and journal lines, the lookup bundle for
 * opening the invoice screen, and payment method entries. The records only hold values and perform
 * no validation or calculation.
 */
namespace Melrolia.MobileGateway.Models;

/// <summary>
/// The amount fields are stored exactly as passed, with no check that they agree with each other.
/// Callers that omit the trailing optional parameters get invoice type 1 with its default label,
/// store 1, and null phone, cash box and notes.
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
/// IsIdempotentReplay is false unless a caller passes true explicitly.
/// </summary>
public sealed record SalesInvoiceDetailDto(
    SalesInvoiceSummaryDto Header,
    IReadOnlyList<SalesInvoiceLineDto> Lines,
    IReadOnlyList<JournalEntryLineDto> JournalLines,
    bool IsIdempotentReplay = false
);

/// <summary>
/// Everything the invoice screen needs to open: fiscal year, currency, parties, stores, cash boxes,
/// payment methods, cost centers, permissions and the user's defaults.
/// </summary>
public sealed record InvoiceLookupsResponse(
    int ActiveFiscalYearId,
    string ActiveFiscalYearName,
    int BaseCurrencyId,
    string BaseCurrencyName,
    IReadOnlyList<CustomerLookupDto> Customers,
    IReadOnlyList<StoreSummary> Stores,
    IReadOnlyList<CashBoxLookupDto> CashBoxes,
    IReadOnlyList<PaymentMethodLookupDto> PaymentMethods,
    EffectivePermissionsDto Permissions,
    IReadOnlyList<CustomerLookupDto> Suppliers,
    IReadOnlyList<CostCenterLookupDto> CostCenters,
    int? DefaultCashBoxId,
    int? DefaultCostCenterId,
    int? DefaultCashCustomerId,
    int? DefaultCashSupplierId);

/// <summary>
/// Kind is an unconstrained string, and SettlementAccountId may be null.
/// </summary>
public sealed record PaymentMethodLookupDto(int Id, string Name, string Kind, bool IsCashDrawer, int? SettlementAccountId);
