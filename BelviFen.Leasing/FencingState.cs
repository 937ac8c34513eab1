/*
 * Immutable record pairing a disk id with a fencing token, with a format version defaulting to 1.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace BelviFen.Leasing
{
    public sealed record FencingState
    {
        public int FormatVersion { get; init; } = 1;
        public required Guid DiskId { get; init; }
        public required long FencingToken { get; init; }
    }
}
