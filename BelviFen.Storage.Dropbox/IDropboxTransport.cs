/*
 * Declares the cancellable asynchronous operations a Dropbox backend exposes: existence and
 * metadata checks, downloads by path or revision, listings, uploads and deletes, with
 * implementations disposed asynchronously. Uploads and one delete take a write mode or expected
 * revision for conditional changes.
 */
namespace BelviFen.Storage.Dropbox;

internal enum DropboxConditionalWriteMode
{
    Overwrite,
    Add,
    Update
}

internal interface IDropboxTransport : IAsyncDisposable
{
    Task<bool> ExistsAsync(string path, CancellationToken cancellationToken);

    Task<DropboxObjectMetadata> GetMetadataAsync(string path, CancellationToken cancellationToken);

    Task<DropboxObject> DownloadAsync(string path, CancellationToken cancellationToken);

    /// <summary>
    /// Takes only a revision identifier, such as a listed Revision, with no path.
    /// </summary>
    Task<DropboxObject> DownloadRevisionAsync(string revision, CancellationToken cancellationToken);

    Task<IReadOnlyList<DropboxRevisionMetadata>> ListRevisionsAsync(string path, CancellationToken cancellationToken);

    Task<DropboxObjectMetadata> UploadAsync(
        string path,
        ReadOnlyMemory<byte> data,
        DropboxConditionalWriteMode mode,
        string? expectedRevision,
        CancellationToken cancellationToken);

    Task DeleteAsync(string path, CancellationToken cancellationToken);

    Task DeleteIfRevisionAsync(string path, string expectedRevision, CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> ListAsync(string path, CancellationToken cancellationToken);
}
