/*
 * Exports a chunked recovery store as a VHDX image on Windows and can check the image against the
 * store's stored hashes. ExportAsync validates the options and creates and attaches a new VHDX
 * under a .partial name. It writes each allocated chunk at ChunkIndex × ChunkSize through the
 * attached disk, then flushes and detaches. It can then run VerifyAsync on the same partial file,
 * renames it and writes a text report beside it. NativeVirtualDisk owns the native handle and
 * attachment, and Report turns byte counts and elapsed time into progress with speed and ETA.
 */
namespace BelviFen.Recovery;

using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BelviFen.Storage.Chunk;
using Microsoft.Win32.SafeHandles;

public sealed class WindowsVhdxExporter : IVhdxExporter
{
	/// <summary>Builds and, when requested, verifies a VHDX without leaving a partial file at the final path.</summary>
	public async ValueTask<VhdxExportReport> ExportAsync(
			VhdxExportOptions options, IIntegrityRecoveryStore source, Action<VhdxExportProgress>? progress = null,
			CancellationToken cancellationToken = default)
	{
		// The virtdisk API is Windows-only, so other platforms fail before any file is touched.
		if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Eksport VHDX wymaga Windows.");
		// Logical size must be a positive whole number of sectors; with 512-byte sectors,
		// 1,073,741,824 passes and 1,073,741,825 is rejected.
		if (options.LogicalSize <= 0 || options.LogicalSize % options.SectorSize != 0)
			throw new ArgumentOutOfRangeException(nameof(options.LogicalSize));
		// Chunk size doubles as the VHDX block size, so it must be a whole number of MiB from 1 to
		// 256: 4 MiB passes, while 1.5 MiB or 512 MiB throw.
		if (options.ChunkSize < 1024 * 1024 || options.ChunkSize > 256 * 1024 * 1024 ||
				options.ChunkSize % (1024 * 1024) != 0)
			throw new ArgumentOutOfRangeException(nameof(options.ChunkSize),
				"VHDX block size musi być wielokrotnością 1 MiB w zakresie 1–256 MiB.");
		// Normalizing first makes the extension check, the existence checks and the partial name
		// all work on the same absolute path.
		var destination = Path.GetFullPath(options.DestinationPath);
		if (!destination.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("Plik docelowy musi mieć rozszerzenie .vhdx.");
		if (File.Exists(destination)) throw new IOException("Docelowy plik VHDX już istnieje.");
		Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
		// Drops the five-character ".vhdx" suffix, so disk.vhdx is built as disk.partial.vhdx
		// until the final rename.
		var partial = destination[..^5] + ".partial.vhdx";
		// A leftover partial file blocks a new export; it must be removed before a retry.
		if (File.Exists(partial)) throw new IOException($"Istnieje niedokończony eksport: {partial}");
		// The chunk list is taken once. Its Count drives progress totals, and only listed chunks
		// are written, so other ranges of the image are never written.
		var chunks = await source.ListAllocatedChunksAsync(cancellationToken).ConfigureAwait(false);
		var started = DateTimeOffset.UtcNow;
		var stopwatch = Stopwatch.StartNew();
		int processed = 0; long downloaded = 0;
		int verified;
		// The using block detaches the disk before verification, so VerifyAsync reopens a file
		// that is no longer attached.
		using (var disk = NativeVirtualDisk.CreateAndAttach(
				partial, options.LogicalSize, options.ChunkSize, options.SectorSize, writable: true))
		{
			// Writes go to the attached disk's physical path rather than the .vhdx file, so
			// offsets are positions on the virtual disk. WriteThrough plus the final FlushToDisk
			// push the data to disk before detaching.
			using var target = File.OpenHandle(
					disk.PhysicalPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite,
					FileOptions.WriteThrough | FileOptions.Asynchronous);
			foreach (var chunk in chunks)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Each chunk comes through the store's verified read and must then match its
				// recorded size exactly; otherwise the export stops with the partial file left in
				// place.
				var data = await source.ReadVerifiedChunkAsync(chunk.Key, cancellationToken).ConfigureAwait(false);
				if (data.Length != chunk.Size) throw new InvalidDataException($"Chunk {chunk.Key} ma nieprawidłową długość.");
				// checked makes an out-of-range product throw OverflowException instead of
				// wrapping; chunk 3 with 4 MiB blocks lands at 12,582,912.
				var offset = checked(chunk.ChunkIndex * options.ChunkSize);
				await RandomAccess.WriteAsync(target, data, offset, cancellationToken).ConfigureAwait(false);
				processed++; downloaded += data.Length;
				// The logical position reported is the end of the chunk just written: 12,582,912 +
				// 4,194,304 = 16,777,216 for the example above.
				Report(progress, chunks.Count, processed, offset + data.Length, downloaded, options.LogicalSize, stopwatch.Elapsed, chunk.Key);
			}
			RandomAccess.FlushToDisk(target);
		}
		// Verification runs on the detached partial file, and a mismatch throws. When
		// VerifyAfterExport is set, only a verified image reaches the rename; otherwise the
		// verified count is 0.
		verified = options.VerifyAfterExport ? await VerifyAsync(
			partial, source, options.ChunkSize, progress, cancellationToken).ConfigureAwait(false) : 0;
		// The image gets its final name only here, so the .vhdx path appears only after all writes
		// and any verification succeed.
		File.Move(partial, destination);
		var report = new VhdxExportReport(options.DiskId, options.DisplayName, destination, options.LogicalSize,
			processed, verified, started, DateTimeOffset.UtcNow, options.VerifyAfterExport, "SUCCESS");
		await ExportReportWriter.WriteAsync(report, cancellationToken).ConfigureAwait(false);
		return report;
	}

