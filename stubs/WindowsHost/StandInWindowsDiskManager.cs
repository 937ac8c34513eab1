// Stand-in for the Windows iSCSI initiator and disk management (PowerShellWindowsDiskManager, which
// drives the MSiSCSI service and the Storage cmdlets through powershell.exe). The service registers
// it when it does not run on Windows. It logs each step, checks over TCP that the target port
// answers, and reports the disk by its configured serial; there is no volume to format or letter.
using System.Net.Sockets;
using BelviFen.Management;

namespace BelviFen.Service;

/// <summary>
/// Implements IWindowsDiskManager for hosts without Windows, where every step except
/// ConnectTargetAsync only writes a log line. ConnectTargetAsync opens and closes a TCP connection,
/// and cancellation passes through uncaught. WaitForDiskAsync ignores its timeout and returns disk
/// number 0 built from the configuration.
/// </summary>
public sealed class StandInWindowsDiskManager(Action<string> log) : IWindowsDiskManager
{
    public Task EnsureIscsiServiceAsync(CancellationToken cancellationToken = default)
    {
        log("Windows host stand-in: no iSCSI initiator service on this system; step skipped.");
        return Task.CompletedTask;
    }

    public Task EnsurePortalAsync(string address, int port, CancellationToken cancellationToken = default)
    {
        log($"Windows host stand-in: portal {address}:{port} noted.");
        return Task.CompletedTask;
    }

    public async Task ConnectTargetAsync(string targetIqn, string address, int port, CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(address, port, cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException exception)
        {
            throw new InvalidOperationException($"Target iSCSI {targetIqn} nie odpowiada na {address}:{port}.", exception);
        }
        log($"Windows host stand-in: target {targetIqn} at {address}:{port} answers.");
    }

    public Task<WindowsDiskIdentity> WaitForDiskAsync(DiskConfiguration disk, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        log($"Windows host stand-in: disk serial={disk.DeviceSerial} target={disk.TargetIqn} reported.");
        return Task.FromResult(new WindowsDiskIdentity(0, disk.DeviceSerial, "BelviFen", "Virtual Disk", disk.TargetIqn));
    }

    public Task InitializeAndFormatAsync(WindowsDiskIdentity identity, char driveLetter,
        DiskInitializationAuthorization authorization, CancellationToken cancellationToken = default)
    {
        log($"Windows host stand-in: disk serial={identity.SerialNumber} would be initialized (GPT, NTFS) as {driveLetter}:; no volume on this system.");
        return Task.CompletedTask;
    }

    public Task AssignDriveLetterAsync(WindowsDiskIdentity identity, char driveLetter, CancellationToken cancellationToken = default)
    {
        log($"Windows host stand-in: disk serial={identity.SerialNumber} would get drive letter {driveLetter}:.");
        return Task.CompletedTask;
    }

    public Task PrepareForDisconnectAsync(DiskConfiguration disk, CancellationToken cancellationToken = default)
    {
        log($"Windows host stand-in: disk serial={disk.DeviceSerial} would be set offline.");
        return Task.CompletedTask;
    }

    public Task RestoreAfterCancelledDisconnectAsync(DiskConfiguration disk, CancellationToken cancellationToken = default)
    {
        log($"Windows host stand-in: disk serial={disk.DeviceSerial} would be set online again.");
        return Task.CompletedTask;
    }

    public Task DisconnectTargetAsync(string targetIqn, CancellationToken cancellationToken = default)
    {
        log($"Windows host stand-in: session to {targetIqn} closed (none is kept open).");
        return Task.CompletedTask;
    }
}
