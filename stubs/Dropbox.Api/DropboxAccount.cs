// Stands in for the Dropbox service behind the Dropbox .NET SDK: one account kept in a local folder.
// The folder is named by BELVIFEN_DROPBOX_ROOT (default: <temp>/BelviFen.Dropbox), so every process on the
// machine (the Target, the service, the tests) sees the same account. auth.json holds the account name and
// the tokens this stand-in has issued; tree/ and revisions/ hold the files (see Files/AccountFiles.cs).
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Dropbox.Api.Files;

namespace Dropbox.Api;

internal sealed class DropboxAccount
{
    public const string FolderVariable = "BELVIFEN_DROPBOX_ROOT";
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(4);
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _authPath;

    private DropboxAccount(string folder)
    {
        Directory.CreateDirectory(folder);
        _authPath = Path.Combine(folder, "auth.json");
        Files = new AccountFiles(folder);
    }

    public AccountFiles Files { get; }

    public static DropboxAccount Open()
    {
        var folder = Environment.GetEnvironmentVariable(FolderVariable);
        return new(string.IsNullOrWhiteSpace(folder) ? Path.Combine(Path.GetTempPath(), "BelviFen.Dropbox") : folder);
    }

    public static string NewToken(int bytes) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>The PKCE S256 challenge of a verifier.</summary>
    public static string Challenge(string verifier) => Base64Url.EncodeToString(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));

    /// <summary>Authorization step, consenting at once: records a code bound to the app, redirect URI and PKCE challenge.</summary>
    public string IssueCode(string appKey, string redirectUri, string challenge, string[] scopes) => Update(state =>
    {
        var code = NewToken(24);
        state.Codes.RemoveAll(item => item.ExpiresUtc <= DateTime.UtcNow);
        state.Codes.Add(new PendingCode(code, appKey, redirectUri, challenge, scopes, DateTime.UtcNow.AddMinutes(10)));
        return code;
    });

    /// <summary>Token endpoint, grant_type=authorization_code: the code is single-use and must match app, redirect and verifier.</summary>
    public OAuth2Response ExchangeCode(string code, string appKey, string redirectUri, string codeVerifier) => Update(state =>
    {
        var pending = state.Codes.SingleOrDefault(item => item.Code == code && item.ExpiresUtc > DateTime.UtcNow)
            ?? throw new OAuth2Exception("invalid_grant", "code doesn't exist or has expired");
        state.Codes.Remove(pending);
        if (pending.AppKey != appKey) throw new OAuth2Exception("invalid_client", "client_id doesn't match the code");
        if (pending.RedirectUri != redirectUri) throw new OAuth2Exception("invalid_grant", "redirect_uri mismatch");
        if (Challenge(codeVerifier) != pending.Challenge)
            throw new OAuth2Exception("invalid_grant", "invalid code verifier");
        var grant = new Grant { AppKey = appKey, RefreshToken = NewToken(48), Scopes = pending.Scopes };
        state.Grants.Add(grant);
        var (token, expires) = grant.IssueAccessToken();
        return new OAuth2Response(token, grant.RefreshToken, expires, grant.Scopes);
    });

    /// <summary>Token endpoint, grant_type=refresh_token.</summary>
    public (string AccessToken, DateTime ExpiresAt) Refresh(string refreshToken, string appKey) => Update(state =>
    {
        var grant = state.Grants.SingleOrDefault(item => item.RefreshToken == refreshToken && item.AppKey == appKey);
        if (grant is null || grant.Revoked) throw new AuthException("invalid_access_token: refresh token is unknown or revoked");
        return grant.IssueAccessToken();
    });

    /// <summary>
    /// Checked on every call, so a token revoked by another process fails at once. A token this account never
    /// issued is taken as a developer token generated in the app console; it works until revoked.
    /// </summary>
    public void CheckAccessToken(string accessToken)
    {
        var state = Read();
        var grant = state.Grants.SingleOrDefault(item => item.AccessTokens.ContainsKey(accessToken));
        if (grant?.Revoked == true || state.RevokedTokens.Contains(accessToken)) throw new AuthException("invalid_access_token");
        if (grant is not null && grant.AccessTokens[accessToken] <= DateTime.UtcNow) throw new AuthException("expired_access_token");
    }

    /// <summary>auth/token/revoke: disables the token and, for an OAuth token, its refresh token and siblings.</summary>
    public void Revoke(string accessToken) => Update(state =>
    {
        var grant = state.Grants.SingleOrDefault(item => item.AccessTokens.ContainsKey(accessToken));
        if (grant is not null) grant.Revoked = true;
        else state.RevokedTokens.Add(accessToken);
        return true;
    });

    public (string AccountId, string DisplayName) Account()
    {
        var state = Read();
        return (state.AccountId, state.DisplayName);
    }

    private AuthState Read()
    {
        try
        {
            return JsonSerializer.Deserialize<AuthState>(System.IO.File.ReadAllBytes(_authPath), Json)
                ?? throw new InvalidDataException("auth.json is empty");
        }
        catch (FileNotFoundException)
        {
            // The first reader creates the account, so every later reader sees the same id.
            return Update(state => state);
        }
    }

    private T Update<T>(Func<AuthState, T> change)
    {
        Gate.Wait();
        try
        {
            using var fileLock = AccountFiles.LockAsync(_authPath + ".lock").GetAwaiter().GetResult();
            var state = System.IO.File.Exists(_authPath)
                ? JsonSerializer.Deserialize<AuthState>(System.IO.File.ReadAllBytes(_authPath), Json)!
                : new AuthState { AccountId = "dbid:" + NewToken(24), DisplayName = Environment.UserName };
            var result = change(state);
            AccountFiles.WriteAtomic(_authPath, JsonSerializer.SerializeToUtf8Bytes(state, Json));
            return result;
        }
        finally
        {
            Gate.Release();
        }
    }

    internal sealed class AuthState
    {
        public string AccountId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public List<PendingCode> Codes { get; set; } = [];
        public List<Grant> Grants { get; set; } = [];
        public List<string> RevokedTokens { get; set; } = [];
    }

    internal sealed record PendingCode(string Code, string AppKey, string RedirectUri, string Challenge, string[] Scopes, DateTime ExpiresUtc);

    internal sealed class Grant
    {
        public string AppKey { get; set; } = "";
        public string? RefreshToken { get; set; }
        public string[] Scopes { get; set; } = [];
        public bool Revoked { get; set; }
        public Dictionary<string, DateTime> AccessTokens { get; set; } = [];

        public (string, DateTime) IssueAccessToken()
        {
            var token = "sl." + NewToken(48);
            var expires = DateTime.UtcNow + AccessTokenLifetime;
            AccessTokens[token] = expires;
            return (token, expires);
        }
    }
}
