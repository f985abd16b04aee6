/*
 * Carries an AI chat request; every message, prompt and context field defaults to null, so callers
 * may send any subset.
 */
namespace Melrolia.MobileGateway.Models;

public sealed record MobileAiChatRequest(
    string? Message         = null,
    int?    ContextAccountId        = null,
    int?    ContextItemUnitId       = null,
    string? Prompt          = null,
    string? ContextHint     = null,
    string? ContextAccountName      = null,
    string? ContextItemName         = null,
    string? LastIntent      = null);
