/*
 * Stores all credentials in one JSON document. Each secret is DPAPI-protected in LocalMachine
 * scope with per-id entropy and kept as Base64 with an UpdatedAt stamp. Every public call takes
 * the single-permit gate, loads the whole document, changes it and rewrites it through a flushed
 * temporary file. When RetrieveAsync cannot find an id, it falls back to a per-id .credential file
 * in the optional legacy directory and moves that credential into the document. DeleteAsync
 * removes the id from both places.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Runtime.Versioning;

namespace BelviFen.Management;

[SupportedOSPlatform("windows")]
public sealed class EncryptedJsonCredentialVault : ICredentialVault
{
    private const int FormatVersion = 1;
    /// <summary>
    /// Case-insensitive property names let a file load even if its property casing differs;
    /// indented output keeps the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly string _path;
    private readonly string? _legacyDirectory;
    /// <summary>
    /// Serializes every load-modify-save sequence within one instance; methods ending in Unsafe
    /// expect the caller to already hold it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public EncryptedJsonCredentialVault(string path, string? legacyDirectory = null)
    {
        _path = Path.GetFullPath(path);
        // Null turns off the fallback that reads per-id .credential files from this directory.
        _legacyDirectory = legacyDirectory is null ? null : Path.GetFullPath(legacyDirectory);
    }

    public async Task StoreAsync(string id, string secret, CancellationToken cancellationToken = default)
    {
        ValidateCredentialId(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The directory ACL is reapplied on every store, before the document is read, so the
            // file is only ever written into the restricted directory.
            EnsureSecureDirectory(Path.GetDirectoryName(_path)!);
            var document = await LoadUnsafeAsync(cancellationToken).ConfigureAwait(false);
            var clear = System.Text.Encoding.UTF8.GetBytes(secret);
            try
            {
                var protectedValue = ProtectedData.Protect(clear, CredentialEntropy(id), DataProtectionScope.LocalMachine);
                // Replaces any existing entry for the id and stamps UpdatedAt in UTC; the whole
                // document is then rewritten.
                document.Credentials[id] = new CredentialEntry(Convert.ToBase64String(protectedValue), DateTimeOffset.UtcNow);
                await SaveUnsafeAsync(document, cancellationToken).ConfigureAwait(false);
            }
            finally { CryptographicOperations.ZeroMemory(clear); }
        }
        finally { _gate.Release(); }
    }

    public async Task<string> RetrieveAsync(string id, CancellationToken cancellationToken = default)
    {
        ValidateCredentialId(id);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadUnsafeAsync(cancellationToken).ConfigureAwait(false);
            if (!document.Credentials.TryGetValue(id, out var entry))
                return await MigrateLegacyUnsafeAsync(id, document, cancellationToken).ConfigureAwait(false);
            return Unprotect(id, entry.ProtectedValue);
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        ValidateCredentialId(id);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadUnsafeAsync(cancellationToken).ConfigureAwait(false);
            // Saving only when an entry was actually removed avoids creating the JSON file when it
            // did not exist yet.
            if (document.Credentials.Remove(id))
                await SaveUnsafeAsync(document, cancellationToken).ConfigureAwait(false);
            // The legacy file is deleted too; otherwise a later RetrieveAsync would find it and
            // migrate the credential back.
            if (_legacyDirectory is not null && Directory.Exists(_legacyDirectory))
                File.Delete(Path.Combine(_legacyDirectory, id + ".credential"));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Decrypts the legacy file first, so bytes that fail to unprotect throw before anything
    /// changes. The same ciphertext is then stored as Base64 without re-encryption, which works
    /// because the scope and entropy match. The document is saved before the legacy file is
    /// deleted, so a failed save leaves the legacy file in place.
    /// </summary>
    private async Task<string> MigrateLegacyUnsafeAsync(string id, CredentialDocument document, CancellationToken cancellationToken)
    {
        if (_legacyDirectory is null)
            throw new KeyNotFoundException($"Nie znaleziono credential '{id}'.");
        var legacyPath = Path.Combine(_legacyDirectory, id + ".credential");
        if (!File.Exists(legacyPath))
            throw new KeyNotFoundException($"Nie znaleziono credential '{id}'.");
        var encrypted = await File.ReadAllBytesAsync(legacyPath, cancellationToken).ConfigureAwait(false);
        var clear = ProtectedData.Unprotect(encrypted, CredentialEntropy(id), DataProtectionScope.LocalMachine);
        try
        {
            document.Credentials[id] = new CredentialEntry(Convert.ToBase64String(encrypted), DateTimeOffset.UtcNow);
            EnsureSecureDirectory(Path.GetDirectoryName(_path)!);
            await SaveUnsafeAsync(document, cancellationToken).ConfigureAwait(false);
            File.Delete(legacyPath);
            return System.Text.Encoding.UTF8.GetString(clear);
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    private static string Unprotect(string id, string protectedValue)
    {
        byte[] encrypted;
        // A malformed Base64 value is rethrown as CryptographicException, the same type a failed
        // Unprotect raises.
        try { encrypted = Convert.FromBase64String(protectedValue); }
        catch (FormatException error) { throw new CryptographicException("Credential ma nieprawidłowy format Base64.", error); }
        var clear = ProtectedData.Unprotect(encrypted, CredentialEntropy(id), DataProtectionScope.LocalMachine);
        try { return System.Text.Encoding.UTF8.GetString(clear); }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    private async Task<CredentialDocument> LoadUnsafeAsync(CancellationToken cancellationToken)
    {
        // No file yet means an empty document carrying the current version and scope.
        if (!File.Exists(_path))
            return new CredentialDocument();
        await using var stream = File.OpenRead(_path);
        var document = await JsonSerializer.DeserializeAsync<CredentialDocument>(stream, Json, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("Plik credentials.json jest pusty.");
        // Rejects documents whose version is not 1 or whose scope is not LocalMachine. Properties
        // missing from the JSON keep their initializer values and therefore pass this check.
        if (document.FormatVersion != FormatVersion || !string.Equals(document.ProtectionScope, "LocalMachine", StringComparison.Ordinal))
            throw new InvalidDataException("Nieobsługiwana wersja lub zakres ochrony credentials.json.");
        return document;
    }

    private async Task SaveUnsafeAsync(CredentialDocument document, CancellationToken cancellationToken)
    {
        var temporary = _path + ".tmp";
        // FileMode.Create truncates any leftover .tmp. WriteThrough and Flush(flushToDisk: true)
        // push the bytes to disk before the rename, so the move only ever exposes a complete
        // document.
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            await JsonSerializer.SerializeAsync(stream, document, Json, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, _path, overwrite: true);
    }

    private static void EnsureSecureDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        if (!OperatingSystem.IsWindows()) return;
        var security = new DirectorySecurity();
        void Add(WellKnownSidType sidType) =>
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sidType, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        // Turns off inheritance and drops inherited rules, leaving full control only for SYSTEM,
        // Administrators and the current user.
        security.SetAccessRuleProtection(true, false);
        Add(WellKnownSidType.LocalSystemSid);
        Add(WellKnownSidType.BuiltinAdministratorsSid);
        var currentUser = WindowsIdentity.GetCurrent().User;
        if (currentUser is not null)
            security.AddAccessRule(new FileSystemAccessRule(currentUser, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(directory).SetAccessControl(security);
    }

    /// <summary>
    /// Uses the same derivation as DpapiCredentialVault's entropy, which is what lets legacy files
    /// unprotect during migration; changing it breaks every stored value.
    /// </summary>
    private static byte[] CredentialEntropy(string id) =>
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("BelviFen:" + id));

    private static void ValidateCredentialId(string id)
    {
        // Allows only letters, digits, '-' and '_', which also keeps the legacy file name inside
        // its directory.
        if (string.IsNullOrWhiteSpace(id) || id.Any(c => !char.IsLetterOrDigit(c) && c is not '-' and not '_'))
            throw new ArgumentException("Nieprawidłowy identyfikator credential.", nameof(id));
    }

    private sealed class CredentialDocument
    {
        /// <summary>
        /// These defaults describe a fresh document and are the values LoadUnsafeAsync compares
        /// against.
        /// </summary>
        public int FormatVersion { get; init; } = EncryptedJsonCredentialVault.FormatVersion;
        public string ProtectionScope { get; init; } = "LocalMachine";
        public Dictionary<string, CredentialEntry> Credentials { get; init; } = new(StringComparer.Ordinal);
    }

    private sealed record CredentialEntry(string ProtectedValue, DateTimeOffset UpdatedAt);
}
