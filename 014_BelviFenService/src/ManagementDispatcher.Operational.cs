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
    private async Task<string> UpdateCredentialAsync(UpdateCredentialRequest request, CancellationToken ct)
    {
        if (!_dropboxOAuth.DeveloperTokenEnabled)
            throw new InvalidOperationException("Ręczny access token jest dostępny wyłącznie w trybie developerskim.");

        var existing = await _configurationStore.LoadAsync(ct).ConfigureAwait(false);
        var all = existing.ToList();
        var index = all.FindIndex(item => item.DiskId == request.DiskId);
        if (index < 0) throw new KeyNotFoundException("Nie znaleziono konfiguracji dysku.");
        var disk = all[index];
        if (disk.Provider != StorageProvider.Dropbox)
            throw new InvalidOperationException("Wybrany dysk nie używa Dropbox.");
        // Only an unmounted disk may switch token, so a running mount never changes credentials
        // while it is in use.
        if (_runtime.GetStatus(disk.DiskId).MountState != DiskMountState.Unmounted)
            throw new InvalidOperationException("Przed zmianą tokenu odłącz dysk.");

        // A fresh id per update keeps the old credential readable until the configuration points
        // at the new one; a failed test then leaves the disk on its previous token.
        var newCredentialId = "dropbox-" + Guid.NewGuid().ToString("N");
        await _credentialVault.StoreAsync(newCredentialId, DropboxStoredCredential.Developer(request.Token).Serialize(), ct)
            .ConfigureAwait(false);
        try
        {
            // Connection is tested before the configuration is saved, so a bad token never becomes
            // the disk's credential.
            await using var client = await DropboxClientAsync(newCredentialId, ct);
            var account = await client.TestConnectionAsync(ct).ConfigureAwait(false);
            var oldId = disk.CredentialId;
            all[index] = disk with { CredentialId = newCredentialId };
            await _configurationStore.SaveAsync(all, ct).ConfigureAwait(false);
            // The old credential is deleted only when no other disk still refers to it;
            // credentials can be shared between disk configurations.
            if (!string.IsNullOrWhiteSpace(oldId) && !all.Any(item => item.DiskId != disk.DiskId
                 && string.Equals(item.CredentialId, oldId, StringComparison.Ordinal)))
            {
                // A failed delete of the old entry is ignored because the disk already uses the
                // new credential; only an orphaned vault entry remains.
                try { await _credentialVault.DeleteAsync(oldId, ct).ConfigureAwait(false); }
                catch (IOException) { }
            }
            return account;
        }
        catch
        {
            // Rolls back only the new vault entry. If SaveAsync had already succeeded and the
            // exception comes later, the configuration would point at a deleted id, so the steps
            // after the save are kept to the guarded delete above.
            await _credentialVault.DeleteAsync(newCredentialId, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    private async Task<string> TestDropboxAsync(CredentialRequest request, CancellationToken ct)
    {
        await using var client = await DropboxClientAsync(request.CredentialId, ct);
        return await client.TestConnectionAsync(ct).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<DropboxFolderView>> ListDropboxFoldersAsync(FolderRequest request, CancellationToken ct)
    {
        var credentialId = (await ResolveCredentialAsync(StorageProvider.Dropbox, request.CredentialId, ct).ConfigureAwait(false))
            ?? throw new InvalidDataException("Brak credential Dropbox.");
        await using var client = await DropboxClientAsync(credentialId, ct);
        var folders = await client.ListFoldersAsync(request.Path, ct).ConfigureAwait(false);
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

    private async Task<IReadOnlyList<DropboxFolderView>> ListOneDriveFoldersAsync(FolderRequest request, CancellationToken ct)
    {
        var credentialId = await ResolveCredentialAsync(StorageProvider.OneDrive, request.CredentialId, ct)
            .ConfigureAwait(false) ?? throw new InvalidDataException("Brak credential OneDrive.");
        var credential = await OneDriveCredentialAsync(credentialId, ct).ConfigureAwait(false);
        await using var browser = new OneDriveProviderBrowser(credential,
            log: _fileLog.Write,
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
            log: _fileLog.Write,
            persistCredential: (updated, token) => PersistOneDriveCredentialAsync(credentialId, updated, token));
        var folder = await browser.CreateFolderAsync(string.IsNullOrWhiteSpace(request.ParentPath) ? null : request.ParentPath,
                request.Name, ct).ConfigureAwait(false);
        return new DropboxFolderView(folder.Name, folder.OpaqueId, folder.DisplayPath, folder.ParentOpaqueId);
    }

    private async Task<IReadOnlyList<DropboxFolderView>> ListGoogleDriveFoldersAsync(FolderRequest request, CancellationToken ct)
    {
        var credentialId = await ResolveCredentialAsync(StorageProvider.GoogleDrive, request.CredentialId, ct)
            .ConfigureAwait(false) ?? throw new InvalidDataException("Brak credential Google Drive.");
        var credential = await GoogleDriveCredentialAsync(credentialId, ct).ConfigureAwait(false);
        await using var browser = new GoogleDriveProviderBrowser(credential, log: _fileLog.Write);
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
        await using var browser = new GoogleDriveProviderBrowser(credential, log: _fileLog.Write);
        var folder = await browser.CreateFolderAsync(string.IsNullOrWhiteSpace(request.ParentPath) ? null : request.ParentPath,
                request.Name, ct).ConfigureAwait(false);
        return new DropboxFolderView(folder.Name, folder.OpaqueId, folder.DisplayPath, folder.ParentOpaqueId);
    }

    private async Task<FolderInspection> InspectFolderAsync(InspectRequest request, CancellationToken ct)
    {
        var credentialId = await ResolveCredentialAsync(request.Provider, request.CredentialId, ct).ConfigureAwait(false);
        await using var store = await OpenStoreAsync(request.Provider, request.FolderPath, credentialId, ct)
            .ConfigureAwait(false);
        return await ManifestInspector.InspectAsync(store, ct).ConfigureAwait(false);
    }

    private async Task<DiskConfiguration> CreateDiskAsync(CreateDiskRequest request, CancellationToken ct)
    {
        await _licenseCoordinator.EnsureMayStartProtectedOperationAsync(ct).ConfigureAwait(false);
        ValidateNewRequest(request.DisplayName, request.LogicalSize, request.CacheLimitBytes, request.DriveLetter);
        var credentialId = await ResolveCredentialAsync(request.Provider, request.CredentialId, ct).ConfigureAwait(false);
        // Creation is allowed only into an empty folder, so an existing disk's manifest or chunks
        // are never overwritten.
        var inspection = await InspectFolderAsync(new InspectRequest(request.Provider, request.FolderPath, credentialId), ct);
        if (inspection.Kind != FolderInspectionKind.Empty)
            throw new InvalidOperationException("Nowy dysk można utworzyć wyłącznie w pustym folderze.");

        var existing = (await _configurationStore.LoadAsync(ct).ConfigureAwait(false)).ToList();
        // Paths are compared without trailing slashes and case-insensitively, so "/Disks/A/" and
        // "/disks/a" count as the same folder.
        if (existing.Any(item => item.Provider == request.Provider
                && string.Equals(item.RemotePath.TrimEnd('/', '\\'), request.FolderPath.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Ten folder jest już używany przez skonfigurowany dysk.");
        }

        var diskId = Guid.NewGuid();
        await using (var store = await OpenStoreAsync(request.Provider, request.FolderPath, credentialId, ct).ConfigureAwait(false))
        {
            // Chunk size 4 * 1024 * 1024 = 4,194,304 bytes and sector size 512 are fixed for new
            // disks; BuildConfiguration below must get the same values as the manifest.
            var manifest = new BelviFenManifest(1, diskId,
                request.LogicalSize, 4 * 1024 * 1024, 512);
            await ManifestInspector.CreateAsync(store, manifest, ct).ConfigureAwait(false);
            if (IsInstallationBound(request.Provider))
            {
                try
                {
                    // Ownership is written after the manifest; if it fails, the manifest is
                    // deleted so the folder is empty again and creation can be retried.
                    await InstallationBoundOwnership.CreateAsync(store, diskId,
                        await _installationStore.GetOrCreateAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
                }
                catch
                {
                    // Rollback uses CancellationToken.None so a cancelled request still cleans up;
                    // a rollback error is only logged, and the original exception is rethrown.
                    try { await store.DeleteAsync("manifest.json", CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception diagnosticException)
                    { _fileLog.Write(
                        $"Installation-bound create rollback failed provider={request.Provider} " +
                        $"disk={diskId}: {diagnosticException.Message}"); }
                    throw;
                }
            }
        }

        var configuration = BuildConfiguration(diskId, request.DisplayName, request.Provider, request.FolderPath,
            request.LogicalSize, 4 * 1024 * 1024, 512, request.CacheLimitBytes, request.DriveLetter,
            request.AutoMount, credentialId, explicitlyCreated: true, existing, request.CachePath);
        existing.Add(configuration);
        await _configurationStore.SaveAsync(existing, ct).ConfigureAwait(false);
        // Marks the disk as created by this workflow, apart from attached disks built with
        // explicitlyCreated: false.
        _lifecycleCoordinator.AuthorizeNewDiskCreatedByCurrentWorkflow(diskId);
        return configuration;
    }

    private async Task<DiskConfiguration> AttachDiskAsync(AttachDiskRequest request, CancellationToken ct)
    {
        ValidateNewRequest(request.DisplayName, request.Manifest.LogicalSize, request.CacheLimitBytes, request.DriveLetter);
        var credentialId = await ResolveCredentialAsync(request.Provider, request.CredentialId, ct).ConfigureAwait(false);
        var inspection = await InspectFolderAsync(new InspectRequest(request.Provider, request.FolderPath, credentialId), ct);
        // The manifest must still equal the one the client saw during inspection; a folder changed
        // in between aborts the attach.
        if (inspection.Kind != FolderInspectionKind.Valid || inspection.Manifest != request.Manifest)
            throw new InvalidOperationException("Manifest zmienił się od czasu rozpoznania folderu. Attach przerwany.");
        if (IsInstallationBound(request.Provider))
        {
            await using var store = await OpenStoreAsync(request.Provider, request.FolderPath, credentialId, ct)
                .ConfigureAwait(false);
            // For installation-bound providers, the disk must belong to this installation before
            // it can be attached; disks from another installation go through Recovery Fork.
            await InstallationBoundOwnership.VerifyAsync(store, request.Manifest.DiskId,
                await _installationStore.GetOrCreateAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        }
        var existing = (await _configurationStore.LoadAsync(ct).ConfigureAwait(false)).ToList();
        // Duplicates are checked by disk id, so the same disk cannot be configured twice even from
        // a different path.
        if (existing.Any(item => item.DiskId == request.Manifest.DiskId))
            throw new InvalidOperationException("Ten diskId jest już skonfigurowany.");

        var configuration = BuildConfiguration(request.Manifest.DiskId, request.DisplayName, request.Provider,
            request.FolderPath, request.Manifest.LogicalSize, request.Manifest.ChunkSize, request.Manifest.SectorSize,
            request.CacheLimitBytes, request.DriveLetter, request.AutoMount, credentialId, explicitlyCreated: false,
            existing, request.CachePath);
        existing.Add(configuration);
        await _configurationStore.SaveAsync(existing, ct).ConfigureAwait(false);
        return configuration;
    }

    private async Task<RecoveryForkPreparation> PrepareRecoveryForkAsync(PrepareRecoveryForkRequest request,
        CancellationToken ct)
    {
        EnsureProviderDiskOperationsEnabled(request.Provider);
        // Recovery Fork needs an installation-bound provider. Google Drive also needs its disk
        // feature enabled; other providers need server-side recovery in the catalog.
        if (!IsInstallationBound(request.Provider) || (request.Provider == StorageProvider.GoogleDrive
            && !_providerAvailability.GoogleDriveDisksEnabled) || (request.Provider != StorageProvider.GoogleDrive
            && !ProviderProductCatalog.Get(request.Provider).ServerSideRecoveryImplemented))
            throw new NotSupportedException($"Recovery Fork nie jest dostępny dla providera {request.Provider}.");
        if (string.IsNullOrWhiteSpace(request.SourceFolderPath) || string.IsNullOrWhiteSpace(request.DestinationParentPath))
            throw new InvalidDataException("Recovery Fork wymaga folderu źródłowego i nadrzędnego folderu docelowego.");
        var product = ProviderProductCatalog.Get(request.Provider);

        var credentialId = await ResolveCredentialAsync(request.Provider, request.CredentialId, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("Brak credential " + product.DisplayName + ".");
        var localInstallation = await _installationStore.GetOrCreateAsync(ct).ConfigureAwait(false);
        await using (var source = await OpenStoreAsync(request.Provider, request.SourceFolderPath, credentialId, ct)
            .ConfigureAwait(false))
        {
            var inspection = await ManifestInspector.InspectAsync(source, ct).ConfigureAwait(false);
            if (inspection.Kind != FolderInspectionKind.Valid || inspection.Manifest != request.Manifest)
                throw new InvalidOperationException("Manifest źródłowy zmienił się. Analiza recovery została przerwana.");
            var ownership = await InstallationBoundOwnership.ReadAsync(source, ct).ConfigureAwait(false);
            // A disk already owned here must be attached normally; a fork would copy it for no
            // reason.
            if (ownership.OwnerInstallationId == localInstallation)
                throw new InvalidOperationException("Ten dysk należy już do tej instalacji; użyj zwykłego podłączenia.");
        }

        IRecoveryForkOperations forkOperations;
        string providerId;
        if (request.Provider == StorageProvider.OneDrive)
        {
            var credential = await OneDriveCredentialAsync(credentialId, ct).ConfigureAwait(false);
            forkOperations = new OneDriveRecoveryForkOperations(credential, (updated, token) =>
                PersistOneDriveCredentialAsync(credentialId, updated, token), _fileLog.Write);
            providerId = "onedrive";
        }
        else
        {
            var credential = await GoogleDriveCredentialAsync(credentialId, ct).ConfigureAwait(false);
            forkOperations = new GoogleDriveRecoveryForkOperations(credential, _fileLog.Write);
            providerId = "google-drive";
        }
        var coordinator = new RecoveryForkCoordinator(forkOperations, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelviFen", "Recovery"),
            _fileLog.Write);
        // An unfinished fork for the same disk, installation and source is resumed before a new
        // analysis starts, so an interrupted copy is not started over.
        var plan = await coordinator.FindResumableAsync(providerId, request.Manifest.DiskId,
                localInstallation, request.SourceFolderPath, ct).ConfigureAwait(false);
        var resume = plan is not null;
        plan ??= await coordinator.AnalyzeAsync(providerId, request.Manifest.DiskId, localInstallation,
            request.SourceFolderPath, request.DestinationParentPath, request.DestinationFolderName, ct).ConfigureAwait(false);
        // The plan is kept in memory under its transaction id until BeginRecoveryFork; it is lost
        // if the service restarts.
        _recoveryForks[plan.TransactionId] = new PendingRecoveryFork(request.Provider, plan,
            request.Manifest, credentialId, forkOperations, coordinator, resume);
        return new RecoveryForkPreparation(plan.TransactionId, plan.DestinationDiskId,
            plan.SourceSnapshot.ObjectCount, plan.SourceSnapshot.AllocatedBytes,
            plan.RequiredAdditionalBytes, plan.CopyMethod, plan.DestinationFolderName);
    }

    private ManagementOperationProgress BeginRecoveryFork(BeginRecoveryForkRequest request)
    {
        if (!_recoveryForks.TryGetValue(request.TransactionId, out var pending))
            throw new KeyNotFoundException("Plan Recovery Fork wygasł. Sprawdź folder źródłowy ponownie.");
        ValidateNewRequest(request.DisplayName, pending.Manifest.LogicalSize, request.CacheLimitBytes, request.DriveLetter);
        var product = ProviderProductCatalog.Get(pending.Provider);
        var operation = _progress.Begin(
            "Odzyskiwanie dysku " + product.DisplayName, pending.Plan.DestinationDiskId,
            ["Kopiowanie danych w " + product.DisplayName, "Kontrola niezmienności źródła",
             "Pełna weryfikacja kopii", "Aktywacja nowego dysku", "Zapisywanie konfiguracji"]);
        // Runs detached from the request; the caller gets the progress handle at once and follows
        // the copy through stage updates, so no exception from this body reaches the pipe client.
        _ = Task.Run(async () =>
        {
            // The request's operation lease is taken over here, so it stays held after the
            // dispatcher returns; without it the background work would run with no lease once the
            // request finished.
            var parentLease = _lifecycleCoordinator.DetachCurrentOperationLease();
            await using var operationLease = parentLease is not null
                ? await _lifecycleCoordinator.ConvertOperationLeaseToIndependentAsync(parentLease,
                    CancellationToken.None).ConfigureAwait(false)
                : await _lifecycleCoordinator.AcquireIndependentOperationLeaseAsync(
                    CancellationToken.None).ConfigureAwait(false);
            try
            {
                // CancellationToken.None is deliberate: the fork must not be torn down by the
                // request token, which is already finished by the time this runs. Stop requests
                // arrive through the lease reporter instead.
                var result = await pending.Coordinator.ExecuteAsync(pending.Plan, pending.Resume,
                    CancellationToken.None, operationLease.Reporter).ConfigureAwait(false);
                // Stages 0 to 2 are reported from inside ExecuteAsync through the reporter; this
                // jumps to "Aktywacja nowego dysku" (index 3) once copy and verification succeed.
                _progress.UpdateStage(operation.OperationId, 3);

                await using var destination = await OpenStoreAsync(pending.Provider, result.DestinationFolderPath,
                    pending.CredentialId, CancellationToken.None).ConfigureAwait(false);
                // Ownership is read back from the new folder so the configuration records the
                // generation the coordinator actually wrote, not one derived from the source.
                var ownership = await InstallationBoundOwnership.ReadAsync(destination, CancellationToken.None)
                    .ConfigureAwait(false);
                _progress.UpdateStage(operation.OperationId, 4);

                // existing is passed empty here; the stored list is loaded only after the copy, so
                // a configuration added during a long fork is not overwritten by a stale snapshot.
                var configuration = BuildConfiguration(pending.Plan.DestinationDiskId,
                    request.DisplayName.Trim(), pending.Provider, result.DestinationFolderPath,
                    pending.Manifest.LogicalSize, pending.Manifest.ChunkSize, pending.Manifest.SectorSize,
                    request.CacheLimitBytes, request.DriveLetter, autoMount: false,
                    pending.CredentialId, explicitlyCreated: false, existing: [],
                    request.CachePath, parentDiskId: pending.Plan.SourceDiskId,
                    recoveryForkDiskId: pending.Plan.TransactionId, ownership.OwnershipGeneration);
                var configurations = (await _configurationStore.LoadAsync(CancellationToken.None).ConfigureAwait(false))
                    .ToList();
                configurations.Add(configuration);
                await _configurationStore.SaveAsync(configurations, CancellationToken.None).ConfigureAwait(false);
                // The pending plan is removed only on success; an interrupted or failed fork keeps
                // it, so a later Begin with the same transaction id can still find it.
                _recoveryForks.TryRemove(request.TransactionId, out _);
                _progress.Complete(operation.OperationId,
                    $"Utworzono nowy dysk recovery fork {product.DisplayName}. Źródło zostało nietknięte.");
            }
            catch (RecoveryForkInterruptedException ex)
            {
                _progress.Fail(operation.OperationId,
                    $"Recovery Fork został przerwany i można go wznowić: {ex.Message}");
            }
            catch (Exception)
            {
                _progress.Fail(operation.OperationId, "Nie udało się utworzyć recovery fork.");
            }
        });
        return operation;
    }

    private async Task<bool> MountAsync(DiskIdRequest request, CancellationToken ct)
    {
        // The license check runs before mounting; BeginMount does not make this check.
        await _licenseCoordinator.EnsureMayStartProtectedOperationAsync(ct).ConfigureAwait(false);
        await _lifecycleCoordinator.MountAsync(request.DiskId, ct).ConfigureAwait(false);
        return true;
    }

    private ManagementOperationProgress BeginMount(DiskIdRequest request)
    {
        var operation = _progress.Begin("Podłączanie dysku", request.DiskId,
        [
            "Sprawdzanie usługi Microsoft iSCSI",
            "Otwieranie storage i sprawdzanie cache/WAL",
            "Uruchamianie targetu iSCSI",
            "Łączenie Microsoft iSCSI Initiator",
            "Oczekiwanie na dysk Windows",
            "Przypisywanie litery dysku",
            "Dysk został podłączony"
        ]);
        _ = Task.Run(async () =>
        {
            // Same lease handover as in BeginRecoveryFork; the mount keeps its lease after the
            // request ends and stops on the lease token rather than the request token.
            var parentLease = _lifecycleCoordinator.DetachCurrentOperationLease();
            await using var operationLease = parentLease is not null
                ? await _lifecycleCoordinator.ConvertOperationLeaseToIndependentAsync(parentLease,
                    CancellationToken.None).ConfigureAwait(false)
                : await _lifecycleCoordinator.AcquireIndependentOperationLeaseAsync(
                    CancellationToken.None).ConfigureAwait(false);
            // Any exception from MountAsync here is not caught, so this progress operation is
            // never marked failed or complete by this method.
            await _lifecycleCoordinator.MountAsync(request.DiskId, operationLease.CancellationToken, message =>
            {
                // Maps lifecycle log messages onto the seven stage labels above by substring. The
                // first matching arm wins, so both the durability switch and storage open land on
                // stage 1, and both target steps land on stage 2. Messages that match nothing give
                // -1 and leave the stage unchanged.
                var stage = message switch
                {
                    var text when text.Contains("STEP:iscsi_service", StringComparison.Ordinal) => 0,
                    var text when text.Contains("STEP:pending_durability_switch", StringComparison.Ordinal) => 1,
                    var text when text.Contains("STEP:storage_open", StringComparison.Ordinal) => 1,
                    var text when text.Contains("STEP:target_sessions_start", StringComparison.Ordinal) => 2,
                    var text when text.Contains("STEP:target_start", StringComparison.Ordinal) => 2,
                    var text when text.Contains("STEP:initiator_login", StringComparison.Ordinal) => 3,
                    var text when text.Contains("STEP:disk_wait", StringComparison.Ordinal) => 4,
                    var text when text.Contains("STEP:drive_letter", StringComparison.Ordinal) => 5,
                    var text when text.Contains("DISK_READY", StringComparison.Ordinal) => 6,
                    _ => -1
                };
                if (stage >= 0) _progress.UpdateStage(operation.OperationId, stage);
            })
            .ConfigureAwait(false);
        });
        return operation;
    }

    private async Task<LicenseStatusView> GetLicenseStatusAsync(CancellationToken ct)
        => ToView(await _licenseCoordinator.GetStatusAsync(ct).ConfigureAwait(false));

    private async Task<LicenseStatusView> RefreshLicenseAsync(CancellationToken ct)
        => ToView(await _licenseCoordinator.RefreshNowAsync(ct).ConfigureAwait(false));

    private async Task<BeginLicenseDeviceAuthorizationView>
        BeginLicenseDeviceAuthorizationAsync(CancellationToken ct)
    {
        var response = await _licenseCoordinator.BeginDeviceAuthorizationAsync(ct).ConfigureAwait(false);
        return new BeginLicenseDeviceAuthorizationView(response.DeviceCode, response.UserCode,
            response.VerificationUri, response.VerificationUriComplete, response.ExpiresAt, response.PollIntervalSeconds);
    }

    private async Task<PollLicenseDeviceAuthorizationView>
        PollLicenseDeviceAuthorizationAsync(PollLicenseDeviceAuthorizationRequest request, CancellationToken ct)
    {
        var status = await _licenseCoordinator.TryCompleteDeviceAuthorizationAsync(request.DeviceCode, ct)
            .ConfigureAwait(false);
        // A null status means authorization is still pending; the client keeps polling.
        return status is null
            ? new PollLicenseDeviceAuthorizationView(false, null)
            : new PollLicenseDeviceAuthorizationView(true, ToView(status));
    }

    private async Task<LicenseStatusView> ActivateLicenseAsync(ActivateLicenseRequest request, CancellationToken ct)
        => ToView(await _licenseCoordinator.ActivateAsync(request.LicenseKey, ct).ConfigureAwait(false));

    private async Task<bool> DeactivateLicenseAsync(CancellationToken ct)
    {
        var configurations = await _configurationStore.LoadAsync(ct).ConfigureAwait(false);
        // Deactivation is refused while any disk is mounted or still has dirty chunks to upload.
        var activeDisk = configurations.Select(disk => _runtime.GetStatus(disk.DiskId))
            .FirstOrDefault(status => status.MountState != DiskMountState.Unmounted || status.DirtyChunks > 0);
        if (activeDisk is not null)
            throw new InvalidOperationException("Przed dezaktywacją odłącz wszystkie dyski i zakończ synchronizację dirty cache/WAL.");
        await _licenseCoordinator.DeactivateAsync(ct).ConfigureAwait(false);
        return true;
    }
}
