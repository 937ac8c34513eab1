/*
 * Immutable records hold the data for licensing calls: starting a trial, activating a
 * subscription, refreshing an activation, and a two-step device authorization in which the
 * DeviceCode from the begin response is sent back in the exchange request.
 */
namespace BelviFen.Licensing.Client;

/// <summary>
/// DevicePublicKey defaults to null, so callers can leave it out. Every other parameter must be
/// given.
/// </summary>
public sealed record StartTrialRequest(
    Guid InstallationId,
    string DeviceName,
    string DeviceSecret,
    string FingerprintHash,
    string? DevicePublicKey = null);

public sealed record ActivateSubscriptionRequest(
    string LicenseKey,
    Guid InstallationId,
    string DeviceName,
    string DeviceSecret,
    string FingerprintHash,
    string? DevicePublicKey = null);

public sealed record RefreshActivationRequest(string DeviceSecret);

public sealed record BeginDeviceAuthorizationRequest(
    Guid InstallationId,
    string DeviceName,
    string DeviceSecret,
    string FingerprintHash,
    string? DevicePublicKey = null);

/// <summary>
/// ExpiresAt is a point in time with an offset, while PollIntervalSeconds is a length of time in
/// whole seconds.
/// </summary>
public sealed record BeginDeviceAuthorizationResponse(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    string VerificationUriComplete,
    DateTimeOffset ExpiresAt,
    int PollIntervalSeconds);

public sealed record ExchangeDeviceAuthorizationRequest(string DeviceCode);
