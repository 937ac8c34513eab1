/*
 * Runs one Dropbox authorization-code flow with PKCE through a local HTTP redirect. The
 * constructor makes a random state value and builds the authorize URL, which asks for offline
 * access and a fixed scope set. It also publishes the URL with a ten-minute deadline in Start.
 * CompleteAsync passes the callback URI to the same flow object with the same state and redirect
 * to get tokens. It then requires a refresh token and every requested scope. Finally it reads the
 * account so it can return the account id and display name with the refresh token.
 */
using System.Security.Cryptography;

namespace BelviFen.Storage.Dropbox;

public sealed record DropboxOAuthStart(
    string SessionId,
    Uri AuthorizationUri,
    Uri RedirectUri,
    DateTimeOffset ExpiresUtc);

public sealed record DropboxOAuthResult(
    string RefreshToken,
    string AppKey,
    string AccountId,
    string DisplayName,
    IReadOnlyList<string> GrantedScopes);

public sealed class DropboxPkceSession
{
    private readonly string _appKey;
    private readonly string _state;
    private readonly Uri _redirectUri;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// One flow instance serves both the constructor and CompleteAsync, so a session completes only
    /// the authorization it started.
    /// </summary>
    private readonly global::Dropbox.Api.PKCEOAuthFlow _flow = new();
    /// <summary>
    /// These scopes are requested up front and checked again after the exchange; lacking any one of
    /// them fails the whole flow.
    /// </summary>
    private static readonly string[] RequiredScopes =
    [
        "account_info.read",
        "files.metadata.read",
        "files.metadata.write",
        "files.content.read",
        "files.content.write"
    ];

    public DropboxPkceSession(string appKey, Uri redirectUri, TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appKey);
        if (!redirectUri.IsLoopback || redirectUri.Scheme != Uri.UriSchemeHttp)
        {
            throw new ArgumentException("Dropbox redirect URI musi być lokalnym adresem HTTP.", nameof(redirectUri));
        }

        _appKey = appKey;
        _redirectUri = redirectUri;
        // 32 random bytes become a 64-character hex state, which ProcessCodeFlowAsync compares
        // against the callback.
        _state = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var authorizationUri = _flow.GetAuthorizeUri(
            global::Dropbox.Api.OAuthResponseType.Code,
            appKey,
            redirectUri.ToString(),
            _state,
            tokenAccessType: global::Dropbox.Api.TokenAccessType.Offline,
            scopeList: RequiredScopes);
        _timeProvider = timeProvider ?? TimeProvider.System;
        var now = _timeProvider.GetUtcNow();
        // SessionId is a fresh GUID in "N" format: 32 hex digits with no dashes.
        Start = new DropboxOAuthStart(Guid.NewGuid().ToString("N"), authorizationUri, redirectUri, now.AddMinutes(10));
    }

    public DropboxOAuthStart Start { get; }

    public async Task<DropboxOAuthResult> CompleteAsync(Uri callbackUri, CancellationToken cancellationToken = default)
    {
        // The deadline is checked before any network call, and reaching ExpiresUtc exactly already
        // counts as expired.
        if (_timeProvider.GetUtcNow() >= Start.ExpiresUtc)
        {
            throw new TimeoutException("Sesja Dropbox OAuth wygasła.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        global::Dropbox.Api.OAuth2Response response;
        try
        {
            // An OAuth error mentioning invalid_client in its message or description becomes a
            // specific App Key error. Every other OAuth error gets a generic message. Both keep
            // the original as the inner exception.
            response = await _flow.ProcessCodeFlowAsync(callbackUri, _appKey, _redirectUri.ToString(), _state, http).ConfigureAwait(false);
        }
        catch (global::Dropbox.Api.OAuth2Exception ex) when ((ex.Message + " " + ex.ErrorDescription)
            .Contains("invalid_client", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Dropbox odrzucił App Key. Sprawdź App Key i Redirect URI własnej aplikacji Dropbox.", ex);
        }
        catch (global::Dropbox.Api.OAuth2Exception ex)
        {
            throw new InvalidOperationException("Dropbox nie zakończył autoryzacji. Spróbuj ponownie lub sprawdź konfigurację aplikacji Dropbox.", ex);
        }

        // A refresh token is needed because the stored OAuth credential keeps only the refresh
        // token and the app key.
        if (string.IsNullOrWhiteSpace(response.RefreshToken))
        {
            throw new InvalidDataException("Dropbox nie zwrócił refresh tokenu. Autoryzacja nie użyła offline access.");
        }

        // A missing scope list counts as empty, so every required scope is then reported missing.
        var granted = response.ScopeList ?? [];
        var missing = RequiredScopes.Except(granted, StringComparer.Ordinal).ToArray();
        if (missing.Length != 0)
        {
            throw new InvalidDataException("Dropbox nie przyznał wymaganych uprawnień: " + string.Join(", ", missing));
        }

        // This short-lived client only reads the account. It assumes a four-hour expiry when
        // Dropbox gives none.
        using var client = new global::Dropbox.Api.DropboxClient(
            response.AccessToken, response.RefreshToken, response.ExpiresAt ?? DateTime.UtcNow.AddHours(4), _appKey);
        var account = await client.Users.GetCurrentAccountAsync().ConfigureAwait(false);
        return new DropboxOAuthResult(response.RefreshToken, _appKey, account.AccountId, account.Name.DisplayName, granted);
    }
}
