/*
 * Serves vouchers, together with expenses and revenues, to the mobile client: lookups, listing,
 * detail, create, update and an expenses and revenues report. The read actions check permissions
 * in the controller and pass when the user holds any one of six view or create rights. The report
 * accepts a seventh, account viewing. After the check, the read actions query the repository
 * without passing the user. Create and Update do pass the user to the repository and turn its
 * UnauthorizedAccessException into 403 and its InvalidOperationException into 400. Every action
 * starts with RequireUser and returns its result when it is non-null.
 */
using Microsoft.AspNetCore.Mvc;
using Melrolia.MobileGateway.Data;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Controllers;

[Route("api/v1/vouchers")]
public sealed class VouchersController : MelroliaControllerBase
{
    private readonly MelroliaRepository _repository;

    public VouchersController(MelroliaRepository repository)
    {
        _repository = repository;
    }

    [HttpGet("lookups")]
    public async Task<IActionResult> Lookups(CancellationToken ct)
    {
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        var permissions = await _repository.GetEffectivePermissionsAsync(user!, ct);
        // The same six-way check is repeated in Lookups, List and Detail, with only the message
        // text differing. A change to who may read vouchers has to be made in all three places,
        // and in the report's seven-way variant too.
        if (
            !permissions.CanViewVouchers
            && !permissions.CanCreateVoucher
            && !permissions.CanViewExpenses
            && !permissions.CanCreateExpense
            && !permissions.CanViewRevenues
            && !permissions.CanCreateRevenue
        )
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية السندات والمصروفات والإيرادات." });
        }

        // Lookups, List, Detail and the report have no try/catch, so any exception from these
        // repository calls leaves the action unhandled.
        var lookups = await _repository.GetVoucherLookupsAsync(user!, ct);
        return Ok(lookups);
    }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] int? voucherType = null,
        [FromQuery] string? entrySource = null,
        [FromQuery] int limit = 60,
        CancellationToken ct = default
    )
    {
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        var permissions = await _repository.GetEffectivePermissionsAsync(user!, ct);
        if (
            !permissions.CanViewVouchers
            && !permissions.CanCreateVoucher
            && !permissions.CanViewExpenses
            && !permissions.CanCreateExpense
            && !permissions.CanViewRevenues
            && !permissions.CanCreateRevenue
        )
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض السندات." });
        }

        // The user is not passed here, so nothing user-specific reaches this query. It is shaped
        // only by voucherType, limit (60 when omitted) and entrySource, which comes last, after
        // the cancellation token.
        var vouchers = await _repository.GetVouchersAsync(voucherType, limit, ct, entrySource);
        return Ok(vouchers);
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> Detail(int id, CancellationToken ct)
    {
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        var permissions = await _repository.GetEffectivePermissionsAsync(user!, ct);
        if (
            !permissions.CanViewVouchers
            && !permissions.CanCreateVoucher
            && !permissions.CanViewExpenses
            && !permissions.CanCreateExpense
            && !permissions.CanViewRevenues
            && !permissions.CanCreateRevenue
        )
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض السند." });
        }

        // Detail looks the voucher up by id alone once the permission check passes. A null result
        // becomes 404 with a fixed Arabic message.
        var voucher = await _repository.GetVoucherDetailAsync(id, ct);
        return voucher is null ? NotFound(new { message = "السند المطلوب غير موجود." }) : Ok(voucher);
    }

    [HttpPost]
    public async Task<IActionResult> Create(CreateVoucherRequest request, CancellationToken ct)
    {
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        try
        {
            // Creation goes through SaveVoucherAsync, which takes the request before the user,
            // unlike Update.
            var response = await _repository.SaveVoucherAsync(request, user!, ct);
            return Ok(response);
        }
        catch (UnauthorizedAccessException exception)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = exception.Message });
        }
        catch (InvalidOperationException exception)
        {
            return BadRequest(new { message = exception.Message });
        }
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, UpdateVoucherRequest request, CancellationToken ct)
    {
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        try
        {
            // Update passes user, id and request in that order. The route id is separate from the
            // body's UpdateVoucherRequest.
            var response = await _repository.UpdateVoucherAsync(user!, id, request, ct);
            return Ok(response);
        }
        catch (UnauthorizedAccessException exception)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = exception.Message });
        }
        catch (InvalidOperationException exception)
        {
            return BadRequest(new { message = exception.Message });
        }
    }

    [HttpGet("expenses-revenues-report")]
    public async Task<IActionResult> ExpensesRevenuesReport(
        [FromQuery] DateOnly? from,
        [FromQuery] DateOnly? to,
        CancellationToken ct = default
    )
    {
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        var permissions = await _repository.GetEffectivePermissionsAsync(user!, ct);
        if (
            !permissions.CanViewVouchers
            && !permissions.CanCreateVoucher
            && !permissions.CanViewExpenses
            && !permissions.CanCreateExpense
            && !permissions.CanViewRevenues
            && !permissions.CanCreateRevenue
            && !permissions.CanViewAccounts
        )
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض تقرير المصروفات والإيرادات." });
        }

        // When from is omitted, the range starts on day 1 of the current month by the server's
        // local clock. When to is omitted, it ends today. For example, run on the 17th with no
        // dates, the report covers days 1 through 17 of that month. Nothing checks that f precedes
        // t.
        var f = from ?? DateOnly.FromDateTime(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
        var t = to ?? DateOnly.FromDateTime(DateTime.Today);
        var report = await _repository.GetExpensesRevenuesReportAsync(f, t, ct);
        return Ok(report);
    }
}
