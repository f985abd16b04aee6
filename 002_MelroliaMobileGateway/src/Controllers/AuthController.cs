/*
 * Authenticates mobile devices under api/v1/auth and hands out session tokens. Login validates the
 * request and resolves a device id. It then either consumes a QR pairing token or checks that the
 * device is not revoked or deleted and is within the seat quota. Next it applies a lockout keyed
 * by user name plus device and client IP, and only then asks MelroliaRepository to verify
 * credentials. Outcomes feed back into SessionStore (failure counters, token pairs) and are
 * written to the system record. Refresh repeats the device checks before rotating tokens, the read
 * and update actions go through RequireUser, and logout revokes the presented bearer token.
 */
using Melrolia.MobileGateway.Data;
using Melrolia.MobileGateway.Models;
using Melrolia.MobileGateway.Security;
using Microsoft.AspNetCore.Mvc;

namespace Melrolia.MobileGateway.Controllers;

[Route("api/v1/auth")]
public sealed class AuthController : MelroliaControllerBase
{
    private readonly MelroliaRepository repository;
    private readonly SessionStore sessions;

    public AuthController(MelroliaRepository repository, SessionStore sessions)
    {
        this.repository = repository;
        this.sessions = sessions;
    }

    [HttpPost("login")]
    public async Task<ActionResult<LoginResponse>> Login(LoginRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrEmpty(request.Password))
            return BadRequest(new { message = "اسم المستخدم وكلمة المرور مطلوبان." });

        // Precedence is the trimmed body DeviceId, then the first X-Device-Id header value (not
        // trimmed), then the literal "default-device", so every client sending neither gets the
        // same device id.
        var deviceId = !string.IsNullOrWhiteSpace(request.DeviceId)
            ? request.DeviceId.Trim()
            : Request.Headers["X-Device-Id"].FirstOrDefault() ?? "default-device";

        var deviceName = string.IsNullOrWhiteSpace(request.DeviceName) ? "هاتف دقيق موبايل" : request.DeviceName.Trim();

        var clientIp = SessionStore.ExtractClientIp(HttpContext);

        // 1. دعم الاقتران عبر رمز QR
        if (!string.IsNullOrWhiteSpace(request.PairingToken))
        {
            // With a pairing token, the revoked, deleted and seat-quota checks below are skipped
            // here and the outcome of consuming the token decides. The platform defaults to
            // "Android", as it does in CreateTokenPair.
            if (!sessions.TryConsumePairingToken(request.PairingToken, deviceId, deviceName, request.Platform ?? "Android", out _, out var pairError, clientIp))
            {
                return Unauthorized(new { code = "PAIRING_INVALID", message = pairError });
            }
        }
        else
        {
            // 1.5 منع الأجهزة الملغاة أو المحذوفة من الدخول بالاسم وكلمة المرور.
            if (sessions.IsDeviceRevoked(deviceId))
            {
                return Unauthorized(new { code = "DEVICE_REVOKED", message = "هذا الجهاز ملغى من قبل مدير النظام. يرجى إعادة تنشيطه أو الاقتران برمز QR جديد." });
            }

            if (sessions.IsDeviceDeleted(deviceId))
            {
                return Unauthorized(new { code = "DEVICE_DELETED", message = "تم حذف هذا الجهاز من سجل الأجهزة المصرح لها في النظام. يرجى مسح رمز QR من جديد لإعادة الاقتران." });
            }

            // 1.6. فحص حصة مقاعد الاشتراك
            if (!sessions.CheckSeatQuotaForDevice(deviceId, out var seatQuotaError))
            {
                return Unauthorized(new { code = "SEAT_QUOTA_EXCEEDED", message = seatQuotaError });
            }
        }

        var clientKey = $"{deviceId}|{clientIp}";

        // 2. فحص الحماية من التخمين الآلي (Brute-force Lockout)
        if (sessions.IsLockedOut(request.UserName, clientKey, out var retryAfter))
        {
            // The lockout check comes before LoginAsync, so a locked-out caller never reaches the
            // password check, even with correct credentials.
            return StatusCode(StatusCodes.Status429TooManyRequests, new
            {
                message = $"تم إيقاف المحاولات مؤقتاً لحماية الحساب. يرجى الانتظار ({retryAfter}) ثانية ثم المحاولة مجدداً.",
                retryAfterSeconds = retryAfter
            });
        }

