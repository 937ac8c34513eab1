/*
 * Carries the disk id and new-disk flag that authorize initialization.
 */
namespace BelviFen.Management;

public sealed record DiskInitializationAuthorization(Guid DiskId, bool NewDiskCreatedByCurrentWorkflow);
