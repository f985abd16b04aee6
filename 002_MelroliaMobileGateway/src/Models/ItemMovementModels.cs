#nullable enable

namespace Melrolia.MobileGateway.Models;

/// <summary>ملخص رصيد الصنف في مخزن مع بيان المخزن الافتراضي.</summary>
public sealed record ItemStoreBalanceSummaryDto(
    int StoreId,
    string StoreName,
    bool IsDefault,
    decimal DirectQuantity,
    decimal EquivalentQuantity);

/// <summary>سطر حركة مخزنية مع عمود الرصيد الجاري.</summary>
public sealed record ItemMovementLedgerLineDto(
    long TransId,
    DateTime TransDate,
    int StoreId,
    string StoreName,
    int ItemUnitId,
    string UnitName,
    decimal UnitFactor,
    int TransType,
    int OpType,
    string DocTypeLabel,
    string DocCode,
    int? InvoiceId,
    string PartyName,
    decimal RawQuantity,
    decimal InQuantity,
    decimal OutQuantity,
    decimal RunningBalance,
    decimal UnitCost,
    decimal TotalCost,
    string Notes,
    string UserName);
