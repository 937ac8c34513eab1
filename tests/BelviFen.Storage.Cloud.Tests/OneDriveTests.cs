/*
 * Exercises OneDrive sign-in, the versioned object store and the recovery copy against the local
 * cloud server set up by the "cloud" collection fixture. Each test signs in through SignInAsync,
 * creates uniquely named folders with the browser, and builds stores on their opaque ids. The
 * recovery test fills a source folder, copies it under a second folder, and then checks how a copy
 * monitor the server no longer knows is reported.
 */
using BelviFen.Cloud;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.OneDrive;

namespace BelviFen.Storage.Cloud.Tests;

[Collection("cloud")]
public sealed class OneDriveTests
{
    private static async Task<OneDriveStoredCredential> SignInAsync()
    {
        // Only a client id and a loopback redirect are passed in; the callback from AuthorizeAsync
        // goes straight to CompleteAsync.
        var session = new OneDrivePkceSession("test-client", new Uri("http://localhost:53683/"));
        return await session.CompleteAsync(await CloudStandInFixture.AuthorizeAsync(session.Start.AuthorizationUri));
    }

    [Fact]
    public async Task SignInCompletesToACredentialThatRefreshes()
    {
        var credential = OneDriveStoredCredential.Parse((await SignInAsync()).Serialize());
        // The parsed credential keeps its drive type through the serialize and parse round trip.
        Assert.Equal("personal", credential.DriveType);
        Assert.NotEmpty(await new OneDriveAccessTokenProvider(credential).GetAsync());
    }

    [Fact]
    public async Task StoreWritesReadsListsAndDeletes()
    {
        var credential = await SignInAsync();
        await using var browser = new OneDriveProviderBrowser(credential);
        var folder = await browser.CreateFolderAsync(null, "disk-" + Guid.NewGuid().ToString("N"));
        await using var store = new OneDriveVersionedObjectStore(credential, folder.OpaqueId);
        // The key holds a folder part and a space.
        await store.WriteAsync("blocks/a b.bin", new byte[] { 1, 2, 3 });
        var first = await store.StatAsync("blocks/a b.bin");
        await store.WriteAsync("blocks/a b.bin", new byte[] { 4, 5 });
        await store.WriteAsync("manifest.json", new byte[] { 9 });
        Assert.Equal(new byte[] { 4, 5 }, await store.ReadAsync("blocks/a b.bin"));
        // The overwrite gives the item a new version token.
        Assert.NotEqual(first.VersionToken, (await store.StatAsync("blocks/a b.bin")).VersionToken);
        Assert.Equal(["blocks/a b.bin", "manifest.json"], (await store.ListAsync().ToListAsync()).Order());
        await store.DeleteAsync("blocks/a b.bin");
        Assert.False(await store.ExistsAsync("blocks/a b.bin"));
        await Assert.ThrowsAsync<ChunkNotFoundException>(async () => await store.ReadAsync("blocks/a b.bin"));
        // This store refuses a conditional create-if-absent write with NotSupportedException
        // instead of performing it.
        await Assert.ThrowsAsync<NotSupportedException>(async () => await store.WriteObjectAsync("x", new byte[1], RemoteWriteCondition.CreateIfAbsent));
    }

    [Fact]
    public async Task RecoveryCopyCompletesAndReportsAnExpiredMonitor()
    {
        var credential = await SignInAsync();
        await using var browser = new OneDriveProviderBrowser(credential);
        var source = await browser.CreateFolderAsync(null, "source-" + Guid.NewGuid().ToString("N"));
        var parent = await browser.CreateFolderAsync(null, "parent-" + Guid.NewGuid().ToString("N"));
        // The store is disposed at the end of this block, so both writes finish before the copy
        // starts.
        await using (var store = new OneDriveVersionedObjectStore(credential, source.OpaqueId))
        {
            await store.WriteAsync("manifest.json", new byte[10]);
            await store.WriteAsync("blocks/0", new byte[100]);
        }
        using var http = new HttpClient();
        var copy = new OneDriveRecoveryCopy(http, new OneDriveAccessTokenProvider(credential).GetAsync);
        var request = new ProviderRecoveryCopyRequest(source.OpaqueId, parent.OpaqueId, "fork", Guid.NewGuid(), Guid.NewGuid());
        // The estimate adds up both objects: 10 + 100 = 110 bytes.
        Assert.Equal(110, (await copy.EstimateAsync(source.OpaqueId)).RequiredAdditionalBytes);

        var operation = await copy.StartOrResumeAsync(request);
        // Waiting uses a monitor rebuilt from nothing but the operation id.
        var result = await copy.WaitForCompletionAsync(request, new ProviderRecoveryOperation(operation.OperationId));
        // Two objects and 110 bytes match the source exactly.
        Assert.Equal((2, 110L), (result.ObjectsCopied, result.BytesCopied));
        await using (var copied = new OneDriveVersionedObjectStore(credential, result.DestinationFolderOpaqueId))
            Assert.Equal(100, (await copied.ReadAsync("blocks/0")).Length);
        // The destination folder "fork" now exists under the parent, so starting the same request
        // again is a conflict.
        await Assert.ThrowsAsync<CloudConflictException>(async () => await copy.StartOrResumeAsync(request));

        // A monitor the server no longer knows has expired; a restart is safe only while the
        // parent holds no folder of the destination name.
        var gone = new ProviderRecoveryOperation(new Uri(new Uri(operation.OperationId), "expired").AbsoluteUri);
        Assert.False((await Assert.ThrowsAsync<CloudOperationExpiredException>(async () => await copy.WaitForCompletionAsync(request, gone))).CanRestartSafely);
        // Only the destination name changes; with no "fork-2" under the parent, the same expired
        // monitor now allows a restart.
        var fresh = request with { DestinationFolderName = "fork-2" };
        Assert.True((await Assert.ThrowsAsync<CloudOperationExpiredException>(async () => await copy.WaitForCompletionAsync(fresh, gone))).CanRestartSafely);
    }
}
