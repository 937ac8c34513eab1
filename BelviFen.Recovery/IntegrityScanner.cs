/*
 * Forwards integrity scans straight to the injected chunk store, passing the mode, optional
 * progress callback and cancellation token through unchanged.
 */
using BelviFen.Storage.Chunk;

namespace BelviFen.Recovery;

public sealed class IntegrityScanner : IIntegrityScanner
{
    private readonly IIntegrityChunkStore _store;
    public IntegrityScanner(IIntegrityChunkStore store) => _store = store;
    public ValueTask<IntegrityScanReport> ScanAsync(IntegrityScanMode mode, Action<IntegrityScanProgress>? progress = null, CancellationToken cancellationToken = default) => _store.ScanAsync(mode, progress, cancellationToken);
}
