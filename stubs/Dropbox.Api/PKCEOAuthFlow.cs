// Stands in for the Dropbox .NET SDK (Dropbox.Api): the PKCE sign-in. There is no consent page: the
// stand-in's authorization server consents at once, so the authorize URI is the redirect URI carrying
// code and state, as Dropbox would send the browser after the user allowed access.
using System.Web;

namespace Dropbox.Api;

public enum OAuthResponseType
{
    Code
}

public enum TokenAccessType
{
    Offline
}

public sealed record OAuth2Response(string AccessToken, string? RefreshToken, DateTime? ExpiresAt, string[] ScopeList);

public sealed class PKCEOAuthFlow
{
    private readonly string _codeVerifier = DropboxAccount.NewToken(48);

    public Uri GetAuthorizeUri(
        OAuthResponseType oauthResponseType,
        string clientId,
        string redirectUri,
        string state,
        TokenAccessType tokenAccessType,
        string[]? scopeList = null)
    {
        var code = DropboxAccount.Open().IssueCode(clientId, redirectUri, DropboxAccount.Challenge(_codeVerifier), scopeList ?? []);
        var separator = redirectUri.Contains('?') ? "&" : "?";
        return new Uri(redirectUri + separator + "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(state));
    }

    /// <summary>Reads the callback, checks its state against the one sent, and exchanges the code with the verifier.</summary>
    public Task<OAuth2Response> ProcessCodeFlowAsync(Uri responseUri, string appKey, string redirectUri, string state, HttpClient client)
    {
        var query = HttpUtility.ParseQueryString(responseUri.Query);
        if (query["error"] is { } error) throw new OAuth2Exception(error, query["error_description"]);
        if (query["state"] != state) throw new OAuth2Exception("invalid_request", "state doesn't match");
        var code = query["code"] ?? throw new OAuth2Exception("invalid_request", "no code in the response");
        return Task.FromResult(DropboxAccount.Open().ExchangeCode(code, appKey, redirectUri, _codeVerifier));
    }
}
