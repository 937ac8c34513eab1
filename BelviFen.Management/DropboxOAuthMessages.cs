/*
 * Immutable, value-equal records for Dropbox: a begin response carrying URIs and an expiry, and a
 * completion request.
 */
namespace BelviFen.Management;

public sealed record BeginDropboxOAuthResponse(
    string SessionId,
    string AuthorizationUri,
    string RedirectUri,
    DateTimeOffset ExpiresUtc);

public sealed record CompleteDropboxOAuthRequest(string SessionId, string CallbackUri);
