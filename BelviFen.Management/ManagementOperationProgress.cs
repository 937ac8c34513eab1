/*
 * Immutable progress snapshot of a management operation that combines step tracking, dirty-chunk
 * totals, integrity-scan counters and download throughput.
 */
using BelviFen.Storage.Chunk;
using System.Collections.Generic;

namespace BelviFen.Management;

/// <summary>
/// Only the first six values are required, and every later one defaults to zero or null, so callers
/// may leave out counters that don't apply.
/// </summary>
public sealed record ManagementOperationProgress(Guid OperationId,string Kind,Guid DiskId,ManagementOperationState State,int CurrentStep,IReadOnlyList<string> Steps,string? Message=null,string? TechnicalDetails=null,int DirtyChunks=0,long DirtyBytes=0,string? ErrorCode=null,int ChunksChecked=0,int ChunksTotal=0,long BytesChecked=0,long BytesTotal=0,int IntegrityErrors=0,IntegrityScanReport? IntegrityReport=null,long DownloadedBytes=0,double SpeedBytesPerSecond=0,TimeSpan? EstimatedRemaining=null);
