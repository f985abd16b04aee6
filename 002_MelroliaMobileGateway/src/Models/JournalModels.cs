/*
 * Immutable records for saving a journal entry: a header with entry-wide optional settings plus a
 * list of per-line records, each naming an account and its debit and credit amounts.
 */
namespace Melrolia.MobileGateway.Models;

public sealed record JournalLineInputDto(
    int AccountId,
    decimal Debit,
    decimal Credit,
    string? Notes = null,
    string? NoPaper = null,
    int?    CostCenterId = null,
    int?    CurrencyId   = null,
    decimal? ExchangeRate = null);

/// <summary>
/// Every parameter except ClientOperationKey must be passed positionally, and nothing in the record
/// checks that the lines balance or that Lines is non-empty.
/// </summary>
public sealed record SaveJournalEntryRequest(
    DateTime?                       EntryDate,
    string?                         Notes,
    string?                         NoPaper,
    int?                            CostCenterId,
    int?                            CurrencyId,
    decimal?                        ExchangeRate,
    bool                            SaveAsDraft,
    IReadOnlyList<JournalLineInputDto> Lines,
    string?                         ClientOperationKey = null);
