/*
 * Builds the OneDrive provider by wiring one credential and root id into an object store, a folder
 * browser, an authentication reporter, a lease manager that rejects every call, and a recovery
 * copier. Metrics come from the object store. The recovery copier gets its own HTTP client and its
 * own token provider with no persist callback. Disposal releases the recovery client, then the
 * browser, then the store.
 */
using BelviFen.Cloud;
using BelviFen.Leasing;
using BelviFen.Storage.Chunk;

namespace BelviFen.Storage.OneDrive;

/// <summary>Adapter OneDrive Personal. Lease portable jest niedostępny, aby nie fałszować bezpieczeństwa.</summary>
public sealed class OneDriveCloudProvider:ICloudProvider,IAsyncDisposable
{
    public const string Id="onedrive";
    private readonly OneDriveVersionedObjectStore _store;
    private readonly OneDriveProviderBrowser _browser;
    private readonly HttpClient _recoveryHttp=new(){Timeout=TimeSpan.FromSeconds(100)};
    public string ProviderId=>Id;
    public string DisplayName=>"Microsoft OneDrive";
    public ProviderCapabilities Capabilities{get;}=new(
        ProviderCapability.FolderBrowser|ProviderCapability.OAuth|ProviderCapability.RefreshTokens|
        ProviderCapability.ServerSideTreeCopy|ProviderCapability.InstallationBoundOwnership|ProviderCapability.RecoveryFork);
    public IChunkStore ObjectStore{get;}
    public IRemoteLeaseManager LeaseManager{get;}
    public IProviderBrowser Browser{get;}
    public IProviderAuthentication Authentication{get;}
    public IProviderMetrics Metrics{get;}
    public IProviderRecoveryCopy RecoveryCopy{get;}
    public OneDriveCloudProvider(OneDriveStoredCredential credential,string rootOpaqueId,Action<string>? log=null)
    {
        _store=new OneDriveVersionedObjectStore(credential,rootOpaqueId,log);
        ObjectStore=_store;
        Browser=_browser=new OneDriveProviderBrowser(credential,log:log);
        Authentication=new OneDriveProviderAuthentication(credential);
        // Remote leasing is refused, which matches the installation-bound ownership flag in the
        // capabilities.
        LeaseManager=UnsupportedOneDriveLeaseManager.Instance;
        Metrics=_store.Metrics;
        // This token provider is separate from the browser's, so each one caches and refreshes
        // tokens on its own.
        var tokens=new OneDriveAccessTokenProvider(credential);
        RecoveryCopy=new OneDriveRecoveryCopy(_recoveryHttp,tokens.GetAsync,log);
    }
    /// <summary>
    /// RecoveryCopy must not be used after this, because its HTTP client is disposed here.
    /// </summary>
    public async ValueTask DisposeAsync(){_recoveryHttp.Dispose();await _browser.DisposeAsync().ConfigureAwait(false);await _store.DisposeAsync().ConfigureAwait(false);}
}
