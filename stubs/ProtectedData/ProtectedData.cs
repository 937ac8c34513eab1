// Stand-in for System.Security.Cryptography.ProtectedData from the NuGet package
// System.Security.Cryptography.ProtectedData (Windows DPAPI), used where DPAPI does not exist.
// Data is sealed with AES-256-GCM under a machine key kept in a file of its own: by default
// /var/lib/BelviFen/dpapi/machine.key, or the file named by BELVIFEN_DPAPI_KEY_FILE. The key is
// created on first use, readable by its owner only. Whoever can read that file can unprotect.
namespace System.Security.Cryptography;

public static class ProtectedData
{
    private const string KeyFileVariable = "BELVIFEN_DPAPI_KEY_FILE";
    private const byte FormatVersion = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;

    /// <summary>Layout: version (1 byte), nonce (12), tag (16), ciphertext.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var output = new byte[1 + NonceSize + TagSize + userData.Length];
        output[0] = FormatVersion;
        var nonce = output.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(1 + NonceSize + TagSize), output.AsSpan(1 + NonceSize, TagSize),
            AssociatedData(optionalEntropy, scope));
        return output;
    }

    /// <summary>Throws CryptographicException when the data, entropy, scope or key do not match.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 1 + NonceSize + TagSize || encryptedData[0] != FormatVersion)
            throw new CryptographicException("The data is not protected data of a known format.");
        var clear = new byte[encryptedData.Length - 1 - NonceSize - TagSize];
        using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(1, NonceSize), encryptedData.AsSpan(1 + NonceSize + TagSize),
            encryptedData.AsSpan(1 + NonceSize, TagSize), clear, AssociatedData(optionalEntropy, scope));
        return clear;
    }

    /// <summary>The entropy and the scope are authenticated, so either one differing fails to decrypt.</summary>
    private static byte[] AssociatedData(byte[]? entropy, DataProtectionScope scope) =>
        [(byte)scope, .. entropy ?? []];

    private static byte[] LoadOrCreateKey()
    {
        var path = Environment.GetEnvironmentVariable(KeyFileVariable);
        if (string.IsNullOrWhiteSpace(path))
            path = "/var/lib/BelviFen/dpapi/machine.key";
        path = Path.GetFullPath(path);
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = new FileStream(temporary, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
            {
                stream.Write(RandomNumberGenerator.GetBytes(KeySize));
                stream.Flush(flushToDisk: true);
            }
            // Without overwrite: when another process created the key first, its key is kept.
            try { File.Move(temporary, path, overwrite: false); }
            catch (IOException) when (File.Exists(path)) { File.Delete(temporary); }
        }
        var key = File.ReadAllBytes(path);
        if (key.Length != KeySize)
            throw new CryptographicException($"The machine key file '{path}' is not a {KeySize}-byte key.");
        return key;
    }
}
