/*
 * Accepts TCP connections on the configured address and port and serves each one concurrently
 * through its own iSCSI connection. Each connection gets a fresh SCSI command processor, and all
 * of them share the one block storage. Cancelling the token stops accepting, and the method then
 * waits for every connection task to end.
 */
using System.Net;
using System.Net.Sockets;
using BelviFen.Core;
using BelviFen.Target.Protocol;
using BelviFen.Target.Scsi;

namespace BelviFen.Target;

public sealed class IscsiTargetServer
{
    private readonly TargetOptions _options;
    private readonly IBlockStorage _storage;
    private readonly Action<string> _log;

    public IscsiTargetServer(TargetOptions options, IBlockStorage storage, Action<string> log)
    {
        _options = options;
        _storage = storage;
        _log = log;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        var listener = new TcpListener(IPAddress.Parse(_options.ListenAddress), _options.Port);
        listener.Start();
        _log($"Target iSCSI nasłuchuje na {_options.ListenAddress}:{_options.Port}");
        _log($"TargetName={_options.TargetName}, LUN=0, size={_storage.Length} bytes");

        var tasks = new List<Task>();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Throws OperationCanceledException when ct is cancelled during the wait, and the
                // catch below swallows it only in that case.
                TcpClient client = await listener.AcceptTcpClientAsync(ct);
                client.NoDelay = true;
                // Prunes finished connection tasks, so the list holds only connections that are
                // still running.
                tasks.RemoveAll(x => x.IsCompleted);
                var processor = new ScsiCommandProcessor(_storage, _log, _options.DeviceSerial);
                var connection = new IscsiConnection(client, _options, processor, _log);
                tasks.Add(connection.RunAsync(ct));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            listener.Stop();
            // Waits for the live connections, which got the same token; if one of them failed,
            // awaiting WhenAll rethrows its exception to the caller.
            await Task.WhenAll(tasks);
        }
    }
}
