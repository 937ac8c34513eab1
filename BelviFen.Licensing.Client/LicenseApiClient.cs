/*
 * Calls the licensing HTTP API through an injected HttpClient: each public method posts a JSON
 * body to a fixed relative path and, except deactivation, reads a JSON reply. Requests and replies
 * share one serializer options instance. A non-success status becomes a LicenseApiException whose
 * code and message come from the error body's "code" and "title" properties when present, so
 * callers can branch on Code. The paths are relative, so the HttpClient must carry a BaseAddress.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace BelviFen.Licensing.Client;

public sealed class LicenseApiClient(HttpClient httpClient) : ILicenseApiClient
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading, for
    /// both request bodies and replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public Task<ActivationResponse> StartTrialAsync(
        StartTrialRequest request,
        CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, "api/v1/trials", request, cancellationToken);

    public Task<ActivationResponse> ActivateAsync(
        ActivateSubscriptionRequest request,
        CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, "api/v1/subscriptions/activate", request, cancellationToken);

    /// <summary>
    /// The type arguments are written out because the reply is not ActivationResponse, so the
    /// one-parameter shorthand overload does not fit.
    /// </summary>
    public Task<BeginDeviceAuthorizationResponse> BeginDeviceAuthorizationAsync(
        BeginDeviceAuthorizationRequest request,
        CancellationToken cancellationToken) =>
        SendAsync<BeginDeviceAuthorizationRequest, BeginDeviceAuthorizationResponse>(
            HttpMethod.Post,
            "api/v1/device-authorizations",
            request,
            cancellationToken);

    public Task<ActivationResponse> ExchangeDeviceAuthorizationAsync(
        ExchangeDeviceAuthorizationRequest request,
        CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            "api/v1/device-authorizations/token",
            request,
            cancellationToken);

    /// <summary>
    /// The D format writes the Guid in hyphenated 8-4-4-4-12 form with no braces, which keeps the
    /// path segment free of characters that need escaping.
    /// </summary>
    public Task<ActivationResponse> RefreshAsync(
        Guid activationId,
        RefreshActivationRequest request,
        CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            $"api/v1/activations/{activationId:D}/refresh",
            request,
            cancellationToken);

    /// <summary>
    /// Deactivation reuses the refresh body and ignores any success body, so it builds the request
    /// itself instead of going through SendAsync, which insists on a JSON reply.
    /// </summary>
    public async Task DeactivateAsync(
        Guid activationId,
        RefreshActivationRequest request,
        CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(
            HttpMethod.Post,
            $"api/v1/activations/{activationId:D}/deactivate")
        {
            Content = JsonContent.Create(request, options: Json),
        };
        using var response = await httpClient
            .SendAsync(message, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) {
            throw await CreateExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fixes the reply type to ActivationResponse so the activation methods need only infer the
    /// request type.
    /// </summary>
    private async Task<ActivationResponse> SendAsync<T>(
        HttpMethod method,
        string path,
        T body,
        CancellationToken cancellationToken) =>
        await SendAsync<T, ActivationResponse>(method, path, body, cancellationToken)
            .ConfigureAwait(false);

    private async Task<TResponse> SendAsync<T, TResponse>(
        HttpMethod method,
        string path,
        T body,
        CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(method, path)
        {
            Content = JsonContent.Create(body, options: Json),
        };
        using var response = await httpClient
            .SendAsync(message, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) {
            throw await CreateExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }
        // A literal JSON null body deserializes to null and is turned into InvalidDataException
        // here, so callers never receive a null reply.
        return await response.Content
            .ReadFromJsonAsync<TResponse>(Json, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidDataException("API licencyjne zwróciło pustą odpowiedź.");
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so callers write throw await and the stack
    /// points at the failing request.
    /// </summary>
    private static async Task<LicenseApiException> CreateExceptionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        string? errorCode = null;
        string? title = null;
        try {
            var document = await response.Content
                .ReadFromJsonAsync<JsonElement>(cancellationToken)
                .ConfigureAwait(false);
            if (document.TryGetProperty("code", out var code)) {
                errorCode = code.GetString();
            }
            if (document.TryGetProperty("title", out var responseTitle)) {
                title = responseTitle.GetString();
            }
        } catch (JsonException) {
            // Treat an unexpected error body as a generic contract failure.
        }
        // Example: a 503 whose body is not JSON gives code "license_api_error" and a message that
        // contains 503.
        var statusCode = (int)response.StatusCode;
        return new LicenseApiException(
            statusCode,
            errorCode ?? "license_api_error",
            title ?? $"API licencyjne zwróciło HTTP {statusCode}.");
    }
}

/// <summary>
/// Deriving from IOException means handlers that catch I/O failures also catch API errors;
/// StatusCode keeps the numeric HTTP status.
/// </summary>
public sealed class LicenseApiException(int statusCode, string code, string message)
    : IOException(message)
{
    public int StatusCode { get; } = statusCode;

    public string Code { get; } = code;
}
