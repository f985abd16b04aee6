/*
 * Runs the mobile pairing flow and the API for the desktop management screen. A pairing token is
 * created by Create or by the desktop endpoints, which also gather company details, LAN gateway
 * URLs and the device list into one DesktopGatewayStateResponse. Complete then consumes that
 * token, or takes a direct LAN path with no token, and registers the device in the shared
 * SessionStore. The desktop actions skip RequireUser entirely when the request comes from loopback
 * or has no remote address, and otherwise require a signed-in user with RoleId 1. Device changes
 * made from the desktop are logged with no user id and with the machine name as the device.
 */
using Melrolia.MobileGateway.Data;
using Melrolia.MobileGateway.Models;
using Melrolia.MobileGateway.Security;
using Microsoft.AspNetCore.Mvc;

namespace Melrolia.MobileGateway.Controllers;

[Route("api/v1/pairing")]
public sealed class PairingController : MelroliaControllerBase
{
    private readonly MelroliaRepository _repository;
    private readonly SessionStore _sessions;

    public PairingController(MelroliaRepository repository, SessionStore sessions)
    {
        _repository = repository;
        _sessions = sessions;
    }

    [HttpPost("create")]
    public async Task<ActionResult<PairingTokenResponse>> Create([FromBody] CreatePairingRequest request, CancellationToken ct)
    {
        // This inline check has the same effect as IsLocalLoopbackRequest: a null or loopback
        // remote address skips authentication.
        var remoteIp = HttpContext.Connection.RemoteIpAddress;
        if (remoteIp != null && !System.Net.IPAddress.IsLoopback(remoteIp))
        {
            var auth = RequireUser(out var user);
            if (auth != null) return auth;

            if (user!.RoleId != 1)
            {
                return StatusCode(403, new { message = "توليد رمز اقتران الأجهزة متاح لمدير النظام فقط." });
            }
        }

        var company = await _repository.GetCompanySummaryAsync(ct);
        var candidateUrls = DetectLanGatewayUrls(Request.Host.Port ?? 5078);
        // A non-blank GatewayUrl from the body wins after trimming. Otherwise the first detected
        // LAN URL is taken, with the request's own scheme and host as a further fallback. The body
        // itself may be null, hence the null-conditional reads.
        var gatewayUrl = string.IsNullOrWhiteSpace(request?.GatewayUrl)
            ? (candidateUrls.FirstOrDefault() ?? $"{Request.Scheme}://{Request.Host}")
            : request.GatewayUrl.Trim();

        // TtlMinutes defaults to 15 when the body or the field is absent. The token is built
        // around the chosen URL, the company name and the server fingerprint.
        var response = _sessions.CreatePairingToken(
            gatewayUrl,
            company.Name,
            _repository.ServerFingerprint,
            request?.TtlMinutes ?? 15
        );

        return Ok(response);
    }

    [HttpGet("desktop-state")]
    public async Task<ActionResult<DesktopGatewayStateResponse>> GetDesktopState([FromQuery] string? preferredUrl, CancellationToken ct)
    {
        if (!IsLocalLoopbackRequest())
        {
            var auth = RequireUser(out var user);
            if (auth != null) return auth;
            if (user!.RoleId != 1) return StatusCode(403, new { message = "هذه العملية متاحة من داخل حاسبة النظام الرئيسية أو لمدير النظام فقط." });
        }

        // With forceNewToken false, the token comes from GetOrCreateDesktopPairingToken rather
        // than CreatePairingToken.
        var state = await BuildDesktopStateAsync(preferredUrl, forceNewToken: false, ct);
        return Ok(state);
    }

