/*
 * Handles management requests that change disks, credentials and licensing: swapping a Dropbox
 * developer token, browsing and creating folders on Dropbox, OneDrive and Google Drive, creating
 * and attaching disks, preparing and starting a recovery fork, starting mount and unmount
 * operations, and license calls. Most handlers resolve a credential id, open a client, browser or
 * store with await using so it is disposed when the handler ends, and read or rewrite the full
 * disk list through the shared configurations store. Mount, unmount and recovery fork register a
 * tracked operation through operations.Begin, run the work on the thread pool and return the
 * progress object at once. A recovery fork needs two calls in order: PrepareRecoveryForkAsync
 * stores a pending plan in _recoveryForks under its transaction id, and BeginRecoveryFork looks
 * that plan up.
 */
using BelviFen.Leasing;
using BelviFen.Management;
using BelviFen.Recovery;
using BelviFen.Storage.Cache;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.Dropbox;
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;
using BelviFen.Target;

namespace BelviFen.Service;

public sealed partial class ManagementDispatcher
{
    /// <summary>
    /// Replaces the credential of one unmounted Dropbox disk with a developer token and returns the
    /// account string from the connection test. The order matters: store the new credential, test
    /// it, save the configuration, then delete the old entry. An exception before the return
    /// removes the new entry, so the saved configuration keeps its previous credential.
    /// </summary>
    private async Task<string> UpdateCredentialAsync(UpdateCredentialRequest request, CancellationToken ct)
    {
        // Manual tokens are refused unless the Dropbox OAuth settings enable developer tokens.
        if (!dropboxOAuth.DeveloperTokenEnabled)
            throw new InvalidOperationException("Ręczny access token jest dostępny wyłącznie w trybie developerskim.");

        var existing = await configurations.LoadAsync(ct).ConfigureAwait(false);
        var all = existing.ToList();
        // FindIndex returns -1 when no disk matches. The index is kept so the updated record can
        // replace the original in place.
        var index = all.FindIndex(item => item.DiskId == request.DiskId);
        if (index < 0) throw new KeyNotFoundException("Nie znaleziono konfiguracji dysku.");
        var disk = all[index];
        if (disk.Provider != StorageProvider.Dropbox)
            throw new InvalidOperationException("Wybrany dysk nie używa Dropbox.");
        // Any mount state other than Unmounted refuses the change.
        if (runtime.GetStatus(disk.DiskId).MountState != DiskMountState.Unmounted)
            throw new InvalidOperationException("Przed zmianą tokenu odłącz dysk.");

        // The "N" format gives 32 hex digits without hyphens. Using a fresh id means the old entry
        // is never overwritten and stays available until the new one is proven.
        var newCredentialId = "dropbox-" + Guid.NewGuid().ToString("N");
        await credentials.StoreAsync(newCredentialId, DropboxStoredCredential.Developer(request.Token).Serialize(), ct)
            .ConfigureAwait(false);
        try
        {
            // A rejected token fails here or in the test below and falls into the catch, before
            // the configuration is touched.
            await using var client = await DropboxClientAsync(newCredentialId, ct);
            var account = await client.TestConnectionAsync(ct).ConfigureAwait(false);
            // Read before the save: nothing after it may throw into the rollback below.
            var providerEntries = await providers.LoadAsync(ct).ConfigureAwait(false);
            var oldId = disk.CredentialId;
            // The with expression builds a copy that differs only in CredentialId. The change
            // lives in the in-memory list until SaveAsync writes the whole list.
            all[index] = disk with { CredentialId = newCredentialId };
            await configurations.SaveAsync(all, ct).ConfigureAwait(false);
            // The old credential is deleted only when no other disk and no provider entry still
            // refers to it; credentials can be shared between disk configurations and the account.
            if (!string.IsNullOrWhiteSpace(oldId) && !all.Any(item => item.DiskId != disk.DiskId
                 && string.Equals(item.CredentialId, oldId, StringComparison.Ordinal))
                 && !providerEntries.Any(item => string.Equals(item.CredentialId, oldId, StringComparison.Ordinal)))
            {
                // A failed or cancelled delete of the old entry is ignored because the disk already
                // uses the new credential; only an orphaned vault entry remains.
                try { await credentials.DeleteAsync(oldId, ct).ConfigureAwait(false); }
                catch { }
            }
            return account;
        }
        catch
        {
            // CancellationToken.None lets the cleanup run even when ct is already cancelled. The
            // bare throw then rethrows the original exception.
            await credentials.DeleteAsync(newCredentialId, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Uses the request's credential id as given, without the ResolveCredentialAsync lookup the
    /// folder handlers perform.
    /// </summary>
    private async Task<string> TestDropboxAsync(CredentialRequest request, CancellationToken ct)
    {
        await using var client = await DropboxClientAsync(request.CredentialId, ct);
        return await client.TestConnectionAsync(ct).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<DropboxFolderView>> ListDropboxFoldersAsync(FolderRequest request, CancellationToken ct)
    {
        // A null result from ResolveCredentialAsync becomes an InvalidDataException. Unlike the
        // OneDrive and Google Drive handlers, the path is passed on unchanged, blank or not.
        var credentialId = (await ResolveCredentialAsync(StorageProvider.Dropbox, request.CredentialId, ct).ConfigureAwait(false))
            ?? throw new InvalidDataException("Brak credential Dropbox.");
        await using var client = await DropboxClientAsync(credentialId, ct);
        var folders = await client.ListFoldersAsync(request.Path, ct).ConfigureAwait(false);
        // ToArray materialises the projection while the client is still open, before it is
        // disposed at method exit.
        return folders.Select(folder => new DropboxFolderView(folder.Name, folder.Path)).ToArray();
    }

    private async Task<DropboxFolderView> CreateDropboxFolderAsync(CreateFolderRequest request, CancellationToken ct)
    {
        var credentialId = (await ResolveCredentialAsync(StorageProvider.Dropbox, request.CredentialId, ct).ConfigureAwait(false))
            ?? throw new InvalidDataException("Brak credential Dropbox.");
        await using var client = await DropboxClientAsync(credentialId, ct);
        var created = await client.CreateFolderAsync(request.ParentPath, request.Name, ct).ConfigureAwait(false);
        return new DropboxFolderView(created.Name, created.Path);
    }

    /// <summary>
    /// Reuses DropboxFolderView with four values: name, opaque id, display path and parent opaque
    /// id. A blank or whitespace path is passed to the browser as null rather than as an empty
    /// string.
    /// </summary>
    private async Task<IReadOnlyList<DropboxFolderView>> ListOneDriveFoldersAsync(FolderRequest request, CancellationToken ct)
    {
        var credentialId = await ResolveCredentialAsync(StorageProvider.OneDrive, request.CredentialId, ct)
            .ConfigureAwait(false) ?? throw new InvalidDataException("Brak credential OneDrive.");
        var credential = await OneDriveCredentialAsync(credentialId, ct).ConfigureAwait(false);
        // The persistCredential callback saves any updated credential the browser reports under
        // the same credentialId, so later requests load the current one.
        await using var browser = new OneDriveProviderBrowser(credential,
            log: log.Write,
            persistCredential: (updated, token) => PersistOneDriveCredentialAsync(credentialId, updated, token));
        var folders = await browser.ListFoldersAsync(string.IsNullOrWhiteSpace(request.Path) ? null : request.Path, ct)
            .ConfigureAwait(false);
        return folders.Select(folder => new DropboxFolderView(
            folder.Name, folder.OpaqueId, folder.DisplayPath, folder.ParentOpaqueId)).ToArray();
    }

    private async Task<DropboxFolderView> CreateOneDriveFolderAsync(CreateFolderRequest request, CancellationToken ct)
    {
        var credentialId = await ResolveCredentialAsync(StorageProvider.OneDrive, request.CredentialId, ct)
            .ConfigureAwait(false) ?? throw new InvalidDataException("Brak credential OneDrive.");
        var credential = await OneDriveCredentialAsync(credentialId, ct).ConfigureAwait(false);
        await using var browser = new OneDriveProviderBrowser(credential,
            log: log.Write,
            persistCredential: (updated, token) => PersistOneDriveCredentialAsync(credentialId, updated, token));
        // As with listing, a blank parent path is passed as null.
        var folder = await browser.CreateFolderAsync(string.IsNullOrWhiteSpace(request.ParentPath) ? null : request.ParentPath,
                request.Name, ct).ConfigureAwait(false);
        return new DropboxFolderView(folder.Name, folder.OpaqueId, folder.DisplayPath, folder.ParentOpaqueId);
    }

    private async Task<IReadOnlyList<DropboxFolderView>> ListGoogleDriveFoldersAsync(FolderRequest request, CancellationToken ct)
    {
        var credentialId = await ResolveCredentialAsync(StorageProvider.GoogleDrive, request.CredentialId, ct)
            .ConfigureAwait(false) ?? throw new InvalidDataException("Brak credential Google Drive.");
        var credential = await GoogleDriveCredentialAsync(credentialId, ct).ConfigureAwait(false);
        // Unlike the OneDrive browser, this one gets no callback for persisting an updated
        // credential.
        await using var browser = new GoogleDriveProviderBrowser(credential, log: log.Write);
        var folders = await browser.ListFoldersAsync(string.IsNullOrWhiteSpace(request.Path) ? null : request.Path, ct)
            .ConfigureAwait(false);
        return folders.Select(folder => new DropboxFolderView(
            folder.Name, folder.OpaqueId, folder.DisplayPath, folder.ParentOpaqueId)).ToArray();
    }

    private async Task<DropboxFolderView> CreateGoogleDriveFolderAsync(CreateFolderRequest request, CancellationToken ct)
    {
        var credentialId = await ResolveCredentialAsync(StorageProvider.GoogleDrive, request.CredentialId, ct)
            .ConfigureAwait(false) ?? throw new InvalidDataException("Brak credential Google Drive.");
        var credential = await GoogleDriveCredentialAsync(credentialId, ct).ConfigureAwait(false);
        await using var browser = new GoogleDriveProviderBrowser(credential, log: log.Write);
        var folder = await browser.CreateFolderAsync(string.IsNullOrWhiteSpace(request.ParentPath) ? null : request.ParentPath,
                request.Name, ct).ConfigureAwait(false);
        return new DropboxFolderView(folder.Name, folder.OpaqueId, folder.DisplayPath, folder.ParentOpaqueId);
    }

    /// <summary>
    /// Order: license check, request validation, credential resolution, and a check that the folder
    /// is empty and unused. Then it writes the manifest and, for installation-bound providers, the
    /// ownership record. The configuration is saved only after these remote writes succeed.
    /// </summary>
    private async Task<DiskConfiguration> CreateDiskAsync(CreateDiskRequest request, CancellationToken ct)
    {
        await licensing.EnsureMayStartProtectedOperationAsync(ct).ConfigureAwait(false);
        ValidateNewRequest(request.DisplayName, request.LogicalSize, request.CacheLimitBytes, request.DriveLetter);
        var credentialId = await ResolveCredentialAsync(request.Provider, request.CredentialId, ct).ConfigureAwait(false);
        var inspection = await InspectFolderAsync(new InspectRequest(request.Provider, request.FolderPath, credentialId), ct);
        // Only a folder inspected as Empty qualifies. Existing disks go through AttachDiskAsync
        // instead.
        if (inspection.Kind != FolderInspectionKind.Empty)
            throw new InvalidOperationException("Nowy dysk można utworzyć wyłącznie w pustym folderze.");

        var existing = (await configurations.LoadAsync(ct).ConfigureAwait(false)).ToList();
        // Matches only the same provider, ignoring case and trailing slashes or backslashes. For
        // example, "/Backups/Disk1/" and "/backups/disk1" both trim to the same text and collide.
        if (existing.Any(item => item.Provider == request.Provider
                && string.Equals(item.RemotePath.TrimEnd('/', '\\'), request.FolderPath.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Ten folder jest już używany przez skonfigurowany dysk.");
        }

        // The id is generated once, so the manifest, the ownership record and the configuration
        // all carry the same disk id.
        var diskId = Guid.NewGuid();
        await using (var store = await OpenStoreAsync(request.Provider, request.FolderPath, credentialId, ct).ConfigureAwait(false))
        {
            // Manifest version 1, chunk size 4 * 1024 * 1024 = 4,194,304 bytes, sector size 512.
            // The same chunk and sector values are passed to BuildConfiguration below and must
            // stay equal to these.
            var manifest = new BelviFenManifest(1, diskId,
                request.LogicalSize, 4 * 1024 * 1024, 512);
            await ManifestInspector.CreateAsync(store, manifest, ct).ConfigureAwait(false);
            if (IsInstallationBound(request.Provider))
            {
                try
                {
                    // Binds the new disk to this installation's identity, created on first use by
                    // GetOrCreateAsync.
                    await InstallationBoundOwnership.CreateAsync(store, diskId,
                        await installationIdentity.GetOrCreateAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
                }
                catch
                {
                    // Removes the manifest written above. A failure of that delete is only logged
                    // with provider and disk id, and the ownership exception is still rethrown.
                    try { await store.DeleteAsync("manifest.json", CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception diagnosticException)
                    { log.Write(
                        $"Installation-bound create rollback failed provider={request.Provider} " +
                        $"disk={diskId}: {diagnosticException.Message}"); }
                    throw;
                }
            }
        }

        var configuration = BuildConfiguration(diskId, request.DisplayName, request.Provider, request.FolderPath,
            request.LogicalSize, 4 * 1024 * 1024, 512, request.CacheLimitBytes, request.DriveLetter,
            request.AutoMount, credentialId, isNew: true, existing, request.CachePath);
        existing.Add(configuration);
        await configurations.SaveAsync(existing, ct).ConfigureAwait(false);
        // Marks the disk as created by this workflow, apart from attached disks built with
        // isNew: false.
        lifecycle.AuthorizeNewDiskCreatedByCurrentWorkflow(diskId);
        return configuration;
    }

    /// <summary>
    /// Attaches a folder that already holds a disk, using the manifest from the request for size,
    /// chunk size, sector size and disk id. Unlike CreateDiskAsync, it makes no license check and
    /// writes nothing remotely.
    /// </summary>
    private async Task<DiskConfiguration> AttachDiskAsync(AttachDiskRequest request, CancellationToken ct)
    {
        ValidateNewRequest(request.DisplayName, request.Manifest.LogicalSize, request.CacheLimitBytes, request.DriveLetter);
        var credentialId = await ResolveCredentialAsync(request.Provider, request.CredentialId, ct).ConfigureAwait(false);
        var inspection = await InspectFolderAsync(new InspectRequest(request.Provider, request.FolderPath, credentialId), ct);
        // The folder is inspected again. It must still hold an existing disk whose manifest equals
        // the one in the request, so a manifest that changed since the user reviewed it aborts the
        // attach.
        if (inspection.Kind != FolderInspectionKind.ExistingDisk || inspection.Manifest != request.Manifest)
            throw new InvalidOperationException("Manifest zmienił się od czasu rozpoznania folderu. Attach przerwany.");
        if (IsInstallationBound(request.Provider))
        {
            // This store only serves the ownership check and is disposed when the if block ends.
            await using var store = await OpenStoreAsync(request.Provider, request.FolderPath, credentialId, ct)
                .ConfigureAwait(false);
            await InstallationBoundOwnership.VerifyAsync(store, request.Manifest.DiskId,
                await installationIdentity.GetOrCreateAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        }
        var existing = (await configurations.LoadAsync(ct).ConfigureAwait(false)).ToList();
        // Duplicates are detected by disk id here, whereas CreateDiskAsync compares folder paths.
        if (existing.Any(item => item.DiskId == request.Manifest.DiskId))
            throw new InvalidOperationException("Ten diskId jest już skonfigurowany.");

        var configuration = BuildConfiguration(request.Manifest.DiskId, request.DisplayName, request.Provider,
            request.FolderPath, request.Manifest.LogicalSize, request.Manifest.ChunkSize, request.Manifest.SectorSize,
            request.CacheLimitBytes, request.DriveLetter, request.AutoMount, credentialId, isNew: false,
            existing, request.CachePath);
        existing.Add(configuration);
        await configurations.SaveAsync(existing, ct).ConfigureAwait(false);
        return configuration;
    }

    /// <summary>
    /// Builds or resumes a plan that copies a disk owned by another installation into a new folder
    /// on the same provider. The plan is parked in _recoveryForks and a summary is returned for
    /// confirmation.
    /// </summary>
    private async Task<RecoveryForkPreparation> PrepareRecoveryForkAsync(PrepareRecoveryForkRequest request,
        CancellationToken ct)
    {
        EnsureProviderDiskOperationsEnabled(request.Provider);
        // Recovery fork needs an installation-bound provider. Google Drive additionally needs
        // GoogleDriveDisksEnabled, while any other provider needs ServerSideRecoveryImplemented in
        // its catalog entry. Google Drive therefore passes on the availability flag, not on the
        // catalog.
        if (!IsInstallationBound(request.Provider) || (request.Provider == StorageProvider.GoogleDrive
            && !providerAvailability.GoogleDriveDisksEnabled) || (request.Provider != StorageProvider.GoogleDrive
            && !ProviderProductCatalog.Get(request.Provider).ServerSideRecoveryImplemented))
            throw new NotSupportedException($"Recovery Fork nie jest dostępny dla providera {request.Provider}.");
        if (string.IsNullOrWhiteSpace(request.SourceFolderPath) || string.IsNullOrWhiteSpace(request.DestinationParentPath))
            throw new InvalidDataException("Recovery Fork wymaga folderu źródłowego i nadrzędnego folderu docelowego.");
        var product = ProviderProductCatalog.Get(request.Provider);

        var credentialId = await ResolveCredentialAsync(request.Provider, request.CredentialId, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("Brak credential " + product.DisplayName + ".");
        var localInstallation = await installationIdentity.GetOrCreateAsync(ct).ConfigureAwait(false);
        // The source store is used only to re-check the manifest and read ownership. It is
        // disposed before any fork operation starts.
        await using (var source = await OpenStoreAsync(request.Provider, request.SourceFolderPath, credentialId, ct)
            .ConfigureAwait(false))
        {
            var inspection = await ManifestInspector.InspectAsync(source, ct).ConfigureAwait(false);
            if (inspection.Kind != FolderInspectionKind.ExistingDisk || inspection.Manifest != request.Manifest)
                throw new InvalidOperationException("Manifest źródłowy zmienił się. Analiza recovery została przerwana.");
            var ownership = await InstallationBoundOwnership.ReadAsync(source, ct).ConfigureAwait(false);
            // A disk already owned by this installation is refused here; the message points to a
            // normal attach instead.
            if (ownership.OwnerInstallationId == localInstallation)
                throw new InvalidOperationException("Ten dysk należy już do tej instalacji; użyj zwykłego podłączenia.");
        }

        IRecoveryForkOperations forkOperations;
        string providerId;
        // OneDrive gets its own operations with credential persistence. Every other provider that
        // passed the guard takes the Google Drive branch.
        if (request.Provider == StorageProvider.OneDrive)
        {
            var credential = await OneDriveCredentialAsync(credentialId, ct).ConfigureAwait(false);
            forkOperations = new OneDriveRecoveryForkOperations(credential, (updated, token) =>
                PersistOneDriveCredentialAsync(credentialId, updated, token), log.Write);
            providerId = "onedrive";
        }
        else
        {
            var credential = await GoogleDriveCredentialAsync(credentialId, ct).ConfigureAwait(false);
            forkOperations = new GoogleDriveRecoveryForkOperations(credential, log.Write);
            providerId = "google-drive";
        }
        // Coordinator state lives under the common application data folder, in BelviFen\Recovery;
        // on a typical Windows system that is C:\ProgramData\BelviFen\Recovery.
        var coordinator = new RecoveryForkCoordinator(forkOperations, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelviFen", "Recovery"),
            log.Write);
        // A resumable plan for the same provider, disk, installation and source folder takes
        // precedence. Only when none exists does AnalyzeAsync build a new plan from the
        // destination parameters, and resume records which path was taken.
        var plan = await coordinator.FindResumableAsync(providerId, request.Manifest.DiskId,
                localInstallation, request.SourceFolderPath, ct).ConfigureAwait(false);
        var resume = plan is not null;
        plan ??= await coordinator.AnalyzeAsync(providerId, request.Manifest.DiskId, localInstallation,
            request.SourceFolderPath, request.DestinationParentPath, request.DestinationFolderName, ct).ConfigureAwait(false);
        // The indexer overwrites any pending entry with the same transaction id instead of
        // throwing.
        _recoveryForks[plan.TransactionId] = new PendingRecoveryFork(request.Provider, plan,
            request.Manifest, credentialId, forkOperations, coordinator, resume);
        // Reports the destination disk id, the source object count and allocated bytes, the extra
        // space required and the copy method for the user to confirm.
        return new RecoveryForkPreparation(plan.TransactionId, plan.DestinationDiskId,
            plan.SourceSnapshot.ObjectCount, plan.SourceSnapshot.AllocatedBytes,
            plan.RequiredAdditionalBytes, plan.CopyMethod, plan.DestinationFolderName);
    }

    /// <summary>
    /// Needs a plan stored earlier by PrepareRecoveryForkAsync. A missing transaction id means the
    /// user must inspect the source folder again.
    /// </summary>
    private ManagementOperationProgress BeginRecoveryFork(BeginRecoveryForkRequest request)
    {
        if (!_recoveryForks.TryGetValue(request.TransactionId, out var pending))
            throw new KeyNotFoundException("Plan Recovery Fork wygasł. Sprawdź folder źródłowy ponownie.");
        // Validation uses the logical size from the pending manifest, because the new disk keeps
        // the source size.
        ValidateNewRequest(request.DisplayName, pending.Manifest.LogicalSize, request.CacheLimitBytes, request.DriveLetter);
        var product = ProviderProductCatalog.Get(pending.Provider);
        var operation = operations.Begin(
            "Odzyskiwanie dysku " + product.DisplayName, pending.Plan.DestinationDiskId,
            ["Kopiowanie danych w " + product.DisplayName, "Kontrola niezmienności źródła",
             "Pełna weryfikacja kopii", "Aktywacja nowego dysku", "Zapisywanie konfiguracji"]);
        // The discard starts the fork without awaiting it, so this method returns the operation
        // handle while the copy runs on the thread pool.
        _ = Task.Run(() => RunRecoveryForkOperationAsync(operation, pending, request, product));
        return operation;
    }

    private async Task<bool> MountAsync(DiskIdRequest request, CancellationToken ct)
    {
        // The license check runs before mounting; BeginMount makes the same check in
        // RunMountOperationAsync.
        await licensing.EnsureMayStartProtectedOperationAsync(ct).ConfigureAwait(false);
        // Returns true only after lifecycle.MountAsync completes; any failure propagates to the
        // caller.
        await lifecycle.MountAsync(request.DiskId, ct).ConfigureAwait(false);
        return true;
    }

    private ManagementOperationProgress BeginMount(DiskIdRequest request)
    {
        // The seven labels are the steps reported for this operation, in the order the mount
        // proceeds.
        var operation = operations.Begin("Podłączanie dysku", request.DiskId,
        [
            "Sprawdzanie usługi Microsoft iSCSI",
            "Otwieranie storage i sprawdzanie cache/WAL",
            "Uruchamianie targetu iSCSI",
            "Łączenie Microsoft iSCSI Initiator",
            "Oczekiwanie na dysk Windows",
            "Przypisywanie litery dysku",
            "Dysk został podłączony"
        ]);
        // The body records the license refusal or any mount failure as Failed on the operation.
        _ = Task.Run(() => RunMountOperationAsync(operation, request));
        return operation;
    }

    private ManagementOperationProgress BeginUnmount(UnmountRequest request)
    {
        // The kind names the disconnect, so a timeout maps to the disconnect message.
        var operation = operations.Begin("Odłączanie dysku", request.DiskId,
        [
            "Przygotowanie Windows do odłączenia",
            "Zapisywanie lokalnego cache",
            "Synchronizacja z chmurą",
            "Rozłączanie sesji iSCSI",
            "Zatrzymywanie targetu iSCSI",
            "Dysk został odłączony"
        ]);
        // Like BeginMount, it returns the progress object at once while the work continues in the
        // background.
        _ = Task.Run(() => RunUnmountOperationAsync(operation, request));
        return operation;
    }

    /// <summary>
    /// Maps the current license status to the view type through ToView.
    /// </summary>
    private async Task<LicenseStatusView> GetLicenseStatusAsync(CancellationToken ct)
        => ToView(await licensing.GetStatusAsync(ct).ConfigureAwait(false));

    private async Task<LicenseStatusView> RefreshLicenseAsync(CancellationToken ct)
        => ToView(await licensing.RefreshNowAsync(ct).ConfigureAwait(false));

    private async Task<BeginLicenseDeviceAuthorizationView>
        BeginLicenseDeviceAuthorizationAsync(CancellationToken ct)
    {
        // Starts a device authorization. The client shows the user code and verification URI, then
        // polls with the device code, waiting PollIntervalSeconds between attempts until
        // ExpiresAt.
        var response = await licensing.BeginDeviceAuthorizationAsync(ct).ConfigureAwait(false);
        return new BeginLicenseDeviceAuthorizationView(response.DeviceCode, response.UserCode,
            response.VerificationUri, response.VerificationUriComplete, response.ExpiresAt, response.PollIntervalSeconds);
    }

    private async Task<PollLicenseDeviceAuthorizationView>
        PollLicenseDeviceAuthorizationAsync(PollLicenseDeviceAuthorizationRequest request, CancellationToken ct)
    {
        var status = await licensing.TryCompleteDeviceAuthorizationAsync(request.DeviceCode, ct)
            .ConfigureAwait(false);
        // A null status means authorization has not finished yet. The view carries false and no
        // status, and the client polls again.
        return status is null
            ? new PollLicenseDeviceAuthorizationView(false, null)
            : new PollLicenseDeviceAuthorizationView(true, ToView(status));
    }

    private async Task<LicenseStatusView> ActivateLicenseAsync(ActivateLicenseRequest request, CancellationToken ct)
        => ToView(await licensing.ActivateAsync(request.LicenseKey, ct).ConfigureAwait(false));

    /// <summary>
    /// Deactivation is refused while any configured disk is not Unmounted or still has dirty
    /// chunks. For example, an unmounted disk with DirtyChunks = 3 still blocks it.
    /// </summary>
    private async Task<bool> DeactivateLicenseAsync(CancellationToken ct)
    {
        // The local variable shadows the field, hence the explicit this.configurations.
        var configurations = await this.configurations.LoadAsync(ct).ConfigureAwait(false);
        var activeDisk = configurations.Select(disk => runtime.GetStatus(disk.DiskId))
            .FirstOrDefault(status => status.MountState != DiskMountState.Unmounted || status.DirtyChunks > 0);
        if (activeDisk is not null)
            throw new InvalidOperationException("Przed dezaktywacją odłącz wszystkie dyski i zakończ synchronizację dirty cache/WAL.");
        await licensing.DeactivateAsync(ct).ConfigureAwait(false);
        return true;
    }
}
