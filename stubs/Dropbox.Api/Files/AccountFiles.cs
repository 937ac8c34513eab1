// Stands in for the Dropbox service's file storage behind the Dropbox .NET SDK.
// Layout under the account folder:
//   tree/_<segment>/_<segment>/…/node.json   current state of each path: file (rev, time, size, hash), folder or deleted;
//                                            segments are lower-cased, as Dropbox paths are case-insensitive
//   tree/…/history                           the file's revisions, oldest first, one per line
//   tree/…/node.lock                         held (FileShare.None, i.e. flock) while the path is changed,
//                                            which serialises writers per path across processes
//   revisions/<rev> and <rev>.json           content and metadata of each revision
//   cursors/<id>.<page>.json                 remaining pages of a folder listing
using System.Security.Cryptography;
using System.Text.Json;

namespace Dropbox.Api.Files;

internal sealed class AccountFiles
{
    private const int PageSize = 100;
    private const int BlockSize = 4 * 1024 * 1024;
    private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(10);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _tree;
    private readonly string _revisions;
    private readonly string _cursors;

    public AccountFiles(string folder)
    {
        _tree = Directory.CreateDirectory(Path.Combine(folder, "tree")).FullName;
        _revisions = Directory.CreateDirectory(Path.Combine(folder, "revisions")).FullName;
        _cursors = Directory.CreateDirectory(Path.Combine(folder, "cursors")).FullName;
    }

    public static string ContentHash(byte[] data)
    {
        using var digests = new MemoryStream();
        for (var offset = 0; offset < data.Length; offset += BlockSize)
        {
            digests.Write(SHA256.HashData(data.AsSpan(offset, Math.Min(BlockSize, data.Length - offset))));
        }

        return Convert.ToHexStringLower(SHA256.HashData(digests.ToArray()));
    }

    public Metadata GetMetadata(string path)
    {
        var node = ReadNode(HostDirectory(Segments(path, false)));
        return node is null || node.Tag == Deleted
            ? throw new ApiException<GetMetadataError>(new(new("not_found")))
            : node.ToMetadata();
    }

    public IDownloadResponse<FileMetadata> Download(string path)
    {
        if (path.StartsWith("rev:", StringComparison.Ordinal))
        {
            var revision = path[4..];
            var kept = revision.Length > 0 && revision.All(char.IsAsciiHexDigitLower) ? ReadRevision(revision) : null;
            return kept ?? throw new ApiException<DownloadError>(new(new("not_found")));
        }

        var node = ReadNode(HostDirectory(Segments(path, false)));
        if (node?.Tag == Folder) throw new ApiException<DownloadError>(new(new("not_file")));
        return (node?.Tag == File ? ReadRevision(node.Rev!) : null)
            ?? throw new ApiException<DownloadError>(new(new("not_found")));
    }

    public async Task<FileMetadata> UploadAsync(string path, WriteMode mode, bool strictConflict, byte[] data)
    {
        var segments = Segments(path, false);
        var hash = ContentHash(data);
        if (!await EnsureFoldersAsync(segments, segments.Length - 1).ConfigureAwait(false))
        {
            throw new ApiException<UploadError>(UploadError.Path("conflict"));
        }

        var directory = HostDirectory(segments);
        using var pathLock = await LockAsync(Path.Combine(directory, "node.lock")).ConfigureAwait(false);
        var current = ReadNode(directory);
        var file = current?.Tag == File ? current : null;
        var conflict = current?.Tag == Folder || mode switch
        {
            // Without strict_conflict, adding identical content over an existing file is no conflict.
            WriteMode.Add => file is not null && (strictConflict || file.ContentHash != hash),
            // With strict_conflict, a deleted or missing file is a conflict as well.
            WriteMode.Update update => file?.Rev != update.Value && (strictConflict || file is not null),
            _ => false
        };
        if (conflict) throw new ApiException<UploadError>(UploadError.Path("conflict"));
        if (mode is WriteMode.Add && file is not null) return (FileMetadata)file.ToMetadata();

        var revision = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        var stored = new Node(File, file?.PathDisplay ?? path, revision, DateTime.UtcNow, (ulong)data.Length, hash);
        WriteAtomic(Path.Combine(_revisions, revision), data);
        WriteAtomic(Path.Combine(_revisions, revision + ".json"), JsonSerializer.SerializeToUtf8Bytes(stored, Json));
        WriteNode(directory, stored);
        var history = ReadHistory(directory).Append(revision);
        WriteAtomic(Path.Combine(directory, "history"), System.Text.Encoding.UTF8.GetBytes(string.Join('\n', history)));
        return (FileMetadata)stored.ToMetadata();
    }

