/*
 * Hands out a OneDrive access token, reusing the cached one until five minutes before it expires
 * and otherwise redeeming the refresh token at the Microsoft login token endpoint. A semaphore
 * lets only one refresh run at a time, so concurrent callers queue behind it and then take the
 * token it cached. When the response carries a different refresh token, that token replaces the
 * current one, and a copy of the credential holding it is passed to the optional persist callback
 * before the new expiry is recorded.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BelviFen.Storage.OneDrive;

/// <summary>Odświeża access token OneDrive z serializacją współbieżnych refreshy.</summary>
public sealed class OneDriveAccessTokenProvider
{
    private OneDriveStoredCredential credential;
    private readonly Func<OneDriveStoredCredential,CancellationToken,ValueTask>? persist;
    /// <summary>
    /// Single-slot gate: at most one refresh request is in flight per provider.
    /// </summary>
    private readonly SemaphoreSlim _gate=new(1,1);
    /// <summary>
    /// The refresh token starts from the credential and is replaced on rotation; the credential
    /// field itself keeps the original value.
    /// </summary>
    private string? _accessToken;private DateTimeOffset _expiresUtc;private string _refreshToken;
    public OneDriveAccessTokenProvider(OneDriveStoredCredential credential,Func<OneDriveStoredCredential,CancellationToken,ValueTask>? persistRotatedCredential=null)
    {
        this.credential=credential;persist=persistRotatedCredential;_refreshToken=credential.RefreshToken;
    }
    public async ValueTask<string> GetAsync(CancellationToken cancellationToken=default)
    {
        // Fast path with no waiting on the gate: a token valid for 3600 seconds is reused for the
        // first 3300 of them.
        if(_accessToken is not null&&DateTimeOffset.UtcNow<_expiresUtc.AddMinutes(-5))return _accessToken;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the gate so callers that queued behind a refresh return its
            // token instead of refreshing a second time.
            if(_accessToken is not null&&DateTimeOffset.UtcNow<_expiresUtc.AddMinutes(-5))return _accessToken;
            using var http=new HttpClient{Timeout=TimeSpan.FromSeconds(60)};
            using var response=await http.PostAsync(OneDrivePkceSession.LoginUri("token"),new FormUrlEncodedContent(new Dictionary<string,string>{
                ["client_id"]=credential.ClientId,["grant_type"]="refresh_token",["refresh_token"]=_refreshToken,["scope"]=string.Join(' ',OneDrivePkceSession.Scopes)
            }),cancellationToken).ConfigureAwait(false);
            var text=await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The body is read but not included in the exception; only the status code is
            // reported.
            if(!response.IsSuccessStatusCode)throw new UnauthorizedAccessException($"Nie można odnowić dostępu OneDrive (HTTP {(int)response.StatusCode}). Połącz konto ponownie.");
            using var json=JsonDocument.Parse(text);
            _accessToken=json.RootElement.GetProperty("access_token").GetString()??throw new InvalidDataException("Microsoft nie zwrócił access tokenu.");
            // Rotation counts only for a non-blank value that differs ordinally from the current
            // token, so an echoed identical token skips the persist call.
            if(json.RootElement.TryGetProperty("refresh_token",out var rt)&&!string.IsNullOrWhiteSpace(rt.GetString())&&!string.Equals(rt.GetString(),_refreshToken,StringComparison.Ordinal))
            {
                _refreshToken=rt.GetString()!;
                if(persist!=null)await persist(credential with{RefreshToken=_refreshToken},cancellationToken).ConfigureAwait(false);
            }
            // A missing expires_in defaults to one hour, and a non-numeric value makes GetInt32
            // throw.
            var seconds=json.RootElement.TryGetProperty("expires_in",out var exp)?exp.GetInt32():3600;
            _expiresUtc=DateTimeOffset.UtcNow.AddSeconds(seconds);return _accessToken;
        }
        finally{_gate.Release();}
    }
}
