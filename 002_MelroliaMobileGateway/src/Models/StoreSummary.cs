namespace Melrolia.MobileGateway.Models;

/// <summary>صف متجر من قائمة المتاجر.</summary>
public sealed record StoreSummary(
    int Id,
    string Name,
    bool IsDefault = false,
    bool IsFrozen = false);
