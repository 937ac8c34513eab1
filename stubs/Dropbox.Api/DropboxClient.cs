// Stands in for the Dropbox .NET SDK (Dropbox.Api): the client, its configuration and the auth routes.
// Calls go to the local account folder (DropboxAccount) instead of api.dropboxapi.com.
using Dropbox.Api.Files;
using Dropbox.Api.Users;

namespace Dropbox.Api;

public sealed class DropboxClientConfig
{
    // No request leaves the machine, so the user agent goes nowhere.
    public DropboxClientConfig(string userAgent) { }

    public HttpClient? HttpClient { get; set; }
    public int MaxRetriesOnError { get; set; }
    public bool AutoContentHash { get; set; }
    public bool DisposeUploadStream { get; set; }
}

public sealed class DropboxClient : IDisposable
{
    private readonly string? _refreshToken;
    private readonly string? _appKey;
    private string? _accessToken;
    private DateTime _accessTokenExpiresAt = DateTime.MaxValue;
    private bool _disposed;

    public DropboxClient(string refreshToken, string appKey, DropboxClientConfig config)
        : this(null, refreshToken, appKey)
    {
    }

    public DropboxClient(string accessToken, DropboxClientConfig config)
        : this(accessToken, refreshToken: null, appKey: null)
    {
    }

    public DropboxClient(string accessToken, string refreshToken, DateTime accessTokenExpiresAt, string appKey)
        : this(accessToken, refreshToken, appKey)
    {
        _accessTokenExpiresAt = accessTokenExpiresAt;
    }

    private DropboxClient(string? accessToken, string? refreshToken, string? appKey)
    {
        _accessToken = accessToken;
        _refreshToken = refreshToken;
        _appKey = appKey;
        Account = DropboxAccount.Open();
        Files = new FilesUserRoutes(this);
        Users = new UsersUserRoutes(this);
        Auth = new AuthUserRoutes(this);
    }

    public FilesUserRoutes Files { get; }
    public UsersUserRoutes Users { get; }
    public AuthUserRoutes Auth { get; }

    internal DropboxAccount Account { get; }

    /// <summary>Refreshes the access token when there is none or it has expired, then checks it with the account.</summary>
    internal string Authorize()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_refreshToken is not null && (_accessToken is null || DateTime.UtcNow >= _accessTokenExpiresAt))
        {
            (_accessToken, _accessTokenExpiresAt) = Account.Refresh(_refreshToken, _appKey!);
        }

        Account.CheckAccessToken(_accessToken ?? throw new AuthException("missing access token"));
        return _accessToken;
    }

    public void Dispose() => _disposed = true;
}

public sealed class AuthUserRoutes
{
    private readonly DropboxClient _client;

    internal AuthUserRoutes(DropboxClient client) => _client = client;

    public Task TokenRevokeAsync()
    {
        _client.Account.Revoke(_client.Authorize());
        return Task.CompletedTask;
    }
}
