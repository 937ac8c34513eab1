/*
 * Same shapes as the Dropbox records; a SessionId string appears in both the begin response and
 * the completion request.
 */
namespace BelviFen.Management;

public sealed record BeginGoogleDriveOAuthResponse(
    string SessionId,
    string AuthorizationUri,
    string RedirectUri,
    DateTimeOffset ExpiresUtc);

public sealed record CompleteGoogleDriveOAuthRequest(string SessionId, string CallbackUri);
