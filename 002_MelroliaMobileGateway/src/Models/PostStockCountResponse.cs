/*
 * Immutable result of posting a stock count, carrying its identity, store, date, status, plus and
 * minus costs, and two nullable RegHead ids.
 */
using System;

namespace Melrolia.MobileGateway.Models;

public sealed record PostStockCountResponse(
    int CountId,
    string CountCode,
    int StoreId,
    string StoreName,
    DateTime CountDate,
    string Status,
    decimal PlusCost,
    decimal MinusCost,
    int? RegHeadIdPlus,
    int? RegHeadIdMinus,
    bool IsIdempotentReplay);
