/*
 * Serves stock count endpoints under api/v1/stock-counts: listing sessions and history, opening
 * and releasing a per-store session, previewing counted lines and posting the count. Listing,
 * opening, releasing and previewing need the count right, while posting needs the separate
 * approval right. Cost figures are hidden from users without the cost-price right, either by
 * passing the flag down or by zeroing history values here. Posting attaches a client operation key
 * in the same way as invoice creation.
 */
using Melrolia.MobileGateway.Data;
using Melrolia.MobileGateway.Models;
using Microsoft.AspNetCore.Mvc;

namespace Melrolia.MobileGateway.Controllers;

[Route("api/v1/stock-counts")]
public sealed class StockCountsController : MelroliaControllerBase
{
    private readonly MelroliaRepository _repository;

    public StockCountsController(MelroliaRepository repository)
    {
        _repository = repository;
    }

    [HttpGet("sessions")]
    public async Task<IActionResult> Sessions([FromQuery] int? storeId, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        // Viewing sessions needs the count right alone; the view and invoice rights used elsewhere
        // do not count here.
        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        if (!perms.CanCountStock)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية الجرد المخزني." });
        }

        // The repository returns open sessions and past count history together, split into two
        // lists.
        var (sessions, history) = await _repository.GetStockCountSessionsAsync(storeId, ct);
        if (!perms.CanViewCostPrice)
        {
            // Without the cost right, each history record is copied with PlusCost and MinusCost
            // set to 0; the sessions list is returned unchanged.
            history = history
                .Select(h => h with { PlusCost = 0, MinusCost = 0 })
                .ToList();
        }
        return Ok(new { sessions, history });
    }

    [HttpPost("sessions")]
    [HttpPost("sessions/open")]
    public async Task<IActionResult> OpenSession(OpenStockCountSessionRequest request, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        if (!perms.CanCountStock)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية فتح جلسة جرد مخزني." });
        }

        try
        {
            var session = await _repository.OpenStockCountSessionAsync(request.StoreId, user, request.Notes, ct);
            return Ok(session);
        }
        catch (InvalidOperationException ex)
        {
            // A failure to open, such as a session that cannot be started for that store, is
            // reported as 409 Conflict rather than the 400 used elsewhere.
            return Conflict(new { message = ex.Message });
        }
    }

    [HttpPost("sessions/{storeId:int}/release")]
    public async Task<IActionResult> ReleaseSession(int storeId, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        if (!perms.CanCountStock)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية الجرد المخزني." });
        }

        // Release has no exception handling here, and the response echoes the store id from the
        // route.
        await _repository.ReleaseStockCountSessionAsync(user, storeId, ct);
        return Ok(new { success = true, storeId });
    }

    [HttpPost("sessions/release")]
    public async Task<IActionResult> ReleaseSessionByBody(OpenStockCountSessionRequest request, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        if (!perms.CanCountStock)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية الجرد المخزني." });
        }

        // Reuses the open-session request body but reads only StoreId from it, so Notes is
        // ignored.
        await _repository.ReleaseStockCountSessionAsync(user, request.StoreId, ct);
        return Ok(new { success = true, storeId = request.StoreId });
    }

    [HttpPost("preview")]
    public async Task<IActionResult> Preview(StockCountPreviewRequest request, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        if (!perms.CanCountStock)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية معاينة الجرد المخزني." });
        }

        try
        {
            // Preview passes the counted lines and the cost flag to the repository; argument and
            // invalid-operation errors become 400.
            var preview = await _repository.PreviewStockCountAsync(
                request.StoreId,
                request.Lines,
                ct,
                canViewCost: perms.CanViewCostPrice);
            return Ok(preview);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("post")]
    public async Task<IActionResult> Post(PostStockCountRequest request, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        // Posting needs the approval right, so a user who can count and preview may still be
        // refused here.
        if (!perms.CanApproveStockCount)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية اعتماد وترحيل الجرد المخزني." });
        }

        try
        {
            // The key is chosen like invoice keys: body first, then the Idempotency-Key header,
            // else an empty string.
            var clientOperationKey = !string.IsNullOrWhiteSpace(request.ClientOperationKey)
                ? request.ClientOperationKey!
                : Request.Headers["Idempotency-Key"].FirstOrDefault() ?? string.Empty;
            var result = await _repository.PostStockCountAsync(request with { ClientOperationKey = clientOperationKey }, user, ct);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }
}
