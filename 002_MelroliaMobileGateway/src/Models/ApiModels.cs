/*
 * Declares the immutable record types the gateway exchanges over its API: a health and a
 * capabilities snapshot, a pairing request, and the pairing token reply with its QR payload and
 * optional code.
 */
namespace Melrolia.MobileGateway.Models;

public sealed record HealthResponse(string Status, string Version, bool DatabaseReady, string Mode, string HostName = "", int ActiveFiscalYearId = 0, string ActiveFiscalYearName = "", DateTimeOffset? ServerTimeUtc = null);
public sealed record CapabilitiesResponse(string GatewayVersion, string ApiVersion, string HostName, string CompanyName, string DatabaseName, string ServerFingerprint, bool LicenseValid, bool LanOnlyMode, int ActiveFiscalYearId, string ActiveFiscalYearName, int BaseCurrencyId, string BaseCurrencyCode, IReadOnlyList<string> Features);
/// <summary>
/// With no body fields a caller gets a null gateway URL and a ten-minute lifetime; this record sets
/// no bounds on TtlMinutes.
/// </summary>
public sealed record CreatePairingRequest(string? GatewayUrl = null, int TtlMinutes = 10);
public sealed record PairingTokenResponse(string PairingToken, string GatewayUrl, string CompanyName, string ServerFingerprint, DateTimeOffset ExpiresAtUtc, string QrPayloadJson, string PairingCode = "");
/// <summary>
/// Error body of the accounts and dashboard actions: {"message": ...}, as the other controllers answer.
/// </summary>
public sealed record ApiErrorResponse<T>(T Message);
