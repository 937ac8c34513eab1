using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BelviFen.Storage.Chunk;

namespace BelviFen.Storage.GoogleDrive;

/// <summary>
/// REST client for Drive v3, modelled on OneDriveGraphClient: every call carries the bearer token,
/// is timed into the metrics, and maps transport failures to chunk store exceptions.
/// </summary>
internal sealed class GoogleDriveClient(
    HttpClient http,
    Func<CancellationToken, ValueTask<string>> accessToken,
    GoogleDriveMetrics metrics,
    Action<string>? log = null)
{
    /// <summary>
    /// Every listing asks for all fields the callers read, so list items can stand in for a
    /// metadata request.
    /// </summary>
    private const string ListFields = "nextPageToken,files(id,name,mimeType,size,md5Checksum,modifiedTime,version,parents)";
    public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, string operation, CancellationToken ct)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await accessToken(ct).ConfigureAwait(false));
        request.Headers.Accept.ParseAdd("application/json");
        var timer = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Headers-only completion leaves the body unread, so the caller owns the returned
            // response and must dispose it.
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            timer.Stop();
            metrics.Record(response, timer.Elapsed);
            log?.Invoke($"Google Drive {operation} elapsed={timer.ElapsedMilliseconds} ms HTTP={(int)response.StatusCode}");
            return response;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation without the caller's token being cancelled means the HttpClient timeout
            // fired; caller cancellation propagates unchanged.
            metrics.RecordFailure(timer.Elapsed); throw new ChunkStoreNetworkException("Timeout Google Drive API.", true);
        }
        catch (HttpRequestException exception)
        {
            metrics.RecordFailure(timer.Elapsed); throw new ChunkStoreNetworkException("Nie można połączyć się z Google Drive API.", false, exception);
        }
    }
    public async IAsyncEnumerable<JsonElement> ListAsync(string query, [EnumeratorCancellation] CancellationToken ct)
    {
        string? pageToken = null;
        do
        {
            var relative = $"files?q={Uri.EscapeDataString(query)}&fields={Uri.EscapeDataString(ListFields)}&pageSize=1000" + (pageToken is null ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken));
            using var request = new HttpRequestMessage(HttpMethod.Get, ApiUri(relative));
            using var response = await SendAsync(request, "LIST", ct).ConfigureAwait(false);
            await EnsureSuccessAsync(response, query, ct).ConfigureAwait(false);
            var page = await response.Content.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
            foreach (var item in page.GetProperty("files").EnumerateArray()) yield return item.Clone();
            pageToken = page.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
        }
        while (!string.IsNullOrEmpty(pageToken));
    }
    public async Task EnsureSuccessAsync(HttpResponseMessage response, string key, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The body is cut to 800 characters to keep the exception message bounded.
        var message = $"Google Drive HTTP {(int)response.StatusCode}: {(body.Length <= 800 ? body : body[..800])}";
        // Drive reports most rate limits as 403 with a rate-limit reason, so those are told apart
        // from a real refusal by the body.
        var rateLimited = response.StatusCode == HttpStatusCode.TooManyRequests || response.StatusCode == HttpStatusCode.Forbidden && (body.Contains("\"userRateLimitExceeded\"", StringComparison.Ordinal) || body.Contains("\"rateLimitExceeded\"", StringComparison.Ordinal));
        throw response.StatusCode switch
        {
            _ when rateLimited => new ChunkStoreRateLimitException(message, response.Headers.RetryAfter?.Delta),
            HttpStatusCode.Unauthorized => new ChunkStoreAuthenticationException("Autoryzacja Google Drive wygasła lub została cofnięta. Połącz konto ponownie."),
            HttpStatusCode.Forbidden => new ChunkStoreApiException("Google Drive odmówił dostępu. Sprawdź uprawnienia aplikacji.", false),
            HttpStatusCode.NotFound => new ChunkNotFoundException(key),
            HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed => new RemoteWriteConflictException(key, message),
            _ => new ChunkStoreApiException(message, (int)response.StatusCode >= 500)
        };
    }
    /// <summary>
    /// BELVIFEN_GOOGLE_DRIVE_API_URL and BELVIFEN_GOOGLE_DRIVE_UPLOAD_URL point the calls at another
    /// address, such as a local stand-in; unset, Google's endpoints are used.
    /// </summary>
    public static Uri ApiUri(string relative) => new(new Uri(Environment.GetEnvironmentVariable("BELVIFEN_GOOGLE_DRIVE_API_URL") is { Length: > 0 } url ? url : "https://www.googleapis.com/drive/v3/"), relative);
    public static Uri UploadUri(string relative) => new(new Uri(Environment.GetEnvironmentVariable("BELVIFEN_GOOGLE_DRIVE_UPLOAD_URL") is { Length: > 0 } url ? url : "https://www.googleapis.com/upload/drive/v3/"), relative);
    public static string NormalizeKey(string key) => BelviFen.Storage.OneDrive.OneDriveGraphClient.NormalizeKey(key);
    /// <summary>
    /// A single-quoted Drive query literal: backslash and quote are escaped with a backslash, so
    /// "it's" becomes 'it\'s'.
    /// </summary>
    public static string QuoteQuery(string value) => "'" + value.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
}
