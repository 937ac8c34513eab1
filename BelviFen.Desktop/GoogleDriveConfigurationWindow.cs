using BelviFen.Management;

namespace BelviFen.Desktop;

/// <summary>Google Drive sign-in through the service: OneDriveConfigurationWindow's steps and layout.</summary>
public sealed class GoogleDriveConfigurationWindow(ManagementPipeClient client)
    : OneDriveConfigurationWindow(client, StorageProvider.GoogleDrive, "Google Drive", "Google");
