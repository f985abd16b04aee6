/*
 * Defines immutable records exchanged by the mobile gateway: a request to save a party account
 * with an opening balance and credit limit, a notification item and a response carrying
 * per-severity counts, and a debt account row. The request record writes its constructor, init
 * properties and Deconstruct out explicitly, keeping the same seven-value order in each; the other
 * records use positional syntax.
 */
namespace Melrolia.MobileGateway.Models;

public sealed record SaveQuickPartyAccountRequest
{
    /// <summary>
    /// When omitted, there is no phone or address, a zero opening amount flagged as debit, and a
    /// zero credit limit.
    /// </summary>
    public SaveQuickPartyAccountRequest(
        string PartyKind,
        string AccountName,
        string? Phone = null,
        string? Address = null,
        decimal OpeningAmount = 0m,
        bool OpeningIsDebit = true,
        decimal CreditLimit = 0m)
    {
        // The parameters share the property names, so "this." is required to assign the
        // properties.
        this.PartyKind = PartyKind;
        this.AccountName = AccountName;
        this.Phone = Phone;
        this.Address = Address;
        this.OpeningAmount = OpeningAmount;
        this.OpeningIsDebit = OpeningIsDebit;
        this.CreditLimit = CreditLimit;
    }

    public string PartyKind { get; init; }
    public string AccountName { get; init; }
    public string? Phone { get; init; }
    public string? Address { get; init; }
    public decimal OpeningAmount { get; init; }
    public bool OpeningIsDebit { get; init; }
    public decimal CreditLimit { get; init; }

    /// <summary>
    /// Supports var (kind, name, phone, address, amount, isDebit, limit) = request; the out order
    /// matches the constructor.
    /// </summary>
    public void Deconstruct(
        out string PartyKind,
        out string AccountName,
        out string? Phone,
        out string? Address,
        out decimal OpeningAmount,
        out bool OpeningIsDebit,
        out decimal CreditLimit)
    {
        PartyKind = this.PartyKind;
        AccountName = this.AccountName;
        Phone = this.Phone;
        Address = this.Address;
        OpeningAmount = this.OpeningAmount;
        OpeningIsDebit = this.OpeningIsDebit;
        CreditLimit = this.CreditLimit;
    }
}

public sealed record MobileNotificationItemDto(
    string Id,
    string Category,
    string Severity,
    string Title,
    string Body,
    string ActionLabel,
    string TargetRoute,
    DateTime CreatedAt,
    decimal? MetricValue = null
);

/// <summary>
/// The counts are separate values; this record does not derive them from Items.
/// </summary>
public sealed record MobileNotificationsResponse(
    int TotalCount,
    int CriticalCount,
    int WarningCount,
    int InfoCount,
    IReadOnlyList<MobileNotificationItemDto> Items
);

/// <summary>
/// ExceededCreditLimit is held as given and is not computed here from Balance and CreditLimit.
/// </summary>
public sealed record DebtAccountItemDto(
    int AccountId,
    string AccountCode,
    string AccountName,
    string PartyKindLabel,
    string? Phone,
    string? Address,
    decimal Balance,
    bool IsDebit,
    decimal CreditLimit,
    bool ExceededCreditLimit,
    DateTime? LastActivityDate
);
