namespace Melrolia.MobileGateway.Models;

/// <summary>
/// ConnectionType and LastClientIp have defaults, so a record built without them reads as "LAN"
/// with no known client IP.
/// </summary>
public sealed record DeviceRecordDto(
    string DeviceId,
    string DeviceName,
    string Platform,
    int? LastUserId,
    string? LastUserName,
    DateTimeOffset PairedAtUtc,
    DateTimeOffset LastSeenUtc,
    bool IsRevoked,
    DateTimeOffset? RevokedAtUtc,
    // "LAN" (desktop pairable, default for pre-cloud rows), "Cloud"
    // (:646 worker-brokered reverse tunnel), or "Direct" (LAN local
    // mobile hitting this desktop directly).
    string ConnectionType = "LAN",
    string? LastClientIp = null);
