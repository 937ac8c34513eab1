/*
 * Immutable record that reports an archive's disk, path, WAL file count, byte total and timestamp.
 */
namespace BelviFen.Management;
public sealed record RecoveryArchiveResult(Guid DiskId,string ArchivePath,int WalFiles,long ArchivedBytes,DateTimeOffset ArchivedUtc);
