/*
 * Immutable positional records holding a mobile user's identity and role, and a company's summary
 * details.
 */
namespace Melrolia.MobileGateway.Models;

public sealed record MobileUser(
    int Id,
    string UserName,
    string FullName,
    int RoleId,
    string RoleName = "",
    int? DefaultCashBoxId = null,
    int? DefaultCostCenterId = null);

/// <summary>
/// Callers passing only the first four values get base currency 1 and fiscal year 1.
/// </summary>
public sealed record CompanySummary(
    string Name,
    string CurrencyName,
    string Phone,
    string Address,
    int BaseCurrencyId = 1,
    int ActiveFiscalYearId = 1,
    string ActiveFiscalYearName = "2026");
