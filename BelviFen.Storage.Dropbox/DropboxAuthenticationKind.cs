/*
 * Names the two ways a Dropbox connection can authenticate.
 */
namespace BelviFen.Storage.Dropbox;

public enum DropboxAuthenticationKind
{
    DeveloperAccessToken,
    OAuthRefreshToken
}