        var result = await repository.LoginAsync(request.UserName, request.Password, deviceId, deviceName, ct);
        if (result is null)
        {
            // A null result is counted as a failed attempt whether the credentials were wrong or
            // the account is not active. The record is logged with a null user id because no user
            // was resolved.
            var throttle = sessions.RegisterFailedLogin(request.UserName, clientKey);
            await repository.LogSystemRecordAsync(null,
                throttle.LockedNow ? "قفل مؤقت لمحاولات دخول الموبايل" : "فشل تسجيل دخول الموبايل",
                $"فشل دخول المستخدم ({request.UserName}) من الجهاز ({deviceName} / {deviceId}) - المحاولة رقم {throttle.FailedAttempts}.",
                throttle.LockedNow ? "LOGIN_LOCKED" : "LOGIN_FAILED",
                "users",
                request.UserName,
                "Warning",
                deviceName,
                CorrelationId,
                ct);

            // A positive RetryAfterSeconds makes the attempt that triggered the lock answer 429
            // immediately. Otherwise the caller gets a plain 401 that does not say which part was
            // wrong.
            if (throttle.RetryAfterSeconds > 0)
            {
                return StatusCode(StatusCodes.Status429TooManyRequests, new
                {
                    message = $"تم قفل المحاولات مؤقتاً بعد عدة محاولات خاطئة. يرجى الانتظار ({throttle.RetryAfterSeconds}) ثانية.",
                    retryAfterSeconds = throttle.RetryAfterSeconds
                });
            }

            return Unauthorized(new { message = "بيانات الدخول غير صحيحة أو الحساب غير نشط." });
        }

        // نجح الدخول - إزالة عداد المحاولات الفاشلة
        sessions.ClearFailedLogin(request.UserName, clientKey);

        // Tokens are issued only after the failure counter for this user and key has been cleared.
        var pair = sessions.CreateTokenPair(result.Value.user, clientIp, request.Platform ?? "Android");
        await repository.LogSystemRecordAsync(result.Value.user.Id, "تسجيل دخول تطبيق الموبايل",
            $"تسجيل دخول ناجح للمستخدم ({result.Value.user.UserName}) عبر الجهاز ({deviceName}) [{SessionStore.ClassifyConnectionType(clientIp, null)} / {clientIp ?? "-"}].", "MOBILE_LOGIN", "users", result.Value.user.Id.ToString(), "Info", deviceName, CorrelationId, ct);

