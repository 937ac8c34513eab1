/*
 * Provides a license device identity from two parts: a random per-installation secret kept in the
 * credential vault, and on Windows a hash of the registry MachineGuid together with the machine
 * name. The secret store creates and saves a new secret only when reading it throws
 * KeyNotFoundException. The fingerprint provider reads the registry again on every call.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using BelviFen.Licensing.Client;
using BelviFen.Management;
using Microsoft.Win32;

namespace BelviFen.Service;

internal sealed class CredentialLicenseDeviceSecretStore(ICredentialVault credentials)
    : ILicenseDeviceSecretStore
{
    private const string CredentialId = "belvifen-license-device";

    public async Task<string> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        // Only KeyNotFoundException leads to creating a secret; any other vault failure propagates
        // to the caller.
        try { return await GetAsync(cancellationToken).ConfigureAwait(false); }
        catch (KeyNotFoundException)
        {
            // 32 random bytes give 44 Base64 characters, one of them '=' padding; trimming it
            // leaves a 43-character URL-safe secret.
            var secret = Base64Url(RandomNumberGenerator.GetBytes(32));
            await credentials.StoreAsync(CredentialId, secret, cancellationToken).ConfigureAwait(false);
            return secret;
        }
    }

    public Task<string> GetAsync(CancellationToken cancellationToken = default)
        => credentials.RetrieveAsync(CredentialId, cancellationToken);

    private static string Base64Url(byte[] value) => Convert.ToBase64String(value)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

[SupportedOSPlatform("windows")]
internal sealed class WindowsDeviceFingerprintProvider : IDeviceFingerprintProvider
{
    public string GetFingerprintHash()
    {
        // The attribute only informs analyzers, so this runtime check is what actually stops
        // non-Windows callers.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "Fingerprint licencyjny wymaga Windows.");
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // A missing registry key yields null here and ends in the InvalidOperationException below.
        var machineGuid = key?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(machineGuid))
            throw new InvalidOperationException("Windows MachineGuid nie jest dostępny.");
        // The trimmed GUID is prefixed, encoded as UTF-8 and hashed with SHA-256, giving 64
        // lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "BelviFen:device:v1:" + machineGuid.Trim()))).ToLowerInvariant();
    }

    public string GetDeviceName() => Environment.MachineName;
}