    public async Task DeleteAsync(string path, string? parentRevision)
    {
        var directory = HostDirectory(Segments(path, false));
        if (ReadNode(directory) is null or { Tag: Deleted }) throw new ApiException<DeleteError>(DeleteError.Lookup("not_found"));
        using var pathLock = await LockAsync(Path.Combine(directory, "node.lock")).ConfigureAwait(false);
        var node = ReadNode(directory);
        if (node is null or { Tag: Deleted }) throw new ApiException<DeleteError>(DeleteError.Lookup("not_found"));
        if (parentRevision is not null && node.Rev != parentRevision) throw new ApiException<DeleteError>(DeleteError.Write("conflict"));
        if (node.Tag == Folder)
        {
            // A folder goes with everything below it; the files' histories stay, as in Dropbox.
            foreach (var child in Children(directory))
            {
                await DeleteAsync(child.PathDisplay, null).ConfigureAwait(false);
            }
        }

        WriteNode(directory, node with { Tag = Deleted });
    }

    public async Task<FolderMetadata> CreateFolderAsync(string path)
    {
        var segments = Segments(path, false);
        if (!await EnsureFoldersAsync(segments, segments.Length - 1).ConfigureAwait(false))
        {
            throw new ApiException<CreateFolderError>(new(new("conflict")));
        }

        var directory = HostDirectory(segments);
        using var pathLock = await LockAsync(Path.Combine(directory, "node.lock")).ConfigureAwait(false);
        if (ReadNode(directory) is { Tag: not Deleted }) throw new ApiException<CreateFolderError>(new(new("conflict")));
        var folder = new Node(Folder, path);
        WriteNode(directory, folder);
        return (FolderMetadata)folder.ToMetadata();
    }

    /// <summary>Lists the folder (and, if recursive, everything below it, parents first); pages after the first wait in cursor files.</summary>
    public ListFolderResult ListFolder(string path, bool recursive)
    {
        var segments = Segments(path, true);
        var directory = HostDirectory(segments);
        if (segments.Length > 0)
        {
            var node = ReadNode(directory);
            if (node is null or { Tag: Deleted }) throw new ApiException<ListFolderError>(new(new("not_found")));
            if (node.Tag != Folder) throw new ApiException<ListFolderError>(new(new("not_folder")));
        }

        var entries = new List<Node>();
        Collect(directory, recursive, entries);
        var pages = entries.Select(node => node.PathDisplay).Chunk(PageSize).ToList();
        var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
        for (var index = 1; index < pages.Count; index++)
        {
            WriteAtomic(Path.Combine(_cursors, $"{id}.{index}.json"), JsonSerializer.SerializeToUtf8Bytes(pages[index], Json));
        }

        return Page(entries.Take(PageSize), id, 1, pages.Count > 1);
    }

    public ListFolderResult ListFolderContinue(string cursor)
    {
        var parts = cursor.Split('.');
        var file = Path.Combine(_cursors, cursor + ".json");
        if (parts.Length != 2 || !parts.All(part => part.All(char.IsAsciiLetterOrDigit)) || !System.IO.File.Exists(file))
        {
            // Dropbox reports an unknown or expired cursor as the endpoint's own error,
            // ListFolderContinueError reset, which the SDK raises as ApiException; this stub
            // raises HttpException with status 409 instead.
            throw new HttpException(409, "reset: the cursor is invalid or was already used");
        }

        var paths = JsonSerializer.Deserialize<string[]>(System.IO.File.ReadAllBytes(file), Json)!;
        // Each cursor here works only once, because its page file is deleted as soon as it is
        // read. The cursor returned with the last page names a file that is never written, so
        // continuing from it always ends in the reset error. Dropbox instead keeps cursors
        // reusable, and a call with the last cursor returns the changes made since the listing.
        System.IO.File.Delete(file);
        var next = int.Parse(parts[1]) + 1;
        var entries = paths.Select(item => ReadNode(HostDirectory(Segments(item, false)))).OfType<Node>().Where(node => node.Tag != Deleted);
        return Page(entries, parts[0], next, System.IO.File.Exists(Path.Combine(_cursors, $"{parts[0]}.{next}.json")));
    }

    /// <summary>Revisions of the file at the path, newest first.</summary>
    public ListRevisionsResult ListRevisions(ListRevisionsArg arg)
    {
        var history = ReadHistory(HostDirectory(Segments(arg.Path, false)));
        if (history.Count == 0) throw new ApiException<ListRevisionsError>(new(new("not_found")));
        history.Reverse();
        var start = arg.BeforeRev is null ? 0 : history.IndexOf(arg.BeforeRev) + 1;
        var page = history.Skip(start).Take((int)Math.Min(arg.Limit, int.MaxValue))
            .Select(revision => (Revision: revision, Node: ReadStoredRevision(revision)))
            .Where(item => item.Node is not null)
            .Select(item => new FileMetadata(item.Node!.PathDisplay, item.Revision, item.Node.ServerModified, item.Node.Size, item.Node.ContentHash!,
                arg.IncludeRestorable ? System.IO.File.Exists(Path.Combine(_revisions, item.Revision)) : null))
            .ToList();
        return new ListRevisionsResult(page, start + (int)Math.Min(arg.Limit, int.MaxValue) < history.Count);
    }

