/*
 * Exposes one file of fixed size as block storage that is read and written at byte offsets. The
 * constructor creates a missing file at the requested length, and rejects an existing file whose
 * length differs. Each read and write is first checked against Length. Flushing pushes written
 * data to disk, and disposal closes the single handle shared by all operations.
 */
using BelviFen.Core;
using Microsoft.Win32.SafeHandles;

namespace BelviFen.Storage.File;

public sealed class FileBlockStorage : IBlockStorage
{
    private readonly SafeFileHandle _handle;
    private bool _disposed;

    public FileBlockStorage(string path, long length)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);

        var fullPath = System.IO.Path.GetFullPath(path);
        var directory = System.IO.Path.GetDirectoryName(fullPath);

        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Checked before opening, because OpenOrCreate leaves the file existing either way. The
        // flag then decides between sizing a new file and verifying an existing one.
        var existed = System.IO.File.Exists(fullPath);

        // FileShare.Read lets other handles open the file for reading but not for writing while
        // this one is open.
        _handle = System.IO.File.OpenHandle(
            fullPath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.Read,
            FileOptions.RandomAccess | FileOptions.Asynchronous);

        try
        {
            var currentLength = RandomAccess.GetLength(_handle);

            if (existed && currentLength != length)
            {
                throw new InvalidOperationException(
                    $"Istniejący plik backendu ma rozmiar {currentLength}, " +
                    $"oczekiwano {length}. PoC nie zmienia automatycznie " +
                    "rozmiaru istniejącego dysku.");
            }

            if (!existed)
            {
                RandomAccess.SetLength(_handle, length);
            }
        }
        catch
        {
            // A failing constructor returns no object to dispose, so the handle is closed here
            // before rethrowing.
            _handle.Dispose();
            throw;
        }

        Length = length;
        Path = fullPath;
    }

    public string Path { get; }
    public long Length { get; }

    public async ValueTask ReadAsync(
        long offset,
        Memory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        ValidateRange(offset, buffer.Length);

        var totalRead = 0;

        // One RandomAccess read may return fewer bytes than asked. The loop resumes at offset +
        // totalRead until the buffer is full. A zero-byte read means the file ended early.
        while (totalRead < buffer.Length)
        {
            var read = await RandomAccess.ReadAsync(
                _handle,
                buffer[totalRead..],
                offset + totalRead,
                cancellationToken).ConfigureAwait(false);

            if (read == 0)
            {
                throw new EndOfStreamException(
                    "Nieoczekiwany koniec pliku backendu.");
            }

            totalRead += read;
        }
    }

    public async ValueTask WriteAsync(
        long offset,
        ReadOnlyMemory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        ValidateRange(offset, buffer.Length);

        await RandomAccess.WriteAsync(
            _handle,
            buffer,
            offset,
            cancellationToken).ConfigureAwait(false);
    }

    public ValueTask FlushAsync(
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        cancellationToken.ThrowIfCancellationRequested();

        // The flush runs synchronously. The token is only checked before it starts.
        RandomAccess.FlushToDisk(_handle);

        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        // The flag makes repeated disposal a no-op.
        if (!_disposed)
        {
            _disposed = true;
            _handle.Dispose();
        }

        return ValueTask.CompletedTask;
    }

    private void ValidateRange(long offset, int count)
    {
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(offset),
                "Offset nie może być ujemny.");
        }

        // Written as a subtraction so offset + count cannot overflow. With Length 4096, offset
        // 4000 and count 200, 200 > 96 throws. Offset equal to Length with count 0 passes.
        if (offset > Length || count > Length - offset)
        {
            throw new ArgumentOutOfRangeException(
                nameof(offset),
                "Operacja wykracza poza koniec dysku.");
        }
    }
}
