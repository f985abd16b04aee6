using System.Collections.Generic;

namespace Melrolia.MobileGateway.Models;

/// <summary>
/// صنف واحد تم حفظه ضمن عملية الحفظ السريع.
/// </summary>
public sealed record QuickItemSavedDto(
    int ItemId,
    int ItemUnitId,
    string ItemCode,
    string ItemName,
    string? Barcode,
    decimal PurPrice,
    decimal SalePrice1,
    decimal OpeningQty,
    bool IsUpdated,
    bool IsPackagingMaterial = false,
    bool IsService = false,
    decimal InvoiceQty = 0);

/// <summary>
/// نتيجة الحفظ السريع لمجموعة من الأصناف.
/// </summary>
public sealed record QuickItemsBatchResultDto(
    int InsertedCount,
    int UpdatedCount,
    IReadOnlyList<QuickItemSavedDto> Items);
