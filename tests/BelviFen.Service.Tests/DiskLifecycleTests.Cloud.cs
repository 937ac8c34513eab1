/*
 * Covers OneDrive and Google Drive by sending named commands through _host's dispatcher.
 * Provider-specific command names are built from a prefix plus ServiceTestHost.Name(provider). The
 * theories check several flows: sign-in, listing, testing and removal of an account; creating and
 * listing folders; classifying folders and refusing to attach a disk owned by another installation
 * while re-attaching an own disk; and a recovery fork cancelled mid-copy and then resumed. The
 * last flow repairs a damaged cache chunk from the remote, while a damaged remote chunk is
 * reported but not rewritten.
 */
using BelviFen.Management;
using BelviFen.Recovery;
using BelviFen.Storage.Chunk;

namespace BelviFen.Service.Tests;

/// <summary>OneDrive and Google Drive through the dispatcher, on the cloud stand-in.</summary>
public sealed partial class DiskLifecycleTests
{
    [Theory]
    [InlineData(StorageProvider.OneDrive)]
    [InlineData(StorageProvider.GoogleDrive)]
    public async Task SignInConnectsTheAccountWhichIsListedTestedAndRemoved(StorageProvider provider)
    {
        // A sign-in whose state value does not match is rejected with InvalidOperationException
        // before any account is bound.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _host.SignInAsync(provider, state: "forged"));
        var connected = await _host.SignInAsync(provider);

        var listed = await _host.ListedAsync(provider);
        // The listing reports the account as configured, with the account name and the same
        // credential id as the sign-in.
        Assert.Equal((true, "Stand-in User", connected.CredentialId), (listed.IsConfigured, listed.Account, listed.CredentialId));
        Assert.Equal(connected.CredentialId, ((CloudProviderView)(await _host.DispatchAsync("TestConfigured" + ServiceTestHost.Name(provider), new { }))!).CredentialId);

        // A sign-in whose disk save fails leaves the earlier account bound.
        Directory.CreateDirectory(Path.Combine(_host.Root, "disks.json.tmp"));
        // A directory occupying the "disks.json.tmp" path makes the configuration save fail, and
        // the second sign-in surfaces UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _host.SignInAsync(provider));
        // The directory is removed again, so later saves succeed.
        Directory.Delete(Path.Combine(_host.Root, "disks.json.tmp"));
        Assert.Equal(connected.CredentialId, ((CloudProviderView)(await _host.DispatchAsync("TestConfigured" + ServiceTestHost.Name(provider), new { }))!).CredentialId);
        // Removal returns true, after which the listing shows no account and no credential.
        Assert.Equal(true, await _host.DispatchAsync("Remove" + ServiceTestHost.Name(provider) + "Configuration", new { }));
        listed = await _host.ListedAsync(provider);
        Assert.Equal((false, null, null), (listed.IsConfigured, listed.Account, listed.CredentialId));
    }

    [Theory]
    [InlineData(StorageProvider.OneDrive)]
    [InlineData(StorageProvider.GoogleDrive)]
    public async Task FoldersAreCreatedAndListedUnderTheParentGiven(StorageProvider provider)
    {
        await _host.SignInAsync(provider);
        // A null parent creates the folder at the top level of the account.
        var parent = await _host.CreateFolderAsync(provider, null, "Dyski");
        var child = await _host.CreateFolderAsync(provider, parent.Path, "dysk");

        Assert.Equal(parent.Path, child.ParentPath);
        // Listing is one level deep: the parent shows only the child, and the top level shows only
        // the parent.
        Assert.Equal([child.Path], (await ListFoldersAsync(provider, parent.Path)).Select(folder => folder.Path));
        Assert.Equal([parent.Path], (await ListFoldersAsync(provider, null)).Select(folder => folder.Path));
    }

