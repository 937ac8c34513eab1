/*
 * Returns the id from memory after the first call, otherwise reads the JSON file, and only when no
 * file exists writes a new one through a temporary file. The gate covers all three steps, so two
 * first callers on one instance cannot both try to create an id.
 */
using System.Text.Json;

namespace BelviFen.Leasing;

/// <summary>
/// The installation id: created once at random, written atomically, then always read back.
/// Concurrent callers share one gate, so they all get the same id.
/// </summary>
public sealed class InstallationIdentityStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path;
    private Guid? _cached;

    public InstallationIdentityStore(string path) => _path = Path.GetFullPath(path);

    public async ValueTask<Guid> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_cached is { } known)
            {
                return known;
            }

            if (System.IO.File.Exists(_path))
            {
                await using var stream = System.IO.File.OpenRead(_path);
                var stored = await JsonSerializer.DeserializeAsync<InstallationIdentity>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
                // A file that deserializes to null or to no id is reported as damaged rather than
                // replaced, so a stored id is never silently changed.
                if (stored is null || stored.InstallationId == Guid.Empty)
                {
                    throw new InvalidDataException($"Plik identyfikatora instalacji '{_path}' jest uszkodzony.");
                }

                // Caching here lets later calls skip the file.
                return (_cached = stored.InstallationId).Value;
            }

            var created = new InstallationIdentity(Guid.NewGuid());
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, created, cancellationToken: cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // WriteThrough and the flush to disk get the bytes onto storage before the move,
                // so the renamed file is complete.
                stream.Flush(flushToDisk: true);
            }

            // The move never replaces an existing file, so an id once written stays for good.
            System.IO.File.Move(temporary, _path, overwrite: false);
            return (_cached = created.InstallationId).Value;
        }
        finally
        {
            _gate.Release();
        }
    }

    private sealed record InstallationIdentity(Guid InstallationId);
}
