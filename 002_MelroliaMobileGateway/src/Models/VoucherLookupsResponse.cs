namespace Melrolia.MobileGateway.Models;

/// <summary>
/// One row of the expense/revenue category wheel — preset metadata plus
/// the resolved chart-of-accounts account that backs it.
/// </summary>
public sealed record VoucherCategoryPresetDto(
    string Key,
    string Name,
    string Glyph,
    string BadgeColor,
    string GuideName,
    IReadOnlyList<string> AccountCodes,
    /// <summary>
    /// First account id resolved from <see cref="AccountCodes"/> for the
    /// selected branch. <c>null</c> when no code matched.
    /// </summary>
    int? ResolvedAccountId,
    string? ResolvedAccountCode,
    string? ResolvedAccountName);

/// <summary>
/// Lookup payload feeding the two voucher add modals (سند پرداخت /
/// سند دریافت) — category wheel, account picker options, cash-box picker,
/// and any other dictionary lists those modals render.
/// </summary>
public sealed record VoucherLookupsResponse(
    IReadOnlyList<VoucherCategoryPresetDto> ExpenseCategories,
    IReadOnlyList<VoucherCategoryPresetDto> RevenueCategories,
    IReadOnlyList<AccountSummary> ExpenseAccounts,
    IReadOnlyList<AccountSummary> RevenueAccounts,
    IReadOnlyList<CashBoxLookupDto> CashBoxes,
    /// <summary>
    /// Flat list of every detail/sub account on the active branch.
    /// The curated groups (ExpenseAccounts / RevenueAccounts) only carry
    /// codes from <see cref="ExpenseCategories"/> /
    /// <see cref="RevenueCategories"/>.
    /// </summary>
    IReadOnlyList<AccountSummary>? AllSubAccounts = null,
    /// <summary>
    /// Cost-center dimension for the active branch. Empty when the
    /// dimension is toggled off or has no active codes.
    /// </summary>
    IReadOnlyList<CostCenterLookupDto>? CostCenters = null,
    /// <summary>
    /// Effective permission set for the caller.
    /// </summary>
    EffectivePermissionsDto? Permissions = null,
    /// <summary>
    /// User's saved preferred cash box when set and still active on this
    /// branch, else <c>null</c>.
    /// </summary>
    int? DefaultCashBoxId = null,
    /// <summary>
    /// User's saved preferred cost center when the dimension is enabled
    /// and the saved id is still active on the branch, else <c>null</c>.
    /// </summary>
    int? DefaultCostCenterId = null);
