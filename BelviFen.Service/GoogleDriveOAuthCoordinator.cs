/*
 * Runs Google Drive PKCE sign-in in two steps, keeping each pending session in a concurrent map
 * keyed by its session id. Begin checks the configured client id, secret and redirect URI, drops
 * expired sessions and then registers a new session, returning its start data. CompleteAsync takes
 * that session id with the callback URI and removes the session, so each session can be completed
 * at most once. It then checks the callback address against the session's redirect URI before
 * handing the token exchange to the session.
 */
using System.Collections.Concurrent;
using BelviFen.Storage.GoogleDrive;

namespace BelviFen.Service;

public sealed record GoogleDriveOAuthOptions
{
    public string ClientId { get; init; } = PublicBelviFenCredentials.GoogleDriveDesktopClientId;
    public string ClientSecret { get; init; } = "";
    public string RedirectUri { get; init; } = PublicBelviFenCredentials.GoogleDriveRedirectUri;
}

public sealed class GoogleDriveOAuthCoordinator(GoogleDriveOAuthOptions options)
{
    /// <summary>
    /// Shared by concurrent Begin and CompleteAsync calls; an entry lives from Begin until
    /// CompleteAsync removes it or a later Begin prunes it as expired.
    /// </summary>
    private readonly ConcurrentDictionary<string, GoogleDrivePkceSession> _sessions = new();

    public GoogleDriveOAuthStart Begin()
    {
        if (string.IsNullOrWhiteSpace(options.ClientId))
            throw new InvalidOperationException("GoogleDriveOAuth:ClientId nie jest skonfigurowany w buildzie/usłudze.");
        if (string.IsNullOrWhiteSpace(options.ClientSecret))
            throw new InvalidOperationException("GoogleDriveOAuth:ClientSecret klienta Desktop nie jest skonfigurowany w buildzie/usłudze.");
        if (!Uri.TryCreate(options.RedirectUri, UriKind.Absolute, out var redirectUri))
            throw new InvalidDataException("GoogleDriveOAuth:RedirectUri jest nieprawidłowy.");
        // Expired sessions are pruned only here, so they stay in the map until the next Begin; the
        // matches are copied to an array first and then removed one by one.
        foreach (var stale in _sessions.Where(item => item.Value.Start.ExpiresUtc <= DateTimeOffset.UtcNow).ToArray())
            _sessions.TryRemove(stale.Key, out _);
        var session = new GoogleDrivePkceSession(options.ClientId, options.ClientSecret, redirectUri);
        _sessions[session.Start.SessionId] = session;
        return session.Start;
    }

    public async Task<GoogleDriveStoredCredential> CompleteAsync(
        string sessionId, Uri callback, CancellationToken cancellationToken)
    {
        // The session is removed before the callback is checked, so a callback with the wrong
        // address still uses up the session and the flow has to restart with Begin.
        if (!_sessions.TryRemove(sessionId, out var session))
            throw new InvalidOperationException("Sesja Google OAuth nie istnieje lub została już użyta.");
        if (!GoogleDrivePkceSession.IsExpectedLoopbackCallback(session.Start.RedirectUri, callback))
            throw new InvalidOperationException("Callback Google OAuth ma nieoczekiwany adres.");
        return await session.CompleteAsync(callback, cancellationToken).ConfigureAwait(false);
    }
}
