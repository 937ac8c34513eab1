/*
 * Presents a fixed-length, byte-addressable disk on top of a key-value chunk store, with each
 * chunk kept under a key built from its hex index; chunks that were never written read as zeros.
 * Opening reads or creates a manifest holding the disk id and geometry, checks it against the
 * caller's geometry, and rejects any stored block key that is malformed or past the chunk count.
 * Reads and writes split the requested range at chunk boundaries. Each piece is handled under a
 * per-chunk semaphore, so overlapping calls on the same chunk run one after another. Flush and
 * dispose wait on every known chunk's gate before passing the call on to the store.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelviFen.Core;

namespace BelviFen.Storage.Chunk;

/// <summary>
/// Block storage for a disk divided into fixed-size chunks. A caller can pass any chunk store
/// through OpenAsync; the path-based constructor uses a local store. The backend store is
/// intentionally abstract.
/// </summary>
public sealed class ChunkBlockStorage : IBlockStorage, IAsyncDisposable
{
    /// <summary>
    /// When reading, property names match in any case; when writing, the JSON is indented.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    private const int CurrentFormatVersion = 1;
    private const string ManifestKey = "manifest.json";
    private const string BlocksPrefix = "blocks/";
    /// <summary>
    /// The encoded manifest is checked against this 1 MiB limit before it is parsed.
    /// </summary>
    private const int MaximumManifestLength = 1024 * 1024;

    private readonly IChunkStore _chunkStore;
    /// <summary>
    /// Holds one gate per chunk index that has been read or written. Entries are added on first use
    /// and are never removed in this class.
    /// </summary>
    private readonly ConcurrentDictionary<long, ChunkState> _chunks = new();
    private bool _disposed;

    /// <summary>
    /// Blocks the calling thread while it opens the store. If the manifest does not match, it
    /// throws before any instance exists.
    /// </summary>
    public ChunkBlockStorage(string path, long logicalSize, int chunkSize, int sectorSize = 512)
        : this(OpenLocalSynchronously(path, logicalSize, chunkSize, sectorSize))
    {
    }

    /// <summary>
    /// By this point the manifest's geometry equals the requested geometry, either because
    /// ValidateManifest checked it or because the manifest was just created from it.
    /// </summary>
    private ChunkBlockStorage(Initialization initialization)
    {
        _chunkStore = initialization.ChunkStore;
        DiskId = initialization.Manifest.DiskId;
        Length = initialization.Manifest.LogicalSize;
        ChunkSize = initialization.Manifest.ChunkSize;
        SectorSize = initialization.Manifest.SectorSize;
    }

    public Guid DiskId { get; }
    public long Length { get; }
    public int ChunkSize { get; }
    public int SectorSize { get; }

    /// <summary>
    /// If initialization fails, the store is disposed and the exception is rethrown. On success,
    /// the returned instance owns the store. A null expectedDiskId accepts whatever id an existing
    /// manifest holds, and a new disk then gets a random id.
    /// </summary>
    public static async ValueTask<ChunkBlockStorage> OpenAsync(
        IChunkStore chunkStore,
        long logicalSize,
        int chunkSize,
        int sectorSize = 512,
        Guid? expectedDiskId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(chunkStore);
        ValidateGeometry(logicalSize, chunkSize, sectorSize);
        try
        {
            return new ChunkBlockStorage(await InitializeAsync(
                chunkStore, logicalSize, chunkSize, sectorSize, expectedDiskId, cancellationToken).ConfigureAwait(false));
        }
        catch
        {
            await chunkStore.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async ValueTask ReadAsync(
        long offset,
        Memory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ValidateRange(offset, buffer.Length);
        var position = offset;
        var destinationOffset = 0;
        while (destinationOffset < buffer.Length)
        {
            // With ChunkSize 4096, offset 6000 and a 5000-byte buffer, the first pass takes chunk
            // 1 at offset 1904 for 2192 bytes. The second pass takes chunk 2 at offset 0 for 2808
            // bytes. The int cast cannot overflow because the remainder is always below ChunkSize.
            var chunkIndex = position / ChunkSize;
            var chunkOffset = (int)(position % ChunkSize);
            var count = Math.Min(ChunkSize - chunkOffset, buffer.Length - destinationOffset);
            // Every caller that touches the same index gets the gate stored in the dictionary, so
            // operations on one chunk are serialized.
            var chunk = _chunks.GetOrAdd(chunkIndex, _ => new ChunkState());
            await chunk.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Reading under the gate means the data comes from before or after a concurrent
                // write to this chunk, never from partway through one.
                var chunkData = await ReadChunkOrZerosAsync(chunkIndex, cancellationToken).ConfigureAwait(false);
                chunkData.AsMemory(chunkOffset, count).CopyTo(buffer.Slice(destinationOffset));
            }
            finally
            {
                chunk.Gate.Release();
            }
            position += count;
            destinationOffset += count;
        }
    }

    public async ValueTask WriteAsync(
        long offset,
        ReadOnlyMemory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ValidateRange(offset, buffer.Length);
        var position = offset;
        var sourceOffset = 0;
        while (sourceOffset < buffer.Length)
        {
            var chunkIndex = position / ChunkSize;
            var chunkOffset = (int)(position % ChunkSize);
            var count = Math.Min(ChunkSize - chunkOffset, buffer.Length - sourceOffset);
            var chunk = _chunks.GetOrAdd(chunkIndex, _ => new ChunkState());
            await chunk.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                byte[] chunkData;
                // A write that is aligned to the chunk and covers it fully skips reading the old
                // contents and just copies the slice into a new array.
                if (chunkOffset == 0 && count == ChunkSize)
                {
                    chunkData = buffer.Slice(sourceOffset, count).ToArray();
                }
                else
                {
                    // For a partial write, the existing chunk (or zeros) is read, the new bytes
                    // are laid over it, and the whole chunk is written back. The gate stops two
                    // partial writes to one chunk from overwriting each other's bytes.
                    chunkData = await ReadChunkOrZerosAsync(chunkIndex, cancellationToken).ConfigureAwait(false);
                    buffer.Slice(sourceOffset, count).CopyTo(chunkData.AsMemory(chunkOffset, count));
                }
                await _chunkStore.WriteAsync(GetChunkKey(chunkIndex), chunkData, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                chunk.Gate.Release();
            }
            position += count;
            sourceOffset += count;
        }
    }

    public async ValueTask FlushAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Takes a snapshot of the gates. Acquiring and releasing each one waits for any read or
        // write that holds it at that moment; operations that start afterwards are not waited for.
        foreach (var chunk in _chunks.Values.ToArray())
        {
            await chunk.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            chunk.Gate.Release();
        }

        // The store is flushed only if it implements the local flush interface.
        if (_chunkStore is ILocallyFlushableChunkStore locallyFlushable)
            await locallyFlushable.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores without the remote flush interface report zero dirty chunks, and for them the remote
    /// flush does nothing.
    /// </summary>
    public int DirtyChunkCount => _chunkStore is IRemoteFlushableChunkStore r ? r.DirtyCount : 0;
    public ValueTask FlushRemoteAsync(CancellationToken cancellationToken = default)
        => _chunkStore is IRemoteFlushableChunkStore r ? r.FlushRemoteAsync(cancellationToken) : ValueTask.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        // A repeated call returns at once. The flag is set before draining, so any later
        // ThrowIfDisposed check throws.
        if (_disposed)
            return;

        _disposed = true;
        foreach (var chunk in _chunks.Values.ToArray())
        {
            // Waits without a cancellation token for the operation in progress on each chunk to
            // finish before its semaphore is disposed.
            await chunk.Gate.WaitAsync().ConfigureAwait(false);
            chunk.Gate.Release();
            chunk.Gate.Dispose();
        }
        await _chunkStore.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Geometry is validated first, so bad arguments throw before a LocalChunkStore is created.
    /// </summary>
    private static Initialization OpenLocalSynchronously(string path, long logicalSize, int chunkSize, int sectorSize)
    {
        ValidateGeometry(logicalSize, chunkSize, sectorSize);
        var store = new LocalChunkStore(path);
        try
        {
            return InitializeAsync(
                store, logicalSize, chunkSize, sectorSize, null, CancellationToken.None)
                .AsTask().GetAwaiter().GetResult();
        }
        catch
        {
            store.DisposeAsync().AsTask().GetAwaiter().GetResult();
            throw;
        }
    }

    private static async ValueTask<Initialization> InitializeAsync(
        IChunkStore chunkStore,
        long logicalSize,
        int chunkSize,
        int sectorSize,
        Guid? expectedDiskId,
        CancellationToken cancellationToken)
    {
        ChunkManifest manifest;
        try
        {
            // If the store raises ChunkNotFoundException for the manifest key, the catch block
            // below treats the store as new.
            var encoded = await chunkStore.ReadAsync(ManifestKey, cancellationToken).ConfigureAwait(false);
            if (encoded.Length > MaximumManifestLength)
                throw new InvalidDataException($"Manifest przekracza limit {MaximumManifestLength} bajtów.");
            try
            {
                // A JSON null becomes an InvalidDataException, and parse errors are wrapped in one
                // as well.
                manifest = JsonSerializer.Deserialize<ChunkManifest>(encoded, ManifestJsonOptions)
                    ?? throw new InvalidDataException("Manifest jest pusty.");
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("Manifest nie jest poprawnym JSON-em.", exception);
            }
            ValidateManifest(manifest, logicalSize, chunkSize, sectorSize, expectedDiskId);
        }
        catch (ChunkNotFoundException)
        {
            // If the listing yields any key, the loop throws on the first one. A manifest is
            // therefore created only when the listing is empty.
            await foreach (var key in chunkStore.ListAsync(string.Empty, cancellationToken).ConfigureAwait(false))
                throw new InvalidDataException($"Chunk store zawiera obiekt '{key}', ale nie zawiera {ManifestKey}.");
            manifest = new ChunkManifest
            {
                FormatVersion = CurrentFormatVersion,
                DiskId = expectedDiskId ?? Guid.NewGuid(),
                LogicalSize = logicalSize,
                ChunkSize = chunkSize,
                SectorSize = sectorSize
            };
            // The new manifest is written before the block keys below are checked.
            await chunkStore.WriteAsync(ManifestKey, JsonSerializer.SerializeToUtf8Bytes(manifest, ManifestJsonOptions), cancellationToken).ConfigureAwait(false);
        }

        // Ceiling division: with logicalSize 10000 and chunkSize 4096, (10000 + 4095) / 4096 = 3
        // chunks.
        var chunkCount = (logicalSize + chunkSize - 1) / chunkSize;
        await foreach (var key in chunkStore.ListAsync(BlocksPrefix, cancellationToken).ConfigureAwait(false))
        {
            ValidateChunkKey(key, chunkCount);
        }
        return new Initialization(chunkStore, manifest);
    }

    private async ValueTask<byte[]> ReadChunkOrZerosAsync(long chunkIndex, CancellationToken cancellationToken)
    {
        var key = GetChunkKey(chunkIndex);
        try
        {
            var data = await _chunkStore.ReadAsync(key, cancellationToken).ConfigureAwait(false);
            // A chunk whose length is not ChunkSize raises an integrity exception instead of being
            // used.
            if (data.Length != ChunkSize)
                throw new ChunkStoreIntegrityException($"Chunk '{key}' ma {data.Length} bajtów; oczekiwano {ChunkSize}.", null);
            return data;
        }
        catch (ChunkNotFoundException)
        {
            // A chunk that was never written reads as zeros. The array is new, so WriteAsync can
            // lay bytes over it.
            return new byte[ChunkSize];
        }
    }

    /// <summary>
    /// With sectorSize 512, a chunkSize of 4096 passes, but a logicalSize of 10000 fails because
    /// 10000 % 512 = 272. logicalSize need not be a multiple of chunkSize; the last chunk is still
    /// stored at full ChunkSize.
    /// </summary>
    private static void ValidateGeometry(long logicalSize, int chunkSize, int sectorSize)
    {
        if (logicalSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(logicalSize), "Rozmiar logiczny musi być dodatni.");
        if (sectorSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(sectorSize), "Rozmiar sektora musi być dodatni.");
        if (chunkSize <= 0 || chunkSize % sectorSize != 0)
            throw new ArgumentOutOfRangeException(nameof(chunkSize), "Rozmiar chunka musi być dodatnią wielokrotnością rozmiaru sektora.");
        if (logicalSize % sectorSize != 0)
            throw new ArgumentOutOfRangeException(nameof(logicalSize), "Rozmiar logiczny musi być wielokrotnością rozmiaru sektora.");
    }

    /// <summary>
    /// Validation deliberately happens before any caller code observes the storage instance.
    /// Reopening with a different diskId/geometry would silently corrupt the backing store.
    /// </summary>
    private static void ValidateManifest(ChunkManifest manifest, long logicalSize, int chunkSize, int sectorSize, Guid? expectedDiskId)
    {
        if (manifest.FormatVersion != CurrentFormatVersion)
            throw new InvalidDataException($"Nieobsługiwana wersja formatu manifestu: {manifest.FormatVersion}; oczekiwano {CurrentFormatVersion}.");
        if (manifest.DiskId == Guid.Empty)
            throw new InvalidDataException("Manifest zawiera pusty diskId.");
        // The id is compared only when the caller supplies one.
        if (expectedDiskId.HasValue && manifest.DiskId != expectedDiskId.Value)
            throw new InvalidDataException($"Manifest opisuje diskId={manifest.DiskId}, a konfiguracja oczekuje {expectedDiskId.Value}.");
        if (manifest.LogicalSize != logicalSize || manifest.ChunkSize != chunkSize || manifest.SectorSize != sectorSize)
        {
            throw new InvalidDataException(
                "Geometria storage nie zgadza się z manifestem. " +
                $"Manifest: logicalSize={manifest.LogicalSize}, chunkSize={manifest.ChunkSize}, " +
                $"sectorSize={manifest.SectorSize}; konfiguracja: logicalSize={logicalSize}, " +
                $"chunkSize={chunkSize}, sectorSize={sectorSize}.");
        }
    }

    private static void ValidateChunkKey(string key, long chunkCount)
    {
        if (!key.StartsWith(BlocksPrefix, StringComparison.Ordinal))
            return;
        var name = key[BlocksPrefix.Length..];
        // The name must be exactly 16 hex digits plus ".blk", which is 20 characters, matching
        // GetChunkKey; for example, blocks/000000000000000a.blk gives index 10. Hex parsing reads
        // a value with the top bit set as negative, which the index < 0 check then rejects.
        if (name.Contains('/') || !name.EndsWith(".blk", StringComparison.Ordinal) || name.Length != 20
            || !long.TryParse(name.AsSpan(0, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var index)
            || index < 0 || index >= chunkCount)
        {
            throw new InvalidDataException($"Niepoprawny klucz lub indeks chunka: '{key}'.");
        }
    }

    /// <summary>
    /// Pads the index to 16 lowercase hex digits, so for non-negative indices lexical key order
    /// matches index order.
    /// </summary>
    private static string GetChunkKey(long chunkIndex) => $"{BlocksPrefix}{chunkIndex:x16}.blk";

    private void ValidateRange(long offset, int count)
    {
        // Comparing count with Length - offset avoids computing offset + count. A zero-length
        // range at offset == Length passes, and the loops then do nothing.
        if (offset < 0 || offset > Length || count > Length - offset)
            throw new ArgumentOutOfRangeException(nameof(offset), $"Zakres offset={offset}, length={count} wykracza poza storage o rozmiarze {Length}.");
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    private sealed class ChunkState
    {
        /// <summary>
        /// A capacity of one makes the semaphore a lock that can be held across awaits.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);
    }

    /// <summary>
    /// Carries the opened store and its manifest from the static initializers into the private
    /// constructor.
    /// </summary>
    private sealed record Initialization(IChunkStore ChunkStore, ChunkManifest Manifest);
}

/// <summary>
/// Defines the JSON shape stored under manifest.json, with fixed camelCase property names.
/// </summary>
internal sealed class ChunkManifest
{
    [JsonPropertyName("formatVersion")] public int FormatVersion { get; init; }
    [JsonPropertyName("diskId")] public Guid DiskId { get; init; }
    [JsonPropertyName("logicalSize")] public long LogicalSize { get; init; }
    [JsonPropertyName("chunkSize")] public int ChunkSize { get; init; }
    [JsonPropertyName("sectorSize")] public int SectorSize { get; init; }
}
