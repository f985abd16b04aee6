/*
 * Immutable summary row for a past stock count, with its cost totals, line count and optional
 * notes.
 */
using System;

namespace Melrolia.MobileGateway.Models;

public sealed record StockCountHistoryItemDto(
    int CountId,
    string CountCode,
    int StoreId,
    string StoreName,
    DateTime CountDate,
    string Status,
    decimal PlusCost,
    decimal MinusCost,
    int LinesCount,
    string? Notes);
