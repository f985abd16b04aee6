/*
 * Shapes one assistant reply for JSON. It holds a kind, title, reply text and timestamp, then
 * lists of cards, rows, actions and follow-up strings, plus optional ids and names of a resolved
 * account and item.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Melrolia.MobileGateway.Models;

/// <summary>
/// The last four parameters default to null, so a reply that resolved nothing can be built from the
/// first eight arguments alone. GeneratedAtUtc is a DateTimeOffset, which System.Text.Json writes
/// as an ISO 8601 string that keeps its offset.
/// </summary>
public sealed record MobileAiChatResponse(
    [property: JsonPropertyName("intentKind")]
    string IntentKind,
    [property: JsonPropertyName("title")]
    string Title,
    [property: JsonPropertyName("replyText")]
    string ReplyText,
    [property: JsonPropertyName("generatedAtUtc")]
    DateTimeOffset GeneratedAtUtc,
    [property: JsonPropertyName("kpiCards")]
    IReadOnlyList<MobileAiKpiCardDto> KpiCards,
    [property: JsonPropertyName("rows")]
    IReadOnlyList<MobileAiTableRowDto> Rows,
    [property: JsonPropertyName("actions")]
    IReadOnlyList<MobileAiQuickActionDto> Actions,
    [property: JsonPropertyName("followUpSuggestions")]
    IReadOnlyList<string> FollowUpSuggestions,
    [property: JsonPropertyName("resolvedAccountId")]
    int? ResolvedAccountId = null,
    [property: JsonPropertyName("resolvedItemUnitId")]
    int? ResolvedItemUnitId = null,
    [property: JsonPropertyName("resolvedAccountName")]
    string? ResolvedAccountName = null,
    [property: JsonPropertyName("resolvedItemName")]
    string? ResolvedItemName = null);
