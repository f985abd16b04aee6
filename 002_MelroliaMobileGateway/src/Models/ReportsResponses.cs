/*
 * Immutable response records that carry the expenses-and-revenues report and the debts report,
 * each with its totals, counts and per-item lists.
 */
using System;
using System.Collections.Generic;

namespace Melrolia.MobileGateway.Models;

/// <summary>
/// Each total is paired with the count of entries that made it up.
/// </summary>
public sealed record ExpensesRevenuesReportResponse(
    DateOnly From,
    DateOnly To,
    decimal TotalExpenses,
    int ExpensesCount,
    decimal TotalRevenues,
    int RevenuesCount,
    decimal TotalReceipts,
    int ReceiptsCount,
    decimal TotalPayments,
    int PaymentsCount,
    decimal NetCashFlow,
    IReadOnlyList<CategoryBreakdownItemDto> ExpenseBreakdown,
    IReadOnlyList<CategoryBreakdownItemDto> RevenueBreakdown,
    IReadOnlyList<VoucherSummaryDto> Vouchers);

/// <summary>
/// One account's line in a breakdown: its entry count, summed amount and share.
/// </summary>
public sealed record CategoryBreakdownItemDto(
    int AccountId,
    string AccountCode,
    string AccountName,
    int Count,
    decimal TotalAmount,
    decimal Percentage);

/// <summary>
/// Receivable and payable totals with their counts, plus a count of accounts over their limit.
/// </summary>
public sealed record DebtsReportResponse(
    decimal TotalReceivables,
    int ReceivablesCount,
    decimal TotalPayables,
    int PayablesCount,
    decimal NetPosition,
    int ExceededLimitCount,
    IReadOnlyList<DebtAccountItemDto> Items);
