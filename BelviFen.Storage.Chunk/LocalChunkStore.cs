/*
 * Stores each '/'-separated key as one file under a fixed root folder and implements the chunk
 * store on the local file system. PathFor turns every key into a path, and all operations go
 * through it. A write lands in a uniquely named temp file beside the target. That file is flushed
 * to disk and then moved over the target. ListAsync skips names ending in the temp suffix and
 * returns keys relative to the root, with '/' separators, in ordinal order.
 */
namespace BelviFen.Storage.Chunk;

/// <summary>
/// Keeps one file per key under a root folder. The root may not exist yet: reads then throw
/// ChunkNotFoundException and listings are empty. Writes go through a temp file and a move, and
/// temp files are never listed.
/// </summary>
public sealed class LocalChunkStore : IChunkStore
{
    private const string TempSuffix = ".tmp";
    private readonly string _root;

    public LocalChunkStore(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        // The root is resolved to an absolute path once, so a later change of the working
        // directory does not move the store.
        _root = Path.GetFullPath(rootPath);
    }

    public ValueTask<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(System.IO.File.Exists(PathFor(key)));
    }

    public async ValueTask<byte[]> ReadAsync(string key, CancellationToken cancellationToken = default)
    {
        var path = PathFor(key);
        try
        {
            return await System.IO.File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Both a missing file and a missing folder mean an absent key, so callers handle a
            // single exception type.
            throw new ChunkNotFoundException(key, ex);
        }
    }

    public async ValueTask WriteAsync(string key, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        var path = PathFor(key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A fresh Guid in the temp name gives concurrent writes of the same key separate files,
        // and FileMode.CreateNew fails rather than reuse an existing one.
        var temp = $"{path}.{Guid.NewGuid():N}{TempSuffix}";
        try
        {
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
            {
                await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // The data is forced to disk before the move makes it visible under the key.
                stream.Flush(flushToDisk: true);
            }

            System.IO.File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // On any failure, including cancellation, the temp file is removed and the exception
            // is rethrown. File.Delete does nothing when the file was never created, because its
            // folder already exists.
            System.IO.File.Delete(temp);
            throw;
        }
    }

    public ValueTask DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = PathFor(key);
        // Deleting an absent key is not an error.
        if (System.IO.File.Exists(path))
        {
            System.IO.File.Delete(path);
        }

        return ValueTask.CompletedTask;
    }

    public async IAsyncEnumerable<string> ListAsync(string prefix = "", [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(_root))
        {
            yield break;
        }

        // The whole listing is built and sorted before the first key is yielded, so the order does
        // not depend on file-system enumeration. Cancellation is checked only between yields.
        var keys = Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories)
            .Where(path => !path.EndsWith(TempSuffix, StringComparison.Ordinal))
            .Select(path => Path.GetRelativePath(_root, path).Replace(Path.DirectorySeparatorChar, '/'))
            .Where(key => key.StartsWith(prefix, StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .ToList();
        foreach (var key in keys)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return key;
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// For example, on Windows the key "a/b.bin" becomes root\a\b.bin.
    /// </summary>
    private string PathFor(string key) => Path.Combine(_root, key.Replace('/', Path.DirectorySeparatorChar));
}
