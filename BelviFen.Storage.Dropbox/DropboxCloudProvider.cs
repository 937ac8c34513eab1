/*
 * Builds the Dropbox storage provider from a chunk store, a lease manager, a folder browser and an
 * authentication service, and advertises a fixed capability set. Its metrics are read from the
 * same chunk store. The constructor rejects any null dependency and ends with the lease
 * requirement check on Capabilities. The browser adapter turns Dropbox folder paths into provider
 * folders: each path serves as both the opaque id and the display path, and the parent id is the
 * path cut at its last slash.
 */
using BelviFen.Cloud;
using BelviFen.Leasing;

namespace BelviFen.Storage.Dropbox;

public sealed class DropboxCloudProvider : ICloudProvider
{
    public const string Id = "dropbox";

    public DropboxCloudProvider(
        DropboxChunkStore store,
        IRemoteLeaseManager leaseManager,
        IProviderBrowser browser,
        IProviderAuthentication authentication)
    {
        ObjectStore = store ?? throw new ArgumentNullException(nameof(store));
        LeaseManager = leaseManager ?? throw new ArgumentNullException(nameof(leaseManager));
        Browser = browser ?? throw new ArgumentNullException(nameof(browser));
        Authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
        // Metrics wraps the store instance passed in, so every snapshot comes from the chunk store
        // this provider exposes as ObjectStore.
        Metrics = new DropboxProviderMetrics(store);
        // Capabilities is set by its property initializer before the constructor body runs, so
        // this check sees the flag set declared below.
        Capabilities.RequireSafeReadWriteLease();
    }

    public string ProviderId => Id;
    public string DisplayName => "Dropbox";
    public ProviderCapabilities Capabilities { get; } = new(
        ProviderCapability.VersionHistory |
        ProviderCapability.ConditionalCreate |
        ProviderCapability.ConditionalUpdate |
        ProviderCapability.RevisionMatch |
        ProviderCapability.OAuth |
        ProviderCapability.RefreshTokens |
        ProviderCapability.FolderBrowser |
        ProviderCapability.DeleteByVersion |
        ProviderCapability.ServerSideHash);

    public BelviFen.Storage.Chunk.IChunkStore ObjectStore { get; }
    public IRemoteLeaseManager LeaseManager { get; }
    public IProviderBrowser Browser { get; }
    public IProviderAuthentication Authentication { get; }
    public IProviderMetrics Metrics { get; }
    /// <summary>
    /// Only the chunk store is disposed here; the lease manager, browser and authentication objects
    /// are left to their owners.
    /// </summary>
    public ValueTask DisposeAsync() => ObjectStore.DisposeAsync();

    private sealed class DropboxProviderMetrics(DropboxChunkStore store) : IProviderMetrics
    {
        public ProviderMetricsSnapshot Snapshot() => store.GetMetricsSnapshot();
    }
}

public sealed class DropboxProviderBrowser(DropboxFolderClient client) : IProviderBrowser
{
    public async ValueTask<IReadOnlyList<ProviderFolder>> ListFoldersAsync(string? opaqueParentId, CancellationToken cancellationToken = default)
    {
        // A null parent becomes an empty string, which the folder client's Normalize maps to the
        // Dropbox root.
        var folders = await client.ListFoldersAsync(opaqueParentId ?? string.Empty, cancellationToken).ConfigureAwait(false);
        // The path is passed as both the opaque id and the path, so a returned id can be fed
        // straight back as a parent id.
        return folders.Select(folder => new ProviderFolder(folder.Path, folder.Name, folder.Path, GetParent(folder.Path))).ToArray();
    }

    public async ValueTask<ProviderFolder> CreateFolderAsync(string? opaqueParentId, string name, CancellationToken cancellationToken = default)
    {
        var folder = await client.CreateFolderAsync(opaqueParentId ?? string.Empty, name, cancellationToken).ConfigureAwait(false);
        return new ProviderFolder(folder.Path, folder.Name, folder.Path, GetParent(folder.Path));
    }

    private static string? GetParent(string path)
    {
        var trimmed = path.TrimEnd('/');
        var separator = trimmed.LastIndexOf('/');
        // Example: "/a/b/" trims to "/a/b", the last slash is at index 2, and the result is "/a".
        // For "/a" the slash is at index 0, so the result is null and top-level folders have no
        // parent id.
        return separator > 0 ? trimmed[..separator] : null;
    }
}
