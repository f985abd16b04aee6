namespace Melrolia.MobileGateway.Models;

/// <summary>بيانات الشاشة السريعة: فئات ووحدات ومتاجر و BarCode التالي.</summary>
public sealed record QuickItemLookupsDto(
    IReadOnlyList<ItemCategoryLookupDto> Categories,
    IReadOnlyList<UnitLookupDto> Units,
    IReadOnlyList<StoreSummary> Stores,
    string NextAutoBarcode);
