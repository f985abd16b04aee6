/*
 * Immutable records for the gateway's desktop state snapshot and for both halves of device
 * pairing: the request carrying a pairing token and device identity, and the reply confirming it.
 */
using System.Text.Json;
using Melrolia.MobileGateway.Data;

namespace Melrolia.MobileGateway.Models;

public sealed record DesktopGatewayStateResponse(
    string Status,
    string GatewayVersion,
    string HostName,
    int Port,
    string CompanyName,
    string DatabaseName,
    string ActiveFiscalYearName,
    string ServerFingerprint,
    string PrimaryGatewayUrl,
    IReadOnlyList<string> LanUrls,
    string PairingToken,
    string PairingCode,
    DateTimeOffset PairingExpiresAtUtc,
    string QrPayloadJson,
    IReadOnlyList<DeviceRecordDto> Devices);

/// <summary>
/// Platform defaults to "Android" when the caller leaves it out.
/// </summary>
public sealed record CompletePairingRequest(
    string PairingToken,
    string DeviceId,
    string DeviceName,
    string Platform = "Android");

/// <summary>
/// Paired reports the outcome alongside the device and server identity.
/// </summary>
public sealed record CompletePairingResponse(
    bool Paired,
    string DeviceId,
    string DeviceName,
    string CompanyName,
    string ServerFingerprint,
    DateTimeOffset PairedAtUtc);
