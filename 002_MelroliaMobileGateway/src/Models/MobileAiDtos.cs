/*
 * Immutable records that carry display data: KPI cards, table rows that may name a route and id,
 * quick actions, and titled groups of prompt strings.
 */
namespace Melrolia.MobileGateway.Models;

public sealed record MobileAiKpiCardDto(
    string Label,
    string Value,
    string Subtitle = "",
    string Tone = "primary");

public sealed record MobileAiTableRowDto(
    string Title,
    string Subtitle,
    string Value,
    string Badge = "",
    string Tone = "neutral",
    string? TargetRoute = null,
    int? TargetId = null);

/// <summary>
/// When only Label and TargetRoute are given, ActionKind defaults to "route" and Payload to an
/// empty string.
/// </summary>
public sealed record MobileAiQuickActionDto(
    string Label,
    string TargetRoute,
    int? TargetId = null,
    string? TargetName = null,
    string ActionKind = "route",
    string Payload = "");

public sealed record MobileAiSuggestionCategoryDto(
    string CategoryId,
    string Title,
    string Icon,
    IReadOnlyList<string> Prompts);
