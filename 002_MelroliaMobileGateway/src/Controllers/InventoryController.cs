/*
 * Serves the mobile inventory endpoints under api/v1/inventory: store lists, paged stock balances,
 * item cards, barcode or code lookup, item movement and valuation reports, item edits and deletes,
 * and quick item entry. Every action first resolves the calling user, then either checks the
 * user's effective permissions here or leaves the check to the repository and maps the exceptions
 * it throws. Read endpoints pass the cost-price permission down so the repository can shape what
 * it returns. The controller does no data work itself; each action makes one repository call and
 * turns the result into an HTTP response.
 */
using Melrolia.MobileGateway.Data;
using Melrolia.MobileGateway.Models;
using Microsoft.AspNetCore.Mvc;

namespace Melrolia.MobileGateway.Controllers;

[Route("api/v1/inventory")]
public sealed class InventoryController : MelroliaControllerBase
{
    /// <summary>
    /// Injected through the constructor and shared by every action; all data access and write rules
    /// live behind it.
    /// </summary>
    private readonly MelroliaRepository _repository;

    public InventoryController(MelroliaRepository repository)
    {
        _repository = repository;
    }

    [HttpGet("stores")]
    public async Task<IActionResult> Stores(CancellationToken ct)
    {
        // A non-null result from RequireUser is sent back as is and ends the action; only when it
        // is null is user set and used below.
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        // Any one of the four view, count, sales or purchase rights is enough to list stores,
        // since counting and invoicing screens also need the store list.
        if (!perms.CanViewInventory && !perms.CanCountStock && !perms.CanCreateSalesInvoice && !perms.CanCreatePurchaseInvoice)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض المخازن." });
        }

