/*
 * Request records for exporting a disk to VHDX and for running a repair plan on a disk.
 */
namespace BelviFen.Management;

public sealed record ExportVhdxRequest(Guid DiskId, string DestinationPath, bool VerifyAfterExport = true);

public sealed record ExecuteRepairRequest(Guid DiskId, Guid PlanId);
