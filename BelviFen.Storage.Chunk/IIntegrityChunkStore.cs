/*
 * Pairs a synchronous status query with a cancellable scan that can report progress through an
 * optional callback.
 */
namespace BelviFen.Storage.Chunk;

public interface IIntegrityChunkStore
{
    IntegrityRuntimeStatus GetIntegrityStatus();

    ValueTask<IntegrityScanReport> ScanAsync(
        IntegrityScanMode mode,
        Action<IntegrityScanProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
