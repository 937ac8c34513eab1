/*
 * Exercises Google Drive sign-in, the folder browser and the object store against the local cloud
 * server that the "cloud" collection fixture starts and points the Google Drive code at through
 * environment variables. Each test signs in afresh through SignInAsync and works with the
 * credential it returns. The object-store test builds its store on a folder that the browser has
 * just created, so that folder must exist before any write.
 */
using BelviFen.Storage.Chunk;
using BelviFen.Storage.GoogleDrive;

namespace BelviFen.Storage.Cloud.Tests;

[Collection("cloud")]
public sealed class GoogleDriveTests
{
    private static async Task<GoogleDriveStoredCredential> SignInAsync()
    {
        // The session is built with the fixed public redirect URI. AuthorizeAsync reads the
        // redirect location without following it, so the callback carries the code that
        // CompleteAsync exchanges for a credential.
        var session = new GoogleDrivePkceSession("test-client", "test-secret", new Uri(PublicBelviFenCredentials.GoogleDriveRedirectUri));
        var callback = await CloudStandInFixture.AuthorizeAsync(session.Start.AuthorizationUri);
        // A callback that does not match the session's redirect URI fails here, before
        // CompleteAsync runs.
        Assert.True(GoogleDrivePkceSession.IsExpectedLoopbackCallback(session.Start.RedirectUri, callback));
        return await session.CompleteAsync(callback);
    }

    [Fact]
    public async Task SignInCompletesToACredentialThatRefreshes()
    {
        // Serializing and parsing the credential first checks that the client secret survives the
        // round trip, and only then fetches a token with it.
        var credential = GoogleDriveStoredCredential.Parse((await SignInAsync()).Serialize());
        Assert.Equal("test-secret", credential.ClientSecret);
        Assert.NotEmpty(await new GoogleDriveAccessTokenProvider(credential).GetAsync());
    }

    [Fact]
    public async Task BrowserAndStoreWriteReadListAndDelete()
    {
        var credential = await SignInAsync();
        await using var browser = new GoogleDriveProviderBrowser(credential);
        var name = "disk-" + Guid.NewGuid().ToString("N");
        var folder = await browser.CreateFolderAsync(null, name);
        Assert.Contains(await browser.ListFoldersAsync(null), item => item.OpaqueId == folder.OpaqueId);
        // Creating a second folder with the same name under the same parent is reported as a
        // conflict rather than producing a duplicate.
        await Assert.ThrowsAsync<RemoteWriteConflictException>(async () => await browser.CreateFolderAsync(null, name));

        await using var store = new GoogleDriveObjectStore(credential, folder.OpaqueId);
        // The key holds both a folder part and an apostrophe.
        await store.WriteAsync("blocks/it's.bin", new byte[] { 1, 2, 3 });
        var first = await store.StatAsync("blocks/it's.bin");
        await store.WriteAsync("blocks/it's.bin", new byte[] { 4, 5 });
        await store.WriteAsync("manifest.json", new byte[] { 9 });
        Assert.Equal(new byte[] { 4, 5 }, await store.ReadAsync("blocks/it's.bin"));
        var second = await store.StatAsync("blocks/it's.bin");
        // Length and content hash describe the second write of two bytes, not the first.
        Assert.Equal((2L, "fba282cd5faca1f7619e4b7969a27f66"), (second.Length, second.ContentHash));
        Assert.NotEqual(first.VersionToken, second.VersionToken);
        // An empty prefix lists every key; sorting makes the check independent of listing order.
        Assert.Equal(["blocks/it's.bin", "manifest.json"], (await store.ListAsync("").ToListAsync()).Order());
        await store.DeleteAsync("blocks/it's.bin");
        Assert.False(await store.ExistsAsync("blocks/it's.bin"));
        await Assert.ThrowsAsync<ChunkNotFoundException>(async () => await store.ReadAsync("blocks/it's.bin"));
    }
}
