/*
 * Request and response records for updating or deleting stock items as JSON, with category and
 * unit ids read through a custom converter.
 */
using System.Text.Json.Serialization;

namespace Melrolia.MobileGateway.Models;

/// <summary>
/// Only ItemName is required; omitted prices and reorder level become zero, and the item defaults
/// to active.
/// </summary>
public sealed record UpdateStockItemRequest(
    string ItemName,
    string? ItemCode = null,
    string? Barcode = null,
    [property: JsonConverter(typeof(StringToNullableIntConverter))]
    int? CategoryId = null,
    [property: JsonConverter(typeof(StringToNullableIntConverter))]
    int? UnitId = null,
    decimal PurPrice = 0,
    decimal SalePrice1 = 0,
    decimal SalePrice2 = 0,
    decimal SalePrice3 = 0,
    decimal SalePrice4 = 0,
    decimal ReorderLevel = 0,
    bool IsActive = true,
    bool IsPackagingMaterial = false,
    bool IsService = false);

/// <summary>
/// PurPrice stays null when omitted, unlike the zero-defaulted sale prices.
/// </summary>
public sealed record UpdateItemUnitPricesRequest(
    decimal SalePrice1,
    decimal SalePrice2 = 0,
    decimal SalePrice3 = 0,
    decimal SalePrice4 = 0,
    decimal? PurPrice = null);

public sealed record DeleteStockItemResponse(int ItemId, int ItemUnitId, string ItemCode, string ItemName, bool Deleted);
