/*
 * Defines a fork journal record holding a plan, transaction state, copy counters and optional
 * outcome fields, plus an exception signalling that a copy must restart.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BelviFen.Leasing;
using BelviFen.Storage.Chunk;

namespace BelviFen.Recovery;

public sealed record RecoveryForkJournal(
    RecoveryForkPlan Plan,
    RecoveryForkTransactionState State,
    string? DestinationLocationOpaqueId = null,
    string? ProviderOperationId = null,
    int ObjectsCopied = 0,
    long BytesCopied = 0,
    string? Error = null,
    DateTimeOffset? CompletedUtc = null);

/// <summary>
/// Derives from IOException, so handlers that catch IOException also catch it.
/// </summary>
public sealed class RecoveryCopyRestartRequiredException(string message, Exception? innerException = null)
    : IOException(message, innerException);
