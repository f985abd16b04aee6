/*
 * Keeps the security state for mobile clients in memory: pairing tokens, registered devices,
 * deleted-device tombstones, access and refresh sessions, and login throttles. Devices, tombstones
 * and sessions are also mirrored to JSON files. A device spends a pairing token or six-digit code
 * once, which registers it. Logins then call CreateTokenPair, each request is checked with TryGet,
 * and TryRefresh swaps a refresh token for a new pair. Revoking or deleting a device drops every
 * session bound to its id, and later lookups for that id are refused. The constructor loads
 * devices before tombstones and sessions because those later loads filter against the device map,
 * and every file write shares one lock.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Melrolia.MobileGateway.Models;
using Microsoft.AspNetCore.Http;

namespace Melrolia.MobileGateway.Security;

/// <summary>
/// One instance owns every map below. The concurrent dictionaries take per-key updates from
/// parallel requests, while writes of whole files are serialised through _persistLock.
/// </summary>
public sealed class SessionStore
{
    /// <summary>
    /// Added to UtcNow when CreateTokenPair issues an access token and when TryGet replaces the
    /// expiry of a stored access entry.
    /// </summary>
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromDays(3650);
    /// <summary>
    /// Added to UtcNow for each refresh entry created in CreateTokenPair.
    /// </summary>
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(3650);
    /// <summary>
    /// Length of a lock once a key reaches MaxFailedAttemptsBeforeLock failures. Each further
    /// failure during the lock restarts this window.
    /// </summary>
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Key of the most recently created pairing token, which GetOrCreateDesktopPairingToken hands
    /// out again while it is still usable. It is not persisted, so a new instance starts with none.
    /// </summary>
    private string? _activeDesktopTokenKey;

    /// <summary>
    /// Data for one pairing token. Consumed flips to true through TryUpdate in
    /// TryConsumePairingToken, and that compare-and-swap relies on the record's value equality.
    /// </summary>
    public sealed record PairingEntry(
        string PairingToken,
        string PairingCode,
        string GatewayUrl,
        string CompanyName,
        string ServerFingerprint,
        DateTimeOffset ExpiresAtUtc,
        bool Consumed);

    /// <summary>
    /// Shape of mobile_sessions.json. Access sessions are keyed by the raw access token, and
    /// refresh sessions by the SHA-256 hex hash of the refresh token.
    /// </summary>
    private sealed record PersistedSessionsState(Dictionary<string, AccessSessionEntry> AccessSessions, Dictionary<string, RefreshSessionEntry> RefreshSessions);
    /// <summary>
    /// RefreshHash links an access session to its refresh entry, so Revoke can remove both.
    /// </summary>
    private sealed record AccessSessionEntry(SessionUser User, DateTimeOffset ExpiresAt, string RefreshHash);
    private sealed record RefreshSessionEntry(SessionUser User, DateTimeOffset ExpiresAt);
    /// <summary>
    /// LockedUntilUtc stays null until the failure count reaches the limit. A value in the past
    /// means the lock has run out, and the next failure restarts the count at one.
    /// </summary>
    private sealed record LoginThrottleEntry(int FailedAttempts, DateTimeOffset LastAttemptUtc, DateTimeOffset? LockedUntilUtc);
    private const int MaxFailedAttemptsBeforeLock = 5;
    private readonly ConcurrentDictionary<string, AccessSessionEntry> _accessSessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, RefreshSessionEntry> _refreshSessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, PairingEntry> _pairingTokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a six-digit code to its pairing token, so a user can type the code instead of scanning.
    /// A new token whose code is already present overwrites that mapping, and codes are removed
    /// once consumed or found expired.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _pairingCodeToToken = new(StringComparer.Ordinal);
    /// <summary>
    /// Device ids compare case-insensitively, matching the OrdinalIgnoreCase comparisons used when
    /// sessions are matched to devices.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceEntry> _devices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tombstones mapping device id to deletion time. Only resetRevocation in
    /// RegisterOrTouchDevice, which pairing with a real token passes, or ReactivateDevice clears
    /// one.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _deletedDevices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Failed-login counters keyed by BuildThrottleKey. They live only in memory, so a new instance
    /// starts with no lockouts.
    /// </summary>
    private readonly ConcurrentDictionary<string, LoginThrottleEntry> _loginThrottle = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the last device write made by RegisterOrTouchDevice. Touches that change nothing use
    /// it to write at most once every 25 seconds.
    /// </summary>
    private DateTimeOffset _lastDeviceTouchPersistUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Shared by all three file writers, so no two threads write JSON files at the same moment.
    /// </summary>
    private readonly object _persistLock = new();
    private readonly string _devicesFilePath;
    private readonly string _deletedDevicesFilePath;
    private readonly string _sessionsFilePath;

    /// <summary>
    /// Stored device record, also the element type of mobile_devices.json. When a JSON object lacks
    /// one of the trailing properties, System.Text.Json uses the parameter default, so a missing
    /// ConnectionType reads as LAN.
    /// </summary>
    private sealed record DeviceEntry(
        string DeviceId,
        string DeviceName,
        string Platform,
        int? LastUserId,
        string? LastUserName,
        DateTimeOffset PairedAtUtc,
        DateTimeOffset LastSeenUtc,
        bool IsRevoked,
        DateTimeOffset? RevokedAtUtc,
        int? LastRoleId = null,
        string? LastFullName = null,
        string ConnectionType = "LAN",
        string? LastClientIp = null);

    /// <summary>
    /// Fixes the data directory and file paths once, then fills the maps from disk.
    /// </summary>
    public SessionStore()
    {
        var baseDir = ResolveWritableAppDataDirectory();
        _devicesFilePath = Path.Combine(baseDir, "mobile_devices.json");
        _deletedDevicesFilePath = Path.Combine(baseDir, "mobile_deleted_devices.json");
        _sessionsFilePath = Path.Combine(baseDir, "mobile_sessions.json");
        // Order matters: tombstones are skipped for ids already in _devices, and sessions are
        // filtered through IsDeviceRevoked and IsDeviceDeleted, which read both maps.
        LoadPersistedDevices();
        LoadPersistedDeletedDevices();
        LoadPersistedSessions();
    }

    /// <summary>
    /// Returns the first directory that can be created, in this order: per-user local app data,
    /// machine-wide common app data, a fixed temp subfolder, then the bare temp path.
    /// CreateDirectory also succeeds when the directory already exists.
    /// </summary>
    private static string ResolveWritableAppDataDirectory()
    {
        // When the test environment variable is set, each instance gets a fresh GUID-named temp
        // folder, so tests never see each other's persisted devices or sessions.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("MELROLIA_TEST_DB")))
        {
            var testTemp = Path.Combine(Path.GetTempPath(), "MelroliaMobileGateway_Tests", Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(testTemp);
                return testTemp;
            }
            catch
            {
                return Path.GetTempPath();
            }
        }

        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melrolia", "MobileGateway", "App_Data"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melrolia Software Solution", "Melrolia Accounting & Inventory", "MobileGateway"),
            Path.Combine(Path.GetTempPath(), "MelroliaMobileGateway")
        };
        foreach (var dir in candidates)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch
            {
                // Continue to next candidate path.
            }
        }

        return Path.GetTempPath();
    }

    /// <summary>
    /// Returns the integer MaxClients from license.json under common app data. It returns -1, read
    /// as unlimited, when the test variable is set, the file is missing, parsing throws, or the
    /// property is absent, not a number or outside Int32 range. A value of 0 is returned as is and
    /// means no extra seats.
    /// </summary>
    public static int GetLicensedMaxClients()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("MELROLIA_TEST_DB")))
            {
                return -1; // Test safety: bypass seat quota checks
            }
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melrolia Software Solution", "Melrolia Accounting & Inventory", "license.json");
            if (!File.Exists(path)) return -1;
            var raw = File.ReadAllText(path, Encoding.UTF8);
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("MaxClients", out var prop) && prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var val))
            {
                return val;
            }
        }
        catch { }
        return -1; // Default to -1 (Unlimited)
    }

    /// <summary>
    /// Answers whether deviceId may hold a seat. A device already present and not revoked always
    /// passes. Otherwise the active devices other than this one are counted. Example with
    /// MaxClients 2: active A and B plus new C gives a count of 2, and 2 &gt;= 2, so C is refused.
    /// If B were revoked, the count would be 1 and C would pass.
    /// </summary>
    public bool CheckSeatQuotaForDevice(string? deviceId, out string quotaErrorMessage)
    {
        quotaErrorMessage = string.Empty;
        var maxClients = GetLicensedMaxClients();
        if (maxClients < 0)
        {
            return true; // Unlimited
        }

        // Uses the same fallback id as RegisterOrTouchDevice, so a request without an id is
        // checked against the record it would be stored under.
        var normId = string.IsNullOrWhiteSpace(deviceId) ? "default-device" : deviceId.Trim();
        if (_devices.TryGetValue(normId, out var existing) && !existing.IsRevoked)
        {
            return true; // Existing active device, no seat charge
        }

        // Revoked devices hold no seat. Excluding normId keeps a revoked device that is being
        // reactivated from counting against itself.
        var activeDevices = _devices.Values.Count(d => !d.IsRevoked && !string.Equals(d.DeviceId, normId, StringComparison.OrdinalIgnoreCase));
        if (activeDevices >= maxClients)
        {
            // Zero seats gets its own message, separate from the full-quota message that includes
            // the limit.
            quotaErrorMessage = maxClients == 0
                ? "تنبيه ترخيص: الرخصة الحالية مخصصة للحاسبة الرئيسية فقط ولا تتضمن مقاعد للأجهزة الفرعية أو الموبايل. يرجى ترقية الرخصة لإضافة مقاعد."
                : $"تنبيه ترخيص: تم الوصول إلى الحد الأقصى لعدد الأجهزة المرخصة ({maxClients} جهاز). يرجى إلغاء اقتران جهاز قديم من شاشة النظام أو ترقية الرخصة.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Read-only check. It never clears an entry whose lock has run out, so the count remains until
    /// ClearFailedLogin or the next failure resets it. The wait is rounded up and is at least 1:
    /// for example, 12.3 seconds left gives 13.
    /// </summary>
    public bool IsLockedOut(string? userName, string? clientKey, out int retryAfterSeconds)
    {
        retryAfterSeconds = 0;
        var key = BuildThrottleKey(userName, clientKey);
        if (!_loginThrottle.TryGetValue(key, out var entry)) return false;
        var now = DateTimeOffset.UtcNow;
        if (entry.LockedUntilUtc.HasValue && entry.LockedUntilUtc.Value > now)
        {
            retryAfterSeconds = Math.Max(1, (int)Math.Ceiling((entry.LockedUntilUtc.Value - now).TotalSeconds));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Counts a failure atomically through AddOrUpdate. Failures 1 to 4 leave LockedUntilUtc null.
    /// The fifth sets it to now plus 30 seconds and reports LockedNow true. A sixth during the lock
    /// raises the count to 6 and pushes the lock out another 30 seconds, but LockedNow is false
    /// because it only marks the failure that exactly reached the limit.
    /// </summary>
    public (bool LockedNow, int RetryAfterSeconds, int FailedAttempts) RegisterFailedLogin(string? userName, string? clientKey)
    {
        var key = BuildThrottleKey(userName, clientKey);
        var now = DateTimeOffset.UtcNow;
        var updated = _loginThrottle.AddOrUpdate(key,
            _ => new LoginThrottleEntry(1, now, null),
            (_, prev) =>
            {
                if (prev.LockedUntilUtc.HasValue && prev.LockedUntilUtc.Value <= now)
                {
                    return new LoginThrottleEntry(1, now, null);
                }
                var nextFailures = prev.FailedAttempts + 1;
                var lockUntil = nextFailures >= MaxFailedAttemptsBeforeLock ? now.Add(LockoutDuration) : prev.LockedUntilUtc;
                return new LoginThrottleEntry(nextFailures, now, lockUntil);
            });

        var lockedNow = updated.LockedUntilUtc.HasValue && updated.LockedUntilUtc.Value > now;
        var retryAfter = lockedNow ? Math.Max(1, (int)Math.Ceiling((updated.LockedUntilUtc!.Value - now).TotalSeconds)) : 0;
        return (lockedNow && updated.FailedAttempts == MaxFailedAttemptsBeforeLock, retryAfter, updated.FailedAttempts);
    }

    /// <summary>
    /// Removes the entry entirely, so the next failure for this user and client starts from one.
    /// </summary>
    public void ClearFailedLogin(string? userName, string? clientKey)
    {
        var key = BuildThrottleKey(userName, clientKey);
        _loginThrottle.TryRemove(key, out _);
    }

    /// <summary>
    /// Joins the trimmed, lowercased user name and client key with a bar. For example, " Admin "
    /// with a null client key gives "admin|local", and a null user name gives an empty left part.
    /// </summary>
    private static string BuildThrottleKey(string? userName, string? clientKey)
    {
        var u = (userName ?? "").Trim().ToLowerInvariant();
        var c = (clientKey ?? "local").Trim().ToLowerInvariant();
        return $"{u}|{c}";
    }

    /// <summary>
    /// Shows the desktop's current token again while it is unconsumed and still valid, so the
    /// displayed QR and code stay the same across calls. Company name and fingerprint come from
    /// this call, and a blank gatewayUrl falls back to the one stored with the token.
    /// </summary>
    public PairingTokenResponse GetOrCreateDesktopPairingToken(string? gatewayUrl, string companyName, string serverFingerprint, int ttlMinutes = 30)
    {
        var activeKey = _activeDesktopTokenKey;
        if (!string.IsNullOrWhiteSpace(activeKey) && _pairingTokens.TryGetValue(activeKey, out var entry))
        {
            // A token with one minute or less left is replaced by a new one rather than shown
            // again.
            if (!entry.Consumed && entry.ExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1))
            {
                var gwUrl = string.IsNullOrWhiteSpace(gatewayUrl) ? entry.GatewayUrl : gatewayUrl;
                var qrPayload = BuildQrPayload(gwUrl, entry.PairingToken, entry.PairingCode, serverFingerprint, companyName, entry.ExpiresAtUtc);
                return new PairingTokenResponse(entry.PairingToken, gwUrl, companyName, serverFingerprint, entry.ExpiresAtUtc, qrPayload, entry.PairingCode);
            }
        }

        return CreatePairingToken(gatewayUrl, companyName, serverFingerprint, ttlMinutes);
    }

    /// <summary>
    /// Clamps ttlMinutes to 1..120, so 0 becomes 1 and 500 becomes 120. The token is PAIR_ plus 32
    /// URL-safe characters from 24 random bytes. The code is a random six-digit number from 100000
    /// to 999999. Both maps are written, and the token becomes the desktop's active one.
    /// </summary>
    public PairingTokenResponse CreatePairingToken(string? gatewayUrl, string companyName, string serverFingerprint, int ttlMinutes = 10)
    {
        ttlMinutes = Math.Clamp(ttlMinutes, 1, 120);
        var token = "PAIR_" + GenerateRandomUrlSafeToken(24);
        var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        var expiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(ttlMinutes);
        var entry = new PairingEntry(token, code, gatewayUrl, companyName, serverFingerprint, expiresAtUtc, false);
        _pairingTokens[token] = entry;
        _pairingCodeToToken[code] = token;
        _activeDesktopTokenKey = token;
        var qrPayload = BuildQrPayload(gatewayUrl, token, code, serverFingerprint, companyName, expiresAtUtc);
        return new PairingTokenResponse(token, gatewayUrl, companyName, serverFingerprint, expiresAtUtc, qrPayload, code);
    }

    /// <summary>
    /// Serialises the QR content as JSON. Version 2 is used when the cloud configuration resolver
    /// reports a configured setup, and adds a cloud block filled from that configuration. Otherwise
    /// version 1 carries only the pairing fields. Expiry uses the round-trip O format, an ISO 8601
    /// timestamp with offset.
    /// </summary>
    private static string BuildQrPayload(string? gatewayUrl, string token, string code, string serverFingerprint, string companyName, DateTimeOffset expiresAt)
    {
        var cloudConfig = MelroliaConnectionResolver.ResolveCloudConfig();
        if (cloudConfig.IsConfigured)
        {
            return JsonSerializer.Serialize(new
            {
                v = 2,
                gatewayUrl = gatewayUrl,
                pairingToken = token,
                pairingCode = code,
                serverFingerprint = serverFingerprint,
                companyName = companyName,
                expiresAtUtc = expiresAt.ToString("O"),
                cloud = new
                {
                    supabaseUrl = cloudConfig.Server,
                    serviceActualUserId = cloudConfig.UserId,
                    appToken = (string?)null,
                    functionName = (string?)null,
                    databaseKey = cloudConfig.Database,
                    fullRestMirrorEnabled = false
                }
            });
        }

        return JsonSerializer.Serialize(new
        {
            v = 1,
            gatewayUrl = gatewayUrl,
            pairingToken = token,
            pairingCode = code,
            serverFingerprint = serverFingerprint,
            companyName = companyName,
            expiresAtUtc = expiresAt.ToString("O")
        });
    }

    /// <summary>
    /// Validates and spends a pairing input. Checks run in this order: empty input, seat quota, the
    /// two direct keywords, six-digit code lookup, token existence, already consumed, expiry, then
    /// the atomic consume. On success the device is registered, un-revoked and its tombstone
    /// removed.
    /// </summary>
    public bool TryConsumePairingToken(string? pairingToken, string? deviceId, string? deviceName, string? platform, out PairingEntry? entry, out string errorMessage, string? clientIp = null)
    {
        entry = null;
        errorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(pairingToken))
        {
            errorMessage = "رمز الاقتران مطلوب.";
            return false;
        }

        if (!CheckSeatQuotaForDevice(deviceId, out var quotaError))
        {
            errorMessage = quotaError;
            return false;
        }

        var input = pairingToken.Trim();

        // The direct keywords register a device without any token, so they are accepted only for
        // devices that are neither revoked nor tombstoned. CLOUD-DIRECT forces connection type
        // CLOUD, while LAN-DIRECT lets the client IP decide. The entry returned is built here and
        // is already marked consumed.
        if (string.Equals(input, "LAN-DIRECT", StringComparison.OrdinalIgnoreCase) || string.Equals(input, "CLOUD-DIRECT", StringComparison.OrdinalIgnoreCase))
        {
            if (IsDeviceRevoked(deviceId) || IsDeviceDeleted(deviceId))
            {
                errorMessage = "هذا الجهاز ملغى أو محذوف من قبل مدير النظام. يرجى الاقتران برمز QR جديد.";
                return false;
            }

            var connType = string.Equals(input, "CLOUD-DIRECT", StringComparison.OrdinalIgnoreCase) ? "CLOUD" : null;
            RegisterOrTouchDevice(deviceId, deviceName, platform, null, null, resetRevocation: false, null, null, clientIp, connType);
            entry = new PairingEntry(input.ToUpperInvariant(), "000000", "", "شركة نجمة", "", DateTimeOffset.UtcNow.AddMinutes(30), true);
            return true;
        }

        // Non-digits are stripped, so "123 456" and "123-456" both look up 123456. Inputs starting
        // with PAIR_ skip this lookup and are treated as tokens.
        var digits = new string(input.Where(char.IsDigit).ToArray());
        if (!input.StartsWith("PAIR_", StringComparison.OrdinalIgnoreCase) && digits.Length == 6 && _pairingCodeToToken.TryGetValue(digits, out var resolvedToken))
        {
            input = resolvedToken;
        }

        if (!_pairingTokens.TryGetValue(input, out var current))
        {
            errorMessage = "رمز الاقتران غير صالح أو غير موجود.";
            return false;
        }

        if (current.Consumed)
        {
            errorMessage = "رمز الاقتران استُخدم مسبقاً ولا يمكن إعادة استخدامه.";
            return false;
        }

        // An expired token is removed from both maps on first use, so a second attempt gets the
        // invalid-token message instead.
        if (current.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            _pairingTokens.TryRemove(input, out _);
            _pairingCodeToToken.TryRemove(current.PairingCode, out _);
            errorMessage = "انتهت صلاحية رمز الاقتران المؤقت. يرجى توليد رمز QR جديد من النظام.";
            return false;
        }

        // TryUpdate succeeds only if the stored entry still equals the unconsumed record read
        // above. Of two concurrent requests for one token, only one can consume it.
        var consumed = current with { Consumed = true };
        if (!_pairingTokens.TryUpdate(input, consumed, current))
        {
            errorMessage = "تعذر استهلاك رمز الاقتران.";
            return false;
        }

        // The code is released at once, while the token stays in the map marked consumed, so
        // replays get the already-used message.
        _pairingCodeToToken.TryRemove(current.PairingCode, out _);

        // Auto-register this device upon successful pairing so that it immediately shows in the active desktop PC's app settings!
        RegisterOrTouchDevice(deviceId, deviceName, platform, null, null, resetRevocation: true, null, null, clientIp);

        entry = consumed;
        return true;
    }

    /// <summary>
    /// Uses the first entry of X-Forwarded-For when present, so "a, b" gives a. Otherwise it uses
    /// the socket's remote address, converting IPv4-mapped IPv6 to plain IPv4. Any exception yields
    /// null.
    /// </summary>
    public static string? ExtractClientIp(HttpContext context)
    {
        try
        {
            var forwarded = context.Request.Headers["X-Forwarded-For"].FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(forwarded))
            {
                var first = forwarded.Split(',')[0].Trim();
                if (!string.IsNullOrWhiteSpace(first))
                {
                    return first;
                }
            }

            var remote = context.Connection.RemoteIpAddress;
            if (remote is null)
            {
                return null;
            }

            if (remote.IsIPv4MappedToIPv6)
            {
                remote = remote.MapToIPv4();
            }

            return remote.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A non-blank override wins and is only trimmed and uppercased. Blank, unparsable and loopback
    /// inputs count as LAN. IPv4 in 10/8, 172.16/12, 192.168/16 or 169.254/16 is LAN: under 172, a
    /// second octet of 20 is LAN but 32 is EXTERNAL. IPv6 is LAN only when link-local or
    /// site-local, and everything else is EXTERNAL.
    /// </summary>
    public static string ClassifyConnectionType(string? clientIp, string? explicitOverride = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitOverride))
        {
            return explicitOverride.Trim().ToUpperInvariant();
        }

        if (string.IsNullOrWhiteSpace(clientIp))
        {
            return "LAN";
        }

        if (!IPAddress.TryParse(clientIp.Trim(), out var ip))
        {
            return "LAN";
        }

        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        if (IPAddress.IsLoopback(ip))
        {
            return "LAN";
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            var isPrivate =
                b[0] == 10 ||
                (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                (b[0] == 192 && b[1] == 168) ||
                (b[0] == 169 && b[1] == 254);
            return isPrivate ? "LAN" : "EXTERNAL";
        }

        if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal)
        {
            return "LAN";
        }

        return "EXTERNAL";
    }

    /// <summary>
    /// Creates or updates a device record and returns it as a DTO. On creation, blank id, name and
    /// platform fall back to defaults. On update, blank values keep what was stored, and null user,
    /// role and full name keep the previous values. resetRevocation clears both the revoked flag
    /// and any tombstone.
    /// </summary>
    public DeviceRecordDto RegisterOrTouchDevice(
        string? deviceId,
        string? deviceName,
        string? platform,
        int? userId,
        string? userName,
        bool resetRevocation = false,
        int? roleId = null,
        string? fullName = null,
        string? clientIp = null,
        string? connectionType = null,
        bool forcePersist = true
    )
    {
        var normId = string.IsNullOrWhiteSpace(deviceId) ? "default-device" : deviceId.Trim();
        var normName = string.IsNullOrWhiteSpace(deviceName) ? "هاتف نجمة موبايل" : deviceName.Trim();
        var normPlatform = string.IsNullOrWhiteSpace(platform) ? "Android" : platform.Trim();
        var now = DateTimeOffset.UtcNow;
        // Classified once up front. The update path uses this result only when an override or a
        // new IP was supplied.
        var resolvedConn = ClassifyConnectionType(clientIp, connectionType);

        // The tombstone removal is written right away, separately from the device write below.
        if (resetRevocation && _deletedDevices.TryRemove(normId, out _))
        {
            PersistDeletedDevices();
        }

        // Set inside the AddOrUpdate delegates, which ConcurrentDictionary may run more than once
        // under contention. Only changes to name, user name, revocation, client IP and connection
        // type count.
        var metadataChanged = false;
        var next = _devices.AddOrUpdate(
            normId,
            _ =>
            {
                metadataChanged = true;
                return new DeviceEntry(
                    normId,
                    normName,
                    normPlatform,
                    userId,
                    userName,
                    now,
                    now,
                    false,
                    null,
                    roleId,
                    fullName,
                    resolvedConn,
                    clientIp);
            },
            (_, prev) =>
            {
                var nextName = string.IsNullOrWhiteSpace(deviceName) ? prev.DeviceName : normName;
                var nextPlatform = string.IsNullOrWhiteSpace(platform) ? prev.Platform : normPlatform;
                var nextUserId = userId ?? prev.LastUserId;
                var nextUserName = userName ?? prev.LastUserName;
                var nextRevoked = resetRevocation ? false : prev.IsRevoked;
                var nextClientIp = string.IsNullOrWhiteSpace(clientIp) ? prev.LastClientIp : clientIp.Trim();
                // Connection type precedence: explicit override, then classification of the new
                // IP, then the stored value, with a blank stored value read as LAN.
                var nextConn = !string.IsNullOrWhiteSpace(connectionType)
                    ? resolvedConn
                    : !string.IsNullOrWhiteSpace(clientIp)
                        ? resolvedConn
                        : string.IsNullOrWhiteSpace(prev.ConnectionType) ? "LAN" : prev.ConnectionType;

                if (!string.Equals(prev.DeviceName, nextName, StringComparison.Ordinal) ||
                    !string.Equals(prev.LastUserName, nextUserName, StringComparison.Ordinal) ||
                    prev.IsRevoked != nextRevoked ||
                    !string.Equals(prev.LastClientIp, nextClientIp, StringComparison.Ordinal) ||
                    !string.Equals(prev.ConnectionType, nextConn, StringComparison.Ordinal))
                {
                    metadataChanged = true;
                }

                return prev with
                {
                    DeviceName = nextName,
                    Platform = nextPlatform,
                    LastUserId = nextUserId,
                    LastUserName = nextUserName,
                    LastSeenUtc = now,
                    IsRevoked = nextRevoked,
                    RevokedAtUtc = resetRevocation ? null : prev.RevokedAtUtc,
                    LastRoleId = roleId ?? prev.LastRoleId,
                    LastFullName = fullName ?? prev.LastFullName,
                    ConnectionType = nextConn,
                    LastClientIp = nextClientIp
                };
            });

        // forcePersist defaults to true, so every caller in this class writes except TryGet.
        // TryGet's per-request touches are written only on a counted change or once 25 seconds
        // have passed since the last write from here.
        if (forcePersist || metadataChanged || (now - _lastDeviceTouchPersistUtc).TotalSeconds >= 25)
        {
            _lastDeviceTouchPersistUtc = now;
            PersistDevices();
        }

        return ToDto(next);
    }

    /// <summary>
    /// Looks up the trimmed id, case-insensitively through the dictionary comparer. Blank or
    /// unknown ids are not revoked.
    /// </summary>
    public bool IsDeviceRevoked(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;

        return _devices.TryGetValue(deviceId.Trim(), out var device) && device.IsRevoked;
    }

    /// <summary>
    /// A tombstone counts only while no live record exists, so a device registered again after
    /// deletion is not treated as deleted.
    /// </summary>
    public bool IsDeviceDeleted(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;
        var normId = deviceId.Trim();
        return _deletedDevices.ContainsKey(normId) && !_devices.ContainsKey(normId);
    }

    public bool TryGetDeviceInfo(string? deviceId, out DeviceRecordDto? dto)
    {
        dto = null;
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;

        if (_devices.TryGetValue(deviceId.Trim(), out var entry))
        {
            dto = ToDto(entry);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Snapshot of all devices, most recently seen first.
    /// </summary>
    public IReadOnlyList<DeviceRecordDto> GetDevices()
    {
        return _devices.Values
            .OrderByDescending(d => d.LastSeenUtc)
            .Select(ToDto)
            .ToList();
    }

    /// <summary>
    /// Marks the device revoked, or stores a revoked placeholder when the id is unknown.
    /// Direct-keyword pairing and session checks for that id are then refused. Every access and
    /// refresh session whose user carries this id is dropped before devices and sessions are
    /// written. Returns true for any non-blank id.
    /// </summary>
    public bool RevokeDevice(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;

        var normId = deviceId.Trim();
        var now = DateTimeOffset.UtcNow;

        if (_devices.TryGetValue(normId, out var existing))
        {
            _devices[normId] = existing with { IsRevoked = true, RevokedAtUtc = now };
        }
        else
        {
            // Without this placeholder, a revocation of an unknown id would leave nothing for
            // IsDeviceRevoked to find.
            _devices[normId] = new DeviceEntry(normId, "جهاز ملغى", "Unknown", null, null, now, now, true, now);
        }

        // Instantly invalidate all active session tokens for this device
        foreach (var kv in _accessSessions)
        {
            if (string.Equals(kv.Value.User.DeviceId, normId, StringComparison.OrdinalIgnoreCase))
            {
                _accessSessions.TryRemove(kv.Key, out _);
            }
        }
        foreach (var kv in _refreshSessions)
        {
            if (string.Equals(kv.Value.User.DeviceId, normId, StringComparison.OrdinalIgnoreCase))
            {
                _refreshSessions.TryRemove(kv.Key, out _);
            }
        }

        PersistDevices();
        PersistSessions();
        return true;
    }

    /// <summary>
    /// The quota is checked first: the device is revoked or absent at this point, so it must fit
    /// among the other active devices. Sessions dropped by revocation are not restored, so the
    /// device must log in again.
    /// </summary>
    public bool ReactivateDevice(string? deviceId, out string? errorMessage)
    {
        errorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            errorMessage = "معرف الجهاز غير صالح.";
            return false;
        }

        var normId = deviceId.Trim();

        if (!CheckSeatQuotaForDevice(normId, out var quotaError))
        {
            errorMessage = quotaError;
            return false;
        }

        if (_deletedDevices.TryRemove(normId, out _))
        {
            PersistDeletedDevices();
        }

        var now = DateTimeOffset.UtcNow;
        if (_devices.TryGetValue(normId, out var existing))
        {
            _devices[normId] = existing with { IsRevoked = false, RevokedAtUtc = null, LastSeenUtc = now };
        }
        else
        {
            // An unknown id gets a placeholder record, so the device is listed as active right
            // away.
            _devices[normId] = new DeviceEntry(normId, "جهاز منشط", "Android", null, null, now, now, false, null);
        }

        PersistDevices();
        return true;
    }

    /// <summary>
    /// Removes the record, leaves a tombstone stamped with the deletion time, drops every session
    /// for the id and writes all three files. Returns whether a record existed; the tombstone is
    /// written either way.
    /// </summary>
    public bool DeleteDevice(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;

        var normId = deviceId.Trim();
        var removed = _devices.TryRemove(normId, out _);
        // Overwrites any earlier tombstone, which restarts its 90-day retention at load time.
        _deletedDevices[normId] = DateTimeOffset.UtcNow;

        // Remove all session tokens associated with this device
        foreach (var kv in _accessSessions)
        {
            if (string.Equals(kv.Value.User.DeviceId, normId, StringComparison.OrdinalIgnoreCase))
            {
                _accessSessions.TryRemove(kv.Key, out _);
            }
        }
        foreach (var kv in _refreshSessions)
        {
            if (string.Equals(kv.Value.User.DeviceId, normId, StringComparison.OrdinalIgnoreCase))
            {
                _refreshSessions.TryRemove(kv.Key, out _);
            }
        }

        PersistDevices();
        PersistDeletedDevices();
        PersistSessions();
        return removed;
    }

    /// <summary>
    /// Entries are keyed by their stored DeviceId. Any read or parse failure leaves the map with
    /// whatever was added before the failure.
    /// </summary>
    private void LoadPersistedDevices()
    {
        try
        {
            if (!File.Exists(_devicesFilePath))
                return;

            var raw = File.ReadAllText(_devicesFilePath, Encoding.UTF8);
            var list = JsonSerializer.Deserialize<List<DeviceEntry>>(raw);
            if (list is null)
                return;

            foreach (var d in list)
            {
                _devices[d.DeviceId] = d;
            }
        }
        catch
        {
            // ignore load issues
        }
    }

    /// <summary>
    /// Replaces the file with indented JSON of every device record. Write failures are ignored, so
    /// memory stays the working copy until a later write succeeds.
    /// </summary>
    private void PersistDevices()
    {
        lock (_persistLock)
        {
            try
            {
                var data = JsonSerializer.Serialize(_devices.Values.ToList(), new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_devicesFilePath, data, Encoding.UTF8);
            }
            catch
            {
                // ignore persistence failures
            }
        }
    }

    /// <summary>
    /// Keeps only tombstones no older than 90 days that no loaded device record shadows. Dropped
    /// ones vanish from the file at the next PersistDeletedDevices. For example, a device deleted
    /// 100 days ago is no longer treated as deleted after a restart.
    /// </summary>
    private void LoadPersistedDeletedDevices()
    {
        try
        {
            if (!File.Exists(_deletedDevicesFilePath))
                return;

            var raw = File.ReadAllText(_deletedDevicesFilePath, Encoding.UTF8);
            var dict = JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(raw);
            if (dict is null)
                return;

            var now = DateTimeOffset.UtcNow;
            foreach (var kv in dict)
            {
                if (kv.Value >= now.AddDays(-90) && !_devices.ContainsKey(kv.Key))
                {
                    _deletedDevices[kv.Key] = kv.Value;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies the concurrent map into a plain dictionary, then serialises the id-to-time pairs.
    /// </summary>
    private void PersistDeletedDevices()
    {
        lock (_persistLock)
        {
            try
            {
                var dict = _deletedDevices.ToDictionary(k => k.Key, v => v.Value);
                var data = JsonSerializer.Serialize(dict);
                File.WriteAllText(_deletedDevicesFilePath, data, Encoding.UTF8);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Restores both session maps, skipping any session whose device is revoked or tombstoned when
    /// loading. Expiry is not checked here.
    /// </summary>
    private void LoadPersistedSessions()
    {
        try
        {
            if (!File.Exists(_sessionsFilePath))
                return;

            var raw = File.ReadAllText(_sessionsFilePath, Encoding.UTF8);
            var state = JsonSerializer.Deserialize<PersistedSessionsState>(raw);
            if (state is null)
                return;

            if (state.AccessSessions is not null)
            {
                foreach (var kv in state.AccessSessions)
                {
                    if (!IsDeviceRevoked(kv.Value.User.DeviceId) && !IsDeviceDeleted(kv.Value.User.DeviceId))
                    {
                        _accessSessions[kv.Key] = kv.Value;
                    }
                }
            }

            if (state.RefreshSessions is not null)
            {
                foreach (var kv in state.RefreshSessions)
                {
                    if (!IsDeviceRevoked(kv.Value.User.DeviceId) && !IsDeviceDeleted(kv.Value.User.DeviceId))
                    {
                        _refreshSessions[kv.Key] = kv.Value;
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes both session maps into one file. Refresh entries are keyed by hash, so raw refresh
    /// tokens are not written.
    /// </summary>
    private void PersistSessions()
    {
        lock (_persistLock)
        {
            try
            {
                var state = new PersistedSessionsState(
                    _accessSessions.ToDictionary(k => k.Key, v => v.Value),
                    _refreshSessions.ToDictionary(k => k.Key, v => v.Value));
                var data = JsonSerializer.Serialize(state);
                File.WriteAllText(_sessionsFilePath, data, Encoding.UTF8);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Still creates and stores a refresh session, but returns only the access half.
    /// </summary>
    public (string Token, DateTimeOffset ExpiresAt) Create(SessionUser user)
    {
        var pair = CreateTokenPair(user);
        return (pair.AccessToken, pair.AccessExpiresAt);
    }

    /// <summary>
    /// The access token is at_ plus 48 URL-safe characters from 36 random bytes, and the refresh
    /// token is rt_ plus 64 from 48 bytes. Only the refresh hash is kept, as the refresh map key
    /// and inside the access entry. Each call also touches the device record with the user's
    /// identity and writes the sessions file.
    /// </summary>
    public (string AccessToken, DateTimeOffset AccessExpiresAt, string RefreshToken, DateTimeOffset RefreshExpiresAt) CreateTokenPair(SessionUser user, string? clientIp = null, string? platform = null)
    {
        var access = "at_" + GenerateRandomUrlSafeToken(36);
        var refresh = "rt_" + GenerateRandomUrlSafeToken(48);
        var accessExp = DateTimeOffset.UtcNow.Add(AccessLifetime);
        var refreshExp = DateTimeOffset.UtcNow.Add(RefreshLifetime);
        var refreshHash = HashToken(refresh);
        _accessSessions[access] = new AccessSessionEntry(user, accessExp, refreshHash);
        _refreshSessions[refreshHash] = new RefreshSessionEntry(user, refreshExp);
        // Platform is passed only when the caller supplies it. Create passes none, so an existing
        // record keeps its platform and a new one gets the default.
        RegisterOrTouchDevice(user.DeviceId, user.DeviceName, platform, user.Id, user.UserName, roleId: user.RoleId, fullName: user.FullName, clientIp: clientIp);
        PersistSessions();
        return (access, accessExp, refresh, refreshExp);
    }

    /// <summary>
    /// Swaps a refresh token for a new pair. TryRemove makes each refresh token single-use: it
    /// leaves the map even when the device check below fails, so presenting it with a different
    /// device id spends it. A blank deviceId skips that match.
    /// </summary>
    public bool TryRefresh(string? refreshToken, string? deviceId, out (SessionUser User, string AccessToken, DateTimeOffset AccessExpiresAt, string RefreshToken, DateTimeOffset RefreshExpiresAt) result, string? clientIp = null)
    {
        result = default;

        // Block all refresh/re-login attempts if device is revoked or deleted
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            if (IsDeviceRevoked(deviceId!) || IsDeviceDeleted(deviceId!))
                return false;
        }

        if (!string.IsNullOrWhiteSpace(refreshToken))
        {
            // Trimmed before hashing, so whitespace around the client's token does not change the
            // lookup.
            var hash = HashToken(refreshToken.Trim());
            if (_refreshSessions.TryRemove(hash, out var stored))
            {
                if (IsDeviceRevoked(stored.User.DeviceId) || IsDeviceDeleted(stored.User.DeviceId))
                    return false;

                if (string.IsNullOrWhiteSpace(deviceId) || string.Equals(stored.User.DeviceId, deviceId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // The new pair carries the same stored user, and no platform is passed, so the
                    // stored platform is kept.
                    var pair = CreateTokenPair(stored.User, clientIp);
                    result = (stored.User, pair.AccessToken, pair.AccessExpiresAt, pair.RefreshToken, pair.RefreshExpiresAt);
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Validates an access token. A revoked or deleted device id, whether passed by the caller or
    /// carried on the stored session, removes the token and fails.
    /// </summary>
    public bool TryGet(string? token, out SessionUser? user, string? deviceId = null, string? clientIp = null)
    {
        user = null;
        if (string.IsNullOrWhiteSpace(token))
            return false;

        // Check if associated device is revoked or deleted
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            if (IsDeviceRevoked(deviceId!) || IsDeviceDeleted(deviceId!))
            {
                _accessSessions.TryRemove(token, out _);
                return false;
            }
        }

        if (_accessSessions.TryGetValue(token, out var stored))
        {
            if (IsDeviceRevoked(stored.User.DeviceId) || IsDeviceDeleted(stored.User.DeviceId))
            {
                _accessSessions.TryRemove(token, out _);
                PersistSessions();
                return false;
            }

            if (stored.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                var slid = stored with { ExpiresAt = DateTimeOffset.UtcNow.Add(AccessLifetime) };
                _accessSessions[token] = slid;
                PersistSessions();
            }

            // Touches the device with forcePersist false, so frequent requests do not rewrite the
            // devices file on every call.
            RegisterOrTouchDevice(stored.User.DeviceId, stored.User.DeviceName, null, stored.User.Id, stored.User.UserName, roleId: stored.User.RoleId, fullName: stored.User.FullName, clientIp: clientIp, forcePersist: false);
            user = stored.User;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Logout: removes the access session and the refresh session it links to, writing the file
    /// only if the token existed.
    /// </summary>
    public void Revoke(string token)
    {
        if (_accessSessions.TryRemove(token, out var stored))
        {
            if (!string.IsNullOrEmpty(stored.RefreshHash))
            {
                _refreshSessions.TryRemove(stored.RefreshHash, out _);
            }
            PersistSessions();
        }
    }

    /// <summary>
    /// Converts Base64 to the URL-safe alphabet and strips the padding. Byte counts that are
    /// multiples of 3 produce no padding, so 24 bytes give 32 characters.
    /// </summary>
    private static string GenerateRandomUrlSafeToken(int byteCount)
    {
        var bytes = RandomNumberGenerator.GetBytes(byteCount);
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>
    /// SHA-256 of the UTF-8 token as 64 uppercase hex characters. This form is the refresh map key,
    /// so CreateTokenPair and TryRefresh must hash the same way for a lookup to match.
    /// </summary>
    private static string HashToken(string token)
    {
        var bytes = Encoding.UTF8.GetBytes(token);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Maps the stored record to the public DTO, reporting a blank connection type as LAN.
    /// </summary>
    private static DeviceRecordDto ToDto(DeviceEntry d) =>
        new(
            d.DeviceId,
            d.DeviceName,
            d.Platform,
            d.LastUserId,
            d.LastUserName,
            d.PairedAtUtc,
            d.LastSeenUtc,
            d.IsRevoked,
            d.RevokedAtUtc,
            string.IsNullOrWhiteSpace(d.ConnectionType) ? "LAN" : d.ConnectionType,
            d.LastClientIp);
}
