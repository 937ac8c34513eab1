namespace BelviFen.Management;

/// <summary>
/// Local is the only provider not backed by a cloud service.
/// </summary>
public enum StorageProvider { Local, Dropbox, GoogleDrive, OneDrive }
/// <summary>
/// Attached: the disk's target is running but the disk is not (or no longer) mounted on this host.
/// </summary>
public enum DiskMountState { Unmounted, Mounting, Mounted, Unmounting, Error, Attached = 5 }
/// <summary>
/// NotApplicable is the cloud state for disks with no cloud side; Unknown, when the service is not
/// watching the cloud side (e.g. the disk's target is not running).
/// </summary>
public enum CloudState { Online, Offline, Error, NotApplicable, Unknown = 4 }