    [HttpPost("desktop-regenerate")]
    public async Task<ActionResult<DesktopGatewayStateResponse>> RegenerateDesktopToken([FromQuery] string? preferredUrl, CancellationToken ct)
    {
        if (!IsLocalLoopbackRequest())
        {
            var auth = RequireUser(out var user);
            if (auth != null) return auth;
            if (user!.RoleId != 1) return StatusCode(403, new { message = "توليد رمز اقتران جديد متاح لمدير النظام فقط." });
        }

        // With forceNewToken true, CreatePairingToken is always called, so the returned state
        // carries a freshly issued token.
        var state = await BuildDesktopStateAsync(preferredUrl, forceNewToken: true, ct);
        return Ok(state);
    }

    [HttpPost("desktop-revoke/{deviceId}")]
    public async Task<ActionResult<DesktopGatewayStateResponse>> DesktopRevokeDevice(string deviceId, [FromQuery] string? preferredUrl, CancellationToken ct)
    {
        if (!IsLocalLoopbackRequest())
        {
            var auth = RequireUser(out var user);
            if (auth != null) return auth;
            if (user!.RoleId != 1) return StatusCode(403, new { message = "إلغاء الأجهزة متاح لمدير النظام فقط." });
        }

        // Revocation happens before logging and before the state is rebuilt, so the Devices list
        // in the response already reflects it.
        _sessions.RevokeDevice(deviceId);
        // A null user id marks the record as coming from the desktop screen, and the host machine
        // name is recorded as the device name.
        await _repository.LogSystemRecordAsync(null,
                "إلغاء جهاز موبايل من شاشة النظام",
                $"تم إلغاء اقتران الجهاز ({deviceId}) من شاشة إدارة تطبيق دقيق موبايل.",
                "MOBILE_REVOKE_DEVICE",
                "mobile_devices", deviceId, "Warning", Environment.MachineName, CorrelationId, ct);

        var state = await BuildDesktopStateAsync(preferredUrl, forceNewToken: false, ct);
        return Ok(state);
    }

    [HttpPost("desktop-activate/{deviceId}")]
    public async Task<ActionResult<DesktopGatewayStateResponse>> DesktopActivateDevice(string deviceId, [FromQuery] string? preferredUrl, CancellationToken ct)
    {
        if (!IsLocalLoopbackRequest())
        {
            var auth = RequireUser(out var user);
            if (auth != null) return auth;
            if (user!.RoleId != 1) return StatusCode(403, new { message = "إعادة تنشيط الأجهزة متاحة لمدير النظام فقط." });
        }

        // On failure the store's error is returned as a 400, with no log and no state rebuild.
        if (!_sessions.ReactivateDevice(deviceId, out var error))
        {
            return BadRequest(new { message = error });
        }

        await _repository.LogSystemRecordAsync(null,
                "إعادة تنشيط جهاز موبايل من شاشة النظام",
                $"تم إعادة تنشيط الجهاز ({deviceId}) من شاشة إدارة تطبيق دقيق موبايل.",
                "MOBILE_ACTIVATE_DEVICE",
                "mobile_devices", deviceId, "Info", Environment.MachineName, CorrelationId, ct);

        var state = await BuildDesktopStateAsync(preferredUrl, false, ct);
        return Ok(state);
    }

    [HttpPost("desktop-delete/{deviceId}")]
    public async Task<ActionResult<DesktopGatewayStateResponse>> DesktopDeleteDevice(string deviceId, [FromQuery] string? preferredUrl, CancellationToken ct)
    {
        if (!IsLocalLoopbackRequest())
        {
            var auth = RequireUser(out var user);
            if (auth != null) return auth;
            if (user!.RoleId != 1) return StatusCode(403, new { message = "حذف الأجهزة متاح لمدير النظام فقط." });
        }

        _sessions.DeleteDevice(deviceId);
        await _repository.LogSystemRecordAsync(null,
                "حذف جهاز موبايل من سجل النظام",
                $"تم حذف الجهاز ({deviceId}) من سجل أجهزة تطبيق دقيق موبايل.",
                "MOBILE_DELETE_DEVICE",
                "mobile_devices", deviceId, "Warning", Environment.MachineName, CorrelationId, ct);

        var state = await BuildDesktopStateAsync(preferredUrl, false, ct);
        return Ok(state);
    }

