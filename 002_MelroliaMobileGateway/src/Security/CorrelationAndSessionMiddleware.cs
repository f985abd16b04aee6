/*
 * Runs ahead of the rest of the pipeline on every request. It reuses the caller's X-Correlation-Id
 * or creates a new GUID, then stores it in Items and echoes it in the response. For a Bearer token
 * it asks SessionStore about the device and session, and records the outcome as a revoked or
 * deleted flag or the session user in Items. It never rejects a request itself: the next delegate
 * is always awaited.
 */
using Melrolia.MobileGateway.Models;
using Microsoft.Extensions.Primitives;

namespace Melrolia.MobileGateway.Security;

public sealed class CorrelationAndSessionMiddleware
{
    private readonly RequestDelegate _next;
    public CorrelationAndSessionMiddleware(RequestDelegate next) { _next = next; }

    public async Task InvokeAsync(HttpContext context, SessionStore sessions)
    {
        var correlationId = context.Request.Headers["X-Correlation-Id"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(correlationId)) correlationId = Guid.NewGuid().ToString("N");
        context.Items["CorrelationId"] = correlationId;
        context.Response.Headers["X-Correlation-Id"] = correlationId;

        var deviceId = context.Request.Headers["X-Device-Id"].FirstOrDefault();
        var ip = SessionStore.ExtractClientIp(context);
        var authorization = context.Request.Headers.Authorization.ToString();
        if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // The index 7 skips the "Bearer " prefix, which is matched in any case above.
            var token = authorization[7..].Trim();
            if (!string.IsNullOrWhiteSpace(deviceId) && sessions.IsDeviceRevoked(deviceId))
            {
                context.Items["MelroliaDeviceRevoked"] = true;
            }
            else if (!string.IsNullOrWhiteSpace(deviceId) && sessions.IsDeviceDeleted(deviceId))
            {
                context.Items["MelroliaDeviceDeleted"] = true;
            }
            else if (sessions.TryGet(token, out var user, deviceId, ip) && user is not null)
            {
                // The session's own device is checked again, because the X-Device-Id header may be
                // absent or differ from it.
                if (sessions.IsDeviceRevoked(user.DeviceId))
                    context.Items["MelroliaDeviceRevoked"] = true;
                else if (sessions.IsDeviceDeleted(user.DeviceId))
                    context.Items["MelroliaDeviceDeleted"] = true;
                else
                    context.Items["MelroliaUser"] = user;
            }
        }
        await _next(context);
    }
}
