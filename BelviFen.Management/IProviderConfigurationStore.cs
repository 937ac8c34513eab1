/*
 * Contract for loading and saving the whole set of storage provider configurations at once.
 */
namespace BelviFen.Management;

public interface IProviderConfigurationStore
{
    Task<IReadOnlyList<ProviderConfiguration>> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(IReadOnlyCollection<ProviderConfiguration> providers, CancellationToken cancellationToken = default);
}
