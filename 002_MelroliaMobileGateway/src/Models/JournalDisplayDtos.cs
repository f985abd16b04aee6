/*
 * Immutable records that carry a journal entry for display: a summary header, its lines, and a
 * record that pairs the two.
 */
namespace Melrolia.MobileGateway.Models;

/// <summary>
/// Totals, IsUnbalanced and the Can flags are stored as given; nothing here derives or checks them.
/// </summary>
public sealed record JournalEntrySummaryDto(
    int RegHeadId,
    string RegHeadCode,
    DateTime CreatedDate,
    int RegHeadType,
    string RegTypeName,
    string Status,
    bool IsClosed,
    string SourceDocType,
    long? SourceDocId,
    decimal TotalDebit,
    decimal TotalCredit,
    bool IsUnbalanced,
    string Notes,
    string UserName,
    int LinesCount,
    bool CanEdit,
    bool CanDelete,
    bool CanPost,
    string BlockReason
);

public sealed record JournalEntryLineDetailDto(
    int RegId,
    int RegNo,
    int AccountId,
    string AccountCode,
    string AccountName,
    decimal Debit,
    decimal Credit,
    string Notes,
    string NoPaper,
    int CostCenterId,
    string CostCenterName,
    int CurrencyId,
    decimal ExchangeRate
);

/// <summary>
/// Header.LinesCount is not kept equal to Lines.Count by this record.
/// </summary>
public sealed record JournalEntryDetailDto(
    JournalEntrySummaryDto Header,
    IReadOnlyList<JournalEntryLineDetailDto> Lines
);
