/*
 * Declares two recovery contracts: one lists, inspects, reads and repairs chunks by key; the other
 * extends IVerifiedCleanChunkSource to inspect local copies and rebuild clean ones, checked
 * against an expected SHA-256.
 */
namespace BelviFen.Storage.Chunk;

public interface IIntegrityRecoveryStore
{
    ValueTask<IReadOnlyList<IntegrityChunkDescriptor>> ListAllocatedChunksAsync(CancellationToken cancellationToken = default);
    ValueTask<IntegrityChunkInspection> InspectChunkAsync(string key, bool verifyPayload, CancellationToken cancellationToken = default);
    ValueTask<byte[]> ReadVerifiedChunkAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// Alongside the data it takes the expected SHA-256, an observed revision and a transaction id,
    /// and returns the resulting revisioned metadata.
    /// </summary>
    ValueTask<RevisionedChunkMetadata> RepairRemoteChunkAsync(string key, ReadOnlyMemory<byte> verifiedData, string expectedSha256, string observedRevision, string transactionId, CancellationToken cancellationToken = default);
}

public interface ILocalChunkRecoverySource : IVerifiedCleanChunkSource
{
    ValueTask<LocalRecoveryChunkInspection> InspectLocalAsync(string key, CancellationToken cancellationToken = default);
    ValueTask<byte[]> RepairCleanFromVerifiedRemoteAsync(string key, string expectedSha256, CancellationToken cancellationToken = default);
}
