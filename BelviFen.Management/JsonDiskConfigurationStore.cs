/*
 * Persists the list of disk configurations as one indented JSON array at a fixed path. A
 * per-instance semaphore lets only one load or save run at a time. Saves write a temporary file
 * that is then moved over the target.
 */
using System.Text.Json;

namespace BelviFen.Management;

/// <summary>Atomowy i serializowany trwały rejestr konfiguracji dysków.</summary>
public sealed class JsonDiskConfigurationStore : IDiskConfigurationStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonDiskConfigurationStore(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
    }

    /// <summary>Pełna ścieżka pliku.</summary>
    public string Path { get; }

    public async Task<IReadOnlyList<DiskConfiguration>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(Path))
            {
                // A missing file reads as an empty list rather than an error.
                return Array.Empty<DiskConfiguration>();
            }

            await using var stream = File.OpenRead(Path);
            var restored = await JsonSerializer.DeserializeAsync<List<DiskConfiguration>>(stream, Options, cancellationToken).ConfigureAwait(false);
            // A file holding the JSON literal null also yields an empty list.
            return restored ?? new List<DiskConfiguration>();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(IReadOnlyCollection<DiskConfiguration> disks, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var directory = System.IO.Path.GetDirectoryName(Path)!;
            Directory.CreateDirectory(directory);
            var temporary = Path + ".tmp";
            // FileMode.Create truncates a leftover .tmp. Write-through and the disk flush finish
            // before the move, so readers see the old or the new array, never a partial one.
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, disks, Options, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, Path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }
}
