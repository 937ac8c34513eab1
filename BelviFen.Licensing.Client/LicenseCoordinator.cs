/*
 * Decides whether this installation may start a protected operation. It keeps a signed license
 * certificate in a local state store and talks to the licensing API to start a trial, activate a
 * key, finish a device-code authorization, refresh or deactivate. Every certificate from the API
 * passes the verifier and a check against the reply's ids before it is saved. Methods that read
 * and then change stored state run one at a time on a single semaphore. When licensing is
 * disabled, status calls return a fixed Disabled status, setup calls throw
 * InvalidOperationException, and deactivation does nothing.
 */
namespace BelviFen.Licensing.Client;

public sealed partial class LicenseCoordinator
{
    private readonly LicensingClientOptions _options;
    private readonly LicenseStateStore _stateStore;
    private readonly ILicenseDeviceSecretStore _secretStore;
    private readonly IDeviceFingerprintProvider _fingerprintProvider;
    private readonly ILicenseApiClient _api;
    private readonly LicenseCertificateVerifier _verifier;
    private readonly Func<CancellationToken, ValueTask<Guid>> _installationIdProvider;
    private readonly Action<string>? _log;
    /// <summary>
    /// A single permit allows only one gated operation at a time, so a refresh and an activation
    /// cannot interleave their load and save steps.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly TimeProvider _time;
    /// <summary>
    /// The earliest time another automatic refresh may be tried after a transient failure; MinValue
    /// means there is no back-off. It is only written while the gate is held.
    /// </summary>
    private DateTimeOffset _nextRefreshAttempt = DateTimeOffset.MinValue;

