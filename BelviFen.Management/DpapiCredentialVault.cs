/*
 * Keeps each secret in its own file in one directory. Each file is encrypted with Windows DPAPI in
 * LocalMachine scope, plus entropy derived from the id, so any process on the machine that can
 * read the file can decrypt it. StoreAsync validates the id, resets the directory ACL, then writes
 * through a temporary file. RetrieveAsync and DeleteAsync only validate the id and locate the
 * file.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.Versioning;

namespace BelviFen.Management;

[SupportedOSPlatform("windows")]
public sealed class DpapiCredentialVault : ICredentialVault
{
    private readonly string _directory;

    public DpapiCredentialVault(string directory)
    {
        // Resolved once to an absolute path, so a later change of the process working directory
        // does not move the store.
        _directory = Path.GetFullPath(directory);
    }

    public async Task StoreAsync(string id, string secret, CancellationToken cancellationToken = default)
    {
        ValidateId(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);
        EnsureSecureDirectory();
        var clear = System.Text.Encoding.UTF8.GetBytes(secret);
        try
        {
            var protectedValue = ProtectedData.Protect(clear, Entropy(id), DataProtectionScope.LocalMachine);
            var path = GetPath(id);
            // Writing to a .tmp sibling and then moving it over the target means a reader sees
            // either the old or the new file, never a half-written one; a leftover .tmp is
            // overwritten by the next store.
            var temporary = path + ".tmp";
            await File.WriteAllBytesAsync(temporary, protectedValue, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Clears the UTF-8 copy of the secret whether encryption and writing succeed or throw.
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    public async Task<string> RetrieveAsync(string id, CancellationToken cancellationToken = default)
    {
        ValidateId(id);
        // A missing file surfaces as FileNotFoundException. A file written for a different id
        // fails Unprotect with a CryptographicException, because its entropy differs.
        var protectedValue = await File.ReadAllBytesAsync(GetPath(id), cancellationToken).ConfigureAwait(false);
        var clear = ProtectedData.Unprotect(protectedValue, Entropy(id), DataProtectionScope.LocalMachine);
        try
        {
            return System.Text.Encoding.UTF8.GetString(clear);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    public Task DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        ValidateId(id);
        cancellationToken.ThrowIfCancellationRequested();
        File.Delete(GetPath(id));
        return Task.CompletedTask;
    }

    private string GetPath(string id)
    {
        return Path.Combine(_directory, id + ".credential");
    }

    private void EnsureSecureDirectory()
    {
        Directory.CreateDirectory(_directory);
        if (!OperatingSystem.IsWindows()) return;
        var security = new DirectorySecurity();
        void Add(WellKnownSidType sidType) =>
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sidType, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        // A new DirectorySecurity replaces the existing ACL, and this call turns off inheritance
        // from the parent and drops inherited rules. Only the allow rules added below then apply:
        // SYSTEM, Administrators and the current user.
        security.SetAccessRuleProtection(true, false);
        Add(WellKnownSidType.LocalSystemSid);
        Add(WellKnownSidType.BuiltinAdministratorsSid);
        var currentUser = WindowsIdentity.GetCurrent().User;
        if (currentUser is not null)
            security.AddAccessRule(new FileSystemAccessRule(currentUser, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(_directory).SetAccessControl(security);
    }

    /// <summary>
    /// SHA-256 of "BelviFen:" + id, always 32 bytes; it must stay identical or every stored secret
    /// stops decrypting.
    /// </summary>
    private static byte[] Entropy(string id) => SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("BelviFen:" + id));

    private static void ValidateId(string id)
    {
        // Allows only letters, digits, '-' and '_', so every path stays inside the directory as id
        // plus .credential. For example "token_1" passes, while "../x" or "a.b" throws
        // ArgumentException.
        if (string.IsNullOrWhiteSpace(id) || id.Any(c => !char.IsLetterOrDigit(c) && c is not '-' and not '_'))
            throw new ArgumentException("Nieprawidłowy identyfikator credential.", nameof(id));
    }
}