    internal static async Task<FileStream> LockAsync(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var deadline = DateTime.UtcNow + LockWait;
        while (true)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(5).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // Dropbox answers lock contention on a path with 429 too_many_write_operations.
                throw new RateLimitException(1, "too_many_write_operations");
            }
        }
    }

    internal static void WriteAtomic(string path, byte[] data)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
        {
            stream.Write(data);
            stream.Flush(flushToDisk: true);
        }

        System.IO.File.Move(temporary, path, overwrite: true);
    }

    private const string File = "file";
    private const string Folder = "folder";
    private const string Deleted = "deleted";

    private static ListFolderResult Page(IEnumerable<Node> entries, string id, int next, bool hasMore)
        => new(entries.Select(node => node.ToMetadata()).ToList(), $"{id}.{next}", hasMore);

    /// <summary>Creates the first count segments as folders; false when one of them is a file.</summary>
    private async Task<bool> EnsureFoldersAsync(string[] segments, int count)
    {
        for (var length = 1; length <= count; length++)
        {
            var directory = HostDirectory(segments[..length]);
            if (ReadNode(directory) is { Tag: Folder }) continue;
            using var pathLock = await LockAsync(Path.Combine(directory, "node.lock")).ConfigureAwait(false);
            var node = ReadNode(directory);
            if (node?.Tag == File) return false;
            if (node?.Tag != Folder) WriteNode(directory, new Node(Folder, "/" + string.Join('/', segments[..length])));
        }

        return true;
    }

    private void Collect(string directory, bool recursive, List<Node> entries)
    {
        foreach (var node in Children(directory))
        {
            entries.Add(node);
            if (recursive && node.Tag == Folder) Collect(HostDirectory(Segments(node.PathDisplay, false)), true, entries);
        }
    }

    private static IEnumerable<Node> Children(string directory) =>
        Directory.Exists(directory)
            ? Directory.EnumerateDirectories(directory, "_*").Order(StringComparer.Ordinal)
                .Select(ReadNode).OfType<Node>().Where(node => node.Tag != Deleted).ToList()
            : [];

    private IDownloadResponse<FileMetadata>? ReadRevision(string revision)
    {
        var node = ReadStoredRevision(revision);
        return node is null ? null : new DownloadResponse((FileMetadata)node.ToMetadata(), System.IO.File.ReadAllBytes(Path.Combine(_revisions, revision)));
    }

    private Node? ReadStoredRevision(string revision)
    {
        try
        {
            return JsonSerializer.Deserialize<Node>(System.IO.File.ReadAllBytes(Path.Combine(_revisions, revision + ".json")), Json);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    private static List<string> ReadHistory(string directory)
    {
        var path = Path.Combine(directory, "history");
        return System.IO.File.Exists(path)
            ? System.IO.File.ReadAllText(path).Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList()
            : [];
    }

    private static Node? ReadNode(string directory)
    {
        try
        {
            return JsonSerializer.Deserialize<Node>(System.IO.File.ReadAllBytes(Path.Combine(directory, "node.json")), Json);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    private static void WriteNode(string directory, Node node)
    {
        Directory.CreateDirectory(directory);
        WriteAtomic(Path.Combine(directory, "node.json"), JsonSerializer.SerializeToUtf8Bytes(node, Json));
    }

    private string HostDirectory(string[] segments) =>
        Path.Combine([_tree, .. segments.Select(segment => "_" + segment.ToLowerInvariant())]);

    /// <summary>"" is the root where allowed; any other path starts with '/' and has no empty, "." or ".." segment.</summary>
    private static string[] Segments(string path, bool allowRoot)
    {
        if (path.Length == 0 && allowRoot) return [];
        // Only paths starting with a slash are parsed here. A path in the "id:…" form, which
        // Dropbox accepts for its file calls, is rejected with HttpException 400 in this stub.
        var segments = path.StartsWith('/') ? path[1..].Split('/') : [];
        if (segments.Length == 0 || segments.Any(segment => segment.Length == 0 || segment is "." or ".."))
        {
            throw new HttpException(400, $"Error in call: path '{path}' does not match pattern");
        }

        return segments;
    }

    private sealed record Node(string Tag, string PathDisplay, string? Rev = null, DateTime ServerModified = default, ulong Size = 0, string? ContentHash = null)
    {
        public Metadata ToMetadata() => Tag == File
            ? new FileMetadata(PathDisplay, Rev!, ServerModified, Size, ContentHash!)
            : new FolderMetadata(PathDisplay);
    }
}
