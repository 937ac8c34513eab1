/*
 * Declares the licence server calls. Starting a trial, activating and exchanging a device
 * authorization each return an ActivationResponse, and the activation id then addresses refresh
 * and deactivation.
 */
namespace BelviFen.Licensing.Client;

/// <summary>The licence server's API, as LicenseApiClient speaks it over HTTP.</summary>
public interface ILicenseApiClient
{
    Task<ActivationResponse> StartTrialAsync(StartTrialRequest request, CancellationToken cancellationToken);

    Task<ActivationResponse> ActivateAsync(ActivateSubscriptionRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// First step of a two-step sign-in; its response feeds the request sent to
    /// ExchangeDeviceAuthorizationAsync.
    /// </summary>
    Task<BeginDeviceAuthorizationResponse> BeginDeviceAuthorizationAsync(
        BeginDeviceAuthorizationRequest request,
        CancellationToken cancellationToken);

    Task<ActivationResponse> ExchangeDeviceAuthorizationAsync(
        ExchangeDeviceAuthorizationRequest request,
        CancellationToken cancellationToken);

    Task<ActivationResponse> RefreshAsync(
        Guid activationId,
        RefreshActivationRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same request type as RefreshAsync and returns no body.
    /// </summary>
    Task DeactivateAsync(Guid activationId, RefreshActivationRequest request, CancellationToken cancellationToken);
}
