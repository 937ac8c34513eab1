/*
 * OneDrive versions of the same pair: the begin response adds an expiry and URIs, and the request
 * carries a callback URI.
 */
namespace BelviFen.Management;

public sealed record BeginOneDriveOAuthResponse(
    string SessionId,
    string AuthorizationUri,
    string RedirectUri,
    DateTimeOffset ExpiresUtc);

public sealed record CompleteOneDriveOAuthRequest(string SessionId, string CallbackUri);
