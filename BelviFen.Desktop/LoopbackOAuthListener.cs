using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BelviFen.Desktop;

/// <summary>
/// Receives the browser's OAuth redirect on the loopback address and port of the redirect URI the
/// service chose. Every connection is served on its own, so a browser's idle pre-connection cannot
/// hold up the real request; the first request to the redirect path ends the wait, and its full
/// URI, query included, goes back to the service.
/// </summary>
internal sealed class LoopbackOAuthListener : IAsyncDisposable
{
    private readonly Uri _redirectUri;
    private readonly List<TcpListener> _listeners = [];
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource<Uri> _callback = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public LoopbackOAuthListener(Uri redirectUri)
    {
        _redirectUri = redirectUri;
        // A literal address is listened on as given; "localhost" may reach us over IPv4 or IPv6.
        IPAddress[] addresses = IPAddress.TryParse(redirectUri.DnsSafeHost, out var literal)
            ? [literal]
            : [IPAddress.Loopback, IPAddress.IPv6Loopback];
        foreach (var address in addresses)
        {
            var listener = new TcpListener(address, redirectUri.Port);
            // For "localhost" the IPv4 listener is enough when this machine has no IPv6 loopback.
            try { listener.Start(); }
            catch (SocketException) when (address.Equals(IPAddress.IPv6Loopback) && _listeners.Count > 0) { continue; }
            _listeners.Add(listener);
        }
        foreach (var listener in _listeners) _ = AcceptAsync(listener);
    }

    public Task<Uri> WaitForCallbackAsync(CancellationToken cancellationToken) => _callback.Task.WaitAsync(cancellationToken);

    private async Task AcceptAsync(TcpListener listener)
    {
        try
        {
            while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false));
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }
        catch (Exception error) { _callback.TrySetException(error); }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true);
                // "GET /path?query HTTP/1.1", then headers up to the blank line.
                var requestLine = await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false);
                for (var header = requestLine; !string.IsNullOrEmpty(header);)
                    header = await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false);
                var target = requestLine?.Split(' ') is [_, var path, ..] && path.StartsWith('/') ? new Uri(_redirectUri, path) : null;
                var callback = target is not null && string.Equals(target.AbsolutePath.TrimEnd('/'), _redirectUri.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal)
                    ? target : null;
                var body = Encoding.UTF8.GetBytes(callback is null
                    ? string.Empty
                    : "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>BelviFen</title></head><body><p>" +
                      WebUtility.HtmlEncode(Localization.T("Logowanie zakończone. Możesz zamknąć tę kartę i wrócić do BelviFen.",
                          "Sign-in finished. You can close this tab and return to BelviFen.")) + "</p></body></html>");
                var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(callback is null ? "404 Not Found" : "200 OK")}\r\n" +
                    $"Content-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head, _stop.Token).ConfigureAwait(false);
                await stream.WriteAsync(body, _stop.Token).ConfigureAwait(false);
                if (callback is not null) _callback.TrySetResult(callback);
            }
            // A connection that breaks or is cut at disposal does not end the wait.
            catch (Exception) { }
        }
    }

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        foreach (var listener in _listeners) listener.Stop();
        _stop.Dispose();
        return ValueTask.CompletedTask;
    }
}
