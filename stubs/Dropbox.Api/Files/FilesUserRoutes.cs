// Stands in for the Dropbox .NET SDK (Dropbox.Api.Files): the file routes of DropboxClient.Files.
// Each call checks the client's token, then works on the local account folder (AccountFiles).
namespace Dropbox.Api.Files;

public sealed class FilesUserRoutes
{
    private readonly DropboxClient _client;

    internal FilesUserRoutes(DropboxClient client) => _client = client;

    public Task<Metadata> GetMetadataAsync(string path, bool includeMediaInfo = false, bool includeDeleted = false, bool includeHasExplicitSharedMembers = false)
        => CallAsync(files => Task.FromResult(files.GetMetadata(path)));

    /// <summary>The path may be "rev:" followed by a revision, which downloads that revision.</summary>
    public Task<IDownloadResponse<FileMetadata>> DownloadAsync(string path)
        => CallAsync(files => Task.FromResult(files.Download(path)));

    public Task<FileMetadata> UploadAsync(
        string path,
        WriteMode? mode = null,
        bool autorename = false,
        DateTime? clientModified = null,
        bool mute = false,
        IEnumerable<object>? propertyGroups = null,
        bool strictConflict = false,
        string? contentHash = null,
        Stream? body = null)
        => CallAsync(async files =>
        {
            using var buffer = new MemoryStream();
            if (body is not null) await body.CopyToAsync(buffer).ConfigureAwait(false);
            return await files.UploadAsync(path, mode ?? WriteMode.Add.Instance, strictConflict, buffer.ToArray()).ConfigureAwait(false);
        });

    public Task DeleteV2Async(string path) => DeleteV2Async(new DeleteArg(path));

    public Task DeleteV2Async(DeleteArg deleteArg)
        => CallAsync(async files => { await files.DeleteAsync(deleteArg.Path, deleteArg.ParentRev).ConfigureAwait(false); return true; });

    /// <summary>Deleted entries are never listed.</summary>
    public Task<ListFolderResult> ListFolderAsync(
        string path,
        bool recursive = false,
        bool includeMediaInfo = false,
        bool includeDeleted = false,
        bool includeHasExplicitSharedMembers = false,
        bool includeMountedFolders = true)
        => CallAsync(files => Task.FromResult(files.ListFolder(path, recursive)));

    public Task<ListFolderResult> ListFolderContinueAsync(string cursor)
        => CallAsync(files => Task.FromResult(files.ListFolderContinue(cursor)));

    /// <summary>Parent folders are created as needed; an existing file or folder at the path is a conflict.</summary>
    public Task<CreateFolderResult> CreateFolderV2Async(string path, bool autorename = false)
        => CallAsync(async files => new CreateFolderResult(await files.CreateFolderAsync(path).ConfigureAwait(false)));

    public Task<ListRevisionsResult> ListRevisionsAsync(ListRevisionsArg listRevisionsArg)
        => CallAsync(files => Task.FromResult(files.ListRevisions(listRevisionsArg)));

    private async Task<T> CallAsync<T>(Func<AccountFiles, Task<T>> call)
    {
        _client.Authorize();
        return await call(_client.Account.Files).ConfigureAwait(false);
    }
}
