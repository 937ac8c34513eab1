namespace BelviFen.Management;

/// <summary>
/// Local is the only provider not backed by a cloud service.
/// </summary>
public enum StorageProvider { Local, Dropbox, GoogleDrive, OneDrive }
public enum DiskMountState { Unmounted, Mounting, Mounted, Unmounting, Error }
/// <summary>
/// NotApplicable is the cloud state for disks with no cloud side, or whose target is not running.
/// </summary>
public enum CloudState { Online, Offline, Error, NotApplicable }
