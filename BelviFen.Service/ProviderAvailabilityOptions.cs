namespace BelviFen.Service;

/// <summary>
/// Composition-only switches for BelviFen disk providers. Google Drive stays off by default.
/// </summary>
public sealed record ProviderAvailabilityOptions
{
    /// <summary>Enables Google Drive disks.</summary>
    public bool GoogleDriveDisksEnabled { get; init; }
}
