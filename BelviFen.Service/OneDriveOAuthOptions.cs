/*
 * Client id and loopback redirect address used to start OneDrive OAuth sign-in.
 */
namespace BelviFen.Service;

public sealed record OneDriveOAuthOptions
{
    public string ClientId { get; init; } = "<onedrive-client-id>";
    public string RedirectUri { get; init; } = "http://localhost:53683/";
}
