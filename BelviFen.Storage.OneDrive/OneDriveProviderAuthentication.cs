/*
 * Reports the linked account as connected, always, using the credential's account id and display
 * name without reading the refresh token. Disconnect completes immediately and changes nothing.
 */
using BelviFen.Cloud;

namespace BelviFen.Storage.OneDrive;

/// <summary>Zgłasza stan połączonego konta OneDrive bez ujawniania RefreshToken.</summary>
public sealed class OneDriveProviderAuthentication:IProviderAuthentication
{
    private OneDriveStoredCredential _credential;
    public OneDriveProviderAuthentication(OneDriveStoredCredential credential){_credential=credential;}
    public ValueTask<ProviderAuthenticationState> GetStateAsync(CancellationToken cancellationToken=default)
        =>ValueTask.FromResult(new ProviderAuthenticationState(true,_credential.AccountId,_credential.DisplayName));
    public ValueTask DisconnectAsync(CancellationToken cancellationToken=default)=>ValueTask.CompletedTask;
}
