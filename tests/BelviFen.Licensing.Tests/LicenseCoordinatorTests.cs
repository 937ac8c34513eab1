/*
 * Drives LicenseCoordinator against a local cloud server from CloudStandInServer, which listens on
 * a free loopback port, and counts every request that reaches it through a middleware added before
 * the server starts. The constructor trusts only the public half of a throwaway P-256 key, so any
 * certificate the tests sign with another key fails verification, and keeps licence state in a
 * JSON file under a per-test temp folder. The tests check that status reads never contact the
 * server, that the gate asks the server only when nothing is stored, and what the option defaults
 * and validation allow.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelviFen.CloudStandIn;
using BelviFen.Licensing.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;

namespace BelviFen.Licensing.Tests;

/// <summary>
/// The coordinator against the licence stand-in on a free loopback port, which refuses everything.
/// The key pairs are made here and thrown away: no certificate verifies.
/// </summary>
public sealed class LicenseCoordinatorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own random folder, and
    /// Dispose removes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "belvifen-tests", Guid.NewGuid().ToString("N"));
    private readonly Guid _installationId = Guid.NewGuid();
    private readonly WebApplication _standIn;
    private readonly HttpClient _http;
    private readonly LicenseStateStore _store;
    private readonly LicenseCoordinator _coordinator;
    /// <summary>
    /// Counts requests that reach the server. It is raised with Interlocked because the middleware
    /// runs on server threads while the test reads the field.
    /// </summary>
    private int _requests;

    public LicenseCoordinatorTests()
    {
        // Port 0 lets the OS pick a free port; BaseAddress later reads the address actually bound.
        _standIn = CloudStandInServer.Create(0, Path.Combine(_root, "cloud"));
        // Registered before StartAsync, so it wraps every request: it counts first, then hands on
        // to the rest of the pipeline.
        _standIn.Use(async (context, next) => { Interlocked.Increment(ref _requests); await next(context); });
        // Constructors cannot be async, so the start is waited on synchronously.
        _standIn.StartAsync().GetAwaiter().GetResult();

        // Only the public half of a throwaway key is trusted; its private half is never kept.
        string trustedPublicKey;
        // The using disposes the key right after export, so only the PEM text of the public key
        // survives.
        using (var throwaway = ECDsa.Create(ECCurve.NamedCurves.nistP256)) trustedPublicKey = throwaway.ExportSubjectPublicKeyInfoPem();
        var options = new LicensingClientOptions
        {
            ApiBaseUrl = CloudStandInServer.BaseAddress(_standIn) + "licensing/",
            CertificateKeyId = "test-key",
            Issuer = "test-issuer",
            CertificatePublicKeyPem = trustedPublicKey,
        };
        // Validate throws InvalidOperationException on unusable settings, as the defaults test
        // shows; these must pass before the client is built.
        options.Validate();
        // The base ends with "licensing/"; without the trailing slash, relative request paths
        // would replace that last segment instead of resolving beneath it.
        _http = new HttpClient { BaseAddress = new Uri(options.ApiBaseUrl), Timeout = options.RequestTimeout };
        _store = new LicenseStateStore(Path.Combine(_root, "license-state.json"));
        // The installation-id callback returns the same _installationId that Certificate writes
        // into its claims, so the tests' certificates differ from a valid one only in the signing
        // key.
        _coordinator = new LicenseCoordinator(options, _store, new FixedSecret(), new FixedDevice(),
            new LicenseApiClient(_http), new LicenseCertificateVerifier(options), _ => ValueTask.FromResult(_installationId));
    }

    public void Dispose()
    {
        // The server is stopped first, then the client, then the temp folder with its state file
        // is deleted.
        _standIn.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _http.Dispose();
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task AFreshInstallIsNotActivatedAndTheGateRefusesWithTheServersMessage()
    {
        // With no stored state, the status comes from local data alone: NotActivated, gate closed,
        // and no request sent.
        var status = await _coordinator.GetStatusAsync();
        Assert.Equal(LocalLicenseState.NotActivated, status.State);
        Assert.False(status.MayStartProtectedOperation);
        Assert.Equal(0, _requests);

        // Only the gate contacts the server: exactly one request, whose refusal becomes a
        // LicenseApiException carrying the server's message and 403. Nothing is saved afterwards.
        var refused = await Assert.ThrowsAsync<LicenseApiException>(() => _coordinator.EnsureMayStartProtectedOperationAsync());
        Assert.Equal(LicenceApi.Refusal, refused.Message);
        Assert.Equal(403, refused.StatusCode);
        Assert.Equal(1, _requests);
        Assert.Null(await _store.LoadAsync());
    }

    [Fact]
    public async Task ACertificateSignedByAnotherKeyIsInvalidAndBlocksWithoutAsking()
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var contact = DateTimeOffset.UtcNow.AddHours(-1);
        // The stored state is format 1: a well-formed certificate signed by a key the coordinator
        // does not trust, and a last contact one hour ago.
        await _store.SaveAsync(new StoredLicenseState(1, Certificate(otherKey), contact));

        // Verification fails locally: the state is Invalid, with no activation id, while the last
        // contact time is still reported from the store.
        var status = await _coordinator.GetStatusAsync();
        Assert.Equal(LocalLicenseState.Invalid, status.State);
        Assert.Contains("Podpis certyfikatu licencji jest nieprawidłowy.", status.Message);
        Assert.Null(status.ActivationId);
        Assert.Equal(contact, status.LastSuccessfulContact);

        // Unlike the fresh install, an invalid stored certificate closes the gate with
        // LicenseRequiredException and sends no request.
        await Assert.ThrowsAsync<LicenseRequiredException>(() => _coordinator.EnsureMayStartProtectedOperationAsync());
        Assert.Equal(0, _requests);

        // Once the stored state is deleted, the status falls back to NotActivated.
        await _store.DeleteAsync();
        Assert.Equal(LocalLicenseState.NotActivated, (await _coordinator.GetStatusAsync()).State);
    }

    [Fact]
    public void DefaultSettingsKeepLicensingOnAndAreRefusedUntilConfigured()
    {
        var defaults = new LicensingClientOptions();
        Assert.True(defaults.Enabled);
        // Even with "Licensing:Enabled" set to false, the bound options still report Enabled as
        // true.
        var bound = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Licensing:Enabled"] = "false" })
            .Build().GetSection("Licensing").Get<LicensingClientOptions>();
        Assert.True(bound?.Enabled);
        Assert.Throws<InvalidOperationException>(defaults.Validate);
        // A base URL alone is not enough: a zero RequestTimeout also fails validation. The with
        // expression copies the defaults and changes only these two values.
        Assert.Throws<InvalidOperationException>((defaults with { ApiBaseUrl = "http://127.0.0.1:1/", RequestTimeout = TimeSpan.Zero }).Validate);
    }

    /// <summary>A well-formed certificate for this installation, signed with the given key.</summary>
    private string Certificate(ECDsa signer)
    {
        var now = DateTimeOffset.UtcNow;
        var claims = new LicenseCertificateClaims(1, "test-issuer", Guid.NewGuid(), Guid.NewGuid(), _installationId,
            "trial", "active", "trial", 1, now, now.AddDays(1), now.AddDays(30), now.AddDays(7));
        // The header's kid "test-key" and issuer "test-issuer" match the options, so only the
        // signature can fail.
        var head = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { typ = "DRL1", alg = "ES256", kid = "test-key" }));
        // Web defaults write the claim names in camelCase.
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        // The signed text is the ASCII of "head.body". The signature is SHA-256 ECDSA in the fixed
        // r‖s (IEEE P1363) layout, 64 bytes for P-256, as ES256 uses.
        var signature = signer.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // Three base64url parts joined by dots: header, claims, signature.
        return head + "." + body + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>
    /// Returns the same secret for every call, so the coordinator always sees one device secret.
    /// </summary>
    private sealed class FixedSecret : ILicenseDeviceSecretStore
    {
        public Task<string> GetOrCreateAsync(CancellationToken cancellationToken = default) => Task.FromResult("device-secret");
        public Task<string> GetAsync(CancellationToken cancellationToken = default) => Task.FromResult("device-secret");
    }

    /// <summary>
    /// Fixed device name and fingerprint, so every call describes the same device.
    /// </summary>
    private sealed class FixedDevice : IDeviceFingerprintProvider
    {
        public string GetDeviceName() => "test-device";
        public string GetFingerprintHash() => new('0', 64);
    }
}
