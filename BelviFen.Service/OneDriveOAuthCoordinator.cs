/*
 * Keeps pending OneDrive PKCE sign-in sessions in a concurrent map keyed by session id, linking a
 * flow started by Begin to its later completion. Begin checks the configured client id and
 * redirect address, drops expired sessions and stores a new one. CompleteAsync takes the session
 * out before anything else, checks that the callback matches the loopback redirect, then lets the
 * session finish the exchange.
 */
using System.Collections.Concurrent;
using BelviFen.Storage.OneDrive;

namespace BelviFen.Service;

public sealed class OneDriveOAuthCoordinator(OneDriveOAuthOptions options)
{
    private readonly ConcurrentDictionary<string, OneDrivePkceSession> _sessions = new();

    public OneDriveOAuthStart Begin()
    {
        if (string.IsNullOrWhiteSpace(options.ClientId))
            throw new InvalidOperationException("OneDriveOAuth:ClientId nie jest skonfigurowany w buildzie/usłudze.");
        if (!Uri.TryCreate(options.RedirectUri, UriKind.Absolute, out var redirect))
            throw new InvalidDataException("OneDriveOAuth:RedirectUri jest nieprawidłowy.");

        // Expired sessions are pruned only when a new flow begins. Removing entries while
        // enumerating is allowed on a ConcurrentDictionary.
        foreach (var expired in _sessions.Where(item => item.Value.Start.ExpiresUtc <= DateTimeOffset.UtcNow))
            _sessions.TryRemove(expired.Key, out _);
        var session = new OneDrivePkceSession(options.ClientId, redirect);
        _sessions[session.Start.SessionId] = session;
        return session.Start;
    }

    public async Task<OneDriveStoredCredential> CompleteAsync(
        string sessionId,
        Uri callback,
        CancellationToken cancellationToken)
    {
        // Removal comes first, so each session can be completed at most once, and a callback that
        // fails the address check still consumes it; the client must then call Begin again.
        if (!_sessions.TryRemove(sessionId, out var session))
            throw new InvalidOperationException("Sesja OneDrive OAuth nie istnieje lub została już użyta.");
        if (!OneDrivePkceSession.IsExpectedLoopbackCallback(session.Start.RedirectUri, callback))
            throw new InvalidOperationException("Callback OneDrive OAuth ma nieoczekiwany adres.");
        return await session.CompleteAsync(callback, cancellationToken).ConfigureAwait(false);
    }
}
