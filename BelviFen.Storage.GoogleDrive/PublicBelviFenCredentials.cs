namespace BelviFen.Storage.GoogleDrive;

/// <summary>
/// Public, build-time values of the Google Drive desktop client. The client id is a placeholder to
/// be replaced by the build; the redirect is a loopback port of its own (53682 is Dropbox's, 53683
/// OneDrive's).
/// </summary>
public static class PublicBelviFenCredentials
{
    public const string GoogleDriveDesktopClientId = "<google-drive-client-id>";
    public const string GoogleDriveRedirectUri = "http://127.0.0.1:53684/";
}
