/*
 * Exposes the mobile assistant through two endpoints. A GET returns the startup payload that the
 * repository builds for the current user. A POST passes a chat request to the repository and turns
 * its failures into HTTP statuses.
 */
using Microsoft.AspNetCore.Mvc;
using Melrolia.MobileGateway.Data;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Controllers;

[Route("api/v1/ai")]
public sealed class AiAssistantController : MelroliaControllerBase
{
    private readonly MelroliaRepository _repository;

    public AiAssistantController(MelroliaRepository repository)
    {
        _repository = repository;
    }

    [HttpGet("bootstrap")]
    public async Task<IActionResult> Bootstrap(CancellationToken ct)
    {
        // Both actions rely on RequireUser. A non-null result is returned unchanged; otherwise
        // user is set and used with the null-forgiving operator.
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        var bootstrap = await _repository.GetAiBootstrapAsync(user!, ct);
        return Ok(bootstrap);
    }

    [HttpPost("chat")]
    public async Task<IActionResult> Chat([FromBody] MobileAiChatRequest request, CancellationToken ct)
    {
        var actionResult = RequireUser(out var user);
        if (actionResult is not null)
        {
            return actionResult;
        }

        try
        {
            var response = await _repository.BuildOperationalAiResponseAsync(request, user!, ct);
            return Ok(response);
        }
        catch (UnauthorizedAccessException exception)
        {
            // An access refusal becomes 403 and an invalid operation becomes 400, each carrying
            // the exception text as message. Any other exception propagates.
            return StatusCode(StatusCodes.Status403Forbidden, new { message = exception.Message });
        }
        catch (InvalidOperationException exception)
        {
            return BadRequest(new { message = exception.Message });
        }
    }
}
