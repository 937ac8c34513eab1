/*
 * Routes each named management request, given as an operation string with a JSON payload, to a
 * handler that reads and writes disk and provider configuration, stored credentials, live mount
 * status and the progress registry. Short requests are awaited and their result returned directly.
 * Long scan, repair and export jobs are registered with the progress registry and started on the
 * thread pool; the caller gets a handle back at once and later polls or cancels it by id. Recovery
 * analysis and export are refused unless the disk is unmounted. Dropbox reconfiguration snapshots
 * provider and disk configuration first, so a failed connection test can put both back.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using BelviFen.Management;
using BelviFen.Recovery;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.Dropbox;
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;
namespace BelviFen.Service;

public sealed partial class ManagementDispatcher
{
    /// <summary>
    /// Dependencies supplied through the constructor; the dispatcher holds no state of its own
    /// besides _recoveryForks.
    /// </summary>
    private readonly IDiskConfigurationStore configurations; private readonly IProviderConfigurationStore providers; private readonly ICredentialVault credentials;
    private readonly IDiskTargetRuntime runtime; private readonly DiskLifecycleCoordinator lifecycle; private readonly OperationProgressRegistry operations; private readonly RecoveryCacheArchiver recoveryCache; private readonly RecoveryService recovery;
    private readonly DropboxOAuthCoordinator dropboxOAuth; private readonly OneDriveOAuthCoordinator oneDriveOAuth; private readonly GoogleDriveOAuthCoordinator googleDriveOAuth;
    private readonly BelviFen.Leasing.InstallationIdentityStore installationIdentity; private readonly BelviFen.Licensing.Client.LicenseCoordinator licensing; private readonly ProviderAvailabilityOptions providerAvailability; private readonly RollingFileLog log;
    /// <summary>
    /// Pending recovery forks keyed by Guid; a ConcurrentDictionary lets concurrent dispatch calls
    /// add and read entries without an explicit lock.
    /// </summary>
    private readonly ConcurrentDictionary<Guid,PendingRecoveryFork> _recoveryForks = new();
    /// <summary>
    /// Stores each dependency as given, without null checks.
    /// </summary>
    public ManagementDispatcher(IDiskConfigurationStore configurations,IProviderConfigurationStore providers,ICredentialVault credentials,
        IDiskTargetRuntime runtime,DiskLifecycleCoordinator lifecycle,OperationProgressRegistry operations,RecoveryCacheArchiver recoveryCache,
        RecoveryService recovery,DropboxOAuthCoordinator dropboxOAuth,OneDriveOAuthCoordinator oneDriveOAuth,GoogleDriveOAuthCoordinator googleDriveOAuth,
        BelviFen.Leasing.InstallationIdentityStore installationIdentity,BelviFen.Licensing.Client.LicenseCoordinator licensing,ProviderAvailabilityOptions providerAvailability,RollingFileLog log)
    {this.configurations=configurations;this.providers=providers;this.credentials=credentials;this.runtime=runtime;this.lifecycle=lifecycle;this.operations=operations;this.recoveryCache=recoveryCache;this.recovery=recovery;this.dropboxOAuth=dropboxOAuth;this.oneDriveOAuth=oneDriveOAuth;this.googleDriveOAuth=googleDriveOAuth;this.installationIdentity=installationIdentity;this.licensing=licensing;this.providerAvailability=providerAvailability;this.log=log;}
    /// <summary>
    /// Maps the operation name to a handler and deserializes the payload into that handler's
    /// request type using the shared Json options. Begin* entries and the progress calls return
    /// without awaiting; every other entry awaits its handler. The API version string falls back to
    /// "unknown" when the assembly has no version. Any name not listed throws
    /// InvalidOperationException naming the operation, so a new operation needs its own arm here.
    /// </summary>
    public async Task<object?> DispatchAsync(string operation,JsonElement payload,CancellationToken ct) => operation switch
    {
        "GetManagementApiInfo"=>new ManagementApiInfo(ManagementProtocol.CurrentVersion,typeof(ManagementDispatcher).Assembly.GetName().Version?.ToString()??"unknown"),
        "GetLicenseStatus"=>await GetLicenseStatusAsync(ct),
        "RefreshLicense"=>await RefreshLicenseAsync(ct),
        "BeginLicenseDeviceAuthorization"=>await BeginLicenseDeviceAuthorizationAsync(ct),
        "PollLicenseDeviceAuthorization"=>await PollLicenseDeviceAuthorizationAsync(JsonSerializer.Deserialize<PollLicenseDeviceAuthorizationRequest>(payload,Json)!,ct),
        "ActivateLicense"=>await ActivateLicenseAsync(JsonSerializer.Deserialize<ActivateLicenseRequest>(payload,Json)!,ct),
        "DeactivateLicense"=>await DeactivateLicenseAsync(ct),
        "ListDisks"=>await ListDisksAsync(ct),
        "ListProviders"=>await ListProvidersAsync(ct),
        "BeginDropboxOAuth"=>await BeginDropboxOAuthAsync(JsonSerializer.Deserialize<BeginDropboxOAuthRequest>(payload,Json)!,ct),
        "CompleteDropboxOAuth"=>await CompleteDropboxOAuthAsync(JsonSerializer.Deserialize<CompleteDropboxOAuthRequest>(payload,Json)!,ct),
        "BeginOneDriveOAuth"=>BeginOneDriveOAuth(),
        "CompleteOneDriveOAuth"=>await CompleteOneDriveOAuthAsync(JsonSerializer.Deserialize<CompleteOneDriveOAuthRequest>(payload,Json)!,ct),
        "TestConfiguredOneDrive"=>await TestConfiguredOneDriveAsync(ct),
        "RemoveOneDriveConfiguration"=>await RemoveOneDriveConfigurationAsync(ct),
        "BeginGoogleDriveOAuth"=>BeginGoogleDriveOAuth(),
        "CompleteGoogleDriveOAuth"=>await CompleteGoogleDriveOAuthAsync(JsonSerializer.Deserialize<CompleteGoogleDriveOAuthRequest>(payload,Json)!,ct),
        "TestConfiguredGoogleDrive"=>await TestConfiguredGoogleDriveAsync(ct),
        "RemoveGoogleDriveConfiguration"=>await RemoveGoogleDriveConfigurationAsync(ct),
        "ConfigureDropbox"=>await ConfigureDropboxAsync(JsonSerializer.Deserialize<ConfigureDropboxRequest>(payload,Json)!,ct),
        "TestConfiguredDropbox"=>await TestConfiguredDropboxAsync(ct),"RemoveDropboxConfiguration"=>await RemoveDropboxConfigurationAsync(ct),
        "StoreDropboxCredential"=>await StoreCredentialAsync(JsonSerializer.Deserialize<SecretRequest>(payload,Json)!,ct),
        "UpdateDropboxCredential"=>await UpdateCredentialAsync(JsonSerializer.Deserialize<UpdateCredentialRequest>(payload,Json)!,ct),
        "TestDropbox"=>await TestDropboxAsync(JsonSerializer.Deserialize<CredentialRequest>(payload,Json)!,ct),
        "ListDropboxFolders"=>await ListDropboxFoldersAsync(JsonSerializer.Deserialize<FolderRequest>(payload,Json)!,ct),
        "CreateDropboxFolder"=>await CreateDropboxFolderAsync(JsonSerializer.Deserialize<CreateFolderRequest>(payload,Json)!,ct),
        "ListOneDriveFolders"=>await ListOneDriveFoldersAsync(JsonSerializer.Deserialize<FolderRequest>(payload,Json)!,ct),
        "CreateOneDriveFolder"=>await CreateOneDriveFolderAsync(JsonSerializer.Deserialize<CreateFolderRequest>(payload,Json)!,ct),
        "ListGoogleDriveFolders"=>await ListGoogleDriveFoldersAsync(JsonSerializer.Deserialize<FolderRequest>(payload,Json)!,ct),
        "CreateGoogleDriveFolder"=>await CreateGoogleDriveFolderAsync(JsonSerializer.Deserialize<CreateFolderRequest>(payload,Json)!,ct),
        "InspectFolder"=>await InspectFolderAsync(JsonSerializer.Deserialize<InspectRequest>(payload,Json)!,ct),
        "CreateDisk"=>await CreateDiskAsync(JsonSerializer.Deserialize<CreateDiskRequest>(payload,Json)!,ct),"AttachDisk"=>await AttachDiskAsync(JsonSerializer.Deserialize<AttachDiskRequest>(payload,Json)!,ct),
        "PrepareRecoveryFork"=>await PrepareRecoveryForkAsync(JsonSerializer.Deserialize<PrepareRecoveryForkRequest>(payload,Json)!,ct),
        "BeginRecoveryFork"=>BeginRecoveryFork(JsonSerializer.Deserialize<BeginRecoveryForkRequest>(payload,Json)!),
        "ResumeNewDiskSetup"=>await ResumeNewDiskSetupAsync(JsonSerializer.Deserialize<DiskIdRequest>(payload,Json)!,ct),"Mount"=>await MountAsync(JsonSerializer.Deserialize<DiskIdRequest>(payload,Json)!,ct),
        "Unmount"=>await UnmountAsync(JsonSerializer.Deserialize<UnmountRequest>(payload,Json)!,ct),"BeginMount"=>BeginMount(JsonSerializer.Deserialize<DiskIdRequest>(payload,Json)!),"BeginUnmount"=>BeginUnmount(JsonSerializer.Deserialize<UnmountRequest>(payload,Json)!),
        "BeginIntegrityScan"=>BeginIntegrityScan(JsonSerializer.Deserialize<IntegrityScanRequest>(payload,Json)!),"BeginRecoveryScan"=>BeginRecoveryScan(JsonSerializer.Deserialize<IntegrityScanRequest>(payload,Json)!),"AnalyzeRepair"=>await AnalyzeRepairAsync(JsonSerializer.Deserialize<AnalyzeRepairRequest>(payload,Json)!,ct),
        "BeginRepair"=>BeginRepair(JsonSerializer.Deserialize<ExecuteRepairRequest>(payload,Json)!),"BeginExportVhdx"=>BeginExport(JsonSerializer.Deserialize<ExportVhdxRequest>(payload,Json)!),
        "GetOperationProgress"=>operations.Get(JsonSerializer.Deserialize<OperationIdRequest>(payload,Json)!.OperationId),"CancelOperation"=>operations.Cancel(JsonSerializer.Deserialize<OperationIdRequest>(payload,Json)!.OperationId),
        "UpdateDisk"=>await UpdateDiskAsync(JsonSerializer.Deserialize<UpdateDiskRequest>(payload,Json)!,ct),
        "DeleteDiskConfiguration"=>await DeleteDiskConfigurationAsync(JsonSerializer.Deserialize<DiskIdRequest>(payload,Json)!,ct),
        "ArchiveRecoveryCache"=>await ArchiveRecoveryCacheAsync(JsonSerializer.Deserialize<ArchiveRecoveryCacheRequest>(payload,Json)!,ct),
        "GetDiagnostics"=>await GetDiagnosticsAsync(ct),"GetLogsPath"=>log.DirectoryPath,_=>throw new InvalidOperationException($"Nieznana operacja management: {operation}.")};

    private ManagementOperationProgress BeginRecoveryScan(IntegrityScanRequest request)
    {
        // RunIntegrityOperationAsync reports its stage by the label "Sprawdzanie chunków".
        var operation=operations.Begin(request.Mode==IntegrityScanMode.Full?"Pełna kontrola recovery":"Szybka kontrola recovery",
            request.DiskId,["Otwieranie bezpiecznej sesji recovery","Sprawdzanie chunków","Raport integralności"]);
        // Fire-and-forget: the caller gets the operation handle at once and polls
        // GetOperationProgress. The body turns every exception into Canceled or Failed on the
        // registry, because nothing awaits this task.
        _=Task.Run(()=>RunIntegrityOperationAsync(operation,request));
        // The handle is returned before the scan has done any work, so its stages may still be at
        // their start when the client first sees it.
        return operation;
    }
    /// <summary>
    /// Runs the disk through GetUnmountedDiskAsync before any recovery work, so a missing or
    /// mounted disk fails here. Unlike the Begin* calls, the analysis is awaited inline and its
    /// plan returned directly.
    /// </summary>
    private async Task<BelviFen.Recovery.RepairPlan> AnalyzeRepairAsync(AnalyzeRepairRequest request,CancellationToken ct)
        => await recovery.AnalyzeRepairAsync(await GetUnmountedDiskAsync(request.DiskId,ct).ConfigureAwait(false),ct).ConfigureAwait(false);
    private ManagementOperationProgress BeginRepair(ExecuteRepairRequest request)
    {
        // The three labels are the stages this repair reports, in order; the client shows progress
        // against them.
        var operation=operations.Begin("Bezpieczna naprawa",request.DiskId,["Walidacja planu i lease","Naprawa i read-back","Końcowa weryfikacja"]);
        // Same fire-and-forget pattern as BeginRecoveryScan: the caller polls GetOperationProgress
        // with the returned handle.
        _=Task.Run(()=>RunRepairOperationAsync(operation,request));
        return operation;
    }
    private ManagementOperationProgress BeginExport(ExportVhdxRequest request)
    {
        // Export reports three stages: an integrity preflight, VHDX creation, then verification of
        // the result.
        var operation=operations.Begin("Eksport do VHDX",request.DiskId,["Preflight integralności","Tworzenie dynamicznego VHDX","Weryfikacja eksportu"]);
        _=Task.Run(()=>RunExportOperationAsync(operation,request));
        return operation;
    }
    /// <summary>
    /// Finds the disk's configuration and requires the runtime to report it as Unmounted. For
    /// example, a disk whose status is anything other than DiskMountState.Unmounted is rejected,
    /// even if it is part way through unmounting.
    /// </summary>
    private async Task<DiskConfiguration> GetUnmountedDiskAsync(Guid diskId,CancellationToken ct)
    {
        // SingleOrDefault throws if two configurations share the id; no match becomes
        // KeyNotFoundException.
        var configuration=(await configurations.LoadAsync(ct).ConfigureAwait(false)).SingleOrDefault(item=>item.DiskId==diskId)
            ??throw new KeyNotFoundException("Nie znaleziono konfiguracji dysku.");
        // The configuration is checked before the mount state, so an unknown disk id reports "not
        // found" rather than a mount error.
        if(runtime.GetStatus(diskId).MountState!=DiskMountState.Unmounted)
            throw new InvalidOperationException("Recovery i eksport VHDX wymagają odłączonego dysku BelviFen.");
        return configuration;
    }

    /// <summary>
    /// Pairs each stored configuration with its live runtime status at the moment of the call.
    /// ToArray materializes the list, so each status is read once; an empty store gives an empty
    /// array.
    /// </summary>
    private async Task<IReadOnlyList<ManagementDiskView>> ListDisksAsync(CancellationToken ct)
        =>(await configurations.LoadAsync(ct).ConfigureAwait(false)).Select(disk=>new ManagementDiskView(disk,runtime.GetStatus(disk.DiskId))).ToArray();
    private async Task<IReadOnlyList<CloudProviderView>> ListProvidersAsync(CancellationToken ct)
    {
        // Migration runs before the load, so the list read next includes whatever it writes.
        await EnsureProviderMigrationAsync(ct).ConfigureAwait(false);
        var values=await providers.LoadAsync(ct).ConfigureAwait(false);
        // SingleOrDefault throws if the store holds two entries for the same provider; every
        // provider-writing path in this class replaces the entry rather than adding a second one.
        var dropbox=values.SingleOrDefault(item=>item.Provider==StorageProvider.Dropbox);
        var oneDrive=values.SingleOrDefault(item=>item.Provider==StorageProvider.OneDrive);
        var googleDrive=values.SingleOrDefault(item=>item.Provider==StorageProvider.GoogleDrive);
        var dropboxProduct=ProviderProductCatalog.Get(StorageProvider.Dropbox);
        var oneDriveProduct=ProviderProductCatalog.Get(StorageProvider.OneDrive);
        var googleDriveProduct=ProviderProductCatalog.Get(StorageProvider.GoogleDrive);
        var localProduct=ProviderProductCatalog.Get(StorageProvider.Local);
        // Always returns four views in this fixed order: Dropbox, OneDrive, Google Drive, Local. A
        // provider with no stored entry is shown as not configured, with a null account and
        // credential. Dropbox defaults to OAuthPkce when unset, and its custom app key is exposed
        // only when UseCustomApp is true. OneDrive and Google Drive are fixed to OAuthPkce with no
        // custom app. For Google Drive, CanConfigure and ServerSideRecoveryImplemented both come
        // from the GoogleDriveDisksEnabled option rather than from the catalog. Local is always
        // reported as configured.
        return
        [
            new CloudProviderView(StorageProvider.Dropbox,dropbox is not null,dropbox is null?"Nie skonfigurowano":"Połączono",
                dropbox?.Account,dropbox?.CredentialId,dropbox?.AuthenticationKind??ProviderAuthenticationKind.OAuthPkce,dropbox?.UseCustomApp ?? false,
                dropbox?.UseCustomApp==true?dropbox.CustomAppKey:null,dropboxOAuth.DeveloperTokenEnabled,dropboxProduct.DisplayName,
                dropboxProduct.Status,dropboxProduct.MobilityPolicy,dropboxProduct.CanConfigure,dropboxProduct.ServerSideRecoveryImplemented,
                dropboxProduct.Advantages,dropboxProduct.Limitations,dropboxProduct.RecoveryPolicy),
            new CloudProviderView(StorageProvider.OneDrive,oneDrive is not null,oneDrive is null?"Nie skonfigurowano":"Połączono",
                oneDrive?.Account,oneDrive?.CredentialId,ProviderAuthenticationKind.OAuthPkce,false,null,false,oneDriveProduct.DisplayName,
                oneDriveProduct.Status,oneDriveProduct.MobilityPolicy,oneDriveProduct.CanConfigure,oneDriveProduct.ServerSideRecoveryImplemented,
                oneDriveProduct.Advantages,oneDriveProduct.Limitations,oneDriveProduct.RecoveryPolicy),
            new CloudProviderView(StorageProvider.GoogleDrive,googleDrive is not null,googleDrive is null?"Nie skonfigurowano":"Połączono",
                googleDrive?.Account,googleDrive?.CredentialId,ProviderAuthenticationKind.OAuthPkce,false,null,false,googleDriveProduct.DisplayName,
                googleDriveProduct.Status,googleDriveProduct.MobilityPolicy,providerAvailability.GoogleDriveDisksEnabled,providerAvailability.GoogleDriveDisksEnabled,
                googleDriveProduct.Advantages,googleDriveProduct.Limitations,googleDriveProduct.RecoveryPolicy),
            new CloudProviderView(StorageProvider.Local,true,"Dostępny","Lokalny storage testowy",null,ProviderAuthenticationKind.DeveloperAccessToken,false,null,false,
                localProduct.DisplayName,localProduct.Status,localProduct.MobilityPolicy,localProduct.CanConfigure,localProduct.ServerSideRecoveryImplemented,
                localProduct.Advantages,localProduct.Limitations,localProduct.RecoveryPolicy)
        ];
    }
    private static CloudProviderView ProductView(ProviderProductDescriptor product,string status)=>new(product.Provider,false,status,null,null,ProviderAuthenticationKind.DeveloperAccessToken,false,null,false,product.DisplayName,product.Status,product.MobilityPolicy,product.CanConfigure,product.ServerSideRecoveryImplemented,product.Advantages,product.Limitations,product.RecoveryPolicy);

    /// <summary>
    /// Connects Dropbox with a manually entered developer token, then rebinds Dropbox disks to the
    /// new credential.
    /// </summary>
    private async Task<CloudProviderView> ConfigureDropboxAsync(ConfigureDropboxRequest request,CancellationToken ct)
    {
        // Rejected before anything is loaded or written when developer tokens are disabled.
        if(!dropboxOAuth.DeveloperTokenEnabled)throw new InvalidOperationException("Ręczny access token jest wyłączony. Użyj „Połącz z Dropbox”.");
        // These snapshots are what the catch block restores if any later step fails.
        var previousProviders=(await providers.LoadAsync(ct).ConfigureAwait(false)).ToList();
        var previousDisks=(await configurations.LoadAsync(ct).ConfigureAwait(false)).ToList();
        // Called before the credential is stored, so if it throws, nothing has been written yet.
        EnsureDropboxDisksUnmounted(previousDisks);
        // A fresh id each time ("dropbox-provider-" followed by 32 hex digits, format "N" having
        // no hyphens), so the old credential stays intact until the new one has passed the
        // connection test.
        var credentialId="dropbox-provider-"+Guid.NewGuid().ToString("N");
        await credentials.StoreAsync(credentialId,BelviFen.Storage.Dropbox.DropboxStoredCredential.Developer(request.Token).Serialize(),ct).ConfigureAwait(false);
        try
        {
            // The client is disposed when the try block exits, whether it succeeds or throws.
            await using var client=await DropboxClientAsync(credentialId,ct);
            // The account returned by the live connection test becomes the stored account name; a
            // failed test falls into the catch.
            var account=await client.TestConnectionAsync(ct).ConfigureAwait(false);
            var updated=previousProviders.ToList();var old=previousProviders.SingleOrDefault(item=>item.Provider==StorageProvider.Dropbox);
            // RemoveAll followed by Add leaves exactly one Dropbox entry, which keeps the
            // SingleOrDefault lookups elsewhere from throwing.
            updated.RemoveAll(item=>item.Provider==StorageProvider.Dropbox);
            updated.Add(new ProviderConfiguration(StorageProvider.Dropbox,credentialId,account,DateTimeOffset.UtcNow));
            await providers.SaveAsync(updated,ct).ConfigureAwait(false);
            // Providers are saved first, then the disks are rebound; if the disk save fails, the
            // catch restores both snapshots.
            await configurations.SaveAsync(RebindDropboxDisks(previousDisks,credentialId),ct).ConfigureAwait(false);
            // The previous credential is deleted only when CredentialIsUsedByDiskAsync reports
            // that no disk still refers to it; otherwise it is kept.
            if(old is not null&&!await CredentialIsUsedByDiskAsync(old.CredentialId,ct).ConfigureAwait(false))
                await credentials.DeleteAsync(old.CredentialId,ct).ConfigureAwait(false);
            // The returned view is built from fixed values, not from ProviderProductCatalog, and
            // reports DeveloperAccessToken authentication.
            return new CloudProviderView(StorageProvider.Dropbox,true,"Połączono",account,credentialId,ProviderAuthenticationKind.DeveloperAccessToken,false,null,false,
                null,ProviderProductStatus.Available,ProviderMobilityPolicy.PortableExclusiveLease,true,false,null,null,null);
        }
        catch
        {
            // Restores the previous provider and disk configuration. The failed new credential is
            // then removed, so neither store points at a credential that is gone.
            await RestoreProviderBindingAsync(previousProviders,previousDisks).ConfigureAwait(false);
            // CancellationToken.None lets cleanup finish even when the failure was cancellation of
            // ct itself.
            await credentials.DeleteAsync(credentialId,CancellationToken.None).ConfigureAwait(false);
            // throw; rethrows the original exception with its stack trace.
            throw;
        }
    }
    /// <summary>
    /// Starts a Dropbox OAuth PKCE session and returns the authorization and redirect URIs that the
    /// client opens.
    /// </summary>
    private async Task<BeginDropboxOAuthResponse> BeginDropboxOAuthAsync(BeginDropboxOAuthRequest request,CancellationToken ct)
    {
        // A custom key counts only when UseCustomApp is set and the key is not blank; it is
        // trimmed. For example, UseCustomApp=true with " key1 " gives "key1", while
        // UseCustomApp=false with any key gives null.
        var normalizedCustomKey=request.UseCustomApp&&!string.IsNullOrWhiteSpace(request.CustomAppKey)?request.CustomAppKey.Trim():null;
        var current=(await providers.LoadAsync(ct).ConfigureAwait(false)).SingleOrDefault(item=>item.Provider==StorageProvider.Dropbox);
        EnsureDropboxDisksUnmounted(await configurations.LoadAsync(ct).ConfigureAwait(false));
        // With Dropbox already connected, only the same official or custom app configuration may
        // re-authorize; switching apps means disconnecting first. With no stored Dropbox entry,
        // any choice is allowed.
        if(current is not null&&!DropboxAppKeyPolicy.IsSameConfiguration(current.UseCustomApp,current.CustomAppKey,request.UseCustomApp,normalizedCustomKey))
            throw new InvalidOperationException("Zmiana aplikacji Dropbox wymaga ponownej autoryzacji. Najpierw rozłącz bieżące konto Dropbox.");
        // The normalized key is passed on, so surrounding whitespace never reaches the OAuth
        // session.
        var start=dropboxOAuth.Begin(request.UseCustomApp,normalizedCustomKey);
        // Only the first eight characters of the session id are logged, and the slice requires the
        // id to be at least that long.
        log.Write($"Dropbox OAuth PKCE started session={start.SessionId[..8]} redirect={start.RedirectUri} " +
            $"app={(request.UseCustomApp?"custom":"official")}");
        // URIs are sent to the client as strings; the full session id goes back so it can be used
        // to complete the flow.
        return new BeginDropboxOAuthResponse(start.SessionId,start.AuthorizationUri.ToString(),start.RedirectUri.ToString(),start.ExpiresUtc);
    }
}