    /// <summary>
    /// Treats a missing remote address as local, so a connection without an IP also passes the
    /// desktop gate.
    /// </summary>
    private bool IsLocalLoopbackRequest()
    {
        var remoteIp = HttpContext.Connection.RemoteIpAddress;
        return remoteIp == null || System.Net.IPAddress.IsLoopback(remoteIp);
    }

    private async Task<DesktopGatewayStateResponse> BuildDesktopStateAsync(string? preferredUrl, bool forceNewToken, CancellationToken ct)
    {
        var company = await _repository.GetCompanySummaryAsync(ct);
        var port = Request.Host.Port ?? 5078;
        var detected = DetectLanGatewayUrls(port);
        var gatewayUrl = string.IsNullOrWhiteSpace(preferredUrl) 
            ? (detected.FirstOrDefault() ?? $"http://127.0.0.1:{port}")
            : preferredUrl.Trim();

        var tokenInfo = forceNewToken
            ? _sessions.CreatePairingToken(gatewayUrl, company.Name, _repository.ServerFingerprint, 30)
            : _sessions.GetOrCreateDesktopPairingToken(gatewayUrl, company.Name, _repository.ServerFingerprint, 30);

        // Status and GatewayVersion are fixed strings. LanUrls is the full detected list in its
        // detected order, and Devices is read from the store at this moment.
        return new DesktopGatewayStateResponse(
            Status: "running",
            GatewayVersion: "1.0.0",
            HostName: Environment.MachineName,
            Port: port,
            CompanyName: company.Name,
            DatabaseName: _repository.DatabaseName,
            ActiveFiscalYearName: company.ActiveFiscalYearName,
            ServerFingerprint: _repository.ServerFingerprint,
            PrimaryGatewayUrl: gatewayUrl,
            LanUrls: detected,
            PairingToken: tokenInfo.PairingToken,
            PairingCode: tokenInfo.PairingCode,
            PairingExpiresAtUtc: tokenInfo.ExpiresAtUtc,
            QrPayloadJson: tokenInfo.QrPayloadJson,
            Devices: _sessions.GetDevices()
        );
    }

    public static IReadOnlyList<string> DetectLanGatewayUrls(int port = 5078)
    {
        var wifiUrls = new List<string>();
        var ethernetUrls = new List<string>();
        var virtualUrls = new List<string>();
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;

                var name = (nic.Name + " " + nic.Description).ToLowerInvariant();
                // Virtual adapters are recognised only by keywords in the lowercased name and
                // description. For example, a description containing vethernet or docker sends
                // that interface's URLs to the last bucket.
                bool isVirtual = name.Contains("virtual") || name.Contains("vethernet") || name.Contains("wsl") || name.Contains("hyper-v") || name.Contains("vmware") || name.Contains("vbox") || name.Contains("docker") || name.Contains("npcap") || name.Contains("loopback");

                var properties = nic.GetIPProperties();
                // An interface counts as having a gateway only if it lists an IPv4 gateway other
                // than 0.0.0.0.
                bool hasGateway = properties.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.Any.Equals(g.Address));

