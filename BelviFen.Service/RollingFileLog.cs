namespace BelviFen.Service;

/// <summary>
/// The service log: one file per day under DirectoryPath, one timestamped line per message. Writes
/// from many tasks are serialized, and Write never throws, because it is also called inside catch
/// blocks.
/// </summary>
public sealed class RollingFileLog(string directoryPath)
{
    private readonly object _gate = new();

    public string DirectoryPath { get; } = Path.GetFullPath(directoryPath);

    public void Write(string message)
    {
        try
        {
            var now = DateTimeOffset.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff zzz} [{Environment.CurrentManagedThreadId}] {message}{Environment.NewLine}";
            lock (_gate)
            {
                Directory.CreateDirectory(DirectoryPath);
                File.AppendAllText(Path.Combine(DirectoryPath, $"BelviFen.Service-{now:yyyyMMdd}.log"), line);
            }
        }
        catch (Exception)
        {
            // A log line that cannot be written is dropped; the operation that reports it goes on.
        }
    }
}
