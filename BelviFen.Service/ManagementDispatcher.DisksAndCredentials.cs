/*
 * Handles disk configuration and cloud-credential requests for the management dispatcher. Most
 * disk operations follow the same pattern: load the full disk configuration list, find the entry
 * by DiskId, require the disk to be unmounted in the runtime, then save the whole list back.
 * Credential helpers work out which stored credential ID a provider uses, read and parse that
 * credential from the credential store, and open a chunk store for the provider.
 * ResumeNewDiskSetupAsync ties these together to finish formatting a disk whose remote storage was
 * left half-created.
 */
using System.IO;
using System.Text.Json;
using BelviFen.Management;
using BelviFen.Leasing;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.Dropbox;
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;
using BelviFen.Recovery;
using BelviFen.Licensing.Client;

namespace BelviFen.Service;

public sealed partial class ManagementDispatcher
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Copies the license status into the view field by field, in the same order, and turns the
    /// State enum into its name string.
    /// </summary>
    private static LicenseStatusView ToView(LicenseStatus status)
    {
        return new LicenseStatusView(
            status.State.ToString(),
            status.Kind,
            status.PlanCode,
            status.SeatCount,
            status.LicensedUntil,
            status.RefreshAfter,
            status.OfflineUntil,
            status.LastSuccessfulContact,
            status.ActivationId,
            status.MayStartProtectedOperation,
            status.Message);
    }

    /// <summary>
    /// Only the display name, cache limit, drive letter and auto-mount flag can change; the `with`
    /// expression keeps every other field, such as size, provider and port.
    /// </summary>
    private async Task<DiskConfiguration> UpdateDiskAsync(UpdateDiskRequest request, CancellationToken ct)
    {
        // A fixed 64 MiB is passed as the logical size so the size check always passes and only
        // the name, cache limit and letter are validated.
        ValidateNewRequest(request.DisplayName, 64L * 1024 * 1024, request.CacheLimitBytes, request.DriveLetter);
        IReadOnlyList<DiskConfiguration> loaded = await configurations.LoadAsync(ct).ConfigureAwait(false);
        List<DiskConfiguration> all = loaded.ToList();
        int index = all.FindIndex(item => item.DiskId == request.DiskId);
        if (index < 0)
        {
            throw new KeyNotFoundException("Nie znaleziono konfiguracji dysku.");
        }

        // Edits are refused unless the runtime reports the disk as Unmounted, so a mounted disk
        // never runs with settings that differ from the saved ones.
        if (runtime.GetStatus(request.DiskId).MountState != DiskMountState.Unmounted)
        {
            throw new InvalidOperationException("Przed edycją konfiguracji odłącz dysk.");
        }

        // The name is trimmed and the letter upper-cased here too, matching how BuildConfiguration
        // stores new disks.
        all[index] = all[index] with
        {
            DisplayName = request.DisplayName.Trim(),
            CacheLimitBytes = request.CacheLimitBytes,
            PreferredDriveLetter = char.ToUpperInvariant(request.DriveLetter),
            AutoMount = request.AutoMount
        };
        // The whole list is written back, not just the changed entry.
        await configurations.SaveAsync(all, ct).ConfigureAwait(false);
        return all[index];
    }

    /// <summary>
    /// Removes only the configuration entry. The log line records that remote storage and the local
    /// cache are left in place.
    /// </summary>
    private async Task<bool> DeleteDiskConfigurationAsync(DiskIdRequest request, CancellationToken ct)
    {
        // The mount check runs before loading, so a mounted disk is rejected even if it has no
        // saved configuration.
        if (runtime.GetStatus(request.DiskId).MountState != DiskMountState.Unmounted)
        {
            throw new InvalidOperationException("Przed usunięciem konfiguracji odłącz dysk.");
        }

        List<DiskConfiguration> all = (await configurations.LoadAsync(ct).ConfigureAwait(false)).ToList();
        // RemoveAll drops every entry with this DiskId; a count of zero means the ID was unknown.
        if (all.RemoveAll(item => item.DiskId == request.DiskId) == 0)
        {
            throw new KeyNotFoundException("Nie znaleziono konfiguracji dysku.");
        }

        await configurations.SaveAsync(all, ct).ConfigureAwait(false);
        log.Write($"Disk {request.DiskId}: usunięto wyłącznie konfigurację; remote storage i cache pozostawiono bez zmian.");
        return true;
    }

    private async Task<BelviFen.Management.RecoveryArchiveResult> ArchiveRecoveryCacheAsync(BelviFen.Management.ArchiveRecoveryCacheRequest request, CancellationToken ct)
    {
        if (runtime.GetStatus(request.DiskId).MountState != DiskMountState.Unmounted)
        {
            throw new InvalidOperationException("Cache recovery można zarchiwizować wyłącznie wtedy, gdy dysk jest odłączony.");
        }

        // SingleOrDefault throws if two entries share the DiskId, and the ?? throw handles the
        // not-found case.
        DiskConfiguration disk = (await configurations.LoadAsync(ct).ConfigureAwait(false))
            .SingleOrDefault(item => item.DiskId == request.DiskId)
            ?? throw new KeyNotFoundException("Nie znaleziono konfiguracji dysku.");
        // A Google Drive disk is rejected here when Google Drive disks are disabled, before the
        // recovery cache is touched.
        EnsureProviderDiskOperationsEnabled(disk.Provider);
        BelviFen.Management.RecoveryArchiveResult result = await recoveryCache.ArchiveAsync(disk, request.ConfirmUseRemoteVersion, ct).ConfigureAwait(false);
        log.Write($"Disk {request.DiskId}: recovery cache archived path={result.ArchivePath} " +
                 $"wal={result.WalFiles} bytes={result.ArchivedBytes}; remote storage unchanged.");
        return result;
    }

    /// <summary>
    /// Resumes creating a new disk whose storage setup did not finish. It recreates the manifest
    /// when it is missing and the provider is installation-bound, then verifies the manifest and
    /// ownership, requires that no block data exists, rewrites the manifest in canonical form, and
    /// authorizes the current workflow to create the disk.
    /// </summary>
    private async Task<bool> ResumeNewDiskSetupAsync(DiskIdRequest request, CancellationToken ct)
    {
        IReadOnlyList<DiskConfiguration> disks = await configurations.LoadAsync(ct).ConfigureAwait(false);
        DiskConfiguration disk = disks.SingleOrDefault(item => item.DiskId == request.DiskId)
            ?? throw new KeyNotFoundException("Nie znaleziono konfiguracji dysku.");
        EnsureProviderDiskOperationsEnabled(disk.Provider);
        // Only disks still flagged NewDiskPendingInitialization may resume; any other disk fails
        // here.
        if (!disk.NewDiskPendingInitialization)
        {
            throw new InvalidOperationException("Ten dysk nie oczekuje na inicjalizację nowego storage.");
        }

        // The store is disposed when the method exits, whether it returns or throws.
        await using IChunkStore store = await OpenStoreAsync(disk.Provider, disk.RemotePath, disk.CredentialId, ct);
        FolderInspection inspection = await ManifestInspector.InspectAsync(store, ct).ConfigureAwait(false);
        // OneDrive and Google Drive disks without a recognised existing disk get their manifest
        // rebuilt, but only after ownership by this installation has been verified.
        if (IsInstallationBound(disk.Provider) && inspection.Kind != FolderInspectionKind.ExistingDisk)
        {
            Guid installationId = await installationIdentity.GetOrCreateAsync(ct).ConfigureAwait(false);
            await InstallationBoundOwnership.VerifyAsync(store, disk.DiskId, installationId, ct).ConfigureAwait(false);
            // Lists every key in the store root. Any key other than the ownership file and the two
            // integrity files blocks the resume, so the manifest is never recreated over unknown
            // data.
            await foreach (string key in store.ListAsync(string.Empty, ct).ConfigureAwait(false))
            {
                if (!key.Equals("disk-ownership.json", StringComparison.Ordinal) &&
                    !key.Equals("integrity/format.json", StringComparison.Ordinal) &&
                    !key.Equals("integrity/status.json", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Safety guard: niedokończony storage zawiera nieoczekiwany obiekt '" + key + "'. Wznowienie zostało zablokowane.");
                }
            }

            // The rebuilt manifest uses version 1 and the configured disk ID, logical size, chunk
            // size and sector size, so the comparison below passes only if the write succeeded.
            await ManifestInspector.CreateAsync(
                store,
                new BelviFenManifest(1, disk.DiskId, disk.LogicalSize, disk.ChunkSize, disk.SectorSize),
                ct).ConfigureAwait(false);
            // The store is inspected again so that the checks below run on what the store now
            // holds, not on the earlier result.
            inspection = await ManifestInspector.InspectAsync(store, ct).ConfigureAwait(false);
            log.Write($"Disk {disk.DiskId}: odtworzono brakujący manifest niedokończonego workflow {disk.Provider}; " +
                     "ownership zweryfikowany, blocks puste.");
        }

        BelviFenManifest manifest = inspection.Manifest;
        // Every geometry field must match the configuration exactly. For example, a manifest with
        // a 4096-byte sector size is rejected for a configuration with a 512-byte sector size.
        if (inspection.Kind != FolderInspectionKind.ExistingDisk ||
            manifest is null ||
            manifest.DiskId != disk.DiskId ||
            manifest.LogicalSize != disk.LogicalSize ||
            manifest.ChunkSize != disk.ChunkSize ||
            manifest.SectorSize != disk.SectorSize)
        {
            throw new InvalidOperationException("Safety guard: manifest nie odpowiada niedokończonej konfiguracji.");
        }

        if (IsInstallationBound(disk.Provider))
        {
            // Ownership is checked again for installation-bound providers, which also covers the
            // case where the manifest already existed and the rebuild branch was skipped.
            await InstallationBoundOwnership.VerifyAsync(store, disk.DiskId, await installationIdentity.GetOrCreateAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        }

        // The loop body throws on the first key it finds, so the loop finishes only when the
        // "blocks" prefix is empty.
        await foreach (string existing in store.ListAsync("blocks", ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Safety guard: storage zawiera już dane blokowe (" + existing + "). Resume formatowania jest zabronione.");
        }

        await ManifestInspector.WriteCanonicalAsync(store, manifest, ct).ConfigureAwait(false);
        // Authorization is granted only after the manifest has been written, and only for this
        // DiskId.
        lifecycle.AuthorizeNewDiskCreatedByCurrentWorkflow(disk.DiskId);
        log.Write($"Disk {disk.DiskId}: jawnie wznowiono setup; manifest zgodny, blocks puste.");
        return true;
    }

    private Task<DisconnectResult> UnmountAsync(UnmountRequest request, CancellationToken ct)
    {
        return lifecycle.UnmountAsync(request.DiskId, request.DisconnectAnyway, ct, null);
    }

    /// <summary>
    /// Turns a Dropbox credential that exists only on a disk configuration into a provider-level
    /// entry. Nothing happens if a Dropbox provider entry already exists or if no Dropbox disk has
    /// a non-blank credential ID.
    /// </summary>
    private async Task EnsureProviderMigrationAsync(CancellationToken ct)
    {
        IReadOnlyList<ProviderConfiguration> providers = await this.providers.LoadAsync(ct).ConfigureAwait(false);
        List<ProviderConfiguration> configured = providers.ToList();
        if (configured.Any(item => item.Provider == StorageProvider.Dropbox))
        {
            return;
        }

        // Takes the first matching disk in list order, so if several Dropbox disks hold different
        // credentials, only the first one is adopted.
        string credentialId = (await configurations.LoadAsync(ct).ConfigureAwait(false))
            .FirstOrDefault(item => item.Provider == StorageProvider.Dropbox && !string.IsNullOrWhiteSpace(item.CredentialId))
            ?.CredentialId;
        if (credentialId == null)
        {
            return;
        }

        // The adopted entry is marked as a developer access token and timestamped with the current
        // UTC time.
        configured.Add(new ProviderConfiguration(
            StorageProvider.Dropbox,
            credentialId,
            "Poświadczenie istniejącego dysku",
            DateTimeOffset.UtcNow,
            ProviderAuthenticationKind.DeveloperAccessToken,
            null,
            false,
            null));
        await this.providers.SaveAsync(configured, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for Local storage, the caller's credential ID when it is non-blank, and
    /// otherwise the provider's configured credential after the Dropbox migration has run.
    /// </summary>
    private async Task<string> ResolveCredentialAsync(StorageProvider provider, string requested, CancellationToken ct)
    {
        if (provider == StorageProvider.Local)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(requested))
        {
            return requested;
        }

        await EnsureProviderMigrationAsync(ct).ConfigureAwait(false);
        // SingleOrDefault throws if more than one provider entry exists for the same provider.
        string credentialId = (await providers.LoadAsync(ct).ConfigureAwait(false))
            .SingleOrDefault(item => item.Provider == provider)
            ?.CredentialId;
        if (credentialId == null)
        {
            throw new InvalidOperationException(ProviderProductCatalog.Get(provider).DisplayName + " nie jest skonfigurowany. Skonfiguruj konto w zakładce Dostawcy chmury.");
        }

        return credentialId;
    }

    /// <summary>
    /// The ordinal, case-sensitive comparison means IDs that differ only in letter case count as
    /// different credentials.
    /// </summary>
    private async Task<bool> CredentialIsUsedByDiskAsync(string credentialId, CancellationToken ct)
    {
        return (await configurations.LoadAsync(ct).ConfigureAwait(false))
            .Any(item => string.Equals(item.CredentialId, credentialId, StringComparison.Ordinal));
    }

    private void EnsureDropboxDisksUnmounted(IEnumerable<DiskConfiguration> disks)
    {
        // Throws if any Dropbox disk is in any state other than Unmounted; other providers' disks
        // are ignored.
        if (disks.Where(item => item.Provider == StorageProvider.Dropbox)
            .Any(item => runtime.GetStatus(item.DiskId).MountState != DiskMountState.Unmounted))
        {
            throw new InvalidOperationException("Przed zmianą konta Dropbox odłącz wszystkie dyski Dropbox.");
        }
    }

    /// <summary>
    /// The same check as the Dropbox variant, for any provider, with the display name placed in the
    /// error message.
    /// </summary>
    private void EnsureProviderDisksUnmounted(IEnumerable<DiskConfiguration> disks, StorageProvider provider, string displayName)
    {
        if (disks.Where(item => item.Provider == provider)
            .Any(item => runtime.GetStatus(item.DiskId).MountState != DiskMountState.Unmounted))
        {
            throw new InvalidOperationException("Przed zmianą konta " + displayName + " odłącz wszystkie jego dyski.");
        }
    }

    /// <summary>
    /// Returns a new array in which every Dropbox disk points at the given credential and every
    /// other disk is passed through unchanged.
    /// </summary>
    private static IReadOnlyList<DiskConfiguration> RebindDropboxDisks(IEnumerable<DiskConfiguration> disks, string credentialId)
    {
        return disks.Select(item => item.Provider != StorageProvider.Dropbox
            ? item
            : item with { CredentialId = credentialId }).ToArray();
    }

    /// <summary>
    /// Writes the previous provider and disk lists back, providers first. CancellationToken.None
    /// lets the rollback run even after the caller's token is cancelled. A failure is logged and
    /// not rethrown, so the caller's original exception is the one that propagates.
    /// </summary>
    private async Task RestoreProviderBindingAsync(IReadOnlyCollection<ProviderConfiguration> previousProviders, IReadOnlyCollection<DiskConfiguration> previousDisks)
    {
        try
        {
            await providers.SaveAsync(previousProviders, CancellationToken.None).ConfigureAwait(false);
            await configurations.SaveAsync(previousDisks, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            log.Write($"Provider credential binding rollback failed: {ex}");
        }
    }

    /// <summary>
    /// Reads the raw secret from the credential store and parses it into the Dropbox form; the
    /// OneDrive and Google Drive helpers below follow the same pattern.
    /// </summary>
    private async ValueTask<DropboxStoredCredential> DropboxCredentialAsync(string credentialId, CancellationToken ct)
    {
        return DropboxStoredCredential.Parse(await credentials.RetrieveAsync(credentialId, ct).ConfigureAwait(false));
    }

    private async ValueTask<DropboxFolderClient> DropboxClientAsync(string credentialId, CancellationToken ct)
    {
        return new DropboxFolderClient(await DropboxCredentialAsync(credentialId, ct).ConfigureAwait(false), default(TimeSpan?));
    }

    private async ValueTask<OneDriveStoredCredential> OneDriveCredentialAsync(string credentialId, CancellationToken ct)
    {
        return OneDriveStoredCredential.Parse(await credentials.RetrieveAsync(credentialId, ct).ConfigureAwait(false));
    }

    private async ValueTask<GoogleDriveStoredCredential> GoogleDriveCredentialAsync(string credentialId, CancellationToken ct)
    {
        return GoogleDriveStoredCredential.Parse(await credentials.RetrieveAsync(credentialId, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Serializes the credential and stores it under the same ID, which replaces the stored value
    /// for that ID.
    /// </summary>
    private ValueTask PersistOneDriveCredentialAsync(string credentialId, OneDriveStoredCredential credential, CancellationToken ct)
    {
        return new ValueTask(credentials.StoreAsync(credentialId, credential.Serialize(), ct));
    }

    /// <summary>
    /// Builds the store for the disk's provider. Cloud providers need a credential ID, and a null
    /// one throws InvalidDataException before the credential store is read.
    /// </summary>
    private async ValueTask<IChunkStore> OpenStoreAsync(StorageProvider provider, string path, string credentialId, CancellationToken ct)
    {
        switch (provider)
        {
            case StorageProvider.Local:
                return new LocalChunkStore(path);
            case StorageProvider.Dropbox:
                return new DropboxChunkStore(
                    await DropboxCredentialAsync(credentialId ?? throw new InvalidDataException("Brak credential Dropbox."), ct).ConfigureAwait(false),
                    path,
                    log.Write,
                    3,
                    default(TimeSpan?));
            case StorageProvider.OneDrive:
                return new OneDriveVersionedObjectStore(
                    await OneDriveCredentialAsync(credentialId ?? throw new InvalidDataException("Brak credential OneDrive."), ct).ConfigureAwait(false),
                    path,
                    log.Write,
                    null,
                    (updated, token) => PersistOneDriveCredentialAsync(credentialId, updated, token));
            // When Google Drive disks are disabled this case does not match and control falls
            // through to the NotSupportedException below, as it does for any provider not listed.
            case StorageProvider.GoogleDrive when providerAvailability.GoogleDriveDisksEnabled:
                return new GoogleDriveObjectStore(
                    await GoogleDriveCredentialAsync(credentialId ?? throw new InvalidDataException("Brak credential Google Drive."), ct).ConfigureAwait(false),
                    path,
                    log.Write,
                    null);
        }

        throw new NotSupportedException($"Provider {provider} nie jest dostępny do operacji storage w tym wydaniu.");
    }

    /// <summary>
    /// Creates the configuration for a new disk. The cache path falls back to a BelviFen\Cache
    /// folder under the common application data folder and is always made absolute.
    /// </summary>
    private static DiskConfiguration BuildConfiguration(
        Guid id,
        string name,
        StorageProvider provider,
        string path,
        long logicalSize,
        int chunkSize,
        int sectorSize,
        long cacheLimit,
        char letter,
        bool autoMount,
        string credential,
        bool isNew,
        IReadOnlyCollection<DiskConfiguration> existing,
        string cachePath = null)
    {
        // Picks the lowest port from 3260 to 3360 that no existing disk uses. For example, with
        // 3260 and 3261 taken it returns 3262. If all 101 ports are taken, First throws
        // InvalidOperationException.
        int port = Enumerable.Range(3260, 101)
            .First(candidate => existing.All(item => item.TargetPort != candidate));
        return new DiskConfiguration
        {
            DiskId = id,
            DisplayName = name.Trim(),
            Provider = provider,
            RemotePath = path,
            LogicalSize = logicalSize,
            ChunkSize = chunkSize,
            SectorSize = sectorSize,
            CachePath = Path.GetFullPath(string.IsNullOrWhiteSpace(cachePath)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelviFen", "Cache")
                : cachePath),
            CacheLimitBytes = cacheLimit,
            PreferredDriveLetter = char.ToUpperInvariant(letter),
            TargetIqn = $"iqn.2026-10.example.belvifen:{id:N}",
            TargetPort = port,
            AutoMount = autoMount,
            NewDiskPendingInitialization = isNew,
            CredentialId = credential
        };
    }

    /// <summary>
    /// These providers require the storage ownership record to match this installation's ID.
    /// </summary>
    private static bool IsInstallationBound(StorageProvider provider)
    {
        return provider is StorageProvider.GoogleDrive or StorageProvider.OneDrive;
    }

    private void EnsureProviderDiskOperationsEnabled(StorageProvider provider)
    {
        if (provider == StorageProvider.GoogleDrive && !providerAvailability.GoogleDriveDisksEnabled)
        {
            throw new NotSupportedException("Obsługa dysków Google Drive nie jest dołączona do tego wydania BelviFen.");
        }
    }

    /// <summary>
    /// Requires a non-blank name, a logical size of at least 64 MiB that is a multiple of 512, a
    /// cache limit of at least 4 MiB, and a drive letter from D to Z. For example, 100,000,000
    /// bytes passes because 100,000,000 / 512 = 195,312.5 is not whole... no: 100,000,000 is
    /// rejected since it is not a multiple of 512, while 67,108,864 (64 MiB) passes.
    /// </summary>
    private static void ValidateNewRequest(string name, long logicalSize, long cacheLimit, char letter)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Nazwa dysku jest wymagana.");
        }

        if (logicalSize < 64L * 1024 * 1024 || logicalSize % 512L != 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(logicalSize));
        }

        if (cacheLimit < 4L * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(cacheLimit));
        }

        // The letter is upper-cased before the range check, so 'e' passes and 'c' is rejected as
        // 'C'.
        char upper = char.ToUpperInvariant(letter);
        if (upper < 'D' || upper > 'Z')
        {
            throw new ArgumentOutOfRangeException(nameof(letter));
        }
    }

    /// <summary>
    /// Holds the provider, plan, manifest, credential, fork operations, coordinator and resume flag
    /// for a recovery fork as one immutable value.
    /// </summary>
    private sealed record PendingRecoveryFork(
        StorageProvider Provider,
        RecoveryForkPlan Plan,
        BelviFenManifest Manifest,
        string CredentialId,
        IRecoveryForkOperations Operations,
        RecoveryForkCoordinator Coordinator,
        bool Resume
    );
}
