/*
 * Immutable positional record with one voucher's list fields; it has the same fields as
 * VoucherDetailDto except the two balances and RegHeadCode.
 */
namespace Melrolia.MobileGateway.Models;

/// <summary>
/// The last four parameters default to null and may be left out.
/// </summary>
public sealed record VoucherSummaryDto(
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
    string? Notes,
    string? PaperNo,
    string? CreatedByUserName,
    string? EntrySource = null,
    string? CategoryKey = null,
    string? CategoryName = null,
    string? AccountCode = null);