    [Theory]
    [InlineData(StorageProvider.OneDrive)]
    [InlineData(StorageProvider.GoogleDrive)]
    public async Task InspectFolderTellsEmptyOwnAndForeignDisksAndAnOwnDiskIsAttachedUpdatedAndDeleted(StorageProvider provider)
    {
        // The owner is a random installation id, so this disk belongs to another installation.
        var foreign = await _host.NewDiskAsync(provider, pendingInitialization: false, owner: Guid.NewGuid());
        var empty = await _host.CreateFolderAsync(provider, null, "pusty");
        Assert.Equal(FolderInspectionKind.Empty, (await InspectAsync(provider, empty.Path)).Kind);
        var inspected = await InspectAsync(provider, foreign.RemotePath);
        // A foreign disk is recognised as a disk but flagged as needing a recovery fork.
        Assert.Equal((FolderInspectionKind.ExistingDisk, true), (inspected.Kind, inspected.RequiresRecoveryFork));
        // Attaching a foreign disk directly is refused with UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _host.DispatchAsync("AttachDisk", AttachRequest(provider, foreign.RemotePath, inspected.Manifest!)));

        var own = await _host.NewDiskAsync(provider, pendingInitialization: false);
        // DeleteDiskConfiguration removes only the local configuration; the remote manifest
        // remains.
        Assert.Equal(true, await _host.DispatchAsync("DeleteDiskConfiguration", new { own.DiskId }));
        Assert.Empty(await _host.Get<IDiskConfigurationStore>().LoadAsync());
        inspected = await InspectAsync(provider, own.RemotePath);
        // The own disk keeps its id and needs no fork.
        Assert.Equal((FolderInspectionKind.ExistingDisk, false, own.DiskId), (inspected.Kind, inspected.RequiresRecoveryFork, inspected.Manifest!.DiskId));
        // Re-attaching restores the configuration with the original disk id and credential.
        var attached = (DiskConfiguration)(await _host.DispatchAsync("AttachDisk", AttachRequest(provider, own.RemotePath, inspected.Manifest)))!;
        Assert.Equal((own.DiskId, own.CredentialId), (attached.DiskId, attached.CredentialId));
        var updated = (DiskConfiguration)(await _host.DispatchAsync("UpdateDisk", new UpdateDiskRequest(own.DiskId, "Zmieniony", 2 * DiskSize, 'f', true)))!;
        // The lower-case 'f' is stored as 'F', and the cache limit becomes twice DiskSize.
        Assert.Equal(("Zmieniony", 2 * DiskSize, 'F', true), (updated.DisplayName, updated.CacheLimitBytes, updated.PreferredDriveLetter, updated.AutoMount));
        Assert.Equal(updated, (await _host.Get<IDiskConfigurationStore>().LoadAsync()).Single());
    }

    [Theory]
    [InlineData(StorageProvider.OneDrive, "/graph/monitor/")]
    [InlineData(StorageProvider.GoogleDrive, "/copy")]
    public async Task RecoveryForkCopiesAForeignDiskToANewDiskAndResumesAfterAnInterruption(StorageProvider provider, string copyPath)
    {
        // The source is a disk of another installation with integrity protection and data.
        var source = await _host.NewDiskAsync(provider, pendingInitialization: false, owner: Guid.NewGuid());
        var data = new byte[8192];
        Random.Shared.NextBytes(data);
        var integrity = await IntegrityChunkStore.OpenAsync(await _host.OpenStoreAsync(source), source.DiskId);
        // Initialize creates the integrity records before any data is written.
        await integrity.ScanAsync(IntegrityScanMode.Initialize);
        await using (var storage = await ChunkBlockStorage.OpenAsync(integrity, DiskSize, source.ChunkSize, 512, source.DiskId))
            await storage.WriteAsync(source.ChunkSize - 4096, data);
        var parent = await _host.CreateFolderAsync(provider, null, "Odzyskane");
        var prepare = new PrepareRecoveryForkRequest(provider, source.RemotePath, parent.Path, "Kopia", (await InspectAsync(provider, source.RemotePath)).Manifest!);
        // The preparation fixes the transaction id and the destination disk id used by the rest of
        // the test.
        var plan = (RecoveryForkPreparation)(await _host.DispatchAsync("PrepareRecoveryFork", prepare))!;
        try
        {
            // The copy stalls and the operation is cancelled; a second preparation finds the plan.
            var begin = new BeginRecoveryForkRequest(plan.TransactionId, "Odzyskany", DiskSize, 'G', false, Path.Combine(_host.Root, "Cache"));
            // Any request whose path contains copyPath is held by the host, so the copy stops
            // partway.
            _host.Stall = path => path.Value!.Contains(copyPath, StringComparison.Ordinal);
            // BeginRecoveryFork returns a progress record at once; the copy keeps running in the
            // background.
            var interrupted = (ManagementOperationProgress)(await _host.DispatchAsync("BeginRecoveryFork", begin))!;
            // Waits up to 30 seconds for the host to report that a copy request is held.
            await _host.Stalled.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await _host.DispatchAsync("CancelOperation", new { interrupted.OperationId });
            Assert.Equal(ManagementOperationState.Canceled, (await _host.WaitAsync(interrupted)).State);
            // Clearing the predicate lets later copy requests through.
            _host.Stall = null;
            // Preparing again returns a plan equal to the first, so the interrupted transaction is
            // found rather than replaced.
            Assert.Equal(plan, (RecoveryForkPreparation)(await _host.DispatchAsync("PrepareRecoveryFork", prepare))!);

            // The same begin request resumes and runs to completion.
            var resumed = await _host.RunAsync("BeginRecoveryFork", begin);

            Assert.Equal(ManagementOperationState.Completed, resumed.State);
            var disk = (await _host.Get<IDiskConfigurationStore>().LoadAsync()).Single(item => item.DiskId == plan.DestinationDiskId);
            var copy = await InspectAsync(provider, disk.RemotePath);
            // The copy carries the destination's own disk id, so it is an own disk needing no
            // fork.
            Assert.Equal((plan.DestinationDiskId, false), (copy.Manifest!.DiskId, copy.RequiresRecoveryFork));
            await using var copied = await ChunkBlockStorage.OpenAsync(await _host.OpenStoreAsync(disk), DiskSize, disk.ChunkSize, 512, disk.DiskId);
            var read = new byte[data.Length];
            // Reading the same range from the copy returns exactly the bytes written across the
            // chunk boundary.
            await copied.ReadAsync(source.ChunkSize - 4096, read);
            Assert.Equal(data, read);
        }
        finally
        {
            // The dispatcher keeps fork journals in the service's data folder.
            var forks = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelviFen", "Recovery", "forks");
            // File.Delete does not throw when the file is absent, so this runs even if no journal
            // was written.
            System.IO.File.Delete(Path.Combine(forks, $"{plan.TransactionId:D}.json"));
            // The forks folder is removed only when empty, so journals of other transactions stay.
            if (Directory.Exists(forks) && !Directory.EnumerateFileSystemEntries(forks).Any())
                Directory.Delete(forks);
        }
    }

