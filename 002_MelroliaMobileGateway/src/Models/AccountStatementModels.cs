/*
 * Immutable records carry an account statement: its movements, a statement over a date range with
 * its balances and totals, and a cash-box view that wraps that statement with the cash boxes to
 * choose from.
 */
namespace Melrolia.MobileGateway.Models;

/// <summary>
/// One debit/credit movement in an account's statement.
/// </summary>
public sealed record StatementLine(
    DateTime? Date,
    int? JournalId,
    string Code,
    string Type,
    string Notes,
    decimal Debit,
    decimal Credit,
    decimal? RunningBalance,
    string Kind,
    string? NoPaper = null,
    string? CostCenterName = null);

/// <summary>
/// Account is nullable, and From and To are date-only values, unlike each line's optional DateTime.
/// </summary>
public sealed record AccountStatementResponse(
    AccountSummary? Account,
    DateOnly From,
    DateOnly To,
    decimal OpeningBalance,
    decimal TotalDebit,
    decimal TotalCredit,
    decimal ClosingBalance,
    IReadOnlyList<StatementLine> Lines);

public sealed record CashBoxStatementResponse(
    IReadOnlyList<AccountSummary> CashBoxes,
    AccountSummary? SelectedCashBox,
    AccountStatementResponse Statement);
