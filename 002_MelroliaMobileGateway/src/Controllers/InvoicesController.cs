/*
 * Serves invoice endpoints under api/v1/invoices: lookups, a paged list, single invoice detail,
 * and creating sales and purchase invoices or editing one. Invoice type 1 is tied to the sales
 * rights and type 0 to the purchase rights, and for each side a view right or a create right both
 * count. Read actions check permissions here, while write actions leave them to the repository and
 * map UnauthorizedAccessException to 403 and InvalidOperationException to 400. Create actions
 * attach a client operation key taken from the body or the Idempotency-Key header before saving.
 */
using Melrolia.MobileGateway.Data;
using Melrolia.MobileGateway.Models;
using Microsoft.AspNetCore.Mvc;

namespace Melrolia.MobileGateway.Controllers;

[Route("api/v1/invoices")]
public sealed class InvoicesController : MelroliaControllerBase
{
    private readonly MelroliaRepository _repository;

    public InvoicesController(MelroliaRepository repository)
    {
        _repository = repository;
    }

    [HttpGet("lookups")]
    public async Task<IActionResult> Lookups(CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        // Lookups are allowed if the user may create or view either kind of invoice.
        if (!perms.CanCreateSalesInvoice && !perms.CanViewSalesInvoices &&
            !perms.CanCreatePurchaseInvoice && !perms.CanViewPurchaseInvoices)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية الفواتير." });
        }

        var lookups = await _repository.GetInvoiceLookupsAsync(user, ct);
        return Ok(lookups);
    }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? search,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        [FromQuery] int? invoiceType = null,
        CancellationToken ct = default)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        // Holding either the view or the create right counts as access to that side of the list.
        var canSales = perms.CanViewSalesInvoices || perms.CanCreateSalesInvoice;
        var canPurchase = perms.CanViewPurchaseInvoices || perms.CanCreatePurchaseInvoice;
        if (!canSales && !canPurchase)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض الفواتير." });
        }

        // An explicit type filter is checked against the matching side, so a sales-only user
        // asking for type 0 gets 403.
        if (invoiceType == 1 && !canSales)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض فواتير المبيعات." });
        }

        if (invoiceType == 0 && !canPurchase)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض فواتير المشتريات." });
        }

        // With no filter, a user holding only one side is limited to it: sales-only becomes 1 and
        // purchase-only becomes 0; a user holding both keeps null and sees both.
        var invType = invoiceType;
        if (invType is null)
        {
            if (canSales && !canPurchase)
            {
                invType = 1;
            }
            else if (canPurchase && !canSales)
            {
                invType = 0;
            }
        }

        // Any invoiceType other than 0 or 1 passes through the checks above unchanged to the
        // repository.
        var data = await _repository.GetInvoicesAsync(search, page, pageSize, ct, invoiceType: invType);
        return Ok(data);
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> Detail(int id, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        var canSal = perms.CanViewSalesInvoices || perms.CanCreateSalesInvoice;
        var canPur = perms.CanViewPurchaseInvoices || perms.CanCreatePurchaseInvoice;
        if (!canSal && !canPur)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض تفاصيل الفاتورة." });
        }

        // The type check needs the loaded header, so the invoice is fetched first and checked
        // against the caller's rights afterwards.
        var invoice = await _repository.GetInvoiceDetailAsync(
            id,
            ct,
            canViewCost: perms.CanViewCostPrice);
        if (invoice is null)
        {
            return NotFound(new { message = "الفاتورة المطلوبة غير موجودة." });
        }

        if (invoice.Header.InvoiceType == 1 && !canSal)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض فاتورة مبيعات." });
        }

        if (invoice.Header.InvoiceType == 0 && !canPur)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض فاتورة مشتريات." });
        }

        return Ok(invoice);
    }

    [HttpPost("sales")]
    public async Task<IActionResult> CreateSales(CreateSalesInvoiceRequest request, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        try
        {
            // مفتاح عملية فريد: يمرّره التطبيق، أو رأس Idempotency-Key إن وُجد.
            var clientOperationKey = !string.IsNullOrWhiteSpace(request.ClientOperationKey)
                ? request.ClientOperationKey!
                : Request.Headers["Idempotency-Key"].FirstOrDefault() ?? string.Empty;
            // The with expression builds a copy of the request carrying the chosen key; when
            // neither body nor header has one, the key is an empty string.
            var invoice = await _repository.SaveSalesInvoiceAsync(request with { ClientOperationKey = clientOperationKey }, user, ct);
            return Ok(invoice);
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

    [HttpPost("purchase")]
    public async Task<IActionResult> CreatePurchase(CreateSalesInvoiceRequest request, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        try
        {
            // Same key choice as for sales: the body value first, then the first Idempotency-Key
            // header value, else empty.
            var clientOperationKey = !string.IsNullOrWhiteSpace(request.ClientOperationKey)
                ? request.ClientOperationKey!
                : Request.Headers["Idempotency-Key"].FirstOrDefault() ?? string.Empty;
            // Purchase invoices use the same request shape as sales but a different repository
            // call, which takes the user before the request.
            var invoice = await _repository.CreatePurchaseInvoiceAsync(user, request with { ClientOperationKey = clientOperationKey }, ct);
            return Ok(invoice);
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


    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateInvoice(int id, UpdateInvoiceRequest request, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        try
        {
            // Edits go to EditSalesInvoiceAsync for any id, and the repository's exceptions decide
            // the 403 or 400 response.
            var invoice = await _repository.EditSalesInvoiceAsync(id, request, user, ct);
            return Ok(invoice);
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

}
