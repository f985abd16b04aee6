namespace Melrolia.MobileGateway.Models;

/// <summary>
/// The last four parameters are optional, so code passing only Token, ExpiresAt, User and Company
/// still compiles; RefreshToken and ServerFingerprint then serialize as empty strings, not null.
/// </summary>
public sealed record LoginResponse(
    string Token,
    DateTimeOffset ExpiresAt,
    MobileUser User,
    CompanySummary Company,
    // Refresh-token exchange is new in Slice 5. Existing mobiles
    // (pre-Slice-5) just ignore both fields and treat the access
    // token as a one-shot pairing key — old behaviour preserved.
    string RefreshToken = "",
    DateTimeOffset? RefreshExpiresAt = null,
    // Stable per-server fingerprint. Mobile stores it on first
    // successful login and refuses to log into a different server
    // unless the operator confirms the swap (Slice 5).
    string ServerFingerprint = "",
    // The user's effective feature toggles (role ∪ per-user grants).
    // Mobile uses this to decide which nav entries / buttons to show.
    // The authoritative check still happens server-side per request.
    EffectivePermissionsDto? Permissions = null);
