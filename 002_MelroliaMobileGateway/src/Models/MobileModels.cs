namespace Melrolia.MobileGateway.Models;

// ═══════════════════════════════════════════════════════
//  سطر من سطور فاتورة المبيعات
// ═══════════════════════════════════════════════════════
public sealed record SalesInvoiceLineDto(
    int DetailId,
    int LineNo,
    int ItemUnitId,
    string ItemCode,
    string ItemName,
    string UnitName,
    string Barcode,
    int StoreId,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal Total,
    decimal UnitCost,
    decimal TotalCost,
    bool IsGift = false,
    bool IsPackagingMaterial = false);

// ═══════════════════════════════════════════════════════
//  سطر قيد يومية واحد
// ═══════════════════════════════════════════════════════
public sealed record JournalEntryLineDto(
    int AccountId,
    string AccountCode,
    string AccountName,
    decimal Debit,
    decimal Credit,
    string Notes);
