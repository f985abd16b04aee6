/*
 * Serves journal entries to the mobile client: lookups, filtered listing, detail, create, update,
 * posting a draft and deletion. Each action hands the current user to the repository. Each action
 * first calls RequireUser and returns its result as is when it is non-null. Only Lookups checks
 * permissions in the controller itself. The other actions turn an UnauthorizedAccessException from
 * the repository into 403, and where they catch it, an InvalidOperationException into 400, using
 * the exception text as message.
 */
using Microsoft.AspNetCore.Mvc;
using Melrolia.MobileGateway.Data;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Controllers;

[Route("api/v1/journals")]
public sealed class JournalsController : MelroliaControllerBase
{
    private readonly MelroliaRepository _repository;

    public JournalsController(MelroliaRepository repository)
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
        // Access is refused only when the user has neither the view nor the create right for
        // journals, so holding either one is enough. Lookups catches no exceptions, so a
        // repository failure here is not mapped to a status.
        if (!permissions.CanViewJournals && !permissions.CanCreateJournal)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "ليست لديك صلاحية القيود المحاسبية." });
        }

        var lookups = await _repository.GetJournalLookupsAsync(user!, ct);
        return Ok(lookups);
    }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? search = null,
        [FromQuery] DateOnly? from = null,
        [FromQuery] DateOnly? to = null,
        [FromQuery] string? status = null,
        [FromQuery] bool onlyManual = false,
        [FromQuery] int limit = 80,
        CancellationToken ct = default
    )
    {
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        try
        {
            // The filters pass through unchanged. limit is 80 when the query omits it, and the
            // controller applies no bounds to it and no check that from precedes to.
            var entries = await _repository.GetJournalEntriesAsync(user!, search, from, to, status, onlyManual, limit, ct);
            return Ok(entries);
        }
        catch (UnauthorizedAccessException exception)
        {
            // List and Detail catch only the access exception, so an InvalidOperationException
            // from these reads is not turned into 400.
            return StatusCode(StatusCodes.Status403Forbidden, new { message = exception.Message });
        }
    }

    /// <summary>
    /// The {id:int} route constraint means a non-integer id never reaches this action.
    /// </summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> Detail(int id, CancellationToken ct)
    {
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        try
        {
            var entry = await _repository.GetJournalEntryDetailAsync(user!, id, ct);
            // A null result from the repository is answered with 404 and a fixed Arabic message
            // instead of an empty 200.
            return entry is null ? NotFound(new { message = "القيد المحاسبي المطلوب غير موجود." }) : Ok(entry);
        }
        catch (UnauthorizedAccessException exception)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = exception.Message });
        }
    }

    [HttpPost]
    public async Task<IActionResult> Create(SaveJournalEntryRequest request, CancellationToken ct)
    {
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        try
        {
            // The request is bound from the body by the controller base's conventions. Rejections
            // raised by the repository as InvalidOperationException reach the client as 400 with
            // their text.
            var entry = await _repository.CreateManualJournalEntryAsync(user!, request, ct);
            return Ok(entry);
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
    public async Task<IActionResult> Update(int id, SaveJournalEntryRequest request, CancellationToken ct)
    {
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        try
        {
            // The id comes from the route and is passed next to the body, in the order user, id,
            // request.
            var entry = await _repository.UpdateJournalEntryAsync(user!, id, request, ct);
            return Ok(entry);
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

    [HttpPost("{id:int}/post")]
    public async Task<IActionResult> PostDraft(int id, CancellationToken ct)
    {
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        try
        {
            // Posting takes no request body, only the route id. The repository's returned entry is
            // sent back as the response.
            var entry = await _repository.PostDraftJournalEntryAsync(user!, id, ct);
            return Ok(entry);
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

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        try
        {
            // The repository call returns no entry, so the response echoes the route id with a
            // success flag.
            await _repository.DeleteJournalEntryAsync(user!, id, ct);
            return Ok(new { success = true, id });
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
}
