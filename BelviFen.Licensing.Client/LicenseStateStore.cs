/*
 * Keeps StoredLicenseState as indented camel-case JSON at one full path. A per-instance semaphore
 * lets only one load, save or delete run at a time. A save writes a .tmp sibling and forces it to
 * disk before moving it over the target.
 */
using System.Text.Json;

namespace BelviFen.Licensing.Client;

/// <summary>The stored licence certificate, one small JSON file replaced atomically on save.</summary>
public sealed class LicenseStateStore
{
    /// <summary>
    /// Web defaults mean camel-case property names on write and case-insensitive names on read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path;

    public LicenseStateStore(string path)
    {
        // Resolved once, so a later change of working directory does not move the file.
        _path = Path.GetFullPath(path);
    }

    /// <summary>Null when no licence state has been saved.</summary>
    public async Task<StoredLicenseState?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only a missing file yields null; an empty or malformed file throws JsonException.
            if (!File.Exists(_path))
                return null;
            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<StoredLicenseState>(stream, Options, cancellationToken)
                .ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(StoredLicenseState state, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, state, Options, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the .NET buffer, and Flush(true) then asks the OS to commit
                // the bytes before the move makes them visible.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, _path, overwrite: true);
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // A missing file is not an error here, provided its directory exists.
        try { File.Delete(_path); }
        finally { _gate.Release(); }
    }
}
