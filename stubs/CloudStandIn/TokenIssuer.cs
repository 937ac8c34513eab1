// Stand-in for the Microsoft and Google OAuth 2.0 sign-in (authorize and token endpoints) that the
// OneDrive and Google Drive code uses: the authorize page grants at once and redirects back with a
// code; tokens are issued only for codes and refresh tokens issued here. Not the vendors' code.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace BelviFen.CloudStandIn;

internal sealed class TokenIssuer
{
    private sealed record PendingCode(string ClientId, string RedirectUri, string Challenge, DateTimeOffset ExpiresUtc);
    private sealed class Issued
    {
        public Dictionary<string, string> RefreshTokens { get; init; } = new();
        public Dictionary<string, DateTimeOffset> AccessTokens { get; init; } = new();
    }
    private readonly string _file;
    private readonly Issued _issued;
    private readonly Dictionary<string, PendingCode> _codes = new();
    private readonly object _gate = new();

    /// <summary>Refresh and access tokens are kept in a file, so they outlive a restart.</summary>
    public TokenIssuer(string file)
    {
        _file = file;
        _issued = System.IO.File.Exists(file) ? JsonSerializer.Deserialize<Issued>(System.IO.File.ReadAllText(file))! : new Issued();
    }

    /// <summary>
    /// GET authorize: grants at once and redirects to redirect_uri with a one-time code and the
    /// caller's state. Only the PKCE code flow with S256 is served.
    /// </summary>
    public IResult Authorize(HttpRequest request)
    {
        var query = request.Query;
        if (query["response_type"] != "code" || query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(query["client_id"]) || string.IsNullOrEmpty(query["code_challenge"])
            || !Uri.TryCreate(query["redirect_uri"], UriKind.Absolute, out var redirect))
            return Results.BadRequest("invalid_request");
        var code = NewToken();
        lock (_gate) _codes[code] = new PendingCode(query["client_id"]!, redirect.ToString(), query["code_challenge"]!, DateTimeOffset.UtcNow.AddMinutes(10));
        var separator = string.IsNullOrEmpty(redirect.Query) ? "?" : "&";
        return Results.Redirect(redirect + separator + "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(query["state"].ToString()));
    }

    /// <summary>
    /// POST token: an authorization code (once, with the same client, redirect and a verifier
    /// matching the challenge) or a refresh token issued here gives a new access token.
    /// </summary>
    public async Task<IResult> TokenAsync(HttpRequest request, bool requireSecret)
    {
        var form = await request.ReadFormAsync().ConfigureAwait(false);
        string clientId = form["client_id"].ToString(), grant = form["grant_type"].ToString();
        if (clientId.Length == 0 || requireSecret && string.IsNullOrEmpty(form["client_secret"])) return Error("invalid_client");
        lock (_gate)
        {
            string refreshToken;
            if (grant == "authorization_code")
            {
                if (!_codes.Remove(form["code"].ToString(), out var pending) || pending.ExpiresUtc < DateTimeOffset.UtcNow || pending.ClientId != clientId || pending.RedirectUri != form["redirect_uri"]
                    || pending.Challenge != Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))))
                    return Error("invalid_grant");
                refreshToken = NewToken(); _issued.RefreshTokens[refreshToken] = clientId;
            }
            else if (grant == "refresh_token")
            {
                refreshToken = form["refresh_token"].ToString();
                if (_issued.RefreshTokens.GetValueOrDefault(refreshToken) != clientId) return Error("invalid_grant");
            }
            else return Error("unsupported_grant_type");
            var accessToken = NewToken();
            _issued.AccessTokens[accessToken] = DateTimeOffset.UtcNow.AddHours(1);
            Save();
            return Results.Json(new Dictionary<string, object>
            {
                ["token_type"] = "Bearer", ["access_token"] = accessToken, ["expires_in"] = 3600, ["refresh_token"] = refreshToken
            });
        }
    }

    /// <summary>True when the request carries a bearer token issued here and not yet expired.</summary>
    public bool IsAuthorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        lock (_gate) return _issued.AccessTokens.TryGetValue(header["Bearer ".Length..], out var expires) && expires > DateTimeOffset.UtcNow;
    }

    private static IResult Error(string error) => Results.Json(new { error }, statusCode: 400);
    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    private void Save()
    {
        foreach (var expired in _issued.AccessTokens.Where(pair => pair.Value < DateTimeOffset.UtcNow).Select(pair => pair.Key).ToList()) _issued.AccessTokens.Remove(expired);
        ItemStore.WriteAtomic(_file, JsonSerializer.SerializeToUtf8Bytes(_issued));
    }
}
