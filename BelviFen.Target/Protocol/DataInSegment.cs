namespace BelviFen.Target.Protocol;

/// <summary>
/// One Data-In PDU of a read: Final is the F bit (end of a burst), StatusPresent the S bit (last
/// PDU of the command, carrying the status).
/// </summary>
internal readonly record struct DataInSegment(uint DataSn, uint BufferOffset, int Length, bool Final, bool StatusPresent);
