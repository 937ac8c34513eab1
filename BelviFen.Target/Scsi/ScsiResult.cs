namespace BelviFen.Target.Scsi;

/// <summary>
/// The outcome of one SCSI command: status byte, Data-In bytes (empty when there are none) and
/// fixed-format sense data for CHECK CONDITION.
/// </summary>
public sealed record ScsiResult(byte Status, byte[] Data, byte[]? Sense)
{
    public const byte Good = 0x00;
    public const byte CheckCondition = 0x02;
}
