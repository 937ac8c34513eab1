namespace BelviFen.Leasing;

/// <summary>
/// A machine-local, exclusive lock per disk (a lock file opened without sharing), so that a mount
/// and a recovery session of the same disk never overlap on this computer.
/// </summary>
public sealed class LocalDiskLease : IDisposable
{
    private readonly FileStream _lockFile;

    private LocalDiskLease(FileStream lockFile) => _lockFile = lockFile;

    public static LocalDiskLease Acquire(string programDataRoot, Guid diskId)
    {
        var directory = Path.Combine(programDataRoot, "Locks");
        Directory.CreateDirectory(directory);
        try
        {
            return new LocalDiskLease(new FileStream(
                Path.Combine(directory, $"{diskId:D}.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException ex)
        {
            throw new LeaseConflictException("Inna operacja BelviFen na tym dysku jest już uruchomiona na tym komputerze.", null, ex);
        }
    }

    public void Dispose() => _lockFile.Dispose();
}
