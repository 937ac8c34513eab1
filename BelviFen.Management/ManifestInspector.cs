/*
 * Sorts a chunk-store folder into three cases: empty, an existing disk with a valid manifest, or
 * non-empty but unusable. It also writes new manifests. CreateAsync checks the geometry rules and
 * that no manifest exists yet, then passes the work to WriteCanonicalAsync. WriteCanonicalAsync
 * writes manifest.json and reads it back through InspectAsync to confirm it is accepted and equal
 * to the input.
 */
using System.Text.Json;
using BelviFen.Storage.Chunk;

namespace BelviFen.Management;

/// <summary>Inspects a disk folder and writes its manifest.</summary>
public static class ManifestInspector
{
    /// <summary>
    /// Web defaults write camelCase names; the reader matches names case-insensitively, so those
    /// names map back onto the manifest's properties.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static async Task<FolderInspection> InspectAsync(IChunkStore store, CancellationToken cancellationToken = default)
    {
        if (await store.ExistsAsync("manifest.json", cancellationToken).ConfigureAwait(false))
        {
            try
            {
                var manifest = JsonSerializer.Deserialize<BelviFenManifest>(await store.ReadAsync("manifest.json", cancellationToken).ConfigureAwait(false), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // These are the same geometry rules CreateAsync enforces: version 1, a non-empty
                // disk id, positive sizes and 512-byte sectors.
                if (manifest is null || manifest.FormatVersion != 1 || manifest.DiskId == Guid.Empty || manifest.LogicalSize <= 0 || manifest.ChunkSize <= 0 || manifest.SectorSize != 512)
                    return new(FolderInspectionKind.InvalidNonEmpty, null, "Manifest BelviFen jest niepoprawny lub ma nieobsługiwaną wersję.");
                return new(FolderInspectionKind.ExistingDisk, manifest);
            }
            catch (JsonException ex)
            {
                // Only JSON errors become a result; errors from the store itself pass up to the
                // caller.
                return new(FolderInspectionKind.InvalidNonEmpty, null, "Nie można odczytać manifestu: " + ex.Message);
            }
        }

        // With no manifest, the first listed entry of any kind rejects the folder, so the listing
        // stops there.
        await foreach (string _ in store.ListAsync(string.Empty, cancellationToken).ConfigureAwait(false))
            return new(FolderInspectionKind.InvalidNonEmpty, null, "Folder zawiera dane, ale nie zawiera manifestu BelviFen.");
        return new(FolderInspectionKind.Empty);
    }

    public static async Task CreateAsync(IChunkStore store, BelviFenManifest manifest, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (manifest.FormatVersion != 1 || manifest.DiskId == Guid.Empty || manifest.LogicalSize <= 0 || manifest.ChunkSize <= 0 || manifest.SectorSize != 512)
            throw new ArgumentException("Nieprawidłowa geometria nowego manifestu BelviFen.", nameof(manifest));
        if (await store.ExistsAsync("manifest.json", cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("Folder zawiera już manifest BelviFen.");

        await WriteCanonicalAsync(store, manifest, cancellationToken).ConfigureAwait(false);
    }

    public static async Task WriteCanonicalAsync(IChunkStore store, BelviFenManifest manifest, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        await store.WriteAsync("manifest.json", JsonSerializer.SerializeToUtf8Bytes(manifest, ManifestJson), cancellationToken).ConfigureAwait(false);
        FolderInspection verified = await InspectAsync(store, cancellationToken).ConfigureAwait(false);
        // If the stored copy is rejected or compares unequal, this throws, and the written file is
        // left in place.
        if (verified.Kind != FolderInspectionKind.ExistingDisk || verified.Manifest != manifest)
            throw new InvalidDataException("Zapisany manifest BelviFen nie przeszedł weryfikacji read-back.");
    }
}
