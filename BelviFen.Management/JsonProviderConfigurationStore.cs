/*
 * Keeps the list of provider configurations as one indented JSON file at a path fixed when the
 * store is built. Loads and saves on the same instance take turns through a single semaphore, so
 * one call never runs while another is reading or replacing the file. A save writes a sibling
 * ".tmp" file, flushes it to disk, and then moves it over the target.
 */
using System.Text.Json;

namespace BelviFen.Management;

public sealed class JsonProviderConfigurationStore : IProviderConfigurationStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Holds one slot, so at most one load or save per instance runs at a time; separate instances
    /// on the same path do not share it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonProviderConfigurationStore(string path)
    {
        // The path is resolved against the current directory once, here, so later changes to the
        // working directory do not move the file.
        Path = System.IO.Path.GetFullPath(path);
    }

    public string Path { get; }

    public async Task<IReadOnlyList<ProviderConfiguration>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A missing file gives an empty list instead of an error, and a file holding JSON null
            // gives an empty list as well.
            if (!File.Exists(Path)) return [];
            await using var stream = File.OpenRead(Path);
            return await JsonSerializer.DeserializeAsync<List<ProviderConfiguration>>(stream, Options, cancellationToken).ConfigureAwait(false) ?? [];
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(IReadOnlyCollection<ProviderConfiguration> providers, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            var temporary = Path + ".tmp";
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, providers, Options, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            // The target is replaced only after the temporary file is fully flushed, so a crash
            // during serialization leaves the previous file intact.
            File.Move(temporary, Path, overwrite: true);
        }
        finally { _gate.Release(); }
    }
}
