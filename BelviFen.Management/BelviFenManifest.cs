/*
 * Immutable value record describing a disk's identity, format version, logical size and chunk and
 * sector sizes.
 */
namespace BelviFen.Management;

public sealed record BelviFenManifest(int FormatVersion, Guid DiskId, long LogicalSize, int ChunkSize, int SectorSize);