	/// <summary>Reads verified chunk ranges from an attached VHDX and compares them with the recovery source.</summary>
	public async ValueTask<int> VerifyAsync(
			string vhdxPath, IIntegrityRecoveryStore source, int chunkSize, Action<VhdxExportProgress>? progress = null,
			CancellationToken cancellationToken = default)
	{
		// Chunks are listed again from the store, so each chunk the store reports now is checked
		// against its stored SHA-256.
		var chunks = await source.ListAllocatedChunksAsync(cancellationToken).ConfigureAwait(false);
		var stopwatch = Stopwatch.StartNew();
		int checkedChunks = 0;
		// Attaches read-only without a drive letter and reads through the physical path, so chunk
		// offsets match those used during export.
		using var disk = NativeVirtualDisk.OpenAndAttachReadOnly(Path.GetFullPath(vhdxPath));
		using var input = File.OpenHandle(
				disk.PhysicalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
				FileOptions.RandomAccess | FileOptions.Asynchronous);
		foreach (var chunk in chunks)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// The buffer holds exactly the chunk's recorded size; checked throws if that size
			// exceeds the int range.
			var buffer = new byte[checked((int)chunk.Size)];
			var offset = checked(chunk.ChunkIndex * chunkSize);
			var read = 0;
			// ReadAsync may return fewer bytes than asked, so reading loops until the buffer is
			// full; a zero-length read means the disk ended before the chunk's range.
			while (read < buffer.Length)
			{
				var count = await RandomAccess.ReadAsync(input, buffer.AsMemory(read), offset + read,
					cancellationToken).ConfigureAwait(false);
				if (count == 0) throw new EndOfStreamException("VHDX zakończył się przed oczekiwanym zakresem.");
				read += count;
			}
			// Convert.ToHexString yields uppercase hex, so the comparison ignores case and accepts
			// stored hashes in either case.
			var hash = Convert.ToHexString(SHA256.HashData(buffer));
			if (!string.Equals(hash, chunk.Sha256, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException($"Verify export: {chunk.Key} expected={chunk.Sha256} actual={hash}.");
			checkedChunks++;
			// Bytes checked are computed as the current buffer length times the chunks checked,
			// and the logical total is the length of the attached disk.
			Report(progress, chunks.Count, checkedChunks, offset + buffer.Length, (long)buffer.Length * checkedChunks,
				RandomAccess.GetLength(input), stopwatch.Elapsed, chunk.Key);
		}
		// The count is returned only on full success; a mismatch or short read has already thrown.
		return checkedChunks;
	}

	/// <summary>
	/// Speed is bytes per second since start, and ETA scales the average bytes per chunk by the
	/// chunks left. At 10 of 50 chunks with 40 MiB in 8 s, speed is 5 MiB/s, the average is 4 MiB
	/// and 40 chunks are left, so ETA is 160 MiB / 5 MiB/s = 32 s.
	/// </summary>
	private static void Report(Action<VhdxExportProgress>? progress, int total, int processed, long logical,
		long downloaded, long logicalTotal, TimeSpan elapsed, string key)
	{
		var speed = elapsed.TotalSeconds <= 0 ? 0 : downloaded / elapsed.TotalSeconds;
		// ETA stays null before the first chunk or while speed is zero, which avoids dividing by
		// zero.
		TimeSpan? eta = speed <= 0 || processed == 0 ? null :
			TimeSpan.FromSeconds((downloaded / (double)processed) * (total - processed) / speed);
		progress?.Invoke(new VhdxExportProgress(processed, total, logical, logicalTotal, downloaded, speed, eta, key));
	}
}

internal static class ExportReportWriter
{
	public static async ValueTask WriteAsync(VhdxExportReport report, CancellationToken ct)
	{
		// The report path is the full image path plus .report.txt, e.g. disk.vhdx.report.txt;
		// WriteAllTextAsync replaces any file already there.
		var path = report.DestinationPath + ".report.txt";
		var text = $"BelviFen Export Report\n\nDisk: {report.DisplayName}\nDiskId: {report.DiskId:D}\n" +
			$"Logical size: {report.LogicalSize}\nExport: {report.DestinationPath}\nChunks exported: {report.ChunksExported}\n" +
			$"Chunks verified: {report.ChunksVerified}\nStarted: {report.StartedUtc:O}\nCompleted: {report.CompletedUtc:O}\nResult: {report.Result}";
		await File.WriteAllTextAsync(path, text, ct).ConfigureAwait(false);
	}
}

/// <summary>
/// Wraps a virtdisk handle that is already attached when an instance is built. PhysicalPath is the
/// attached device path used for raw I/O, and Dispose detaches, then closes the handle.
/// </summary>
internal sealed class NativeVirtualDisk : IDisposable
{
	private const uint VirtualDiskAccessNone = 0x0; private const uint VirtualDiskAccessAttachRo = 0x10000;
	private const uint OpenVirtualDiskFlagNone = 0;
	private const uint AttachVirtualDiskFlagReadOnly = 0x1;
	private const uint AttachVirtualDiskFlagNoDriveLetter = 0x2;
	private static readonly Guid MicrosoftVendor = new("EC984AEC-A0F9-47E9-901F-71415A66345B");
	private readonly SafeFileHandle _handle;
	/// <summary>
	/// Instances exist only after a successful attach, so the flag starts true and lets Dispose
	/// detach once.
	/// </summary>
	private bool _attached = true;
	private NativeVirtualDisk(SafeFileHandle handle, string physicalPath) { _handle = handle; PhysicalPath = physicalPath; }
	public string PhysicalPath { get; }

