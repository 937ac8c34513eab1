/*
 * Contract for the steps a disk workflow takes. It ensures the iSCSI service and portal, connects
 * a target by IQN, waits for its disk to appear, then formats the disk or assigns it a drive
 * letter. Disconnecting starts with preparation, followed either by a restore when the disconnect
 * is cancelled or by the target disconnect itself.
 */
namespace BelviFen.Management;

/// <summary>
/// High-level Windows operations for connecting, preparing and disconnecting iSCSI disks.
/// </summary>
public interface IWindowsDiskManager
{
    Task EnsureIscsiServiceAsync(CancellationToken cancellationToken = default);
    Task EnsurePortalAsync(string address, int port, CancellationToken cancellationToken = default);
    Task ConnectTargetAsync(string targetIqn, string address, int port,
        CancellationToken cancellationToken = default);
    Task<WindowsDiskIdentity> WaitForDiskAsync(DiskConfiguration disk, TimeSpan timeout,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes an authorization record so that an implementation can refuse to format a disk that was
    /// not cleared for it.
    /// </summary>
    Task InitializeAndFormatAsync(WindowsDiskIdentity identity, char driveLetter,
        DiskInitializationAuthorization authorization,
        CancellationToken cancellationToken = default);
    Task AssignDriveLetterAsync(WindowsDiskIdentity identity, char driveLetter,
        CancellationToken cancellationToken = default);
    Task PrepareForDisconnectAsync(DiskConfiguration disk,
        CancellationToken cancellationToken = default);
    Task RestoreAfterCancelledDisconnectAsync(DiskConfiguration disk,
        CancellationToken cancellationToken = default);
    Task DisconnectTargetAsync(string targetIqn,
        CancellationToken cancellationToken = default);
}
