/*
 * Splits totalLength bytes into numbered segments, each capped by maxDataSegmentLength and never
 * crossing a maxBurstLength boundary counted from offset zero.
 */
namespace BelviFen.Target.Protocol;

internal static class DataInSegmenter
{
    public static IReadOnlyList<DataInSegment> Create(int totalLength, int maxDataSegmentLength, int maxBurstLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(totalLength);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDataSegmentLength, 512);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBurstLength, 512);

        var segments = new List<DataInSegment>();
        var offset = 0;
        uint dataSequence = 0;
        while (offset < totalLength)
        {
            // With maxBurstLength 1024 and offset 1536, inBurst is 512, so at most 512 bytes
            // remain before this burst ends.
            var inBurst = offset % maxBurstLength;
            var remainingInBurst = maxBurstLength - inBurst;
            var length = Math.Min(maxDataSegmentLength, Math.Min(totalLength - offset, remainingInBurst));
            var final = offset + length == totalLength;
            var burstEnd = length == remainingInBurst;
            // The fourth argument flags a burst's last segment or the transfer's end; zero
            // totalLength yields an empty list.
            segments.Add(new DataInSegment(dataSequence++, (uint)offset, length, final || burstEnd, final));
            offset += length;
        }

        return segments;
    }
}
