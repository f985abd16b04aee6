namespace Melrolia.MobileGateway.Models;

/// <summary>
/// پاسخ گزارش گردش کالا.
/// این مدل فقط داده آماده شده در لایه سرویس را به مسیر گزارش بیرونی می دهد و هیچ منطق
/// اضافه ای در body تکرار نمی شود.
/// </summary>
public sealed record ItemMovementReportResponse(
    StockItem Item,
    int SelectedItemUnitId,
    string SelectedUnitName,
    decimal SelectedUnitFactor,
    int? SelectedStoreId,
    string SelectedStoreName,
    bool IncludeAllUnits,
    decimal OpeningQuantity,
    decimal TotalInQuantity,
    decimal TotalOutQuantity,
    decimal ClosingQuantity,
    decimal OpeningValue,
    decimal TotalInValue,
    decimal TotalOutValue,
    decimal ClosingValue,
    IReadOnlyList<ItemUnitBalanceSummaryDto> UnitBalances,
    IReadOnlyList<ItemStoreBalanceSummaryDto> StoreBalances,
    IReadOnlyList<ItemMovementLedgerLineDto> Lines);
