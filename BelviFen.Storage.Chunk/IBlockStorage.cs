namespace BelviFen.Core;

/// <summary>
/// A byte-addressed virtual disk shared by every iSCSI session; callers keep offset + length
/// within Length.
/// </summary>
public interface IBlockStorage : IAsyncDisposable
{
    long Length { get; }

    ValueTask ReadAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken = default);

    ValueTask WriteAsync(long offset, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default);

    ValueTask FlushAsync(CancellationToken cancellationToken = default);
}