        // The store list is not narrowed by the user here; the permission check above is the only
        // gate.
        var stores = await _repository.StoresAsync(ct);
        return Ok(stores);
    }

    [HttpGet("stock")]
    public async Task<IActionResult> Stock(
        [FromQuery] string? search,
        [FromQuery] int? storeId,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30,
        [FromQuery] string? barcode = null,
        [FromQuery] int? categoryId = null,
        [FromQuery] string? status = null,
        CancellationToken ct = default)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        // The same four-right gate as the store list, so anyone who may count or invoice can also
        // read balances.
        if (!perms.CanViewInventory && !perms.CanCountStock && !perms.CanCreateSalesInvoice && !perms.CanCreatePurchaseInvoice)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض أرصدة المواد." });
        }

        // page and pageSize arrive unchecked, defaulting to 1 and 30, and are passed on as given;
        // canViewCost lets the repository hide cost figures from users without that right.
        var stock = await _repository.StockAsync(
            search,
            storeId,
            page,
            pageSize,
            barcode,
            ct,
            canViewCost: perms.CanViewCostPrice,
            categoryId: categoryId,
            status: status);
        return Ok(stock);
    }

    /// <summary>
    /// Both route forms reach the same action, so "items/5" and "items/5/details" return the same
    /// card.
    /// </summary>
    [HttpGet("items/{itemUnitId:int}")]
    [HttpGet("items/{itemUnitId:int}/details")]
    public async Task<IActionResult> ItemDetails(int itemUnitId, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        if (!perms.CanViewInventory && !perms.CanCountStock && !perms.CanCreateSalesInvoice && !perms.CanCreatePurchaseInvoice)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض بطاقة الصنف." });
        }

        var details = await _repository.ItemDetailsAsync(itemUnitId, ct, canViewCost: perms.CanViewCostPrice);
        // A null result from the repository means no such item unit and becomes 404 rather than an
        // empty 200.
        return details is null
            ? NotFound(new { message = "الصنف المطلوب غير موجود." })
            : Ok(details);
    }

    [HttpGet("item-movement-report")]
    public async Task<IActionResult> ItemMovementReport(
        [FromQuery] int itemUnitId,
        [FromQuery] int? storeId = null,
        [FromQuery] DateOnly? from = null,
        [FromQuery] DateOnly? to = null,
        [FromQuery] bool includeAllUnits = true,
        CancellationToken ct = default)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        // This report also accepts the dashboard right, so it is open to one more group of users
        // than the other read endpoints.
        if (!perms.CanViewInventory && !perms.CanViewDashboard && !perms.CanCountStock &&
            !perms.CanCreateSalesInvoice && !perms.CanCreatePurchaseInvoice)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض تقرير حركة الصنف." });
        }

        // With no dates given, the window runs from 30 days before today up to today; each bound
        // defaults on its own, so only sending from keeps to at today.
        var dateFrom = from ?? DateOnly.FromDateTime(DateTime.Today.AddDays(-30));
        var dateTo = to ?? DateOnly.FromDateTime(DateTime.Today);

        try
        {
            var report = await _repository.GetItemMovementReportAsync(
                itemUnitId,
                storeId,
                dateFrom,
                dateTo,
                includeAllUnits,
                canViewCost: perms.CanViewCostPrice,
                ct);
            return report is null
                ? NotFound(new { message = "الصنف المطلوب غير موجود." })
                : Ok(report);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPut("items/{itemUnitId:int}")]
    public async Task<IActionResult> UpdateItem(
        int itemUnitId,
        UpdateStockItemRequest request,
        CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        // No permission check is made in this action; an UnauthorizedAccessException from the
        // repository becomes 403 and an InvalidOperationException becomes 400.
        try
        {
            var updated = await _repository.UpdateStockItemAsync(user, itemUnitId, request, ct);
            return Ok(updated);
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

    [HttpPut("items/{itemUnitId:int}/prices")]
    public async Task<IActionResult> UpdateItemPrices(
        int itemUnitId,
        UpdateItemUnitPricesRequest request,
        CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        // Price updates follow the same pattern as item edits: the repository call carries the
        // user and its exceptions map to 403 or 400.
        try
        {
            var updated = await _repository.UpdateItemUnitPricesAsync(user, itemUnitId, request, ct);
            return Ok(updated);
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

    [HttpDelete("items/{itemUnitId:int}")]
    public async Task<IActionResult> DeleteItem(int itemUnitId, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        try
        {
            // Deletion also relies on the repository for its permission and state checks, reported
            // through the same two exception types.
            var result = await _repository.DeleteStockItemAsync(user, itemUnitId, ct);
            return Ok(result);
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

    /// <summary>
    /// The path form fills barcode and the lookup form fills q; both share one action.
    /// </summary>
    [HttpGet("barcode/{barcode}")]
    [HttpGet("lookup")]
    public async Task<IActionResult> LookupByBarcode(string? barcode, [FromQuery] string? q, [FromQuery] int? storeId, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var permissions = await _repository.GetEffectivePermissionsAsync(user, ct);
        if (!permissions.CanViewInventory &&
            !permissions.CanCountStock &&
            !permissions.CanCreateSalesInvoice &&
            !permissions.CanCreatePurchaseInvoice)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية فحص باركود الصنف." });
        }

        // A non-blank path barcode wins over q; for example "lookup?q= 123 " with no path value
        // searches for "123" after trimming.
        var query = !string.IsNullOrWhiteSpace(barcode)
            ? barcode.Trim()
            : (q ?? string.Empty).Trim();
        // A blank search in both places is rejected before touching the repository.
        if (string.IsNullOrWhiteSpace(query))
        {
            return BadRequest(new { message = "يرجى مسح أو إدخال الباركود أو كود الصنف." });
        }

        var result = await _repository.FindItemDetailsByBarcodeOrCodeAsync(
            query,
            storeId,
            ct,
            canViewCost: permissions.CanViewCostPrice);
        // The 404 message echoes the trimmed query so the user can see what was searched.
        return result is null
            ? NotFound(new { message = $"لم يتم العثور على صنف مطابق للباركود أو الكود ({query})." })
            : Ok(result);
    }

    [HttpGet("quick-items/lookups")]
    public async Task<IActionResult> QuickItemsLookups(CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        // Quick entry lookups use a separate gate: quick add, inventory view or item edit rights,
        // any one of them.
        if (!perms.CanQuickAddItems && !perms.CanViewInventory && !perms.CanEditItems)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية الإدخال السريع للأصناف." });
        }

        var lookups = await _repository.GetQuickItemLookupsAsync(ct);
        return Ok(lookups);
    }

    [HttpPost("quick-items")]
    public async Task<IActionResult> SaveQuickItems(SaveQuickItemsBatchRequest request, CancellationToken ct)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        try
        {
            // Saving the batch leaves permission and validation checks to the repository, reported
            // as 403 or 400.
            var result = await _repository.SaveQuickItemsAsync(user, request, ct);
            return Ok(result);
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

    [HttpGet("valuation-report")]
    public async Task<IActionResult> ValuationReport(
        [FromQuery] int? storeId = null,
        [FromQuery] bool onlyShortages = false,
        [FromQuery] string? search = null,
        CancellationToken ct = default)
    {
        var error = RequireUser(out var user);
        if (error is not null) return error;

        var perms = await _repository.GetEffectivePermissionsAsync(user, ct);
        // The valuation and shortage report is narrower than the other reads and needs the
        // inventory view right itself.
        if (!perms.CanViewInventory)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية عرض تقرير النواقص وتقييم المخزون." });
        }

        var report = await _repository.GetInventoryValuationReportAsync(
            storeId: storeId,
            onlyShortages: onlyShortages,
            search: search,
            canViewCost: perms.CanViewCostPrice,
            ct: ct);
        return Ok(report);
    }
}
