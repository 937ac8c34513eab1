/*
 * Classifies a folder chosen as a BelviFen disk location for a given storage provider before it is
 * used. The provider is first checked and cloud roots are refused; then a credential is resolved,
 * a chunk store is opened on the path, and the manifest inspector decides whether the folder holds
 * an existing disk, is empty or is invalid. A recognized disk on an installation-bound provider
 * also has its ownership checked against this installation's identity. A folder that looks empty
 * is then listed directly, either on disk or through the provider's browser, so that a folder with
 * content but no manifest is reported as InvalidNonEmpty. The opened store is disposed on every
 * exit path.
 */
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using BelviFen.Licensing.Client;
using BelviFen.Management;
using BelviFen.Storage.Cache;
using BelviFen.Recovery;
using BelviFen.Storage.Dropbox;
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;

namespace BelviFen.Service;

public sealed partial class ManagementDispatcher
{
    private async Task<FolderInspection> InspectFolderAsync(InspectRequest request, CancellationToken ct)
    {
        EnsureProviderDiskOperationsEnabled(request.Provider);
        // Slashes of both kinds are stripped before the blank check, so a Dropbox path such as "/"
        // or "\\" counts as the root and is refused before any credential is resolved or store
        // opened.
        if (request.Provider == StorageProvider.Dropbox && string.IsNullOrWhiteSpace(request.Path.Replace("/", string.Empty).Replace("\\", string.Empty)))
            return new(FolderInspectionKind.InvalidNonEmpty, null, "Korzeń Dropbox służy tylko do nawigacji. Wybierz lub utwórz osobny podfolder dla dysku BelviFen.");
        // OneDrive and Google Drive treat only an empty or whitespace path as root, so a path like
        // "/" passes this check.
        if ((request.Provider is StorageProvider.OneDrive or StorageProvider.GoogleDrive) && string.IsNullOrWhiteSpace(request.Path))
            return new(FolderInspectionKind.InvalidNonEmpty, null, $"Korzeń {ProviderProductCatalog.Get(request.Provider).DisplayName} służy tylko do nawigacji. Wybierz lub utwórz osobny podfolder dla dysku BelviFen.");
        var credentialId = await ResolveCredentialAsync(request.Provider, request.CredentialId, ct).ConfigureAwait(false);
        // Declared outside the try so the finally block can dispose it; it stays null if opening
        // the store throws.
        BelviFen.Storage.Chunk.IChunkStore? store = null;
        try
        {
            store = await OpenStoreAsync(request.Provider, request.Path, credentialId, ct);
            var inspection = await ManifestInspector.InspectAsync(store, ct).ConfigureAwait(false);
            if (inspection.Kind == FolderInspectionKind.ExistingDisk && IsInstallationBound(request.Provider))
                try
                {
                    // Ownership is checked only for a folder whose manifest was recognized and
                    // whose provider is installation-bound; an ExistingDisk result that passes is
                    // returned unchanged below.
                    await BelviFen.Storage.OneDrive.InstallationBoundOwnership.VerifyAsync(store, inspection.Manifest!.DiskId, await installationIdentity.GetOrCreateAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
                }
                catch (UnauthorizedAccessException ownershipMismatch)
                {
                    // A mismatch is still reported as ExistingDisk, with the owning installation id
                    // read from the store, so the caller can name the other owner without the
                    // structure being modified.
                    var ownership = await BelviFen.Storage.OneDrive.InstallationBoundOwnership.ReadAsync(store, ct).ConfigureAwait(false);
                    return new(FolderInspectionKind.ExistingDisk, inspection.Manifest, ownershipMismatch.Message + " Oryginalna struktura nie zostanie zmodyfikowana.", true, ownership.OwnerInstallationId);
                }
                catch (InvalidOperationException invalidOwnership)
                {
                    // Ownership data that cannot be read as valid makes the folder InvalidNonEmpty,
                    // keeping the manifest for display.
                    return new(FolderInspectionKind.InvalidNonEmpty, inspection.Manifest, invalidOwnership.Message + " Oryginalna struktura nie zostanie zmodyfikowana.");
                }
            // Any result other than Empty, including an ExistingDisk whose ownership check passed,
            // is returned exactly as the inspector produced it.
            if (inspection.Kind is not FolderInspectionKind.Empty) return inspection;
            // For a local path, any entry, file or directory, makes the folder InvalidNonEmpty; a
            // path that does not exist skips this check and keeps the Empty result through the
            // final return.
            if (request.Provider == StorageProvider.Local && Directory.Exists(request.Path) && Directory.EnumerateFileSystemEntries(request.Path).Any()) return new(FolderInspectionKind.InvalidNonEmpty, null, "Folder zawiera podkatalogi, ale nie zawiera manifestu BelviFen.");
            if (request.Provider == StorageProvider.Dropbox)
            {
                // Only subfolders are listed for cloud providers, so loose files alone do not make
                // a folder InvalidNonEmpty.
                await using var dropbox = await DropboxClientAsync(credentialId, ct);
                return (await dropbox.ListFoldersAsync(request.Path, ct).ConfigureAwait(false)).Count > 0 ? new(FolderInspectionKind.InvalidNonEmpty, null, "Folder zawiera podkatalogi, ale nie zawiera manifestu BelviFen.") : inspection;
            }
            if (request.Provider == StorageProvider.OneDrive)
            {
                var credential = await OneDriveCredentialAsync(credentialId, ct).ConfigureAwait(false);
                // The OneDrive browser gets a callback that stores refreshed credentials under the
                // same credential id, while the Google Drive browser below is given no such
                // callback.
                await using var oneDrive = new OneDriveProviderBrowser(credential, log: e => log.Write(e), persistCredential: (updated, token) => PersistOneDriveCredentialAsync(credentialId, updated, token));
                return (await oneDrive.ListFoldersAsync(request.Path, ct).ConfigureAwait(false)).Count > 0 ? new(FolderInspectionKind.InvalidNonEmpty, null, "Folder zawiera podkatalogi, ale nie zawiera manifestu BelviFen.") : inspection;
            }


            if (request.Provider == StorageProvider.GoogleDrive)
            {
                var credential = await GoogleDriveCredentialAsync(credentialId, ct).ConfigureAwait(false);
                await using var google = new GoogleDriveProviderBrowser(credential, log: e => log.Write(e));
                return (await google.ListFoldersAsync(request.Path, ct).ConfigureAwait(false)).Count > 0 ? new(FolderInspectionKind.InvalidNonEmpty, null, "Folder zawiera podkatalogi, ale nie zawiera manifestu BelviFen.") : inspection;
            }
            // Reached by Local and by any provider not handled above, returning the Empty
            // inspection unchanged.
            return inspection;
        }
        finally { if (store is not null) await store.DisposeAsync(); }
    }

}
