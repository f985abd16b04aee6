/*
 * Serves the dashboard summary and the notification list. Both calls resolve the user and then the
 * user's effective permissions. The summary requires CanViewDashboard and passes the whole
 * permission set on to DashboardAsync. Notifications need only a signed-in user.
 */
using Melrolia.MobileGateway.Data;
using Microsoft.AspNetCore.Mvc;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Controllers;

[Route("api/v1/dashboard")]
public sealed class DashboardController : MelroliaControllerBase
{
    private readonly MelroliaRepository _repository;

    public DashboardController(MelroliaRepository repository)
    {
        _repository = repository;
    }

    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        var unauthorized = RequireUser(out var user);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        var permissions = await _repository.GetEffectivePermissionsAsync(user!, ct);
        if (!permissions.CanViewDashboard)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new ApiErrorResponse<string>("ليست لديك صلاحية عرض لوحة المؤشرات."));
        }

        var result = await _repository.DashboardAsync(permissions, ct);
        return Ok(result);
    }

    /// <summary>
    /// The second route starts with "/", so it ignores the controller prefix and serves the same
    /// action at the system path too.
    /// </summary>
    [HttpGet("notifications")]
    [HttpGet("/api/v1/system/notifications")]
    public async Task<IActionResult> Notifications(CancellationToken ct)
    {
        var unauthorized = RequireUser(out var user);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        // No flag check: any signed-in user gets notifications, and filtering by permission
        // happens inside GetNotificationsAsync.
        var permissions = await _repository.GetEffectivePermissionsAsync(user!, ct);
        var result = await _repository.GetNotificationsAsync(permissions, ct);
        return Ok(result);
    }
}
