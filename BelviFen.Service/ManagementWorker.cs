using System.Text;
using System.Text.Json;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using BelviFen.Core;
using BelviFen.Licensing.Client;
using BelviFen.Management;
using BelviFen.Storage.Chunk;
using BelviFen.Target;
using Microsoft.Extensions.Hosting;

namespace BelviFen.Service;

/// <summary>
/// GUI ↔ SYSTEM IPC monitora UI.
/// </summary>
public sealed class ManagementWorker(
    ManagementDispatcher dispatcher,
    IDiskConfigurationStore configurations,
    DiskLifecycleCoordinator lifecycle,
    LicenseCoordinator licensing,
    RollingFileLog log) : BackgroundService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _ = AutoMountAsync(stoppingToken);
        // Off Windows the pipe is a socket file that goes away with its last server instance; an
        // idle instance held for the worker's lifetime keeps it in place between two clients.
        using var keepAlive = OperatingSystem.IsWindows() ? null : CreatePipe();
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // Created inside the try: while every instance is taken by a client, creation
                // throws and the loop waits for one to leave instead of ending.
                pipe = CreatePipe();
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                _ = HandleAndDisposeAsync(pipe, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                if (pipe is not null) await pipe.DisposeAsync().ConfigureAwait(false);
                break;
            }
            catch (Exception ex)
            {
                log.Write($"Management IPC error: {ex}");
                if (pipe is not null) await pipe.DisposeAsync().ConfigureAwait(false);
                else await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).ConfigureAwait(false);
            }
        }
    }

    private async Task HandleAndDisposeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try { await HandleAsync(pipe, ct).ConfigureAwait(false); }
            catch (Exception ex) { log.Write($"Management client failed: {ex}"); }
        }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        // Off Windows the pipe is a Unix domain socket, which takes no ACL.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream("BelviFen.Management", PipeDirection.InOut, 8, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Jawny SID, bez LocalAccountSid: interaktywny CreatorOwner nie mapuje się na pełne
        // prawa pipe listy ACL na Windows Server (Access denied 5 po połączeniu).
        var acl = new PipeSecurity();
        // Clients may connect but not create instances, so no other process can serve this name.
        const PipeAccessRights ClientRights =
            PipeAccessRights.ReadData |
            PipeAccessRights.WriteData |
            PipeAccessRights.ReadExtendedAttributes |
            PipeAccessRights.WriteExtendedAttributes |
            PipeAccessRights.ReadAttributes |
            PipeAccessRights.WriteAttributes |
            PipeAccessRights.ReadPermissions;
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), ClientRights, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            "BelviFen.Management",
            PipeDirection.InOut,
            maxNumberOfServerInstances: 8,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            acl);
    }

    private async Task HandleAsync(Stream pipe, CancellationToken ct)
    {
        using var reader = new StreamReader(pipe, Encoding.UTF8, true, leaveOpen: true);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        ManagementResponse response;
        try
        {
            var request = JsonSerializer.Deserialize<ManagementRequest>(await reader.ReadLineAsync(ct).ConfigureAwait(false) ?? throw new InvalidDataException("Puste żądanie IPC."), Json)
                ?? throw new InvalidDataException("Nieprawidłowe żądanie IPC.");
            var result = await dispatcher.DispatchAsync(request.Operation, request.Payload, ct).ConfigureAwait(false);
            response = new(
                true,
                result is null ? null : JsonSerializer.SerializeToElement(result, result.GetType(), Json));
        }
        catch (Exception ex)
        {
            var id = Guid.NewGuid().ToString("N")[..12];
            log.Write($"ErrorId={id} Management operation failed: {ex}");
            response = new(
                false,
                null,
                ManagementErrorMapper.ToUserMessage(ex),
                $"ErrorId={id}; {ex.GetType().Name}: {ex.Message}");
        }
        await writer.WriteLineAsync(JsonSerializer.Serialize(response, Json)).ConfigureAwait(false);
    }

    private async Task AutoMountAsync(CancellationToken ct)
    {
        try
        {
            foreach (var disk in await configurations.LoadAsync(ct).ConfigureAwait(false))
                if (disk.AutoMount)
                    try
                    {
                        await licensing.EnsureMayStartProtectedOperationAsync(ct).ConfigureAwait(false);
                        await lifecycle.MountAsync(disk.DiskId, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) { log.Write($"Auto-mount {disk.DiskId} failed: {ex}"); }
        }
        catch (Exception ex) { log.Write($"Auto-mount configuration failed: {ex}"); }
    }
}
