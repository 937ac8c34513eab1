/*
 * Defines the exception types a remote storage provider raises, all derived from one abstract base
 * that itself derives from IOException. Code that catches IOException therefore also catches every
 * provider failure, while callers that need to react differently can catch a specific subtype.
 * Several subtypes carry extra data for handling: the affected object key, an optional retry
 * delay, a timeout flag, or whether an expired operation may be restarted.
 */
using System;
using System.IO;

namespace BelviFen.Cloud;

public abstract class CloudProviderException : IOException
{
    /// <summary>
    /// The constructor is protected, so an instance exists only as one of the sealed subtypes
    /// below; the inner exception defaults to null when no underlying cause is passed.
    /// </summary>
    protected CloudProviderException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}

public sealed class CloudNotFoundException : CloudProviderException
{
    /// <summary>
    /// Builds a default message that embeds the key, so callers only need to supply the key.
    /// </summary>
    public CloudNotFoundException(string key, Exception? innerException = null)
        : base($"Obiekt zdalny '{key}' nie istnieje.", innerException)
    {
        Key = key;
    }

    /// <summary>
    /// Use this overload when a custom message is needed; the key is still recorded separately for
    /// programmatic handling.
    /// </summary>
    public CloudNotFoundException(string key, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Key = key;
    }

    public string Key { get; }
}

public sealed class CloudConflictException : CloudProviderException
{
    public CloudConflictException(string key, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Key = key;
    }

    public string Key { get; }
}

public sealed class CloudAuthenticationException : CloudProviderException
{
    public CloudAuthenticationException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public sealed class CloudRateLimitException : CloudProviderException
{
    /// <summary>
    /// A null retryAfter means no delay was supplied, and callers must choose their own backoff.
    /// </summary>
    public CloudRateLimitException(string message, TimeSpan? retryAfter = null, Exception? innerException = null)
        : base(message, innerException)
    {
        RetryAfter = retryAfter;
    }

    public TimeSpan? RetryAfter { get; }
}

public sealed class CloudUnavailableException : CloudProviderException
{
    /// <summary>
    /// isTimeout defaults to false, so only throwers that pass true mark the failure as a timeout.
    /// </summary>
    public CloudUnavailableException(string message, bool isTimeout = false, Exception? innerException = null)
        : base(message, innerException)
    {
        IsTimeout = isTimeout;
    }

    public bool IsTimeout { get; }
}

public sealed class CloudPermissionException : CloudProviderException
{
    public CloudPermissionException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public sealed class CloudIntegrityException : CloudProviderException
{
    public CloudIntegrityException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public sealed class CloudOperationExpiredException : CloudProviderException
{
    /// <summary>
    /// canRestartSafely has no default, so every throw site must state explicitly whether
    /// restarting is allowed.
    /// </summary>
    public CloudOperationExpiredException(string message, bool canRestartSafely, Exception? innerException = null)
        : base(message, innerException)
    {
        CanRestartSafely = canRestartSafely;
    }

    public bool CanRestartSafely { get; }
}
