namespace Melrolia.MobileGateway.Models;

/// <summary>
/// Body for <c>POST /api/mobile/auth/refresh</c>. Mobile client trades its
/// stored refresh token for a new access + refresh pair. Both must
/// match a non-revoked, non-expired row in <c>mobile_sessions</c>.
/// </summary>
public sealed record RefreshTokenRequest(string RefreshToken, string DeviceId);
