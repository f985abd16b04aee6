/*
 * Defines three immutable positional records with value equality: voucher create and update
 * inputs, and a party account summary. They hold no logic or validation.
 */
using System;

namespace Melrolia.MobileGateway.Models
{
    /// <summary>
    /// Only the first four values are required; every optional parameter defaults to null.
    /// </summary>
    public sealed record CreateVoucherRequest(
        int VoucherType,
        int AccountId,
        int CashBoxAccountId,
        decimal Amount,
        string? Notes = null,
        string? PaperNo = null,
        DateTime? VoucherDate = null,
        string? ClientOperationKey = null,
        string? EntrySource = null,
        string? PartyName = null,
        int? CostCenterId = null);

    /// <summary>
    /// Same as the create request minus VoucherType and ClientOperationKey, so an update cannot
    /// supply those through this shape.
    /// </summary>
    public sealed record UpdateVoucherRequest(
        int AccountId,
        int CashBoxAccountId,
        decimal Amount,
        string? Notes = null,
        string? PaperNo = null,
        DateTime? VoucherDate = null,
        string? EntrySource = null,
        string? PartyName = null,
        int? CostCenterId = null);

    /// <summary>
    /// PartyKindLabel is the only non-nullable string here; CreditLimit and IsSystem default to 0
    /// and false when omitted.
    /// </summary>
    public sealed record QuickPartyAccountDto(
        int AccountId, string? AccountCode, string? AccountName,
        string? PartyKind, string PartyKindLabel, string? Phone, string? Address,
        decimal CurrentBalance, decimal OpeningAmount, bool OpeningIsDebit,
        decimal CreditLimit = 0m, bool IsSystem = false);
}
