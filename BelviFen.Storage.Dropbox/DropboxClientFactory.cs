/*
 * Builds a Dropbox API client from a stored credential. The credential's Kind picks one of two
 * constructors: a refresh token with its app key, or a bare developer access token. Both get the
 * same client settings, and an unrecognised Kind throws InvalidDataException.
 */
namespace BelviFen.Storage.Dropbox;

internal static class DropboxClientFactory
{
    /// <summary>
    /// The values read with ! are the ones DropboxStoredCredential.Parse requires to be non-blank
    /// for that Kind.
    /// </summary>
    public static global::Dropbox.Api.DropboxClient Create(
        DropboxStoredCredential credential,
        string userAgent,
        TimeSpan timeout,
        bool contentHash = false) =>
        credential.Kind switch
        {
            DropboxAuthenticationKind.OAuthRefreshToken => new(
                credential.RefreshToken!,
                credential.AppKey!,
                new global::Dropbox.Api.DropboxClientConfig(userAgent)
                {
                    // Each client gets its own HttpClient with the caller's timeout. The library
                    // does not retry on errors. Upload streams are not disposed by the client, so
                    // the caller keeps ownership of them.
                    HttpClient = new HttpClient
                    {
                        Timeout = timeout
                    },
                    MaxRetriesOnError = 0,
                    AutoContentHash = contentHash,
                    DisposeUploadStream = false
                }),
            DropboxAuthenticationKind.DeveloperAccessToken => new(credential.DeveloperAccessToken!, new global::Dropbox.Api.DropboxClientConfig(userAgent)
            {
                HttpClient = new HttpClient
                {
                    Timeout = timeout
                },
                MaxRetriesOnError = 0,
                AutoContentHash = contentHash,
                DisposeUploadStream = false
            }),
            _ => throw new InvalidDataException("Nieobsługiwany rodzaj poświadczenia Dropbox.")
        };
}
