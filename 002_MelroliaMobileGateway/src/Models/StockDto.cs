/*
 * Declares immutable positional records that carry stock data: one record per item unit and store,
 * with quantity, prices and flags, and one per unit, with factor, prices and available quantity.
 */
namespace Melrolia.MobileGateway.Models;

/// <summary>
/// Parameters from MinSalePrice onward have defaults, so callers may omit them; arguments passed by
/// position must follow this exact order.
/// </summary>
public sealed record StockItem(
    int     ItemUnitId,
    int     ItemId,
    string  Code,
    string  Name,
    string  Unit,
    string? Barcode,
    int     StoreId,
    string? Store,
    decimal Quantity,
    decimal SalePrice,
    decimal PurchasePrice,
    decimal MinSalePrice     = 0,
    decimal ReorderLevel     = 0,
    DateTime? LastMovementDate = null,
    bool    TracksExpiry     = false,
    bool    TracksSerial     = false,
    bool    HasBundle        = false,
    bool    HasRecipe        = false,
    bool    IsService        = false,
    decimal SalePrice2       = 0,
    decimal SalePrice3       = 0,
    decimal SalePrice4       = 0,
    string? CategoryName     = null,
    int?    CategoryId       = null,
    bool    IsPackagingMaterial = false
);

/// <summary>
/// Every parameter is required here, with no defaults.
/// </summary>
public sealed record ItemUnitPriceDto(
    int     ItemUnitId,
    int     UnitId,
    string  UnitName,
    decimal UnitFactor,
    string? Barcode,
    decimal SalePrice1,
    decimal SalePrice2,
    decimal SalePrice3,
    decimal SalePrice4,
    decimal PurPrice,
    bool    IsDefault,
    decimal AvailableQuantity
);
