/*
 * Declares immutable records for a VHDX export: the export's inputs, progress snapshots carrying
 * throughput and remaining-time estimates, and a final report of chunk counts and outcome.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using BelviFen.Storage.Chunk;

namespace BelviFen.Recovery;

/// <summary>
/// VerifyAfterExport defaults to true when the caller omits it.
/// </summary>
public sealed record VhdxExportOptions(
    Guid DiskId,
    string DisplayName,
    string DestinationPath,
    long LogicalSize,
    int ChunkSize,
    int SectorSize,
    bool VerifyAfterExport = true);

/// <summary>
/// EstimatedRemaining may be null; CurrentKey defaults to null.
/// </summary>
public sealed record VhdxExportProgress(
    int ChunksProcessed,
    int ChunksTotal,
    long LogicalBytesProcessed,
    long LogicalBytesTotal,
    long DownloadedBytes,
    double BytesPerSecond,
    TimeSpan? EstimatedRemaining,
    string? CurrentKey = null);

/// <summary>
/// Verified and ChunksVerified are carried separately from the Result text.
/// </summary>
public sealed record VhdxExportReport(
    Guid DiskId,
    string DisplayName,
    string DestinationPath,
    long LogicalSize,
    int ChunksExported,
    int ChunksVerified,
    DateTimeOffset StartedUtc,
    DateTimeOffset CompletedUtc,
    bool Verified,
    string Result);
