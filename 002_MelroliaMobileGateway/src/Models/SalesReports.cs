/*
 * Positional records that carry one user's sales report for a date range, its top-sold item rows,
 * and parent account lookup entries; they hold data only, with no logic or shared state.
 */
namespace Melrolia.MobileGateway.Models;

/// <summary>
/// Cost and gross profit totals are nullable, and TopItems defaults to null when omitted, so
/// readers must handle absent values.
/// </summary>
public sealed record UserSalesReportResponse(
    IReadOnlyList<UserLookupDto> Users,
    int? SelectedUserId,
    string? SelectedUserName,
    DateOnly From,
    DateOnly To,
    decimal TotalSalesAmount,
    decimal CashSalesAmount,
    decimal CreditSalesAmount,
    int TotalInvoicesCount,
    int CashInvoicesCount,
    int CreditInvoicesCount,
    int DistinctItemsCount,
    decimal TotalQuantitiesSold,
    decimal? TotalCostAmount,
    decimal? GrossProfitAmount,
    decimal TotalDiscountAmount,
    int DiscountedInvoicesCount,
    IReadOnlyList<SalesInvoiceSummaryDto> Invoices,
    IReadOnlyList<TopSoldItemDto>? TopItems = null);

/// <summary>
/// Cost and profit default to null when the caller does not pass them.
/// </summary>
public sealed record TopSoldItemDto(
    int ItemUnitId,
    string ItemCode,
    string ItemName,
    string UnitName,
    decimal QuantitySold,
    decimal SalesAmount,
    decimal? CostAmount = null,
    decimal? ProfitAmount = null);

/// <summary>
/// Every member is required, and as a record it compares by value.
/// </summary>
public sealed record ParentAccountLookupDto(
    int AccountId,
    string AccountCode,
    string AccountName,
    string AccountType,
    string CategoryLabel);
