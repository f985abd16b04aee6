/*
 * Exposes device administration endpoints under api/v1/devices for listing paired devices, reading
 * device session logs, and revoking, reactivating or deleting a device. Each action first calls
 * RequireUser from the base class and returns its 401 result unchanged. All actions except the
 * session-log read then allow only users with RoleId 1. State changes go to the shared
 * SessionStore, and each successful change is followed by an audit record through
 * MelroliaRepository that carries the caller, the device id and the correlation id.
 */
using Melrolia.MobileGateway.Data;
using Melrolia.MobileGateway.Models;
using Melrolia.MobileGateway.Security;
using Microsoft.AspNetCore.Mvc;

namespace Melrolia.MobileGateway.Controllers;

[Route("api/v1/devices")]
public sealed class DevicesController : MelroliaControllerBase
{
    private readonly MelroliaRepository _repository;
    private readonly SessionStore _sessions;

    public DevicesController(MelroliaRepository repository, SessionStore sessions)
    {
        _repository = repository;
        _sessions = sessions;
    }

    [HttpGet]
    public ActionResult<IReadOnlyList<DeviceRecordDto>> List()
    {
        var auth = RequireUser(out var user);
        if (auth != null) return auth;

        // Any other role gets a 403 before the store is read.
        if (user!.RoleId != 1)
        {
            return StatusCode(403, new { message = "عرض الأجهزة المقترنة متاح لمدير النظام فقط." });
        }

        return Ok(_sessions.GetDevices());
    }

    /// <summary>
    /// There is no role check here, so any signed-in user may call it; the user and the limit
    /// (default 40) are passed straight to the repository, which decides what is returned.
    /// </summary>
    [HttpGet("sessions")]
    public async Task<ActionResult<IReadOnlyList<DeviceSessionLogDto>>> Sessions([FromQuery] int limit = 40, CancellationToken ct = default)
    {
        var auth = RequireUser(out var user);
        if (auth != null) return auth;

        var logs = await _repository.GetDeviceSessionLogsAsync(user!, limit, ct);
        return Ok(logs);
    }

    [HttpPost("{deviceId}/revoke")]
    public async Task<IActionResult> Revoke(string deviceId, CancellationToken ct)
    {
        var auth = RequireUser(out var user);
        if (auth != null) return auth;

        if (user!.RoleId != 1)
        {
            return StatusCode(403, new { message = "إلغاء الأجهزة المقترنة متاح لمدير النظام فقط." });
        }

        // The store is changed before the audit write, so if logging throws, the device stays
        // revoked even though the caller sees an error.
        _sessions.RevokeDevice(deviceId);

        await _repository.LogSystemRecordAsync(user.Id,
            "إلغاء جهاز موبايل مقترن",
            $"قام المدير ({user.UserName}) بإلغاء صلاحية الجهاز ({deviceId}).",
            "MOBILE_REVOKE_DEVICE",
            "mobile_devices", deviceId, "Warning", user.DeviceName, CorrelationId, ct);

        return Ok(new { success = true, deviceId });
    }

    [HttpPost("{deviceId}/activate")]
    public async Task<IActionResult> Activate(string deviceId, CancellationToken ct)
    {
        var auth = RequireUser(out var user);
        if (auth != null) return auth;

        if (user!.RoleId != 1)
        {
            return StatusCode(403, new { message = "إعادة تنشيط الأجهزة المقترنة متاحة لمدير النظام فقط." });
        }

        // A false result means the store refused the reactivation; its error text goes back as a
        // 400 and nothing is logged.
        if (!_sessions.ReactivateDevice(deviceId, out var error))
        {
            return BadRequest(new { message = error });
        }

        await _repository.LogSystemRecordAsync(user.Id,
            "إعادة تنشيط جهاز موبايل مقترن",
            $"قام المدير ({user.UserName}) بإعادة تنشيط الجهاز ({deviceId}).",
            "MOBILE_ACTIVATE_DEVICE",
            "mobile_devices", deviceId, "Info", user.DeviceName, CorrelationId, ct);

        return Ok(new { success = true, deviceId });
    }

    [HttpDelete("{deviceId}")]
    public async Task<IActionResult> Delete(string deviceId, CancellationToken ct)
    {
        var auth = RequireUser(out var user);
        if (auth != null) return auth;

        if (user!.RoleId != 1)
        {
            return StatusCode(403, new { message = "حذف الأجهزة من السجل متاح لمدير النظام فقط." });
        }

        // Deletion is logged at Warning level like revocation, while reactivation is logged as
        // Info.
        _sessions.DeleteDevice(deviceId);

        await _repository.LogSystemRecordAsync(user.Id,
            "حذف جهاز موبايل من السجل",
            $"قام المدير ({user.UserName}) بحذف الجهاز ({deviceId}) من السجل.",
            "MOBILE_DELETE_DEVICE",
            "mobile_devices", deviceId, "Warning", user.DeviceName, CorrelationId, ct);

        return Ok(new { success = true, deviceId });
    }
}
