/*
 * Keeps a JSON ownership marker under one fixed key in a chunk store, tying a disk id to a single
 * installation id. CreateAsync writes a fresh marker, and ActivateRecoveryCopyAsync rewrites it
 * for a new disk and installation. Both then go through VerifyAsync, which uses ReadAsync to parse
 * and check the format and then compares the ids. InstallationBoundWriteGate refuses writes until
 * MarkVerified is called, and nothing in it clears that flag again.
 */
using System.Text.Json;
using BelviFen.Leasing;
using BelviFen.Storage.Chunk;

namespace BelviFen.Storage.OneDrive;

public sealed record InstallationBoundOwnershipDocument
{
    public int FormatVersion { get; init; } = 1;
    public required Guid DiskId { get; init; }
    public required Guid OwnerInstallationId { get; init; }
    /// <summary>
    /// ReadAsync compares this value ordinally with the same literal, so any other policy string
    /// makes the marker invalid.
    /// </summary>
    public string MobilityPolicy { get; init; } = "InstallationBoundRecoveryFork";
    /// <summary>
    /// Starts at 0 for a new marker, and each recovery fork adds one (0, then 1, then 2).
    /// </summary>
    public int RecoveryGeneration { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
}

public static class InstallationBoundOwnership
{
    public const string Key = "disk-ownership.json";

    /// <summary>
    /// CreateAsync, ActivateRecoveryCopyAsync and ReadAsync share these options, so the camelCase
    /// names written here are the ones read back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static async ValueTask CreateAsync(IChunkStore store, Guid diskId, Guid installationId,
        CancellationToken cancellationToken = default)
    {
        // Refuses to overwrite a marker that is already there, whichever installation owns it.
        if (await store.ExistsAsync(Key, cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("Folder zawiera już informację o właścicielu BelviFen.");

        var document = new InstallationBoundOwnershipDocument
        {
            DiskId = diskId,
            OwnerInstallationId = installationId,
            CreatedUtc = DateTimeOffset.UtcNow
        };

        await store.WriteAsync(
                Key,
                JsonSerializer.SerializeToUtf8Bytes(document, Json),
                cancellationToken)
            .ConfigureAwait(false);

        // Reading the marker back confirms that the stored bytes parse and name both ids. A
        // mismatch throws even though the write itself succeeded.
        await VerifyAsync(store, diskId, installationId, cancellationToken)
            .ConfigureAwait(false);
    }

    public static async ValueTask<InstallationBoundOwnershipDocument> ReadAsync(
        IChunkStore store,
        CancellationToken cancellationToken = default)
    {
        byte[] bytes;
        try
        {
            bytes = await store.ReadAsync(Key, cancellationToken).ConfigureAwait(false);
        }
        catch (ChunkNotFoundException ex)
        {
            throw new InvalidOperationException(
                "Dysk OneDrive nie ma znacznika właściciela instalacji. " +
                "Montowanie RW zostało zablokowane; użyj procesu recovery.",
                ex);
        }

        var document = JsonSerializer.Deserialize<InstallationBoundOwnershipDocument>(
                           bytes,
                           Json)
                       ?? throw new InvalidDataException(
                           "Znacznik właściciela OneDrive jest pusty.");

        // Only version 1, with both ids non-empty and the exact policy string, is accepted.
        if (document.FormatVersion != 1 ||
            document.DiskId == Guid.Empty ||
            document.OwnerInstallationId == Guid.Empty ||
            !string.Equals(
                document.MobilityPolicy,
                "InstallationBoundRecoveryFork",
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Znacznik właściciela OneDrive jest nieprawidłowy.");
        }

        return document;
    }

    public static async ValueTask VerifyAsync(IChunkStore store, Guid diskId,
        Guid installationId,
        CancellationToken cancellationToken = default)
    {
        var document = await ReadAsync(store, cancellationToken).ConfigureAwait(false);
        // A wrong disk is reported as a data error and a wrong installation as an access error, so
        // callers can tell corruption apart from a foreign owner.
        if (document.DiskId != diskId)
            throw new InvalidDataException(
                "Znacznik właściciela dotyczy innego diskId.");
        if (document.OwnerInstallationId != installationId)
            throw new UnauthorizedAccessException(
                "Ten dysk OneDrive należy do innej instalacji BelviFen. " +
                "Zwykłe podłączenie RW jest zablokowane. Użyj procesu " +
                "Recovery Fork w sekcji Odzyskiwanie, aby utworzyć " +
                "niezależną kopię dla tego komputera.");
    }

    public static async ValueTask ActivateRecoveryCopyAsync(IChunkStore store,
        Guid sourceDiskId, Guid destinationDiskId, Guid destinationInstallationId,
        CancellationToken cancellationToken = default)
    {
        var document = await ReadAsync(store, cancellationToken)
            .ConfigureAwait(false);
        // If the marker already names the destination, a rerun returns without writing, so
        // RecoveryGeneration is not raised twice.
        if (document.DiskId == destinationDiskId &&
            document.OwnerInstallationId == destinationInstallationId)
        {
            return;
        }
        if (document.DiskId != sourceDiskId)
            throw new InvalidDataException(
                "Kopia recovery zawiera znacznik właściciela innego dysku.");

        var forked = new InstallationBoundOwnershipDocument
        {
            DiskId = destinationDiskId,
            OwnerInstallationId = destinationInstallationId,
            RecoveryGeneration = checked(document.RecoveryGeneration + 1),
            CreatedUtc = DateTimeOffset.UtcNow
        };
        await store.WriteAsync(Key, JsonSerializer.SerializeToUtf8Bytes(forked, Json),
            cancellationToken).ConfigureAwait(false);
        await VerifyAsync(store, destinationDiskId,
            destinationInstallationId, cancellationToken).ConfigureAwait(false);
    }
}

public sealed class InstallationBoundWriteGate : IRemoteWriteGate
{
    /// <summary>
    /// 0 means not yet verified and 1 means owned. Volatile keeps the value visible across threads.
    /// </summary>
    private int _owned;
    public OwnershipState State => Volatile.Read(ref _owned) == 1
        ? OwnershipState.Owned : OwnershipState.OwnershipLost;
    /// <summary>
    /// Ownership here rests on the marker, not a lease, so there is no fencing token.
    /// </summary>
    public long? FencingToken => null;
    public void MarkVerified() => Volatile.Write(ref _owned, 1);
    public void EnsureLocalWriteAllowed()
    {
        if (State != OwnershipState.Owned)
            throw new LeaseOwnershipLostException(
                "Własność installation-bound nie została potwierdzona.");
    }
    /// <summary>
    /// Applies the same in-memory check as local writes and completes synchronously, without any
    /// remote call.
    /// </summary>
    public ValueTask EnsureRemoteWriteAllowedAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureLocalWriteAllowed();
        return ValueTask.CompletedTask;
    }
}
