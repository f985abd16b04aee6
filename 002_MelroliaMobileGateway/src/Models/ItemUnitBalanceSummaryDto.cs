/*
 * Describes one unit of an item for JSON output. It pairs the unit's identity, conversion factor,
 * optional barcode and default flag with two quantities and two prices.
 */
using System.Text.Json.Serialization;

namespace Melrolia.MobileGateway.Models;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, so System.Text.Json
/// uses these camelCase keys. Barcode is the only member that can be null.
/// </summary>
public sealed record ItemUnitBalanceSummaryDto(
    [property: JsonPropertyName("itemUnitId")]
    int ItemUnitId,
    [property: JsonPropertyName("unitId")]
    int UnitId,
    [property: JsonPropertyName("unitName")]
    string UnitName,
    [property: JsonPropertyName("unitFactor")]
    decimal UnitFactor,
    [property: JsonPropertyName("barcode")]
    string? Barcode,
    [property: JsonPropertyName("isDefault")]
    bool IsDefault,
    [property: JsonPropertyName("directQuantity")]
    decimal DirectQuantity,
    [property: JsonPropertyName("equivalentQuantity")]
    decimal EquivalentQuantity,
    [property: JsonPropertyName("salePrice1")]
    decimal SalePrice1,
    [property: JsonPropertyName("purPrice")]
    decimal PurPrice);
