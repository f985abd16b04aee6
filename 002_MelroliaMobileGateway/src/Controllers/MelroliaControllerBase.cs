/*
 * Provides the shared request checks for the gateway controllers, reading the current user, the
 * correlation id and device status flags from HttpContext.Items.
 */
using Melrolia.MobileGateway.Models;
using Microsoft.AspNetCore.Mvc;

namespace Melrolia.MobileGateway.Controllers;

[ApiController]
public abstract class MelroliaControllerBase : ControllerBase
{
    protected SessionUser? CurrentUser => HttpContext.Items["MelroliaUser"] as SessionUser;
    protected string CorrelationId => HttpContext.Items["CorrelationId"] as string ?? "";

    /// <summary>
    /// Returns null and sets user when the request may proceed. Otherwise it returns a 401 and sets
    /// user to null, so callers must test the result before touching user. Revoked is checked
    /// before deleted, and both are checked before a missing session.
    /// </summary>
    protected ActionResult? RequireUser(out SessionUser user)
    {
        if (HttpContext.Items.ContainsKey("MelroliaDeviceRevoked"))
        {
            user = null!;
            return Unauthorized(new
            {
                error = "DEVICE_REVOKED",
                message = "تم إلغاء صلاحية هذا الجهاز من قبل إدارة النظام."
            });
        }

        if (HttpContext.Items.ContainsKey("MelroliaDeviceDeleted"))
        {
            user = null!;
            return Unauthorized(new
            {
                error = "DEVICE_DELETED",
                message = "تم حذف هذا الجهاز من سجل الأجهزة المصرح لها. يرجى إعادة الاقتران برمز QR جديد."
            });
        }

        var current = CurrentUser;
        if (current is null)
        {
            user = null!;
            return Unauthorized(new { error = "SESSION_EXPIRED", message = "انتهت الجلسة أو لم يتم تسجيل الدخول." });
        }

        user = current;
        return null;
    }
}
