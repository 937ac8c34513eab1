namespace BelviFen.Licensing.Client;

/// <summary>
/// The secret this device registers with the licence server. GetAsync throws
/// KeyNotFoundException when none was created yet.
/// </summary>
public interface ILicenseDeviceSecretStore
{
    Task<string> GetOrCreateAsync(CancellationToken cancellationToken = default);

    Task<string> GetAsync(CancellationToken cancellationToken = default);
}
