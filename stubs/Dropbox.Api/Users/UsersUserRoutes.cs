// Stands in for the Dropbox .NET SDK (Dropbox.Api.Users): the current account of the local account folder.
namespace Dropbox.Api.Users;

public sealed class UsersUserRoutes
{
    private readonly DropboxClient _client;

    internal UsersUserRoutes(DropboxClient client) => _client = client;

    public Task<FullAccount> GetCurrentAccountAsync()
    {
        _client.Authorize();
        var (accountId, displayName) = _client.Account.Account();
        return Task.FromResult(new FullAccount(accountId, new Name(displayName)));
    }
}

public sealed record FullAccount(string AccountId, Name Name);

public sealed record Name(string DisplayName);
