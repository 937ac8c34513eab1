using System.Text.Json;

namespace BelviFen.Storage.GoogleDrive;

/// <summary>Refreshes the Google Drive access token, one refresh at a time.</summary>
public sealed class GoogleDriveAccessTokenProvider
{
    private readonly GoogleDriveStoredCredential _credential;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _accessToken; private DateTimeOffset _expiresUtc;
    public GoogleDriveAccessTokenProvider(GoogleDriveStoredCredential credential) { _credential = credential; }
    public async ValueTask<string> GetAsync(CancellationToken cancellationToken = default)
    {
        // A cached token is reused until five minutes before expiry; the check is repeated under
        // the gate so callers queued behind a refresh reuse its result.
        if (_accessToken is not null && DateTimeOffset.UtcNow < _expiresUtc.AddMinutes(-5)) return _accessToken;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_accessToken is not null && DateTimeOffset.UtcNow < _expiresUtc.AddMinutes(-5)) return _accessToken;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // Google does not normally rotate refresh tokens, so the stored one is always sent.
            using var response = await http.PostAsync(GoogleDrivePkceSession.TokenUri, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token", ["client_id"] = _credential.ClientId, ["client_secret"] = _credential.ClientSecret, ["refresh_token"] = _credential.RefreshToken
            }), cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new UnauthorizedAccessException($"Nie można odnowić dostępu Google Drive (HTTP {(int)response.StatusCode}). Połącz konto ponownie.");
            using var json = JsonDocument.Parse(text);
            _accessToken = json.RootElement.GetProperty("access_token").GetString() ?? throw new InvalidDataException("Google nie zwrócił access tokenu.");
            // Without expires_in the token is assumed to live an hour.
            var seconds = json.RootElement.TryGetProperty("expires_in", out var exp) ? exp.GetInt32() : 3600;
            _expiresUtc = DateTimeOffset.UtcNow.AddSeconds(seconds); return _accessToken;
        }
        finally { _gate.Release(); }
    }
}
