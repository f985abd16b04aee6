/*
 * Immutable lookup bundle for journals, pairing the active fiscal year with accounts, cost
 * centers, currencies and effective permissions.
 */
using System.Collections.Generic;

namespace Melrolia.MobileGateway.Models;

/// <summary>
/// IsDefault is false unless passed, as IsBase is for currencies.
/// </summary>
public sealed record CostCenterLookupDto(int Id, string Name, bool IsDefault = false);
public sealed record CurrencyLookupDto(int Id, string Name, string Code, decimal ExchangeRate, bool IsBase = false);

/// <summary>
/// DefaultCostCenterId is optional and stays null when omitted.
/// </summary>
public sealed record JournalLookupsResponse(
    int ActiveFiscalYearId,
    string ActiveFiscalYearName,
    IReadOnlyList<AccountSummary> Accounts,
    IReadOnlyList<CostCenterLookupDto> CostCenters,
    IReadOnlyList<CurrencyLookupDto> Currencies,
    EffectivePermissionsDto Permissions,
    int? DefaultCostCenterId = null
);
