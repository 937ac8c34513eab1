/*
 * Holds a Dropbox credential in one of two shapes: an OAuth refresh token with its app key, or a
 * developer access token. Serialize writes it as JSON. Parse reads that JSON and checks the format
 * version and the fields required for the Kind. Parse also treats any text that does not start
 * with '{' as a raw developer token.
 */
using System.Text.Json;

namespace BelviFen.Storage.Dropbox;

public sealed record DropboxStoredCredential
{
    /// <summary>
    /// Parse rejects any value other than 1.
    /// </summary>
    public int FormatVersion { get; init; } = 1;
    public DropboxAuthenticationKind Kind { get; init; }
    public string? RefreshToken { get; init; }
    public string? AppKey { get; init; }
    public string? DeveloperAccessToken { get; init; }

    public static DropboxStoredCredential OAuth(string refreshToken, string appKey) => new()
    {
        Kind = DropboxAuthenticationKind.OAuthRefreshToken,
        RefreshToken = refreshToken,
        AppKey = appKey
    };

    public static DropboxStoredCredential Developer(string token) => new()
    {
        Kind = DropboxAuthenticationKind.DeveloperAccessToken,
        DeveloperAccessToken = token
    };

    /// <summary>
    /// Default options write PascalCase names and Kind as a number. Parse can read both back.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(this);

    public static DropboxStoredCredential Parse(string stored)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stored);
        // For example, "  {\"Kind\":1}" is parsed as JSON, while "abc" becomes a developer
        // credential holding "abc".
        if (!stored.TrimStart().StartsWith('{'))
        {
            return Developer(stored);
        }

        // Web defaults match property names case-insensitively. The literal text "null"
        // deserializes to null and is rejected here.
        var credential = JsonSerializer.Deserialize<DropboxStoredCredential>(
            stored, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Poświadczenie Dropbox jest puste.");
        if (credential.FormatVersion != 1)
        {
            throw new InvalidDataException("Nieobsługiwana wersja poświadczenia Dropbox.");
        }

        // A Kind outside both known values passes these checks, and DropboxClientFactory.Create
        // rejects it later.
        if (credential.Kind == DropboxAuthenticationKind.OAuthRefreshToken &&
            (string.IsNullOrWhiteSpace(credential.RefreshToken) || string.IsNullOrWhiteSpace(credential.AppKey)))
        {
            throw new InvalidDataException("Poświadczenie OAuth Dropbox nie zawiera refresh tokenu lub App Key.");
        }

        if (credential.Kind == DropboxAuthenticationKind.DeveloperAccessToken &&
            string.IsNullOrWhiteSpace(credential.DeveloperAccessToken))
        {
            throw new InvalidDataException("Poświadczenie developerskie Dropbox nie zawiera tokenu.");
        }

        return credential;
    }
}
