/*
 * Runs one Google OAuth sign-in with PKCE for a desktop client. The constructor makes a random
 * verifier and state, derives the S256 challenge and builds the authorization address, which it
 * exposes through Start with an expiry ten minutes ahead. After the browser returns to the
 * loopback redirect, CompleteAsync checks the callback and trades the code for tokens at the token
 * endpoint. It then reads the account from Drive's about resource and returns a stored credential
 * that carries the refresh token. Each instance serves a single sign-in, since its verifier and
 * state are fixed at construction.
 */
using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelviFen.Storage.OneDrive;

namespace BelviFen.Storage.GoogleDrive;

public sealed class GoogleDrivePkceSession
{
    /// <summary>
    /// drive.file lets the app see only the folders and files it created or was given, which is all
    /// the disks need.
    /// </summary>
    private const string Scope = "https://www.googleapis.com/auth/drive.file";
    private readonly string _clientId;
    private readonly string _clientSecret;
    /// <summary>
    /// The verifier stays in memory and is sent only with the code exchange; the authorization
    /// address carries only its hash.
    /// </summary>
    private readonly string _verifier;
    /// <summary>
    /// Google echoes the state in the callback, and CompleteAsync compares it with this value.
    /// </summary>
    private readonly string _state;

    public GoogleDrivePkceSession(string clientId, string clientSecret, Uri redirectUri)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientSecret);
        if (!redirectUri.IsLoopback || redirectUri.Scheme != Uri.UriSchemeHttp)
            throw new ArgumentException("Google Drive redirect URI musi być lokalnym adresem HTTP.", nameof(redirectUri));
        // The trimmed values are kept, so the returned credential holds them without stray spaces.
        _clientId = clientId.Trim();
        _clientSecret = clientSecret.Trim();
        // 64 random bytes encode to 86 URL-safe characters, which lies within the 43 to 128
        // characters PKCE allows for a verifier.
        _verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(64));
        _state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        // The challenge is the URL-safe Base64 of the SHA-256 of the verifier's ASCII bytes, the
        // form that code_challenge_method S256 names.
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(_verifier)));
        // access_type=offline with prompt=consent makes Google return a refresh token every time.
        var query = new Dictionary<string, string>
        {
            ["client_id"] = _clientId,
            ["redirect_uri"] = redirectUri.ToString(),
            ["response_type"] = "code",
            ["scope"] = Scope,
            ["state"] = _state,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
            ["access_type"] = "offline",
            ["prompt"] = "consent"
        };
        // Each key and value is percent-encoded separately and the pairs are joined with '&'.
        var url = AuthorizeUri + "?" + string.Join('&', query.Select(static item => Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value)));
        // The session id is a fresh Guid written as 32 hex digits, and CompleteAsync checks the
        // ten-minute expiry again.
        Start = new GoogleDriveOAuthStart(Guid.NewGuid().ToString("N"), new Uri(url), redirectUri, DateTimeOffset.UtcNow.AddMinutes(10));
    }
    public GoogleDriveOAuthStart Start { get; }
    /// <summary>
    /// BELVIFEN_GOOGLE_DRIVE_AUTH_URL and BELVIFEN_GOOGLE_DRIVE_TOKEN_URL point the sign-in at
    /// another address, such as a local stand-in; unset, Google's endpoints are used.
    /// </summary>
    internal static string AuthorizeUri => Environment.GetEnvironmentVariable("BELVIFEN_GOOGLE_DRIVE_AUTH_URL") is { Length: > 0 } url ? url : "https://accounts.google.com/o/oauth2/v2/auth";
    /// <summary>
    /// GoogleDriveAccessTokenProvider also posts its refreshes to this address, so one variable
    /// redirects both the exchange and the refreshes.
    /// </summary>
    internal static string TokenUri => Environment.GetEnvironmentVariable("BELVIFEN_GOOGLE_DRIVE_TOKEN_URL") is { Length: > 0 } url ? url : "https://oauth2.googleapis.com/token";
    public static bool IsExpectedLoopbackCallback(Uri expected, Uri actual) => OneDrivePkceSession.IsExpectedLoopbackCallback(expected, actual);
    public async Task<GoogleDriveStoredCredential> CompleteAsync(Uri callback, CancellationToken cancellationToken = default)
    {
        // An expired session is refused before the callback is parsed.
        if (DateTimeOffset.UtcNow >= Start.ExpiresUtc) throw new TimeoutException("Sesja Google OAuth wygasła.");
        var query = OneDrivePkceSession.ParseQuery(callback.Query);
        // State is checked before error and code, so a callback that did not come from this
        // session is rejected even when it carries an error.
        if (!query.TryGetValue("state", out var state) || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(state), Encoding.UTF8.GetBytes(_state)))
            throw new InvalidOperationException("Callback Google OAuth ma nieprawidłowy state.");
        if (query.TryGetValue("error", out var error)) throw new InvalidOperationException("Google nie zakończył autoryzacji: " + error);
        // A missing or blank code is refused before any request is sent.
        if (!query.TryGetValue("code", out var code) || string.IsNullOrWhiteSpace(code)) throw new InvalidDataException("Google nie zwrócił kodu autoryzacyjnego.");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // The exchange repeats the same redirect address and sends the verifier, so Google can
        // match it against the challenge from the authorization step.
        using var tokenResponse = await http.PostAsync(TokenUri, new FormUrlEncodedContent(new Dictionary<string, string> { ["client_id"] = _clientId, ["client_secret"] = _clientSecret, ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = Start.RedirectUri.ToString(), ["code_verifier"] = _verifier }), cancellationToken).ConfigureAwait(false);
        var tokenText = await tokenResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!tokenResponse.IsSuccessStatusCode) throw new InvalidOperationException($"Google OAuth HTTP {(int)tokenResponse.StatusCode}: {Trim(tokenText)}");
        using var document = JsonDocument.Parse(tokenText);
        var accessToken = document.RootElement.GetProperty("access_token").GetString() ?? throw new InvalidDataException("Google nie zwrócił access tokenu.");
        var refreshToken = document.RootElement.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;
        // Without a refresh token the credential stops working once this access token expires, so
        // its absence is an error.
        if (string.IsNullOrWhiteSpace(refreshToken)) throw new InvalidDataException("Google nie zwrócił refresh tokenu/offline access.");
        // The account comes from Drive's about resource, which the drive.file scope may read.
        using var about = new HttpRequestMessage(HttpMethod.Get, GoogleDriveClient.ApiUri("about?fields=" + Uri.EscapeDataString("user(displayName,emailAddress,permissionId)")));
        // The fresh access token is used directly here because no credential or token provider
        // exists yet.
        about.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var aboutResponse = await http.SendAsync(about, cancellationToken).ConfigureAwait(false);
        var aboutText = await aboutResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!aboutResponse.IsSuccessStatusCode) throw new InvalidOperationException($"Google Drive HTTP {(int)aboutResponse.StatusCode}: {Trim(aboutText)}");
        var user = JsonSerializer.Deserialize<JsonElement>(aboutText).GetProperty("user");
        var email = user.TryGetProperty("emailAddress", out var mail) ? mail.GetString() : null;
        // AccountId takes permissionId, then the email, then an empty string. DisplayName takes
        // displayName, then the email, then a fixed fallback. For example, a user who returns only
        // an email gets that email for both.
        return new GoogleDriveStoredCredential { ClientId = _clientId, ClientSecret = _clientSecret, RefreshToken = refreshToken, AccountId = user.TryGetProperty("permissionId", out var id) ? id.GetString() ?? email ?? "" : email ?? "", DisplayName = user.TryGetProperty("displayName", out var name) ? name.GetString() ?? email ?? "konto Google" : email ?? "konto Google" };
    }
    /// <summary>
    /// Error bodies are cut to 800 characters before they go into exception messages.
    /// </summary>
    private static string Trim(string value) => value.Length > 800 ? value[..800] : value;
}
