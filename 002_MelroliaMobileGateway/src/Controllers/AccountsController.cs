/*
 * Serves the account endpoints under api/v1/accounts: listing, the parent chart, statements, sales
 * and debt reports, and creating or editing accounts and parties. Every action first calls
 * RequireUser and returns its result unchanged when it is non-null. Read actions then load the
 * caller's permissions through GetEffectivePermissionsAsync and pass only if at least one of the
 * listed flags is set. Write actions do no permission check here: they pass the user to the
 * repository and turn UnauthorizedAccessException into 403 and InvalidOperationException into 400.
 * All errors go back as ApiErrorResponse<string>.
 */
using Melrolia.MobileGateway.Data;
using Microsoft.AspNetCore.Mvc;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Controllers;

[Route("api/v1/accounts")]
public sealed class AccountsController : MelroliaControllerBase
{
    /// <summary>
    /// The injected repository that every action uses for permissions, queries and writes.
    /// </summary>
    private readonly MelroliaRepository _repository;

    public AccountsController(MelroliaRepository repository)
    {
        _repository = repository;
    }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? search,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30,
        [FromQuery] bool onlyCustomers = false,
        [FromQuery] string? category = null,
        [FromQuery] bool includeMain = false,
        CancellationToken ct = default)
    {
        // A non-null result is the ready-made rejection. The later user! only silences the
        // nullable warning, on the understanding that a null result means a user was set.
        var unauthorized = RequireUser(out var user);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        var permissions = await _repository.GetEffectivePermissionsAsync(user!, ct);
        // Any one of these five flags is enough. The 403 is returned only when all five are false.
        if (!permissions.CanViewAccounts && !permissions.CanCreateSalesInvoice && !permissions.CanCreatePurchaseInvoice && !permissions.CanCreateVoucher && !permissions.CanCreateJournal)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new ApiErrorResponse<string>("ليست لديك صلاحية استعراض الحسابات."));
        }

        // Note the argument order: ct comes before category and includeMain. page and pageSize are
        // passed on as received, with no clamping here.
        var result = await _repository.AccountsAsync(search, page, pageSize, onlyCustomers, ct, category, includeMain);
        return Ok(result);
    }

    [HttpGet("parents")]
    public async Task<IActionResult> ListParents(CancellationToken ct)
    {
        var unauthorized = RequireUser(out var user);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        var permissions = await _repository.GetEffectivePermissionsAsync(user!, ct);
        // Needs either CanViewAccounts or CanManageParties.
        if (!permissions.CanViewAccounts && !permissions.CanManageParties)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new ApiErrorResponse<string>("ليست لديك صلاحية استعراض دليل الحسابات."));
        }

        var result = await _repository.GetParentAccountsAsync(ct);
        return Ok(result);
    }

    [HttpPost]
    public async Task<IActionResult> CreateSubAccount(CreateSubAccountRequest request, CancellationToken ct)
    {
        var unauthorized = RequireUser(out var user);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        // Creation has no permission check of its own; the repository gets the user and signals
        // refusal by throwing UnauthorizedAccessException.
        try
        {
            var result = await _repository.CreateSubAccountAsync(user!, request, ct);
            return Ok(result);
        }
        catch (UnauthorizedAccessException ex)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new ApiErrorResponse<string>(ex.Message));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new ApiErrorResponse<string>(ex.Message));
        }
    }

    /// <summary>
    /// The int route constraint means a non-numeric id segment never reaches this action.
    /// </summary>
    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateAccount(int id, UpdateAccountRequest request, CancellationToken ct)
    {
        var unauthorized = RequireUser(out var user);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        try
        {
            var result = await _repository.UpdateAccountAsync(user!, id, request, ct);
            return Ok(result);
        }
        catch (UnauthorizedAccessException ex)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new ApiErrorResponse<string>(ex.Message));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new ApiErrorResponse<string>(ex.Message));
        }
    }

    [HttpGet("{id:int}/statement")]
    public async Task<IActionResult> Statement(int id, [FromQuery] DateOnly from, [FromQuery] DateOnly to, [FromQuery] string? search = null, CancellationToken ct = default)
    {
        var unauthorized = RequireUser(out var user);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        var permissions = await _repository.GetEffectivePermissionsAsync(user!, ct);
        // Statements need CanViewAccounts alone, which is narrower than the list endpoint.
        if (!permissions.CanViewAccounts)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new ApiErrorResponse<string>("ليست لديك صلاحية عرض كشف الحساب."));
        }

        try
        {
            var result = await _repository.StatementAsync(id, from, to, search, ct);
            // A null result from the repository means the account was not found and becomes 404.
            // ArgumentException from the repository becomes 400.
            return result is null ? NotFound(new ApiErrorResponse<string>("الحساب المطلوب غير موجود.")) : Ok(result);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new ApiErrorResponse<string>(ex.Message));
        }
    }

    [HttpGet("cashbox-statement")]
    public async Task<IActionResult> CashBoxStatement(
        [FromQuery] int? cashBoxId,
        [FromQuery] DateOnly? from,
        [FromQuery] DateOnly? to,
        [FromQuery] string? search = null,
        CancellationToken ct = default)
    {
        var unauthorized = RequireUser(out var user);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        var permissions = await _repository.GetEffectivePermissionsAsync(user!, ct);
        // Dashboard viewers may also read cash box statements, even without account rights.
        if (!permissions.CanViewAccounts && !permissions.CanViewDashboard)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new ApiErrorResponse<string>("ليست لديك صلاحية عرض كشف حساب الصندوق."));
        }

        try
        {
            // A missing date falls back to the server's local date. With neither date given the
            // statement covers today only; with only from given, it runs from that date to today.
            // A null cashBoxId is passed on as it is.
            var result = await _repository.CashBoxStatementAsync(
                cashBoxId,
                from ?? DateOnly.FromDateTime(DateTime.Today),
                to ?? DateOnly.FromDateTime(DateTime.Today),
                search,
                ct);
            return Ok(result);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return BadRequest(new ApiErrorResponse<string>(ex.Message));
        }
    }

    [HttpGet("user-sales-report")]
    public async Task<IActionResult> UserSalesReport([FromQuery] int? userId, [FromQuery] DateOnly? from, [FromQuery] DateOnly? to, CancellationToken ct = default)
    {
        var unauthorized = RequireUser(out var user);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        var permissions = await _repository.GetEffectivePermissionsAsync(user!, ct);
        if (!permissions.CanViewDashboard && !permissions.CanCreateSalesInvoice)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new ApiErrorResponse<string>("ليست لديك صلاحية عرض كشف مبيعات المستخدمين."));
        }

        try
        {
            // Dates default to today, as in the cash box statement. The caller's CanViewCostPrice
            // flag is forwarded, and a null userId is passed through unchanged.
            var result = await _repository.UserSalesReportAsync(
                userId,
                from ?? DateOnly.FromDateTime(DateTime.Today),
                to ?? DateOnly.FromDateTime(DateTime.Today),
                permissions.CanViewCostPrice,
                ct);
            return Ok(result);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return BadRequest(new ApiErrorResponse<string>(ex.Message));
        }
    }

    [HttpGet("parties")]
    public async Task<IActionResult> ListParties([FromQuery] string? kind = null, [FromQuery] string? search = null, [FromQuery] int limit = 120, CancellationToken ct = default)
    {
        var unauthorized = RequireUser(out var user);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        var permissions = await _repository.GetEffectivePermissionsAsync(user!, ct);
        if (!permissions.CanViewAccounts && !permissions.CanManageParties && !permissions.CanCreateSalesInvoice && !permissions.CanCreatePurchaseInvoice && !permissions.CanCreateVoucher)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new ApiErrorResponse<string>("ليست لديك صلاحية استعراض حسابات الزبائن والموردين."));
        }

        // limit defaults to 120 and is passed unchanged, as are the free-text kind and search.
        var result = await _repository.GetQuickPartyAccountsAsync(kind, search, limit, ct);
        return Ok(result);
    }

    [HttpGet("debts-report")]
    public async Task<IActionResult> DebtsReport([FromQuery] string? kind = null, [FromQuery] string? search = null, [FromQuery] int limit = 250, CancellationToken ct = default)
    {
        var unauthorized = RequireUser(out var user);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        var permissions = await _repository.GetEffectivePermissionsAsync(user!, ct);
        if (!permissions.CanViewAccounts && !permissions.CanViewDashboard)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new ApiErrorResponse<string>("ليست لديك صلاحية عرض تقرير الديون والذمم."));
        }

        // Same shape as the party list, but limit defaults to 250 and only CanViewAccounts or
        // CanViewDashboard grant access.
        var result = await _repository.GetDebtsReportAsync(kind, search, limit, ct);
        return Ok(result);
    }

    [HttpPost("parties")]
    public async Task<IActionResult> CreateParty(SaveQuickPartyAccountRequest request, CancellationToken ct)
    {
        var unauthorized = RequireUser(out var user);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        try
        {
            // Create and update share SaveQuickPartyAccountRequest; update also carries the route
            // id.
            var result = await _repository.CreateQuickPartyAccountAsync(user!, request, ct);
            return Ok(result);
        }
        catch (UnauthorizedAccessException ex)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new ApiErrorResponse<string>(ex.Message));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new ApiErrorResponse<string>(ex.Message));
        }
    }

    [HttpPut("parties/{id:int}")]
    public async Task<IActionResult> UpdateParty(int id, SaveQuickPartyAccountRequest request, CancellationToken ct)
    {
        var unauthorized = RequireUser(out var user);
        if (unauthorized is not null)
        {
            return unauthorized;
        }

        try
        {
            var result = await _repository.UpdateQuickPartyAccountAsync(user!, id, request, ct);
            return Ok(result);
        }
        catch (UnauthorizedAccessException ex)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new ApiErrorResponse<string>(ex.Message));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new ApiErrorResponse<string>(ex.Message));
        }
    }
}
