/*
 * Defines the values that describe conditional writes and deletes against a remote chunk store,
 * the objects and metadata it returns, and the exceptions it raises. Conditions are built through
 * static members. The version-token factories reject null, empty or whitespace tokens with
 * ArgumentException before any record is created. Every exception derives from
 * ChunkStoreException, itself an IOException, so callers can catch the whole family at once. They
 * can also catch a narrower subtype that carries retry, timeout, transience or integrity detail.
 */
namespace BelviFen.Storage.Chunk;

/// <summary>
/// ExpectedVersionToken is set only by IfVersionMatches; the Replace and CreateIfAbsent instances
/// leave it null.
/// </summary>
public sealed record RemoteWriteCondition(
    RemoteWriteMode Mode,
    string? ExpectedVersionToken = null)
{
    /// <summary>
    /// Records compare by value, so a newly constructed condition with the same mode equals this
    /// shared instance.
    /// </summary>
    public static RemoteWriteCondition Replace { get; } = new(RemoteWriteMode.Replace);

    public static RemoteWriteCondition CreateIfAbsent { get; } = new(RemoteWriteMode.CreateIfAbsent);

    public static RemoteWriteCondition IfVersionMatches(string versionToken)
    {
        if (string.IsNullOrWhiteSpace(versionToken))
        {
            throw new ArgumentException("Token wersji nie może być pusty.", nameof(versionToken));
        }

        return new RemoteWriteCondition(RemoteWriteMode.UpdateIfVersionMatches, versionToken);
    }
}

/// <summary>
/// A null ExpectedVersionToken is the unconditional case that the Unconditional instance
/// represents.
/// </summary>
public sealed record RemoteDeleteCondition(string? ExpectedVersionToken = null)
{
    public static RemoteDeleteCondition Unconditional { get; } = new();

    public static RemoteDeleteCondition IfVersionMatches(string versionToken)
    {
        if (string.IsNullOrWhiteSpace(versionToken))
        {
            throw new ArgumentException("Token wersji nie może być pusty.", nameof(versionToken));
        }

        return new RemoteDeleteCondition(versionToken);
    }
}

/// <summary>
/// VersionToken, ContentHash and ModifiedUtc may be null.
/// </summary>
public sealed record RemoteObjectInfo(
    string Key,
    long Length,
    string? VersionToken,
    string? ContentHash = null,
    DateTimeOffset? ModifiedUtc = null);

public sealed record RemoteObject(byte[] Data, RemoteObjectInfo Info);

public sealed record RevisionedChunkMetadata(
    string Revision,
    DateTimeOffset ServerModifiedUtc,
    long Size,
    string? ContentHash = null)
{
    /// <summary>
    /// Exposes Revision under the same name as RemoteObjectInfo.VersionToken.
    /// </summary>
    public string? VersionToken => Revision;
}

public sealed record RevisionedChunkObject(byte[] Data, RevisionedChunkMetadata Metadata);

public class ChunkStoreException : IOException
{
    public ChunkStoreException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public sealed class ChunkNotFoundException : ChunkStoreException
{
    /// <summary>
    /// The message is built from the key, which is also kept for callers.
    /// </summary>
    public ChunkNotFoundException(string key, Exception? innerException = null)
        : base($"Obiekt chunk store '{key}' nie istnieje.", innerException)
    {
        Key = key;
    }

    public string Key { get; }
}

public sealed class ChunkStoreAuthenticationException : ChunkStoreException
{
    public ChunkStoreAuthenticationException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public sealed class ChunkStoreRateLimitException : ChunkStoreException
{
    public ChunkStoreRateLimitException(
        string message,
        TimeSpan? retryAfter = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        // Null when no retry delay was supplied.
        RetryAfter = retryAfter;
    }

    public TimeSpan? RetryAfter { get; }
}

public sealed class ChunkStoreNetworkException : ChunkStoreException
{
    public ChunkStoreNetworkException(
        string message,
        bool isTimeout,
        Exception? innerException = null)
        : base(message, innerException)
    {
        IsTimeout = isTimeout;
    }

    public bool IsTimeout { get; }
}

public sealed class ChunkStoreApiException : ChunkStoreException
{
    public ChunkStoreApiException(
        string message,
        bool isTransient,
        Exception? innerException = null)
        : base(message, innerException)
    {
        // Lets callers tell an API failure worth retrying from a permanent one.
        IsTransient = isTransient;
    }

    public bool IsTransient { get; }
}

public class ChunkStoreIntegrityException : ChunkStoreException
{
    public ChunkStoreIntegrityException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public sealed class ChunkIntegrityFailureException : ChunkStoreIntegrityException
{
    /// <summary>
    /// The message is passed in separately and is not built from the key, state, hashes or
    /// revision, which are only stored.
    /// </summary>
    public ChunkIntegrityFailureException(
        string key,
        IntegrityChunkState state,
        string message,
        string? expectedHash = null,
        string? actualHash = null,
        string? remoteRevision = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Key = key;
        State = state;
        ExpectedHash = expectedHash;
        ActualHash = actualHash;
        RemoteRevision = remoteRevision;
    }

    public string Key { get; }

    public IntegrityChunkState State { get; }

    public string? ExpectedHash { get; }

    public string? ActualHash { get; }

    public string? RemoteRevision { get; }
}

public class RemoteWriteConflictException : ChunkStoreException
{
    public RemoteWriteConflictException(
        string key,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        // Unlike ChunkNotFoundException, the message is supplied by the caller rather than derived
        // from the key.
        Key = key;
    }

    public string Key { get; }
}

public sealed class ChunkCacheFullException : ChunkStoreException
{
    /// <summary>
    /// The only exception here whose constructor accepts no inner exception.
    /// </summary>
    public ChunkCacheFullException(string message)
        : base(message)
    {
    }
}
