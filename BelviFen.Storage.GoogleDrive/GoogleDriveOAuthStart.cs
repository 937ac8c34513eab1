/*
 * Carries what one sign-in needs: session id, authorization and redirect addresses, expiry.
 */
namespace BelviFen.Storage.GoogleDrive;

public sealed record GoogleDriveOAuthStart(string SessionId,
    Uri AuthorizationUri, Uri RedirectUri, DateTimeOffset ExpiresUtc);
