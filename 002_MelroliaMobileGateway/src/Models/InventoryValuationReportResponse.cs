/*
 * Immutable inventory report: item counts, a sale valuation, nullable cost valuation and margin,
 * and the stock items listed.
 */
using System.Collections.Generic;

namespace Melrolia.MobileGateway.Models;

public sealed record InventoryValuationReportResponse(
    int TotalItemsCount,
    int AvailableItemsCount,
    int LowStockCount,
    int OutOfStockCount,
    decimal? TotalCostValuation,
    decimal TotalSaleValuation,
    decimal? ExpectedMargin,
    IReadOnlyList<StockItem> Items);