    public LicenseCoordinator(
        LicensingClientOptions options,
        LicenseStateStore stateStore,
        ILicenseDeviceSecretStore secretStore,
        IDeviceFingerprintProvider fingerprintProvider,
        ILicenseApiClient api,
        LicenseCertificateVerifier verifier,
        Func<CancellationToken, ValueTask<Guid>> installationIdProvider,
        Action<string>? log = null,
        TimeProvider? timeProvider = null)
    {
        _options = options;
        _stateStore = stateStore;
        _secretStore = secretStore;
        _fingerprintProvider = fingerprintProvider;
        _api = api;
        _verifier = verifier;
        _installationIdProvider = installationIdProvider;
        _log = log;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Read-only and ungated: it never starts a trial or contacts the API, and with nothing stored
    /// it reports NotActivated.
    /// </summary>
    public async Task<LicenseStatus> GetStatusAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled) {
            return Disabled();
        }
        var installationId = await _installationIdProvider(cancellationToken)
            .ConfigureAwait(false);
        var stored = await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        return stored is null
            ? NotActivated()
            : Evaluate(stored, installationId, _time.GetUtcNow());
    }

    /// <summary>
    /// The first protected operation on a fresh installation starts a trial automatically. After
    /// that, a refresh is attempted when one is due.
    /// </summary>
    public async Task<LicenseStatus> EnsureMayStartProtectedOperationAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled) {
            return Disabled();
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // The time is captured once, before any I/O, so every evaluation in this call uses the
            // same instant.
            var now = _time.GetUtcNow();
            var installationId = await _installationIdProvider(cancellationToken)
                .ConfigureAwait(false);
            var stored = await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (stored is null) {
                var trial = await StartTrialAsync(installationId, cancellationToken)
                    .ConfigureAwait(false);
                return Evaluate(trial, installationId, now);
            }

            var status = Evaluate(stored, installationId, now);
            // An invalid local certificate stops here, without trying a refresh.
            if (status.State == LocalLicenseState.Invalid) {
                throw new LicenseRequiredException(
                    status.Message ?? "Lokalny certyfikat licencji jest nieprawidłowy.");
            }
            // A refresh runs only when the certificate's refresh time has passed and no back-off
            // is pending. Example: with a 5-minute retry delay and a failure at 10:00, calls
            // before 10:05 skip the API and use the stored certificate.
            if (status.RefreshAfter is { } refreshAfter &&
                now >= refreshAfter &&
                now >= _nextRefreshAttempt) {
                try {
                    stored = await RefreshAsync(stored, installationId, cancellationToken)
                        .ConfigureAwait(false);
                    _nextRefreshAttempt = DateTimeOffset.MinValue;
                    status = Evaluate(stored, installationId, now);
                } catch (Exception ex) when (IsTransient(ex)) {
                    _nextRefreshAttempt = now + _options.FailedRefreshRetryDelay;
                    _log?.Invoke("License refresh unavailable; using signed offline certificate: " +
                        ex.Message);
                    status = Evaluate(
                        stored,
                        installationId,
                        now,
                        "API licencyjne jest niedostępne; używany jest lokalny certyfikat offline.");
                }
            }
            // This final check comes after any refresh, so a renewed certificate can allow the
            // operation.
            if (!status.MayStartProtectedOperation) {
                throw new LicenseRequiredException(
                    status.Message ?? "Licencja nie pozwala rozpocząć tej operacji.");
            }
            return status;
        } finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// A manual refresh ignores both the refresh time and the back-off, but a transient failure
    /// still sets the back-off for automatic refreshes.
    /// </summary>
    public async Task<LicenseStatus> RefreshNowAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled) {
            return Disabled();
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            var now = _time.GetUtcNow();
            var installationId = await _installationIdProvider(cancellationToken)
                .ConfigureAwait(false);
            var stored = await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (stored is null) {
                return NotActivated();
            }
            try {
                stored = await RefreshAsync(stored, installationId, cancellationToken)
                    .ConfigureAwait(false);
                _nextRefreshAttempt = DateTimeOffset.MinValue;
                return Evaluate(stored, installationId, now);
            } catch (Exception ex) when (IsTransient(ex)) {
                _nextRefreshAttempt = now + _options.FailedRefreshRetryDelay;
                _log?.Invoke("Manual license refresh unavailable; using signed offline certificate: " +
                    ex.Message);
                return Evaluate(
                    stored,
                    installationId,
                    now,
                    "API licencyjne jest niedostępne; używany jest lokalny certyfikat offline.");
            }
        } finally {
            _gate.Release();
        }
    }

    public async Task<LicenseStatus> ActivateAsync(
        string licenseKey,
        CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled) {
            throw new InvalidOperationException("Licencjonowanie nie jest skonfigurowane.");
        }
        // This throws ArgumentNullException for null and ArgumentException for blank input, before
        // the gate is taken.
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseKey);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            var installationId = await _installationIdProvider(cancellationToken)
                .ConfigureAwait(false);
            // Creates the device secret if none exists; the same secret later authenticates
            // refresh and deactivation.
            var deviceSecret = await _secretStore.GetOrCreateAsync(cancellationToken)
                .ConfigureAwait(false);
            var response = await _api.ActivateAsync(new ActivateSubscriptionRequest(
                    licenseKey.Trim(),
                    installationId,
                    _fingerprintProvider.GetDeviceName(),
                    deviceSecret,
                    _fingerprintProvider.GetFingerprintHash()),
                cancellationToken).ConfigureAwait(false);
            var stored = await ValidateAndSaveAsync(response, installationId, cancellationToken)
                .ConfigureAwait(false);
            return Evaluate(stored, installationId, _time.GetUtcNow());
        } finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// Ungated because it never touches the state store. The reply is handed back to the caller,
    /// who then polls TryCompleteDeviceAuthorizationAsync with its device code.
    /// </summary>
    public async Task<BeginDeviceAuthorizationResponse>
        BeginDeviceAuthorizationAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled) {
            throw new InvalidOperationException("Licencjonowanie nie jest skonfigurowane.");
        }
        var installationId = await _installationIdProvider(cancellationToken)
            .ConfigureAwait(false);
        var deviceSecret = await _secretStore.GetOrCreateAsync(cancellationToken)
            .ConfigureAwait(false);
        return await _api.BeginDeviceAuthorizationAsync(new BeginDeviceAuthorizationRequest(
                installationId,
                _fingerprintProvider.GetDeviceName(),
                deviceSecret,
                _fingerprintProvider.GetFingerprintHash()),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseStatus?> TryCompleteDeviceAuthorizationAsync(
        string deviceCode,
        CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled) {
            throw new InvalidOperationException("Licencjonowanie nie jest skonfigurowane.");
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceCode);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            ActivationResponse response;
            // Returns null while the server reports "authorization_pending", so the caller keeps
            // polling. Any other API error propagates.
            try {
                response = await _api.ExchangeDeviceAuthorizationAsync(
                        new ExchangeDeviceAuthorizationRequest(deviceCode),
                        cancellationToken)
                    .ConfigureAwait(false);
            } catch (LicenseApiException ex) when (ex.Code == "authorization_pending") {
                return null;
            }
            // The certificate must name this installation, or the verifier rejects it before
            // anything is saved.
            var installationId = await _installationIdProvider(cancellationToken)
                .ConfigureAwait(false);
            var stored = await ValidateAndSaveAsync(response, installationId, cancellationToken)
                .ConfigureAwait(false);
            return Evaluate(stored, installationId, _time.GetUtcNow());
        } finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// The stored certificate is verified to obtain the activation id. Local state is deleted only
    /// after the server call succeeds, so a failed call leaves the license in place.
    /// </summary>
    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled) {
            return;
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            var installationId = await _installationIdProvider(cancellationToken)
                .ConfigureAwait(false);
            var stored = await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new LicenseRequiredException("Ta instalacja nie ma aktywnej licencji.");
            var claims = _verifier.Verify(stored.Certificate, installationId);
            // GetAsync rather than GetOrCreateAsync, because the server must see the secret that
            // was registered at activation.
            var deviceSecret = await _secretStore.GetAsync(cancellationToken).ConfigureAwait(false);
            await _api.DeactivateAsync(
                    claims.ActivationId,
                    new RefreshActivationRequest(deviceSecret),
                    cancellationToken)
                .ConfigureAwait(false);
            await _stateStore.DeleteAsync(cancellationToken).ConfigureAwait(false);
        } finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// The trial is registered with the same device secret, name and fingerprint that a paid
    /// activation sends.
    /// </summary>
    private async Task<StoredLicenseState> StartTrialAsync(
        Guid installationId,
        CancellationToken cancellationToken)
    {
        var deviceSecret = await _secretStore.GetOrCreateAsync(cancellationToken)
            .ConfigureAwait(false);
        var response = await _api.StartTrialAsync(new StartTrialRequest(
                installationId,
                _fingerprintProvider.GetDeviceName(),
                deviceSecret,
                _fingerprintProvider.GetFingerprintHash()),
            cancellationToken).ConfigureAwait(false);
        return await ValidateAndSaveAsync(response, installationId, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<StoredLicenseState> RefreshAsync(
        StoredLicenseState stored,
        Guid installationId,
        CancellationToken cancellationToken)
    {
        // The activation id is taken from the verified stored certificate, so an altered local
        // file cannot redirect the refresh.
        var claims = _verifier.Verify(stored.Certificate, installationId);
        var deviceSecret = await _secretStore.GetAsync(cancellationToken).ConfigureAwait(false);
        var response = await _api.RefreshAsync(
                claims.ActivationId,
                new RefreshActivationRequest(deviceSecret),
                cancellationToken)
            .ConfigureAwait(false);
        return await ValidateAndSaveAsync(response, installationId, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<StoredLicenseState> ValidateAndSaveAsync(
        ActivationResponse response,
        Guid installationId,
        CancellationToken cancellationToken)
    {
        var claims = _verifier.Verify(response.Certificate, installationId);
        // The reply's plain ids must match the signed claims, so only a consistent reply and
        // certificate pair is stored.
        if (claims.ActivationId != response.ActivationId ||
            claims.EntitlementId != response.EntitlementId) {
            throw new System.Security.Cryptography.CryptographicException(
                "Odpowiedź API nie zgadza się z podpisanym certyfikatem.");
        }
        // This writes format version 1 and records the current time as the last successful
        // contact.
        var stored = new StoredLicenseState(1, response.Certificate, _time.GetUtcNow());
        await _stateStore.SaveAsync(stored, cancellationToken).ConfigureAwait(false);
        return stored;
    }

    /// <summary>
    /// HttpClient timeouts surface as TaskCanceledException, which is why that type is in the list
    /// alongside request and timeout errors.
    /// </summary>
    private static bool IsTransient(Exception ex) => ex is HttpRequestException or
        TaskCanceledException or TimeoutException;

    private static LicenseStatus Disabled() => new(
        LocalLicenseState.Disabled,
        "development",
        "development",
        int.MaxValue,
        Message: "Licencjonowanie jest wyłączone w konfiguracji.");

    private static LicenseStatus NotActivated() => new(
        LocalLicenseState.NotActivated,
        "none",
        "none",
        0,
        Message: "Trial rozpocznie się przy pierwszym utworzeniu lub montowaniu dysku.");
}

/// <summary>
/// The persisted license record; the certificate is re-verified each time it is used.
/// </summary>
public sealed record StoredLicenseState(
    int FormatVersion,
    string Certificate,
    DateTimeOffset LastSuccessfulContact);
