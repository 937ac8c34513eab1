namespace BelviFen.Target.Scsi;

/// <summary>
/// A parsed WRITE CDB. Offset and Length are in bytes; Fua asks for the data to reach stable
/// storage before the command completes.
/// </summary>
public sealed record WriteRequest(long Offset, int Length, bool Fua = false);
