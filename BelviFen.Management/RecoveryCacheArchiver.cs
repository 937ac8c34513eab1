/*
 * Moves a disk's local cache folder aside when the user chooses the remote version after a
 * recovery conflict. The method first requires explicit confirmation and a provider of Dropbox or
 * OneDrive. It then checks that the folder named by the disk id sits directly under the cache
 * root, totals its bytes and counts its .wal files. Next it writes a recovery-conflict.json marker
 * into the folder and moves the whole folder to a timestamped subfolder under
 * recovery-conflicts/<diskId>. The result reports the new location and what the folder held.
 */
using System.Text.Json;

namespace BelviFen.Management;

public sealed class RecoveryCacheArchiver
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public async Task<RecoveryArchiveResult> ArchiveAsync(DiskConfiguration disk, bool confirmUseRemoteVersion, CancellationToken cancellationToken = default)
    {
        if (!confirmUseRemoteVersion)
            throw new InvalidOperationException("Archiwizacja recovery wymaga jawnego potwierdzenia użycia wersji chmurowej.");
        // Only Dropbox and OneDrive pass this check; every other provider, Google Drive and Local
        // included, is rejected.
        if (disk.Provider is not StorageProvider.Dropbox and not StorageProvider.OneDrive)
            throw new InvalidOperationException("Recovery conflict archive jest dostępny tylko dla storage zdalnego.");

        var cacheRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(disk.CachePath));
        var activePath = Path.GetFullPath(Path.Combine(cacheRoot, disk.DiskId.ToString("D")));
        // The parent of the resolved path must equal the root, compared case-insensitively on
        // Windows, so the disk folder has to be an immediate child of the cache root.
        if (!string.Equals(Path.GetDirectoryName(activePath), cacheRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidOperationException("Nieprawidłowa ścieżka cache recovery.");
        if (!Directory.Exists(activePath))
            throw new DirectoryNotFoundException("Nie znaleziono lokalnego cache recovery. Niczego nie zmieniono.");

        cancellationToken.ThrowIfCancellationRequested();
        var files = Directory.EnumerateFiles(activePath, "*", SearchOption.AllDirectories).Select(path => new FileInfo(path)).ToArray();
        // The total covers files in all subdirectories and is taken before the marker is written,
        // so the marker's own size is not counted.
        var bytes = files.Sum(file => file.Length);
        var walFiles = files.Count(file => string.Equals(file.Extension, ".wal", StringComparison.OrdinalIgnoreCase));
        var archivedUtc = DateTimeOffset.UtcNow;
        var recoveryRoot = Path.Combine(cacheRoot, "recovery-conflicts", disk.DiskId.ToString("D"));
        Directory.CreateDirectory(recoveryRoot);
        // The timestamp plus a dash is 16 characters, so the slice to 32 keeps 16 of the GUID's 32
        // hex digits. That gives a name that sorts by UTC time and is unlikely to collide.
        var archivePath = Path.Combine(recoveryRoot, $"{archivedUtc:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..32]);
        var metadata = new { SchemaVersion = 1, DiskId = disk.DiskId, ArchivedUtc = archivedUtc, Reason = "RecoveryConflict", Action = "UseRemoteVersion", OriginalPath = activePath, WalFiles = walFiles, Bytes = bytes };
        // The marker goes inside the active folder so it moves with it, and any earlier marker of
        // the same name is overwritten.
        await File.WriteAllTextAsync(Path.Combine(activePath, "recovery-conflict.json"), JsonSerializer.Serialize(metadata, JsonOptions), cancellationToken).ConfigureAwait(false);
        // A cancellation seen here leaves the marker written but the folder still in place.
        cancellationToken.ThrowIfCancellationRequested();
        Directory.Move(activePath, archivePath);
        return new RecoveryArchiveResult(disk.DiskId, archivePath, walFiles, bytes, archivedUtc);
    }
}
