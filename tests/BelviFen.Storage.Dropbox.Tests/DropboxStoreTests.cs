/*
 * Tests the Dropbox chunk store, along with the lease manager and the coordinator built on it.
 * xUnit makes a new instance for each test, so the constructor points BELVIFEN_DROPBOX_ROOT at a
 * fresh account folder and Dispose deletes it afterwards. Stores see shared data through the
 * folder path they are given, so two stores with different developer tokens on "/disks/two" see
 * the same lease. The coordinator test relies on renewal in the background continuing past the
 * lease's time to live.
 */
using BelviFen.Leasing;
using BelviFen.Storage.Chunk;

namespace BelviFen.Storage.Dropbox.Tests;

/// <summary>Runs against the Dropbox SDK stand-in, with its account folder in a fresh temp folder.</summary>
public sealed class DropboxStoreTests : IDisposable
{
    /// <summary>
    /// The folder is created in the field initializer, before the constructor body sets the
    /// environment variable to it.
    /// </summary>
    private readonly string _account = Directory.CreateTempSubdirectory("belvifen-dropbox-").FullName;

    public DropboxStoreTests() => Environment.SetEnvironmentVariable("BELVIFEN_DROPBOX_ROOT", _account);

    public void Dispose() => Directory.Delete(_account, recursive: true);

    [Fact]
    public async Task StoreWritesReadsListsAndGuardsRevisions()
    {
        await using var store = new DropboxChunkStore(DropboxStoredCredential.Developer("dev-token"), "/disks/one");
        await store.WriteAsync("chunks/0.bin", new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, await store.ReadAsync("chunks/0.bin"));

        var first = await store.GetRevisionMetadataAsync("chunks/0.bin");
        // This write succeeds because the revision it names is still the current one.
        await store.WriteIfRevisionAsync("chunks/0.bin", new byte[] { 4 }, first.Revision);
        // After the write above that revision is stale, so the same condition is now refused.
        await Assert.ThrowsAsync<RemoteWriteConflictException>(() => store.WriteIfRevisionAsync("chunks/0.bin", new byte[] { 5 }, first.Revision).AsTask());
        // Create-if-absent fails because the key already exists.
        await Assert.ThrowsAsync<RemoteWriteConflictException>(() => store.CreateIfAbsentAsync("chunks/0.bin", new byte[] { 6 }).AsTask());
        Assert.Equal(new byte[] { 4 }, await store.ReadAsync("chunks/0.bin"));
        // The first revision stays readable after the overwrite, and the key now holds two
        // revisions.
        Assert.Equal(new byte[] { 1, 2, 3 }, await store.ReadRevisionAsync("chunks/0.bin", first.Revision));
        Assert.Equal(2, (await store.ListRevisionsAsync("chunks/0.bin")).Count);

        // More keys than one listing page, so the listing follows the cursor.
        await Task.WhenAll(Enumerable.Range(1, 120).Select(index => store.WriteAsync($"chunks/{index}.bin", new byte[] { (byte)index }).AsTask()));
        var keys = await store.ListAsync("chunks/").ToListAsync();
        // The 120 new keys plus "chunks/0.bin" make 121; Distinct would expose a key repeated
        // across pages.
        Assert.Equal(121, keys.Distinct().Count());
    }

    [Fact]
    public async Task LeaseIsAcquiredRenewedAndRefusedToASecondOwner()
    {
        var diskId = Guid.NewGuid();
        var options = new RemoteLeaseOptions();
        await using var first = new DropboxChunkStore(DropboxStoredCredential.Developer("first"), "/disks/two");
        await using var second = new DropboxChunkStore(DropboxStoredCredential.Developer("second"), "/disks/two");

        var held = await new DropboxRemoteLeaseManager(first, options).AcquireAsync(diskId, Guid.NewGuid(), Guid.NewGuid());
        // Renewal runs on a new manager given only the held lease, so it cannot depend on state
        // kept by the manager that acquired it.
        var renewed = await new DropboxRemoteLeaseManager(first, options).RenewAsync(held);
        // Renewal rewrites the lease object, so its revision changes, while the fencing token
        // stays the same.
        Assert.NotEqual(held.Revision, renewed.Revision);
        Assert.Equal(held.Lease.FencingToken, renewed.Lease.FencingToken);

        // The second store uses another token on the same folder and finds the live lease.
        await Assert.ThrowsAsync<LeaseConflictException>(() =>
            new DropboxRemoteLeaseManager(second, options).AcquireAsync(diskId, Guid.NewGuid(), Guid.NewGuid()).AsTask());
        // A clock running ahead of the server's does not make the live lease look expired.
        await Assert.ThrowsAsync<LeaseConflictException>(() => new DropboxRemoteLeaseManager(second, options,
            timeProvider: new ClockAhead(TimeSpan.FromMinutes(2))).AcquireAsync(diskId, Guid.NewGuid(), Guid.NewGuid()).AsTask());
    }

    [Fact]
    public async Task CoordinatorRenewsAgainAfterAReleaseAndASecondAcquire()
    {
        var diskId = Guid.NewGuid();
        // Renewing every 200 ms keeps a lease with a 2-second time to live alive.
        var options = new RemoteLeaseOptions { TimeToLive = TimeSpan.FromSeconds(2), RenewInterval = TimeSpan.FromMilliseconds(200) };
        await using var store = new DropboxChunkStore(DropboxStoredCredential.Developer("first"), "/disks/three");
        await using var coordinator = new RemoteLeaseCoordinator(new DropboxRemoteLeaseManager(store, options), options);
        await coordinator.AcquireAsync(diskId, Guid.NewGuid(), Guid.NewGuid());
        await coordinator.ReleaseAsync();
        // This second acquire comes after a release, so renewal has to start again for it.
        await coordinator.AcquireAsync(diskId, Guid.NewGuid(), Guid.NewGuid());

        // Three seconds outlasts the 2-second time to live, so the check below holds only if
        // renewals kept running after the second acquire.
        await Task.Delay(TimeSpan.FromSeconds(3));
        coordinator.EnsureLocalWriteAllowed();
        await coordinator.ReleaseAsync();
    }

    private sealed class ClockAhead(TimeSpan by) : TimeProvider
    {
        /// <summary>
        /// Adds the fixed offset to every reading of the current time.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + by;
    }
}
