/*
 * Runs the service side of a Dropbox PKCE sign-in. Begin picks the app key through
 * DropboxAppKeyPolicy, parses the configured redirect URI, creates a DropboxPkceSession and stores
 * it under its session id along with the custom-app choice. CompleteAsync later takes that entry
 * out, checks that the callback reached the same endpoint, and lets the session finish the
 * exchange, returning its result with the stored choice. Both calls share one concurrent
 * dictionary of pending sessions. Expired entries are dropped only when Begin runs.
 */
using BelviFen.Management;
using BelviFen.Storage.Dropbox;
using System.Collections.Concurrent;

namespace BelviFen.Service;

public sealed record DropboxOAuthOptions
{
    public string AppKey { get; init; } = string.Empty;
    /// <summary>
    /// Begin rejects any value here that does not parse as an absolute URI.
    /// </summary>
    public string RedirectUri { get; init; } = "http://127.0.0.1:53682/oauth/dropbox/callback/";

    public bool EnableDeveloperToken { get; init; }
}

public sealed class DropboxOAuthCoordinator
{
    private DropboxOAuthOptions options;
    private readonly ConcurrentDictionary<string, PendingSession> _sessions = new();

    public DropboxOAuthCoordinator(DropboxOAuthOptions options) => this.options = options;

    public DropboxOAuthStart Begin(bool useCustomApp, string? customAppKey)
    {
        var selection = DropboxAppKeyPolicy.Select(options.AppKey, useCustomApp, customAppKey);
        // Checked on each Begin, so a bad RedirectUri only shows up as InvalidDataException when a
        // sign-in starts.
        if (!Uri.TryCreate(options.RedirectUri, UriKind.Absolute, out var redirectUri))
            throw new InvalidDataException("DropboxOAuth:RedirectUri jest nieprawidłowy.");
        PurgeExpired();
        var session = new DropboxPkceSession(selection.AppKey, redirectUri);
        _sessions[session.Start.SessionId] = new(session, selection.UseCustomApp, selection.CustomAppKey);
        return session.Start;
    }

    public async Task<DropboxOAuthCompletion> CompleteAsync(
        string sessionId,
        Uri callbackUri,
        CancellationToken cancellationToken)
    {
        // TryRemove makes each session single-use. A repeated id, an unknown id or an already
        // purged id throws, and the entry stays gone even if the checks or the exchange below
        // fail.
        if (!_sessions.TryRemove(sessionId, out var pending))
            throw new InvalidOperationException(
                "Sesja Dropbox OAuth nie istnieje lub została już użyta.");
        if (!SameEndpoint(pending.Session.Start.RedirectUri, callbackUri))
            throw new InvalidOperationException("Callback Dropbox OAuth ma nieoczekiwany adres.");

        return new DropboxOAuthCompletion(
            await pending.Session.CompleteAsync(callbackUri, cancellationToken)
                .ConfigureAwait(false),
            pending.UseCustomApp,
            pending.CustomAppKey);
    }

    public bool DeveloperTokenEnabled => options.EnableDeveloperToken;

    private void PurgeExpired()
    {
        var now = DateTimeOffset.UtcNow;
        // A ConcurrentDictionary may be modified while it is being enumerated. An entry whose
        // ExpiresUtc equals now counts as expired.
        foreach (var item in _sessions.Where(item => item.Value.Session.Start.ExpiresUtc <= now))
            _sessions.TryRemove(item.Key, out _);
    }

    /// <summary>
    /// Query and fragment are ignored and a trailing slash does not matter, so
    /// "/oauth/dropbox/callback" matches "/oauth/dropbox/callback/?code=x". Scheme and host compare
    /// case-insensitively, and the path compares ordinally.
    /// </summary>
    private static bool SameEndpoint(Uri expected, Uri actual)
        => string.Equals(expected.Scheme, actual.Scheme, StringComparison.OrdinalIgnoreCase)
           && string.Equals(expected.Host, actual.Host, StringComparison.OrdinalIgnoreCase)
           && expected.Port == actual.Port
           && string.Equals(
               expected.AbsolutePath.TrimEnd('/'),
               actual.AbsolutePath.TrimEnd('/'),
               StringComparison.Ordinal);

    private sealed record PendingSession(
        DropboxPkceSession Session,
        bool UseCustomApp,
        string? CustomAppKey);
}
