/*
 * Decorates another disk manager. Every call except InitializeAndFormatAsync is forwarded
 * unchanged. That call is checked first, and a failed check throws InvalidOperationException, so
 * the wrapped manager never formats the disk.
 */
namespace BelviFen.Management;

/// <summary>
/// Safety fuse.  Initialization and formatting are only passed through for a new
/// disk created by the current workflow whose serial matches the authorized disk id.
/// </summary>
public sealed class SafeWindowsDiskManager(IWindowsDiskManager inner) : IWindowsDiskManager
{
    private readonly IWindowsDiskManager _inner = inner;

    public Task EnsureIscsiServiceAsync(CancellationToken ct = default) => _inner.EnsureIscsiServiceAsync(ct);

    public Task EnsurePortalAsync(string address, int port, CancellationToken ct = default) =>
        _inner.EnsurePortalAsync(address, port, ct);

    public Task ConnectTargetAsync(string iqn, string address, int port, CancellationToken ct = default) =>
        _inner.ConnectTargetAsync(iqn, address, port, ct);

    public Task<WindowsDiskIdentity> WaitForDiskAsync(DiskConfiguration disk, TimeSpan timeout,
        CancellationToken ct = default) =>
        _inner.WaitForDiskAsync(disk, timeout, ct);

    public Task AssignDriveLetterAsync(WindowsDiskIdentity identity, char driveLetter, CancellationToken ct = default) =>
        _inner.AssignDriveLetterAsync(identity, driveLetter, ct);

    public Task PrepareForDisconnectAsync(DiskConfiguration disk, CancellationToken ct = default) =>
        _inner.PrepareForDisconnectAsync(disk, ct);

    public Task RestoreAfterCancelledDisconnectAsync(DiskConfiguration disk, CancellationToken ct = default) =>
        _inner.RestoreAfterCancelledDisconnectAsync(disk, ct);

    public Task DisconnectTargetAsync(string iqn, CancellationToken ct = default) =>
        _inner.DisconnectTargetAsync(iqn, ct);

    public Task InitializeAndFormatAsync(WindowsDiskIdentity identity, char driveLetter,
        DiskInitializationAuthorization authorization, CancellationToken ct = default)
    {
        // Rejects any authorization not marked as a new disk from the current workflow, before the
        // serial is looked at.
        if (!authorization.NewDiskCreatedByCurrentWorkflow)
            throw new InvalidOperationException(
                "Safety guard: inicjalizacja jest dozwolona wyłącznie dla nowego dysku z bieżącego workflow.");
        // The expected serial is "DR" followed by the disk id in N format, which is 32 hex digits
        // with no hyphens, giving 34 characters, so the [..34] slice keeps the whole string. The
        // device serial has surrounding whitespace trimmed and is compared ignoring case. As a
        // result, a lowercase id string matches a device that reports its serial in uppercase.
        if (!string.Equals(identity.SerialNumber.Trim(), $"DR{authorization.DiskId:N}"[..34],
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Safety guard: serial urządzenia nie odpowiada diskId autoryzacji.");
        return _inner.InitializeAndFormatAsync(identity, driveLetter, authorization, ct);
    }
}
