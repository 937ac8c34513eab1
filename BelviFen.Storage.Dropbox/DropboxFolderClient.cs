/*
 * Wraps a Dropbox SDK client to test a connection, list and create folders, and revoke the token.
 * Incoming paths are normalized to a leading-slash form with backslashes converted. The root is
 * passed to the SDK as an empty string. Authentication failures from the SDK are rethrown as
 * ChunkStoreAuthenticationException carrying the same reconnect message. Each cancellation token
 * is checked only before work starts and is not passed to the SDK calls.
 */
using BelviFen.Storage.Chunk;
using Dropbox.Api;
using Dropbox.Api.Files;
using Dropbox.Api.Users;
using AuthException = Dropbox.Api.AuthException;

namespace BelviFen.Storage.Dropbox;

public sealed record DropboxFolder(string Name, string Path);

/// <summary>Same-process Dropbox folder wrapper. It is deliberately not a provider browser.</summary>
public sealed class DropboxFolderClient : IAsyncDisposable
{
    private readonly DropboxClient _client;

    /// <summary>
    /// A raw token is wrapped as a developer credential, and construction continues through the
    /// credential overload.
    /// </summary>
    public DropboxFolderClient(string token, TimeSpan? timeout = null) : this(DropboxStoredCredential.Developer(token), timeout) { }

    public DropboxFolderClient(DropboxStoredCredential credential, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(credential);
        // Without an explicit timeout, SDK requests use 30 seconds.
        _client = DropboxClientFactory.Create(credential, "BelviFen/1.0", timeout ?? TimeSpan.FromSeconds(30), false);
    }

    public async Task<string> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A fresh GUID in the file name keeps concurrent connection tests from overwriting each
        // other's probe file at the Dropbox root.
        var temporaryPath = $"/.belvifen-connection-test-{Guid.NewGuid():N}.tmp";
        var uploaded = false;
        try
        {
            var account = await _client.Users.GetCurrentAccountAsync().ConfigureAwait(false);
            // A zero-byte upload followed by a download tests write and read access in addition to
            // the account lookup.
            using var content = new MemoryStream([], writable: false);
            await _client.Files.UploadAsync(
                temporaryPath,
                WriteMode.Overwrite.Instance,
                body: content,
                autorename: false,
                clientModified: null,
                mute: true).ConfigureAwait(false);
            // This is set only after the upload succeeds, so the finally block tries to delete
            // only a file that was created.
            uploaded = true;
            using var response = await _client.Files.DownloadAsync(temporaryPath).ConfigureAwait(false);
            // The downloaded bytes are discarded; the call only has to complete without throwing.
            await response.GetContentAsByteArrayAsync().ConfigureAwait(false);
            return account.Name.DisplayName;
        }
        catch (AuthException ex)
        {
            throw new ChunkStoreAuthenticationException("Autoryzacja Dropbox wygasła, została cofnięta albo nie ma wymaganych uprawnień. Połącz konto ponownie.", ex);
        }
        finally
        {
            if (uploaded)
            {
                try { await _client.Files.DeleteV2Async(temporaryPath).ConfigureAwait(false); }
                catch { /* Cleanup must not hide the result. */ }
            }
        }
    }

    public async Task<IReadOnlyList<DropboxFolder>> ListFoldersAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var normalized = Normalize(path, allowRoot: true);
            var result = await _client.Files.ListFolderAsync(normalized, recursive: false, includeMediaInfo: false,
                includeDeleted: false, includeHasExplicitSharedMembers: false, includeMountedFolders: true).ConfigureAwait(false);
            var entries = new List<DropboxFolder>();
            while (true)
            {
                entries.AddRange(result.Entries.Where(entry => entry.IsFolder).Select(entry => new DropboxFolder(entry.Name, entry.PathDisplay)));
                // Pages are read through the cursor until HasMore is false. Sorting by name with a
                // case-insensitive ordinal comparison happens once, after all pages are collected.
                if (!result.HasMore) return entries.OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ToArray();
                result = await _client.Files.ListFolderContinueAsync(result.Cursor).ConfigureAwait(false);
            }
        }
        catch (AuthException ex) { throw MissingScopes(ex); }
    }

    public async Task<DropboxFolder> CreateFolderAsync(string parentPath, string name, CancellationToken cancellationToken = default)
    {
        // Rejects empty, whitespace, separator-containing and dot names before any network call.
        // The name is trimmed only when the path is built, so " x " creates "x".
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(['/', '\\']) >= 0 || name is "." or "..") throw new ArgumentException("Nieprawidłowa nazwa katalogu.", nameof(name));
        cancellationToken.ThrowIfCancellationRequested();
        // The root maps to "", so the new path is "/name". Example: "Docs\Sub" becomes
        // "/Docs/Sub", which gives "/Docs/Sub/name".
        var parent = Normalize(parentPath, allowRoot: true).TrimEnd('/');
        try
        {
            // With autorename off, an existing name makes the call fail instead of creating a
            // renamed copy.
            var result = await _client.Files.CreateFolderV2Async(parent + "/" + name.Trim(), autorename: false).ConfigureAwait(false);
            return new DropboxFolder(result.Metadata.Name, result.Metadata.PathDisplay);
        }
        catch (AuthException ex) { throw MissingScopes(ex); }
    }

    public async Task RevokeAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try { await _client.Auth.TokenRevokeAsync().ConfigureAwait(false); }
        catch (AuthException ex) { throw MissingScopes(ex); }
    }

    public ValueTask DisposeAsync() { _client.Dispose(); return ValueTask.CompletedTask; }

    private static string Normalize(string path, bool allowRoot)
    {
        // Example: "\a\b\" becomes "a/b" and then "/a/b". A null or empty path gives "/".
        var normalized = ("/" + (path ?? string.Empty).Replace('\\', '/').Trim('/'));
        // With allowRoot false, "/" falls through and is returned as "/".
        if (normalized == "/" && allowRoot) return string.Empty;
        // Any "." or ".." segment is refused, so a path cannot step above its stated folder.
        if (normalized.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(segment => segment == "." || segment == ".."))
            throw new ArgumentException("Ścieżka zawiera niedozwolony segment.", nameof(path));
        return normalized;
    }

    private static ChunkStoreAuthenticationException MissingScopes(AuthException ex)
        => new("Autoryzacja Dropbox wygasła, została cofnięta albo nie ma wymaganych uprawnień. Połącz konto ponownie.", ex);
}
