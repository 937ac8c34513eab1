/*
 * Checks that a local disk lease keeps out a second holder until it is disposed, and that the
 * installation id is created once and read back from its file. Both tests work under a unique temp
 * root that Dispose deletes if it was created.
 */
using BelviFen.Leasing;

namespace BelviFen.Storage.Tests;

public sealed class LeasingTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "belvifen-tests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void LocalDiskLeaseIsExclusiveUntilDisposed()
    {
        var diskId = Guid.NewGuid();
        var first = LocalDiskLease.Acquire(_root, diskId);
        var conflict = Assert.Throws<LeaseConflictException>(() => LocalDiskLease.Acquire(_root, diskId));
        Assert.IsAssignableFrom<IOException>(conflict.InnerException);

        first.Dispose();
        // Once the first lease is disposed, acquiring again succeeds, and that lease is released
        // at once.
        LocalDiskLease.Acquire(_root, diskId).Dispose();
    }

    [Fact]
    public async Task InstallationIdIsCreatedOnceForConcurrentCallersAndKeptAfterReopening()
    {
        var path = Path.Combine(_root, "installation.json");
        var store = new InstallationIdentityStore(path);

        // Eight concurrent callers race to create the id.
        var ids = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => store.GetOrCreateAsync().AsTask()));

        Assert.Single(ids.Distinct());
        Assert.NotEqual(Guid.Empty, ids[0]);
        // A new store on the same path reads the saved id instead of making a new one.
        Assert.Equal(ids[0], await new InstallationIdentityStore(path).GetOrCreateAsync());
    }
}
