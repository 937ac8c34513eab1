// Stands in for the Dropbox .NET SDK (Dropbox.Api.Files): metadata, arguments and results of the file routes.
namespace Dropbox.Api.Files;

public abstract class Metadata
{
    private protected Metadata(string pathDisplay) => PathDisplay = pathDisplay;

    public string Name => PathDisplay[(PathDisplay.LastIndexOf('/') + 1)..];
    public string PathDisplay { get; }
    public bool IsFile => this is FileMetadata;
    public FileMetadata AsFile => (FileMetadata)this;
    public bool IsFolder => this is FolderMetadata;
}

public sealed class FileMetadata : Metadata
{
    internal FileMetadata(string pathDisplay, string rev, DateTime serverModified, ulong size, string contentHash, bool? isRestorable = null)
        : base(pathDisplay)
    {
        Rev = rev;
        ServerModified = serverModified;
        Size = size;
        ContentHash = contentHash;
        IsRestorable = isRestorable;
    }

    public string Rev { get; }
    /// <summary>UTC time the server stored this revision.</summary>
    public DateTime ServerModified { get; }
    public ulong Size { get; }
    /// <summary>Hex SHA-256 over the SHA-256 digests of each 4 MiB block.</summary>
    public string ContentHash { get; }
    /// <summary>Set by revision listings that ask for it: whether the revision's content can still be downloaded.</summary>
    public bool? IsRestorable { get; }
}

public sealed class FolderMetadata : Metadata
{
    internal FolderMetadata(string pathDisplay) : base(pathDisplay) { }
}

public abstract class WriteMode
{
    private WriteMode() { }

    public sealed class Add : WriteMode
    {
        public static Add Instance { get; } = new();
    }

    public sealed class Overwrite : WriteMode
    {
        public static Overwrite Instance { get; } = new();
    }

    /// <summary>Writes only over the given revision of the file.</summary>
    public sealed class Update(string value) : WriteMode
    {
        public string Value { get; } = value;
    }
}

public sealed record DeleteArg(string Path, string? ParentRev = null);

public abstract class ListRevisionsMode
{
    public sealed class Path : ListRevisionsMode
    {
        public static Path Instance { get; } = new();
    }
}

/// <summary>BeforeRev pages back from a revision; IncludeRestorable fills FileMetadata.IsRestorable.</summary>
public sealed record ListRevisionsArg(string Path, ListRevisionsMode Mode, ulong Limit, string? BeforeRev, bool IncludeRestorable);

public sealed record ListRevisionsResult(IList<FileMetadata> Entries, bool HasMore);

public sealed record ListFolderResult(IList<Metadata> Entries, string Cursor, bool HasMore);

public sealed record CreateFolderResult(FolderMetadata Metadata);

public interface IDownloadResponse<out TResponse> : IDisposable
{
    TResponse Response { get; }

    Task<Stream> GetContentAsStreamAsync();

    Task<byte[]> GetContentAsByteArrayAsync();
}

internal sealed class DownloadResponse(FileMetadata response, byte[] content) : IDownloadResponse<FileMetadata>
{
    public FileMetadata Response => response;

    public Task<Stream> GetContentAsStreamAsync() => Task.FromResult<Stream>(new MemoryStream(content, writable: false));

    public Task<byte[]> GetContentAsByteArrayAsync() => Task.FromResult(content);

    public void Dispose() { }
}