                foreach (var ip in properties.UnicastAddresses)
                {
                    if (ip.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    if (System.Net.IPAddress.IsLoopback(ip.Address)) continue;
                    var address = ip.Address.ToString();
                    if (address.StartsWith("169.254.", StringComparison.Ordinal)) continue;
                    var url = $"http://{address}:{port}";
                    // Non-virtual addresses with a gateway go first, and Insert(0) means the last
                    // such address found ends up at the head. Non-virtual addresses without a
                    // gateway come second, and virtual ones come last.
                    if (!isVirtual && hasGateway)
                    {
                        wifiUrls.Insert(0, url);
                    }
                    else if (!isVirtual)
                    {
                        ethernetUrls.Add(url);
                    }
                    else
                    {
                        virtualUrls.Add(url);
                    }
                }
            }
        }
        catch { }

        // Any exception during enumeration ends the scan and keeps whatever was collected so far.
        // Distinct keeps the first occurrence, so a URL seen in an earlier bucket keeps that
        // position.
        var all = wifiUrls.Concat(ethernetUrls).Concat(virtualUrls).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (all.Count == 0)
        {
            all.Add($"http://127.0.0.1:{port}");
        }
        return all;
    }

    [HttpPost("complete")]
    public async Task<ActionResult<CompletePairingResponse>> Complete([FromBody] CompletePairingRequest request, CancellationToken ct)
    {
        // The client IP is passed to device registration on both paths and also appears in the
        // direct-path log message.
        var clientIp = SessionStore.ExtractClientIp(HttpContext);

        // A blank token, or the literal LAN-DIRECT in any case after trimming, selects direct LAN
        // pairing, which consumes no token.
        if (string.IsNullOrWhiteSpace(request.PairingToken) || string.Equals(request.PairingToken.Trim(), "LAN-DIRECT", StringComparison.OrdinalIgnoreCase))
        {
            // A device that is already revoked or deleted cannot re-pair this way; it gets the
            // same PAIRING_INVALID error that the token path uses.
            if (_sessions.IsDeviceRevoked(request.DeviceId) || _sessions.IsDeviceDeleted(request.DeviceId))
            {
                return Unauthorized(new { error = "PAIRING_INVALID", message = "هذا الجهاز ملغى أو محذوف من قبل مدير النظام. يرجى الاقتران برمز QR جديد." });
            }

            // Check Seat Quota for devices
            if (!_sessions.CheckSeatQuotaForDevice(request.DeviceId, out var seatError))
            {
                return Unauthorized(new { error = "SEAT_QUOTA_EXCEEDED", message = seatError });
            }

            var companySummary = await _repository.GetCompanySummaryAsync(ct);
            // The device is recorded without a user, and its name and platform come straight from
            // the request.
            _sessions.RegisterOrTouchDevice(
                deviceId: request.DeviceId,
                deviceName: request.DeviceName,
                platform: request.Platform,
                userId: null,
                userName: null,
                clientIp: clientIp
            );

            await _repository.LogSystemRecordAsync(null,
                "اقتران جهاز موبايل عبر الشبكة المحلية",
                $"تم إكمال اقتران الجهاز ({request.DeviceName} / {request.DeviceId}) عبر رمز الشبكة المحلية ({clientIp ?? "-"}) بنجاح.",
                "MOBILE_PAIR_DEVICE",
                "mobile_devices", request.DeviceId, "Info", request.DeviceName, CorrelationId, ct);

            return Ok(new CompletePairingResponse(true, request.DeviceId, request.DeviceName, companySummary.Name, _repository.ServerFingerprint, DateTimeOffset.UtcNow));
        }

        // A false result and a null entry both yield a 401. The entry supplies the company name
        // and fingerprint returned below.
        if (!_sessions.TryConsumePairingToken(request.PairingToken, request.DeviceId, request.DeviceName, request.Platform, out var entry, out var error, clientIp) || entry is null)
        {
            return Unauthorized(new { error = "PAIRING_INVALID", message = error });
        }

        await _repository.LogSystemRecordAsync(null,
                "اقتران جهاز موبايل جديد",
                $"تم إكمال اقتران الجهاز ({request.DeviceName} / {request.DeviceId}) بنجاح.",
                "MOBILE_PAIR_DEVICE",
                "mobile_devices", request.DeviceId, "Info", request.DeviceName, CorrelationId, ct);

        return Ok(new CompletePairingResponse(
            Paired: true,
            DeviceId: request.DeviceId,
            DeviceName: request.DeviceName,
            CompanyName: entry.CompanyName,
            ServerFingerprint: entry.ServerFingerprint,
            PairedAtUtc: DateTimeOffset.UtcNow));
    }
}
