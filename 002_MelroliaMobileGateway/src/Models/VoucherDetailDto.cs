/*
 * Immutable positional record carrying one voucher's full data: its code, type, date, cash box,
 * counterpart account, amount, previous and current balances, and optional text metadata.
 */
namespace Melrolia.MobileGateway.Models;

/// <summary>
/// The last four parameters default to null, so callers may leave them out.
/// </summary>
public sealed record VoucherDetailDto(
    int VoucherId,
    string VoucherCode,
    int VoucherType,
    string VoucherTypeLabel,
    DateTime VoucherDate,
    int CashBoxAccountId,
    string CashBoxName,
    int AccountId,
    string AccountName,
    string? AccountPhone,
    decimal Amount,
    decimal PreviousBalance,
    decimal CurrentBalance,
    string? Notes,
    string? PaperNo,
    string? RegHeadCode,
    string? CreatedByUserName,
    string? EntrySource = null,
    string? CategoryKey = null,
    string? CategoryName = null,
    string? AccountCode = null);
