/*
 * Runs one OAuth authorization-code sign-in with PKCE against Microsoft's login endpoints and
 * turns it into a stored OneDrive credential. The constructor draws a random verifier and state,
 * builds the authorize URL with its S256 challenge and exposes it through Start with a ten-minute
 * expiry. CompleteAsync must then get the redirect URL on the same instance, because the verifier
 * and state live only in its fields. It checks the state, redeems the code for tokens, and reads
 * the user's profile and drive from Microsoft Graph to fill the credential.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelviFen.Storage.OneDrive;

public sealed class OneDrivePkceSession
{
    /// <summary>
    /// Sent in both the authorize and token requests; offline_access is what lets the token
    /// response carry the refresh_token that CompleteAsync requires.
    /// </summary>
    public static readonly string[] Scopes = ["openid", "profile", "offline_access", "User.Read", "Files.ReadWrite"];
    private readonly string _clientId;
    private readonly string _verifier;
    private readonly string _state;

    public OneDrivePkceSession(string clientId, Uri redirectUri)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        if (!redirectUri.IsLoopback || redirectUri.Scheme != Uri.UriSchemeHttp)
            throw new ArgumentException("OneDrive redirect URI musi być lokalnym adresem HTTP.", nameof(redirectUri));
        _clientId = clientId.Trim();
        // PKCE verifier wymaga wysokiej entropii. Padding jest usuwany przez Base64Url,
        // więc 64 bajty dają 86 znaków z bezpiecznego zakresu RFC 7636.
        _verifier = Base64Url(RandomNumberGenerator.GetBytes(64));
        // 32 random bytes give a 43-character state once the single padding character is dropped.
        _state = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The challenge is the Base64Url SHA-256 of the verifier's ASCII bytes, 43 characters; the
        // token request later sends the raw verifier so the server can recompute and match it.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(_verifier)));
        var query = new Dictionary<string, string>
        {
            ["client_id"] = _clientId,
            ["response_type"] = "code",
            ["redirect_uri"] = redirectUri.ToString(),
            ["response_mode"] = "query",
            ["scope"] = string.Join(' ', Scopes),
            ["state"] = _state,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
            ["prompt"] = "select_account"
        };
        // Every key and value is percent-escaped, so the spaces joining the scopes go out as %20.
        var url = LoginUri("authorize") + "?" + string.Join('&', query.Select(static item => Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value)));
        // The expiry is checked at the start of CompleteAsync.
        Start = new OneDriveOAuthStart(Guid.NewGuid().ToString("N"), new Uri(url), redirectUri, DateTimeOffset.UtcNow.AddMinutes(10));
    }
    public OneDriveOAuthStart Start { get; }
    /// <summary>
    /// BELVIFEN_ONEDRIVE_LOGIN_URL points the authorize and token endpoints at another address,
    /// such as a local stand-in; unset, Microsoft's common endpoint is used.
    /// </summary>
    internal static string LoginUri(string endpoint) => (Environment.GetEnvironmentVariable("BELVIFEN_ONEDRIVE_LOGIN_URL") is { Length: > 0 } url ? url : "https://login.microsoftonline.com/common/oauth2/v2.0/") + endpoint;
    public static bool IsExpectedLoopbackCallback(Uri expected, Uri actual) => expected.Scheme.Equals(actual.Scheme, StringComparison.OrdinalIgnoreCase) && expected.IsLoopback && actual.IsLoopback && expected.Port == actual.Port && expected.AbsolutePath.TrimEnd('/').Equals(actual.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal);
    public async Task<OneDriveStoredCredential> CompleteAsync(Uri callback, CancellationToken cancellationToken = default)
    {
        // State is checked before the error field, so even an error redirect must carry this
        // session's state to be reported.
        if (DateTimeOffset.UtcNow >= Start.ExpiresUtc) throw new TimeoutException("Sesja OneDrive OAuth wygasła.");
        var query = ParseQuery(callback.Query);
        // FixedTimeEquals returns false for differing lengths and otherwise compares without
        // stopping at the first differing byte.
        if (!query.TryGetValue("state", out var state) || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(state), Encoding.UTF8.GetBytes(_state)))
            throw new InvalidOperationException("Callback OneDrive OAuth ma nieprawidłowy state.");
        if (query.TryGetValue("error", out var error)) throw new InvalidOperationException("Microsoft nie zakończył autoryzacji: " + error + (query.TryGetValue("error_description", out var description) ? " — " + description : string.Empty));
        if (!query.TryGetValue("code", out var code) || string.IsNullOrWhiteSpace(code)) throw new InvalidDataException("Microsoft nie zwrócił kodu autoryzacyjnego.");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // redirect_uri must be the same value sent to authorize, hence Start.RedirectUri rather
        // than the callback URL.
        using var tokenResponse = await http.PostAsync(LoginUri("token"), new FormUrlEncodedContent(new Dictionary<string,string>{["client_id"]=_clientId,["grant_type"]="authorization_code",["code"]=code,["redirect_uri"]=Start.RedirectUri.ToString(),["code_verifier"]=_verifier,["scope"]=string.Join(' ',Scopes)}), cancellationToken).ConfigureAwait(false);
        var tokenText = await tokenResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The body is cut to 800 characters by Trim before going into the message.
        if (!tokenResponse.IsSuccessStatusCode) throw new InvalidOperationException($"Microsoft OAuth HTTP {(int)tokenResponse.StatusCode}: {Trim(tokenText)}");
        using var document = JsonDocument.Parse(tokenText);
        // GetProperty throws when the property is absent; the ?? only catches a JSON null.
        var accessToken = document.RootElement.GetProperty("access_token").GetString() ?? throw new InvalidDataException("Microsoft nie zwrócił access tokenu.");
        var refreshToken = document.RootElement.GetProperty("refresh_token").GetString() ?? throw new InvalidDataException("Microsoft nie zwrócił refresh tokenu/offline access.");
        using var graph = new HttpClient { BaseAddress = OneDriveGraphClient.Graph };
        graph.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // Both Graph requests are sent before either status is checked.
        using var me = await graph.GetAsync("me?$select=id,displayName,userPrincipalName", cancellationToken).ConfigureAwait(false);
        using var drive = await graph.GetAsync("me/drive?$select=id,driveType", cancellationToken).ConfigureAwait(false);
        await EnsureGraphSuccess(me, cancellationToken).ConfigureAwait(false);
        await EnsureGraphSuccess(drive, cancellationToken).ConfigureAwait(false);
        var profile = await me.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false);
        var driveProfile = await drive.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false);
        // Only the refresh token is kept; the access token ends with this method. A missing or
        // null displayName falls back to the default name, a null driveType to "unknown".
        return new OneDriveStoredCredential { ClientId = _clientId, RefreshToken = refreshToken, AccountId = profile.GetProperty("id").GetString(), DisplayName = profile.TryGetProperty("displayName", out var name) ? name.GetString() ?? "konto Microsoft" : "konto Microsoft", DriveId = driveProfile.GetProperty("id").GetString(), DriveType = driveProfile.GetProperty("driveType").GetString() ?? "unknown" };
    }
    private static async Task EnsureGraphSuccess(HttpResponseMessage response, CancellationToken ct) { if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Microsoft Graph HTTP {(int)response.StatusCode}: {Trim(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false))}"); }
    /// <summary>
    /// Example: "?state=a%2Bb&amp;code=x+y" gives state "a+b" and code "x y"; '+' becomes a space
    /// before unescaping, so an escaped %2B survives. A key without '=' maps to an empty string,
    /// and a repeated key makes ToDictionary throw.
    /// </summary>
    internal static Dictionary<string, string> ParseQuery(string query) => query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(static part => part.Split('=', 2)).ToDictionary(static part => Uri.UnescapeDataString(part[0]), static part => part.Length == 2 ? Uri.UnescapeDataString(part[1].Replace('+', ' ')) : string.Empty, StringComparer.Ordinal);
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+','-').Replace('/','_');
    /// <summary>
    /// A 1000-character body keeps its first 800 characters.
    /// </summary>
    private static string Trim(string value) => value.Length > 800 ? value[..800] : value;
}
