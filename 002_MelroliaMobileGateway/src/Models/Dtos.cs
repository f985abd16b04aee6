/*
 * Immutable records that carry dashboard counts and totals, account details, and the fields
 * accepted when updating an account.
 */
namespace Melrolia.MobileGateway.Models;

/// <summary>
/// Only the first six values are required; the rest default to zero, and RecentActivities stays
/// null rather than empty when omitted.
/// </summary>
public sealed record DashboardSummary(
    int AccountsCount,
    int ItemsCount,
    int StoresCount,
    int TodayInvoicesCount,
    decimal TotalReceivables,
    decimal TotalPayables,
    decimal TodaySalesTotal = 0m,
    decimal TodayCashCollected = 0m,
    int LowStockItemsCount = 0,
    int OpenStockCountSessionsCount = 0,
    IReadOnlyList<RecentActivityDto>? RecentActivities = null);

/// <summary>
/// Only the first six values are required; the rest default, with AccLevel starting at 1 and
/// ParentAccountId null.
/// </summary>
public sealed record AccountSummary(
    int Id,
    string Code,
    string Name,
    string? Phone,
    string Type,
    decimal Balance,
    string? Address = null,
    decimal CreditLimit = 0m,
    string CategoryLabel = "حساب فرعي",
    bool IsMainAccount = false,
    int? ParentAccountId = null,
    int AccLevel = 1,
    string? Notes = null,
    bool IsSystem = false);

/// <summary>
/// Only AccountName is required; omitted contact fields become null and CreditLimit becomes zero.
/// </summary>
public sealed record UpdateAccountRequest(
    string AccountName,
    string? Phone = null,
    string? Address = null,
    string? Notes = null,
    decimal CreditLimit = 0m);
