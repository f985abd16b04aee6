namespace Melrolia.MobileGateway.Models;

/// <summary>
/// طلب إنشاء حساب فرعي تابع لحساب أب.
/// </summary>
public sealed record CreateSubAccountRequest(
    int ParentAccountId,
    string AccountName,
    string? Phone = null,
    string? Address = null,
    string? Notes = null,
    decimal CreditLimit = 0m);
