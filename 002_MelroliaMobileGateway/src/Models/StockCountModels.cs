namespace Melrolia.MobileGateway.Models;

/// <summary>سطر في طلب preview أو post لجرد الأصناف.</summary>
public sealed record StockCountLineInput(
    int    ItemUnitId,
    decimal CountedQty,
    decimal? ExpectedSystemQty = null,   // الرصيد المتوقع وقت العرض — للكشف عن الانجراف
    string? Notes = null);

/// <summary>طلب معاينة الجرد.</summary>
public sealed record StockCountPreviewRequest(
    int StoreId,
    IReadOnlyList<StockCountLineInput> Lines);

/// <summary>سطر في المعاينة.</summary>
public sealed record StockCountPreviewLineDto(
    int    ItemUnitId,
    int    ItemId,
    string ItemCode,
    string ItemName,
    string UnitName,
    string? Barcode,
    decimal SystemQty,
    /// <summary>الكمية الفعلية المُدخلة.</summary>
    decimal CountedQty,
    /// <summary>الفرق = CountedQty − SystemQty. موجب → تسوية زيادة، سالب → تسوية نقصان.</summary>
    decimal DiffQty,
    decimal UnitCost,
    /// <summary>التكلفة = DiffQty × UnitCost (موجبة للزيادة، سالبة للنقصان).</summary>
    decimal DiffCost,
    bool HasDrift,
    /// <summary>الرصيد المتوقع وقت بدء الجرد — ينبّه إن تغير الرصيد أثناء الجرد.</summary>
    decimal? ExpectedSystemQty);

/// <summary>نتيجة المعاينة الكاملة.</summary>
public sealed record StockCountPreviewResponse(
    int StoreId,
    string StoreName,
    /// <summary>إجمالي تكلفة الزيادات (أرقام موجبة).</summary>
    decimal TotalPlusCost,
    /// <summary>إجمالي قيمة النقصان.</summary>
    decimal TotalMinusCost,
    bool AnyDriftDetected,
    IReadOnlyList<StockCountPreviewLineDto> Lines);

/// <summary>طلب ترحيل الجرد.</summary>
public sealed record PostStockCountRequest(
    int StoreId,
    string? ClientOperationKey,
    string? Notes,
    IReadOnlyList<StockCountLineInput> Lines,
    DateTime? CountDate = null);
