// Stands in for the Dropbox .NET SDK (Dropbox.Api): the exceptions its calls raise.
namespace Dropbox.Api;

public class DropboxException : Exception
{
    public DropboxException(string message) : base(message) { }
}

/// <summary>An endpoint-specific error (HTTP 409 on the wire) carrying the endpoint's error union.</summary>
public sealed class ApiException<TError> : DropboxException
{
    public ApiException(TError errorResponse) : base(errorResponse?.ToString() ?? "api error") => ErrorResponse = errorResponse;

    public TError ErrorResponse { get; }
}

/// <summary>HTTP 401: the token is unknown, expired or revoked.</summary>
public sealed class AuthException : DropboxException
{
    public AuthException(string error) : base(error) { }
}

/// <summary>HTTP 429: too many requests or too many concurrent writes to one path.</summary>
public sealed class RateLimitException : DropboxException
{
    public RateLimitException(int retryAfter, string reason) : base(reason) => RetryAfter = retryAfter;

    /// <summary>Seconds to wait before trying again.</summary>
    public int RetryAfter { get; }
}

/// <summary>Any other failed HTTP status, e.g. 400 for a malformed argument.</summary>
public sealed class HttpException : DropboxException
{
    public HttpException(int statusCode, string message) : base(message) => StatusCode = statusCode;

    public int StatusCode { get; }
}

public sealed class OAuth2Exception : Exception
{
    public OAuth2Exception(string message, string? errorDescription = null) : base(message) => ErrorDescription = errorDescription;

    public string? ErrorDescription { get; }
}
