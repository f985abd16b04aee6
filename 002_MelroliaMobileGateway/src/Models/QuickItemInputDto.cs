using System.Collections.Generic;

namespace Melrolia.MobileGateway.Models;

/// <summary>
/// صنف واحد داخل عملية الحفظ السريع.
/// </summary>
public sealed record QuickItemInputDto(
    string ItemName,
    string? Barcode = null,
    string? ItemCode = null,
    int? CategoryId = null,
    int? UnitId = null,
    int? StoreId = null,
    decimal PurPrice = 0,
    decimal SalePrice1 = 0,
    decimal SalePrice2 = 0,
    decimal SalePrice3 = 0,
    decimal SalePrice4 = 0,
    decimal OpeningQty = 0,
    bool IsPackagingMaterial = false,
    bool IsService = false,
    decimal InvoiceQty = 0);

/// <summary>
/// طلب الحفظ السريع لمجموعة من الأصناف دفعة واحدة.
/// </summary>
public sealed record SaveQuickItemsBatchRequest(
    IReadOnlyList<QuickItemInputDto> Items,
    string? ClientOperationKey = null);