        // The role name, company summary and permissions come from the tuple returned by
        // LoginAsync, and ServerFingerprint lets the client identify the server it paired with.
        return new LoginResponse(
            pair.AccessToken,
            pair.AccessExpiresAt,
            new MobileUser(result.Value.user.Id, result.Value.user.UserName, result.Value.user.FullName, result.Value.user.RoleId, result.Value.role, result.Value.user.DefaultCashBoxId, result.Value.user.DefaultCostCenterId),
            result.Value.company,
            pair.RefreshToken,
            pair.RefreshExpiresAt,
            ServerFingerprint: repository.ServerFingerprint,
            Permissions: result.Value.perms);
    }

    [HttpGet("session-status")]
    public IActionResult SessionStatus()
    {
        // RequireUser returns a non-null result when the caller is not authenticated. Past this
        // check user is set, hence the null-forgiving operator.
        var authResult = RequireUser(out var user);
        if (authResult is { }) return authResult;

        var clientIp = SessionStore.ExtractClientIp(HttpContext);
        var connectionType = SessionStore.ClassifyConnectionType(clientIp, null);

        // When there is no stored device record, or its fields are null, the response falls back
        // to the IP and connection type classified from the current request.
        sessions.TryGetDeviceInfo(user!.DeviceId, out var deviceRecord);

        return Ok(new
        {
            valid = true,
            deviceId = user.DeviceId,
            userId = user.Id,
            userName = user.UserName,
            connectionType = deviceRecord?.ConnectionType ?? connectionType,
            lastClientIp = deviceRecord?.LastClientIp ?? clientIp
        });
    }

    [HttpPost("refresh")]
    public async Task<ActionResult<LoginResponse>> Refresh(RefreshTokenRequest request, CancellationToken ct)
    {
        // Revoked and deleted devices are rejected before TryRefresh so the client gets a specific
        // code instead of the generic SESSION_EXPIRED. There is no seat-quota check on this path.
        if (sessions.IsDeviceRevoked(request.DeviceId))
            return Unauthorized(new { code = "DEVICE_REVOKED", message = "تم إلغاء صلاحية هذا الجهاز من قبل إدارة النظام." });

        if (sessions.IsDeviceDeleted(request.DeviceId))
            return Unauthorized(new { code = "DEVICE_DELETED", message = "تم حذف هذا الجهاز من سجل الأجهزة المصرح لها. يرجى إعادة الاقتران برمز QR جديد." });

        var clientIp = SessionStore.ExtractClientIp(HttpContext);
        if (!sessions.TryRefresh(request.RefreshToken, request.DeviceId, out var refreshed, clientIp))
            return Unauthorized(new { code = "SESSION_EXPIRED", message = "انتهت صلاحية الجلسة أو تم إلغاء الجهاز. يرجى تسجيل الدخول مجدداً." });

        var company = await repository.GetCompanySummaryAsync(ct);
        var perms = await repository.GetEffectivePermissionsAsync(refreshed.User, ct);
        var defaults = await repository.GetUserDefaultsAsync(refreshed.User.Id, ct);
        // The role name is sent as an empty string. In the last two MobileUser positions, values
        // from GetUserDefaultsAsync take precedence over the fields stored on the user.
        return new LoginResponse(refreshed.AccessToken, refreshed.AccessExpiresAt,
            new MobileUser(refreshed.User.Id, refreshed.User.UserName, refreshed.User.FullName, refreshed.User.RoleId, "", defaults.WarehouseId ?? refreshed.User.DefaultCashBoxId, defaults.CashboxAccountId ?? refreshed.User.DefaultCostCenterId),
            company, refreshed.RefreshToken, refreshed.RefreshExpiresAt, repository.ServerFingerprint, perms);
    }

    [HttpGet("permissions")]
    public async Task<ActionResult<EffectivePermissionsDto>> Permissions(CancellationToken ct)
    {
        var authResult = RequireUser(out var user);
        if (authResult is { }) return authResult;
        var perms = await repository.GetEffectivePermissionsAsync(user!, ct);
        return Ok(perms);
    }

    [HttpGet("users-permissions")]
    public async Task<ActionResult<IReadOnlyList<UserPermissionsProfileDto>>> UsersPermissions(CancellationToken ct)
    {
        var authResult = RequireUser(out var user);
        if (authResult is { }) return authResult;
        var profiles = await repository.GetUsersPermissionsProfilesAsync(user!, ct);
        return Ok(profiles);
    }

    [HttpPut("users-permissions/{targetUserId:int}")]
    public async Task<ActionResult<UserPermissionsProfileDto>> UpdateUserPermissions(int targetUserId, UpdateUserMobilePermissionsRequest request, CancellationToken ct)
    {
        var authResult = RequireUser(out var user);
        if (authResult is { }) return authResult;
        try
        {
            // The repository signals refusal through exceptions. UnauthorizedAccessException
            // becomes 403, InvalidOperationException becomes 400 with its message, and any other
            // exception propagates.
            var profile = await repository.UpdateUserMobilePermissionsAsync(targetUserId, request, user!, ct);
            return Ok(profile);
        }
        catch (UnauthorizedAccessException ex)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("logout")]
    public IActionResult Logout()
    {
        var auth = Request.Headers.Authorization.ToString();
        // Only the Bearer scheme, matched case-insensitively, is honoured; auth[7..] drops the
        // seven characters of "Bearer ". For example, "Bearer abc " revokes "abc".
        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var token = auth[7..].Trim();
            sessions.Revoke(token);
        }
        // The response is 204 even when no header was sent or nothing was revoked, and no
        // authenticated user is required.
        return NoContent();
    }
}
