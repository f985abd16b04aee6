/*
 * Carries the data that opens a mobile assistant session: naming strings, a welcome message, and
 * lists of nested card and category records.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Melrolia.MobileGateway.Models;

/// <summary>
/// Each JSON name is fixed per property. The lists are typed as IReadOnlyList, so this type offers
/// consumers no add or remove methods.
/// </summary>
public sealed record MobileAiBootstrapResponse(
    [property: JsonPropertyName("assistantName")]
    string AssistantName,
    [property: JsonPropertyName("companyName")]
    string CompanyName,
    [property: JsonPropertyName("fiscalYearName")]
    string FiscalYearName,
    [property: JsonPropertyName("currencyName")]
    string CurrencyName,
    [property: JsonPropertyName("welcomeMessage")]
    string WelcomeMessage,
    [property: JsonPropertyName("headlineCards")]
    IReadOnlyList<MobileAiKpiCardDto> HeadlineCards,
    [property: JsonPropertyName("categories")]
    IReadOnlyList<MobileAiSuggestionCategoryDto> Categories);
