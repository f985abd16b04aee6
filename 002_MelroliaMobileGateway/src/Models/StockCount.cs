namespace Melrolia.MobileGateway.Models;

// ── Stock count / cycle count session ────────────────────────────────────────
//
// Mobile flow: open session → scan/add lines → close session.
// Session headers are stored in the `melrolia_stock_count_sessions` table.

/// <summary>
/// One stock-count session header row from <c>melrolia_stock_count_sessions</c>. Mobile uses
/// <paramref name="SessionId"/> as the handle for the lines + close + cancel
/// endpoints.
/// </summary>
public sealed record StockCountSessionDto(
    long SessionId,
    int StoreId,
    string StoreName,
    int StartedByUserId,
    string StartedByUserName,
    System.DateTime StartedAt,
    System.DateTime ExpiresAt,
    string Status,
    string Notes);

/// <summary>Request to open a new session. SessionId is host-generated.</summary>
public sealed record OpenStockCountSessionRequest(
    int StoreId,
    string? Notes = null);