	public static NativeVirtualDisk CreateAndAttach(string path, long size, int blockSize, int sectorSize, bool writable)
	{
		// The storage type pairs a device id with the vendor GUID above; the same pair is used
		// both to create and to open.
		var type = new VirtualStorageType(3, MicrosoftVendor);
		// Version 2 parameters carry the block size, logical and physical sector sizes and a fresh
		// unique id; parent and source types are zeroed and no parent or source path is set.
		var parameters = new CreateVirtualDiskParameters { Version = 2,
			Version2 = new CreateVirtualDiskParametersV2 { UniqueId = Guid.NewGuid(), MaximumSize = checked((ulong)size),
				BlockSizeInBytes = checked((uint)blockSize), SectorSizeInBytes = checked((uint)sectorSize),
				PhysicalSectorSizeInBytes = checked((uint)sectorSize), ParentVirtualStorageType = new VirtualStorageType(0, Guid.Empty),
				SourceVirtualStorageType = new VirtualStorageType(0, Guid.Empty) } };
		Check(CreateVirtualDisk(ref type, path, VirtualDiskAccessNone, IntPtr.Zero, OpenVirtualDiskFlagNone, 0,
			ref parameters, IntPtr.Zero, out var handle), "CreateVirtualDisk");
		// Writable disks attach without a drive letter, and otherwise the read-only flag is added.
		// If attach or the path lookup throws, the handle is closed before rethrowing.
		try { Attach(handle, writable ? AttachVirtualDiskFlagNoDriveLetter : AttachVirtualDiskFlagReadOnly | AttachVirtualDiskFlagNoDriveLetter);
			return new NativeVirtualDisk(handle, GetPhysicalPath(handle)); }
		catch { handle.Dispose(); throw; }
	}

