namespace BelviFen.Management;

/// <summary>
/// Every field after Kind is optional, so a result can carry only a kind, or a kind and a
/// manifest.
/// </summary>
public sealed record FolderInspection(FolderInspectionKind Kind, BelviFenManifest? Manifest = null, string? Message = null,
    bool RequiresRecoveryFork = false, Guid? OwnerInstallationId = null);
/// <summary>
/// CreateDiskRequest carries LogicalSize for a new disk; AttachDiskRequest takes an existing
/// manifest instead. In both, CachePath defaults to null, so callers may omit it.
/// </summary>
public sealed record CreateDiskRequest(string DisplayName, StorageProvider Provider, string FolderPath,
    long LogicalSize, long CacheLimitBytes, char DriveLetter, bool AutoMount, string CredentialId,
    string? CachePath = null);
public sealed record AttachDiskRequest(string DisplayName, StorageProvider Provider, string FolderPath,
    BelviFenManifest Manifest, long CacheLimitBytes, char DriveLetter, bool AutoMount, string CredentialId,
    string? CachePath = null);
/// <summary>
/// CredentialId defaults to null here, unlike create and attach, where it is required.
/// </summary>
public sealed record PrepareRecoveryForkRequest(StorageProvider Provider, string SourceFolderPath,
    string DestinationParentPath, string DestinationFolderName, BelviFenManifest Manifest,
    string? CredentialId = null);
