namespace BelviFen.Storage.Cache;

public enum CacheFaultPoint
{
    AfterWalFlush,
    AfterChunkWrite,
    AfterChunkFlush,
    AfterDirtyMetadata,
    BeforeUpload,
    AfterUploadBeforeMarkClean,
}

/// <summary>
/// Called at each CacheFaultPoint so tests can interrupt a write, upload or metadata step and then
/// exercise recovery.
/// </summary>
public interface ICacheFaultInjector
{
    ValueTask HitAsync(CacheFaultPoint point, string key, CancellationToken cancellationToken);
}

/// <summary>
/// Thrown to stand in for a crash at Point, so recovery tests can tell which step was cut short for
/// Key.
/// </summary>
public sealed class CacheCrashSimulationException(CacheFaultPoint point, string key) : Exception($"Symulowana awaria cache w punkcie {point} dla '{key}'.")
{
    public CacheFaultPoint Point { get; } = point;
    public string Key { get; } = key;
}

public sealed record OfflineCacheState(int DirtyChunks, int CorruptedChunks, long DirtyBytes, int WalFiles);
