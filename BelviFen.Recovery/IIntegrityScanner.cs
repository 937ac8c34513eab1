/*
 * Contract for scanning chunk integrity in a chosen mode, with optional progress reports and
 * cancellation.
 */
namespace BelviFen.Recovery;

using BelviFen.Storage.Chunk;

public interface IIntegrityScanner
{
    ValueTask<IntegrityScanReport> ScanAsync(IntegrityScanMode mode,
        Action<IntegrityScanProgress>? progress = null, CancellationToken cancellationToken = default);
}