	public static NativeVirtualDisk OpenAndAttachReadOnly(string path)
	{
		var type = new VirtualStorageType(3, MicrosoftVendor);
		var parameters = new OpenVirtualDiskParameters { Version = 1, RWDepth = 1 };
		Check(OpenVirtualDisk(ref type, path, VirtualDiskAccessAttachRo | 0x80000, OpenVirtualDiskFlagNone, ref parameters, out var handle), "OpenVirtualDisk");
		// Always attaches read-only without a drive letter, whatever the caller intends.
		try { Attach(handle, AttachVirtualDiskFlagReadOnly | AttachVirtualDiskFlagNoDriveLetter); return new NativeVirtualDisk(handle, GetPhysicalPath(handle)); }
		catch { handle.Dispose(); throw; }
	}

	private static void Attach(SafeFileHandle handle, uint flags)
	{
		var parameters = new AttachVirtualDiskParameters { Version = 1, Reserved = 0 };
		Check(AttachVirtualDisk(handle, IntPtr.Zero, flags, 0, ref parameters, IntPtr.Zero), "AttachVirtualDisk");
	}

	private static string GetPhysicalPath(SafeFileHandle handle)
	{
		// The first call passes no buffer, to learn the size in bytes. The second fills a char
		// buffer of half that, rounded up (50 bytes give 25 chars), and trailing NULs are trimmed.
		uint size = 0; GetVirtualDiskPhysicalPath(handle, ref size, null);
		var buffer = new char[checked((int)((size + 1) / 2))];
		Check(GetVirtualDiskPhysicalPath(handle, ref size, buffer), "GetVirtualDiskPhysicalPath");
		return new string(buffer).TrimEnd('\0');
	}

	public void Dispose()
	{
		// The flag keeps repeated Dispose calls from detaching twice; the handle is released after
		// the detach.
		if (_attached) { DetachVirtualDisk(_handle, 0, 0); _attached = false; }
		_handle.Dispose();
	}

	private static void Check(uint error, string operation)
	{
		// Virtdisk calls return a Win32 error code that is zero on success; any other value
		// becomes a Win32Exception naming the operation.
		if (error != 0) throw new Win32Exception((int)error, operation + " nie powiodło się.");
	}

	/// <summary>
	/// These structs are passed by ref to virtdisk calls, so their field order must stay as
	/// declared.
	/// </summary>
	private struct VirtualStorageType { public uint DeviceId; public Guid VendorId; public VirtualStorageType(uint deviceId, Guid vendorId) { DeviceId = deviceId; VendorId = vendorId; } }
	private struct AttachVirtualDiskParameters { public uint Version; public uint Reserved; }
	private struct CreateVirtualDiskParameters { public uint Version; public CreateVirtualDiskParametersV2 Version2; }
	private struct CreateVirtualDiskParametersV2 {
		public Guid UniqueId; public ulong MaximumSize; public uint BlockSizeInBytes; public uint SectorSizeInBytes;
		public uint PhysicalSectorSizeInBytes; public IntPtr ParentPath; public IntPtr SourcePath; public uint OpenFlags;
		public VirtualStorageType ParentVirtualStorageType; public VirtualStorageType SourceVirtualStorageType; public Guid ResiliencyGuid; }
	private struct OpenVirtualDiskParameters { public uint Version; public uint RWDepth; }

	[DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
	private static extern uint CreateVirtualDisk(ref VirtualStorageType virtualStorageType, string path,
		uint virtualDiskAccessMask, IntPtr securityDescriptor, uint flags, uint providerSpecificFlags,
		ref CreateVirtualDiskParameters parameters, IntPtr overlapped, out SafeFileHandle handle);
	[DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
	private static extern uint OpenVirtualDisk(ref VirtualStorageType virtualStorageType, string path,
		uint virtualDiskAccessMask, uint flags, ref OpenVirtualDiskParameters parameters, out SafeFileHandle handle);
	[DllImport("virtdisk.dll")] private static extern uint AttachVirtualDisk(SafeFileHandle handle,
		IntPtr securityDescriptor, uint flags, uint providerSpecificFlags, ref AttachVirtualDiskParameters parameters, IntPtr overlapped);
	[DllImport("virtdisk.dll")] private static extern uint DetachVirtualDisk(SafeFileHandle handle, uint flags, uint providerSpecificFlags);
	/// <summary>
	/// The size argument counts bytes, which is why GetPhysicalPath halves it to size the UTF-16
	/// char buffer.
	/// </summary>
	[DllImport("virtdisk.dll", CharSet = CharSet.Unicode)] private static extern uint GetVirtualDiskPhysicalPath(
		SafeFileHandle handle, ref uint diskPathSizeInBytes, [Out] char[]? diskPath);
}
