/*
 * Holds a started OAuth session's id, authorization and redirect addresses, and its expiry.
 */
namespace BelviFen.Storage.OneDrive;

public sealed record OneDriveOAuthStart(string SessionId,
    Uri AuthorizationUri, Uri RedirectUri, DateTimeOffset ExpiresUtc);
