/*
 * Immutable request with value equality that pairs a disk Guid with a boolean confirmation flag.
 */
namespace BelviFen.Management;
public sealed record ArchiveRecoveryCacheRequest(Guid DiskId,bool ConfirmUseRemoteVersion);
