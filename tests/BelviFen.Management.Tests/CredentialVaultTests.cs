/*
 * Tests EncryptedJsonCredentialVault, which keeps secrets in one JSON file and takes over per-id
 * legacy files written by DpapiCredentialVault in a legacy folder. Off Windows, the constructor
 * points the process-wide BELVIFEN_DPAPI_KEY_FILE variable at a key under the temp root, and
 * Dispose clears it again. The tests cover storing, reading back and deleting; migration of a
 * legacy file on its first read; and refusal of path-like ids and of legacy files renamed to
 * another id.
 */
using System.Security.Cryptography;
using BelviFen.Management;

namespace BelviFen.Management.Tests;

/// <summary>Off Windows these run through the DPAPI stand-in, its machine key in a temp folder.</summary>
public sealed class CredentialVaultTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "belvifen-tests", Guid.NewGuid().ToString("N"));
    private readonly string _legacy;
    private readonly string _path;

    public CredentialVaultTests()
    {
        // The vault file sits inside the legacy folder, so both vault kinds share one directory.
        _legacy = Path.Combine(_root, "Credentials");
        _path = Path.Combine(_legacy, "credentials.json");
        if (!OperatingSystem.IsWindows())
            Environment.SetEnvironmentVariable("BELVIFEN_DPAPI_KEY_FILE", Path.Combine(_root, "key", "machine.key"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BELVIFEN_DPAPI_KEY_FILE", null);
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task StoresReadsBackAndDeletesWithoutKeepingTheSecretInClear()
    {
        // Deleting an id on a fresh install, where neither file nor folder exists, must complete
        // without throwing.
        var vault = new EncryptedJsonCredentialVault(_path, _legacy);
        // On a fresh install neither the vault nor the legacy folder exists yet.
        await vault.DeleteAsync("never-stored");
        await vault.StoreAsync("dropbox-1", "sekret-token");

        // A second vault instance reads the secret back, so it was persisted to the file, not only
        // held in memory; the file text must not contain the plaintext.
        Assert.Equal("sekret-token", await new EncryptedJsonCredentialVault(_path, _legacy).RetrieveAsync("dropbox-1"));
        Assert.DoesNotContain("sekret-token", await System.IO.File.ReadAllTextAsync(_path));

        await vault.DeleteAsync("dropbox-1");
        // After deletion, a missing id surfaces as KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => vault.RetrieveAsync("dropbox-1"));
    }

    [Fact]
    public async Task MigratesALegacyFileOnFirstRead()
    {
        // The legacy vault writes one "<id>.credential" file per id.
        await new DpapiCredentialVault(_legacy).StoreAsync("old-disk", "stary-token");
        var legacyFile = Path.Combine(_legacy, "old-disk.credential");
        Assert.True(System.IO.File.Exists(legacyFile));

        // The first read through the new vault returns the legacy secret and deletes the legacy
        // file.
        Assert.Equal("stary-token", await new EncryptedJsonCredentialVault(_path, _legacy).RetrieveAsync("old-disk"));
        Assert.False(System.IO.File.Exists(legacyFile));
        // A vault built without a legacy folder still finds the secret, so the migration copied it
        // into the JSON file.
        Assert.Equal("stary-token", await new EncryptedJsonCredentialVault(_path).RetrieveAsync("old-disk"));
    }

    [Fact]
    public async Task RefusesIdsThatCouldLeaveTheVaultAndSecretsMovedToAnotherId()
    {
        var vault = new EncryptedJsonCredentialVault(_path, _legacy);
        // Ids containing ".." or a slash are rejected with ArgumentException, on store and on
        // retrieve alike.
        await Assert.ThrowsAsync<ArgumentException>(() => vault.StoreAsync("../escape", "x"));
        await Assert.ThrowsAsync<ArgumentException>(() => vault.RetrieveAsync("a/b"));

        // Each secret is bound to its id: a legacy file renamed to another id does not open.
        await new DpapiCredentialVault(_legacy).StoreAsync("first", "tajne");
        System.IO.File.Move(Path.Combine(_legacy, "first.credential"), Path.Combine(_legacy, "second.credential"));
        // ThrowsAnyAsync also accepts types derived from CryptographicException.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => vault.RetrieveAsync("second"));
    }
}