    [Theory]
    [InlineData(StorageProvider.OneDrive)]
    [InlineData(StorageProvider.GoogleDrive)]
    public async Task DamagedCacheCopyIsRepairedFromTheRemoteAndADamagedRemoteChunkIsFoundButNotRewritten(StorageProvider provider)
    {
        var disk = await _host.NewDiskAsync(provider, pendingInitialization: true);
        var lifecycle = _host.Get<DiskLifecycleCoordinator>();
        // The disk is created pending initialization, so it must be authorized for this workflow
        // before it can be mounted.
        lifecycle.AuthorizeNewDiskCreatedByCurrentWorkflow(disk.DiskId);
        await lifecycle.MountAsync(disk.DiskId, CancellationToken.None);
        // The qemu-io command writes 8 KiB of the byte 7 at offset 1 MiB, leaving data to flush
        // for chunk 0 before the unmount.
        await QemuIoAsync(disk, "write -P 7 1M 8k");
        await lifecycle.UnmountAsync(disk.DiskId, false, CancellationToken.None, null);
        const string key = "blocks/0000000000000000.blk";
        // The cached file for chunk 0 is named after the escaped key, with "/" becoming "%2F". It
        // is overwritten with a full chunk of zeros, so only the cache copy is damaged.
        await System.IO.File.WriteAllBytesAsync(Path.Combine(disk.CachePath, disk.DiskId.ToString("D"), "chunks", Uri.EscapeDataString(key) + ".chunk"), new byte[disk.ChunkSize]);
        // The plan repairs the cache from the verified remote copy, and the operation completes.
        Assert.Equal((ManagementOperationState.Completed, "Naprawiono i zweryfikowano 1 chunków."), await RepairAsync(disk, RecoveryProblemKind.RepairableRemoteCopy, RepairSourceKind.VerifiedRemote));

        // Rewriting a remote chunk needs conditional writes, which neither provider offers.
        await using (var remote = await _host.OpenStoreAsync(disk))
            await remote.WriteAsync(key, new byte[disk.ChunkSize]);
        // The full scan finds exactly one issue: the remote chunk just zeroed.
        var scan = await _host.RunAsync("BeginRecoveryScan", new IntegrityScanRequest(disk.DiskId, IntegrityScanMode.Full));
        Assert.Equal(key, Assert.Single(scan.IntegrityReport!.Issues).Key);
        // This time the plan picks the clean cache copy as source, but the operation ends Failed
        // with the provider's CAS message, and the remote chunk is left unchanged.
        Assert.Equal((ManagementOperationState.Failed, "Provider nie obsługuje operacji CAS/revision."), await RepairAsync(disk, RecoveryProblemKind.RepairableCleanCache, RepairSourceKind.VerifiedLocalClean));
    }

    /// <summary>AnalyzeRepair, its one item's problem and source checked, then BeginRepair of that plan.</summary>
    private async Task<(ManagementOperationState, string?)> RepairAsync(DiskConfiguration disk, RecoveryProblemKind problem, RepairSourceKind source)
    {
        // The plan must hold a single item; its problem and source are checked before BeginRepair
        // runs that plan by id.
        var plan = (RepairPlan)(await _host.DispatchAsync("AnalyzeRepair", new AnalyzeRepairRequest(disk.DiskId)))!;
        var item = Assert.Single(plan.Items);
        Assert.Equal((problem, source), (item.Problem, item.Source));
        var repair = await _host.RunAsync("BeginRepair", new ExecuteRepairRequest(disk.DiskId, plan.PlanId));
        return (repair.State, repair.Message);
    }

    /// <summary>
    /// Folder listings come back as DropboxFolderView for every provider.
    /// </summary>
    private async Task<IReadOnlyList<DropboxFolderView>> ListFoldersAsync(StorageProvider provider, string? path)
        => (IReadOnlyList<DropboxFolderView>)(await _host.DispatchAsync("List" + ServiceTestHost.Name(provider) + "Folders", new { Path = path }))!;

    private async Task<FolderInspection> InspectAsync(StorageProvider provider, string path)
        => (FolderInspection)(await _host.DispatchAsync("InspectFolder", new { Provider = provider, Path = path }))!;

    private AttachDiskRequest AttachRequest(StorageProvider provider, string path, BelviFenManifest manifest)
        => new("Podłączony", provider, path, manifest, DiskSize, 'E', false, null!, Path.Combine(_host.Root, "Cache"));
}
